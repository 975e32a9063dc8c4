using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Setup
{
    /// <summary>
    /// Interaction logic for UserControl2.xaml
    /// </summary>
    public partial class UserControl2 : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Defaults the install path to a folder under Program Files for the process bitness.
        /// </summary>
        public UserControl2() 
        {
            InitializeComponent();
            var pfDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            txtFPath.Text = pfDir + @"\Fennotra Software Applications\Fennotra Browser";
        }

        /// <summary>
        /// The dialog result is ignored; on cancel SelectedPath keeps the starting value, so the
        /// text stays effectively unchanged.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = txtFPath.Text;
                dialog.RootFolder = Environment.SpecialFolder.ProgramFiles;
                dialog.ShowDialog();
                txtFPath.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Returns the raw text with no validation; it may be empty or not yet exist.
        /// </summary>
        public string GetInstallationFolder()
        {
            return txtFPath.Text;
        }
    }
}
