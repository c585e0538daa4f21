/*
 * Builds an isolated test environment for the schedule backup service and drives it from xUnit
 * tests. The constructor fills an in-memory site file and SB config with one recorder, two
 * cameras, one daily schedule, three recordings and one NAS backup list, all under a fresh
 * temporary folder. Write saves both and points registry values at them, Start or StartWaiting
 * then runs the service and polls until its record controls reach an expected state, and private
 * service fields are read by reflection. Every registry change is undone and the folder deleted in
 * Dispose, so each test must dispose its site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using CommonLib;
using CommonLib.Channels;
using CommonLib.IManager;
using DllSystemMan;
using Microsoft.Win32;
using SBCommonLib;
using ScheduleBackupControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A site for one test in a temporary folder: the CMS site file, the SB config, the NAS share and the registry
    /// values pointing at them; and the running service with what the tests read of it.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        public const int PORT = 19100;
        public static readonly Guid RecorderUuid = new Guid("11111111-0000-0000-0000-0000000000aa");
        public static readonly Guid Camera1Uuid = new Guid("22222222-0000-0000-0000-0000000000aa");
        public static readonly Guid Camera2Uuid = new Guid("22222222-0000-0000-0000-0000000000bb");
        public static readonly Guid ScheduleUuid = new Guid("33333333-0000-0000-0000-0000000000aa");

        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) gives each site its own folder, so
        /// leftovers from one test never reach another.
        /// </summary>
        public readonly string m_strFolder = Path.Combine(Path.GetTempPath(), "sbtest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Yesterday's local date as yyyyMMdd; DateFolder and FileName use it to build the expected
        /// backup paths.
        /// </summary>
        public readonly string m_strYesterday = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
        public SiteFile m_Site = new SiteFile();
        public SaveInfo m_SaveInfo = new SaveInfo();
        public BackupControl m_Control;
        public List<string> m_lstLog = new List<string>();
        public Action<string> m_OnLog = null;
        /// <summary>
        /// Undo actions collected by SetRegistry and run in order by Dispose.
        /// </summary>
        private List<Action> m_lstRestore = new List<Action>();

        /// <summary>
        /// A recorder with two cameras; a daily schedule of 10:00-11:59:59; camera 1 recorded 09:58:00-10:01:59 (regular)
        /// and 10:30:00-10:31:59 (motion), camera 2 11:00:00-11:01:59 (regular); one NAS list taking regular recordings.
        /// </summary>
        public TestSite()
        {
            // Creating the nas subfolder also creates m_strFolder, which must exist before the
            // certificate is copied into it below.
            Directory.CreateDirectory(NasFolder);
            // Called with the same drive letter the backup list uses as its location.
            XTile.NasCtrlClass.DeleteNetUsetExecute("Z:");
            User pUser = new User();
            pUser.Uuid = Guid.NewGuid();
            pUser.m_strUserID = "admin";
            pUser.m_strPassword = "admin1234";
            m_Site.m_lstUser.Add(pUser);
            Recorder pRecorder = new Recorder();
            pRecorder.Uuid = RecorderUuid;
            pRecorder.Name = "Recorder1";
            pRecorder.PeerAddress = "localhost";
            pRecorder.PeerPort = 4520;
            pRecorder.NetInfo.m_strModelName = "XRN";
            m_Site.m_lstRecorder.Add(pRecorder);
            m_Site.m_lstCamera.Add(NewCamera(Camera1Uuid, "Cam1", "Entrance"));
            m_Site.m_lstCamera.Add(NewCamera(Camera2Uuid, "Cam2", "Lobby"));
            // The schedule covers 10:00:00-11:59:59, so the first recording (09:58:00-10:01:59)
            // only partly overlaps its start, while the other two lie inside it.
            m_Site.m_lstSchedule.Add(NewDailySchedule(ScheduleUuid, 10, 11));
            AddRecording(Camera1Uuid, "09:58:00", "10:01:59", RECORD_TYPE.REGULAR);
            AddRecording(Camera1Uuid, "10:30:00", "10:31:59", RECORD_TYPE.MOTION);
            AddRecording(Camera2Uuid, "11:00:00", "11:01:59", RECORD_TYPE.REGULAR);
            SiteNasShare pShare = new SiteNasShare();
            pShare.m_strPath = NasFolder;
            pShare.m_strID = "nasuser";
            pShare.m_strPassword = "naspass";
            m_Site.m_lstNasShare.Add(pShare);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample", "SSMCert.pfx"), Path.Combine(m_strFolder, "SSMCert.pfx"));
            m_Site.m_strCertificateFile = "SSMCert.pfx";

            m_SaveInfo.m_strUserID = "admin";
            m_SaveInfo.m_strPassword = "admin1234";
            m_SaveInfo.m_nRetryNumber = 2;
            m_SaveInfo.m_nAutoDeleteDuration = 30;
            SBBackupList pList = new SBBackupList();
            pList.m_nBackupListUID = 1;
            pList.m_strBackupListName = "List1";
            pList.m_strBackupLocation = "Z:\\";
            pList.m_strNasDriveIP = NasFolder;
            pList.m_strNasID = "nasuser";
            pList.m_strNasPW = "naspass";
            pList.m_bCont = true;
            pList.m_nFileBackupType = (int)RECORD_FILE_TYPE.SEC_FILE;
            pList.m_ScheduleUuid = ScheduleUuid;
            pList.m_lstCameraUuid.Add(Camera1Uuid);
            pList.m_lstCameraUuid.Add(Camera2Uuid);
            m_SaveInfo.m_lstBackupList.Add(pList);
        }

        /// <summary>
        /// Location of the NAS share and of the backup list's NAS drive; the tests look for
        /// backed-up files under it.
        /// </summary>
        public string NasFolder
        {
            get { return Path.Combine(m_strFolder, "nas"); }
        }

        /// <summary>
        /// The single backup list added by the constructor; throws if a test empties
        /// m_lstBackupList.
        /// </summary>
        public SBBackupList List
        {
            get { return m_SaveInfo.m_lstBackupList[0]; }
        }

        /// <summary>
        /// Example: on a run where yesterday was 20240101 this is
        /// &lt;folder&gt;\nas\List1\20240101, the list name being the one set in the constructor.
        /// </summary>
        public string DateFolder
        {
            get { return Path.Combine(NasFolder, "List1", m_strYesterday); }
        }

        /// <summary>
        /// Each camera's parent is the one recorder, so both cameras belong to it.
        /// </summary>
        public static Camera NewCamera(Guid Uuid, string strName, string strName2)
        {
            Camera pCamera = new Camera();
            pCamera.Uuid = Uuid;
            pCamera.Name = strName;
            pCamera.Name2 = strName2;
            pCamera.ParentUuid = RecorderUuid;
            return pCamera;
        }

        /// <summary>
        /// Builds seven DaySchedule entries with the same single time range; only the time of day
        /// matters, the date part is fixed. Example: (10, 11) gives 10:00:00-11:59:59 on every day.
        /// </summary>
        public static ScheduleInfo NewDailySchedule(Guid Uuid, int nFirstHour, int nLastHour)
        {
            ScheduleInfo pSchedule = new ScheduleInfo();
            pSchedule.Uuid = Uuid;
            pSchedule.Name = "Daily";
            pSchedule.m_nTimeCycle = ScheduleInfo.TIME_CYCLE.DAILY;
            for (int nDay = 0; nDay < 7; nDay++)
            {
                ScheduleTime pTime = new ScheduleTime();
                pTime.StartTime = new DateTime(2000, 1, 1, nFirstHour, 0, 0);
                pTime.EndTime = new DateTime(2000, 1, 1, nLastHour, 59, 59);
                pSchedule.m_lstSchedule.Add(new DaySchedule());
                // Indexing by nDay assumes the new ScheduleInfo's list starts empty, so entry nDay
                // is the one just added.
                pSchedule.m_lstSchedule[nDay].m_lstSchedule.Add(pTime);
            }
            return pSchedule;
        }

        /// <summary>
        /// Times are kept as the strings given, such as "09:58:00", and are only stored in the site
        /// file.
        /// </summary>
        public void AddRecording(Guid CameraUuid, string strStart, string strEnd, RECORD_TYPE nType)
        {
            SiteRecording pRecording = new SiteRecording();
            pRecording.m_CameraUuid = CameraUuid;
            pRecording.m_strStart = strStart;
            pRecording.m_strEnd = strEnd;
            pRecording.m_nRecType = nType;
            m_Site.m_lstRecording.Add(pRecording);
        }

        /// <summary>Sets a registry value under HKEY_CURRENT_USER\Software\SSM, to be put back when the site is disposed.</summary>
        public void SetRegistry(string strSection, string strName, object pValue)
        {
            using (RegistryKey pKey = Registry.CurrentUser.CreateSubKey("Software\\SSM\\" + strSection))
            {
                object pOld = pKey.GetValue(strName);
                // Inserted at the front so Dispose undoes changes in reverse order. Example:
                // setting Port to 1 and then 2 gives [restore 1, restore original], so the value
                // captured first, the real original, is written last and wins.
                m_lstRestore.Insert(0, () =>
                {
                    using (RegistryKey pRestoreKey = Registry.CurrentUser.CreateSubKey("Software\\SSM\\" + strSection))
                    {
                        if (pOld == null)
                        {
                            // A value absent before the test is removed again; the false argument
                            // keeps this from throwing if it is already gone.
                            pRestoreKey.DeleteValue(strName, false);
                        }
                        else
                        {
                            pRestoreKey.SetValue(strName, pOld);
                        }
                    }
                });
                pKey.SetValue(strName, pValue);
            }
        }

        /// <summary>Writes the site file and the SB config and points the registry at them.</summary>
        public void Write()
        {
            // The registry values must be in place before the service starts, since the service is
            // started after Write in Start and StartWaiting.
            SetRegistry("ScheduleBackup", "Path", m_strFolder);
            SetRegistry("ScheduleBackup", "Port", PORT);
            SetRegistry("COMMON", "Language", (int)LANGUAGE_TYPE.LANG_ENG);
            SetRegistry("COMMON", "DBPath", Path.Combine(m_strFolder, "DB"));
            SetRegistry("CMS", "SiteFile", Path.Combine(m_strFolder, "Site.xml"));
            SaveSite();
            XMLSchedule.SaveSBOption(m_SaveInfo);
        }

        /// <summary>Writes the site file; while the service runs, the CMS tells it what changed.</summary>
        public void SaveSite()
        {
            // Saving while the service runs is how tests change the site mid-test.
            m_Site.Save(Path.Combine(m_strFolder, "Site.xml"));
        }

        /// <summary>Writes the site, starts the service as the start does and waits for its record controls.</summary>
        public void Start(int nControls = 1)
        {
            Write();
            SystemControl.RegisterCallBack(Log);
            m_Control = new BackupControl();
            m_Control.StartService();
            // Done when there are exactly nControls controls and each has no schedule, has GoFlag
            // set, or has left the READY, GO and NONE states.
            WaitFor(() => Controls.Count == nControls && Controls.TrueForAll(x => x.TTUnit.GetScheduleInfo == null || x.GoFlag ||
                (x.TTUnit.m_nRecStatus != REC_STATUS.READY && x.TTUnit.m_nRecStatus != REC_STATUS.GO && x.TTUnit.m_nRecStatus != REC_STATUS.NONE)), "the record controls to start");
        }

        /// <summary>
        /// Registered as the SystemControl callback; every message is kept so tests can count them
        /// with CountLog.
        /// </summary>
        private void Log(string strMsg)
        {
            lock (m_lstLog)
            {
                m_lstLog.Add(strMsg);
            }
            // Copied to a local so that clearing m_OnLog between the null check and the call
            // cannot cause a null invocation.
            Action<string> OnLog = m_OnLog;
            if (OnLog != null)
            {
                OnLog(strMsg);
            }
        }

        public int CountLog(string strPart)
        {
            lock (m_lstLog)
            {
                // Counts messages containing strPart as a substring, read under the same lock Log
                // writes with.
                return m_lstLog.FindAll(x => x.Contains(strPart)).Count;
            }
        }

        /// <summary>
        /// Read by reflection on each access, so it reflects the service's current state; requires
        /// Start or StartWaiting to have set m_Control.
        /// </summary>
        public BackupControlCentre Centre
        {
            get { return Field<BackupControlCentre>(m_Control, "m_BackupCenter"); }
        }

        public List<RecordControl> Controls
        {
            // The live list held by the centre, not a copy made here, so counts change as the
            // service adds controls.
            get { return Field<List<RecordControl>>(Centre, "m_ListRecControl"); }
        }

        /// <summary>The input the backup manager gave the CMS: the way the CMS answers and sends events.</summary>
        public IManInput CmsInput
        {
            // Goes m_Control, then its centre, then its backup manager, so it works only after
            // m_Control is created.
            get { return Field<BaseMan>(Centre, "m_BackupManager").GetInput(MAN_TYPE.WINDOW_MAN); }
        }

        public static T Field<T>(object pObj, string strName)
        {
            // Looks up instance fields of the runtime type only; a wrong name makes GetField
            // return null and the call throw, and a wrong T throws InvalidCastException.
            return (T)pObj.GetType().GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(pObj);
        }

        public static void SetField(object pObj, string strName, object pValue)
        {
            pObj.GetType().GetField(strName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(pObj, pValue);
        }

        public static void WaitFor(Func<bool> fnDone, string strWhat, int nSeconds = 30)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(nSeconds);
            // The condition is checked before the deadline, so a condition met at the last poll
            // still passes; otherwise the assertion fails the test after nSeconds, polling every
            // 50 ms.
            while (fnDone() == false)
            {
                Assert.True(DateTime.Now < dtEnd, "timed out waiting for " + strWhat);
                Thread.Sleep(50);
            }
        }

        public string[] BackupFiles()
        {
            // Returns an empty array when no backup has created the date folder yet, so tests can
            // assert counts without a separate existence check.
            return Directory.Exists(DateFolder) ? Directory.GetFiles(DateFolder) : new string[0];
        }

        public string FileName(string strCamera, string strStart, string strEnd)
        {
            // "XRN" and "localhost" match the recorder's model name and peer address from the
            // constructor. Example: ("Cam1", "100000", "100159") gives
            // XRN_Cam1(localhost)_<yesterday>_100000_100159.sec in DateFolder.
            return Path.Combine(DateFolder, "XRN_" + strCamera + "(localhost)_" + m_strYesterday + "_" + strStart + "_" + strEnd + ".sec");
        }

        /// <summary>Sends the CMS a request through the backup manager's input, as another client would.</summary>
        public void CmsRequest(RequestObj ReqObj)
        {
            // The requestor is pushed before the request goes to the WINDOW_MAN input, so the
            // request arrives marked as coming from SCHEDULE_BACKUP_MAN.
            ReqObj.PushRequestor(MAN_TYPE.SCHEDULE_BACKUP_MAN);
            CmsInput.Request(ref ReqObj);
        }

        /// <summary>Has another client hold the recorder's search authority (or let it go).</summary>
        public void HoldSearchAuthority(bool bHold)
        {
            // GET takes the authority and RELEASE gives it back; the request is tied to the
            // schedule and names the recorder through the SearchAuthority's Uuid.
            RequestObj ReqObj = new RequestObj(REQ_TYPE.SEARCH_AUTH);
            ReqObj.m_nSubCommand = bHold ? SUB_REQ_TYPE.GET : SUB_REQ_TYPE.RELEASE;
            ReqObj.m_nNodeUuid = ScheduleUuid;
            ReqObj.m_lstData.Add(new CommonLib.Control.SearchAuthority());
            ReqObj.m_lstData[0].Uuid = RecorderUuid;
            CmsRequest(ReqObj);
        }

        /// <summary>Starts the service while another client holds the search authority: the controls run but wait.</summary>
        public void StartWaiting()
        {
            Write();
            SystemControl.RegisterCallBack(Log);
            m_Control = new BackupControl();
            // Needs m_Control to exist, since CmsInput reaches the manager through it, and runs
            // before StartService so the controls find the authority already taken.
            HoldSearchAuthority(true);
            m_Control.StartService();
            // Waits for exactly one control whose status shows the authority was refused.
            WaitFor(() => Controls.Count == 1 && Controls[0].TTUnit.m_nRecStatus == REC_STATUS.SEARCH_AUTH_FAIL, "the search authority to be refused");
        }

        public void Dispose()
        {
            if (m_Control != null)
            {
                m_Control.Release();
            }
            // SystemControl's callback and m_bIsViewCamName2 are static, so they are reset here to
            // keep them from reaching the next test.
            SystemControl.RegisterCallBack(null);
            SystemControl.m_bIsViewCamName2 = false;
            // Undoes registry changes only after the service is released.
            m_lstRestore.ForEach(x => x());
            try
            {
                // An IOException, such as a file still held open, is swallowed so cleanup failure
                // does not fail the test.
                Directory.Delete(m_strFolder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
