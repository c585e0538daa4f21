// Stand-in for the video management platform's CommonLib: the request, event and media objects the
// managers exchange, their enums and the SYSTEM_TIME value. Only the members the service calls.
using System;
using System.Collections.Generic;

namespace CommonLib
{
    public enum REQ_TYPE
    {
        NONE,
        OPEN,
        RESET_RECORD = OPEN,
        CLOSE,
        FINISH_RECORD = CLOSE,
        STOP_SERVICE = CLOSE,
        SAVE_INFO_EX,
        SAVE_SUCCESSRECORDTIME = SAVE_INFO_EX,
        CONTROL_RECORD,
        CHANGE_BACKUP_OPTION,
        LOGIN,
        LOGOUT,
        GET_OBJ,
        SET_OBJ,
        UPDATE_OBJ,
        DEVICE_CONNECT,
        CONNECT = DEVICE_CONNECT,
        DISCONNECT,
        SEARCH_AUTH,
        SET = SEARCH_AUTH,
        SEARCH_TIMELINE,
        GET_SEARCH_RESULT = SEARCH_TIMELINE,
        SEARCH_OVERLAP_TRACK,
        GET_OVERLAP_TRACK = SEARCH_OVERLAP_TRACK,
        MEDIA_OPEN,
        RECORD_MEDIA_REQ = MEDIA_OPEN,
        MEDIA_CLOSE,
        RECORD_MEDIA_CLOSE_REQ = MEDIA_CLOSE,
        MEDIA_STOP,
        HANDLE_DONOT_RECORVE = MEDIA_STOP,
        NOTIFY,
        SET_MD_CONFIG,
        APP_EVENT,
        COPY_FILE
    }

    public enum SUB_REQ_TYPE
    {
        NONE,
        GET,
        SET_SEARCH_AUTHORITY = GET,
        RELEASE,
        RELEASE_SEARCH_AUTHORITY = RELEASE
    }

    public enum RES_CODE
    {
        NONE = 0,
        SUCCESS = 1,
        FAIL = 2,
        FILE_WRITE_ERROR = 3,
        NET_ERR_SERVICE_RESTART = 10,
        NET_ERR_SERVER_FULL = 11,
        NET_ERR_SERVER_FULL_CLIENT = 12,
        DEVITEM_ERROR_CLIENT_SEARCH_RIGHT_ALREADY = 20,
        LOGIN_NO_RIGHT = 613,
        LOGIN_WRONG_ID = 700,
        LOGIN_WRONG_PASSWORD = 701,
        LOGIN_ALREADY = 702,
        LOGIN_PASSWORD_EXPIRED = 706
    }

    public enum EVENT_TYPE
    {
        NONE,
        CHANGED,
        DELETED,
        DEVICE_DISCONNECT,
        DEVICE_CONNECT
    }

    public enum SUB_EVENT_TYPE
    {
        NONE,
        SEC_SETTING,
        SEC_CAMERA,
        SEC_SYSTEM,
        SEC_CHANGED_LANGUAGE
    }

    public enum MAN_TYPE
    {
        NONE,
        SCHEDULE_BACKUP_MAN,
        WINDOW_MAN,
        SYSTEM_MAN,
        MEDIA_MAN,
        DATA_MAN
    }

    public enum MODEL_TYPE
    {
        NONE,
        XN_4CH
    }

    public enum LANGUAGE_TYPE
    {
        DEFAULT = 0,
        KOREAN = 1,
        LANG_ENG = 2
    }

    public enum MEDIA_TYPE
    {
        VIDEO,
        AUDIO,
        MEDIA_CLOSE,
        MEDIA_TIMEOUT
    }

    public enum STREAM_TYPE
    {
        REC,
        SEC
    }

    public enum CODEC_TYPE
    {
        NONE
    }

    [Flags]
    public enum RECORD_TYPE
    {
        NONE = 0,
        REGULAR = 0x1,
        MOTION = 0x2,
        SENSOR = 0x4,
        MANUAL = 0x8,
        VIDEO_LOSS = 0x10,
        VIDEO_AUDIO = 0x20,
        INTERVAL = 0x40
    }

    public enum IV_EVENT_TYPE
    {
        NONE = 0
    }

    public enum RECORD_FILE_TYPE
    {
        AVI_FILE = 0,
        SEC_FILE = 1
    }

    public enum FILE_TYPE
    {
        SSL_CERT_FILE
    }

    public enum DATE_OF_WEEK
    {
        SUN = 0,
        SUNDAY = 0,
        MON = 1,
        TUE = 2,
        WED = 3,
        THU = 4,
        FRI = 5,
        SAT = 6,
        NONE = 7
    }

