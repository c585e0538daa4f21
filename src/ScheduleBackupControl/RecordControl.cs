/*
 * Runs scheduled backups for a list of camera time-table units, working on one unit at a time
 * through a single RecordDeviceControl. Requests coming back from that device control pass through
 * Request, which filters them or answers some locally before forwarding the rest to the
 * BackupControlCentre delegate. StartService starts a 10-second timer and a thread that asks for
 * search authority. Responses then arrive in OnResponse and step the unit through device connect,
 * search authority, timeline search, media open, frames in OnMedia and media close. On each tick
 * the timer enforces the schedule window and retries according to the current REC_STATUS. Timer,
 * worker threads and response handlers all share m_bGoFlag, m_bGetSearchAuth, the media IDs and
 * the current unit's status.
 */
using System;
using System.Collections.Generic;

using System.Timers;
using System.Threading;

using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using LogLib;
using SBCommonLib;

using System.Net.Sockets;

namespace ScheduleBackupControl
{
    class RecordControl : RecordControlBase
    {
        /// <summary>
        /// Upstream callback taken by the constructor. Request forwards to it, and
        /// ConsiderSchedule, FinishRecordControl and the APP_EVENT case call it directly.
        /// </summary>
        BackupControlCentre.Dele_Request D_Request;

        /// <summary>
        /// One device control serves every unit in the list. When the unit changes,
        /// ResetRecordDeviceControl rebinds it instead of building a new one.
        /// </summary>
        public RecordDeviceControl m_RecDeviceCtrl;
        /// <summary>
        /// Last media ID for which a MEDIA_CLOSE was forwarded. Request drops a repeat close for
        /// the same ID, and StartService sets it back to 0.
        /// </summary>
        private uint m_nBeforeMediaID = 0;

        /// <summary>
        /// Keeps the caller's list itself, so later changes to its elements are seen here. Binds
        /// the device control to the first READY unit, or to unit 0 if none is READY.
        /// </summary>
        public RecordControl(ref List<CameraTimeTableUnit> TTUnit, BackupControlCentre.Dele_Request D_Request)
        {
            this.D_Request = D_Request;

            m_lstTTUnit = TTUnit;
            // Example: for statuses [RUNNING, READY, READY], the index is advanced once at idxCam
            // 1, unit 1 is READY, the device control is built for it and the loop stops.
            for (int idxCam = 0; idxCam < m_lstTTUnit.Count; idxCam++)
            {
                CameraTimeTableUnit TTUnit2 = m_lstTTUnit[idxCam];
                // Skipping the advance on the first pass keeps the number of advances equal to
                // idxCam.
                if (idxCam != 0)
                {
                    IncreaseTTUnitIndex();
                }

                if (TTUnit2.m_nRecStatus == REC_STATUS.READY)
                {
                    // Passing Request as the callback routes the device control's requests through
                    // this class's filter before they reach D_Request.
                    m_RecDeviceCtrl = new RecordDeviceControl(ref TTUnit2, new BackupControlCentre.Dele_Request(Request));
                    m_nCamUID = TTUnit2.m_Camera.Uuid;
                    break;
                }
            }

            // If the list is empty, neither this block nor the loop runs and m_RecDeviceCtrl stays
            // null.
            if (m_RecDeviceCtrl == null && m_lstTTUnit.Count != 0)
            {
                InitTTUnitIndex();

                CameraTimeTableUnit TTUnit2 = m_lstTTUnit[0]; // if m_RecDeviceCtrl is null.
                m_RecDeviceCtrl = new RecordDeviceControl(ref TTUnit2, new BackupControlCentre.Dele_Request(Request));
                m_nCamUID = TTUnit2.m_Camera.Uuid;
            }
            
            m_dtExecuteTime = DateTime.Now;

            // The timer is only created here; StartService is what starts it.
            m_ScheduleTimer = new System.Timers.Timer();
            m_ScheduleTimer.Interval = TIMER_INTERVAL;
            m_ScheduleTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_ScheduleTimer_Elapsed);
        }

        ~RecordControl()
        {
        }

        #region Schedule Timer
        private const double TIMER_INTERVAL = 10 * 1000; //10초
        private System.Timers.Timer m_ScheduleTimer = null;
        DateTime m_dtExecuteTime;

        /// <summary>
        /// Stops the timer while working, because ConsiderSchedule can block for more than 18
        /// seconds, longer than the interval. It restarts only while m_ScheduleTimer is non-null,
        /// since Release clears it.
        /// </summary>
        void m_ScheduleTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (m_ScheduleTimer != null)
                m_ScheduleTimer.Stop();
            
            SystemControl.PrintDebug("타이머 돌고 있는 중....");

            // The schedule check runs first, so a reset caused by leaving the window is already
            // applied before the retry logic reads the status.
            ConsiderSchedule();

            ProcessCurrentStatus();

