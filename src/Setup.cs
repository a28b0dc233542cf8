using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SkidHubSetup
{
    static class Build
    {
        public const string Version = "0.1.2";
        public const string ProductName = "Skid-Hub Agent";
        /// <summary>
        /// Process name without ".exe". It is used both for process lookup and for building the exe
        /// path.
        /// </summary>
        public const string ExeName = "Skid-Hub-Agent";
        /// <summary>
        /// Expected size of the installed folder, which counts as 100% of the copy phase of the
        /// progress bar.
        /// </summary>
        public const long InstalledBytes = 405686371;
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var app = new Application();
            // The app exits when the wizard window closes, and Main returns Run's exit code.
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var window = new SetupWindow(args);
            // Assigned through the implicit conversion to the wrapped Window.
            app.MainWindow = window;
            window.Show();
            return app.Run();
        }
    }

    sealed class Installed
    {
        public string Version;     // e.g. "0.1.0"
        public string Location;
    }

    sealed class SetupWindow
    {
        readonly Window w;
        readonly string[] args;
        Installed installed;
        string targetDir;
        bool working, done;

        public void Show() { w.Show(); }
        public static implicit operator Window(SetupWindow s) { return s.w; }

        TextBlock status, detail, version, pathText;
        Button primary, secondary, close, change;
        Border bar, barFill, pathRow;
        Grid root;
        double shown;

        public SetupWindow(string[] args)
        {
            this.args = args;

            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Setup.xaml"))
                w = (Window)XamlReader.Load(s);
            w.Title = Build.ProductName + " Setup";

            root = (Grid)w.FindName("Root");
            status = (TextBlock)w.FindName("Status");
            detail = (TextBlock)w.FindName("Detail");
            version = (TextBlock)w.FindName("Version");
            pathText = (TextBlock)w.FindName("PathText");
            pathRow = (Border)w.FindName("PathRow");
            primary = (Button)w.FindName("Primary");
            secondary = (Button)w.FindName("Secondary");
            close = (Button)w.FindName("Close");
            change = (Button)w.FindName("Change");
            bar = (Border)w.FindName("Bar");
            barFill = (Border)w.FindName("BarFill");

            ((Image)w.FindName("Logo")).Source = LoadLogo();
            // OnLoad is needed here too because the stream is disposed when the using block ends.
            using (var ico = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon.ico"))
                if (ico != null) w.Icon = BitmapFrame.Create(ico, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            version.Text = "Version " + Build.Version;

            // DragMove throws unless the left button is down, hence the check.
            w.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) w.DragMove(); };
            close.Click += (s, e) => { if (!working) w.Close(); };
            secondary.Click += (s, e) => OnSecondary();
            primary.Click += (s, e) => OnPrimary();
            change.Click += (s, e) => ChooseFolder();
            // Closing is blocked while an install runs. ShowDone and ShowError clear working to
            // allow it again.
            w.Closing += (s, e) => { if (working) e.Cancel = true; };

            installed = FindInstalled();
            // The default is a per-user folder under LocalApplicationData\Programs, matching the
            // no-admin promise on the start screen.
            targetDir = installed != null && !string.IsNullOrEmpty(installed.Location)
                ? installed.Location
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Build.ProductName);

            ShowStart();

            int i = Array.IndexOf(args, "--screenshot");
            if (i >= 0 && i + 1 < args.Length)
            {
                string shot = args[i + 1];
                int j = Array.IndexOf(args, "--state");
                string state = j >= 0 && j + 1 < args.Length ? args[j + 1] : "";
                w.ContentRendered += (s, e) =>
                {
                    // A fake older version makes Compare return > 0, so the update screen is
                    // shown.
                    if (state == "update") { installed = new Installed { Version = "0.0.9", Location = targetDir }; ShowStart(); }
                    if (state == "progress") { SetWorking("Wird installiert …", "Dateien werden kopiert"); SetProgress(0.62); }
                    if (state == "done") ShowDone();
                    var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                    t.Tick += (_, __) => { t.Stop(); SaveShot(shot); working = false; w.Close(); };
                    t.Start();
                };
            }
        }

        // ---------------- states ----------------

        void ShowStart()
        {
            done = false;
            bar.Visibility = Visibility.Hidden;
            secondary.Content = "Abbrechen";

            if (installed == null)
            {
                status.Text = "Bereit zur Installation";
                detail.Text = Build.ProductName + " wird für dein Benutzerkonto installiert. Es sind keine Administratorrechte nötig.";
                primary.Content = "Installieren";
                pathRow.Visibility = Visibility.Visible;
                pathText.Text = targetDir;
            }
            else
            {
                pathRow.Visibility = Visibility.Collapsed;
                int cmp = Compare(Build.Version, installed.Version);
                if (cmp > 0)
                {
                    status.Text = "Update verfügbar";
                    detail.Text = "Installiert ist Version " + installed.Version + ". Dieses Setup bringt Version " + Build.Version + ". Chats, Einstellungen und Keys bleiben erhalten.";
                    primary.Content = "Jetzt aktualisieren";
                }
                else if (cmp == 0)
                {
                    status.Text = "Bereits installiert";
                    detail.Text = "Version " + installed.Version + " ist auf diesem PC installiert. Du kannst sie öffnen oder neu installieren, falls etwas nicht stimmt.";
                    primary.Content = "Öffnen";
                    secondary.Content = "Neu installieren";
                }
                else
                {
                    status.Text = "Neuere Version installiert";
                    detail.Text = "Auf diesem PC ist bereits Version " + installed.Version + " installiert, dieses Setup enthält " + Build.Version + ".";
                    primary.Content = "Öffnen";
                }
            }
        }

        void ShowDone()
        {
            done = true;
            working = false;
            bar.Visibility = Visibility.Hidden;
            pathRow.Visibility = Visibility.Collapsed;
            // installed still describes the state before this run, so it decides between update
            // and install wording.
            status.Text = installed != null ? "Aktualisiert" : "Installiert";
            detail.Text = Build.ProductName + " " + Build.Version + " ist bereit.";
            primary.Content = "Skid-Hub Agent starten";
            primary.IsEnabled = true;
            secondary.Content = "Schließen";
            secondary.IsEnabled = true;
            close.IsEnabled = true;
        }

        void ShowError(string msg)
        {
            working = false;
            bar.Visibility = Visibility.Hidden;
            status.Text = "Das hat nicht geklappt";
            detail.Text = msg;
            primary.Content = "Erneut versuchen";
            primary.IsEnabled = true;
            secondary.Content = "Schließen";
            secondary.IsEnabled = true;
            close.IsEnabled = true;
        }

        void SetWorking(string title, string sub)
        {
            working = true;
            status.Text = title;
            detail.Text = sub;
            pathRow.Visibility = Visibility.Collapsed;
            bar.Visibility = Visibility.Visible;
            primary.IsEnabled = false;
            secondary.IsEnabled = false;
            close.IsEnabled = false;
        }

        // Animated, monotonic progress, capped at 99%. Never goes backwards.
        void SetProgress(double p)
        {
            // The value is clamped to at most 0.99 and at least the last shown value. For example,
            // shown = 0.40 and p = 0.30 stays at 0.40.
            p = Math.Max(shown, Math.Min(0.99, p));
            shown = p;
            double width = bar.ActualWidth;
            // Before the first layout pass ActualWidth is 0, so a 360 DIP width is assumed.
            if (width <= 0) width = 360;
            var a = new DoubleAnimation(width * p, TimeSpan.FromMilliseconds(380))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            barFill.BeginAnimation(FrameworkElement.WidthProperty, a);
        }

        void OnPrimary()
        {
            string c = Convert.ToString(primary.Content);
            // Dispatch goes by button text, so these strings must match the labels set in
            // ShowStart and ShowDone exactly. Any other label, including "Erneut versuchen",
            // starts an install.
            if (done || c == "Öffnen" || c == "Skid-Hub Agent starten") { Launch(); return; }
            Install();
        }

        void OnSecondary()
        {
            string c = Convert.ToString(secondary.Content);
            // This must match the label set in the equal-version branch of ShowStart.
            if (c == "Neu installieren") { Install(); return; }
            w.Close();
        }

        void ChooseFolder()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = "Wohin soll " + Build.ProductName + " installiert werden?";
                // Starts the dialog at the parent of the current target, or with no preselection
                // if that folder is missing.
                dlg.SelectedPath = Directory.Exists(Path.GetDirectoryName(targetDir)) ? Path.GetDirectoryName(targetDir) : "";
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The product name is always appended, so picking C:\Apps gives
                    // C:\Apps\Skid-Hub Agent.
                    targetDir = Path.Combine(dlg.SelectedPath, Build.ProductName);
                    pathText.Text = targetDir;
                }
            }
        }

        // ---------------- install ----------------

        async void Install()
        {
            shown = 0;
            // A running animation overrides the local Width, so it is removed first; otherwise the
            // reset to 0 would not show and a retry would start from the old fill.
            barFill.BeginAnimation(FrameworkElement.WidthProperty, null);
            barFill.Width = 0;
            SetWorking(installed != null ? "Wird aktualisiert …" : "Wird installiert …", "Vorbereiten");

            try
            {
                if (Process.GetProcessesByName(Build.ExeName).Length > 0)
                {
                    detail.Text = Build.ProductName + " wird beendet …";
                    // CloseApp sleeps and waits on processes, so it runs off the UI thread.
                    await Task.Run(CloseApp);
                }

                detail.Text = "Dateien werden entpackt";
                // A fresh GUID name keeps each run from colliding with a leftover payload from an
                // earlier run.
                string inner = Path.Combine(Path.GetTempPath(), "skidhub-setup-" + Guid.NewGuid().ToString("N") + ".exe");
                // Extract the bigger inner payload off the window's (WPF's) thread: a large resource
                // copy starves the message pump and the whole UI freezes mid-install.
                await Task.Run(() => ExtractPayload(inner));

                SetProgress(0.06);
                detail.Text = "Dateien werden kopiert";
                // The target folder is passed only on a fresh install. On update the inner
                // installer keeps its existing folder.
                string args = "/S" + (installed == null ? " /D=" + targetDir : "");
                var psi = new ProcessStartInfo(inner, args) { UseShellExecute = false, CreateNoWindow = true };
                Process p = Process.Start(psi);

                // The inner installer copies into its own folder (this one on update, the chosen
                // folder on a fresh install). Watch that for progress.
                string watchDir = installed != null ? (installed.Location ?? targetDir) : targetDir;

                while (!p.HasExited)
                {
                    await Task.Delay(300);
                    // Directory size is summed off the UI thread, polled every 300 ms until the
                    // installer exits.
                    long size = await Task.Run(() => DirSize(watchDir));
                    // Copying maps onto 6%–96% of the bar, measured against Build.InstalledBytes.
                    // For example, 202,843,185 bytes on disk gives 0.06 + 0.90 × 0.5 = 0.51.
                    SetProgress(0.06 + 0.90 * Math.Min(1.0, size / (double)Build.InstalledBytes));
                }

                int code = p.ExitCode;
                // The temp payload is removed whatever the exit code, and a failed delete is
                // ignored.
                try { File.Delete(inner); } catch { }
                if (code != 0) { ShowError("Der Installer meldet Fehler " + code + ". Starte das Setup bitte erneut."); return; }

                SetProgress(1.0);
                await Task.Delay(350);

                // The registry is re-read so that Launch uses the folder the installer actually
                // recorded.
                var fresh = FindInstalled();
                if (fresh != null && !string.IsNullOrEmpty(fresh.Location)) targetDir = fresh.Location;
                ShowDone();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        void Launch()
        {
            string exe = Path.Combine(targetDir, Build.ExeName + ".exe");
            // Falls back to the previously detected folder if the exe is not in targetDir. A
            // failed start is ignored and the window closes either way.
            if (!File.Exists(exe) && installed != null && installed.Location != null)
                exe = Path.Combine(installed.Location, Build.ExeName + ".exe");
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }); }
            catch { }
            w.Close();
        }

        static void CloseApp()
        {
            foreach (var p in Process.GetProcessesByName(Build.ExeName))
            {
                try { p.CloseMainWindow(); } catch { }
            }
            // Waits up to 40 × 200 ms = 8 s for a graceful exit before killing what is left. Each
            // kill then waits up to 5 s.
            for (int i = 0; i < 40 && Process.GetProcessesByName(Build.ExeName).Length > 0; i++) Thread.Sleep(200);
            foreach (var p in Process.GetProcessesByName(Build.ExeName))
            {
                try { p.Kill(); p.WaitForExit(5000); } catch { }
            }
        }

        static void ExtractPayload(string target)
        {
            using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
            using (var fs = File.Create(target))
            {
                // A missing payload resource reaches Install's catch and is shown through
                // ShowError.
                if (res == null) throw new InvalidOperationException("Im Setup fehlt der App-Installer.");
                res.CopyTo(fs, 1 << 20);
            }
        }

        static long DirSize(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return 0;
                // Files whose length cannot be read count as 0, and any enumeration failure yields
                // 0.
                return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)
                    .Sum(f => { try { return f.Length; } catch { return 0L; } });
            }
            catch { return 0; }
        }

        // ---------------- helpers ----------------

        static Installed FindInstalled()
        {
            // The search order is per-user before machine-wide and 64-bit before 32-bit, and the
            // first match wins. An entry counts only if the name matches exactly, the location is
            // non-empty and the exe exists there, so stale entries are skipped.
            var roots = new[] { Registry.CurrentUser, Registry.LocalMachine };
            foreach (var root in roots)
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    try
                    {
                        var hive = root == Registry.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                        using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (var uninst = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                        {
                            if (uninst == null) continue;
                            foreach (var name in uninst.GetSubKeyNames())
                            {
                                using (var k = uninst.OpenSubKey(name))
                                {
                                    if (k == null) continue;
                                    if (Convert.ToString(k.GetValue("DisplayName")) != Build.ProductName) continue;
                                    string loc = Convert.ToString(k.GetValue("InstallLocation"));
                                    if (string.IsNullOrEmpty(loc)) continue;
                                    if (!File.Exists(Path.Combine(loc, Build.ExeName + ".exe"))) continue;
                                    return new Installed { Version = Convert.ToString(k.GetValue("DisplayVersion")), Location = loc };
                                }
                            }
                        }
                    }
                    catch { }
                }
            return null;
        }

        /// <summary>
        /// Only the first three dot-separated parts are compared. Missing or non-numeric parts
        /// count as 0, so "0.1" equals "0.1.0", and a null version counts as "0".
        /// </summary>
        static int Compare(string a, string b)
        {
            var A = (a ?? "0").Split('.');
            var B = (b ?? "0").Split('.');
            for (int i = 0; i < 3; i++)
            {
                int x = 0, y = 0;
                if (i < A.Length) int.TryParse(A[i], out x);
                if (i < B.Length) int.TryParse(B[i], out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        static BitmapImage LoadLogo()
        {
            var bmp = new BitmapImage();
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            {
                bmp.BeginInit();
                // OnLoad decodes during EndInit, so the stream can be disposed right after. Freeze
                // makes the bitmap immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = s;
                bmp.EndInit();
            }
            bmp.Freeze();
            return bmp;
        }

        // Renders the real window bitmap — no screen capture, so it's accurate.
        void SaveShot(string file)
        {
            var fe = (FrameworkElement)w.Content;
            // Render at the display's DPI, otherwise the UI is captured at 100% and
            // lands in the top-left corner of a half-empty image. w is in DIPs.
            double dpi = VisualTreeHelper.GetDpi(fe).DpiScaleX;
            var bmp = new RenderTargetBitmap(
                (int)(w.ActualWidth * dpi * 2), (int)(w.ActualHeight * dpi * 2), 96 * dpi * 2, 96 * dpi * 2,
                PixelFormats.Pbgra32);
            bmp.Render(fe);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(file)) enc.Save(fs);
        }
    }
}
