using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.Channels;
using SBCommonLib;

namespace ScheduleBackupControl
{
    /// <summary>What is kept of a camera of a backup list in System\ScheduleBackup_ProgressTTUnit.xml.</summary>
    public class SavedTTUnit
    {
        public uint m_nSBBackupListUID;
        public Guid m_CameraUuid;
        public REC_STATUS m_nRecStatus;
        public CameraProgressTimeTableUnit m_ProgressTimeTable;
    }

    /// <summary>
    /// Reads the SB config, logs in to the CMS, and builds from the CMS objects the camera units of the backup
    /// lists, one record control's worth (a recorder of a list) at a time.
    /// </summary>
    internal class DeviceListControl
    {
        private const int LOGIN_TIMEOUT = 30 * 1000;
        /// <summary>
        /// Static because every instance reads and writes the same progress file path.
        /// </summary>
        private static object m_objFileLock = new object();

        private BackupControlCentre.Dele_Request D_Request;
        private List<CameraTimeTableUnit> m_lstTTUnit = new List<CameraTimeTableUnit>();
        private Thread m_LoginThread = null;
        private ManualResetEvent m_evtLoginAnswer = new ManualResetEvent(false);

        public List<string> m_lstBackupLocation = new List<string>();
        public bool m_bTestWeeklyScheduleInfo = false;
        public bool m_bTestDailyScheduleInfo = false;

        public void RegisterCallBack(BackupControlCentre.Dele_Request D_Request)
        {
            this.D_Request = D_Request;
        }

        /// <summary>
        /// True once the SB config holds at least one backup list.
        /// </summary>
        public bool IsUsageTrue()
        {
            return XMLSchedule.GetSBOptionOnly().m_lstBackupList.Count > 0;
        }

        public void StartService()
        {
            SaveInfo pInfo = XMLSchedule.GetSBOptionOnly();
            // Res_GetObject later walks this list, so it must be set before the login that leads
            // to it.
            SBBackupListInfo.m_lstBackupList = pInfo.m_lstBackupList;
            m_lstBackupLocation.Clear();
            // Entries stay in the same order as the backup lists, one location per list.
            foreach (SBBackupList pList in pInfo.m_lstBackupList)
            {
                if (pList.m_strNasDriveIP == "")
                {
                    m_lstBackupLocation.Add(pList.m_strBackupLocation);
                }
                else
                {
                    // Drops the first three characters, the drive prefix: NAS "NAS01" and location
                    // "D:\Backup" give "NAS01\Backup". A location shorter than three characters
                    // throws here.
                    m_lstBackupLocation.Add(pList.m_strNasDriveIP + "\\" + pList.m_strBackupLocation.Substring(3));
                }
            }

            // Aborts any login still waiting, so only one login thread runs at a time.
            StopLoginThread();
            m_LoginThread = new Thread(LoginThreadProc);
            m_LoginThread.IsBackground = true;
            m_LoginThread.Start();
        }

        private void LoginThreadProc()
        {
            SaveInfo pInfo = XMLSchedule.GetSBOptionOnly();
            ScheduleBackupStatus.Instance.SetStatus(SCHEDULE_BACKUP_STATUS.USER_TRY_LOGIN);
            // Reset before the request goes out, so an answer to an earlier login cannot satisfy
            // this wait.
            m_evtLoginAnswer.Reset();

            RequestObj ReqObj = new RequestObj(REQ_TYPE.LOGIN);
            User pUser = new User();
            pUser.m_strUserID = pInfo.m_strUserID;
            pUser.m_strPassword = pInfo.m_strPassword;
            ReqObj.m_lstData.Add(pUser);
            D_Request(ReqObj);

            // Only Res_Login sets the event. If it doesn't within 30 s, the status becomes ERROR
            // with error code 0.
            if (m_evtLoginAnswer.WaitOne(LOGIN_TIMEOUT) == false)
            {
                ScheduleBackupStatus.Instance.SetSystemManagerErrorCode(0);
                ScheduleBackupStatus.Instance.SetStatus(SCHEDULE_BACKUP_STATUS.ERROR);
            }
        }

