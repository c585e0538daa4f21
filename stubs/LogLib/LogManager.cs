// Stand-in for the platform's LogLib: debug lines appended to Log\<SUB_LOG_TYPE>.log beside the program.
using System;
using System.IO;

namespace LogLib
{
    public enum SUB_LOG_TYPE
    {
        SLT_BACKUP
    }

    public static class LogManager
    {
        private static object m_objLock = new object();

        public static void OutputDebugString(string strMsg, SUB_LOG_TYPE nType)
        {
            try
            {
                string strFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                lock (m_objLock)
                {
                    Directory.CreateDirectory(strFolder);
                    File.AppendAllText(Path.Combine(strFolder, nType + ".log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + strMsg + Environment.NewLine);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
