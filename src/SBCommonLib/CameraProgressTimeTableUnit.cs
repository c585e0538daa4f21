/*
 * Keeps, for each weekday and track, lists of start–end time ranges that mark which seconds of
 * each hour are covered. InitProgress builds seven days, each holding track -1 with 24 hourly
 * slots. SetTrackID adds more tracks, and AddDSTZeroOneDayItem adds a 25th slot for an hour that
 * occurs twice. SetDateTime grows ranges one second at a time as recorded times arrive, and
 * SetNullDateTime adds ranges for gaps. Both find their slot through GetHourlyItem, and every
 * public method except InitProgress indexes the seven day entries, so InitProgress must run first.
 */
using System;
using System.Collections.Generic;
using CommonLib;

namespace SBCommonLib
{
    /// <summary>
    /// What of a camera's schedule window is backed up: per weekday, per recorder track, per hour (index 24 is
    /// the hour a DST change repeats) the ranges already copied or known to hold no recording.
    /// </summary>
    public class CameraProgressTimeTableUnit
    {
        /// <summary>
        /// One track's day: 24 slots in hour order from NewTrackIDItem, plus a 25th only after
        /// AddDSTZeroOneDayItem.
        /// </summary>
        public class DailyItem
        {
            /// <summary>
            /// One covered range inside an hour. SetDateTime and SetNullDateTime compare its ends
            /// by minute and second only, since the slot already fixes the hour.
            /// </summary>
            public class ProgressItem
            {
                public SYSTEM_TIME dtStart;
                public SYSTEM_TIME dtEnd;
            }

            public class HourlyItem
            {
                /// <summary>
                /// For the 25th slot this repeats the hour of a regular slot, which is how
                /// GetHourlyItem recognises it.
                /// </summary>
                public int m_nHour;
                public List<ProgressItem> m_lstProgressItem = new List<ProgressItem>();
            }

            public List<HourlyItem> m_lstHourlyItem = new List<HourlyItem>();
        }

        public class TrackIDItem
        {
            /// <summary>
            /// -1 is the track every day gets from InitProgress; SetTrackID adds the others, at
            /// most one per ID per day.
            /// </summary>
            public int m_nTrackID;
            public DailyItem m_DailyItem = new DailyItem();
        }

        public class OneDayItem
        {
            public List<TrackIDItem> m_lstTrackIDItem = new List<TrackIDItem>();
        }

        public DateTime m_ExpectMinDt;
        public DateTime m_ExpectMaxDt;
        public DateTime m_BackupTime;
        public List<OneDayItem> m_lstOneDayItem = new List<OneDayItem>();

        public void InitProgress()
        {
            // Clearing first drops all earlier tracks and ranges, so calling this again starts the
            // progress over.
            m_lstOneDayItem.Clear();
            for (int nDay = 0; nDay < 7; nDay++)
            {
                OneDayItem pDay = new OneDayItem();
                pDay.m_lstTrackIDItem.Add(NewTrackIDItem(-1));
                m_lstOneDayItem.Add(pDay);
            }
        }

        public void SetTrackID(int nTrackID, int nDateOfWeek)
        {
            // A track that is already present keeps its slots and ranges, so a duplicate ID
            // changes nothing.
            if (FindTrackIDItem(nDateOfWeek, nTrackID) == null)
            {
                m_lstOneDayItem[nDateOfWeek].m_lstTrackIDItem.Add(NewTrackIDItem(nTrackID));
            }
        }

        public void AddDSTZeroOneDayItem(int nDateOfWeek, int nTrackID, int nHour)
        {
            TrackIDItem pTrack = FindTrackIDItem(nDateOfWeek, nTrackID);
            // Requiring exactly 24 slots means only the first call per track adds the extra slot;
            // an unknown track is ignored.
            if (pTrack != null && pTrack.m_DailyItem.m_lstHourlyItem.Count == 24)
            {
                DailyItem.HourlyItem pHour = new DailyItem.HourlyItem();
                pHour.m_nHour = nHour;
                pTrack.m_DailyItem.m_lstHourlyItem.Add(pHour);
            }
        }