        public void StopLoginThread()
        {
            // Never aborts the calling thread itself. The join waits at most 1 s.
            if (m_LoginThread != null && m_LoginThread.IsAlive && m_LoginThread != Thread.CurrentThread)
            {
                m_LoginThread.Abort();
                m_LoginThread.Join(1000);
            }
            m_LoginThread = null;
        }

        public void Res_Login(RequestObj ResObj)
        {
            SystemControl.PrintDebug("CMS login " + ResObj.m_nResCode);
            if (ResObj.m_nResCode == RES_CODE.SUCCESS)
            {
                ScheduleBackupStatus.Instance.SetStatus(SCHEDULE_BACKUP_STATUS.USER_LOGIN_SUCCESS);
                // On success the CMS objects are requested, and their answer arrives in
                // Res_GetObject.
                D_Request(new RequestObj(REQ_TYPE.GET_OBJ));
            }
            else
            {
                ScheduleBackupStatus.Instance.SetSystemManagerErrorCode((int)ResObj.m_nResCode);
                ScheduleBackupStatus.Instance.SetStatus(SCHEDULE_BACKUP_STATUS.ERROR);
            }
            // Set on both outcomes, so the login thread never also reports a timeout after an
            // answer.
            m_evtLoginAnswer.Set();
        }

        public void Res_Logout(RequestObj ResObj)
        {
            ScheduleBackupStatus.Instance.SetStatus(SCHEDULE_BACKUP_STATUS.USER_LOGOUT);
        }

        /// <summary>
        /// Builds a unit for each camera of each backup list, with its saved progress or a fresh one, sends the
        /// units of one recorder in one list as one OPEN, then CONTROL_RECORD.
        /// </summary>
        public void Res_GetObject(RequestObj ResObj)
        {
            Dictionary<Guid, Recorder> dicRecorder = new Dictionary<Guid, Recorder>();
            Dictionary<Guid, Camera> dicCamera = new Dictionary<Guid, Camera>();
            List<ScheduleInfo> lstSchedule = new List<ScheduleInfo>();
            foreach (BaseObj pObj in ResObj.m_lstData)
            {
                if (pObj is Recorder)
                {
                    // A repeated Uuid keeps the last object received.
                    dicRecorder[pObj.Uuid] = (Recorder)pObj;
                }
                else if (pObj is Camera)
                {
                    dicCamera[pObj.Uuid] = (Camera)pObj;
                }
                else if (pObj is ScheduleInfo)
                {
                    lstSchedule.Add((ScheduleInfo)pObj);
                }
            }
            // Holiday schedules are set from the full schedule list before any unit is built.
            HolidayScheduleInfo.SetHolidayScheduleInfo(lstSchedule);
            List<SavedTTUnit> lstSaved = LoadCameraTimeTableUnit();

            // Readers locking the list between this clear and the rebuild see only part of the
            // units.
            lock (m_lstTTUnit)
            {
                m_lstTTUnit.Clear();
            }
            foreach (SBBackupList pList in SBBackupListInfo.m_lstBackupList)
            {
                ScheduleInfo pSchedule = GetScheduleInfo(pList, lstSchedule);
                List<RequestObj> lstOpen = new List<RequestObj>();
                foreach (Guid CameraUuid in pList.m_lstCameraUuid)
                {
                    Camera pCamera;
                    Recorder pRecorder;
                    // A camera absent from the CMS, or whose parent recorder is absent, is skipped
                    // without notice.
                    if (dicCamera.TryGetValue(CameraUuid, out pCamera) == false || dicRecorder.TryGetValue(pCamera.ParentUuid, out pRecorder) == false)
                    {
                        continue;
                    }

                    CameraTimeTableUnit TTUnit = new CameraTimeTableUnit();
                    TTUnit.m_Camera = pCamera;
                    TTUnit.m_nDeviceUID = pRecorder.Uuid;
                    TTUnit.m_strDeviceName = pRecorder.Name;
                    TTUnit.m_strDeviceAddress = pRecorder.PeerAddress;
                    TTUnit.m_strDevicePort = pRecorder.PeerPort.ToString();
                    TTUnit.m_nSBBackupListUID = pList.m_nBackupListUID;
                    TTUnit.GetScheduleInfo = pSchedule;
                    SystemControl.GetEventList(pList, TTUnit);

                    // Progress is matched by list UID and camera together, so one camera in two
                    // lists keeps separate progress.
                    SavedTTUnit pSaved = lstSaved.Find(x => x.m_nSBBackupListUID == pList.m_nBackupListUID && x.m_CameraUuid == CameraUuid);
                    if (pSaved != null)
                    {
                        TTUnit.m_ProgressTimeTable = pSaved.m_ProgressTimeTable;
                    }
                    else
                    {
                        TTUnit.m_ProgressTimeTable.InitProgress();
                    }

                    lock (m_lstTTUnit)
                    {
                        m_lstTTUnit.Add(TTUnit);
                    }
                    // lstOpen is per list, so a recorder in two lists gets one OPEN per list.
                    // m_lstData[0] is always a unit because each new OPEN gets one right away.
                    RequestObj pOpen = lstOpen.Find(x => ((CameraTimeTableUnit)x.m_lstData[0]).m_nDeviceUID == pRecorder.Uuid);
                    if (pOpen == null)
                    {
                        pOpen = new RequestObj(REQ_TYPE.OPEN);
                        lstOpen.Add(pOpen);
                    }
                    pOpen.m_lstData.Add(TTUnit);
                }

                foreach (RequestObj pOpen in lstOpen)
                {
                    D_Request(pOpen);
                }
            }
            // Sent once after all lists' OPENs, even when no unit was built.
            D_Request(new RequestObj(REQ_TYPE.CONTROL_RECORD));
        }

