using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonLib;
using SBCommonLib;

namespace ScheduleBackupControl
{
    /// <summary>A stretch of one camera's recorded time to copy into one file.</summary>
    internal class BackupUnit
    {
        public SYSTEM_TIME startRecTime;
        public SYSTEM_TIME endRecTime;
        public Guid nUID;
        public string m_strCameraCHName = "";
        public Guid m_ParentUID;
        public RECORD_FILE_TYPE nBackupType;
        public string strPath = "";
        public REC_STATUS CurrentRequest;

        public BackupUnit Copy()
        {
            // Shallow copy: value-typed fields are copied and reference-typed fields are shared
            // with the original.
            return (BackupUnit)MemberwiseClone();
        }
    }

    /// <summary>The media asked of the recorder for one hour block of a day.</summary>
    internal class MediaBackupUnit
    {
        public SYSTEM_TIME MediaStartTime;
        public SYSTEM_TIME MediaEndTime;
        public uint m_nTotalBackupUnitTime;
        public bool FlagDuplicateRange;
        public Guid m_nUID;
        public Guid m_nCamUID;
    }

    /// <summary>A queue the backup threads share: taken from the front, put at the back or back at the front.</summary>
    internal class UnitQueue<T> where T : class
    {
        /// <summary>
        /// Every method locks this list, and ScheduleQueue.SetQueue locks it too, so all threads
        /// share one monitor for the queue.
        /// </summary>
        protected List<T> m_lstUnit = new List<T>();

        public void Push(T pUnit)
        {
            lock (m_lstUnit)
            {
                m_lstUnit.Add(pUnit);
            }
        }

        /// <summary>The first unit; null when there is none.</summary>
        public T Pop()
        {
            lock (m_lstUnit)
            {
                // An empty queue gives null rather than throwing, which is why T is constrained to
                // class.
                if (m_lstUnit.Count == 0)
                {
                    return null;
                }
                T pUnit = m_lstUnit[0];
                m_lstUnit.RemoveAt(0);
                return pUnit;
            }
        }

        public void InsertFrontQueue(T pUnit)
        {
            lock (m_lstUnit)
            {
                // A unit put back here is the next one Pop returns, ahead of everything pushed
                // earlier.
                m_lstUnit.Insert(0, pUnit);
            }
        }

        public bool HasItems()
        {
            // The count is read under the lock, but another thread can change it before the caller
            // acts on the answer.
            return QueueCount() > 0;
        }

        public int QueueCount()
        {
            lock (m_lstUnit)
            {
                return m_lstUnit.Count;
            }
        }

        public void QueueClear()
        {
            lock (m_lstUnit)
            {
                m_lstUnit.Clear();
            }
        }
    }

    internal class MediaQueue : UnitQueue<MediaBackupUnit>
    {
        /// <summary>A media unit for the hours from nStartHour to nEndHour (24: to 23:59:59) of the day.</summary>
        public MediaBackupUnit SetMediaOpenTime(DateTime dtDay, int nStartHour, int nEndHour, int nStartDST, int nEndDST, Guid nDeviceUID, Guid nCameraUID)
        {
            MediaBackupUnit pUnit = new MediaBackupUnit();
            pUnit.MediaStartTime = new SYSTEM_TIME(dtDay.Year, dtDay.Month, dtDay.Day, nStartHour, 0, 0, nStartDST);
            // Hour 24 stands for the end of the day, which is not a time of that date, so it
            // becomes 23:59:59; nStartHour 23 with nEndHour 24 gives 23:00:00 to 23:59:59.
            if (nEndHour == 24)
            {
                pUnit.MediaEndTime = new SYSTEM_TIME(dtDay.Year, dtDay.Month, dtDay.Day, 23, 59, 59, nEndDST);
            }
            else
            {
                pUnit.MediaEndTime = new SYSTEM_TIME(dtDay.Year, dtDay.Month, dtDay.Day, nEndHour, 0, 0, nEndDST);
            }
            pUnit.m_nUID = nDeviceUID;
            pUnit.m_nCamUID = nCameraUID;
            return pUnit;
        }
    }

    /// <summary>Which seconds of one hour may be copied: m_bTable[minute][second].</summary>
    internal class CanIRecord
    {
        /// <summary>
        /// 60 by 60 covers the 3600 seconds of one hour; position p is m_bTable[p / 60][p % 60].
        /// </summary>
        public bool[][] m_bTable = new bool[60][];

        public CanIRecord()
        {
            for (int nMinute = 0; nMinute < 60; nMinute++)
            {
                m_bTable[nMinute] = new bool[60];
            }
        }

