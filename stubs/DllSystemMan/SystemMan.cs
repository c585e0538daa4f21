// Stand-in for the platform's DllSystemMan.SystemMan: the CMS and its recorders, answering the service's
// requests from the site file (see SiteFile.cs) on a worker thread, and streaming recorded video as frames.
// As the CMS tells its clients what its administrator changed, it sends the backup manager an event for each
// change it finds in the site file, and for a change of the registry value COMMON\Language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using CommonLib.IManager;
using LogLib;

namespace DllSystemMan
{
    public class SystemMan : BaseMan
    {
        private Queue<RequestObj> m_queRequest = new Queue<RequestObj>();
        private Thread m_thWorker;
        private volatile bool m_bRunning;
        private uint m_nLastMediaID;
        /// <summary>Running streams by media id.</summary>
        private Dictionary<uint, Thread> m_dicStream = new Dictionary<uint, Thread>();
        /// <summary>Search-authority holder (node uuid) by recorder uuid.</summary>
        private Dictionary<Guid, Guid> m_dicSearchHolder = new Dictionary<Guid, Guid>();
        /// <summary>The site as last read, the write time of its file and the language, to find what changed.</summary>
        private SiteFile m_LastSite;
        private DateTime m_dtSiteWriteTime;
        private int m_nLanguage;

        public SystemMan()
        {
            m_nManType = MAN_TYPE.SYSTEM_MAN;
            AddInput(new IManInput(this, MAN_TYPE.SYSTEM_MAN, MAN_TYPE.MEDIA_MAN));
            AddInput(new IManInput(this, MAN_TYPE.SYSTEM_MAN, MAN_TYPE.DATA_MAN));
        }

        public void Release()
        {
            StopService();
        }

        public override int StartService()
        {
            lock (m_queRequest)
            {
                if (m_bRunning)
                {
                    return 0;
                }
                m_bRunning = true;
            }
            m_LastSite = null;
            m_dtSiteWriteTime = DateTime.MinValue;
            m_nLanguage = CommUtil.GetRegIntValueEx("COMMON", "Language");
            m_thWorker = new Thread(WorkerThread);
            m_thWorker.Name = "SystemMan";
            m_thWorker.IsBackground = true;
            m_thWorker.Start();
            return 0;
        }

        public override int StopService()
        {
            lock (m_queRequest)
            {
                m_bRunning = false;
                m_queRequest.Clear();
                Monitor.PulseAll(m_queRequest);
            }
            JoinThread(m_thWorker);
            m_thWorker = null;

            List<Thread> lstStream;
            lock (m_dicStream)
            {
                lstStream = m_dicStream.Values.ToList();
                m_dicStream.Clear();
            }
            foreach (Thread thStream in lstStream)
            {
                JoinThread(thStream);
            }

            lock (m_dicSearchHolder)
            {
                m_dicSearchHolder.Clear();
            }
            return 0;
        }

        public override int Request(ref RequestObj ReqObj)
        {
            lock (m_queRequest)
            {
                m_queRequest.Enqueue(ReqObj);
                Monitor.Pulse(m_queRequest);
            }
            return 0;
        }

        private static void JoinThread(Thread thThread)
        {
            if (thThread != null && thThread != Thread.CurrentThread)
            {
                thThread.Join(5000);
            }
        }

        private static void PrintError(string strMsg)
        {
            Console.Error.WriteLine("SystemMan: " + strMsg);
            LogManager.OutputDebugString("SystemMan: " + strMsg, SUB_LOG_TYPE.SLT_BACKUP);
        }

        private void WorkerThread()
        {
            DateTime dtNextCheck = DateTime.MinValue;
            while (true)
            {
                if (DateTime.Now >= dtNextCheck)
                {
                    CheckChanges();
                    dtNextCheck = DateTime.Now.AddSeconds(1);
                }
                RequestObj ReqObj = null;
                lock (m_queRequest)
                {
                    if (m_bRunning && m_queRequest.Count == 0)
                    {
                        Monitor.Wait(m_queRequest, 1000);
                    }
                    if (m_bRunning == false)
                    {
                        return;
                    }
                    if (m_queRequest.Count > 0)
                    {
                        ReqObj = m_queRequest.Dequeue();
                    }
                }
                if (ReqObj != null)
                {
                    HandleRequest(ReqObj);
                }
            }
        }