        private ScheduleInfo GetScheduleInfo(SBBackupList pList, List<ScheduleInfo> lstSchedule)
        {
            // Weekly wins when both test flags are set. Every day of the test schedule runs
            // 00:00:00 to 23:59:59.
            if (m_bTestWeeklyScheduleInfo || m_bTestDailyScheduleInfo)
            {
                ScheduleInfo pTest = new ScheduleInfo();
                pTest.Uuid = pList.m_ScheduleUuid;
                pTest.Name = "Test";
                pTest.m_nTimeCycle = m_bTestWeeklyScheduleInfo ? ScheduleInfo.TIME_CYCLE.WEEKLY : ScheduleInfo.TIME_CYCLE.DAILY;
                for (int nDay = 0; nDay < 7; nDay++)
                {
                    ScheduleTime pAllDay = new ScheduleTime();
                    pAllDay.StartTime = new DateTime(1, 1, 1, 0, 0, 0);
                    pAllDay.EndTime = new DateTime(1, 1, 1, 23, 59, 59);
                    pTest.m_lstSchedule.Add(new DaySchedule());
                    pTest.m_lstSchedule[nDay].m_lstSchedule.Add(pAllDay);
                }
                return pTest;
            }
            // Null when no schedule has the list's schedule Uuid.
            return lstSchedule.Find(x => x.Uuid == pList.m_ScheduleUuid);
        }

        public void StopService()
        {
            StopLoginThread();
            D_Request(new RequestObj(REQ_TYPE.LOGOUT));
        }

        public void ClearFlag()
        {
            StopLoginThread();
            lock (m_lstTTUnit)
            {
                m_lstTTUnit.Clear();
            }
        }

        public void Release()
        {
            StopLoginThread();
        }

        public bool IsContainAssignedDevice(EventObj EvtObj)
        {
            lock (m_lstTTUnit)
            {
                return m_lstTTUnit.Exists(x => x.m_Camera.Uuid == EvtObj.m_Uuid);
            }
        }

        /// <summary>
        /// Matches a camera or a recorder Uuid. lstRemovedUUID must not be null.
        /// </summary>
        public bool IsContainDeletedDevice(EventObj EvtObj, ref List<Guid> lstRemovedUUID)
        {
            lock (m_lstTTUnit)
            {
                if (m_lstTTUnit.Exists(x => x.m_Camera.Uuid == EvtObj.m_Uuid || x.m_nDeviceUID == EvtObj.m_Uuid) == false)
                {
                    return false;
                }
            }
            lstRemovedUUID.Add(EvtObj.m_Uuid);
            return true;
        }

