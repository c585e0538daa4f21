// Stand-in for the platform's CommonLib.Control and CommonLib.Device: the control objects carried by
// search, search-authority, media and file requests, and the camera capability bits.
using System;
using System.Collections.Generic;

namespace CommonLib.Control
{
    public class RecData
    {
        public SYSTEM_TIME m_tStart;
        public SYSTEM_TIME m_tEnd;
        public RECORD_TYPE m_nRecType;
        public Guid m_CamUuid;
    }

    public class SearchTime : BaseObj
    {
        public SYSTEM_TIME m_tStart;
        public SYSTEM_TIME m_tEnd;
        public STREAM_TYPE m_nStreamType;
        public int m_nTrackID;
        public RECORD_TYPE m_nRecType;
        public IV_EVENT_TYPE m_nIVEvtType;
        public List<Guid> m_lstCamUuid = new List<Guid>();
        public List<RecData> m_lstRecData = new List<RecData>();
    }

    public class SearchOverlapTrack : BaseObj
    {
        public SYSTEM_TIME m_tStart;
        public SYSTEM_TIME m_tEnd;
        public List<int> m_lstTrackID = new List<int>();
    }

    public class SearchAuthority : BaseObj
    {
    }

    public class FileManageCtrl : BaseObj
    {
        public class FileItem
        {
            public FILE_TYPE m_nFileType;
        }

        public List<FileItem> m_lstFile = new List<FileItem>();
    }
}

namespace CommonLib.Device
{
    public static class DeviHashTableInfo
    {
        [Flags]
        public enum CamCapaBit
        {
            NONE = 0,
            SEARCH = 0x100
        }
    }
}