        /// <summary>Sends the backup manager an event for each change of the language and of the site file since the last look.</summary>
        private void CheckChanges()
        {
            IManInput pInput = GetAcceptedInput(MAN_TYPE.SCHEDULE_BACKUP_MAN);
            int nLanguage = CommUtil.GetRegIntValueEx("COMMON", "Language");
            if (nLanguage != m_nLanguage)
            {
                m_nLanguage = nLanguage;
                SendEvent(pInput, EVENT_TYPE.CHANGED, SUB_EVENT_TYPE.SEC_CHANGED_LANGUAGE, Guid.Empty, null);
            }

            string strPath = SiteFile.GetSiteFilePath();
            DateTime dtWriteTime = File.Exists(strPath) ? File.GetLastWriteTimeUtc(strPath) : DateTime.MinValue;
            if (dtWriteTime == m_dtSiteWriteTime)
            {
                return;
            }
            SiteFile pSite = LoadSite();
            if (pSite == null)
            {
                return;
            }
            SiteFile pOld = m_LastSite;
            m_LastSite = pSite;
            m_dtSiteWriteTime = dtWriteTime;
            if (pOld == null)
            {
                return;
            }

            foreach (ScheduleInfo pSchedule in pOld.m_lstSchedule)
            {
                ScheduleInfo pNew = pSite.m_lstSchedule.Find(x => x.Uuid == pSchedule.Uuid);
                if (pNew == null)
                {
                    SendEvent(pInput, EVENT_TYPE.DELETED, SUB_EVENT_TYPE.SEC_SETTING, pSchedule.Uuid, null);
                }
                else if (ToXml(pNew) != ToXml(pSchedule))
                {
                    PadSchedule(pNew);
                    SendEvent(pInput, EVENT_TYPE.CHANGED, SUB_EVENT_TYPE.SEC_SETTING, pNew.Uuid, pNew);
                }
            }
            foreach (Camera pCamera in pOld.m_lstCamera)
            {
                Camera pNew = pSite.m_lstCamera.Find(x => x.Uuid == pCamera.Uuid);
                if (pNew == null)
                {
                    SendEvent(pInput, EVENT_TYPE.DELETED, SUB_EVENT_TYPE.SEC_SYSTEM, pCamera.Uuid, null);
                }
                else if (ToXml(pNew) != ToXml(pCamera))
                {
                    SendEvent(pInput, EVENT_TYPE.CHANGED, SUB_EVENT_TYPE.SEC_CAMERA, pNew.Uuid, pNew);
                }
            }
            foreach (Recorder pRecorder in pOld.m_lstRecorder.FindAll(x => !pSite.m_lstRecorder.Exists(y => y.Uuid == x.Uuid)))
            {
                SendEvent(pInput, EVENT_TYPE.DELETED, SUB_EVENT_TYPE.SEC_SYSTEM, pRecorder.Uuid, null);
            }
            foreach (Guid RecorderUuid in pSite.m_lstDisconnectedRecorder.Except(pOld.m_lstDisconnectedRecorder))
            {
                SendEvent(pInput, EVENT_TYPE.DEVICE_DISCONNECT, SUB_EVENT_TYPE.NONE, RecorderUuid, null);
            }
            foreach (Guid RecorderUuid in pOld.m_lstDisconnectedRecorder.Except(pSite.m_lstDisconnectedRecorder))
            {
                SendEvent(pInput, EVENT_TYPE.DEVICE_CONNECT, SUB_EVENT_TYPE.NONE, RecorderUuid, null);
            }
        }

        private static string ToXml(object pObj)
        {
            using (StringWriter pWriter = new StringWriter())
            {
                new XmlSerializer(pObj.GetType()).Serialize(pWriter, pObj);
                return pWriter.ToString();
            }
        }

