using System;
using System.IO;
using System.Xml.Serialization;
using CommonLib;

namespace SBCommonLib
{
    /// <summary>
    /// The SB config, &lt;ScheduleBackup\Path&gt;\System\ScheduleBackup.xml (XML of SaveInfo). The last one read is
    /// kept and read again only when the file changed.
    /// </summary>
    public static class XMLSchedule
    {
        private static XmlSerializer m_Serializer = new XmlSerializer(typeof(SaveInfo));
        private static object m_objLock = new object();
        private static SaveInfo m_SaveInfo = new SaveInfo();
        private static string m_strLoadedFile = null;
        private static DateTime m_dtLoadedWriteTime;

        /// <summary>The SB config; an empty one when there is no file. Callers share the returned object.</summary>
        public static SaveInfo GetSBOptionOnly()
        {
            lock (m_objLock)
            {
                string strFile = GetSBOptionFile();
                DateTime dtWriteTime = File.Exists(strFile) ? File.GetLastWriteTimeUtc(strFile) : DateTime.MinValue;
                if (strFile != m_strLoadedFile || dtWriteTime != m_dtLoadedWriteTime)
                {
                    m_SaveInfo = new SaveInfo();
                    if (dtWriteTime != DateTime.MinValue)
                    {
                        using (StreamReader pReader = new StreamReader(strFile))
                        {
                            m_SaveInfo = (SaveInfo)m_Serializer.Deserialize(pReader);
                        }
                    }
                    m_strLoadedFile = strFile;
                    m_dtLoadedWriteTime = dtWriteTime;
                }
                return m_SaveInfo;
            }
        }

        /// <summary>Writes the SB config where GetSBOptionOnly reads it.</summary>
        public static void SaveSBOption(SaveInfo pInfo)
        {
            lock (m_objLock)
            {
                string strFile = GetSBOptionFile();
                Directory.CreateDirectory(strFile.Substring(0, strFile.LastIndexOf('\\')));
                using (StreamWriter pWriter = new StreamWriter(strFile))
                {
                    m_Serializer.Serialize(pWriter, pInfo);
                }
                m_strLoadedFile = null;
            }
        }

        private static string GetSBOptionFile()
        {
            string strPath = "";
            CommUtil.GetRegValue("ScheduleBackup\\Path", ref strPath);
            return strPath + "\\System\\ScheduleBackup.xml";
        }
    }
}
