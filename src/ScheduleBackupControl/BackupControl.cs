/*
 * Turns backup and login states into display text, and runs a backup service on a worker thread
 * that can be driven by remote commands. SBLanguage keeps static text fields that SetLanguage
 * fills from the Language singleton. Its Convert methods read those fields, so SetLanguage must
 * run before they return useful text. BackupControl starts a mini server whose callback handles
 * commands such as start, stop, restart and language change. Status reports from
 * BackupControlCentre go through CallBack_SBBackupList to an optional local delegate and to the
 * server's first session.
 */
namespace ScheduleBackupControl
{
    #region Using_Part
    using System;
    using System.Collections.Generic;
    using SBCommonLib;
    using CommonLib;
    using System.Threading;
    #endregion

    /// <summary>
    /// Static text store shared by the whole process. Each field stays empty until SetLanguage
    /// runs, and is replaced each time the language changes.
    /// </summary>
    public class SBLanguage
    {
        /// <summary>
        /// Copied from the Language singleton after SetLanguage runs, so it holds the language that
        /// was actually applied, which may differ from the one requested.
        /// </summary>
        public static LANGUAGE_TYPE m_nLngType = LANGUAGE_TYPE.DEFAULT;

        public static String m_strDeviceRecordStart     = "";
        public static String m_strDeviceRecordPaused    = "";
        public static String m_strDeviceRecordFinished  = "";
        public static String m_strDeviceRecordEnd       = "";
        public static String m_strDeviceLoginUserConflict = "";
        public static String m_StrSearchAuthNotAllowed    = "";
        public static String m_strNoSchedule            = "";
        public static String m_strNotEnoughSpace        = "";
        public static String m_strDeviceDisconnected    = "";
        /// <summary>
        /// The only field with a non-empty initial value. SetLanguage never assigns it, so
        /// ERROR_MEDIA_OPEN always shows this fixed Korean text whatever language is chosen.
        /// </summary>
        public static String m_strErrorMediaOpen        = "미디어를 열 수 없음";

        public static String m_strReady                 = "";

        public static String m_strUserTryLogin          = "";
        public static String m_strSystemManagerError    = "";
        public static String m_strUserLoginSuccess      = "";
        public static String m_strUserLogout            = "";
        public static String m_strBackupItemApply       = "";
        public static String m_strProcessScheduleBackup = "";
        public static String m_strLoginIdError          = "";
        public static String m_strPasswordError         = "";
        public static String m_strDuplicateLogin        = "";
        public static String m_strNeedPasswordUpdate    = "";
        public static String m_strNoAuth                = "";

        public static String m_strWait                  = "";
        public static String m_strWorking               = "";
        public static String m_StrFinished              = "";

        public static String m_strNoHDD                 = "";

        /// <summary>
        /// Filled by SetLanguage like the fields above; the trailing comments describe the expected
        /// text.
        /// </summary>
        public static String m_strCheckBackupLocation                    = ""; // 클라이언트 백업 공간 접근오류, 관리자에게 문의하십시요
        /// <summary>
        /// Used as a format string in ConvertRecStatus with four arguments, so the loaded text may
        /// use placeholders {0} to {3} only; a higher index makes String.Format throw.
        /// </summary>
        public static String m_strTryCreateBackupSpace                   = ""; // 네트워크 드라이브 생성 재시도 중, 재시도횟수
        public static String m_strCompleteBackupLocation                 = ""; // 클라 공간확보 완료

        /// <summary>
        /// Creating an instance runs the static SetLanguage, which blocks for about two seconds and
        /// rewrites every shared text field.
        /// </summary>
        public SBLanguage()
        {
            SetLanguage(LANGUAGE_TYPE.DEFAULT);
        }

