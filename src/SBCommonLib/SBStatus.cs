/*
 * Declares the recording, login and command values that schedule backup passes around, a single
 * process-wide holder for the login state, and SBRequest, the message XMLConnection sends and
 * receives as XML. Several enum members are aliases of earlier ones, so they share one number, and
 * the members that follow an alias count on from it.
 */
using System;
using System.Collections.Generic;

namespace SBCommonLib
{
    /// <summary>
    /// Values are implicit: NONE is 0, START 6, PAUSED 7, FINISHED 8, END 9 and LOGIN_USER_CONFLICT
    /// 10. Inserting or moving a member shifts every later value.
    /// </summary>
    public enum REC_STATUS
    {
        NONE,
        READY,
        PREPARE_FIND,
        PREPARE_FIND_COMPLETE,
        PREPARE_START_REC,
        PREPARE_START_REC_COMPLETED,
        START,
        /// <summary>
        /// RUNNING and RECORDING have the same value as START, and ToString on that value may give
        /// any of the three names, so compare values rather than names.
        /// </summary>
        RUNNING = START,
        RECORDING = START,
        PAUSED,
        PAUSE = PAUSED,
        FINISHED,
        END,
        COMPLETE = END,
        LOGIN_USER_CONFLICT,
        NO_SEARCH_AUTH,
        SEARCH_AUTH_FAIL = NO_SEARCH_AUTH,
        TIME_TABLE_NOT_FOUND,
        SCHEDULE_LOST = TIME_TABLE_NOT_FOUND,
        HDD_FULL,
        ERROR_FULL_HDD = HDD_FULL,
        TRANSPORT_ERROR,
        DISCONNECTED = TRANSPORT_ERROR,
        ERROR_MEDIA_OPEN,
        MEDIA_OPEN_FAIL = ERROR_MEDIA_OPEN,
        NO_HDD,
        ERROR_NO_HDD = NO_HDD,
        NAS_CHECK_BACKUP_SPACE,
        NO_HDD_9 = NAS_CHECK_BACKUP_SPACE,
        NAS_RETRY_NAS_DRIVE_CREATE,
        NO_HDD_2 = NAS_RETRY_NAS_DRIVE_CREATE,
        CMS_CANT_LOGIN,
        PASSWORD_ERROR = CMS_CANT_LOGIN,
        CMS_CANT_CREATE,
        NO_HDD_3 = CMS_CANT_CREATE,
        NAS_COMPLETE_NAS_SETUP,
        MAPPING_NAS_DRIVE = NAS_COMPLETE_NAS_SETUP,
        RECONNECT_FAIL,
        CONNECT_FAIL,
        TIMELINE_ERROR,
        DEVICE_ERROR,
        DRIVE_ERROR,
        SCHEDULE_WAIT,
        USER_ENDED,
        WAIT,
        INIT_EXT_VIDEO,
        ERROR_CAN_NOT_START_RECORD,
        ROLLBACK,
        GO
    }

    public enum SCHEDULE_BACKUP_STATUS
    {
        READY,
        USER_TRY_LOGIN,
        SYSTEM_MANAGER_LOGIN_ERROR,
        /// <summary>
        /// ERROR and FAIL both equal SYSTEM_MANAGER_LOGIN_ERROR (2), so USER_LOGIN_SUCCESS after
        /// them is 3.
        /// </summary>
        ERROR = SYSTEM_MANAGER_LOGIN_ERROR,
        FAIL = SYSTEM_MANAGER_LOGIN_ERROR,
        USER_LOGIN_SUCCESS,
        USER_LOGOUT,
        NOT_USE,
        TRYING
    }

    /// <summary>
    /// One shared instance is created when the class is first used. The status and error code are
    /// plain fields read and written without a lock.
    /// </summary>
    public class ScheduleBackupStatus
    {
        private static ScheduleBackupStatus m_Instance = new ScheduleBackupStatus();
        private SCHEDULE_BACKUP_STATUS m_nStatus = SCHEDULE_BACKUP_STATUS.READY;
        private int m_nSystemManagerErrorCode;

        public static ScheduleBackupStatus Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Setting the status leaves the stored error code as it was; it changes only through
        /// SetSystemManagerErrorCode.
        /// </summary>
        public void SetStatus(SCHEDULE_BACKUP_STATUS nStatus)
        {
            m_nStatus = nStatus;
        }

        public SCHEDULE_BACKUP_STATUS GetStatus()
        {
            return m_nStatus;
        }

        public void SetSystemManagerErrorCode(int nCode)
        {
            m_nSystemManagerErrorCode = nCode;
        }

        public int GetSystemManagerErrorCode()
        {
            return m_nSystemManagerErrorCode;
        }
    }

    public enum SB_CMD_TYPE
    {
        /// <summary>
        /// REQUEST is 0, the value a new SBRequest's m_nCmdType starts with.
        /// </summary>
        REQUEST,
        SB_CMD_REQ_SBSTART,
        SB_CMD_REQ_SBSTOP,
        SB_CMD_RESTART_CMS,
        SB_CMD_SCHEDULEBACKUP_INIT,
        SB_CMD_USER_CHANGE_LANGUAGE,
        SB_CMD_UPDATE_OPTION
    }

    /// <summary>One row of the status the mini server reports: a camera of a backup list, or the login.</summary>
    public class SBStatusList
    {
        public string m_strCameraName = "";
        public string m_strListName = "";
        public string m_strSchedule = "";
        public string m_strStatus = "";
        public string m_strLoginStatus = "";
    }

    /// <summary>What the mini server and its client send each other, one per line of XML.</summary>
    public class SBRequest
    {
        /// <summary>
        /// XMLConnection writes and reads these public fields through XmlSerializer; m_SBStatusList
        /// starts empty rather than null.
        /// </summary>
        public SB_CMD_TYPE m_nCmdType;
        public int m_nResType;
        public List<SBStatusList> m_SBStatusList = new List<SBStatusList>();
    }
}
