/*
 * Appends timestamped lines to a fixed file in the temp folder. The lock keeps lines from
 * different threads whole, and every exception is swallowed so logging cannot break its caller.
 */
using System;
using System.IO;

namespace BraroNix.WebSetup
{
    static class Log
    {
        static readonly object Gate = new object();
        public static readonly string FilePath =
            Path.Combine(Path.GetTempPath(), "BraroNix-Setup.log");

        public static void Write(string line)
        {
            try
            {
                lock (Gate)
                {
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
