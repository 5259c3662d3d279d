/*
 * Writes each message to the console and appends it, with a timestamp and separator, to one log
 * file per day in a Log folder under the application base directory. A static lock makes
 * concurrent callers append one at a time. If appending fails with an IOException, it tries to
 * append the exception message to the same file instead, and falls back to the console if that
 * also fails.
 */
using System;
using System.IO;


namespace MultiPdfWebsocket.Common
{
    class LogUtil
    {
        private static readonly object LogLock = new object();

        public static void WriteLog(string msg)
        {
            Console.Out.WriteLine(msg);
            // The directory is created outside the lock; CreateDirectory does nothing if the
            // folder already exists, so a second caller reaching this at the same moment does no
            // harm.
            String directoryPath = System.AppDomain.CurrentDomain.BaseDirectory + "Log";
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            var filePath = System.AppDomain.CurrentDomain.BaseDirectory+"Log"+"\\MultiPdfWebsocket" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";

            // The lock covers the whole try/catch, including the fallback write, so a failing
            // write cannot interleave with another thread's entry.
            lock (LogLock)
            try
            {
                using (StreamWriter streamWriter = File.AppendText(filePath))
                {
                    streamWriter.WriteLine("消息：" + msg);

                    streamWriter.WriteLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                    streamWriter.WriteLine("**************************************************");

                    streamWriter.WriteLine();

                    streamWriter.Flush();
                }
            }catch(IOException ex)
            {
                // The fallback reuses the same path, so it writes the IOException message only if
                // the file has become writable again.
                try
                {
                    using (StreamWriter streamWriter = File.AppendText(filePath))
                    {
                        streamWriter.WriteLine("异常：" + ex.Message);

                        streamWriter.WriteLine("时间：" + DateTime.Now.ToString("yyy-MM-dd HH:mm:ss"));

                        streamWriter.WriteLine("**************************************************");

                        streamWriter.WriteLine();

                        streamWriter.Flush();
                    }
                }
                catch (IOException)
                {
                    Console.Out.WriteLine("异常：" + ex.Message);
                }
            }
            
        }
    }
}
