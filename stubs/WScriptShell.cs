// A plain stand-in for Windows Script Host's shell (WScript.Shell), which Mono lacks: only what
// Shortcut calls. A shortcut is a plain text file of its target, working folder and icon, one a line.
// The project compiles it into the setup exe when it is not built on Windows.
using System.IO;
using System.Runtime.InteropServices;

namespace BraroNix.WebSetup.Stubs
{
    [ProgId("WScript.Shell")]
    public class WScriptShell
    {
        public WshShortcut CreateShortcut(string path)
        {
            return new WshShortcut(path);
        }
    }

    public class WshShortcut
    {
        readonly string path;

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        public WshShortcut(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path);
                TargetPath = lines[0];
                WorkingDirectory = lines[1];
                IconLocation = lines[2];
            }
        }

        public void Save()
        {
            // A Windows desktop folder always exists; here it may not.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation });
        }
    }
}