        private static void SendEvent(IManInput pInput, EVENT_TYPE nCommand, SUB_EVENT_TYPE nSubCommand, Guid Uuid, BaseObj pData)
        {
            if (pInput == null)
            {
                return;
            }
            EventObj EvtObj = new EventObj();
            EvtObj.m_nCommand = nCommand;
            EvtObj.m_nSubCommand = nSubCommand;
            EvtObj.m_Uuid = Uuid;
            if (pData != null)
            {
                EvtObj.m_lstData.Add(pData);
            }
            try
            {
                pInput.OnEvent(EvtObj);
            }
            catch (Exception ex)
            {
                PrintError("OnEvent(" + nSubCommand + " " + nCommand + ") threw: " + ex);
            }
        }

        private void HandleRequest(RequestObj ReqObj)
        {
            if (ReqObj.m_lstRequestor.Count == 0)
            {
                return;
            }
            IManInput pInput = GetAcceptedInput(ReqObj.m_lstRequestor[ReqObj.m_lstRequestor.Count - 1]);
            if (pInput == null)
            {
                return;
            }

            Thread thStream = null;
            try
            {
                switch (ReqObj.m_nCommand)
                {
                    case REQ_TYPE.LOGIN: ReqObj.m_nResCode = Login(ReqObj); break;
                    case REQ_TYPE.LOGOUT: DataCenter.GetInstance().UserUuid = Guid.Empty; ReqObj.m_nResCode = RES_CODE.SUCCESS; break;
                    case REQ_TYPE.GET_OBJ: ReqObj.m_nResCode = GetObj(ReqObj); break;
                    case REQ_TYPE.SEARCH_AUTH: ReqObj.m_nResCode = SearchAuth(ReqObj); break;
                    case REQ_TYPE.SEARCH_TIMELINE: ReqObj.m_nResCode = SearchTimeline((SearchTime)ReqObj.m_lstData[0]); break;
                    case REQ_TYPE.SEARCH_OVERLAP_TRACK: ReqObj.m_nResCode = SearchOverlapTrack((SearchOverlapTrack)ReqObj.m_lstData[0]); break;
                    case REQ_TYPE.MEDIA_OPEN: ReqObj.m_nResCode = MediaOpen((MediaReq)ReqObj.m_lstData[0], pInput, out thStream); break;
                    case REQ_TYPE.MEDIA_CLOSE: ReqObj.m_nResCode = MediaClose((MediaReq)ReqObj.m_lstData[0]); break;
                    case REQ_TYPE.DEVICE_CONNECT: ReqObj.m_nResCode = DeviceConnect(ReqObj); break;
                    case REQ_TYPE.DISCONNECT: ReqObj.m_nResCode = RES_CODE.SUCCESS; break;
                    case REQ_TYPE.COPY_FILE: ReqObj.m_nResCode = CopyFile((FileManageCtrl)ReqObj.m_lstData[0]); break;
                    default: return;
                }
            }
            catch (Exception ex)
            {
                PrintError(ReqObj.m_nCommand + " failed: " + ex.Message);
                ReqObj.m_nResCode = RES_CODE.FAIL;
                thStream = null;
            }

            uint nStreamID = thStream == null ? 0 : ((MediaReq)ReqObj.m_lstData[0]).m_nMediaID;
            try
            {
                pInput.OnResponse(ReqObj);
            }
            catch (Exception ex)
            {
                PrintError("OnResponse(" + ReqObj.m_nCommand + ") threw: " + ex);
            }

            if (thStream != null)
            {
                StartStream(nStreamID, thStream);
            }
        }

        /// <summary>The site file as it is now; null (and a logged error) when it cannot be read.</summary>
        private static SiteFile LoadSite()
        {
            try
            {
                return SiteFile.Load();
            }
            catch (Exception ex)
            {
                PrintError("cannot read the site file '" + SiteFile.GetSiteFilePath() + "': " + ex.Message);
                return null;
            }
        }

        private static void PadSchedule(ScheduleInfo pSchedule)
        {
            int nDays = pSchedule.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOLIDAY ? 1 : 7;
            while (pSchedule.m_lstSchedule.Count < nDays)
            {
                pSchedule.m_lstSchedule.Add(new DaySchedule());
            }
        }

        private static SYSTEM_TIME ToSystemTime(DateTime dt, Recorder pRecorder)
        {
            bool bDST = pRecorder != null && pRecorder.m_TimeZone != null && pRecorder.m_TimeZone.IsDaylightSavingTime(dt);
            return SYSTEM_TIME.FromDateTime(dt, bDST ? 1 : 0);
        }

