/*
 * Appends timestamped lines to a log file under C:\ztlogs and creates that folder on first use.
 * The file name includes the date of the first call and is kept for the rest of the process, so
 * later days still write to that file. A lock serialises the appends. The exception overload logs
 * the text by itself, then a block with the message, source and stack trace.
 */
using System;
using System.IO;
using System.Text;

namespace RendaTia.MulTiCATools
{
    public static class Logger
    {
        private static string LogFileName = "";
        private static object LockObj = new object();
        public static void Log(string Text)
        {
            //文件名称
            if (LogFileName == "")
            {
                // The folder check and the naming run only once per process, while LogFileName is
                // still empty.
                if (!Directory.Exists("C:\\ztlogs"))
                {
                    Directory.CreateDirectory("C:\\ztlogs");
                }

                LogFileName = "C:\\ztlogs\\UserTools" + DateTime.Now.ToString("yyyy_MM_dd") + ".log";
            }

            //文件内容
            lock (LockObj)
            {
                StringBuilder LogContent = new StringBuilder();
                LogContent.Append("[");
                LogContent.Append(DateTime.Now.ToString("HH:mm:ss"));
                LogContent.Append("]");
                LogContent.Append(Text);
                LogContent.Append(Environment.NewLine);
                // AppendAllText creates the file if it does not exist, then adds the line at its
                // end.
                File.AppendAllText(LogFileName, LogContent.ToString());
            }
        }

        public static void Log(String Text, Exception Ex)
        {
            // The text goes into the log twice: once alone here, and again as the first line of
            // the detail block.
            Log(Text);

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
