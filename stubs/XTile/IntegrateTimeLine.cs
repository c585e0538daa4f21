// Stand-in for the platform's IntegrateTimeLine (and IntegrateSystemTime): keeps the searched records of the
// wanted event types, in time order, and hands the search to a callback.
using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib;
using CommonLib.Control;

namespace XTile
{
    public delegate void FunctionPointerlecData(SearchTime search);

    /// <summary>The event (record) types a timeline keeps.</summary>
    public class IntegrateEventType
    {
        /// <summary>The platform reads the types from the registry when set; here the list set in code is always used.</summary>
        public bool UseEventTypeFromReg;

        private readonly List<RECORD_TYPE> m_lstEventType = new List<RECORD_TYPE>();

        public void InitList()
        {
            lock (m_lstEventType)
            {
                m_lstEventType.Clear();
            }
        }

        public void SetEventType(RECORD_TYPE nType)
        {
            lock (m_lstEventType)
            {
                if (!m_lstEventType.Contains(nType))
                {
                    m_lstEventType.Add(nType);
                }
            }
        }

        internal bool HasEventType(RECORD_TYPE nType)
        {
            lock (m_lstEventType)
            {
                return m_lstEventType.Contains(nType);
            }
        }
    }

    public class IntegrateTimeLine
    {
        public IntegrateEventType m_EventType = new IntegrateEventType();

        private readonly object m_Lock = new object();
        private readonly FunctionPointerlecData m_fnCallBack;
        private SearchTime m_SearchTime = null;

        public IntegrateTimeLine(FunctionPointerlecData fnCallBack)
        {
            m_fnCallBack = fnCallBack;
        }

        public void SetSearchTime(SearchTime search)
        {
            lock (m_Lock)
            {
                m_SearchTime = search;
            }
        }

        /// <summary>Filters and orders the records of the search set last and hands the result to the callback (on this thread).</summary>
        public void StartIntegrateTimeline()
        {
            SearchTime pSource;
            lock (m_Lock)
            {
                pSource = m_SearchTime;
            }
            if (pSource == null || m_fnCallBack == null)
            {
                return;
            }
            SearchTime pResult = new SearchTime();
            pResult.Uuid = pSource.Uuid;
            pResult.m_tStart = pSource.m_tStart;
            pResult.m_tEnd = pSource.m_tEnd;
            pResult.m_nStreamType = pSource.m_nStreamType;
            pResult.m_nTrackID = pSource.m_nTrackID;
            pResult.m_nRecType = pSource.m_nRecType;
            pResult.m_nIVEvtType = pSource.m_nIVEvtType;
            if (pSource.m_lstCamUuid != null)
            {
                pResult.m_lstCamUuid = new List<Guid>(pSource.m_lstCamUuid);
            }
            if (pSource.m_lstRecData != null)
            {
                pResult.m_lstRecData = pSource.m_lstRecData
                    .Where(x => x != null && m_EventType.HasEventType(x.m_nRecType))
                    .OrderBy(x => x.m_tStart.Ticks)
                    .ToList();
            }
            m_fnCallBack(pResult);
        }
    }

    /// <summary>The platform's time-zone/DST helper for integrated timelines; the service only constructs it.</summary>
    public class IntegrateSystemTime
    {
    }
}