        private static bool ParseTimeOfDay(string strTime, out TimeSpan tsTime)
        {
            return TimeSpan.TryParseExact(strTime, "hh\\:mm\\:ss", CultureInfo.InvariantCulture, out tsTime);
        }

        private RES_CODE Login(RequestObj ReqObj)
        {
            SiteFile pSite = LoadSite();
            if (pSite == null)
            {
                return RES_CODE.FAIL;
            }
            User pAsked = (User)ReqObj.m_lstData[0];
            User pUser = pSite.m_lstUser.Find(x => x.m_strUserID == pAsked.m_strUserID);
            if (pUser == null)
            {
                return RES_CODE.LOGIN_WRONG_ID;
            }
            if (pUser.m_strPassword != pAsked.m_strPassword)
            {
                return RES_CODE.LOGIN_WRONG_PASSWORD;
            }
            DataCenter.GetInstance().UserUuid = pUser.Uuid;
            return RES_CODE.SUCCESS;
        }

        private RES_CODE GetObj(RequestObj ReqObj)
        {
            SiteFile pSite = LoadSite();
            if (pSite == null)
            {
                return RES_CODE.FAIL;
            }
            DataCenter pDataCenter = DataCenter.GetInstance();
            ReqObj.m_lstData.Clear();
            foreach (Recorder pRecorder in pSite.m_lstRecorder)
            {
                pDataCenter.UpdateChannel(pRecorder);
                ReqObj.m_lstData.Add(pRecorder);
            }
            foreach (Camera pCamera in pSite.m_lstCamera)
            {
                pDataCenter.UpdateChannel(pCamera);
                ReqObj.m_lstData.Add(pCamera);
            }
            foreach (ScheduleInfo pSchedule in pSite.m_lstSchedule)
            {
                PadSchedule(pSchedule);
                ReqObj.m_lstData.Add(pSchedule);
            }
            foreach (User pUser in pSite.m_lstUser)
            {
                pDataCenter.UpdateConfig(pUser);
                ReqObj.m_lstData.Add(pUser);
            }
            return RES_CODE.SUCCESS;
        }

