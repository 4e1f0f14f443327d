/*
 * Captures the first command-line argument at startup, if any, and exposes it read-only through
 * Param; any further arguments are ignored.
 */
using System.Windows;

namespace KDirVerify5Gui
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

        private string? param = null;
        public string? Param { get => param; }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                param = e.Args[0];
            }
        }
    }
}
