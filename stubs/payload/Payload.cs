// Stand-in for the Skid-Hub Agent's own silent installer, which the setup embeds as payload.exe,
// and for the agent it installs. The real programs are built elsewhere; this one does what the
// setup expects of them: install with /S [/D=folder], record the Uninstall entry, and run as the
// agent's window.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SkidHubPayload
{
    static class Program
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Skid-Hub Agent";

        [STAThread]
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/S") < 0)
            {
                // As the installed agent: a plain window until it is closed.
                Application.Run(new Form { Text = "Skid-Hub Agent" });
                return 0;
            }
            try
            {
                Install(args);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        static void Install(string[] args)
        {
            // The folder is passed unquoted and may hold spaces, so /D= takes the rest of the
            // command line.
            int d = Array.FindIndex(args, a => a.StartsWith("/D=", StringComparison.Ordinal));
            string dir = d >= 0 ? string.Join(" ", args, d, args.Length - d).Substring(3) : null;
            // Without /D= an update keeps the folder of the existing entry.
            if (string.IsNullOrEmpty(dir))
                using (var old = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    dir = old == null ? null : Convert.ToString(old.GetValue("InstallLocation"));
            if (string.IsNullOrEmpty(dir)) throw new InvalidOperationException("Kein Zielordner: /D= fehlt und es gibt keine bestehende Installation.");

            Directory.CreateDirectory(dir);
            File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(dir, "Skid-Hub-Agent.exe"), true);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Skid-Hub Agent");
                key.SetValue("DisplayVersion", "0.1.2");
                key.SetValue("InstallLocation", dir);
            }
        }
    }
}