        /// <summary>
        /// Maps the record status of one camera time-table entry to display text by checking the
        /// status values one after another.
        /// </summary>
        public static String ConvertRecStatus(CameraTimeTableUnit ttUnit)
        {
            REC_STATUS status = ttUnit.m_nRecStatus;
            String strStatus = "";

            if (status == REC_STATUS.READY)
            {
                strStatus = m_strReady;
            }
            else if (status == REC_STATUS.PREPARE_FIND ||
                status == REC_STATUS.PREPARE_FIND_COMPLETE ||
                status == REC_STATUS.PREPARE_START_REC ||
                status == REC_STATUS.PREPARE_START_REC_COMPLETED ||
                status == REC_STATUS.START)
            {
                strStatus = m_strDeviceRecordStart;
            }
            else if (status == REC_STATUS.PAUSED)
            {
                strStatus = m_strDeviceRecordPaused;
            }
            else if (status == REC_STATUS.FINISHED)
            {
                strStatus = m_strDeviceRecordFinished;
            }
            else if (status == REC_STATUS.END)
            {
                strStatus = m_strDeviceRecordEnd;
            }
            else if (status == REC_STATUS.LOGIN_USER_CONFLICT)
            {
                strStatus = m_strDeviceLoginUserConflict;
            }
            else if (status == REC_STATUS.NO_SEARCH_AUTH)
            {
                strStatus = m_StrSearchAuthNotAllowed;
            }
            else if (status == REC_STATUS.TIME_TABLE_NOT_FOUND)
            {
                strStatus = m_strNoSchedule;
            }
            else if (status == REC_STATUS.HDD_FULL)
            {
                strStatus = m_strNotEnoughSpace;
            }
            else if (status == REC_STATUS.TRANSPORT_ERROR)
            {
                strStatus = m_strDeviceDisconnected;
            }
            else if (status == REC_STATUS.ERROR_MEDIA_OPEN)
            {
                strStatus = m_strErrorMediaOpen;
            }
            else if (status == REC_STATUS.NO_HDD )
            {
                strStatus = m_strNoHDD;
            }
            else if (status == REC_STATUS.NAS_CHECK_BACKUP_SPACE)
            {
                strStatus = m_strCheckBackupLocation;
            }
            else if (status == REC_STATUS.NAS_RETRY_NAS_DRIVE_CREATE)
            {
                // Arguments fill placeholders in order: {0} NAS IP, {1} retry period, {2} attempt
                // number, {3} retry count. The secondary status m_nRecStatus2 can then add a CMS
                // reason after a space.
                strStatus = String.Format(m_strTryCreateBackupSpace, ttUnit.m_strNASIP, ttUnit.m_strTryPeriod, ttUnit.m_strDoNum, ttUnit.m_strTryNum);
                
                if (ttUnit.m_nRecStatus2 == REC_STATUS.CMS_CANT_LOGIN)
                {
                    strStatus += " " + Language.GetInstance().GetText("IDS_CMS_CANNOT_LOGIN");
                }
                else if (ttUnit.m_nRecStatus2 == REC_STATUS.CMS_CANT_CREATE)
                {
                    strStatus += " " + Language.GetInstance().GetText("IDS_CMS_CANNOT_CREATE_NAS_DRIVE_PLZ_CHECK_SETUP");
                }
            }
            else if (status == REC_STATUS.CMS_CANT_LOGIN)
            {
                // Looked up from the singleton on each call rather than cached, so it follows the
                // current language even though it is not one of the stored fields.
                strStatus = Language.GetInstance().GetText("IDS_CMS_CANNOT_LOGIN");
            }
            else if (status == REC_STATUS.CMS_CANT_CREATE)
            {
                strStatus = Language.GetInstance().GetText("IDS_CMS_CANNOT_CREATE_NAS_DRIVE_PLZ_CHECK_SETUP");
            }
            else if (status == REC_STATUS.NAS_COMPLETE_NAS_SETUP)
            {
                strStatus = m_strCompleteBackupLocation;
            }
            else
            {
                // Any status not handled above shows its enum name, so a new REC_STATUS value
                // appears as raw identifier text instead of a blank.
                strStatus = status.ToString();
            }

            return strStatus;
        }

