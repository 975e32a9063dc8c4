using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// Interaction logic for StatusText.xaml
    /// </summary>
    public partial class StatusText : UserControl
    {
        /// <summary>
        /// Host for a single text label.
        /// </summary>
        public StatusText()
        {
            InitializeComponent();
        }
    }
}
