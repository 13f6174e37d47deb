/*
 * Installs or updates a per-user copy of the application from a zip archive embedded in this
 * executable; with --uninstall, it removes only the Start menu folder and the uninstall registry
 * entry. Main parses the switches and, unless running silently, asks for confirmation in message
 * boxes. Install then runs a fixed sequence: stop running instances, back up the existing program
 * and legacy state folders with hash- and timestamp-verified copies, migrate legacy user data,
 * extract the payload, write the home marker, create shortcuts, register for uninstall, and
 * finally empty the legacy folder. The static flag legacyStateBackupVerified carries the backup
 * result to that final cleanup. The path properties are recomputed on every read, so ProjectHome
 * follows the marker file as soon as it is rewritten.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace TaskCheckSetup
{
    internal static partial class Program
    {
        private const string AppName = "TaskCheck";
        private const string Publisher = "ZensatraSoftware";
        /// <summary>
        /// Written to the uninstall registry entry as DisplayVersion.
        /// </summary>
        private const string Version = "2026.09.13.1";
        private const string PublicUrl = "https://software-vendor.example/zensatra-software/TaskCheck/";
        /// <summary>
        /// Name of the marker file that holds the working-data folder path. ProjectHome reads it
        /// from InstallDir and LegacyStateDir, and WriteHomeMarker writes it into InstallDir.
        /// </summary>
        private const string HomeFile = "taskcheck_home.txt";

        private static string InstallDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Publisher, AppName);
            }
        }

        /// <summary>
        /// Older per-user layout. It is backed up, its user data is migrated into ProjectHome, and
        /// at the end of Install it is emptied except for installation-id.txt.
        /// </summary>
        private static string LegacyStateDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Publisher, AppName);
            }
        }

        /// <summary>
        /// Only the drive root is probed, not the backup folder itself; BackupExistingInstallation
        /// creates the folder on whichever root is chosen.
        /// </summary>
        private static string BackupRoot
        {
            get
            {
                // The N: drive is used where it is mapped. Elsewhere the backups stay in LocalAppData.
                string networkRoot = @"N:\installer-backups\TaskCheck";
                // GetPathRoot yields the bare drive root, so this is true whenever that drive is
                // present, even if the backup folder does not yet exist.
                if (Directory.Exists(Path.GetPathRoot(networkRoot))) return networkRoot;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Publisher, "installer-backups", AppName);
            }
        }

        private static string StartMenuDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", Publisher, AppName);
            }
        }

        /// <summary>
        /// Resolved in this order: the marker in InstallDir, then the marker in LegacyStateDir,
        /// then a fixed folder used only for one particular account when that folder exists, and
        /// finally a folder under Documents. The Documents fallback is returned even if it does not
        /// exist; Install creates it.
        /// </summary>
        private static string ProjectHome
        {
            get
            {
                foreach (string markerDir in new[] { InstallDir, LegacyStateDir })
                {
                    string markerPath = Path.Combine(markerDir, HomeFile);
                    // A marker that cannot be read is ignored, and the next candidate is tried
                    // instead of failing the whole lookup.
                    try
                    {
                        if (File.Exists(markerPath))
                        {
                            // Surrounding whitespace is removed first and double quotes second, so
                            // a marker holding "C:\Work\TC" followed by a newline yields
                            // C:\Work\TC. The path is used only if that folder exists.
                            string home = File.ReadAllText(markerPath).Trim().Trim('"');
                            if (!String.IsNullOrWhiteSpace(home) && Directory.Exists(home)) return Path.GetFullPath(home);
                        }
                    }
                    catch { }
                }
                string legacyHome = @"E:\codex\TaskCheck";
                if (String.Equals(Environment.UserName, "devuser", StringComparison.OrdinalIgnoreCase) && Directory.Exists(legacyHome))
                {
                    return legacyHome;
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Publisher, AppName);
            }
        }

        /// <summary>
        /// A single-threaded apartment is needed for the WinForms message boxes and for the COM
        /// shell-link objects created in CreateShortcut. Exit codes are 0 for success or help, 1
        /// when the user cancels, and 2 when installing or uninstalling throws.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            bool silent = false;
            bool uninstall = false;
            // Switches are compared case-insensitively, and unknown arguments are ignored. A help
            // switch anywhere in the list returns 0 at once, even when --uninstall came before it.
            foreach (string arg in args)
            {
                string value = arg.ToLowerInvariant();
                if (value == "--help" || value == "-h" || value == "/?")
                {
                    WinForms.MessageBox.Show("TaskCheckSetup.exe [--silent|--quiet|/silent|/quiet]\nTaskCheckSetup.exe --uninstall [--silent]\n\nInstallationsziel:\n" + InstallDir, "TaskCheck Setup", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                    return 0;
                }
                if (value == "--uninstall" || value == "/uninstall")
                {
                    uninstall = true;
                }
                if (value == "--silent" || value == "--quiet" || value == "/silent" || value == "/quiet" || value == "/verysilent")
                {
                    silent = true;
                }
            }

            try
            {
                if (uninstall)
                {
                    if (!silent)
                    {
                        // ProjectHome is shown here so the user sees which working-data folder is
                        // left untouched by uninstalling.
                        WinForms.DialogResult answer = WinForms.MessageBox.Show("TaskCheck wird aus Startmenue und Windows-Programmliste entfernt.\n\nLokale Messdaten bleiben im Arbeitsordner erhalten:\n" + ProjectHome, "TaskCheck Setup", WinForms.MessageBoxButtons.OKCancel, WinForms.MessageBoxIcon.Information);
                        if (answer != WinForms.DialogResult.OK) return 1;
                    }
                    Uninstall();
                    if (!silent) WinForms.MessageBox.Show("TaskCheck wurde aus Startmenue und Programmliste entfernt. Lokale Messdaten wurden nicht geloescht.", "TaskCheck Setup", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                    return 0;
                }

                // The install path runs only when --uninstall was not given, because the uninstall
                // branch returns before reaching this point.
                if (!silent)
                {
                    WinForms.DialogResult answer = WinForms.MessageBox.Show("TaskCheck wird pro Benutzer installiert oder aktualisiert:\n\n" + InstallDir, "TaskCheck Setup", WinForms.MessageBoxButtons.OKCancel, WinForms.MessageBoxIcon.Information);
                    if (answer != WinForms.DialogResult.OK) return 1;
                }

                Install();

                if (!silent)
                {
                    WinForms.MessageBox.Show("TaskCheck wurde installiert:\n\n" + InstallDir + "\n\nArbeitsdaten:\n" + ProjectHome, "TaskCheck Setup", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                }
                return 0;
            }
            catch (Exception exception)
            {
                // The error box appears only when not silent. The log is written under ProjectHome
                // in any case, for example install-logs\TaskCheckSetup-error-20260913-142501.log.
                // If writing the log fails, that failure is swallowed so the exit code stays 2.
                if (!silent) WinForms.MessageBox.Show(exception.ToString(), "TaskCheck Setup", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
                try
                {
                    string logDir = Path.Combine(ProjectHome, "install-logs");
                    Directory.CreateDirectory(logDir);
                    string log = "TaskCheckSetup-error-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log";
                    File.WriteAllText(Path.Combine(logDir, log), exception.ToString());
                }
                catch { }
                return 2;
            }
        }

        /// <summary>
        /// Order matters. Instances are stopped first so their files are not locked during backup
        /// and extraction. ProjectHome is read once, before the marker is rewritten, and the same
        /// value is passed on. The backup runs before migration and extraction, so it holds the
        /// state from before the update. Legacy cleanup comes last, after the data has been copied
        /// and the backup verified.
        /// </summary>
        private static void Install()
        {
            StopRunningApplications();
            string home = ProjectHome;
            BackupExistingInstallation();
            Directory.CreateDirectory(home);
            MigrateLegacyUserData(home);
            Directory.CreateDirectory(InstallDir);
            Directory.CreateDirectory(StartMenuDir);
            ExtractPayload();
            WriteHomeMarker(home);
            CleanupInstallDirWorkingCopies();
            CopySelf();
            CreateShortcuts();
            RegisterUninstall();
            CleanupLegacyStateDirectory();
        }

        /// <summary>
        /// Process names are given without the .exe extension. An instance with a main window first
        /// gets a close request and up to 5 seconds to exit; anything still running, including
        /// windowless instances, is then killed with another 5-second wait.
        /// </summary>
        private static void StopRunningApplications()
        {
            foreach (string name in new[] { AppName, "TaskCheckGUI" })
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    // Skips this setup process itself, in case it happens to run under one of
                    // these names.
                    if (process.Id == Process.GetCurrentProcess().Id) continue;
                    try
                    {
                        if (process.MainWindowHandle != IntPtr.Zero)
                        {
                            process.CloseMainWindow();
                            process.WaitForExit(5000);
                        }
                        if (!process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Set only after the legacy folder has been copied and the copy verified.
        /// CleanupLegacyStateDirectory refuses to empty a non-empty legacy folder while this is
        /// still false.
        /// </summary>
        private static bool legacyStateBackupVerified = false;

        /// <summary>
        /// Both backups share one timestamp that includes milliseconds, for example
        /// backup-program-20260913-142501-123. CopyDirectoryVerified throws if its target already
        /// exists, and the unique stamp prevents that between runs. Empty or missing folders are
        /// not backed up.
        /// </summary>
        private static void BackupExistingInstallation()
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
            Directory.CreateDirectory(BackupRoot);
            if (Directory.Exists(InstallDir) && Directory.EnumerateFileSystemEntries(InstallDir).Any())
            {
                CopyDirectoryVerified(InstallDir, Path.Combine(BackupRoot, "backup-program-" + stamp));
            }
            if (Directory.Exists(LegacyStateDir) && Directory.EnumerateFileSystemEntries(LegacyStateDir).Any())
            {
                CopyDirectoryVerified(LegacyStateDir, Path.Combine(BackupRoot, "backup-legacy-layout-" + stamp));
                legacyStateBackupVerified = true;
            }
        }

        /// <summary>
        /// Only the listed names are copied, and each only when nothing of either kind with that
        /// name exists in home. Existing working data is therefore never overwritten. The sources
        /// are copied, not moved; CleanupLegacyStateDirectory removes them later.
        /// </summary>
        private static void MigrateLegacyUserData(string home)
        {
            if (!Directory.Exists(LegacyStateDir)) return;
            Directory.CreateDirectory(home);
            string[] managed = new[] { "data", "site", "backups", "taskcheck_gui_config.json", "update-state.json", "taskcheck_live.log", "taskcheck_monitor.pid", "taskcheck_crash.log", "taskcheck_gui_performance.log", "install_render.log" };
            foreach (string name in managed)
            {
                string source = Path.Combine(LegacyStateDir, name);
                string target = Path.Combine(home, name);
                if (Directory.Exists(source) && !Directory.Exists(target) && !File.Exists(target))
                {
                    CopyDirectoryVerified(source, target);
                }
                else if (File.Exists(source) && !File.Exists(target) && !Directory.Exists(target))
                {
                    CopyFileVerified(source, target);
                }
            }
        }

        /// <summary>
        /// Deletes every top-level entry of the legacy folder except installation-id.txt. Each
        /// entry is checked for being a reparse point before anything is deleted, and the folder is
        /// listed again afterwards to confirm the result.
        /// </summary>
        private static void CleanupLegacyStateDirectory()
        {
            if (!Directory.Exists(LegacyStateDir)) return;
            // An empty legacy folder passes even without a backup, since there is nothing to lose.
            if (Directory.EnumerateFileSystemEntries(LegacyStateDir).Any() && !legacyStateBackupVerified)
            {
                throw new InvalidOperationException("Der bisherige TaskCheck-Ordner wurde nicht vollständig gesichert.");
            }
            foreach (string entry in Directory.GetFileSystemEntries(LegacyStateDir))
            {
                if (String.Equals(Path.GetFileName(entry), "installation-id.txt", StringComparison.OrdinalIgnoreCase)) continue;
                RejectReparsePoint(entry);
                if (Directory.Exists(entry)) Directory.Delete(entry, true);
                else File.Delete(entry);
            }
            string[] remaining = Directory.GetFileSystemEntries(LegacyStateDir);
            // Passes when the folder is empty or holds only installation-id.txt. For example, a
            // leftover locked log file beside the id file gives a length of 2 and throws.
            if (remaining.Length > 1 || remaining.Length == 1 && !String.Equals(Path.GetFileName(remaining[0]), "installation-id.txt", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("LocalAppData konnte nicht bis auf installation-id.txt bereinigt werden.");
            }
        }

        /// <summary>
        /// Covers symbolic links and junctions, which both carry the ReparsePoint attribute.
        /// Throwing here stops the copy or delete instead of following the link.
        /// </summary>
        private static void RejectReparsePoint(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Verknüpfungen werden nicht migriert: " + path);
            }
        }

        /// <summary>
        /// Assumes path begins with root. For root C:\a and path C:\a\b\c.txt, the result is
        /// b\c.txt. Both callers pass full paths from the same enumeration, so the prefix matches.
        /// </summary>
        private static string RelativePath(string root, string path)
        {
            return path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Returns the SHA-256 digest as 64 uppercase hex characters, because the dashes that
        /// BitConverter inserts are removed.
        /// </summary>
        private static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }

        /// <summary>
        /// Because overwrite is false, the copy throws if destination already exists, so a backup
        /// never replaces an earlier file. Creation and last-write times are copied, then size,
        /// hash and both times are all compared before the copy counts as done.
        /// </summary>
        private static void CopyFileVerified(string source, string destination)
        {
            RejectReparsePoint(source);
            string parent = Path.GetDirectoryName(destination);
            if (!String.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            File.Copy(source, destination, false);
            File.SetCreationTimeUtc(destination, File.GetCreationTimeUtc(source));
            File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
            if (new FileInfo(source).Length != new FileInfo(destination).Length || !String.Equals(HashFile(source), HashFile(destination), StringComparison.OrdinalIgnoreCase) || File.GetCreationTimeUtc(source) != File.GetCreationTimeUtc(destination) || File.GetLastWriteTimeUtc(source) != File.GetLastWriteTimeUtc(destination))
            {
                throw new IOException("Dateisicherung konnte nicht verifiziert werden: " + source);
            }
        }

        /// <summary>
        /// Both paths are normalized without a trailing separator so RelativePath cuts the prefix
        /// at the same place for every entry. Folders are created before files and get their
        /// timestamps only after all files are in place, because adding entries changes a folder's
        /// last-write time. The target must not exist beforehand.
        /// </summary>
        private static void CopyDirectoryVerified(string source, string destination)
        {
            source = Path.GetFullPath(source.TrimEnd(Path.DirectorySeparatorChar));
            destination = Path.GetFullPath(destination.TrimEnd(Path.DirectorySeparatorChar));
            RejectReparsePoint(source);
            if (Directory.Exists(destination) || File.Exists(destination))
            {
                throw new IOException("Sicherungsziel existiert bereits: " + destination);
            }
            Directory.CreateDirectory(destination);
            string[] directories = Directory.GetDirectories(source, "*", SearchOption.AllDirectories);
            // Sorting by ascending length puts every parent before its children, since a parent
            // path is always a prefix of its child paths.
            Array.Sort(directories, delegate(string left, string right) { return left.Length.CompareTo(right.Length); });
            foreach (string directory in directories)
            {
                RejectReparsePoint(directory);
                Directory.CreateDirectory(Path.Combine(destination, RelativePath(source, directory)));
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                CopyFileVerified(file, Path.Combine(destination, RelativePath(source, file)));
            }
            // Descending length sets the times of child folders before their parents.
            Array.Sort(directories, delegate(string left, string right) { return right.Length.CompareTo(left.Length); });
            foreach (string directory in directories)
            {
                string target = Path.Combine(destination, RelativePath(source, directory));
                Directory.SetCreationTimeUtc(target, Directory.GetCreationTimeUtc(directory));
                Directory.SetLastWriteTimeUtc(target, Directory.GetLastWriteTimeUtc(directory));
            }
            Directory.SetCreationTimeUtc(destination, Directory.GetCreationTimeUtc(source));
            Directory.SetLastWriteTimeUtc(destination, Directory.GetLastWriteTimeUtc(source));
            VerifyDirectoryCopy(source, destination);
        }

        /// <summary>
        /// Compares the relative folder and file lists case-insensitively, then the times of every
        /// folder, then size, hash and times of every file, and finally the root folder's times.
        /// Any mismatch throws, naming the relative path.
        /// </summary>
        private static void VerifyDirectoryCopy(string source, string destination)
        {
            string[] sourceDirs = Directory.GetDirectories(source, "*", SearchOption.AllDirectories).Select(path => RelativePath(source, path)).OrderBy(path => path).ToArray();
            string[] destinationDirs = Directory.GetDirectories(destination, "*", SearchOption.AllDirectories).Select(path => RelativePath(destination, path)).OrderBy(path => path).ToArray();
            string[] sourceFiles = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(path => RelativePath(source, path)).OrderBy(path => path).ToArray();
            string[] destinationFiles = Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Select(path => RelativePath(destination, path)).OrderBy(path => path).ToArray();
            if (!sourceDirs.SequenceEqual(destinationDirs, StringComparer.OrdinalIgnoreCase) || !sourceFiles.SequenceEqual(destinationFiles, StringComparer.OrdinalIgnoreCase))
            {
                throw new IOException("Verzeichnissicherung ist unvollständig: " + destination);
            }
            foreach (string directory in sourceDirs)
            {
                string sourcePath = Path.Combine(source, directory);
                string targetPath = Path.Combine(destination, directory);
                if (Directory.GetCreationTimeUtc(sourcePath) != Directory.GetCreationTimeUtc(targetPath) || Directory.GetLastWriteTimeUtc(sourcePath) != Directory.GetLastWriteTimeUtc(targetPath))
                {
                    throw new IOException("Ordnerzeitstempel stimmt nicht: " + directory);
                }
            }
            foreach (string file in sourceFiles)
            {
                string sourcePath = Path.Combine(source, file);
                string targetPath = Path.Combine(destination, file);
                if (new FileInfo(sourcePath).Length != new FileInfo(targetPath).Length || !String.Equals(HashFile(sourcePath), HashFile(targetPath), StringComparison.OrdinalIgnoreCase) || File.GetCreationTimeUtc(sourcePath) != File.GetCreationTimeUtc(targetPath) || File.GetLastWriteTimeUtc(sourcePath) != File.GetLastWriteTimeUtc(targetPath))
                {
                    throw new IOException("Dateisicherung stimmt nicht: " + file);
                }
            }
            if (Directory.GetCreationTimeUtc(source) != Directory.GetCreationTimeUtc(destination) || Directory.GetLastWriteTimeUtc(source) != Directory.GetLastWriteTimeUtc(destination))
            {
                throw new IOException("Zeitstempel des Sicherungsordners stimmen nicht.");
            }
        }

        /// <summary>
        /// Removes working-data folders and runtime files from the program folder when the working
        /// data lives elsewhere. When home is the program folder itself, it returns early so live
        /// data is not deleted. Names outside these two lists, such as the GUI config file, are
        /// left alone.
        /// </summary>
        private static void CleanupInstallDirWorkingCopies()
        {
            string home = ProjectHome;
            if (String.Equals(home, InstallDir, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            foreach (string name in new[] { "data", "site", "backups" })
            {
                string path = Path.Combine(InstallDir, name);
                if (Directory.Exists(path)) Directory.Delete(path, true);
            }
            foreach (string name in new[] { "taskcheck_live.log", "taskcheck_monitor.pid", "taskcheck_crash.log", "install_render.log" })
            {
                string path = Path.Combine(InstallDir, name);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Reads the embedded resource TaskCheckPayload.zip. Every entry is resolved to a full path
        /// and must stay inside InstallDir. Files already present under data are kept, and every
        /// other file is overwritten.
        /// </summary>
        private static void ExtractPayload()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream payload = assembly.GetManifestResourceStream("TaskCheckPayload.zip"))
            {
                if (payload == null) throw new InvalidOperationException("Payload nicht gefunden.");
                using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    // The trailing separator keeps a sibling folder whose name merely starts with
                    // the same text from passing the prefix test.
                    string root = Path.GetFullPath(InstallDir + Path.DirectorySeparatorChar);
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                        if (String.IsNullOrWhiteSpace(relative)) continue;
                        string destination = Path.GetFullPath(Path.Combine(InstallDir, relative));
                        // An entry such as ../x.dll resolves outside root and aborts extraction.
                        // Entries extracted before it remain on disk.
                        if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ungültiger Pfad im Setup-Payload: " + entry.FullName);
                        // Zip directory entries end with a forward slash and only need the folder
                        // created.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                        {
                            Directory.CreateDirectory(destination);
                            continue;
                        }
                        if (relative.StartsWith("data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(destination))
                        {
                            continue;
                        }
                        string parent = Path.GetDirectoryName(destination);
                        if (!String.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        entry.ExtractToFile(destination, true);
                    }
                }
            }
        }

        /// <summary>
        /// The trailing newline is harmless, because ProjectHome trims the marker text when reading
        /// it.
        /// </summary>
        private static void WriteHomeMarker(string home)
        {
            File.WriteAllText(Path.Combine(InstallDir, HomeFile), home + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>
        /// Places the setup executable inside InstallDir, where the uninstall shortcut and the
        /// registry uninstall strings expect it. The copy is skipped when setup already runs from
        /// there, since a file cannot be copied onto itself.
        /// </summary>
        private static void CopySelf()
        {
            string source = WinForms.Application.ExecutablePath;
            string destination = Path.Combine(InstallDir, "TaskCheckSetup.exe");
            if (!String.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, destination, true);
            }
        }

        private static void CreateShortcuts()
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), EnvironmentVariableTarget.Process);
            string icon = Path.Combine(InstallDir, "assets", "taskcheck.ico");
            string home = ProjectHome;
            string homeArg = "--home \"" + home + "\"";
            string templateDir = Path.Combine(InstallDir, "StartMenuTemplates");
            Directory.CreateDirectory(templateDir);
            // Removes a shortcut with an ASCII spelling of the name, so only the umlaut version
            // created below remains. StartMenuDir exists because Install created it, and
            // File.Delete does nothing if the file is missing.
            File.Delete(Path.Combine(StartMenuDir, "Pruefung starten.lnk"));
            // The same five entries go into the Start menu and into a template folder inside
            // InstallDir, and the template folder is then handed to the external registration
            // helper.
            CreateShortcutSet(StartMenuDir, home, homeArg, icon);
            CreateShortcutSet(templateDir, home, homeArg, icon);
            RegisterStartMenuTemplates(templateDir);
        }

        private static void CreateShortcutSet(string targetDirectory, string home, string homeArg, string icon)
        {
            CreateShortcut(Path.Combine(targetDirectory, "TaskCheck.lnk"), Path.Combine(InstallDir, "TaskCheckGUI.exe"), homeArg, home, icon);
            CreateShortcut(Path.Combine(targetDirectory, "Prüfung starten.lnk"), Path.Combine(InstallDir, "TaskCheck.exe"), "--interval 71 --jitter-seconds 7 --fixed-interval --render-every 10 --limit-processes 120 --max-hotspots 999 --home \"" + home + "\"", home, icon);
            CreateUrl(Path.Combine(targetDirectory, "Lokale Auswertung.url"), new Uri(Path.Combine(home, "site", AppName, "index.html")).AbsoluteUri, icon);
            CreateUrl(Path.Combine(targetDirectory, "Webseite.url"), PublicUrl, icon);
            CreateShortcut(Path.Combine(targetDirectory, "Deinstallieren.lnk"), Path.Combine(InstallDir, "TaskCheckSetup.exe"), "--uninstall", InstallDir, icon);
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash, for example
        /// a"b becomes "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Runs an optional helper executable only if it exists, passing the template folder and
        /// the website path. It waits up to 30 seconds and then kills the helper. Every failure is
        /// swallowed, so installation does not depend on the helper.
        /// </summary>
        private static void RegisterStartMenuTemplates(string templateDir)
        {
            string manager = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZensatraSoftware", "Startmenue-Verwaltung", "ZensatraStartmenueVerwaltung.exe");
            if (!File.Exists(manager)) return;
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = manager,
                    Arguments = "register-templates taskcheck \"TaskCheck\" " + QuoteArgument(templateDir) + " \"TaskCheck.lnk\" --website-path \"TaskCheck/index.html\" --sync --silent",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }))
                {
                    if (process != null && !process.WaitForExit(30000)) process.Kill();
                }
            }
            catch { }
        }

        /// <summary>
        /// Any existing shortcut is deleted and replaced. A null argument string becomes empty, and
        /// a null working directory falls back to the target's folder. The icon is set only when
        /// the icon file exists, and the link is written to disk through IPersistFile.Save.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetPath, string arguments, string workingDirectory, string iconPath)
        {
            if (File.Exists(shortcutPath)) File.Delete(shortcutPath);
            IShellLinkW shortcut = (IShellLinkW)new ShellLink();
            shortcut.SetPath(targetPath);
            shortcut.SetArguments(arguments ?? "");
            shortcut.SetWorkingDirectory(workingDirectory ?? Path.GetDirectoryName(targetPath));
            if (File.Exists(iconPath)) shortcut.SetIconLocation(iconPath, 0);
            IPersistFile persist = (IPersistFile)shortcut;
            persist.Save(shortcutPath, true);
        }

        /// <summary>
        /// Writes an internet-shortcut file with a URL line, plus icon lines only when the icon
        /// file exists.
        /// </summary>
        private static void CreateUrl(string path, string url, string iconPath)
        {
            string icon = File.Exists(iconPath) ? "IconFile=" + iconPath + "\r\nIconIndex=0\r\n" : "";
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + url + "\r\n" + icon);
        }

        /// <summary>
        /// A key under the current user's Uninstall branch lists the application in that user's
        /// installed-programs list. Both uninstall strings quote the setup path, and the quiet one
        /// adds --silent. NoModify and NoRepair set to 1 mark the modify and repair actions as
        /// unavailable. TaskCheckHome records the working-data folder.
        /// </summary>
        private static void RegisterUninstall()
        {
            string uninstall = Path.Combine(InstallDir, "TaskCheckSetup.exe");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaskCheck"))
            {
                if (key == null) return;
                key.SetValue("DisplayName", AppName, RegistryValueKind.String);
                key.SetValue("DisplayVersion", Version, RegistryValueKind.String);
                key.SetValue("Publisher", Publisher, RegistryValueKind.String);
                key.SetValue("InstallLocation", InstallDir, RegistryValueKind.String);
                key.SetValue("DisplayIcon", Path.Combine(InstallDir, "assets", "taskcheck.ico"), RegistryValueKind.String);
                key.SetValue("URLInfoAbout", PublicUrl, RegistryValueKind.String);
                key.SetValue("TaskCheckHome", ProjectHome, RegistryValueKind.String);
                key.SetValue("UninstallString", "\"" + uninstall + "\" --uninstall", RegistryValueKind.String);
                key.SetValue("QuietUninstallString", "\"" + uninstall + "\" --uninstall --silent", RegistryValueKind.String);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Removes only the Start menu folder, including its subfolders, and the uninstall key. The
        /// program folder, working data, backups and the template folder are left in place. With
        /// false as its second argument, DeleteSubKeyTree does not throw if the key is already
        /// gone.
        /// </summary>
        private static void Uninstall()
        {
            if (Directory.Exists(StartMenuDir)) Directory.Delete(StartMenuDir, true);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\TaskCheck", false);
        }

        /// <summary>
        /// Managed view of the COM IPersistFile interface. The methods must stay in the interface's
        /// vtable order, because calls are dispatched by position; only Save is used here.
        /// </summary>
        [ComImport]
        [Guid("0000010b-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPersistFile
        {
            void GetClassID(out Guid pClassID);
            void IsDirty();
            void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
            void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, bool fRemember);
            void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
            void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
        }

        /// <summary>
        /// Managed view of the COM IShellLinkW interface, in vtable order, so no member may be
        /// moved, removed or inserted. Only SetPath, SetArguments, SetWorkingDirectory and
        /// SetIconLocation are called, and the getters taking IntPtr buffers are unused.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath(IntPtr pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription(IntPtr pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory(IntPtr pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments(IntPtr pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation(IntPtr pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
