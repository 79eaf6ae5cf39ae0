/*
 * Appends timestamped messages to one text file per day under a fixed folder, creating the folder
 * on first use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace HttpDownLoad
{
    public static class LogHelper
    {
        private static readonly object _lock = new object();
        public static void WriteLog(string logMsg)
        {
            // The download tasks log concurrently, and the lock keeps their appends to the shared
            // file from interleaving.
            lock (_lock)
            {
                string logDirectory = @"C://HttpDownLoadLogs//";
                // The file name comes from the current date, so entries written after midnight go
                // to a new file.
                string logFileName = DateTime.Now.Date.ToString("yyyy-MM-dd") + ".txt";
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                }

                using (FileStream fs = new FileStream(logDirectory + logFileName, FileMode.Append))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fs, Encoding.Default))
                    {
                        streamWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff") + "：" + logMsg);
                    }
                }
            }
        }
    }
}