        /// <summary>Drops the deleted recorders' and cameras' cameras from the backup lists and saves the SB config.</summary>
        public void DeleteDevice(List<Guid> lstRemovedUUID)
        {
            SaveInfo pInfo = XMLSchedule.GetSBOptionOnly();
            lock (m_lstTTUnit)
            {
                foreach (SBBackupList pList in pInfo.m_lstBackupList)
                {
                    // A camera goes when its own Uuid was removed, or when its unit's recorder was
                    // removed. Recorders are resolved only through built units.
                    pList.m_lstCameraUuid.RemoveAll(x => lstRemovedUUID.Contains(x) || m_lstTTUnit.Exists(y => y.m_Camera.Uuid == x && lstRemovedUUID.Contains(y.m_nDeviceUID)));
                }
            }
            XMLSchedule.SaveSBOption(pInfo);
        }

        private static string GetProgressFilePath()
        {
            string strPath = "";
            // Null when the registry value is missing. Then save and delete do nothing, and load
            // returns an empty list.
            if (CommUtil.GetRegValue("ScheduleBackup\\Path", ref strPath) == false)
            {
                return null;
            }
            return strPath + "\\System\\ScheduleBackup_ProgressTTUnit.xml";
        }

        public void SaveCameraTimeTableUnit()
        {
            string strFile = GetProgressFilePath();
            if (strFile == null)
            {
                return;
            }
            List<SavedTTUnit> lstSaved = new List<SavedTTUnit>();
            // A snapshot is taken under the list lock and written outside it, so the two locks are
            // never nested.
            lock (m_lstTTUnit)
            {
                foreach (CameraTimeTableUnit TTUnit in m_lstTTUnit)
                {
                    SavedTTUnit pSaved = new SavedTTUnit();
                    pSaved.m_nSBBackupListUID = TTUnit.m_nSBBackupListUID;
                    pSaved.m_CameraUuid = TTUnit.m_Camera.Uuid;
                    pSaved.m_nRecStatus = TTUnit.m_nRecStatus;
                    pSaved.m_ProgressTimeTable = TTUnit.m_ProgressTimeTable;
                    lstSaved.Add(pSaved);
                }
            }
            try
            {
                lock (m_objFileLock)
                {
                    // Creates the System folder if it is missing. StreamWriter then overwrites any
                    // earlier file.
                    Directory.CreateDirectory(strFile.Substring(0, strFile.LastIndexOf('\\')));
                    using (StreamWriter pWriter = new StreamWriter(strFile))
                    {
                        new XmlSerializer(typeof(List<SavedTTUnit>)).Serialize(pWriter, lstSaved);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                SystemControl.PrintDebug("SaveCameraTimeTableUnit " + ex.Message);
            }
        }

        /// <summary>
        /// A missing path, a missing file or unreadable XML all give an empty list, so every unit
        /// starts with fresh progress.
        /// </summary>
        private static List<SavedTTUnit> LoadCameraTimeTableUnit()
        {
            string strFile = GetProgressFilePath();
            try
            {
                lock (m_objFileLock)
                {
                    if (strFile != null && File.Exists(strFile))
                    {
                        using (StreamReader pReader = new StreamReader(strFile))
                        {
                            return (List<SavedTTUnit>)new XmlSerializer(typeof(List<SavedTTUnit>)).Deserialize(pReader);
                        }
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                SystemControl.PrintDebug("LoadCameraTimeTableUnit " + ex.Message);
            }
            return new List<SavedTTUnit>();
        }

        public void DeleteCameraTimeTableUnit()
        {
            string strFile = GetProgressFilePath();
            // Held so a delete cannot interleave with a save or load of the same file.
            lock (m_objFileLock)
            {
                if (strFile != null && File.Exists(strFile))
                {
                    File.Delete(strFile);
                }
            }
        }
    }
}
