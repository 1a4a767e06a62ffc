/*
 * A single shared logger that appends timestamped lines to one text file per day under a Log
 * folder next to the executable. Each write opens the file, appends and closes it again. A static
 * lock keeps threads in this process from writing at the same time. Any failure is swallowed, so
 * logging never throws to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Common
{
    /// <summary>
    /// 日志：按日期追加写入 Log/ 目录下的文本文件
    /// </summary>
    public class Log
    {
        /// <summary>
        /// ERROR and Error are separate values. The enum name becomes part of the file name, so
        /// they write to different files.
        /// </summary>
        public enum LogType
        {
            PRODUCE = 0,
            ERROR = 1,
            Error = 2,
            Warning = 3,
            Debug = 4,
            Connection = 5,
            Menu = 10
        }

        /// <summary>
        /// Created once, eagerly. GetIns always returns this one instance.
        /// </summary>
        private static Log ins = new Log();
        private static readonly object fileLock = new object();

        public static Log GetIns()
        {
            return ins;
        }

        public void WriteReadmeLog(ArrayList lines, LogType logType, string name = "")
        {
            List<string> list = new List<string>();
            if (lines != null)
            {
                // Convert.ToString turns a null element into an empty line.
                foreach (object line in lines) list.Add(Convert.ToString(line));
            }
            WriteReadmeLog(list, logType, name);
        }

        public void WriteReadmeLog(List<string> lines, LogType logType, string name = "")
        {
            Write(logType, name, lines ?? new List<string>());
        }

        public void WriteErrorLog(Exception ex, LogType logType)
        {
            // The name is fixed as "Error", so LogType.Connection writes to
            // ErrorConnection_yyyyMMdd.txt. A null exception logs an empty line.
            Write(logType, "Error", new List<string>() { ex == null ? "" : ex.ToString() });
        }

        private void Write(LogType logType, string name, List<string> lines)
        {
            // Every failure, including IO errors, is ignored, so an entry can be lost without
            // notice.
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(dir);
                // File name is name + type name + "_" + the day: an empty name with PRODUCE gives
                // PRODUCE_yyyyMMdd.txt.
                string file = Path.Combine(dir, string.Format("{0}{1}_{2:yyyyMMdd}.txt", name, logType, DateTime.Now));
                // This lock only orders writers inside this process, not other processes using the
                // same file.
                lock (fileLock)
                {
                    // The true argument appends to the file and creates it when it does not exist
                    // yet.
                    using (StreamWriter sw = new StreamWriter(file, true))
                    {
                        foreach (string line in lines)
                        {
                            // Each line gets its own timestamp, down to milliseconds.
                            sw.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, line);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
