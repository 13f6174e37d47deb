using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace TaskCheckSetup.Tests
{
    /// <summary>
    /// A fresh user profile in a temporary folder. The built TaskCheckSetup.exe is started under
    /// mono as a user would, with HOME and the working folder set to it, and the folders are those
    /// that Mono gives the setup there.
    /// </summary>
    public sealed class Profile : IDisposable
    {
        private static readonly string SetupExe = typeof(Profile).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SetupExe").Value;

        public readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "taskcheck-" + Guid.NewGuid().ToString("N"))).FullName;

        public string InstallDir { get { return Path.Combine(Home, ".local", "share", "Programs", "ZensatraSoftware", "TaskCheck"); } }
        public string LegacyDir { get { return Path.Combine(Home, ".local", "share", "ZensatraSoftware", "TaskCheck"); } }
        public string StartMenuDir { get { return Path.Combine(Home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "ZensatraSoftware", "TaskCheck"); } }
        public string WorkDir { get { return Path.Combine(Home, "ZensatraSoftware", "TaskCheck"); } }
        public string BackupRoot { get { return Path.Combine(Home, ".local", "share", "ZensatraSoftware", "installer-backups", "TaskCheck"); } }
        public string UninstallKey { get { return Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "taskcheck"); } }

        public Process Start(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono") { WorkingDirectory = Home, UseShellExecute = false };
            start.ArgumentList.Add(SetupExe);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            start.Environment["HOME"] = Home;
            // Mono would take these over HOME for the application data folders.
            start.Environment.Remove("XDG_DATA_HOME");
            start.Environment.Remove("XDG_CONFIG_HOME");
            return Process.Start(start);
        }

        public int Run(params string[] args)
        {
            using (Process setup = Start(args))
            {
                Assert.True(setup.WaitForExit(120000), "setup did not finish");
                return setup.ExitCode;
            }
        }

        /// <summary>A value of the uninstall key, read from Mono's registry store.</summary>
        public string UninstallValue(string name)
        {
            return XDocument.Load(Path.Combine(UninstallKey, "values.xml")).Root.Elements("value").Single(v => (string)v.Attribute("name") == name).Value;
        }

        /// <summary>The files below a folder, as sorted relative paths.</summary>
        public static string[] Files(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        public void Dispose()
        {
            Directory.Delete(Home, true);
        }
    }
}
