/*
 * Decides whether a game window belongs to a process started from a given folder. GameRunning
 * walks the top-level windows with the Unity class and the given title, maps each window to its
 * process id, and checks that process's executable path with Inside.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace BraroNix.WebSetup
{
    static class Native
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

        /// <summary>A Unity game that is running FROM THIS folder.</summary>
        public static bool GameRunning(string dir)
        {
            var w = IntPtr.Zero;
            // Passing the previous handle as the start point continues the search after it. The
            // loop ends when FindWindowEx returns zero.
            while ((w = FindWindowEx(IntPtr.Zero, w, "UnityWndClass", "BraroNix")) != IntPtr.Zero)
            {
                uint pid;
                GetWindowThreadProcessId(w, out pid);
                try
                {
                    using (var p = Process.GetProcessById((int)pid))
                    {
                        if (Inside(p.MainModule.FileName, dir))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                    // Cannot tell whose window it is - do not cause a destructive choice.
                    return true;
                }
            }
            return false;
        }

        public static bool Inside(string path, string dir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir))
            {
                return false;
            }
            // The trailing separator keeps a sibling such as C:\Game2 from matching C:\Game. The
            // comparison also ignores case.
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
