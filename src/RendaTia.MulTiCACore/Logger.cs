/*
 * Appends timestamped lines to a per-process log file under C:\ztlogs, with an overload that
 * expands an exception into its message, source and stack trace before writing. The file path is
 * built once on first use and then shared by every later call.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO;

namespace RendaTia.MulTiCACore {
    public static class Logger {
        private static string LogFileName = "";
        private static object LockObj = new object();
        public static void Log(string Text) {
            if (LogFileName == "") {
                if (!Directory.Exists(@"C:\ztlogs")) {
                    Directory.CreateDirectory(@"C:\ztlogs");
                }
                // The date is taken only when the path is first built, so a process named App
                // writes to "yyyy_MM_dd_App.log" with its start date, even after midnight.
                LogFileName = @"C:\ztlogs\" + DateTime.Now.ToString("yyyy_MM_dd") + "_" + Process.GetCurrentProcess().ProcessName + ".log";
            }
            // The lock makes threads in this process take turns, so each entry goes to the file in
            // one append.
            lock (LockObj) {
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                sb.Append(DateTime.Now.ToString("HH:mm:ss"));
                sb.Append("]");
                sb.Append(Text);
                sb.Append(Environment.NewLine);
                File.AppendAllText(LogFileName, sb.ToString());
            }
        }
        /// <summary>
        /// Builds one multi-line entry ending in a dash separator and hands it to Log, which adds a
        /// single timestamp at its start.
        /// </summary>
        public static void Log(string Text, Exception Ex) {
            StringBuilder sb = new StringBuilder();
            sb.Append(Text);
            sb.Append(Environment.NewLine);
            sb.Append("Message:");
            sb.Append(Ex.Message);
            sb.Append(Environment.NewLine);
            sb.Append("Source:");
            sb.Append(Ex.Source);
            sb.Append(Environment.NewLine);
            sb.Append("StackTrace:");
            sb.Append(Ex.StackTrace);
            sb.Append(Environment.NewLine);
            sb.Append("----------------------------------------");
            Log(sb.ToString());
        }
    }
}
