using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.Channels;

namespace SBCommonLib
{
    /// <summary>A backup list of the SB config: where its cameras are copied, when and which record types.</summary>
    public class SBBackupList
    {
        public uint m_nBackupListUID;
        public string m_strBackupListName = "";
        public string m_strBackupLocation = "";
        public string m_strNasDriveIP = "";
        public string m_strNasID = "";
        public string m_strNasPW = "";
        public uint m_nStartDateOfWeek = 7;
        public DateTime m_dtStartTime;
        public bool m_bAudioDetect;
        public bool m_bCont;
        public bool m_bIV;
        public bool m_bManually;
        public bool m_bMotion;
        public bool m_bSensor;
        public bool m_bVideoLoss;
        public int m_nFileBackupType;
        public bool m_bUseDigitSignature;
        public Guid m_ScheduleUuid;
        public List<Guid> m_lstCameraUuid = new List<Guid>();
    }

    /// <summary>The SB config (System\ScheduleBackup.xml): options, the CMS account and the backup lists.</summary>
    public class SaveInfo : SBOption
    {
        public string m_strUserID = "";
        public string m_strPassword = "";
        public List<SBBackupList> m_lstBackupList = new List<SBBackupList>();
    }

    public static class SBBackupListInfo
    {
        public static List<SBBackupList> m_lstBackupList = new List<SBBackupList>();

        public static SBBackupList GetSbBackupList(uint nBackupListUID)
        {
            return m_lstBackupList.Find(x => x.m_nBackupListUID == nBackupListUID);
        }

        /// <summary>The folder a unit's files go under: the list's location joined with the list's name.</summary>
        public static string GetBackupLocation(CameraTimeTableUnit TTUnit, bool bNetworkPath, double dFreeSpace = 0.0)
        {
            SBBackupList pList = GetSbBackupList(TTUnit.m_nSBBackupListUID);
            return pList.m_strBackupLocation + pList.m_strBackupListName;
        }
    }

    public static class HolidayScheduleInfo
    {
        private static ScheduleInfo m_HolidayScheduleInfo;

        /// <summary>The CMS schedule whose cycle is HOLIDAY; an empty one when there is none.</summary>
        public static ScheduleInfo GetHolidayScheduleInfo
        {
            get
            {
                if (m_HolidayScheduleInfo != null)
                {
                    return m_HolidayScheduleInfo;
                }
                ScheduleInfo pEmpty = new ScheduleInfo();
                pEmpty.m_nTimeCycle = ScheduleInfo.TIME_CYCLE.HOLIDAY;
                for (int i = 0; i < 7; i++)
                {
                    pEmpty.m_lstSchedule.Add(new DaySchedule());
                }
                return pEmpty;
            }
        }

        public static void SetHolidayScheduleInfo(List<ScheduleInfo> lstSchedule)
        {
            m_HolidayScheduleInfo = lstSchedule.Find(x => x.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOLIDAY);
        }
    }
}
