/*
 * Runs the built setup end to end, each test inside its own Profile, a temporary home that is
 * deleted afterwards. InstallTests run it with --silent and check the installed files, start menu
 * entries, uninstall registry values, legacy migration and backups. BoxTests start it without
 * --silent, or with a help flag, and answer its message box through xdotool. Across the tests the
 * exit codes checked are 0 for success, 1 after Escape with nothing created, and 2 for a failure
 * that leaves an error log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TaskCheckSetup.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Kept in ordinal order, the same order Profile.Files returns, so Assert.Equal can compare
        /// arrays element by element; the start menu folder and its StartMenuTemplates copy must
        /// each hold exactly these five files.
        /// </summary>
        private static readonly string[] StartMenuSet = { "Deinstallieren.lnk", "Lokale Auswertung.url", "Prüfung starten.lnk", "TaskCheck.lnk", "Webseite.url" };

        [Fact]
        public void SilentInstallIntoEmptyProfile()
        {
            using (Profile profile = new Profile())
            {
                // A running TaskCheck: a copy of sleep under that name.
                string running = Path.Combine(profile.Home, "TaskCheck");
                // A copy of sleep named TaskCheck stands in for the program; the silent install is
                // expected to stop it, and the test allows ten seconds for that.
                File.Copy("/bin/sleep", running);
                using (Process taskCheck = Process.Start(running, "300"))
                {
                    try
                    {
                        Assert.Equal(0, profile.Run("--silent"));
                        Assert.True(taskCheck.WaitForExit(10000), "TaskCheck was not stopped");
                    }
                    finally
                    {
                        // Kills the 300-second sleep if an assertion failed, so it does not
                        // outlive the test.
                        if (!taskCheck.HasExited) taskCheck.Kill();
                    }
                }
                Assert.True(File.Exists(Path.Combine(profile.InstallDir, "assets", "taskcheck.ico")));
                Assert.True(File.Exists(Path.Combine(profile.InstallDir, "TaskCheckSetup.exe")));
                // Trim allows for a trailing newline in the marker; with no legacy marker, the
                // work folder defaults to Profile.WorkDir.
                Assert.Equal(profile.WorkDir, File.ReadAllText(Path.Combine(profile.InstallDir, "taskcheck_home.txt")).Trim());
                Assert.Equal(StartMenuSet, Profile.Files(profile.StartMenuDir));
                Assert.Equal(StartMenuSet, Profile.Files(Path.Combine(profile.InstallDir, "StartMenuTemplates")));
                string[] link = File.ReadAllLines(Path.Combine(profile.StartMenuDir, "Prüfung starten.lnk"));
                Assert.Contains("Target=" + Path.Combine(profile.InstallDir, "TaskCheck.exe"), link);
                // EndsWith allows other options before --home; the path is quoted so that folders
                // containing spaces survive.
                Assert.EndsWith("--home \"" + profile.WorkDir + "\"", link.Single(line => line.StartsWith("Arguments=")));
                // The URL is compared as a file URI, so characters such as spaces appear escaped,
                // as in %20.
                Assert.Contains("URL=" + new Uri(Path.Combine(profile.WorkDir, "site", "TaskCheck", "index.html")).AbsoluteUri, File.ReadAllLines(Path.Combine(profile.StartMenuDir, "Lokale Auswertung.url")));
                Assert.Equal("2026.09.13.1", profile.UninstallValue("DisplayVersion"));
                Assert.Equal(profile.WorkDir, profile.UninstallValue("TaskCheckHome"));
            }
        }

        [Fact]
        public void SilentUninstallKeepsInstallAndData()
        {
            using (Profile profile = new Profile())
            {
                Assert.Equal(0, profile.Run("--silent"));
                // Uninstall removes the start menu folder and the uninstall key but leaves both
                // the program folder and the work folder in place.
                Assert.Equal(0, profile.Run("--uninstall", "--silent"));
                Assert.False(Directory.Exists(profile.StartMenuDir));
                Assert.False(Directory.Exists(profile.UninstallKey));
                Assert.True(File.Exists(Path.Combine(profile.InstallDir, "TaskCheckSetup.exe")));
                Assert.True(Directory.Exists(profile.WorkDir));
            }
        }

        [Fact]
        public void LinkInLegacyFolderFailsWithLog()
        {
            using (Profile profile = new Profile())
            {
                string target = Path.Combine(profile.Home, "target.txt");
                File.WriteAllText(target, "outside");
                Directory.CreateDirectory(profile.LegacyDir);
                // A symbolic link in the legacy folder that points outside it must make the
                // install fail with 2 and write exactly one error log under the default work
                // folder.
                File.CreateSymbolicLink(Path.Combine(profile.LegacyDir, "link.txt"), target);
                Assert.Equal(2, profile.Run("--silent"));
                Assert.Single(Directory.GetFiles(Path.Combine(profile.WorkDir, "install-logs"), "TaskCheckSetup-error-*.log"));
            }
        }

        /// <summary>
        /// A first install migrates the legacy folder into the work folder its marker names; a
        /// second run updates over it. Both back up what they replace, verified.
        /// </summary>
        [Fact]
        public void MigrationThenUpdate()
        {
            using (Profile profile = new Profile())
            {
                // A work path with a space, written into the marker (232) with quotes, padding and
                // a newline, which the setup must strip (237).
                string work = Path.Combine(profile.Home, "my work");
                Directory.CreateDirectory(work);
                // An existing config in the work folder must survive migration instead of being
                // replaced by the legacy one (239).
                File.WriteAllText(Path.Combine(work, "taskcheck_gui_config.json"), "own");
                Directory.CreateDirectory(Path.Combine(profile.LegacyDir, "data", "sub"));
                File.WriteAllText(Path.Combine(profile.LegacyDir, "data", "sub", "m.csv"), "1;2");
                File.WriteAllText(Path.Combine(profile.LegacyDir, "taskcheck_gui_config.json"), "legacy");
                File.WriteAllText(Path.Combine(profile.LegacyDir, "installation-id.txt"), "id");
                File.WriteAllText(Path.Combine(profile.LegacyDir, "notes.txt"), "notes");
                File.WriteAllText(Path.Combine(profile.LegacyDir, "taskcheck_home.txt"), "  \"" + work + "\"  \n");
                // Taken before the run, so the single backup-legacy-layout-* folder can be shown
                // to hold every legacy file, including those that were not migrated.
                string[] legacyFiles = Profile.Files(profile.LegacyDir);

                Assert.Equal(0, profile.Run("--silent"));
                string marker = Path.Combine(profile.InstallDir, "taskcheck_home.txt");
                Assert.Equal(work, File.ReadAllText(marker).Trim());
                Assert.Equal("1;2", File.ReadAllText(Path.Combine(work, "data", "sub", "m.csv")));
                Assert.Equal("own", File.ReadAllText(Path.Combine(work, "taskcheck_gui_config.json")));
                Assert.Equal(legacyFiles, Profile.Files(Directory.GetDirectories(profile.BackupRoot, "backup-legacy-layout-*").Single()));
                Assert.Equal(new[] { "installation-id.txt" }, Profile.Files(profile.LegacyDir));
                // Snapshot of the program folder; the update must copy exactly these files into
                // one backup-program-* folder.
                string[] installed = Profile.Files(profile.InstallDir);

                Assert.Equal(0, profile.Run("--silent"));
                Assert.Equal(installed, Profile.Files(Directory.GetDirectories(profile.BackupRoot, "backup-program-*").Single()));
                Assert.Equal(work, File.ReadAllText(marker).Trim());
                // Only the migrated data and the work folder's own config are present: notes.txt
                // and the legacy config are not copied over, and the update adds nothing.
                Assert.Equal(new[] { Path.Combine("data", "sub", "m.csv"), "taskcheck_gui_config.json" }, Profile.Files(work));
                Assert.Equal("1;2", File.ReadAllText(Path.Combine(work, "data", "sub", "m.csv")));
            }
        }
    }

    /// <summary>
    /// The message boxes, under an X display. They are found by their title, so the tests of this
    /// class run one after the other.
    /// </summary>
    public class BoxTests
    {
        private static int AnswerBox(Process setup, string key)
        {
            // timeout caps the wait at 30 seconds; --sync waits until a window with exactly this
            // title exists, and the first line of output is its id.
            using (Process search = Process.Start(new ProcessStartInfo("timeout", "30 xdotool search --sync --name \"^TaskCheck Setup$\"") { RedirectStandardOutput = true }))
            {
                string window = search.StandardOutput.ReadLine();
                Assert.False(String.IsNullOrEmpty(window), "no box shown");
                // The key is sent again until the box has taken it.
                for (int attempt = 0; attempt < 30 && !setup.WaitForExit(1000); attempt++)
                {
                    // At most 30 keypresses, one per second, ending as soon as the setup exits.
                    Process.Start("xdotool", "key --window " + window + " " + key).WaitForExit();
                }
            }
            Assert.True(setup.WaitForExit(30000), "box not closed");
            return setup.ExitCode;
        }

        [Fact]
        public void HelpWinsAndShowsUsage()
        {
            using (Profile profile = new Profile())
            using (Process setup = profile.Start("--silent", "--HELP"))
            {
                // --HELP in capitals, given together with --silent, must still show the usage box;
                // Return closes it with 0 and nothing is installed.
                Assert.Equal(0, AnswerBox(setup, "Return"));
                Assert.False(Directory.Exists(profile.InstallDir));
                Assert.False(Directory.Exists(profile.UninstallKey));
            }
        }

        [Fact]
        public void CancelledInstallChangesNothing()
        {
            using (Profile profile = new Profile())
            using (Process setup = profile.Start())
            {
                // Escape on the first box of an interactive install returns 1 and creates neither
                // the program folder nor the start menu folder.
                Assert.Equal(1, AnswerBox(setup, "Escape"));
                Assert.False(Directory.Exists(profile.InstallDir));
                Assert.False(Directory.Exists(profile.StartMenuDir));
            }
        }
    }
}