        private RES_CODE SearchAuth(RequestObj ReqObj)
        {
            Guid RecorderUuid = ReqObj.m_lstData[0].Uuid;
            lock (m_dicSearchHolder)
            {
                Guid HolderUuid;
                bool bHeld = m_dicSearchHolder.TryGetValue(RecorderUuid, out HolderUuid);
                if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.GET)
                {
                    if (bHeld && HolderUuid != ReqObj.m_nNodeUuid)
                    {
                        return RES_CODE.FAIL;
                    }
                    m_dicSearchHolder[RecorderUuid] = ReqObj.m_nNodeUuid;
                    return RES_CODE.SUCCESS;
                }
                if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.RELEASE)
                {
                    if (bHeld && HolderUuid == ReqObj.m_nNodeUuid)
                    {
                        m_dicSearchHolder.Remove(RecorderUuid);
                    }
                    return RES_CODE.SUCCESS;
                }
                return RES_CODE.FAIL;
            }
        }

        private RES_CODE SearchTimeline(SearchTime pSearch)
        {
            SiteFile pSite = LoadSite();
            Recorder pRecorder = pSite == null ? null : pSite.m_lstRecorder.Find(x => x.Uuid == pSearch.Uuid);
            pSearch.m_lstRecData.Clear();
            if (pRecorder == null || pSearch.m_lstCamUuid.Count == 0)
            {
                return RES_CODE.FAIL;
            }
            Guid CamUuid = pSearch.m_lstCamUuid[0];
            DateTime dtRangeStart = pSearch.m_tStart.ToDateTime();
            DateTime dtRangeEnd = pSearch.m_tEnd.ToDateTime();
            List<RecData> lstRecData = new List<RecData>();
            foreach (SiteRecording pRecording in pSite.m_lstRecording)
            {
                TimeSpan tsStart;
                TimeSpan tsEnd;
                if (pRecording.m_CameraUuid != CamUuid || (pSearch.m_nTrackID != -1 && pRecording.m_nTrackID != pSearch.m_nTrackID) ||
                    !ParseTimeOfDay(pRecording.m_strStart, out tsStart) || !ParseTimeOfDay(pRecording.m_strEnd, out tsEnd))
                {
                    continue;
                }
                for (DateTime dtDay = dtRangeStart.Date; dtDay <= dtRangeEnd.Date; dtDay = dtDay.AddDays(1))
                {
                    DateTime dtStart = dtDay + tsStart < dtRangeStart ? dtRangeStart : dtDay + tsStart;
                    DateTime dtEnd = dtDay + tsEnd > dtRangeEnd ? dtRangeEnd : dtDay + tsEnd;
                    if (dtStart > dtEnd)
                    {
                        continue;
                    }
                    RecData pRecData = new RecData();
                    pRecData.m_tStart = ToSystemTime(dtStart, pRecorder);
                    pRecData.m_tEnd = ToSystemTime(dtEnd, pRecorder);
                    pRecData.m_nRecType = pRecording.m_nRecType;
                    pRecData.m_CamUuid = CamUuid;
                    lstRecData.Add(pRecData);
                }
            }
            pSearch.m_lstRecData.AddRange(lstRecData.OrderBy(x => x.m_tStart.Ticks));
            return RES_CODE.SUCCESS;
        }

        private RES_CODE SearchOverlapTrack(SearchOverlapTrack pSearch)
        {
            SiteFile pSite = LoadSite();
            pSearch.m_lstTrackID.Clear();
            if (pSite == null)
            {
                return RES_CODE.FAIL;
            }
            foreach (SiteRecording pRecording in pSite.m_lstRecording)
            {
                Camera pCamera = pSite.m_lstCamera.Find(x => x.Uuid == pRecording.m_CameraUuid);
                if (pCamera != null && pCamera.ParentUuid == pSearch.Uuid && !pSearch.m_lstTrackID.Contains(pRecording.m_nTrackID))
                {
                    pSearch.m_lstTrackID.Add(pRecording.m_nTrackID);
                }
            }
            pSearch.m_lstTrackID.Sort();
            return RES_CODE.SUCCESS;
        }

        /// <summary>Gives the request a media id and makes (but does not start) the thread that streams it.</summary>
        private RES_CODE MediaOpen(MediaReq pMediaReq, IManInput pInput, out Thread thStream)
        {
            thStream = null;
            SiteFile pSite = LoadSite();
            Guid CamUuid = pMediaReq.Uuid;
            Camera pCamera = pSite == null ? null : pSite.m_lstCamera.Find(x => x.Uuid == CamUuid);
            if (pCamera == null || pMediaReq.m_lstTime.Count == 0)
            {
                return RES_CODE.FAIL;
            }
            Recorder pRecorder = pSite.m_lstRecorder.Find(x => x.Uuid == pCamera.ParentUuid);
            List<TimeSpan[]> lstRange = new List<TimeSpan[]>();
            foreach (SiteRecording pRecording in pSite.m_lstRecording)
            {
                TimeSpan tsStart;
                TimeSpan tsEnd;
                if (pRecording.m_CameraUuid == CamUuid && ParseTimeOfDay(pRecording.m_strStart, out tsStart) && ParseTimeOfDay(pRecording.m_strEnd, out tsEnd))
                {
                    lstRange.Add(new TimeSpan[] { tsStart, tsEnd });
                }
            }
            uint nMediaID;
            lock (m_dicStream)
            {
                nMediaID = ++m_nLastMediaID;
            }
            pMediaReq.m_nMediaID = nMediaID;
            SYSTEM_TIME tStart = pMediaReq.m_lstTime[0].m_tStart;
            SYSTEM_TIME tEnd = pMediaReq.m_lstTime[0].m_tEnd;
            thStream = new Thread(() => StreamThread(nMediaID, CamUuid, pRecorder, lstRange, tStart, tEnd, pInput));
            thStream.Name = "SystemMan media " + nMediaID;
            thStream.IsBackground = true;
            return RES_CODE.SUCCESS;
        }

        private RES_CODE MediaClose(MediaReq pMediaReq)
        {
            lock (m_dicStream)
            {
                m_dicStream.Remove(pMediaReq.m_nMediaID);
            }
            return RES_CODE.SUCCESS;
        }

        private bool IsStreamOpen(uint nMediaID)
        {
            lock (m_dicStream)
            {
                return m_bRunning && m_dicStream.ContainsKey(nMediaID);
            }
        }

        private void StartStream(uint nMediaID, Thread thStream)
        {
            lock (m_dicStream)
            {
                if (m_bRunning == false)
                {
                    return;
                }
                m_dicStream[nMediaID] = thStream;
            }
            thStream.Start();
        }

        private void StreamThread(uint nMediaID, Guid CamUuid, Recorder pRecorder, List<TimeSpan[]> lstRange, SYSTEM_TIME tStart, SYSTEM_TIME tEnd, IManInput pInput)
        {
            try
            {
                DateTime dtEnd = tEnd.ToDateTime();
                for (DateTime dtTime = tStart.ToDateTime(); dtTime <= dtEnd; dtTime = dtTime.AddSeconds(1))
                {
                    if (IsStreamOpen(nMediaID) == false)
                    {
                        return;
                    }
                    TimeSpan tsTime = dtTime.TimeOfDay;
                    if (lstRange.Exists(x => x[0] <= tsTime && tsTime <= x[1]) == false)
                    {
                        continue;
                    }
                    // A recorder streams several frames in each second, each with that second's time.
                    for (int nFrame = 0; nFrame < 2; nFrame++)
                    {
                        VideoFrame pFrame = new VideoFrame();
                        pFrame.m_tRecTime = ToSystemTime(dtTime, pRecorder);
                        pFrame.m_pData = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture, "{0} {1:yyyy-MM-dd HH:mm:ss}", CamUuid, dtTime));
                        MediaObj pMedia = new MediaObj();
                        pMedia.m_Uuid = CamUuid;
                        pMedia.m_lstFrame.Add(pFrame);
                        pInput.OnMedia(pMedia);
                    }
                }

                if (IsStreamOpen(nMediaID))
                {
                    MediaFrame pClose = new MediaFrame();
                    pClose.nMediaType = MEDIA_TYPE.MEDIA_CLOSE;
                    pClose.m_tRecTime = tEnd;
                    MediaObj pMedia = new MediaObj();
                    pMedia.m_Uuid = CamUuid;
                    pMedia.m_lstFrame.Add(pClose);
                    pInput.OnMedia(pMedia);
                }
            }
            catch (Exception ex)
            {
                PrintError("media " + nMediaID + " stopped: " + ex);
            }
            finally
            {
                lock (m_dicStream)
                {
                    Thread thStream;
                    if (m_dicStream.TryGetValue(nMediaID, out thStream) && thStream == Thread.CurrentThread)
                    {
                        m_dicStream.Remove(nMediaID);
                    }
                }
            }
        }

        private RES_CODE DeviceConnect(RequestObj ReqObj)
        {
            SiteFile pSite = LoadSite();
            Guid RecorderUuid = ReqObj.m_lstData[0].Uuid;
            Recorder pRecorder = pSite == null ? null : pSite.m_lstRecorder.Find(x => x.Uuid == RecorderUuid);
            if (pRecorder == null)
            {
                return RES_CODE.FAIL;
            }
            ReqObj.m_lstData.Clear();
            ReqObj.m_lstData.Add(pRecorder);
            ReqObj.m_lstData.AddRange(pSite.m_lstCamera.FindAll(x => x.ParentUuid == RecorderUuid));
            return RES_CODE.SUCCESS;
        }

        private RES_CODE CopyFile(FileManageCtrl pFileCtrl)
        {
            if (!pFileCtrl.m_lstFile.Exists(x => x.m_nFileType == FILE_TYPE.SSL_CERT_FILE))
            {
                return RES_CODE.FAIL;
            }
            SiteFile pSite = LoadSite();
            string strDBPath = CommUtil.GetDBPath();
            if (pSite == null || pSite.m_strCertificateFile == "" || strDBPath == "")
            {
                return RES_CODE.FAIL;
            }
            string strSource = Path.Combine(pSite.m_strFolder, pSite.m_strCertificateFile);
            Directory.CreateDirectory(strDBPath);
            File.Copy(strSource, strDBPath + "\\SSMCert_sch.pfx", true);
            return RES_CODE.SUCCESS;
        }
    }
}
