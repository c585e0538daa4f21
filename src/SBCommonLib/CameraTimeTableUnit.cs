using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.Channels;

namespace SBCommonLib
{
    public class ManagedScheduleInfo
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class ManagedSystemTime
    {
        public SYSTEM_TIME StartTime;
        public SYSTEM_TIME EndTime;
    }

    /// <summary>Progress of the copy shown in the status: percent of the current media, waiting, working and finished units.</summary>
    public class RecordingStatusInfo
    {
        /// <summary>
        /// Shows "---" until a percent is known; Init puts it back, so a reused status never keeps
        /// an old percent.
        /// </summary>
        public string m_nProcess = "---";
        public int m_nWait;
        public int m_nWorking;
        public int m_nFinished;

        public void Init()
        {
            m_nProcess = "---";
            m_nWait = 0;
            m_nWorking = 0;
            m_nFinished = 0;
        }
    }

    /// <summary>The day's DST state: whether it has a repeated hour, which one and which pass of it is copied.</summary>
    public class DSTInfo
    {
        public bool m_bIsTodayDST;
        public int m_nDST;
        /// <summary>
        /// -1 means no repeated hour is known for the day.
        /// </summary>
        public int m_nDSTHour = -1;
    }

    /// <summary>The recorder tracks a camera is searched on: the ones still to copy and all of them.</summary>
    public class TrackIDList
    {
        private List<int> m_lstTrackID = new List<int>();
        private List<int> m_lstTotalTrackID = new List<int>();

        /// <summary>
        /// m_lstTrackID holds the tracks still to copy, with the current one always at index 0;
        /// m_lstTotalTrackID holds every track and is not shortened by RemoveTrackID.
        /// </summary>
        public bool HasTrackID()
        {
            return m_lstTrackID.Count > 0;
        }

        public int GetCurrentTrackID()
        {
            // Returns -1 when no track is left to copy.
            return m_lstTrackID.Count > 0 ? m_lstTrackID[0] : -1;
        }

        public int GetTrackIndex()
        {
            // IndexOf gives -1 when the current track is not in the full list or none is left, and
            // Max turns that into 0. Index 0 therefore means either the first track or no match.
            return Math.Max(0, m_lstTotalTrackID.IndexOf(GetCurrentTrackID()));
        }

        public void AddTrackList(int nTrackID)
        {
            m_lstTrackID.Add(nTrackID);
        }

        public void AddTotalTrackList(int nTrackID)
        {
            m_lstTotalTrackID.Add(nTrackID);
        }

        public void ClearTrackList()
        {
            // Both lists are emptied together so the remaining list never holds a track missing
            // from the full list.
            m_lstTrackID.Clear();
            m_lstTotalTrackID.Clear();
        }

        public void RemoveTrackID()
        {
            // Removing from an empty list does nothing.
            if (m_lstTrackID.Count > 0)
            {
                m_lstTrackID.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns a new list, so the caller can loop over it or change it without touching the
        /// list kept here.
        /// </summary>
        public List<int> GetTokenableTrackID()
        {
            return new List<int>(m_lstTrackID);
        }

        public List<int> GetTokenableTotalTrackID()
        {
            return new List<int>(m_lstTotalTrackID);
        }
    }

    /// <summary>One camera of a backup list: what it is, where it comes from, its schedule and its progress.</summary>
    public class CameraTimeTableUnit : BaseObj
    {
        public Camera m_Camera;
        public Guid m_nDeviceUID;
        public string m_strDeviceName = "";
        public string m_strDeviceAddress = "";
        public string m_strDevicePort = "";
        public uint m_nSBBackupListUID;
        public ScheduleInfo GetScheduleInfo { get; set; }
        public List<RECORD_TYPE> m_lstEvtType = new List<RECORD_TYPE>();
        /// <summary>
        /// One row per hour of the day (0-23) and a single column.
        /// </summary>
        public Guid[,] m_arrayDeviceTimeTable = new Guid[24, 1];

        public REC_STATUS m_nRecStatus = REC_STATUS.READY;
        public REC_STATUS m_nRecStatus2 = REC_STATUS.NONE;
        public string m_strNASIP = "";
        public string m_strTryPeriod = "";
        public string m_strDoNum = "";
        public string m_strTryNum = "";
        public bool m_bDeviceConnected = true;

        public DATE_OF_WEEK m_CurrentDateOfweek;
        public string m_strDateFolderName = "";
        public CameraProgressTimeTableUnit m_ProgressTimeTable = new CameraProgressTimeTableUnit();
        public TrackIDList m_nCtrlTrackID = new TrackIDList();
        public DSTInfo m_DSTInfo = new DSTInfo();
        public RecordingStatusInfo m_RecordingStatus = new RecordingStatusInfo();
    }
}
