// Stand-in for the platform's CommonLib.Channels: recorders, cameras, users and schedules as the CMS
// describes them. Only the members the service and the CMS stand-in use.
using System;
using System.Collections.Generic;

namespace CommonLib.Channels
{
    public enum CHANNEL_SUB_TYPE
    {
        NONE,
        FISHEYE
    }

    public class BaseUnit : BaseObj
    {
        public CHANNEL_TYPE ChannelType;
        public string Name = "";
        public int Capability;
    }

    public class Camera : BaseUnit
    {
        public string Name2 = "";
        public Guid ParentUuid;
        public CHANNEL_SUB_TYPE ChannelSubType;

        public Camera()
        {
            ChannelType = CHANNEL_TYPE.CAMERA;
        }
    }

    public class RecorderNetInfo
    {
        public string m_strModelName = "";
    }

    public class TimeZoneInfo2
    {
        public string m_strTimeZoneId = "UTC";

        public TimeZoneInfo GetTimeZoneInfo()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(m_strTimeZoneId);
            }
            catch (Exception)
            {
                return TimeZoneInfo.Utc;
            }
        }

        public bool IsDaylightSavingTime(DateTime dt)
        {
            return GetTimeZoneInfo().IsDaylightSavingTime(dt);
        }
    }

    public class Recorder : BaseUnit
    {
        public bool Disable;
        public string PeerAddress = "";
        public int PeerPort;
        public RecorderNetInfo NetInfo = new RecorderNetInfo();
        public TimeZoneInfo2 m_TimeZone = new TimeZoneInfo2();

        public Recorder()
        {
            ChannelType = CHANNEL_TYPE.DEVICE;
        }
    }

    public class BaseConfig : BaseObj
    {
    }

    public class User : BaseConfig
    {
        public string m_strUserID = "";
        public string m_strPassword = "";
    }

    public class ScheduleTime
    {
        public DateTime StartTime;
        public DateTime EndTime;
    }

    public class DaySchedule
    {
        public List<ScheduleTime> m_lstSchedule = new List<ScheduleTime>();
    }

    public class HolidayDay
    {
        public int m_nType;
        public DateTime m_nHolidayDate;
        public int m_nMonth;
        public int m_nDayofWeek;
        public int m_nWeek;
        public int m_nDay;
    }

    public class ScheduleInfo : BaseObj
    {
        public enum TIME_CYCLE
        {
            NOT_USED,
            DAILY,
            ONE_DAY = DAILY,
            WEEKLY,
            ONE_WEEK = WEEKLY,
            HOLIDAY,
            ALL_TIME,
            HOURLY,
            SPORTS
        }

        public string Name = "";
        public TIME_CYCLE m_nTimeCycle;
        public bool m_bUseHolidaySchedule;
        public List<DaySchedule> m_lstSchedule = new List<DaySchedule>();
        public List<HolidayDay> m_lstScheduleDay = new List<HolidayDay>();
    }
}