        /// <summary>
        /// Maps a backup-session state to its label. SYSTEM_MANAGER_LOGIN_ERROR uses the same text
        /// key as the CMS cannot-login message. Any unhandled state gives an empty string, not the
        /// enum name.
        /// </summary>
        public static String ConvertScheduleBackupStatus(SCHEDULE_BACKUP_STATUS status)
        {
            String strLabel = "";

            if (status == SCHEDULE_BACKUP_STATUS.READY)
            {
                strLabel = m_strReady;
            }
            else if(status == SCHEDULE_BACKUP_STATUS.USER_TRY_LOGIN)
            {
                strLabel = m_strUserTryLogin;
            }
            else if (status == SCHEDULE_BACKUP_STATUS.SYSTEM_MANAGER_LOGIN_ERROR)
            {
                strLabel = m_strSystemManagerError;
            }
            else if (status == SCHEDULE_BACKUP_STATUS.USER_LOGIN_SUCCESS)
            {
                strLabel = m_strUserLoginSuccess;
            }
            else if (status == SCHEDULE_BACKUP_STATUS.USER_LOGOUT)
            {
                strLabel = m_strUserLogout;
            }
            else
            {
                strLabel = "";
            }
            return strLabel;
        }

        /// <summary>
        /// Maps a numeric login error code to text. Only 700, 701, 702, 706 and 613 are recognised;
        /// any other code, including 0, returns an empty string.
        /// </summary>
        public static String ConvertSystemManagerErrorCode(int n)
        {
            String strError = "";
            if (n == 700)
            {
                strError = m_strLoginIdError;
            }
            else if (n == 701)
            {
                strError = m_strPasswordError;
            }
            else if (n == 702)
            {
                strError = m_strDuplicateLogin;
            }
            else if ( n == 706)
            {
                strError = m_strNeedPasswordUpdate;
            }
            else if (n == 613)
            {
                strError = m_strNoAuth;
            }

            return strError;
        }

