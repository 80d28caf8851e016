/*
 * Each public method tags a message with a source class and level and passes it to WriteLog, which
 * appends one line to the current day's file under the logs folder.
 */
using System;
using System.IO;

namespace M2Mqtt
{
    public static class PLogs
    {
        /// <summary>
        /// 信息
        /// </summary>
        public static void Info(string className,string info)
        {
            WriteLog(className, "INFO", info);

        }

        /// <summary>
        /// 警告
        /// </summary>
        public static void Warn(string className, string info)
        {
            WriteLog(className, "WARN", info);
        }

        /// <summary>
        /// 错误
        /// </summary>
        public static void Error(string className,string info)
        {
            WriteLog(className, "ERROR", info);
        }

        /// <summary>
        /// 写入日志
        /// </summary>
        static void WriteLog(string className, string infoLevel, string info)
        {
            // Checked on every call, so the folder is recreated if it is removed while running.
            string dir = AppDomain.CurrentDomain.BaseDirectory + "/logs";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The date is read per call, so lines written after midnight go to a new file.
            string path = dir + "/错误日志_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            if (!File.Exists(path))
            {
                File.Create(path).Close();
            }
            // Fields are joined by two spaces, e.g. "Client  INFO  connected".
            string strInfo = string.Format("{0}  {1}  {2}", className, infoLevel, info);
            // A writer is opened and closed for each line, so no file handle stays open between
            // calls.
            StreamWriter streamWriter = File.AppendText(path);
            streamWriter.WriteLine(strInfo);//开始写入值
            streamWriter.Flush();
            streamWriter.Close();
        }


    }
}
