using System;
using System.IO;
using System.Text;

namespace SmartHome
{
    /// <summary>
    /// Appends time-stamped lines to SmartHome.log in %LocalAppData%\Evritra\SmartHome\. Safe to
    /// call from any thread; a failure to write is dropped, so logging never throws.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object locker = new object();
        private static StreamWriter writer;

        public static string LogFilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "SmartHome", "SmartHome.log"); }
        }

        public static void Info(string message)
        {
            lock (locker)
            {
                try
                {
                    // Opened on first use, and opened again after Dispose.
                    if (writer == null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                        writer = new StreamWriter(LogFilePath, true, Encoding.UTF8);
                        writer.AutoFlush = true;
                    }
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void Dispose()
        {
            lock (locker)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }
        }
    }
}