            if (m_ScheduleTimer != null)
                m_ScheduleTimer.Start();
        }

        /// <summary>
        /// Count ticks spent in the two connect-failure states. They are cleared only when they
        /// trigger, so ticks from separate failures add up.
        /// </summary>
        int nCountDeviceConnect = 0;
        int nCountDeviceReConnect = 0;
        private void ProcessCurrentStatus()
        {
            // The retry fires on the fourth counted tick. The count goes 1, 2, 3 with nothing
            // sent, then 4 > 3 resets it to 0 and re-requests search authority, roughly every 40
            // seconds.
            if (TTUnit.m_nRecStatus == REC_STATUS.RECONNECT_FAIL) 
            {
                nCountDeviceReConnect++;
                if (nCountDeviceReConnect > 3)
                {
                    nCountDeviceReConnect = 0;
                    System.Threading.Thread.Sleep(500);
                    // While this flag is set, Request answers a SEARCH_AUTH GET with 1 and does
                    // not forward it. Clearing it first lets this retry past that filter.
                    m_bGetSearchAuth = false;
                    m_RecDeviceCtrl.Req_GetSearchAuth();
                }
            }
            else if (TTUnit.m_nRecStatus == REC_STATUS.CONNECT_FAIL) // 타이머에서만 ....
            {
                nCountDeviceConnect++;
                if (nCountDeviceConnect > 3)
                {
                    nCountDeviceConnect = 0;
                    System.Threading.Thread.Sleep(500);
                    m_bGetSearchAuth = false;
                    m_RecDeviceCtrl.Req_GetSearchAuth();
                }
            }
            else if (TTUnit.m_nRecStatus == REC_STATUS.TIMELINE_ERROR) // 타임라인 오류인 경우
            {
                // Unlike the branches above, this branch and the next retry on every tick and keep
                // the authority flag as it is.
                m_RecDeviceCtrl.Req_GetSearchAuth();
            }
            else if (TTUnit.m_nRecStatus == REC_STATUS.SEARCH_AUTH_FAIL || TTUnit.m_nRecStatus == REC_STATUS.MEDIA_OPEN_FAIL)
            {
                m_RecDeviceCtrl.Req_GetSearchAuth();
            }
            else if (TTUnit.m_nRecStatus == REC_STATUS.DEVICE_ERROR)
            {
                // DEVICE_ERROR is set when the server reports it is full, so the retry reconnects
                // to the device rather than asking for authority.
                m_RecDeviceCtrl.Req_DeviceConnect();
            }
            else if (TTUnit.m_nRecStatus == REC_STATUS.DRIVE_ERROR)
            {   // 드라이브 렛터 삭제로 인한 경우(용량 체크 불가능... 원인 알수없음)
                // Checks the backup path's free space. While space is still short it deletes old
                // files and waits for a later tick; once the check passes it resumes.
                string strPath = SBBackupListInfo.GetBackupLocation(TTUnit, false);
                string strNetworkIP = SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_strNasDriveIP;
                bool bCheck = SystemControl.CheckFreeSpace(strPath, strNetworkIP);
                if (bCheck == false)
                {
                    SystemControl.DeleteOldFile(strPath);
                    return;
                }
                else
                {
                    ResumeService();
                }
            }   
        }
        #endregion

        #region Response Function
        /// <summary>
        /// Each branch clears column 0 of every unit's 24-row device table. A null schedule marks
        /// all units SCHEDULE_LOST. NOT_USED sets them READY but keeps each unit's previous
        /// schedule object, and any other schedule is assigned and sets them READY. Neither the
        /// timer nor the threads are touched.
        /// </summary>
        public void SetScheduleInfo(ScheduleInfo scInfo)
        {
            if (scInfo == null)
            {
                for (int idxCam = 0; idxCam < m_lstTTUnit.Count; idxCam++)
                {
                    for (int idxRow = 0; idxRow < 24; idxRow++)
                    {
                        m_lstTTUnit[idxCam].m_arrayDeviceTimeTable[idxRow, 0] = Guid.Empty;    // 초기화
                    }

                    m_lstTTUnit[idxCam].GetScheduleInfo = null;
                    m_lstTTUnit[idxCam].m_nRecStatus = REC_STATUS.SCHEDULE_LOST;
                }
            }
            else if (scInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.NOT_USED)
            {
                for (int idxCam = 0; idxCam < m_lstTTUnit.Count; idxCam++)
                {
                    for (int idxRow = 0; idxRow < 24; idxRow++)
                    {
                        m_lstTTUnit[idxCam].m_arrayDeviceTimeTable[idxRow, 0] = Guid.Empty;    // 초기화
                    }
                    
                    m_lstTTUnit[idxCam].m_nRecStatus = REC_STATUS.READY;
                }
            }
            else
            {
                for (int idxCam = 0; idxCam < m_lstTTUnit.Count; idxCam++)
                {
                    for (int idxRow = 0; idxRow < 24; idxRow++)
                    {
                        m_lstTTUnit[idxCam].m_arrayDeviceTimeTable[idxRow, 0] = Guid.Empty;    // 초기화
                    }

                    m_lstTTUnit[idxCam].GetScheduleInfo = scInfo;
                    m_lstTTUnit[idxCam].m_nRecStatus = REC_STATUS.READY;
                }
            }
        }

        /// <summary>
        /// Clears progress and sets every unit to READY, then resets the unit index. The device
        /// control is not rebound here.
        /// </summary>
        public void InitTTUnits()
        {
            for (int idxCam = 0; idxCam < m_lstTTUnit.Count; idxCam++)
            {
                m_lstTTUnit[idxCam].m_ProgressTimeTable.InitProgress();
                m_lstTTUnit[idxCam].m_nRecStatus = REC_STATUS.READY;
            }
            InitTTUnitIndex();
        }

        /// <summary>
        /// Builds one display row per unit that has both a schedule and a camera; units missing
        /// either are left out of the result.
        /// </summary>
        public List<SBStatusList> GetStatus2()
        {
            List<SBStatusList> lstStatus = new List<SBStatusList>();
            SBStatusList pStatus = null;

            for (int idxCam = 0; idxCam < m_lstTTUnit.Count; idxCam++)
            {
                if (m_lstTTUnit[idxCam].GetScheduleInfo != null && m_lstTTUnit[idxCam].m_Camera != null)
                {
                    pStatus = new SBStatusList();

                    string strName = "";

                    if (SystemControl.m_bIsViewCamName2)
                    {
                        // Name2 or Name is chosen by a global setting, followed by the unit's
                        // address and port in parentheses with a trailing space.
                        strName = (m_lstTTUnit[idxCam].m_Camera).Name2 + " (" + m_lstTTUnit[idxCam].m_strDeviceAddress + ":" + m_lstTTUnit[idxCam].m_strDevicePort + ") ";
                    }
                    else
                    {
                        strName = (m_lstTTUnit[idxCam].m_Camera).Name + " (" + m_lstTTUnit[idxCam].m_strDeviceAddress + ":" + m_lstTTUnit[idxCam].m_strDevicePort + ") ";
                    }

                    pStatus.m_strCameraName = strName;                    
                    pStatus.m_strListName = SBBackupListInfo.GetSbBackupList(m_lstTTUnit[idxCam].m_nSBBackupListUID).m_strBackupListName; 
                    pStatus.m_strSchedule = m_lstTTUnit[idxCam].GetScheduleInfo.Name + "(" + m_lstTTUnit[idxCam].GetScheduleInfo.m_nTimeCycle.ToString() + ")";

                    // For a running unit with progress 42 and counts 3, 1 and 5, this yields
                    // "<status> 42 % (<wait>3/<working>1/<finished>5)". When progress is "---" the
                    // percent part becomes two spaces.
                    if (m_lstTTUnit[idxCam].m_nRecStatus == REC_STATUS.RUNNING)
                    {
                        pStatus.m_strStatus = SBLanguage.ConvertRecStatus(m_lstTTUnit[idxCam]);

                        if (m_lstTTUnit[idxCam].m_RecordingStatus.m_nProcess != "---")
                        {
                            pStatus.m_strStatus += " " + m_lstTTUnit[idxCam].m_RecordingStatus.m_nProcess + " % (";
                        }
                        else
                        {
                            pStatus.m_strStatus += "  (";
                        }

                        pStatus.m_strStatus += SBLanguage.m_strWait + m_lstTTUnit[idxCam].m_RecordingStatus.m_nWait;
                        pStatus.m_strStatus += "/" + SBLanguage.m_strWorking + m_lstTTUnit[idxCam].m_RecordingStatus.m_nWorking;
                        pStatus.m_strStatus += "/" + SBLanguage.m_StrFinished + m_lstTTUnit[idxCam].m_RecordingStatus.m_nFinished + ")";
                    }
                    else
                    {
                        pStatus.m_strStatus = SBLanguage.ConvertRecStatus(m_lstTTUnit[idxCam]);
                    }

                    lstStatus.Add(pStatus);
                    pStatus = null;
                }
            }

            return lstStatus;
        }

        /// <summary>
        /// Sets every unit to READY and clears its progress. When asked, it also recomputes each
        /// unit's expected window from the current unit's backup list.
        /// </summary>
        private void ResetProgress(bool bResetExpectDt)
        {
            SBBackupList pBackUpList = SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID);
            for (int idxCam = 0; idxCam < m_lstTTUnit.Count; idxCam++)
            {
                m_lstTTUnit[idxCam].m_nRecStatus = REC_STATUS.READY;
                if (bResetExpectDt)
                {
                    // A WEEKLY cycle uses the weekly window, and both DAILY and HOURLY use the
                    // daily one. Any other cycle keeps its old window.
                    if (m_lstTTUnit[idxCam].GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.WEEKLY)
                    {
                        m_lstTTUnit[idxCam].m_ProgressTimeTable.m_ExpectMaxDt = SystemControl.GetExpectMaxDt(pBackUpList, ScheduleInfo.TIME_CYCLE.WEEKLY, (int)pBackUpList.m_nStartDateOfWeek);
                        m_lstTTUnit[idxCam].m_ProgressTimeTable.m_ExpectMinDt = SystemControl.GetExpectMinDt(pBackUpList, ScheduleInfo.TIME_CYCLE.WEEKLY, (int)pBackUpList.m_nStartDateOfWeek);
                    }
                    else if (m_lstTTUnit[idxCam].GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.DAILY ||
                        m_lstTTUnit[idxCam].GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOURLY)
                    {
                        m_lstTTUnit[idxCam].m_ProgressTimeTable.m_ExpectMaxDt = SystemControl.GetExpectMaxDt(pBackUpList, ScheduleInfo.TIME_CYCLE.DAILY, (int)pBackUpList.m_nStartDateOfWeek);
                        m_lstTTUnit[idxCam].m_ProgressTimeTable.m_ExpectMinDt = SystemControl.GetExpectMinDt(pBackUpList, ScheduleInfo.TIME_CYCLE.DAILY, (int)pBackUpList.m_nStartDateOfWeek);
                    }
                }
                m_lstTTUnit[idxCam].m_ProgressTimeTable.InitProgress();
            }

            // After the index reset, the device table is rebuilt for the unit at the new index and
            // the device control is rebound to it.
            InitTTUnitIndex();

            CameraTimeTableUnit pTTUnit = m_lstTTUnit[TTUnitIndex];
            SystemControl.SetArrayDeviceTimeTable(TTUnit.GetScheduleInfo, ref pTTUnit);

            m_RecDeviceCtrl.ResetRecordDeviceControl(ref pTTUnit);
        }

        /// <summary>
        /// 스케줄 범위 내 백업 상태인지 체크 - 범위 벗어났으면 백업 중단 후 상태 변경
        /// </summary>
        private void ConsiderSchedule()
        {
            // Acts only when the current time is outside the expected window. It runs on the timer
            // thread and blocks for about 18 seconds in total.
            if (TTUnit.GetScheduleInfo == null) return;

            DateTime dtSchMax = TTUnit.m_ProgressTimeTable.m_ExpectMaxDt;
            DateTime dtSchMin = TTUnit.m_ProgressTimeTable.m_ExpectMinDt;

            if (!SystemControl.IsInsideScheduleNow(dtSchMin, dtSchMax, DateTime.Now))
            {
                StopService();
                // The 15-second wait gives the stopped backup time to settle. The status is read
                // only after the wait, so it reflects the state left by StopService.
                Thread.Sleep(15 * 1000);

                // A unit that had finished or was waiting is reset and reported upstream without
                // restarting. Any other state is reset and restarted immediately.
                if (TTUnit.m_nRecStatus == REC_STATUS.FINISHED || TTUnit.m_nRecStatus == REC_STATUS.SCHEDULE_WAIT)
                {
                    ResetProgress(true);
                    Thread.Sleep(3 * 1000); // for accurate start time    
                    RequestObj ReqObj = new RequestObj(REQ_TYPE.RESET_RECORD);
                    D_Request(ReqObj); // metero status update
                }
                else
                {
                    ResetProgress(true);

                    Thread.Sleep(3 * 1000); // for accurate start time    
                    // The status is set to RUNNING first, and RealStartService later replaces it
                    // with CONNECT_FAIL when it sends the authority request.
                    TTUnit.m_nRecStatus = REC_STATUS.RUNNING;
                    StartService();
                }
            }
        }
        #endregion

        #region 스레드
        /// <summary>
        /// m_th runs RealStartService; m_Stopth runs FinishRecordControl at the end of a round.
        /// </summary>
        private Thread m_th = null;
        private Thread m_Stopth = null;
        #endregion

        #region Start/Stop/Pause/Resume
        /// <summary>
        /// 스레드를 죽이는 함수 - urgent로 사용 할 때는 과하게 작동할 수도 있으므로 주의!
        /// </summary>
        public override void StopService()
        {
            // Clearing the flag first makes Request drop most device requests and OnResponse
            // ignore responses while stopping. Without a schedule, the message queue and backup
            // are left running, and the timer is not stopped here.
            m_bGoFlag = false;
            if (m_th != null)
            {
                if (m_th.IsAlive == true)
                {
                    m_th.Abort();
                    m_th.Join();
                }
            }
            if (TTUnit.GetScheduleInfo == null) return;
            
            base.StopMsgQueue();
            m_RecDeviceCtrl.StopBackup();
        }

        /// <summary>
        /// Does what StopService does and also stops the finishing thread. It then disposes the
        /// timer and nulls it, so the Elapsed handler will not start it again.
        /// </summary>
        public override void Release()
        {
            m_bGoFlag = false;

            if (m_th != null)
            {
                if (m_th.IsAlive == true)
                {
                    m_th.Abort();
                    m_th.Join();
                }
            }

            if (m_Stopth != null)
            {
                if (m_Stopth.IsAlive == true)
                {
                    m_Stopth.Abort();
                    m_Stopth.Join();
                    m_Stopth = null;
                }
            }

            if (TTUnit.GetScheduleInfo != null)
            {
                base.StopMsgQueue();
                m_RecDeviceCtrl.StopBackup();
            }
            
            if (m_ScheduleTimer != null)
            {
                m_ScheduleTimer.Stop();
                m_ScheduleTimer.Dispose();
                m_ScheduleTimer = null;
            }          
        }

        /// <summary>
        /// Resetting both media IDs keeps the first MEDIA_CLOSE of a new run from being dropped as
        /// a duplicate. The timer is recreated if Release removed it, and each call starts a new
        /// worker thread in m_th.
        /// </summary>
        public override void StartService()
        {
            m_bGoFlag = true;
            m_nMediaID = 0;
            m_nBeforeMediaID = 0;
            if (m_ScheduleTimer == null)
            {
                m_ScheduleTimer = new System.Timers.Timer();
                m_ScheduleTimer.Interval = TIMER_INTERVAL;
                m_ScheduleTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_ScheduleTimer_Elapsed);
            }
            m_ScheduleTimer.Start();

            m_th = new Thread(new ThreadStart(RealStartService));
            m_th.Start();

        }

        /// <summary>
        /// A missing schedule or an empty device ID ends with SCHEDULE_LOST and no message queue.
        /// Otherwise CONNECT_FAIL is set until a response changes it, so the timer retries if no
        /// answer arrives.
        /// </summary>
        private void RealStartService()
        {
            if (TTUnit.GetScheduleInfo == null)
            {
                TTUnit.m_nRecStatus = REC_STATUS.SCHEDULE_LOST;
                return;
            }

            if (TTUnit.m_nDeviceUID == Guid.Empty)
            {
                TTUnit.m_nRecStatus = REC_STATUS.SCHEDULE_LOST;
                return;
            }

            TTUnit.m_nRecStatus = REC_STATUS.CONNECT_FAIL;

            base.StartMsgQueue();
            
            m_RecDeviceCtrl.Req_GetSearchAuth();
            m_dtExecuteTime = DateTime.Now;
        }
        /// <summary>
        /// 호출 후 Thread.Abort() 요함.(잔인해 보일 수 있으나, Pause 후 Resume 시 Thread를 갱신시키지 못함)
        /// </summary>
        public void PauseService()
        {
            m_RecDeviceCtrl.StopBackup();

            TTUnit.m_nRecStatus = REC_STATUS.PAUSE;
        }

        /// <summary>
        /// CONNECT_FAIL is set so the timer's counted retry applies if the authority request gets
        /// no answer. The authority flag is not cleared.
        /// </summary>
        public void ResumeService()
        {
            TTUnit.m_nRecStatus = REC_STATUS.CONNECT_FAIL;

            m_RecDeviceCtrl.Req_GetSearchAuth();
        }
        #endregion

        #region Function(독립적으로 사용가능함, Resume/Start 시 주의할 것)

        /// <summary>
        /// Returns 0 for requests dropped or handled locally, returns 1 for a GET while authority
        /// is already held, and otherwise returns the upstream result.
        /// </summary>
        int Request(RequestObj ReqObj)
        {
            // Once stopped, only MEDIA_CLOSE, a SEARCH_AUTH RELEASE and NOTIFY still pass, so
            // teardown traffic still reaches the device.
            if (m_bGoFlag == false && 
                ReqObj.m_nCommand != REQ_TYPE.MEDIA_CLOSE &&
                !(ReqObj.m_nCommand == REQ_TYPE.SEARCH_AUTH && ReqObj.m_nSubCommand == SUB_REQ_TYPE.RELEASE) &&
                !(ReqObj.m_nCommand == REQ_TYPE.NOTIFY))
                return 0;

            // MEDIA_STOP is never forwarded. It only stops media handling, which Res_MediaClose
            // turns back on.
            if (ReqObj.m_nCommand == REQ_TYPE.MEDIA_STOP)
            {
                m_bHandleMediaObj = false;
                return 0;
            }

            // 검색권한이 없는데 해제 요청이 온 경우
            if (ReqObj.m_nCommand == REQ_TYPE.SEARCH_AUTH && ReqObj.m_nSubCommand == SUB_REQ_TYPE.RELEASE && m_bGetSearchAuth == false)
            {
                return 0;
            }

            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.MEDIA_CLOSE:
                    {
                        // Fills in the ID from the last MEDIA_OPEN response. Example: open returns
                        // 7, the close goes out with 7 and m_nBeforeMediaID becomes 7, so a second
                        // close before the next open returns 0. With no media open (ID 0) the
                        // close is dropped.
                        if (m_nMediaID != 0)
                            ((MediaReq)ReqObj.m_lstData[0]).m_nMediaID = m_nMediaID;
                        else
                            return 0;

                        if (m_nMediaID == m_nBeforeMediaID)
                            return 0;
                        else
                            m_nBeforeMediaID = m_nMediaID;

                        // Queued frames belong to the media being closed, so they are discarded
                        // before the close goes out.
                        m_MedQueue.Clear(); // media queue data를 모두 제거함
                        break;
                    }

                // A FINISH_RECORD from the device control is not forwarded; it advances to the
                // next unit. Only FinishRecordControl sends FINISH_RECORD upstream.
                case REQ_TYPE.FINISH_RECORD:
                    {
                        ChangeTTUnit();
                        return 0;
                    }

                case REQ_TYPE.MEDIA_OPEN:
                    {
                        // Restarts the frame counter that OnMedia uses to space out disk checks.
                        m_nMediaCnt = 0;

                        break;
                    }
                case REQ_TYPE.SEARCH_TIMELINE:
                    {
                        // If the camera's capability includes the SEARCH bit, the timeline request
                        // is not forwarded: every hour is filled as empty and 0 is returned.
                        // Otherwise the request goes upstream.
                        if (((CommonLib.Device.DeviHashTableInfo.CamCapaBit)TTUnit.m_Camera.Capability & CommonLib.Device.DeviHashTableInfo.CamCapaBit.SEARCH) == CommonLib.Device.DeviHashTableInfo.CamCapaBit.SEARCH)
                        {
                            System.Threading.Thread.Sleep(100);
                            MeasureNothingFromSearchOverlap();
                            return 0;
                        }
                        break;
                    }
                case REQ_TYPE.SEARCH_AUTH:
                    {
                        // A GET while authority is held is answered with 1 locally. A RELEASE
                        // clears the flag before being forwarded, so a second RELEASE is dropped
                        // by the earlier check until a GET succeeds again.
                        if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.GET)
                        {
                            if (m_bGetSearchAuth)
                            {
                                return 1;
                            }
                        }
                        else if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.RELEASE)
                        {
                            m_bGetSearchAuth = false;
                        }
                        break;
                    }
                case REQ_TYPE.SET_MD_CONFIG:
                    {
                        break;
                    }
                // Forwards a fresh APP_EVENT request that carries none of the original request's
                // data.
                case REQ_TYPE.APP_EVENT: D_Request(new RequestObj(REQ_TYPE.APP_EVENT)); return 0;
            }

            if(D_Request != null)
                return D_Request(ReqObj);

            return 0;
        }

        /// <summary>
        /// Ends the current unit, marking it FINISHED unless the user ended it, and moves the index
        /// on. An index of 0 after the move is treated as the end of the round.
        /// </summary>
        private void ChangeTTUnit()
        {
            if (m_bGoFlag == false) return;
            m_RecDeviceCtrl.StopBackup();

            if (TTUnit.m_nRecStatus != REC_STATUS.USER_ENDED)
            {
                TTUnit.m_nRecStatus = REC_STATUS.FINISHED;
            }

            bool bIsNext = IncreaseTTUnitIndex();

            CameraTimeTableUnit pTTUnit = m_lstTTUnit[TTUnitIndex];
            // The device table for the new unit is built from the current unit's schedule, and the
            // camera ID is updated to match.
            SystemControl.SetArrayDeviceTimeTable(TTUnit.GetScheduleInfo, ref pTTUnit);
            m_nCamUID = pTTUnit.m_Camera.Uuid;

            if (TTUnitIndex == 0)
            {
                // Any earlier finishing thread that is still alive is aborted and joined first, so
                // only one FinishRecordControl runs at a time.
                if (m_Stopth != null)
                {
                    if (m_Stopth.IsAlive == true)
                    {
                        m_Stopth.Abort();
                        m_Stopth.Join();
                        m_Stopth = null;
                    }
                }

                m_Stopth = new Thread(new ThreadStart(FinishRecordControl));
                m_Stopth.Start();

                if (TTUnit.m_nRecStatus != REC_STATUS.USER_ENDED)
                {
                    TTUnit.m_nRecStatus = REC_STATUS.FINISHED;
                }
            }
            else
            {
                // The device control is rebound only when the index move reported a next unit. The
                // service is restarted in either case.
                if (bIsNext)
                {
                    m_RecDeviceCtrl.ResetRecordDeviceControl(ref pTTUnit);
                }
                StartService();
            }
        }

        /// <summary>
        /// Releases search authority before StopService. Request still lets a RELEASE through after
        /// the go flag is cleared. Only then is FINISHED set and FINISH_RECORD sent upstream.
        /// </summary>
        private void FinishRecordControl()
        {
            m_RecDeviceCtrl.Req_ReleaseSearchAuth();
            StopService();
            TTUnit.m_nRecStatus = REC_STATUS.FINISHED;
            D_Request(new RequestObj(REQ_TYPE.FINISH_RECORD));
        }
        #endregion

        #region Event/Request/Media Log
        /// <summary>
        /// Only connect and disconnect events are acted on; all other events are ignored.
        /// </summary>
        protected override void OnEvent(EventObj EvtObj)
        {
            switch (EvtObj.m_nCommand)
            {
                case EVENT_TYPE.DEVICE_DISCONNECT: Evt_DeviceDisconnect(EvtObj); break;
                case EVENT_TYPE.DEVICE_CONNECT: Evt_DeviceConnect(EvtObj); break;
            }
            return;
        }

        /// <summary>
        /// Acts only on a connected-to-disconnected change, so repeated events do not pause twice.
        /// DISCONNECTED replaces the PAUSE status that PauseService sets.
        /// </summary>
        private void Evt_DeviceDisconnect(EventObj EvtObj)
        {
            if (TTUnit.m_bDeviceConnected == true)
            {
                TTUnit.m_bDeviceConnected = false;
                PauseService();
                TTUnit.m_nRecStatus = REC_STATUS.DISCONNECTED ;
            }
        }
        /// <summary>
        /// Resumes only from DISCONNECTED, so a unit paused with DRIVE_ERROR is left for the timer
        /// to handle.
        /// </summary>
        private void Evt_DeviceConnect(EventObj EvtObj)
        {
            if (TTUnit.m_nRecStatus == REC_STATUS.DISCONNECTED)
            {
                ResumeService();
            }
        }
        int m_nMediaCnt = 0;
        /// <summary>
        /// Checks free space on every 11th frame: the counter climbs to 11, runs the check and
        /// returns to 0. The frame is always passed to Recording, and its result is returned.
        /// </summary>
        protected override int OnMedia(MediaObj MedObj)
        {
            string strPath = SBBackupListInfo.GetBackupLocation(TTUnit, false);
            string strNetworkIP = SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_strNasDriveIP;

                m_nMediaCnt++;
                if (m_nMediaCnt > 10)
                {
                    bool bCheck = SystemControl.CheckFreeSpace(strPath, strNetworkIP);
                    if (bCheck == false)
                    {
                        System.IO.DirectoryInfo pDir = new System.IO.DirectoryInfo(strPath);
                        // The cleanup runs only if the backup directory exists.
                        if (pDir != null && pDir.Exists)
                        {
                            GetFreeSpaceDisk(strPath, strNetworkIP);
                        }
                    }
                    m_nMediaCnt = 0;
                }

            int nRetVal = m_RecDeviceCtrl.Recording(MedObj);
            return nRetVal;
        }

        /// <summary>
        /// With overwrite enabled, it deletes old backups and pauses with DRIVE_ERROR only if
        /// deletion fails. Without overwrite, low space always pauses with DRIVE_ERROR. The timer's
        /// DRIVE_ERROR branch later resumes once space is free.
        /// </summary>
        private void GetFreeSpaceDisk(string strPath, string strNetworkIP)
        {
            if (XMLSchedule.GetSBOptionOnly().m_bIsOverWrite == true)
            {
                bool bIsDelete = SystemControl.DeleteOldFileFromBackupPath(strPath, strNetworkIP);
                if (bIsDelete == false)
                {
                    PauseService();
                    TTUnit.m_nRecStatus = REC_STATUS.DRIVE_ERROR;
                }
            }
            else
            {
                PauseService();
                TTUnit.m_nRecStatus = REC_STATUS.DRIVE_ERROR;
            }
        }

        /// <summary>
        /// Every response is ignored once stopped, NOTIFY included, even though Request lets NOTIFY
        /// through.
        /// </summary>
        protected override void OnResponse(RequestObj ResObj)
        {
            if (m_bGoFlag == false) return;

            switch (ResObj.m_nCommand)
            {
                case REQ_TYPE.DEVICE_CONNECT: SystemControl.PrintDebug("Step1. 연결됨." + TTUnit.m_strDeviceName); Res_DeviceConnect(ResObj); break;
                case REQ_TYPE.SEARCH_AUTH: 
                    {
                        if (ResObj.m_nSubCommand == SUB_REQ_TYPE.RELEASE)
                        {
                            SystemControl.PrintDebug("Step2.x 검색 권한 해제함." + TTUnit.m_strDeviceName);
                        }
                        else if (ResObj.m_nSubCommand == SUB_REQ_TYPE.GET)
                        {
                            SystemControl.PrintDebug("Step2. 검색 권한 가져옴." + TTUnit.m_strDeviceName + " ResCode " + ResObj.m_nResCode);
                        }
                        Res_SearchAuth(ResObj); 
                        break;
                    }
                case REQ_TYPE.SEARCH_OVERLAP_TRACK:
                    {
                        SystemControl.PrintDebug("Step3.1 타임라인 읃어옴." + TTUnit.m_strDeviceName);
                        Res_SearchOverlapTrack(ResObj);
                        break;
                    }
                case REQ_TYPE.SEARCH_TIMELINE:
                    {
                        SystemControl.PrintDebug("Step3. 타임라인 읃어옴." + TTUnit.m_strDeviceName);
                        Res_SearchTimeRecord(ResObj);
                    }
                    break;
                    
                case REQ_TYPE.MEDIA_OPEN: Res_MediaOpen(ResObj); break;
                case REQ_TYPE.MEDIA_CLOSE: Res_MediaClose(ResObj); break;

                // NOTIFY clears only the connected flag and leaves the status unchanged. A later
                // disconnect event then finds the flag false and does not pause.
                case REQ_TYPE.NOTIFY: TTUnit.m_bDeviceConnected = false; SystemControl.PrintDebug("[OnResponse] Device Disconnected! " + TTUnit.m_strDeviceName); break;
            }
            return;
        }
        /// <summary>
        /// Set by a successful GET. Cleared by a RELEASE, whether sent through Request or answered
        /// by the device, and by the timer's counted retries.
        /// </summary>
        private bool m_bGetSearchAuth = false;
        private void Res_MediaOpen(RequestObj ResObj)
        {
            MediaReq MediaReq = (MediaReq)ResObj.m_lstData[0];
            // The media ID is saved before the result code is checked, so it is kept even when the
            // open fails.
            m_nMediaID = MediaReq.m_nMediaID;
            SystemControl.PrintDebug("[Res_MediaOpen] GetMediaID : Device Name is = " + TTUnit.m_strDeviceName + " MediaID: " + m_nMediaID + " " + ResObj.m_nResCode + " UID : " + TTUnit.m_nDeviceUID);
            SystemControl.PrintDebug("DYDYDY  [Res_MediaOpen]  MediaReq's UuID : " + MediaReq.Uuid);

            // On failure the backup is stopped and authority is requested again. MEDIA_OPEN_FAIL
            // also makes the timer repeat that request on every tick.
            if (ResObj.m_nResCode != RES_CODE.SUCCESS)
            {
                m_RecDeviceCtrl.StopBackup();

                m_RecDeviceCtrl.Req_GetSearchAuth();

                TTUnit.m_nRecStatus = REC_STATUS.MEDIA_OPEN_FAIL;
            }
        }

        private void Res_DeviceConnect(RequestObj ResObj)
        {
            if (ResObj.m_nResCode == RES_CODE.SUCCESS)
            {
                TTUnit.m_bDeviceConnected = true;

                // 데이터 갱신
                foreach (BaseUnit pUnit in ResObj.m_lstData)
                {
                    if (pUnit.ChannelType == CHANNEL_TYPE.DEVICE)
                    {
                        BaseUnit pBUnit = pUnit as BaseUnit;
                        DataCenter.GetInstance().UpdateChannel(pBUnit);
                    }
                    else if (pUnit.ChannelType == CHANNEL_TYPE.CAMERA && pUnit.Uuid == TTUnit.m_Camera.Uuid)
                    {
                        TTUnit.m_Camera = (Camera)pUnit;
                    }                    
                }

                m_RecDeviceCtrl.Req_GetSearchAuth();
            }
            else if (ResObj.m_nResCode == RES_CODE.NET_ERR_SERVICE_RESTART)
            {
                TTUnit.m_nRecStatus = REC_STATUS.TIMELINE_ERROR;
            }
            else
            {
                TTUnit.m_nRecStatus = REC_STATUS.RECONNECT_FAIL;
            }
        }

        private void Res_SearchAuth(RequestObj ResObj)
        {
            // "Already has search right" counts as success, so a GET repeated after a retry still
            // moves on to the timeline request.
            if (ResObj.m_nResCode == RES_CODE.SUCCESS || ResObj.m_nResCode == RES_CODE.DEVITEM_ERROR_CLIENT_SEARCH_RIGHT_ALREADY)
            {
                if (ResObj.m_nSubCommand == SUB_REQ_TYPE.GET)
                {
                    m_bGetSearchAuth = true;
                    m_RecDeviceCtrl.Req_TimeLineInfo();
                }
                else if (ResObj.m_nSubCommand == SUB_REQ_TYPE.RELEASE)
                {
                    m_bGetSearchAuth = false;
                }
            }
            else
            {
                // Server-full codes become DEVICE_ERROR, which makes the timer reconnect. Any
                // other failure becomes SEARCH_AUTH_FAIL, which makes it re-request authority.
                if (ResObj.m_nResCode == RES_CODE.NET_ERR_SERVER_FULL_CLIENT || ResObj.m_nResCode == RES_CODE.NET_ERR_SERVER_FULL)
                {
                    TTUnit.m_nRecStatus = REC_STATUS.DEVICE_ERROR;
                }
                else
                {
                    TTUnit.m_nRecStatus = REC_STATUS.SEARCH_AUTH_FAIL;
                }
            }
        }

        /// <summary>
        /// Clears queued frames and turns media handling back on. The restart code is read once and
        /// reset to NONE before acting, so it is not applied twice.
        /// </summary>
        private void Res_MediaClose(RequestObj ResObj)
        {
            m_MedQueue.Clear(); // media queue data를 모두 제거함 
            m_Objmed = null;
            m_bHandleMediaObj = true;
            if (m_RecDeviceCtrl.m_nRestartCode != RecordDeviceControl.RESTART_CODE.NONE) // checking meter's total data
            {
                SystemControl.PrintDebug("Percent가 0과 100 사이가 아니므로 MediaClose를 시키고 GoNextBackup 호출함.");
                RecordDeviceControl.RESTART_CODE nRestartCode = m_RecDeviceCtrl.m_nRestartCode;
                m_RecDeviceCtrl.m_nRestartCode = RecordDeviceControl.RESTART_CODE.NONE; 
                
                if (nRestartCode == RecordDeviceControl.RESTART_CODE.ABNORMAL)
                {
                    m_RecDeviceCtrl.GoNextBackup();
                }
                else if (nRestartCode == RecordDeviceControl.RESTART_CODE.NAS_RESTART)
                {
                    m_RecDeviceCtrl.NASRestart();
                }
            }
        }

        /// <summary>
        /// Saves the returned track IDs and asks for the timeline again after a short pause. An
        /// empty or missing result is treated as having no recordings.
        /// </summary>
        private void Res_SearchOverlapTrack(RequestObj ResObj)
        {
            if (ResObj.m_lstData.Count > 0)
            {
                SearchOverlapTrack pTemp = (SearchOverlapTrack)ResObj.m_lstData[0];
                if (pTemp != null && pTemp.m_lstTrackID.Count > 0)
                {
                    m_RecDeviceCtrl.SaveTrackID((SearchOverlapTrack)ResObj.m_lstData[0]);
                    Thread.Sleep(300);
                    m_RecDeviceCtrl.Req_TimeLineInfo();
                }
                else
                {
                    MeasureNothingFromSearchOverlap();
                }
            }
            else
            {
                MeasureNothingFromSearchOverlap();
            }
        }

        /// <summary>
        /// Marks all 24 hours of the current day of week as having no data. If the device control
        /// is not finished, it starts another authority-and-search pass; otherwise it moves to the
        /// next unit.
        /// </summary>
        private void MeasureNothingFromSearchOverlap()
        {
            Thread.Sleep(300);

            CommonLib.Control.SearchTime pSt = new CommonLib.Control.SearchTime();

            for (int idxTable = 0; idxTable < 24; idxTable++)
            {
                List<ManagedScheduleInfo> lstNullInfo = SystemControl.GetNullTimelineInfo(pSt, idxTable, 0);
                SystemControl.SetNullData(TTUnit.m_ProgressTimeTable, lstNullInfo, idxTable, -1, (int)TTUnit.m_CurrentDateOfweek, 0);
            }

            if (!m_RecDeviceCtrl.IsFinished())
            {
                m_RecDeviceCtrl.Req_GetSearchAuth();
            }
            else
            {
                ChangeTTUnit();
            }
           
        }

        /// <summary>
        /// A successful timeline response feeds the backup queue. A failure sets RECONNECT_FAIL,
        /// which the timer retries every fourth tick.
        /// </summary>
        private void Res_SearchTimeRecord(RequestObj ResObj)
        {
            if (ResObj.m_nResCode == RES_CODE.SUCCESS)
            {
                m_RecDeviceCtrl.StartSetQueue(ref ResObj);
            }
            else
            {
                TTUnit.m_nRecStatus = REC_STATUS.RECONNECT_FAIL;
            }
        }
        #endregion
    }
}
