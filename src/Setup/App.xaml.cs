using System.Windows;

namespace Setup
{
    public partial class App : Application
    {
    }
}
