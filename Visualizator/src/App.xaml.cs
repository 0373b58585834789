/*
 * Stores the command-line arguments in the application-wide Properties under a string key at
 * startup.
 */
using System.Windows;

namespace Visualizator
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.Properties["command_line_args"] = e.Args;
        }
    }
}
