/*
 * Appends timestamped lines to one file per local day, log/yyyyMMdd.log under the application base
 * directory, under a process-wide lock so that concurrent writes don't interleave.
 */
using System;
using System.IO;

namespace CFTool
{
    /// <summary>
    /// 日志: 每天一个文件, 在站点的 log 目录下
    /// </summary>
    public static class Logging
    {
        private static readonly object locker = new object();

        public static void WriteLog(string message)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            lock (locker)
            {
                // Creating the directory on every call does nothing when it exists and restores it
                // if it was removed.
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
            }
        }
    }
}
