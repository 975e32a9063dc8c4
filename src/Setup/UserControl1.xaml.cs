using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// Interaction logic for UserControl1.xaml
    /// </summary>
    public partial class UserControl1 : UserControl
    {
        /// <summary>
        /// Host for a single text label.
        /// </summary>
        public UserControl1()
        {
            InitializeComponent();
        }
    }
}
