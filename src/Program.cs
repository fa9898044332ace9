/*
 * Installs the app for the current user and uninstalls it again, with one executable doing both
 * jobs. Main picks the job from its own file name. Run as uninstall.exe, it asks for confirmation
 * and calls RemoveInstallation on its own folder; under any other name it opens the setup wizard.
 * PerformInstallation extracts the embedded app, copies the running setup in as uninstall.exe,
 * writes optional .url shortcuts and an optional Run value, then registers the uninstaller under
 * the per-user Uninstall key. RemoveInstallation undoes each of these steps using the same path
 * helpers and key names, so the two methods must change together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HawkEyePrintSetup
{
    static class Program
    {
        /// <summary>
        /// RemoveInstallation finds the desktop shortcut and the Start menu group by this name, so
        /// it must match what PerformInstallation wrote.
        /// </summary>
        private const string AppName = "鹰眼打印";
        private const string AppExe = "HawkEyePrint.exe";
        private const string UninstallExe = "uninstall.exe";
        /// <summary>
        /// All keys here sit under HKEY_CURRENT_USER, so neither job needs admin rights; the test
        /// class repeats the Run and Uninstall key strings.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "HawkEyePrint";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\HawkEyePrint";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The setup copies itself into the install folder as uninstall.exe. A .url shortcut
            // cannot pass arguments, so the file name tells which job to run.
            string self = Assembly.GetExecutingAssembly().Location;
            // The comparison ignores case, as Windows file names do; a copy of the setup under any
            // other name runs the wizard.
            if (string.Equals(Path.GetFileName(self), UninstallExe, StringComparison.OrdinalIgnoreCase))
            {
                RunUninstall(Path.GetDirectoryName(self));
                return;
            }
            Application.Run(new SetupWizardForm());
        }

        /// <summary>
        /// The per-user programs folder, which needs no admin rights. It ends in "HawkEyePrint"
        /// like the folders that the form's Browse button makes.
        /// </summary>
        public static string GetDefaultInstallDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "HawkEyePrint");
        }

        internal static string DesktopShortcutPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".url");
        }

        internal static string StartMenuGroupPath()
        {
            // What Windows gives for SpecialFolder.Programs; Mono gives "" for that folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", AppName);
        }

        public static void PerformInstallation(string targetDir, bool desktop, bool startMenu, bool autoStart, bool launchNow, Action<int, string> progress)
        {
            // Shortcuts and registry entries need the full path.
            targetDir = Path.GetFullPath(targetDir);
            progress(5, "正在创建安装目录...");
            // Throws IOException when part of the path is an existing file, before any file has
            // been written; a test relies on this.
            Directory.CreateDirectory(targetDir);

            progress(20, "正在部署「鹰眼打印」主程序...");
            string appPath = Path.Combine(targetDir, AppExe);
            // The app is embedded as a manifest resource named exactly as AppExe, and File.Create
            // overwrites an app left by an earlier install.
            using (Stream appStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(AppExe))
            using (FileStream file = File.Create(appPath))
            {
                appStream.CopyTo(file);
            }

            progress(40, "正在写入卸载程序...");
            string uninstallPath = Path.Combine(targetDir, UninstallExe);
            // Overwrite is true so a reinstall into the same folder replaces the old uninstaller;
            // this copy is the setup binary itself, which Main later recognises by its name.
            File.Copy(Assembly.GetExecutingAssembly().Location, uninstallPath, true);

            if (desktop)
            {
                progress(55, "正在创建桌面快捷方式...");
                // Every shortcut takes its icon from the app, including the uninstall shortcut.
                WriteShortcut(DesktopShortcutPath(), appPath, appPath);
            }

            if (startMenu)
            {
                progress(70, "正在创建开始菜单程序组...");
                string group = StartMenuGroupPath();
                WriteShortcut(Path.Combine(group, AppName + ".url"), appPath, appPath);
                WriteShortcut(Path.Combine(group, "卸载" + AppName + ".url"), uninstallPath, appPath);
            }

            if (autoStart)
            {
                progress(80, "正在设置开机自动启动...");
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // Quoted so that a path with spaces is read as one command.
                    run.SetValue(RunValue, "\"" + appPath + "\"");
                }
            }

            progress(90, "正在注册卸载信息...");
            // CreateSubKey opens the key if it already exists, so a reinstall overwrites these
            // values.
            using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                uninstall.SetValue("DisplayName", AppName);
                uninstall.SetValue("DisplayVersion", "1.7.2");
                uninstall.SetValue("DisplayIcon", appPath);
                uninstall.SetValue("InstallLocation", targetDir);
                uninstall.SetValue("UninstallString", "\"" + uninstallPath + "\"");
            }

            if (launchNow)
            {
                progress(95, "正在启动「鹰眼打印」...");
                // Started without waiting, in the install folder rather than wherever the setup
                // was run from.
                Process.Start(new ProcessStartInfo(appPath) { WorkingDirectory = targetDir });
            }

            progress(100, "安装完成！");
        }

        /// <summary>
        /// Writes an Internet Shortcut, a Windows shortcut in plain text that needs no COM.
        /// </summary>
        private static void WriteShortcut(string path, string target, string icon)
        {
            // A fresh profile may have no desktop folder yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(target).AbsoluteUri + "\r\nIconFile=" + icon + "\r\nIconIndex=0\r\n");
        }

        private static void RunUninstall(string installDir)
        {
            // Any answer but Yes, including closing the box, leaves everything in place.
            if (MessageBox.Show("确定要从电脑中彻底卸载「鹰眼打印」吗？", "卸载鹰眼打印", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // Errors are shown in a message box instead of thrown, because nothing else
                // catches them in an uninstall run.
                RemoveInstallation(installDir);
                MessageBox.Show("「鹰眼打印」已从您的电脑中卸载。", "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("卸载过程中发生错误：" + ex.Message, "卸载提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes what PerformInstallation made: the registry entries, the shortcuts and the
        /// install folder.
        /// </summary>
        public static void RemoveInstallation(string installDir)
        {
            // Opened writable and checked for null, because the Run key may not exist at all.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (run != null)
                {
                    // With false, a missing value is not an error; the value exists only if
                    // autostart was chosen.
                    run.DeleteValue(RunValue, false);
                }
            }
            // Likewise passes false so a missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            File.Delete(DesktopShortcutPath());
            string group = StartMenuGroupPath();
            if (Directory.Exists(group))
            {
                // Deleting recursively removes both Start menu shortcuts together with their group
                // folder.
                Directory.Delete(group, true);
            }
            try
            {
                // The registry entries and shortcuts go first, so a failure here still leaves the
                // app unregistered.
                Directory.Delete(installDir, true);
            }
            catch (Exception) when (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // On Windows the running uninstall.exe cannot delete itself: cmd.exe removes what
                // is left once this process has exited.
                ProcessStartInfo cleanup = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak > nul & rd /s /q \"" + installDir + "\"");
                cleanup.UseShellExecute = false;
                cleanup.CreateNoWindow = true;
                Process.Start(cleanup);
            }
        }
    }
}