        /// <summary>
        /// Reads the stored language number and casts it directly to LANGUAGE_TYPE without checking
        /// the range, so 0 comes back as whatever member has that value.
        /// </summary>
        public static LANGUAGE_TYPE GetCurrentLanguage()
        {
            Int32 Lng = 0;
            Lng = CommUtil.GetRegIntValueEx("COMMON", "Language");
            return (LANGUAGE_TYPE)Lng;
        }
        /// <summary>
        /// Blocks the calling thread for two seconds first, which also delays any remote command or
        /// init call that goes through here. It then re-initialises the singleton, picks a
        /// language, and reloads every text field except the media-open one.
        /// </summary>
        public static void SetLanguage(LANGUAGE_TYPE Lng)
        {
            Thread.Sleep(2000);

            Int32 nLanguage = 0;
            Language lng = Language.GetInstance();
            lng.InitLanguage();

            if (Lng == LANGUAGE_TYPE.DEFAULT)
            {
                nLanguage = CommUtil.GetRegIntValueEx("COMMON", "Language");

                // With DEFAULT, a stored value of 0 or below (for example a missing setting read
                // as 0) falls back to Korean; a positive value such as 2 is used as given.
                if (nLanguage > 0)
                {
                    Language.GetInstance().SetLanguage((LANGUAGE_TYPE)nLanguage);
                }
                else
                {
                    Language.GetInstance().SetLanguage(LANGUAGE_TYPE.KOREAN);
                }
            }
            else
            {
                nLanguage = (Int32)Lng;
                Language.GetInstance().SetLanguage(Lng);
            }

            // Text is read only after the singleton has its language set, so each field gets the
            // chosen language.
            Language l = Language.GetInstance();
            SBLanguage.m_nLngType                   = Language.GetInstance().nLanguageType;

            SBLanguage.m_strDeviceRecordStart       = l.GetText("STRING_RECORDING");
            SBLanguage.m_strDeviceRecordPaused      = l.GetText("STRING_RECORD_PAUSED");
            SBLanguage.m_strDeviceRecordFinished    = l.GetText("STRING_RECORD_FINISHED");
            SBLanguage.m_strDeviceRecordEnd         = l.GetText("STRING_BACKUP_END");
            SBLanguage.m_strDeviceLoginUserConflict = l.GetText("STRING_ERROR_DEVICE_CONFLICT");
            SBLanguage.m_StrSearchAuthNotAllowed    = l.GetText("STRING_NO_SEARCH_AUTH");
            SBLanguage.m_strNoSchedule              = l.GetText("STRING_NO_SCHEDULE");
            SBLanguage.m_strNotEnoughSpace          = l.GetText("STRING_NOT_ENOUGH_SPACE");
            SBLanguage.m_strDeviceDisconnected      = l.GetText("STRING_EVENT_DEVICE_DISCONNECT");
            SBLanguage.m_strReady                   = l.GetText("STRING_READY");
            SBLanguage.m_strUserTryLogin            = l.GetText("IDS_USER_TRY_LOGIN");
            SBLanguage.m_strSystemManagerError      = l.GetText("IDS_CMS_CANNOT_LOGIN");
            SBLanguage.m_strUserLoginSuccess        = l.GetText("STRING_LOGIN_SUCCESS");
            SBLanguage.m_strUserLogout              = l.GetText("STRING_LOGOUT");
            SBLanguage.m_strBackupItemApply         = l.GetText("STRING_BACKUP_ITEM_APPLY");
            SBLanguage.m_strProcessScheduleBackup   = l.GetText("STRING_START_BACKUP");
            SBLanguage.m_strLoginIdError            = l.GetText("IDS_CMS_POP_WRONG_ID");
            SBLanguage.m_strPasswordError           = l.GetText("IDS_CMS_POP_NOTMATCH_PW");
            SBLanguage.m_strDuplicateLogin          = l.GetText("IDS_CMS_POP_USER_CONFLICT");
            SBLanguage.m_strNeedPasswordUpdate      = l.GetText("IDS_CMS_MSG_PWD_MONTH_CHECK");
            SBLanguage.m_strNoAuth                  = l.GetText("STRING_NO_SB_AUTH");
            SBLanguage.m_strWait                    = l.GetText("STRING_WAIT");
            SBLanguage.m_strWorking                 = l.GetText("STRING_WORKING");
            SBLanguage.m_StrFinished               = l.GetText("STRING_FINISHED");
            SBLanguage.m_strNoHDD                   = l.GetText("IDS_CMS_BACKUP_FILE_PATH_WRONG");

            SBLanguage.m_strCheckBackupLocation     = l.GetText("IDS_CMS_CHECK_BACKUP_LOCATION");
            SBLanguage.m_strTryCreateBackupSpace    = l.GetText("IDS_CMS_TRY_CREATE_BACKUP_SPACE");
            SBLanguage.m_strCompleteBackupLocation  = l.GetText("IDS_CMS_FINISH_BACKUP_SPACE");
        }
    }

    #region BackupControl

    /// <summary>
    /// Front end for BackupControlCentre. It owns the worker thread that runs the backup service
    /// and the mini server that receives remote commands.
    /// </summary>
    public class BackupControl
    {
        #region variable part
        private BackupControlCentre m_BackupCenter;
        private Thread m_StartThread;
        private DeleSBCallBack SBCallBack;
        /// <summary>
        /// Created with the instance; the constructor registers the command callback and starts it.
        /// </summary>
        private SBServerMan m_Server = new SBServerMan();
        /// <summary>
        /// Serialises StopService, so an explicit stop and one from a restart or init cannot tear
        /// down the thread at the same time.
        /// </summary>
        private Object m_objLock = new Object();
        /// <summary>
        /// The initial year acts as a "no restart yet" marker that CallBack_FromConfMan checks
        /// before applying its restart debounce.
        /// </summary>
        private DateTime m_dtLastGetCmd = new DateTime(1987, 1, 1, 1, 1, 1);
        /// <summary>
        /// Held for the whole stop-clean-start sequence of a remote restart, so two accepted
        /// restarts cannot overlap.
        /// </summary>
        private Object m_objReStartLock = new Object();