        /// <summary>Extends the progress of the time's hour to the time.</summary>
        public void SetDateTime(int nDateOfWeek, int nTrackID, SYSTEM_TIME tTime, bool bIsTodayDST, int nDST)
        {
            DailyItem.HourlyItem pHour = GetHourlyItem(nDateOfWeek, nTrackID, tTime.wHour, bIsTodayDST, nDST);
            if (pHour == null)
            {
                return;
            }
            // Position within the hour in seconds, 0 to 3599; for example 10:05:31 gives 331.
            int nSecond = tTime.wMinute * 60 + tTime.wSecond;
            foreach (DailyItem.ProgressItem pItem in pHour.m_lstProgressItem)
            {
                int nEnd = pItem.dtEnd.wMinute * 60 + pItem.dtEnd.wSecond;
                // A time inside a range, or one second past its end, belongs to that range. With a
                // range 10:05:00–10:05:30 (300–330), 10:05:31 (331) moves the end to 10:05:31,
                // 10:05:20 leaves it as it is, and 10:05:40 matches nothing and starts a new range
                // 10:05:40–10:05:40. Only the first matching range is changed, and ranges that
                // come to touch are not merged.
                if (pItem.dtStart.wMinute * 60 + pItem.dtStart.wSecond <= nSecond && nSecond <= nEnd + 1)
                {
                    if (nSecond > nEnd)
                    {
                        pItem.dtEnd = tTime;
                    }
                    return;
                }
            }
            AddProgressItem(pHour, tTime, tTime);
        }

        /// <summary>
        /// Counts the ranges of an hour that hold no recording as done. GetNullTimelineInfo bounds each range by the
        /// recorded seconds on either side of it, so only the seconds strictly inside are stored, but at the hour's edges.
        /// </summary>
        public void SetNullDateTime(int nDateOfWeek, int nTrackID, bool bIsTodayDST, int nDST, List<ManagedSystemTime> lstNullTime)
        {
            foreach (ManagedSystemTime pNull in lstNullTime)
            {
                // Each end moves one second inward unless it is the hour's first or last second. A
                // gap 10:05:10–10:07:00 is stored as 10:05:11–10:06:59, while 10:00:00–10:02:00
                // keeps its start and becomes 10:00:00–10:01:59.
                SYSTEM_TIME tStart = pNull.StartTime.AddSeconds(pNull.StartTime.wMinute * 60 + pNull.StartTime.wSecond > 0 ? 1 : 0);
                SYSTEM_TIME tEnd = pNull.EndTime.AddSeconds(pNull.EndTime.wMinute * 60 + pNull.EndTime.wSecond < 3599 ? -1 : 0);
                // The slot is chosen by the start's hour alone.
                DailyItem.HourlyItem pHour = GetHourlyItem(nDateOfWeek, nTrackID, pNull.StartTime.wHour, bIsTodayDST, nDST);
                // A gap with no second left inside adds nothing: 10:05:10–10:05:11 would become
                // 10:05:11–10:05:10. A range already stored with the same ends is also skipped.
                if (pHour != null && tStart.TimeOfDay <= tEnd.TimeOfDay && !pHour.m_lstProgressItem.Exists(x => x.dtStart == tStart && x.dtEnd == tEnd))
                {
                    AddProgressItem(pHour, tStart, tEnd);
                }
            }
        }

        private static TrackIDItem NewTrackIDItem(int nTrackID)
        {
            TrackIDItem pTrack = new TrackIDItem();
            pTrack.m_nTrackID = nTrackID;
            // Slots are added in hour order so that each slot's list index equals its hour, which
            // GetHourlyItem relies on.
            for (int nHour = 0; nHour < 24; nHour++)
            {
                DailyItem.HourlyItem pHour = new DailyItem.HourlyItem();
                pHour.m_nHour = nHour;
                pTrack.m_DailyItem.m_lstHourlyItem.Add(pHour);
            }
            return pTrack;
        }

        private TrackIDItem FindTrackIDItem(int nDateOfWeek, int nTrackID)
        {
            // Throws when nDateOfWeek is outside 0–6 or InitProgress has not run; returns null for
            // an unknown track.
            return m_lstOneDayItem[nDateOfWeek].m_lstTrackIDItem.Find(x => x.m_nTrackID == nTrackID);
        }

        private DailyItem.HourlyItem GetHourlyItem(int nDateOfWeek, int nTrackID, int nHour, bool bIsTodayDST, int nDST)
        {
            TrackIDItem pTrack = FindTrackIDItem(nDateOfWeek, nTrackID);
            if (pTrack == null)
            {
                return null;
            }
            List<DailyItem.HourlyItem> lstHour = pTrack.m_DailyItem.m_lstHourlyItem;
            // The 25th slot is used only when bIsTodayDST is set, nDST is 0 and the slot's hour
            // matches. For example, if the extra slot is for hour 2, hour 2 goes to index 24 when
            // nDST is 0 and to index 2 otherwise.
            if (bIsTodayDST && nDST == 0 && lstHour.Count == 25 && lstHour[24].m_nHour == nHour)
            {
                return lstHour[24];
            }
            // nHour must be 0–23, or this throws.
            return lstHour[nHour];
        }

        private static void AddProgressItem(DailyItem.HourlyItem pHour, SYSTEM_TIME tStart, SYSTEM_TIME tEnd)
        {
            DailyItem.ProgressItem pItem = new DailyItem.ProgressItem();
            pItem.dtStart = tStart;
            pItem.dtEnd = tEnd;
            pHour.m_lstProgressItem.Add(pItem);
        }
    }
}