        /// <summary>
        /// Marks each second inside a schedule range and inside a backup unit that the progress table does not hold yet.
        /// nHour 24 is the hour a DST change repeats. Takes out of lstBackupUnit each unit with no second marked.
        /// </summary>
        public void SetData(List<ManagedScheduleInfo> lstSchedule, CameraProgressTimeTableUnit pProgress, int nHour, int nDateOfWeek, int nTrackID, int nDST, bool bIsTodayDST, List<BackupUnit> lstBackupUnit)
        {
            List<CameraProgressTimeTableUnit.DailyItem.ProgressItem> lstProgress = new List<CameraProgressTimeTableUnit.DailyItem.ProgressItem>();
            // A missing track or an hour past the end of the hourly list leaves lstProgress empty,
            // so no second counts as already copied.
            CameraProgressTimeTableUnit.TrackIDItem pTrack = pProgress.m_lstOneDayItem[nDateOfWeek].m_lstTrackIDItem.Find(x => x.m_nTrackID == nTrackID);
            if (pTrack != null && nHour < pTrack.m_DailyItem.m_lstHourlyItem.Count)
            {
                lstProgress = pTrack.m_DailyItem.m_lstHourlyItem[nHour].m_lstProgressItem;
            }

            for (int nMinute = 0; nMinute < 60; nMinute++)
            {
                for (int nSecond = 0; nSecond < 60; nSecond++)
                {
                    // Seconds into the hour: minute 2, second 5 gives 125.
                    int nPos = nMinute * 60 + nSecond;
                    // Only minute and second of each range are compared, and both ends are
                    // inclusive.
                    m_bTable[nMinute][nSecond] = lstSchedule.Exists(x => x.StartTime.Minute * 60 + x.StartTime.Second <= nPos && nPos <= x.EndTime.Minute * 60 + x.EndTime.Second)
                        && lstBackupUnit.Exists(x => IsInUnit(x, nPos))
                        && !lstProgress.Exists(x => x.dtStart.wMinute * 60 + x.dtStart.wSecond <= nPos && nPos <= x.dtEnd.wMinute * 60 + x.dtEnd.wSecond);
                }
            }
            // This must run after the table is filled, since it reads the marks just set.
            lstBackupUnit.RemoveAll(x => !Enumerable.Range(0, 3600).Any(nPos => m_bTable[nPos / 60][nPos % 60] && IsInUnit(x, nPos)));
        }

        private static bool IsInUnit(BackupUnit pUnit, int nPos)
        {
            // Both sides are seconds of the day placed in startRecTime's hour: start 10:15:00, end
            // 10:20:00 and nPos 930 give 36000 + 930 = 36930, inside 36900..37200.
            return pUnit.startRecTime.TimeOfDay <= pUnit.startRecTime.wHour * 3600 + nPos && pUnit.startRecTime.wHour * 3600 + nPos <= pUnit.endRecTime.TimeOfDay;
        }
    }

    /// <summary>The backup units of a device's search, with the media asked for them and the seconds they may copy.</summary>
    internal class ScheduleQueue : UnitQueue<BackupUnit>
    {
        public Guid m_nParentUID;
        public Guid m_nCurrentDeviceUID;
        public MediaQueue m_MediaQueue = new MediaQueue();
        /// <summary>
        /// Index 0..23 is the hour of the day; index 24 is the hour a DST change repeats.
        /// </summary>
        public CanIRecord[] m_CanIRecord = new CanIRecord[25];
        public Hashtable m_ListCameraCH = new Hashtable();

        public ScheduleQueue()
        {
            for (int i = 0; i < m_CanIRecord.Length; i++)
            {
                m_CanIRecord[i] = new CanIRecord();
            }
        }

        public void Init()
        {
            // Tables are rebuilt rather than kept, so a new search starts with no second marked.
            QueueClear();
            m_MediaQueue.QueueClear();
            m_ListCameraCH.Clear();
            m_nCurrentDeviceUID = Guid.Empty;
            for (int i = 0; i < m_CanIRecord.Length; i++)
            {
                m_CanIRecord[i] = new CanIRecord();
            }
        }

        /// <summary>A record type that holds video.</summary>
        public bool IsAbleEventCondition(RECORD_TYPE nRecType)
        {
            // NONE is the only type treated as holding no video.
            return nRecType != RECORD_TYPE.NONE;
        }

        public void PushBackupUnit(BackupUnit pUnit)
        {
            Push(pUnit);
        }

        public BackupUnit PopBackupUnit()
        {
            return Pop();
        }

        public int GetQueueCount()
        {
            return QueueCount();
        }

        public void SetQueue(Queue<BackupUnit> queue)
        {
            lock (m_lstUnit)
            {
                m_lstUnit.Clear();
                // Queue enumerates front to back, so the list keeps the queue's order.
                m_lstUnit.AddRange(queue);
            }
        }

        public bool IsRemainCameraUID(Guid nCameraUID)
        {
            lock (m_lstUnit)
            {
                // Compares against nUID; any matching unit still waiting counts.
                return m_lstUnit.Exists(x => x.nUID == nCameraUID);
            }
        }
    }
}
