// Stand-in data for the CMS and its recorders: the site file (path in the registry value
// HKEY_CURRENT_USER\Software\SSM\CMS\SiteFile), XML of this class as XmlSerializer writes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.Channels;

namespace DllSystemMan
{
    /// <summary>Recorded video of a camera, every day from m_strStart to m_strEnd (HH:mm:ss, both included).</summary>
    public class SiteRecording
    {
        public Guid m_CameraUuid;
        public string m_strStart = "00:00:00";
        public string m_strEnd = "23:59:59";
        public RECORD_TYPE m_nRecType = RECORD_TYPE.REGULAR;
        public int m_nTrackID = -1;
    }

    /// <summary>A NAS share: a local folder standing for it, and the account that may map it.</summary>
    public class SiteNasShare
    {
        public string m_strPath = "";
        public string m_strID = "";
        public string m_strPassword = "";
    }

    public class SiteFile
    {
        public List<User> m_lstUser = new List<User>();
        public List<Recorder> m_lstRecorder = new List<Recorder>();
        public List<Camera> m_lstCamera = new List<Camera>();
        public List<ScheduleInfo> m_lstSchedule = new List<ScheduleInfo>();
        public List<SiteRecording> m_lstRecording = new List<SiteRecording>();
        public List<SiteNasShare> m_lstNasShare = new List<SiteNasShare>();
        /// <summary>The recorders the CMS has lost the connection to.</summary>
        public List<Guid> m_lstDisconnectedRecorder = new List<Guid>();
        /// <summary>The SSL certificate (.pfx) the CMS hands out; relative to the site file's folder.</summary>
        public string m_strCertificateFile = "";

        [XmlIgnore]
        public string m_strFolder = "";

        public static string GetSiteFilePath()
        {
            string strPath = "";
            CommUtil.GetRegValue("CMS\\SiteFile", ref strPath);
            return strPath;
        }

        public static SiteFile Load()
        {
            string strPath = GetSiteFilePath();
            using (StreamReader pReader = new StreamReader(new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                SiteFile pSite = (SiteFile)new XmlSerializer(typeof(SiteFile)).Deserialize(pReader);
                pSite.m_strFolder = Path.GetDirectoryName(Path.GetFullPath(strPath));
                return pSite;
            }
        }

        public void Save(string strPath)
        {
            using (StreamWriter pWriter = new StreamWriter(strPath))
            {
                new XmlSerializer(typeof(SiteFile)).Serialize(pWriter, this);
            }
        }
    }
}
