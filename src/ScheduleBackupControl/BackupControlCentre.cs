/*
 * Runs a scheduled-backup service by joining a chain of managers and sending traffic between that
 * chain and per-camera RecordControl objects. BackupCenterManager is this service's node in the
 * chain; it passes responses, events and media up to BackupControlCentre through three delegates,
 * and passes requests down through its WINDOW_MAN input. BackupControlCentre builds and links the
 * window, system, media and data managers in its constructor, but nothing starts until
 * StartBackupService runs. Results are then sent to RecordControl entries by camera UID. Three
 * timers work in the background: one reports status to a registered callback, one deletes old
 * backup files once a day, and one restarts the service after a login failure that lasts. Every
 * restart runs on one shared thread field, and any restart still running is aborted before a new
 * one begins.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using System.Management;
using CommonLib;
using CommonLib.IManager;
using SBCommonLib;
using DllSystemMan;
using DllDataMan;
using DllMediaMan;
using ScheduleBackupControl;
using System.Diagnostics;
using System.IO;

namespace ScheduleBackupControl
{
    /// <summary>
    /// This service's node in the manager chain. It owns one input toward WINDOW_MAN and sends
    /// whatever comes back from the chain to the delegates it was given at construction.
    /// </summary>
    class BackupCenterManager : BaseMan
    {
        /// <summary>
        /// Any delegate may be null; each forwarding method checks for this and returns 0, so a
        /// null delegate silently drops that kind of message.
        /// </summary>
        public BackupCenterManager(BackupControlCentre.Dele_Response D_Res, BackupControlCentre.Dele_Event D_Evt, BackupControlCentre.Dele_Media D_Med)
        {
            m_nManType = MAN_TYPE.SCHEDULE_BACKUP_MAN;
            // BackupControlCentre's constructor fetches this input with GetInput(WINDOW_MAN) and
            // passes it to SystemMan.AcceptInput, which links this node into the chain; RequestEx
            // returns -1 when the input is absent.
            AddInput(new IFormManInput(this, MAN_TYPE.WINDOW_MAN));

            this.D_Res = D_Res;
            this.D_Evt = D_Evt;
            this.D_Med = D_Med;
        }

        /// <summary>
        /// Drops both the inputs and the input sinks, so no more requests, responses, events or
        /// media pass through this node.
        /// </summary>
        public void Release()
        {
            ClearInput();
            ClearInputSink();
        }

        /// <summary>
        /// Because this constructor is private, code outside the class must use the delegate-taking
        /// constructor.
        /// </summary>
        private BackupCenterManager()
        {

        }

        /// <summary>
        /// Called when another manager offers its input. A sink tagged with that manager's type is
        /// created and stored, and the input is given the sink, so requests from that manager reach
        /// Request through IFormManInputSink. Always returns 0.
        /// </summary>
        public override int AcceptInput(IManInput Input)
        {
            IFormManInputSink pInputSink;
            pInputSink = new IFormManInputSink(this, Input.ManType);
            AddInputSink(pInputSink);
            pInputSink.AcceptInput(Input);

            return 0;
        }

        /// <summary>
        /// Both service methods do nothing and return 0; BackupControlCentre starts and stops the
        /// real managers itself.
        /// </summary>
        public override int StartService()
        {
            return 0;
        }

        public override int StopService()
        {
            return 0;
        }

        /// <summary>
        /// Forwards the event to the centre's Event_From_BackupManager when a delegate is set; the
        /// result is always 0.
        /// </summary>
        public override int OnEvent(EventObj EvtObj)
        {
            if (D_Evt != null)
            {
                D_Evt(EvtObj);
            }
            return 0;
        }

        public override int OnMedia(MediaObj MedObj)
        {
            if (D_Med != null)
            {
                D_Med(MedObj);
            }
            return 0;
        }

        /// <summary>
        /// Every plain request goes out through the WINDOW_MAN input; the result is RequestEx's
        /// value, for example -1 when that input is missing.
        /// </summary>
        public override int Request(ref RequestObj ReqObj)
        {
            int nRes = 0;

            nRes = RequestEx(ref ReqObj, MAN_TYPE.WINDOW_MAN);
            return nRes;

        }

        /// <summary>
        /// Returns -1 without touching the request if no input of that type is registered.
        /// Otherwise it pushes SCHEDULE_BACKUP_MAN onto the request's requestor list before handing
        /// it on, and returns the downstream result.
        /// </summary>
        public override int RequestEx(ref RequestObj ReqObj, MAN_TYPE nManType)
        {
            IManInput pInput = null;
            pInput = GetInput(nManType);
            if (pInput == null)
            {
                return -1;
            }
            ReqObj.PushRequestor(m_nManType);
            return pInput.Request(ref ReqObj);
        }

        /// <summary>
        /// Every response goes to Response_From_BackupManager, which sends it on by command type.
        /// </summary>
        public override int OnResponse(RequestObj ResObj)
        {
            if (D_Res != null)
            {
                D_Res(ResObj);
            }
            return 0;
        }

        /// <summary>
        /// Extended responses don't reach the centre's delegate; they go only to the base
        /// implementation.
        /// </summary>
        public override int OnResponseEx(RequestObj ResObj)
        {
            return base.OnResponseEx(ResObj);
        }

        private BackupControlCentre.Dele_Response D_Res;
        private BackupControlCentre.Dele_Event D_Evt;
        private BackupControlCentre.Dele_Media D_Med;
    }

    /// <summary>
    /// The input this service exposes toward a destination manager. Responses, events and media
    /// arriving on it go straight to the owning BaseMan's handlers and so, for BackupCenterManager,
    /// on to the centre's delegates.
    /// </summary>
    class IFormManInput : IManInput
    {
        public IFormManInput(BaseMan baseman,MAN_TYPE nDestMan)
        {
            m_nManType = MAN_TYPE.SCHEDULE_BACKUP_MAN;
            m_nDestManType = nDestMan;
            m_BaseMan = baseman;
        }

        public override int OnResponse(RequestObj ResObj)
        {
            return m_BaseMan.OnResponse(ResObj);
        }

        public override int OnEvent(EventObj EvtObj)
        {
            return m_BaseMan.OnEvent(EvtObj);
        }

        public override int OnMedia(MediaObj MedObj)
        {
            return m_BaseMan.OnMedia(MedObj);
        }
    }

    /// <summary>
    /// The sink made in AcceptInput. A request arriving on it is handed to the owning manager's
    /// Request, which sends it back out through the WINDOW_MAN input.
    /// </summary>
    class IFormManInputSink : IManInputSink
    {
        public IFormManInputSink(BaseMan baseman, MAN_TYPE nDestMan)
        {
            m_nManType = MAN_TYPE.SCHEDULE_BACKUP_MAN;
            m_nDestManType = nDestMan;
            m_BaseMan = baseman;
        }

        ~IFormManInputSink()
        {
        }

        public override int Request(ref RequestObj ReqObj)
        {
            return m_BaseMan.Request(ref ReqObj);
        }

    }

    partial class BackupControlCentre
    {
        public delegate int Dele_Request(RequestObj ReqObj);
        /// <summary>
        /// Delegate types the centre uses to receive manager-chain traffic from
        /// BackupCenterManager.
        /// </summary>
        public delegate void Dele_Response(RequestObj obj);
        public delegate void Dele_Event(EventObj obj);
        public delegate void Dele_Media(MediaObj obj);

        /// <summary>
        /// Holds the RecordControl objects. The OPEN request rejects a second entry with the same
        /// CamUID, so each camera UID appears at most once. The list is locked when entries are
        /// added, when they are released and when status is collected from them.
        /// </summary>
        private List<RecordControl> m_ListRecControl = new List<RecordControl>();

        BackupCenterManager m_BackupManager;
        DllSystemMan.SystemMan m_SystemMan;
        DataMan m_DataMan;
        DeviceListControl m_DeviceListCtrl;
        MediaMan m_MediaMan;
        DeleSBCallBack D_CallBackLogUnit = null;
        System.Timers.Timer m_StatusTimer;
        System.Timers.Timer m_DeleteOldFileTimer;
        System.Timers.Timer m_TryLoginTimer;
        bool bStartTimer = false;
        SBLanguage m_sbLanguage;
        /// <summary>
        /// The time of the last old-file cleanup. The constructor sets it to the current time, and
        /// the cleanup handler moves it forward.
        /// </summary>
        DateTime m_CurrentDateTime = new DateTime(1987, 1, 1, 0, 0, 0);

        public BackupControlCentre()
        {
            CommUtil.SetModelType(MODEL_TYPE.XN_4CH);

            // These three methods receive every response, event and media object that the chain
            // sends back to this service.
            m_BackupManager = new BackupCenterManager(Response_From_BackupManager, Event_From_BackupManager, Media_From_BackupManager);
            m_DataMan = new DataMan();
            m_SystemMan = new SystemMan();
            m_MediaMan = new MediaMan();
            m_DeviceListCtrl = new DeviceListControl();

            // Links the chain in order: the backup node's WINDOW_MAN input goes to SystemMan, then
            // SystemMan's MEDIA_MAN and DATA_MAN inputs go to MediaMan and DataMan. Each link is
            // skipped when its input is missing.
            IManInput pInput = null;
            pInput = m_BackupManager.GetInput(MAN_TYPE.WINDOW_MAN);

            if (pInput != null)
            {
                m_SystemMan.AcceptInput(pInput);
            }

            pInput = m_SystemMan.GetInput(MAN_TYPE.MEDIA_MAN);

            if (pInput != null)
            {
                m_MediaMan.AcceptInput(pInput);
            }

            pInput = m_SystemMan.GetInput(MAN_TYPE.DATA_MAN);

            if (pInput != null)
            {
                m_DataMan.AcceptInput(pInput);
            }

            // Requests raised by the device list control come in through
            // Request_From_DeviceListControl.
            m_DeviceListCtrl.RegisterCallBack(Request_From_DeviceListControl);
            m_sbLanguage = new SBLanguage();

            m_CurrentDateTime = DateTime.Now;
            // Ticks every 10 s, but the handler runs cleanup at most once per calendar day. This
            // timer and the login timer are started only in StartBackupService.
            m_DeleteOldFileTimer = new System.Timers.Timer();
            m_DeleteOldFileTimer.Interval = 10 * 1000;
            m_DeleteOldFileTimer.Elapsed += new ElapsedEventHandler(m_DeleteOldFileTimer_Elapsed);

            // Checks the backup status for login failure every 10 s.
            m_TryLoginTimer = new System.Timers.Timer();
            m_TryLoginTimer.Interval = 10000;
            m_TryLoginTimer.Elapsed += new ElapsedEventHandler(m_TryLoginTimer_Elapsed);
            // A snapshot of current SCSI drives; HandleDriveRemove compares against it to find
            // which drives disappeared.
            m_lstSCSIDrive = SystemControl.GetCurrentSCSIDrive();
        }


        /// <summary>
        /// Time when a FAIL status was first seen. A value in the sentinel year means no failure is
        /// being timed.
        /// </summary>
        DateTime m_dtTryLoginTime = new DateTime(1987, 1, 1, 1, 1, 1);
        /// <summary>
        /// Stops the timer while it works so ticks can't overlap. On FAIL, the first tick records
        /// the time, and later ticks restart the service once 300 s have passed. For example, FAIL
        /// is recorded at 10:00:00, the tick at 10:05:00 has 300 s elapsed, and a restart is
        /// launched. Any other status clears the record.
        /// </summary>
        void m_TryLoginTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (m_TryLoginTimer != null)
            {
                m_TryLoginTimer.Stop();
            }

            if (ScheduleBackupStatus.Instance.GetStatus() == SCHEDULE_BACKUP_STATUS.FAIL)
            {
                if (m_dtTryLoginTime.Year == 1987)
                {
                    m_dtTryLoginTime = DateTime.Now;
                }
                else
                {
                    if ((DateTime.Now - m_dtTryLoginTime).TotalSeconds >= (5 * 60))
                    {
                        // A restart still running is aborted and given up to 2 s to end before a
                        // new restart thread replaces it.
                        if (m_RestartThread != null && m_RestartThread.IsAlive == true)
                        {
                            m_RestartThread.Abort();
                            m_RestartThread.Join(2000);
                            m_RestartThread = null;
                        }
                        m_RestartThread = new Thread(ReStartService);
                        m_RestartThread.Start();

                        // Returns without restarting this timer; the next StartBackupService, run
                        // by the restart thread, starts it again.
                        m_dtTryLoginTime = new DateTime(1987, 1, 1, 1, 1, 1);
                        return;
                    }
                }
            }
            else
            {
                m_dtTryLoginTime = new DateTime(1987, 1, 1, 1, 1, 1);
            }
            if (m_TryLoginTimer != null)
            {
                m_TryLoginTimer.Start();
            }
        }

        /// <summary>
        /// Runs cleanup on the first tick after the service starts (m_nInit is 0), and afterwards
        /// when the last cleanup's date plus one day is on or before today. For example, a cleanup
        /// at 23:50 on day D gives D+1, so the tick just after midnight on D+1 runs it. m_nInit
        /// stays 1 after that, so later service starts follow the date rule.
        /// </summary>
        void m_DeleteOldFileTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_DeleteOldFileTimer.Stop();
            DateTime dtNew = m_CurrentDateTime.AddDays(1);
            if (dtNew.Date <= DateTime.Now.Date || m_nInit == 0)
            {
                m_CurrentDateTime = DateTime.Now;
                Request_DeleteOldFiles();
                m_nInit = 1;
            }
            m_DeleteOldFileTimer.Start();
        }

        /// <summary>
        /// Does nothing unless auto-delete is on in the saved options. For each backup location
        /// that exists, every immediate subfolder is passed to SystemControl.DeleteOldFile.
        /// Locations that don't exist are skipped, and no folder path is passed for the location
        /// itself.
        /// </summary>
        public void Request_DeleteOldFiles()
        {
            SaveInfo sbSaveInfo = XMLSchedule.GetSBOptionOnly();
            if (sbSaveInfo.m_bIsUseAutoDelete)
            {
                for (int i = 0; i < m_DeviceListCtrl.m_lstBackupLocation.Count; i++)
                {
                    string strFolder = m_DeviceListCtrl.m_lstBackupLocation[i];
                    if (System.IO.Directory.Exists(strFolder) == false)
                    {
                        continue;
                    }
                    string[] strFolders = System.IO.Directory.GetDirectories(strFolder);
                    if (strFolders != null)
                    {
                        for (int j = 0; j < strFolders.Length; j++)
                        {
                            SystemControl.DeleteOldFile(strFolders[j]);
                        }
                    }
                }
            }
        }

        ~BackupControlCentre()
        {
        }

        /// <summary>
        /// m_bInit turns true only after every start step succeeds, and HandleDriveAdd checks it.
        /// m_nInit is the cleanup timer's first-run flag.
        /// </summary>
        bool m_bInit = false;
        int m_nInit = 0;
        /// <summary>
        /// If the device list reports it is not in use, sets NOT_USE and returns before starting
        /// anything. Otherwise it starts DataMan, MediaMan, SystemMan and the device list in that
        /// order, then both timers. If any step throws, the rest are skipped, the device list flag
        /// is cleared, the message is logged and m_bInit stays false.
        /// </summary>
        public void StartBackupService()
        {
            try
            {
                m_bInit = false;
                if (m_DeviceListCtrl.IsUsageTrue() == false)
                {
                    Trace.WriteLine("IsUsageTrue 가 False임...");
                    ScheduleBackupStatus.Instance.SetStatus(SCHEDULE_BACKUP_STATUS.NOT_USE);
                    return;
                }

                SystemControl.PrintDebug("m_DataMan.StartService()");
                m_DataMan.StartService();
                SystemControl.PrintDebug("m_DataMan.StartService() 완료");

                SystemControl.PrintDebug("m_MediaMan.StartService(); 시작");
                m_MediaMan.StartService();
                SystemControl.PrintDebug("m_MediaMan.StartService(); 완료");

                SystemControl.PrintDebug("m_SystemMan.StartService(); 시작");
                m_SystemMan.StartService();
                SystemControl.PrintDebug("m_SystemMan.StartService(); 완료");

                SystemControl.PrintDebug("m_DeviceListCtrl.StartService(); 시작");
                m_DeviceListCtrl.StartService();
                SystemControl.PrintDebug("m_DeviceListCtrl.StartService(); 완료");

                m_DeleteOldFileTimer.Start();
                m_TryLoginTimer.Start();

                SystemControl.PrintDebug("모두 완료함.");
                m_bInit = true;
            }
            catch (Exception ex)
            {
                m_DeviceListCtrl.ClearFlag();
                SystemControl.PrintDebug("StartBackupService 에서 죽음 " + ex.Message);
            }
        }

        /// <summary>
        /// Final teardown. The login timer and any restart thread are stopped first, then each
        /// manager is released and set to null, the RecordControl list is cleared, and the status
        /// and cleanup timers are disposed.
        /// </summary>
        public void Release()
        {
            m_bInit = false;
            if (m_TryLoginTimer != null)
            {
                m_TryLoginTimer.Stop();
                m_TryLoginTimer.Close();
                m_TryLoginTimer.Dispose();
                m_TryLoginTimer = null;
            }

            if (m_RestartThread != null && m_RestartThread.IsAlive == true)
            {
                m_RestartThread.Abort();
                m_RestartThread.Join(2000);
                m_RestartThread = null;
            }

            if (m_SystemMan != null)
            {
                m_SystemMan.Release();
                m_SystemMan = null;
            }

            if (m_MediaMan != null)
            {
                m_MediaMan.Release();
                m_MediaMan = null;
            }

            if (m_DataMan != null)
            {
                m_DataMan.Release();
                m_DataMan = null;
            }

            if (m_DeviceListCtrl != null)
            {
                m_DeviceListCtrl.Release();
                m_DeviceListCtrl = null;
            }

            m_ListRecControl.Clear();
            if (m_StatusTimer != null)
            {
                m_StatusTimer.Stop();
                bStartTimer = false;
                m_StatusTimer.Close();
                m_StatusTimer.Dispose();
                m_StatusTimer = null;
            }
            if (m_DeleteOldFileTimer != null)
            {
                m_DeleteOldFileTimer.Stop();
                m_DeleteOldFileTimer.Close();
                m_DeleteOldFileTimer.Dispose();
                m_DeleteOldFileTimer = null;
            }
        }

        /// <summary>
        /// Asks the device list control to stop its login thread.
        /// </summary>
        public void StopLogin()
        {
            m_DeviceListCtrl.StopLoginThread();
        }

        /// <summary>
        /// Clears m_bInit first so drive-add events stop re-evaluating recording. Under the lock,
        /// each RecordControl is released and removed; RemoveAt followed by i-- keeps the index at
        /// 0 until the list is empty. The managers are then stopped but not released, so
        /// StartBackupService can start them again, which is what the restart methods do. The
        /// timers keep running.
        /// </summary>
        public void StopBackupService()
        {
            m_bInit = false;
            lock (m_ListRecControl)
            {
                for (int i = 0; i < m_ListRecControl.Count; i++)
                {
                    m_ListRecControl[i].Release();
                    m_ListRecControl.RemoveAt(i);
                    i--;
                    Thread.Sleep(1);
                }
            }

            if (m_SystemMan != null)
            {
                m_SystemMan.StopService();
            }

            if (m_MediaMan != null)
            {
                m_MediaMan.StopService();
            }

            if (m_DataMan != null)
            {
                m_DataMan.StopService();
            }

            if (m_DeviceListCtrl != null)
            {
                m_DeviceListCtrl.StopService();
            }

            m_ListRecControl.Clear();
        }

        /// <summary>
        /// Pauses every current RecordControl; ResumeService below undoes this the same way.
        /// </summary>
        public void PauseService()
        {
            for (int i = 0; i < m_ListRecControl.Count; i++)
            {
                m_ListRecControl[i].PauseService();
            }
        }

        public void ResumeService()
        {
            for (int i = 0; i < m_ListRecControl.Count; i++)
            {
                m_ListRecControl[i].ResumeService();
            }
        }

        /// <summary>
        /// Empties the list without calling Release on its entries, then deletes the device list's
        /// camera time table units.
        /// </summary>
        public void ClearAll()
        {
            m_ListRecControl.Clear();
            m_DeviceListCtrl.DeleteCameraTimeTableUnit();
        }

        /// <summary>
        /// The first non-null callback is kept, and later callbacks are ignored while one is set.
        /// The timer is created once and reused, its interval is fixed at 6 s whatever Period
        /// holds, and the handler runs once right away so the caller gets a report before the first
        /// tick.
        /// </summary>
        public void GetStatus(double Period, DeleSBCallBack D_DeleCallBack)
        {
            if (D_CallBackLogUnit == null && D_DeleCallBack != null)
            {
                D_CallBackLogUnit = D_DeleCallBack;
            }
            if (m_StatusTimer == null)
            {
                m_StatusTimer = new System.Timers.Timer();
                m_StatusTimer.Elapsed += new ElapsedEventHandler(m_StatusTimer_Elapsed);
            }
            else
            {
                m_StatusTimer.Stop();
                bStartTimer = false;
            }
            m_StatusTimer.Interval = 6000;
            m_StatusTimer_Elapsed(null, null);
            m_StatusTimer.Start();
            bStartTimer = true;
        }

        /// <summary>
        /// Stops reporting without disposing the timer or dropping the callback, so a later
        /// GetStatus can resume.
        /// </summary>
        public void StopGetStatus()
        {
            if (m_StatusTimer != null)
            {
                m_StatusTimer.Stop();
            }
            bStartTimer = false;
        }

        /// <summary>
        /// Builds one REQUEST message per tick, with the timer stopped while it does. With no
        /// RecordControls, it holds one entry with the overall status text, and for ERROR the
        /// system-manager error text is added after a space. Otherwise it gathers every
        /// RecordControl's GetStatus2 entries and sets each login status to the TRYING text.
        /// </summary>
        void m_StatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (m_StatusTimer != null)
            {
                m_StatusTimer.Stop();
            }
            SBRequest SBReq = new SBRequest();
            SBReq.m_nCmdType = SB_CMD_TYPE.REQUEST;
            if (m_ListRecControl.Count == 0)
            {
                SBStatusList SBStatusListUnit = new SBStatusList();

                SCHEDULE_BACKUP_STATUS nStatus = ScheduleBackupStatus.Instance.GetStatus();
                if (nStatus == SCHEDULE_BACKUP_STATUS.ERROR)
                {
                    SBStatusListUnit.m_strLoginStatus = SBLanguage.ConvertScheduleBackupStatus(ScheduleBackupStatus.Instance.GetStatus());
                    SBStatusListUnit.m_strLoginStatus += (" " + SBLanguage.ConvertSystemManagerErrorCode(ScheduleBackupStatus.Instance.GetSystemManagerErrorCode()));
                }
                else
                {
                    SBStatusListUnit.m_strLoginStatus = SBLanguage.ConvertScheduleBackupStatus(ScheduleBackupStatus.Instance.GetStatus());
                }

                SBReq.m_SBStatusList.Add(SBStatusListUnit);
            }
            else
            {
                lock (m_ListRecControl)
                {
                    for (int i = 0; i < m_ListRecControl.Count; i++)
                    {
                        List<SBStatusList> ListSBStatusList = m_ListRecControl[i].GetStatus2();
                        for (int j = 0; j < ListSBStatusList.Count; j++)
                        {
                            ListSBStatusList[j].m_strLoginStatus = SBLanguage.ConvertScheduleBackupStatus(SCHEDULE_BACKUP_STATUS.TRYING);
                            SBReq.m_SBStatusList.Add(ListSBStatusList[j]);
                        }
                    }
                }
            }
            if (D_CallBackLogUnit != null)
            {
                D_CallBackLogUnit(SBReq);
            }
            if (m_StatusTimer != null)
            {
                m_StatusTimer.Start();
            }
        }

        /// <summary>
        /// Runs the recording re-evaluation directly.
        /// </summary>
        public void Test()
        {
            ControlRecCtrl();
        }

        /// <summary>
        /// Stops every RecordControl under the lock, 10 ms apart, then saves the camera time table
        /// units.
        /// </summary>
        public void Test2()
        {
            lock (m_ListRecControl)
            {
                for (int i = 0; i < m_ListRecControl.Count; i++)
                {
                    m_ListRecControl[i].StopService();
                    Thread.Sleep(10);
                }
            }
            m_DeviceListCtrl.SaveCameraTimeTableUnit();
        }

        /// <summary>
        /// These two methods only raise flags on the device list control; that control reads them.
        /// </summary>
        public void TestWeeklyScheduleInfo()
        {
            m_DeviceListCtrl.m_bTestWeeklyScheduleInfo = true;
        }

        public void TestDailyScheduleInfo()
        {
            m_DeviceListCtrl.m_bTestDailyScheduleInfo = true;
        }

        /// <summary>
        /// Handles requests from RecordControl objects. OPEN and CLOSE both re-run ControlRecCtrl,
        /// and SAVE_INFO_EX saves the time table units; these return 0. Any other command is sent
        /// down the chain and its result is returned.
        /// </summary>
        int Request_From_RecordControl(RequestObj ReqObj)
        {
            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.OPEN:
                    {
                        ControlRecCtrl();
                        break;
                    }
                case REQ_TYPE.CLOSE:
                    {
                        ControlRecCtrl();
                        break;
                    }
                case REQ_TYPE.SAVE_INFO_EX:
                    {
                        m_DeviceListCtrl.SaveCameraTimeTableUnit();
                        break;
                    }
                default:
                    {
                        return m_BackupManager.Request(ref ReqObj);
                    }
            }
            return 0;
        }

        /// <summary>
        /// Handles requests from the device list control and always returns 0, even when forwarding
        /// fails.
        /// </summary>
        int Request_From_DeviceListControl(RequestObj ReqObj)
        {
            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.OPEN:
                    {
                        {
                            // Each item in m_lstData is cast to CameraTimeTableUnit, so any other
                            // item type throws here. A RecordControl is built from the units and
                            // added only if no entry already has its CamUID; otherwise the new one
                            // is not kept.
                            lock (m_ListRecControl)
                            {
                                List<CameraTimeTableUnit> ListUnit = new List<CameraTimeTableUnit>();
                                for (int i = 0; i < ReqObj.m_lstData.Count; i++)
                                {
                                    ListUnit.Add((CameraTimeTableUnit)ReqObj.m_lstData[i]);
                                }
                                RecordControl RecCtrl = new RecordControl(ref ListUnit, Request_From_RecordControl);
                                bool bIsSame = false;
                                for (int i = 0; i < m_ListRecControl.Count; i++)
                                {
                                    if (m_ListRecControl[i].CamUID == RecCtrl.CamUID)
                                    {
                                        bIsSame = true;
                                        break;
                                    }
                                }
                                if (bIsSame == false)
                                {
                                    m_ListRecControl.Add(RecCtrl);
                                }
                            }
                            break;
                        }
                    }
                case REQ_TYPE.CONTROL_RECORD:
                    {
                        ControlRecCtrl();
                        break;
                    }
                // Login, logout and object get/set requests go down the chain; their replies come
                // back through Response_From_BackupManager.
                case REQ_TYPE.LOGIN:
                case REQ_TYPE.LOGOUT:
                case REQ_TYPE.GET_OBJ:
                case REQ_TYPE.SET_OBJ:
                    {
                        m_BackupManager.Request(ref ReqObj);
                        break;
                    }
                case REQ_TYPE.CHANGE_BACKUP_OPTION:
                    {
                        ControlRecCtrl();
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            return 0;
        }

        /// <summary>
        /// Login, logout and get-object replies go back to the device list control. UPDATE_OBJ and
        /// SET_OBJ replies are dropped. Any other reply goes to every RecordControl whose CamUID
        /// equals the reply's node UUID.
        /// </summary>
        void Response_From_BackupManager(RequestObj obj)
        {
            switch (obj.m_nCommand)
            {
                case REQ_TYPE.LOGIN:
                    {
                        m_DeviceListCtrl.Res_Login(obj);
                        break;
                    }
                case REQ_TYPE.LOGOUT:
                    {
                        m_DeviceListCtrl.Res_Logout(obj);
                        break;
                    }
                case REQ_TYPE.GET_OBJ:
                    {
                        m_DeviceListCtrl.Res_GetObject(obj);
                        break;
                    }
                case REQ_TYPE.UPDATE_OBJ:
                case REQ_TYPE.SET_OBJ:
                    {
                        break;
                    }
                default:
                    {
                        for (int i = 0; i < m_ListRecControl.Count; i++)
                        {
                            if (m_ListRecControl[i].CamUID == obj.m_nNodeUuid)
                            {
                                m_ListRecControl[i].PushMessage(obj);
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Media is sent to each RecordControl whose CamUID matches the media object's UUID; media
        /// with no match is dropped.
        /// </summary>
        void Media_From_BackupManager(MediaObj obj)
        {
            for (int i = 0; i < m_ListRecControl.Count; i++)
            {
                if (m_ListRecControl[i].CamUID == obj.m_Uuid)
                {
                    m_ListRecControl[i].PushMedobj(obj);
                }
            }
        }

        /// <summary>
        /// Routes events by sub-command. Schedule settings go to ChangeSchedule. A CHANGED camera
        /// event that touches an assigned device, or a DELETED system event that removes assigned
        /// devices, triggers a full restart. A language change triggers a restart without progress.
        /// Camera and system events that don't match do nothing.
        /// </summary>
        void Event_From_BackupManager(EventObj obj)
        {
            if (obj.m_nSubCommand == SUB_EVENT_TYPE.SEC_SETTING)
            {
                ChangeSchedule(obj);
            }
            else if (obj.m_nSubCommand == SUB_EVENT_TYPE.SEC_CAMERA)
            {
                if (obj.m_nCommand == EVENT_TYPE.CHANGED)
                {
                    if (m_DeviceListCtrl.IsContainAssignedDevice(obj) == true)
                    {
                        DeleteDevice();
                        return;
                    }
                }
            }
            else if (obj.m_nSubCommand == SUB_EVENT_TYPE.SEC_SYSTEM)
            {
                if (obj.m_nCommand == EVENT_TYPE.DELETED)
                {
                    List<Guid> lstRemovedUUID = new List<Guid>();
                    if (m_DeviceListCtrl.IsContainDeletedDevice(obj, ref lstRemovedUUID) == true)
                    {
                        // The removed UUIDs are taken out of the device list before the restart,
                        // so the restarted service no longer includes them.
                        m_DeviceListCtrl.DeleteDevice(lstRemovedUUID);
                        DeleteDevice();
                        return;
                    }
                }
            }
            else if (obj.m_nSubCommand == SUB_EVENT_TYPE.SEC_CHANGED_LANGUAGE)
            {
                if (m_RestartThread != null && m_RestartThread.IsAlive == true)
                {
                    m_RestartThread.Abort();
                    m_RestartThread.Join(2000);
                    m_RestartThread = null;
                }
                // The language is reset to the default before the restart thread starts, so status
                // text built during and after the restart uses it.
                SBLanguage.SetLanguage(LANGUAGE_TYPE.DEFAULT);
                m_RestartThread = new Thread(ReStartServiceWithoutProgress);
                m_RestartThread.Start();
                return;
            }
            else
            {
                // Any other sub-command goes to every RecordControl whose camera's parent UUID
                // equals the event's UUID; entries with no camera are skipped.
                for (int i = 0; i < m_ListRecControl.Count; i++)
                {
                    if (m_ListRecControl[i].TTUnit.m_Camera != null && m_ListRecControl[i].TTUnit.m_Camera.ParentUuid == obj.m_Uuid)
                    {
                        m_ListRecControl[i].PushMessage(obj);
                    }
                }
            }
        }
        /// <summary>
        /// For CHANGED, each RecordControl using the schedule with the event's UUID is stopped,
        /// given the new ScheduleInfo from m_lstData[0], reset to its first index, and has its
        /// device time table rebuilt from that schedule. Its record device control is reset with
        /// the rebuilt table before it starts again. For DELETED, the matching entries are stopped
        /// and left with no units and no schedule, and ControlRecCtrl runs once after the loop.
        /// </summary>
        void ChangeSchedule(EventObj EvtObj)
        {
            if (EvtObj.m_nCommand == EVENT_TYPE.CHANGED)
            {
                for (int i = 0; i < m_ListRecControl.Count; i++)
                {
                    if (m_ListRecControl[i].TTUnit.GetScheduleInfo != null &&
                        m_ListRecControl[i].TTUnit.GetScheduleInfo.Uuid == EvtObj.m_Uuid)
                    {
                        m_ListRecControl[i].StopService();
                        m_ListRecControl[i].SetScheduleInfo((CommonLib.Channels.ScheduleInfo)EvtObj.m_lstData[0]);
                        m_ListRecControl[i].InitTTUnitIndex();
                        CameraTimeTableUnit TimeUnit = m_ListRecControl[i].TTUnit;
                        SystemControl.SetArrayDeviceTimeTable(m_ListRecControl[i].TTUnit.GetScheduleInfo, ref TimeUnit);
                        m_ListRecControl[i].m_RecDeviceCtrl.ResetRecordDeviceControl(ref TimeUnit);
                        m_ListRecControl[i].StartService();
                    }
                }
            }
            else if (EvtObj.m_nCommand == EVENT_TYPE.DELETED)
            {
                for (int i = 0; i < m_ListRecControl.Count; i++)
                {
                    if (m_ListRecControl[i].TTUnit.GetScheduleInfo != null &&
                        m_ListRecControl[i].TTUnit.GetScheduleInfo.Uuid == EvtObj.m_Uuid)
                    {
                        m_ListRecControl[i].StopService();
                        m_ListRecControl[i].InitTTUnits();
                        m_ListRecControl[i].SetScheduleInfo(null);
                        m_ListRecControl[i].InitTTUnitIndex();
                    }
                }
                ControlRecCtrl();
            }
        }

        /// <summary>
        /// Shared by every restart path (login timer, DeleteDevice and language change); each path
        /// aborts and joins any running restart before starting a new one.
        /// </summary>
        Thread m_RestartThread;
        /// <summary>
        /// Waits 3 s, stops the service, waits another 3 s, then starts it, so a restart takes at
        /// least 6 s.
        /// </summary>
        void ReStartService()
        {
            Thread.Sleep(3000);
            StopBackupService();
            Thread.Sleep(3000);

            StartBackupService();
        }

        /// <summary>
        /// Same as ReStartService, except that between stop and start it deletes the saved progress
        /// XML under the System folder of the registry path. The file is left alone when the
        /// registry value isn't found, and any error while deleting is ignored.
        /// </summary>
        void ReStartServiceWithoutProgress()
        {
            Thread.Sleep(3000);
            StopBackupService();
            Thread.Sleep(3000);
            string strPath = "";

            if (CommUtil.GetRegValue("ScheduleBackup\\Path", ref strPath) == true)
            {
                try
                {
                    if (File.Exists(strPath + "\\System\\ScheduleBackup_ProgressTTUnit.xml") == true)
                    {
                        File.Delete(strPath + "\\System\\ScheduleBackup_ProgressTTUnit.xml");
                    }
                }
                catch (Exception ex)
                {
                }
            }

            StartBackupService();
        }
        /// <summary>
        /// Starts a full restart on m_RestartThread, aborting any restart that is still running.
        /// </summary>
        void DeleteDevice()
        {
            if (m_RestartThread != null && m_RestartThread.IsAlive == true)
            {
                m_RestartThread.Abort();
                m_RestartThread.Join(2000);
                m_RestartThread = null;
            }
            m_RestartThread = new Thread(ReStartService);
            m_RestartThread.Start();
        }

        List<string> m_lstSCSIDrive = new List<string>();
        /// <summary>
        /// Recording is re-evaluated only once StartBackupService has fully succeeded.
        /// </summary>
        public void HandleDriveAdd()
        {
            if (m_bInit == true)
            {
                ControlRecCtrl();
            }
        }

        /// <summary>
        /// Copies the old drive snapshot, refreshes it, and collects drives that are no longer
        /// present; for example, old D: and E: with new D: leaves E: removed. It then collects the
        /// UID of each backup list entry whose location's first two characters equal a removed
        /// drive entry, such as a location E:\Backup when drive entries take the form E:.
        /// </summary>
        public void HandleDriveRemove()
        {
            List<string> lstOldSCSIDrive = new List<string>();
            List<string> lstDeletedDrive = new List<string>();

            for (int i = 0; i < m_lstSCSIDrive.Count; i++)
            {
                lstOldSCSIDrive.Add(m_lstSCSIDrive[i]);
            }
            m_lstSCSIDrive = SystemControl.GetCurrentSCSIDrive();

            for (int i = 0; i < lstOldSCSIDrive.Count; i++)
            {
                if (m_lstSCSIDrive.Contains(lstOldSCSIDrive[i]) == false)
                {
                    lstDeletedDrive.Add(lstOldSCSIDrive[i]);
                }
            }

            List<uint> lstDeletedBackupListUID = new List<uint>();
            for (int i = 0; i < SBBackupListInfo.m_lstBackupList.Count; i++)
            {
                string removableDisk = SBBackupListInfo.m_lstBackupList[i].m_strBackupLocation.Substring(0, 2);
                if (lstDeletedDrive.Contains(removableDisk) == true)
                {
                    lstDeletedBackupListUID.Add(SBBackupListInfo.m_lstBackupList[i].m_nBackupListUID);
                }
            }
        }
    }
}