        #endregion

        #region Init & release
        /// <summary>
        /// The callback is registered before the server starts, so a command that arrives at once
        /// is already dispatched.
        /// </summary>
        public BackupControl()
        {
            m_BackupCenter = new BackupControlCentre();
            m_Server.Reg_CallBackFunc(this.CallBack_FromConfMan);
            m_Server.StartMiniServer();
        }

        /// <summary>
        /// Stops the worker thread and the service before releasing the centre, then shuts down the
        /// mini server.
        /// </summary>
        public void Release()
        {
            StopService();
            m_BackupCenter.Release();
            if (m_Server != null)
            {
                m_Server.StopMiniServer();
            }
        }
        #endregion

        #region Start / Stop / Pause / Resume / GetStatus
        /// <summary>
        /// A live previous thread is aborted and fully joined before the new one starts, so only
        /// one StartBackupService loop runs at a time. This path does not take m_objLock.
        /// </summary>
        public void StartService()
        {
            if (m_StartThread != null && m_StartThread.IsAlive)
            {
                m_StartThread.Abort();
                m_StartThread.Join();
                m_StartThread = null;
            }

            m_StartThread = new Thread(m_BackupCenter.StartBackupService);
            m_StartThread.Start();
        }

        /// <summary>
        /// Asks the centre to stop logging in, then waits six seconds for the thread to finish
        /// before aborting it with a one-second join. StopBackupService runs even when no thread
        /// was alive.
        /// </summary>
        public void StopService()
        {
            lock (m_objLock)
            {
                if (m_StartThread != null && m_StartThread.IsAlive)
                {
                    m_BackupCenter.StopLogin();

                    System.Threading.Thread.Sleep(6000);

                    m_StartThread.Abort();
                    m_StartThread.Join(1000);
                    m_StartThread = null;
                }

                m_BackupCenter.StopBackupService();
            }
        }

        public void PauseService()
        {
            m_BackupCenter.PauseService();
        }

        public void ResumeService()
        {
            m_BackupCenter.ResumeService();
        }

        /// <summary>
        /// Stores the delegate and has the centre report status through CallBack_SBBackupList with
        /// the given period. A later call replaces any delegate stored earlier, including with
        /// null.
        /// </summary>
        public void GetStatus(Double period, DeleSBCallBack D_DeleCallBack)
        {
            SBCallBack = D_DeleCallBack;
            m_BackupCenter.GetStatus(period, CallBack_SBBackupList);
        }

