/*
 * Keeps the first command-line argument, if one is given, in Param for the main window.
 */
using System.Windows;

namespace KDirSign5Gui;

public partial class App
{
    public string Param {get; private set; }


    void Application_Startup(object sender, StartupEventArgs e)
    {
        if (e.Args.Length != 0)
        {
            Param = e.Args[0];
        }
    }
}
