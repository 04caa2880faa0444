/*
 * Checks the command line for an uninstall switch, in slash or dash form and any letter case, and
 * opens the main window in that mode.
 */
using System;
using System.Linq;
using SeltaFen.Views;

namespace SeltaFen
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool uninstallMode = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)
                                            || a.Equals("-uninstall", StringComparison.OrdinalIgnoreCase));

            var app = new System.Windows.Application();
            app.Run(new MainWindow(uninstallMode));
            Environment.Exit(0);
        }
    }
}
