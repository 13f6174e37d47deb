// Stand-in for the Windows shell's link object (CLSID 00021401-0000-0000-C000-000000000046),
// compiled where the build does not run on Windows: Mono on Linux has no COM. Save writes what the
// setup set on the link as plain text lines into the .lnk file, so every link shows its target,
// arguments, working folder and icon. The interfaces' other members do nothing.
using System;
using System.IO;
using System.Text;

namespace TaskCheckSetup
{
    internal static partial class Program
    {
        private class ShellLink : IShellLinkW, IPersistFile
        {
            private string path = "";
            private string arguments = "";
            private string workingDirectory = "";
            private string iconPath = "";
            private int iconIndex = 0;

            public void SetPath(string pszFile) { path = pszFile; }
            public void SetArguments(string pszArgs) { arguments = pszArgs; }
            public void SetWorkingDirectory(string pszDir) { workingDirectory = pszDir; }
            public void SetIconLocation(string pszIconPath, int iIcon) { iconPath = pszIconPath; iconIndex = iIcon; }

            public void Save(string pszFileName, bool fRemember)
            {
                string[] lines = new[] { "Target=" + path, "Arguments=" + arguments, "WorkingDirectory=" + workingDirectory, "IconLocation=" + iconPath, "IconIndex=" + iconIndex };
                File.WriteAllText(pszFileName, String.Join(Environment.NewLine, lines) + Environment.NewLine, Encoding.UTF8);
            }

            public void GetClassID(out Guid pClassID) { pClassID = Guid.Empty; }
            public void IsDirty() { }
            public void Load(string pszFileName, uint dwMode) { }
            public void SaveCompleted(string pszFileName) { }
            public void GetCurFile(out string ppszFileName) { ppszFileName = null; }
            public void GetPath(IntPtr pszFile, int cchMaxPath, IntPtr pfd, uint fFlags) { }
            public void GetIDList(out IntPtr ppidl) { ppidl = IntPtr.Zero; }
            public void SetIDList(IntPtr pidl) { }
            public void GetDescription(IntPtr pszName, int cchMaxName) { }
            public void SetDescription(string pszName) { }
            public void GetWorkingDirectory(IntPtr pszDir, int cchMaxPath) { }
            public void GetArguments(IntPtr pszArgs, int cchMaxPath) { }
            public void GetHotkey(out short pwHotkey) { pwHotkey = 0; }
            public void SetHotkey(short wHotkey) { }
            public void GetShowCmd(out int piShowCmd) { piShowCmd = 0; }
            public void SetShowCmd(int iShowCmd) { }
            public void GetIconLocation(IntPtr pszIconPath, int cchIconPath, out int piIcon) { piIcon = 0; }
            public void SetRelativePath(string pszPathRel, uint dwReserved) { }
            public void Resolve(IntPtr hwnd, uint fFlags) { }
        }
    }
}