    public enum CHANNEL_TYPE
    {
        DEVICE,
        CAMERA
    }

    public struct SYSTEM_TIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public byte bDST;

        public SYSTEM_TIME(int nYear, int nMonth, int nDay, int nHour, int nMinute, int nSecond, int nDST)
        {
            wYear = (ushort)nYear;
            wMonth = (ushort)nMonth;
            wDay = (ushort)nDay;
            wHour = (ushort)nHour;
            wMinute = (ushort)nMinute;
            wSecond = (ushort)nSecond;
            bDST = (byte)nDST;
        }

        public static SYSTEM_TIME Now
        {
            get { return FromDateTime(DateTime.Now, 0); }
        }

        public int TimeOfDay
        {
            get { return wHour * 3600 + wMinute * 60 + wSecond; }
        }

        public long Ticks
        {
            get { return new DateTime(wYear, wMonth, wDay).Ticks + TimeOfDay * TimeSpan.TicksPerSecond; }
        }

        public static SYSTEM_TIME FromDateTime(DateTime dt, int nDST)
        {
            return new SYSTEM_TIME(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, nDST);
        }

        public DateTime ToDateTime()
        {
            return new DateTime(wYear, wMonth, wDay).AddSeconds(TimeOfDay);
        }

        public SYSTEM_TIME AddSeconds(double dSeconds)
        {
            return FromDateTime(ToDateTime().AddSeconds(dSeconds), bDST);
        }

        public static bool operator ==(SYSTEM_TIME a, SYSTEM_TIME b)
        {
            return a.wYear == b.wYear && a.wMonth == b.wMonth && a.wDay == b.wDay && a.TimeOfDay == b.TimeOfDay && a.bDST == b.bDST;
        }

        public static bool operator !=(SYSTEM_TIME a, SYSTEM_TIME b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is SYSTEM_TIME && this == (SYSTEM_TIME)obj;
        }

        public override int GetHashCode()
        {
            return (wYear * 400 + wMonth * 32 + wDay) ^ (TimeOfDay << 8) ^ bDST;
        }

        public override string ToString()
        {
            return string.Format("{0:d04}-{1:d02}-{2:d02} {3:d02}:{4:d02}:{5:d02} ({6})", wYear, wMonth, wDay, wHour, wMinute, wSecond, bDST);
        }
    }

    public class BaseObj
    {
        public Guid Uuid { get; set; }
    }

    public class RequestObj
    {
        public REQ_TYPE m_nCommand;
        public SUB_REQ_TYPE m_nSubCommand;
        public List<BaseObj> m_lstData = new List<BaseObj>();
        public RES_CODE m_nResCode;
        public Guid m_nNodeUuid;
        public List<MAN_TYPE> m_lstRequestor = new List<MAN_TYPE>();

        public RequestObj()
        {
        }

        public RequestObj(REQ_TYPE nCommand)
        {
            m_nCommand = nCommand;
        }

        public void PushRequestor(MAN_TYPE nManType)
        {
            m_lstRequestor.Add(nManType);
        }
    }

    public class EventObj
    {
        public EVENT_TYPE m_nCommand;
        public SUB_EVENT_TYPE m_nSubCommand;
        public Guid m_Uuid;
        public List<BaseObj> m_lstData = new List<BaseObj>();
    }

    public class MediaFrame
    {
        public MEDIA_TYPE nMediaType;
        public SYSTEM_TIME m_tRecTime;
        public byte[] m_pData = new byte[0];
    }

    public class VideoFrame : MediaFrame
    {
        public VideoFrame()
        {
            nMediaType = MEDIA_TYPE.VIDEO;
        }
    }

    public class MediaObj
    {
        public Guid m_Uuid;
        public List<MediaFrame> m_lstFrame = new List<MediaFrame>();
    }

    public class MediaReq : BaseObj
    {
        public class TimeInfo
        {
            public SYSTEM_TIME m_tStart;
            public SYSTEM_TIME m_tEnd;
        }

        public uint m_nMediaID;
        public STREAM_TYPE m_nStreamType;
        public List<TimeInfo> m_lstTime = new List<TimeInfo>();
    }

    public class SBOption
    {
        public bool m_bIsUseAutoDelete;
        public int m_nAutoDeleteDuration;
        public bool m_bIsOverWrite;
        public uint m_nMinFreeSpace;
        public int m_nRetryNumber;
        public int m_nRetryPeriod;
        public bool m_bSecBackupPW;
        public string m_strSecBackupPW = "";
    }
}
