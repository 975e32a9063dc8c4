/*
 * Offers an editable install path that starts as a fixed subfolder of Program Files. A Browse
 * button lets the user pick a folder, and GetInstallationFolder returns whatever text the box
 * holds, without validation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Setup
{
    /// <summary>
    /// Interaction logic for InstallFolderChooser.xaml
    /// </summary>
    public partial class InstallFolderChooser : System.Windows.Controls.UserControl
    {
        public InstallFolderChooser() 
        {
            InitializeComponent();
            var programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            txtFolderPath.Text = programFilesFolder + @"\Fennotra Software Applications\Fennotra Browser";
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                // The dialog opens on the current text. Whatever SelectedPath holds after it
                // closes replaces the text.
                dialog.SelectedPath = txtFolderPath.Text;
                dialog.RootFolder = Environment.SpecialFolder.ProgramFiles;
                dialog.ShowDialog();
                txtFolderPath.Text = dialog.SelectedPath;
            }
        }

        public string GetInstallationFolder()
        {
            return txtFolderPath.Text;
        }
    }
}
