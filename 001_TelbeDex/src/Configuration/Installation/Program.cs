using System;
using System.Windows.Forms;
using CydaNia.Configuration.Installation.Controls.Forms;
using CydaNia.PolicyServer.Installation.Controls.Panels.Controllers;
using CydaNia.PS.InstallProcess;

namespace CydaNia.Configuration.Installation
{
    /// <summary>
    /// The setup program. "install key=value ..." installs and "uninstall" uninstalls from the console; with no
    /// arguments it opens the wizard. The bundled installers are found beside the program.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // BaseDirectory is the program's own folder, not the current directory, so the bundled
            // installers are found however setup is started.
            string resourceBasePath = AppDomain.CurrentDomain.BaseDirectory;

            // The verb is matched ignoring case. ToLowerInvariant keeps the match independent of
            // the machine's culture.
            switch (args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty)
            {
                case "install":
                    // The whole argument list, verb included, is passed on.
                    new ConsoleInstallProcess().Install(args, resourceBasePath);
                    break;
                case "uninstall":
                    new ConsoleInstallProcess().Uninstall(args, resourceBasePath);
                    break;
                case "":
                    Application.EnableVisualStyles();
                    Application.Run(new InstallerForm(new PolicyServerInstallController(resourceBasePath)));
                    break;
                // Any other first argument only prints the usage and installs nothing.
                default:
                    Console.WriteLine("Usage: PolicyServerSetup.exe [install key=value ... | uninstall]");
                    break;
            }
        }
    }
}
