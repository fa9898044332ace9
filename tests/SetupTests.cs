/*
 * xUnit tests that run the real installer and uninstaller against a random temp folder and the
 * current user's actual desktop, Start menu and HKCU registry. xUnit builds a new instance for
 * each test, so each test gets its own targetDir, and Dispose uninstalls whatever a test left
 * behind. Helpers read a written .url file back to a local path and find the wizard's folder text
 * box, and the wizard tests drive the form through its buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace HawkEyePrintSetup.Tests
{
    // One class, so the tests that share the per-user shortcuts and registry keys run in turn.
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Copied from Program, where they are private; the two copies must stay in step.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\HawkEyePrint";
        /// <summary>
        /// A new random name per test instance; the folder does not exist until PerformInstallation
        /// creates it.
        /// </summary>
        private readonly string targetDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            // Skipped when a test never created the folder, so such tests leave shortcuts and keys
            // untouched.
            if (Directory.Exists(targetDir))
            {
                Program.RemoveInstallation(targetDir);
            }
        }

        private int InstallEverythingButLaunch()
        {
            // Starts at -1 so a run that never reports progress differs from every real
            // percentage.
            int last = -1;
            // launchNow is false so the test starts no app process.
            Program.PerformInstallation(targetDir, true, true, true, false, delegate(int pct, string msg) { last = pct; });
            return last;
        }

        private static string ShortcutTarget(string path)
        {
            // Single fails the test when the file has no URL line or more than one.
            string url = File.ReadAllLines(path).Single(l => l.StartsWith("URL="));
            return new Uri(url.Substring(4)).LocalPath;
        }

        private static TextBox DirBox(SetupWizardForm form)
        {
            // Looks only one level into the form's child controls and expects exactly one TextBox
            // there.
            return form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<TextBox>().Single();
        }

        [Fact]
        public void WizardShowsTheDefaultInstallFolder()
        {
            using (SetupWizardForm form = new SetupWizardForm())
            {
                Assert.Equal(Program.GetDefaultInstallDir(), DirBox(form).Text);
            }
        }

        [Fact]
        public void WizardStaysOpenUntilTheInstallEnds()
        {
            // A file, not a folder, so creating a folder beneath it fails at once.
            string blocker = Path.GetTempFileName();
            try
            {
                using (SetupWizardForm form = new SetupWizardForm())
                using (Timer closeErrorBox = new Timer())
                {
                    form.Show();
                    DirBox(form).Text = Path.Combine(blocker, "HawkEyePrint");
                    Button install = form.Controls.OfType<Button>().Single(b => b.Text == "立即安装");
                    install.PerformClick();

                    form.Controls.OfType<Button>().Single(b => b.Text == "取消").PerformClick();
                    form.Close();
                    // Checks that neither Cancel nor Close disposed the form while the install was
                    // still running.
                    Assert.False(form.IsDisposed);

                    // The install fails at once; the error box is closed so the form unlocks.
                    closeErrorBox.Tick += delegate { Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.Close()); };
                    closeErrorBox.Start();
                    // Pumps messages until Install is enabled again; there is no timeout, so a
                    // form that never re-enables the button hangs the test.
                    while (!install.Enabled)
                    {
                        Application.DoEvents();
                    }
                }
            }
            finally
            {
                File.Delete(blocker);
            }
        }

        [Fact]
        public void InstallWritesAppUninstallerShortcutsAndRegistry()
        {
            // 100 is the final progress step, so this also checks that the run reached its end.
            Assert.Equal(100, InstallEverythingButLaunch());

            string app = Path.Combine(targetDir, "HawkEyePrint.exe");
            string uninstaller = Path.Combine(targetDir, "uninstall.exe");
            Assert.True(File.Exists(app));
            Assert.True(File.Exists(uninstaller));
            Assert.Equal(app, ShortcutTarget(Program.DesktopShortcutPath()));
            Assert.Equal(app, ShortcutTarget(Path.Combine(Program.StartMenuGroupPath(), "鹰眼打印.url")));
            Assert.Equal(uninstaller, ShortcutTarget(Path.Combine(Program.StartMenuGroupPath(), "卸载鹰眼打印.url")));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                Assert.Equal("\"" + app + "\"", run.GetValue("HawkEyePrint"));
            }
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                Assert.Equal("\"" + uninstaller + "\"", uninstall.GetValue("UninstallString"));
                // Passes only because Path.GetTempPath gives a full path, which GetFullPath in
                // PerformInstallation leaves unchanged.
                Assert.Equal(targetDir, uninstall.GetValue("InstallLocation"));
            }
        }

        [Fact]
        public void InstallIntoAFolderThatCannotBeCreatedThrows()
        {
            string blocker = Path.GetTempFileName();
            try
            {
                // ThrowsAny also accepts subclasses of IOException, such as
                // DirectoryNotFoundException.
                Assert.ThrowsAny<IOException>(() => Program.PerformInstallation(Path.Combine(blocker, "HawkEyePrint"), false, false, false, false, delegate { }));
            }
            finally
            {
                File.Delete(blocker);
            }
        }

        [Fact]
        public void RemoveInstallationLeavesNothingBehind()
        {
            InstallEverythingButLaunch();

            // Called from the test process rather than from uninstall.exe, so Directory.Delete
            // succeeds and no cmd cleanup runs.
            Program.RemoveInstallation(targetDir);

            Assert.False(Directory.Exists(targetDir));
            Assert.False(File.Exists(Program.DesktopShortcutPath()));
            Assert.False(Directory.Exists(Program.StartMenuGroupPath()));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                Assert.Null(run.GetValue("HawkEyePrint"));
            }
            // OpenSubKey returns null once DeleteSubKeyTree has removed the key.
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }
    }
}