        public void StopGetStatus()
        {
            m_BackupCenter.StopGetStatus();
        }
        #endregion
        #region CallBack
        /// <summary>
        /// Handles one request from the mini server by command type; types not listed here are
        /// ignored.
        /// </summary>
        private void CallBack_FromConfMan(SBRequest SBReq)
        {
            if (SBReq.m_nCmdType == SB_CMD_TYPE.SB_CMD_REQ_SBSTART)
            {
                // A remote start passes a null delegate, so any local delegate is dropped and
                // status goes only to the server session.
                GetStatus(1000, null);
                return;
            }
            else if (SBReq.m_nCmdType == SB_CMD_TYPE.SB_CMD_REQ_SBSTOP)
            {
                StopGetStatus();
                return;
            }
            else if (SBReq.m_nCmdType == SB_CMD_TYPE.SB_CMD_RESTART_CMS)
            {
                // Debounce: a restart within six seconds of the last accepted one is dropped.
                // Example: accepted at t=0, a request at t=4 returns here, and one at t=7 runs.
                if (m_dtLastGetCmd.Year != 1987)
                {
                    TimeSpan ts = DateTime.Now - m_dtLastGetCmd;
                    if (ts.TotalSeconds < 6)
                    {
                        return;
                    }
                }
                // The time is saved before taking the lock, so a second request a moment later is
                // dropped rather than queued behind the running restart.
                m_dtLastGetCmd = DateTime.Now;
                lock (m_objReStartLock)
                {
                    StopService();
                    m_BackupCenter.Request_DeleteOldFiles();
                    // After StopService and the old-file cleanup request, waits three seconds more
                    // before starting again.
                    Thread.Sleep(3000);
                    StartService();
                }
                return;
            }
            else if (SBReq.m_nCmdType == SB_CMD_TYPE.SB_CMD_SCHEDULEBACKUP_INIT)
            {
                InitScheduleBackup();
            }
            else if (SBReq.m_nCmdType == SB_CMD_TYPE.SB_CMD_USER_CHANGE_LANGUAGE)
            {
                // The response-type field carries the language number; a value equal to DEFAULT
                // makes SetLanguage read the stored setting instead.
                SBLanguage.SetLanguage((LANGUAGE_TYPE)SBReq.m_nResType);
                return;
            }
            else if (SBReq.m_nCmdType == SB_CMD_TYPE.SB_CMD_UPDATE_OPTION)
            {
                // Only 1 turns on the second camera name; any other value turns it off.
                if (SBReq.m_nResType == 1) //camName2
                {
                    SystemControl.m_bIsViewCamName2 = true;
                }
                else
                {
                    SystemControl.m_bIsViewCamName2 = false;
                }
                return;
            }
        }

        /// <summary>
        /// The local delegate gets each report first. The report then goes to the first session
        /// from GetSession(0), and is dropped when that list is empty.
        /// </summary>
        private void CallBack_SBBackupList(SBRequest SBReq)
        {
            if (SBCallBack != null)
            {
                SBCallBack(SBReq);
            }

            List<NetworkLib.BaseSession> lstSession = m_Server.GetSession(0);
            if (lstSession.Count == 0)
            {
                return;
            }

            // Direct cast: a first session that is not an XMLConnection throws here, after the
            // local delegate has already run.
            XMLConnection conn = (SBCommonLib.XMLConnection)lstSession[0];
            conn.Request_ScheduleBackup(SBReq);
        }
        #endregion

        /// <summary>
        /// Full reset: stop, clear the centre's state, reload text for the OS language instead of
        /// the stored setting, set the shared status to READY, then start a new worker thread.
        /// </summary>
        public void InitScheduleBackup()
        {
            StopService();
            m_BackupCenter.ClearAll();

            SBLanguage.SetLanguage((LANGUAGE_TYPE)CommUtil.GetOSLanguage());
            ScheduleBackupStatus.Instance.SetStatus(SCHEDULE_BACKUP_STATUS.READY);

            StartService();
        }

        /// <summary>
        /// Passes drive removal and drive addition events straight to the centre.
        /// </summary>
        public void HandleRemoveDrive()
        {
            m_BackupCenter.HandleDriveRemove();
        }

        public void HandleAddDrive()
        {
            m_BackupCenter.HandleDriveAdd();
        }

        /// <summary>
        /// These four methods only forward to the centre's test routines of the same names.
        /// </summary>
        public void Test()
        {
            m_BackupCenter.Test();
        }

        public void Test2()
        {
            m_BackupCenter.Test2();
        }

        public void TestWeeklyScheduleInfo()
        {
            m_BackupCenter.TestWeeklyScheduleInfo();
        }

        public void TestDailyScheduleInfo()
        {
            m_BackupCenter.TestDailyScheduleInfo();
        }

        /// <summary>
        /// Sets the same shared flag as the remote update-option command, but takes a bool
        /// directly.
        /// </summary>
        public void ChangeName(bool value)
        {
            SystemControl.m_bIsViewCamName2 = value;
        }

    }
    #endregion
}
