/*
 * Runs the scheduled backup of one camera's recordings from a recorder into local or NAS files.
 * Req_DeviceConnect and Req_GetSearchAuth lead to Req_TimeLineInfo, and the search result handed
 * to StartSetQueue is integrated on a background thread and then returned to SetQueue. SetQueue
 * splits each scheduled hour into BackupUnits plus one MediaBackupUnit in the schedule queue,
 * handles the repeated and skipped DST hours, and builds per-second permission tables. StartBackup
 * opens a file and requests the next media range, and Recording filters frames against those
 * tables and writes them. BackupComplete then moves on to the next range, track or weekday, or
 * stops the service. The queue, the current units, the flags and the unit's status fields are
 * shared by these threads and by a 65-second watchdog timer.
 */
using CommonLib;
using CommonLib.Channels;
using CommonLib.Control;
using SBCommonLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using XTile;

namespace ScheduleBackupControl
{
	/// <summary>
	/// One instance serves one CameraTimeTableUnit. Its public methods are called from outside and
	/// from its own worker threads, and it reports progress mostly by writing status fields on that
	/// unit rather than by returning values.
	/// </summary>
	internal class RecordDeviceControl
	{
		/// <summary>
		/// Tells Recording and NASHDDRemoved which recovery is under way: ABNORMAL marks a stream
		/// that ran past its range, and NAS_RESTART marks a failed NAS write.
		/// </summary>
		public enum RESTART_CODE
		{
			NONE,
			ABNORMAL,
			NAS_RESTART
		}

		/// <summary>
		/// Watchdog that Recording restarts with 65000 ms on every call. If it fires, no media has
		/// arrived for that long, and the elapsed handler chooses between skipping the unit and
		/// stopping the service.
		/// </summary>
		private System.Timers.Timer m_MediaCheckTimer = null;

		/// <summary>
		/// Delegate to the owner. Request stamps the camera UUID before calling it, while the
		/// stop-service and success-time calls invoke it directly without that stamp.
		/// </summary>
		private BackupControlCentre.Dele_Request D_Request = null;

		private CameraTimeTableUnit TTUnit = null;

		/// <summary>
		/// Integrates timeline search results on its own thread and passes each result back to
		/// SetQueue, the callback given in the constructor.
		/// </summary>
		private IntegrateTimeLine m_IntegrateTimeLine = null;

		/// <summary>
		/// Holds the pending BackupUnits, the parallel MediaQueue of per-hour media ranges, the
		/// camera channels still awaited, and the per-second permission tables used by CutData and
		/// Recording.
		/// </summary>
		private ScheduleQueue m_schedulequeue = null;

		private IntegrateSystemTime m_Integrate = new IntegrateSystemTime();

		/// <summary>
		/// Count of media units pushed by SetQueue, minus those matched and taken by StartBackup.
		/// </summary>
		private int m_nTotalBackupUnits;

		/// <summary>
		/// Drive mapped by MadeNasDrive. A non-empty value means a mapping is held; StopBackup, or
		/// BackupComplete when it stops the service, disconnects it.
		/// </summary>
		public string m_strNasDrive = "";

		/// <summary>
		/// Unit whose frames are being written. Recording advances it through the queue, and
		/// BackupComplete writes its end time into the progress table.
		/// </summary>
		private BackupUnit m_CurrentBackupUnit = null;

		/// <summary>
		/// Media range requested from the recorder for the current unit; Recording computes the
		/// progress percentage from its start and end.
		/// </summary>
		private MediaBackupUnit m_CurrentMediaBackupUnit = null;

		private FileRecord m_FileRecord = null;

		/// <summary>
		/// Counts media closes that produced no file; at five, Recording stops retrying and
		/// completes the range.
		/// </summary>
		private int m_nBackupEndCount;

		/// <summary>
		/// Cancel signal for MadeNasDrive. StopBackup sets it true so that a running retry wait
		/// ends within about a second and returns false; MadeNasDrive clears it on the way out.
		/// </summary>
		private bool m_bFinishMadeNasDrive = false;

		/// <summary>
		/// Target folder for output files. CheckBackupLocation sets it and may redirect it to the
		/// NAS path built by GetIPHostPath.
		/// </summary>
		private string m_strBackupLocation = "";

		/// <summary>
		/// Last thread started for BackupComplete or ReqServiceStop after a failure; this class
		/// never joins or aborts it.
		/// </summary>
		private Thread m_thBackupComplete = null;

		/// <summary>
		/// Runs the timeline integration started by StartSetQueue; StopBackup aborts and joins it.
		/// </summary>
		private Thread m_thTimeline = null;

		/// <summary>
		/// Runs StartBackup; StopBackup aborts and joins it.
		/// </summary>
		private Thread m_th = null;

		/// <summary>
		/// Set when the first video frame at or after the current unit's start arrives. Frames are
		/// written only while this flag and flag_CanIRecord are both set, and it is cleared when a
		/// frame passes the unit's end.
		/// </summary>
		private bool flag_backup = false;

		/// <summary>
		/// Result of the permission-table check for the latest video frame; audio frames are kept
		/// only while it is true.
		/// </summary>
		private bool flag_CanIRecord = false;

		/// <summary>
		/// Once set to NAS_RESTART, Recording rejects every batch with -1 and NASHDDRemoved stops
		/// reacting. Nothing in this class sets it back to NONE.
		/// </summary>
		public RESTART_CODE m_nRestartCode;

		private CODEC_TYPE m_nAudioCodec;

		/// <summary>
		/// Copies the unit's event types into the timeline integrator and turns off the registry
		/// source, so that only these types filter the search. It also registers SetQueue as the
		/// integrator's callback and creates the watchdog without starting it; StartBackup starts
		/// it.
		/// </summary>
		public RecordDeviceControl(ref CameraTimeTableUnit TTUnit, BackupControlCentre.Dele_Request D_Request)
		{
			this.TTUnit = TTUnit;
			this.D_Request = D_Request;
			this.m_IntegrateTimeLine = new IntegrateTimeLine(new FunctionPointerlecData(this.SetQueue));
			this.m_IntegrateTimeLine.m_EventType.InitList();
			for (int i = 0; i < TTUnit.m_lstEvtType.Count; i++)
			{
				this.m_IntegrateTimeLine.m_EventType.SetEventType(TTUnit.m_lstEvtType[i]);
			}
			this.m_IntegrateTimeLine.m_EventType.UseEventTypeFromReg = false;
			this.m_schedulequeue = new ScheduleQueue();
			this.m_schedulequeue.m_nParentUID = TTUnit.m_nDeviceUID;
			this.m_FileRecord = new FileRecord();
			this.m_MediaCheckTimer = new System.Timers.Timer();
			this.m_MediaCheckTimer.Interval = 65000.0;
			this.m_MediaCheckTimer.Elapsed += new ElapsedEventHandler(this.m_MediaCheckTimer_Elapsed);
			this.m_bFinishMadeNasDrive = false;
		}

		private void m_MediaCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Stopping first prevents the timer, which auto-resets by default, from firing again
			// while this handler runs or skips ahead.
			this.m_MediaCheckTimer.Stop();
			SystemControl.PrintDebug("m_MediaCheckTimer 발생함.. 1.5분동안 뭔가 일을 안했음..!");
			string backupLocation = this.m_strBackupLocation;
			// Creating and removing a scratch folder tests whether the location can still be
			// written; if creation fails, the location counts as unwritable.
			string tempDirectory = backupLocation + "\\temp_SSM_ScheduleBackup";
			bool writable = true;
			try
			{
				Directory.CreateDirectory(tempDirectory);
				SystemControl.PrintDebug("DYDYDY    m_MediaCheckTimer_Elapsed       CreateDirectory" + tempDirectory);
			}
			catch
			{
				writable = false;
			}
			finally
			{
				if (writable)
				{
					Directory.Delete(tempDirectory);
				}
			}
			// If the location is present and writable, the recorder simply stopped sending, so the
			// current hour is skipped through GoNextBackup instead of ending the job.
			DirectoryInfo directoryInfo = new DirectoryInfo(backupLocation);
			if (directoryInfo.Exists)
			{
				if (writable)
				{
					SystemControl.PrintDebug("1분동안 미디어가 안왔습니다... No Media during 1 min");
					this.GoNextBackup();
					return;
				}
			}
			SystemControl.PrintDebug("HDD Removed " + backupLocation);
			// When a NAS is configured, this handler does nothing more; NAS loss is handled
			// through NASHDDRemoved when a write fails.
			if (SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasDriveIP != null && SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasDriveIP != "")
			{
				return;
			}
			// The local disk is gone: the unit is marked ERROR_NO_HDD, the media stream and file
			// are closed, queued work is dropped and the owner is asked to stop the service.
			this.TTUnit.m_nRecStatus = REC_STATUS.ERROR_NO_HDD;
			this.Req_MediaClose();
			this.StopFileRecord();
			this.m_schedulequeue.Init();
			this.D_Request(new CommonLib.RequestObj(REQ_TYPE.STOP_SERVICE));
		}

		/// <summary>
		/// Sends HANDLE_DONOT_RECORVE for this camera; NASHDDRemoved uses it when switching into a
		/// NAS restart.
		/// </summary>
		private void Req_HandleDonotReceive()
		{
			RequestObj req = new RequestObj(REQ_TYPE.HANDLE_DONOT_RECORVE);
			this.Request(req);
		}

		/// <summary>
		/// Returns true only when a write reported a non-NONE code, no NAS restart is under way and
		/// a NAS IP is configured; local-disk failures return false and are left to the watchdog.
		/// On true it stops the watchdog, sets NAS_RESTART, sends the do-not-receive request,
		/// closes the media stream on its own thread and waits 1.5 s before the caller returns -1.
		/// </summary>
		private bool NASHDDRemoved(RES_CODE resCode)
		{
			if (resCode == RES_CODE.NONE)
			{
				return false;
			}
			if (this.m_nRestartCode == RESTART_CODE.NAS_RESTART)
			{
				return false;
			}
			if (SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasDriveIP != null && SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasDriveIP != "")
			{
				this.m_MediaCheckTimer.Stop();
				this.m_nRestartCode = RESTART_CODE.NAS_RESTART;
				this.Req_HandleDonotReceive();
				Thread thread = new Thread(new ThreadStart(this.Req_MediaClose));
				thread.Start();
				Thread.Sleep(1500);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Puts the interrupted media range and backup unit back at the heads of their queues, so
		/// StartBackup reopens the same range from its start, then runs StartBackup on a new
		/// thread.
		/// </summary>
		public void NASRestart()
		{
			SystemControl.PrintDebug("NAS HDD Removed " + this.m_strBackupLocation);
			this.m_schedulequeue.m_MediaQueue.InsertFrontQueue(this.m_CurrentMediaBackupUnit);
			this.m_schedulequeue.InsertFrontQueue(this.m_CurrentBackupUnit);
			this.TTUnit.m_RecordingStatus.Init();
			this.m_th = new Thread(new ThreadStart(this.StartBackup));
			this.m_th.Start();
		}

		/// <summary>
		/// Rebinds this controller to another time table unit: stops the watchdog, resets the
		/// status and empties the queue. SetQueue later overwrites m_nParentUID with the device
		/// UID.
		/// </summary>
		public void ResetRecordDeviceControl(ref CameraTimeTableUnit TTUnit)
		{
			this.m_MediaCheckTimer.Stop();
			this.TTUnit = TTUnit;
			TTUnit.m_nRecStatus = REC_STATUS.NONE;
			this.m_schedulequeue.Init();
			this.m_schedulequeue.m_nParentUID = TTUnit.m_Camera.Uuid;
		}

		/// <summary>
		/// Every request sent this way carries the camera UUID as its node; the return value is
		/// whatever the owner's delegate returns.
		/// </summary>
		private int Request(RequestObj ReqObj)
		{
			ReqObj.m_nNodeUuid = this.TTUnit.m_Camera.Uuid;
			return this.D_Request.Invoke(ReqObj);
		}

		/// <summary>
		/// If DataCenter has no recorder channel, the service is stopped and no connection is
		/// attempted. Otherwise the channel is re-enabled and sent with CONNECT, and the unit is
		/// set to WAIT.
		/// </summary>
		public void Req_DeviceConnect()
		{
			SystemControl.PrintDebug("Step0. 연결 시도 " + this.TTUnit.m_strDeviceName);
			RequestObj requestObj = new RequestObj(REQ_TYPE.CONNECT);
			CommonLib.Channels.Recorder recorder = (CommonLib.Channels.Recorder)DataCenter.GetInstance().GetChannel(this.TTUnit.m_nDeviceUID);
			if (recorder == null)
			{
				this.D_Request.Invoke(new RequestObj(REQ_TYPE.STOP_SERVICE));
				return;
			}
			recorder.Disable = false;
			requestObj.m_lstData.Add(recorder);
			this.Request(requestObj);
			this.TTUnit.m_nRecStatus = REC_STATUS.WAIT;
		}

		/// <summary>
		/// Asks the owner to copy the certificate file and reads the result code back from the same
		/// request object after the call. StartBackup ignores this code and checks for the file on
		/// disk instead.
		/// </summary>
		private RES_CODE Req_DigitalSignature()
		{
			RequestObj requestObj = new RequestObj();
			CommonLib.Control.FileManageCtrl fileManageCtrl = new CommonLib.Control.FileManageCtrl();
			CommonLib.Control.FileManageCtrl.FileItem fileItem = new CommonLib.Control.FileManageCtrl.FileItem();
			fileItem.m_nFileType = FILE_TYPE.SSL_CERT_FILE;
			fileManageCtrl.m_lstFile.Add(fileItem);
			requestObj.m_nCommand = REQ_TYPE.COPY_FILE;
			requestObj.m_lstData.Add(fileManageCtrl);
			this.Request(requestObj);
			return requestObj.m_nResCode;
		}

		/// <summary>
		/// Sends DISCONNECT with the recorder channel looked up again from DataCenter.
		/// </summary>
		public void Req_DeviceDisconnect()
		{
			RequestObj requestObj = new RequestObj(REQ_TYPE.DISCONNECT);
			CommonLib.Channels.Recorder recorder = (CommonLib.Channels.Recorder)DataCenter.GetInstance().GetChannel(this.TTUnit.m_nDeviceUID);
			requestObj.m_lstData.Add(recorder);
			this.Request(requestObj);
		}

		/// <summary>
		/// Requests search authority for the recorder. Only a return of 1 continues to
		/// Req_TimeLineInfo, so any other result ends the chain here. BackupComplete reuses this
		/// method to start the next track or weekday.
		/// </summary>
		public void Req_GetSearchAuth()
		{
			RequestObj requestObj = new RequestObj(REQ_TYPE.SET);
			requestObj.m_nSubCommand = SUB_REQ_TYPE.SET_SEARCH_AUTHORITY;
			SearchAuthority searchAuthority = new SearchAuthority();
			searchAuthority.Uuid = this.TTUnit.m_nDeviceUID;
			requestObj.m_lstData.Add(searchAuthority);
			int result = this.Request(requestObj);
			if (result == 1)
			{
				this.Req_TimeLineInfo();
			}
		}

		/// <summary>
		/// Counterpart of Req_GetSearchAuth; StopBackup calls it and swallows any exception.
		/// </summary>
		public void Req_ReleaseSearchAuth()
		{
			RequestObj requestObj = new RequestObj(REQ_TYPE.SET);
			requestObj.m_nSubCommand = SUB_REQ_TYPE.RELEASE_SEARCH_AUTHORITY;
			SearchAuthority searchAuthority = new SearchAuthority();
			searchAuthority.Uuid = this.TTUnit.m_nDeviceUID;
			requestObj.m_lstData.Add(searchAuthority);
			this.Request(requestObj);
		}

		/// <summary>
		/// Chooses the day to search and asks for that whole day's recordings of this camera. It
		/// also arms m_ListCameraCH so that SetQueue knows when all results are in.
		/// </summary>
		public void Req_TimeLineInfo()
		{
			System.Guid nDeviceUID = this.TTUnit.m_nDeviceUID;
			DateTime now = System.DateTime.Now;
			// ONE_DAY and SPORTS search the day before m_ExpectMinDt, ONE_WEEK asks SystemControl
			// for the weekday being processed, and any other cycle searches today.
			if (this.TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ONE_DAY || this.TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.SPORTS)
			{
				now = this.TTUnit.m_ProgressTimeTable.m_ExpectMinDt.AddDays(-1.0);
			}
			else if (this.TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ONE_WEEK)
			{
				now = SystemControl.CalculateSelectedDay_WeeklySchedule((int)this.TTUnit.m_CurrentDateOfweek, this.TTUnit.m_ProgressTimeTable.m_ExpectMinDt);
			}
			// The search covers 00:00:00 to 23:59:59 of that day.
			SYSTEM_TIME startTime = new SYSTEM_TIME(now.Year, now.Month, now.Day, 0, 0, 0, 0);
			SYSTEM_TIME endTime = new SYSTEM_TIME(now.Year, now.Month, now.Day, 23, 59, 59, 0);
			if (((long)this.TTUnit.m_Camera.Capability & 1L) == 1L)
			{
				this.TTUnit.m_nRecStatus = REC_STATUS.INIT_EXT_VIDEO;
			}
			// The camera is the only entry. SetQueue removes it when the camera's result arrives,
			// and an empty list is what lets the backup start.
			this.m_schedulequeue.m_ListCameraCH.Clear();
			this.m_schedulequeue.m_ListCameraCH.Add(this.TTUnit.m_Camera.Uuid, "true");
			CommonLib.Channels.Recorder recorder = (CommonLib.Channels.Recorder)DataCenter.GetInstance().GetChannel(this.TTUnit.m_nDeviceUID);
			if (recorder == null)
			{
				this.D_Request.Invoke(new RequestObj(REQ_TYPE.STOP_SERVICE));
				return;
			}
			// When this capability bit is set and no track IDs are known yet, an overlap-track
			// query is sent instead and the method returns without searching. The time search runs
			// only on a call made once track IDs exist.
			if (((long)recorder.Capability & 4096L) == 4096L && !this.TTUnit.m_nCtrlTrackID.HasTrackID())
			{
				SearchOverlapTrack searchOverlapTrack = new SearchOverlapTrack();
				searchOverlapTrack.Uuid = recorder.Uuid;
				searchOverlapTrack.m_tStart = startTime;
				searchOverlapTrack.m_tEnd = endTime;
				RequestObj requestObj = new RequestObj(REQ_TYPE.GET_OVERLAP_TRACK);
				requestObj.m_lstData.Add(searchOverlapTrack);
				this.Request(requestObj);
				return;
			}
			// With the bit set and track IDs already known, -1 is recorded as the track for this
			// weekday before the search.
			if (((long)recorder.Capability & 4096L) == 4096L)
			{
				this.TTUnit.m_ProgressTimeTable.SetTrackID(-1, (int)this.TTUnit.m_CurrentDateOfweek);
			}
			RequestObj requestObj2 = null;
			SearchTime searchTime = new SearchTime();
			// When the recorder has a time zone, it sets the DST flags on both ends; otherwise the
			// flags stay as constructed.
			if (recorder.m_TimeZone != null)
			{
				startTime.bDST = ((!recorder.m_TimeZone.IsDaylightSavingTime(startTime.ToDateTime())) ? (byte)0 : (byte)1);
				endTime.bDST = ((!recorder.m_TimeZone.IsDaylightSavingTime(endTime.ToDateTime())) ? (byte)0 : (byte)1);
			}
			searchTime.m_tStart = startTime;
			searchTime.m_tEnd = endTime;
			searchTime.Uuid = recorder.Uuid;
			searchTime.m_nStreamType = STREAM_TYPE.REC;
			// The search is narrowed to the current track ID and to the REC stream of this one
			// camera.
			searchTime.m_nTrackID = this.TTUnit.m_nCtrlTrackID.GetCurrentTrackID();
			searchTime.m_nRecType = (RECORD_TYPE)65535;
			searchTime.m_nIVEvtType = (IV_EVENT_TYPE)65535;
			Guid uuid = this.TTUnit.m_Camera.Uuid;
			searchTime.m_lstCamUuid.Add(uuid);
			requestObj2 = new RequestObj();
			requestObj2.m_lstData.Add(searchTime);
			requestObj2.m_nCommand = REQ_TYPE.GET_SEARCH_RESULT;
			this.Request(requestObj2);
		}

		/// <summary>
		/// Rebuilds the track lists from an overlap-track reply. A reply with exactly one track is
		/// stored as -1 in both lists and in the time table. With more tracks, every ID is stored.
		/// An empty reply leaves the lists empty.
		/// </summary>
		public void SaveTrackID(SearchOverlapTrack track)
		{
			Guid uuid = track.Uuid;
			this.TTUnit.m_nCtrlTrackID.ClearTrackList();
			if (track.m_lstTrackID.Count == 1)
			{
				this.TTUnit.m_nCtrlTrackID.AddTrackList(-1);
				this.TTUnit.m_nCtrlTrackID.AddTotalTrackList(-1);
				this.TTUnit.m_ProgressTimeTable.SetTrackID(-1, (int)this.TTUnit.m_CurrentDateOfweek);
				return;
			}
			for (int i = 0; i < track.m_lstTrackID.Count; i++)
			{
				this.TTUnit.m_nCtrlTrackID.AddTrackList(track.m_lstTrackID[i]);
				this.TTUnit.m_nCtrlTrackID.AddTotalTrackList(track.m_lstTrackID[i]);
				this.TTUnit.m_ProgressTimeTable.SetTrackID(track.m_lstTrackID[i], (int)this.TTUnit.m_CurrentDateOfweek);
			}
		}

		/// <summary>
		/// Takes the first returned item as the SearchTime and runs timeline integration on
		/// m_thTimeline. An empty list returns quietly, and a first item of another type throws on
		/// the cast.
		/// </summary>
		public void StartSetQueue(ref RequestObj ResObj)
		{
			System.Collections.Generic.IList<BaseObj> lstData = ResObj.m_lstData;
			if (lstData.Count == 0)
			{
				return;
			}
			SearchTime searchTime = (SearchTime)lstData[0];
			if (searchTime == null)
			{
				return;
			}
			this.m_IntegrateTimeLine.SetSearchTime(searchTime);
			SystemControl.PrintDebug("recordDeviceControl__StartSetQueue()      search.m_tStart: " + searchTime.m_tStart.ToString() + "    search.m_tEnd: " + searchTime.m_tEnd.ToString());
			this.m_thTimeline = new Thread(new ThreadStart(this.m_IntegrateTimeLine.StartIntegrateTimeline));
			this.m_thTimeline.Start();
		}

		/// <summary>
		/// Callback from the timeline integrator. It turns one camera's search result into queued
		/// BackupUnits and MediaBackupUnits for every hour that the time table assigns to this
		/// device. It then checks the backup location and assigns file paths, and once every
		/// awaited camera has reported it starts StartBackup on m_th.
		/// </summary>
		private void SetQueue(SearchTime search)
		{
			if (this.m_schedulequeue.m_ListCameraCH.Contains(search.m_lstCamUuid[0]))
			{
				this.m_schedulequeue.m_ListCameraCH.Remove(search.m_lstCamUuid[0]);
			}
			this.m_schedulequeue.m_nParentUID = this.TTUnit.m_nDeviceUID;
			int startHour = -1;
			int endHour = -1;
			bool isDuplicateHour = false;
			bool isDstEndDay = false;
			int nStartHour = 0;
			int nEndHour = 0;
			CommonLib.Channels.Recorder recorder = (CommonLib.Channels.Recorder)DataCenter.GetInstance().GetChannel(this.TTUnit.m_nDeviceUID);
			if (recorder == null)
			{
				this.m_schedulequeue.Init();
				this.D_Request.Invoke(new RequestObj(REQ_TYPE.STOP_SERVICE));
				return;
			}
			// Each matching hour is handled alone: startHour and endHour are set in the same pass
			// and reset at the bottom. If hours 3 and 4 match, the ranges are 3-4 and 4-5, each
			// with its own media unit.
			for (int i = 0; i < 24; i++)
			{
				if (startHour == -1 && this.TTUnit.m_arrayDeviceTimeTable[i, 0] == this.m_schedulequeue.m_nParentUID)
				{
					startHour = i;
				}
				if (startHour != -1 && this.TTUnit.m_arrayDeviceTimeTable[i, 0] == this.m_schedulequeue.m_nParentUID)
				{
					endHour = i + 1;
					MediaBackupUnit mediaBackupUnit = null;
					MediaBackupUnit mediaBackupUnit2 = null;
					int startDst = 0;
					int endDst = 0;
					// The DST transitions are computed for the current calendar year. Without time
					// zone rules both come back as a 1987 date that no search day matches, so
					// every DST branch below is skipped.
					SYSTEM_TIME daylightSavingStartTime = this.GetDaylightSavingStartTime(recorder, search.Uuid, DateTime.Now.Year);
					SYSTEM_TIME daylightSavingEndTime = this.GetDaylightSavingEndTime(recorder, search.Uuid, DateTime.Now.Year);
					// One hour before the fall-back end is the start of the hour that occurs
					// twice.
					SYSTEM_TIME repeatStartTime = daylightSavingEndTime.AddSeconds(-3600.0);
					DateTime now = System.DateTime.Now;
					// The reference day is yesterday, except for ONE_WEEK, which uses the weekday
					// being processed.
					if (this.TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ONE_DAY)
					{
						now = System.DateTime.Now.AddDays(-1.0);
					}
					else if (this.TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ONE_WEEK)
					{
						now = SystemControl.CalculateSelectedDay_WeeklySchedule((int)this.TTUnit.m_CurrentDateOfweek, this.TTUnit.m_ProgressTimeTable.m_ExpectMinDt);
					}
					else
					{
						now = System.DateTime.Now.AddDays(-1.0);
					}
					// isDstEndDay marks that the repeated hour lies on this day; nStartHour and
					// nEndHour keep its bounds for choosing the flags below and for
					// TokenizingRecData.
					if (repeatStartTime.wYear == now.Year && daylightSavingEndTime.wYear == now.Year && repeatStartTime.wMonth == now.Month && daylightSavingEndTime.wMonth == now.Month && repeatStartTime.wDay == now.Day && daylightSavingEndTime.wDay == now.Day)
					{
						isDstEndDay = true;
						nStartHour = repeatStartTime.wHour;
						nEndHour = daylightSavingEndTime.wHour;
					}
					// The hour skipped at the spring-forward start is dropped entirely, and the
					// loop moves on.
					if (daylightSavingStartTime.wHour == startHour && daylightSavingStartTime.wYear == now.Year && daylightSavingStartTime.wMonth == now.Month && daylightSavingStartTime.wDay == now.Day)
					{
						startHour = -1;
						endHour = -1;
						isDstEndDay = false;
						isDuplicateHour = false;
						continue;
					}
					// The repeated hour itself gets two media units, one flagged DST (1,1) and one
					// standard (0,0), and is marked in the progress table.
					if (repeatStartTime.wYear == now.Year && daylightSavingEndTime.wYear == now.Year && repeatStartTime.wMonth == now.Month && daylightSavingEndTime.wMonth == now.Month && repeatStartTime.wDay == now.Day && daylightSavingEndTime.wDay == now.Day && repeatStartTime.wHour == startHour && daylightSavingEndTime.wHour == endHour)
					{
						this.TTUnit.m_ProgressTimeTable.AddDSTZeroOneDayItem((int)this.TTUnit.m_CurrentDateOfweek, this.TTUnit.m_nCtrlTrackID.GetCurrentTrackID(), startHour);
						mediaBackupUnit = this.m_schedulequeue.m_MediaQueue.SetMediaOpenTime(now, startHour, endHour, 1, 1, search.Uuid, search.m_lstCamUuid[0]);
						mediaBackupUnit2 = this.m_schedulequeue.m_MediaQueue.SetMediaOpenTime(now, startHour, endHour, 0, 0, search.Uuid, search.m_lstCamUuid[0]);
						isDuplicateHour = true;
					}
					else
					{
						DateTime rangeStart = new DateTime(now.Year, now.Month, now.Day, startHour, 0, 0);
						// An end hour of 24 is stored as 23:59:59 of the same day.
						DateTime rangeEnd = (endHour != 24) ? new DateTime(now.Year, now.Month, now.Day, endHour, 0, 0) : new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);
						// On the fall-back day, hours starting at or after the transition end are
						// standard (0), and hours ending at or before the repeat start are DST
						// (1). On other days the recorder time zone decides the flag for each end.
						if (isDstEndDay)
						{
							if (nEndHour <= startHour)
							{
								startDst = 0;
								endDst = 0;
							}
							else if (nStartHour >= endHour)
							{
								startDst = 1;
								endDst = 1;
							}
						}
						else
						{
							startDst = ((!recorder.m_TimeZone.IsDaylightSavingTime(rangeStart)) ? 0 : 1);
							endDst = ((!recorder.m_TimeZone.IsDaylightSavingTime(rangeEnd)) ? 0 : 1);
						}
						// When spring-forward falls at the next hour, the media range is opened
						// with startHour as both its start and end hour; otherwise it runs from
						// startHour to endHour.
						mediaBackupUnit = (daylightSavingStartTime.wHour != startHour + 1 || daylightSavingStartTime.wYear != now.Year || daylightSavingStartTime.wMonth != now.Month || daylightSavingStartTime.wDay != now.Day) ? this.m_schedulequeue.m_MediaQueue.SetMediaOpenTime(now, startHour, endHour, startDst, endDst, search.Uuid, search.m_lstCamUuid[0]) : this.m_schedulequeue.m_MediaQueue.SetMediaOpenTime(now, startHour, startHour, startDst, endDst, search.Uuid, search.m_lstCamUuid[0]);
					}
					// Queue size before tokenizing. A media unit is pushed only if this hour added
					// backup units, so empty hours leave no media request.
					int queueCount = this.m_schedulequeue.GetQueueCount();
					int currentTrackID = this.TTUnit.m_nCtrlTrackID.GetCurrentTrackID();
					if (isDuplicateHour)
					{
						// GetDST decides which copies of the repeated hour are queued. With 1, the
						// DST copy is queued before the standard copy; with any other value, only
						// the standard copy is queued.
						int dstValue = SystemControl.GetDST((int)this.TTUnit.m_CurrentDateOfweek, ref this.TTUnit, this.TTUnit.m_nCtrlTrackID.GetCurrentTrackID(), startHour);
						this.TTUnit.m_DSTInfo.m_bIsTodayDST = true;
						this.TTUnit.m_DSTInfo.m_nDSTHour = startHour;
						this.TTUnit.m_DSTInfo.m_nDST = dstValue;
						if (dstValue == 1)
						{
							List<BackupUnit> lstBackupUnit = this.TokenizingRecData(startHour, endHour, search, isDuplicateHour, isDstEndDay, nStartHour, nEndHour, ref mediaBackupUnit, 1);
							List<ManagedScheduleInfo> lstNullInfo = SystemControl.GetNullTimelineInfo(search, startHour, 1, true);
							SystemControl.SetNullData(this.TTUnit.m_ProgressTimeTable, lstNullInfo, startHour, currentTrackID, (int)this.TTUnit.m_CurrentDateOfweek, 1, true);
							this.CutData(ref mediaBackupUnit, lstBackupUnit, this.TTUnit, startHour, currentTrackID, 1, true);
							for (int j = 0; j < lstBackupUnit.Count; j++)
							{
								this.m_schedulequeue.PushBackupUnit(lstBackupUnit[j]);
							}
							// The DST copy ends at mm:59:59 of its start hour, whatever CutData
							// chose.
							mediaBackupUnit.MediaEndTime.wHour = mediaBackupUnit.MediaStartTime.wHour;
							mediaBackupUnit.MediaEndTime.wMinute = 59;
							mediaBackupUnit.MediaEndTime.wSecond = 59;
							mediaBackupUnit.FlagDuplicateRange = true;
							if (this.m_schedulequeue.GetQueueCount() > queueCount)
							{
								this.m_nTotalBackupUnits++;
								this.m_schedulequeue.m_MediaQueue.Push(mediaBackupUnit);
							}
						}
						queueCount = this.m_schedulequeue.GetQueueCount();
						// The standard copy is cut against slot 24 of the permission tables,
						// because CutData maps the DST 0 pass of a repeated hour there.
						List<BackupUnit> lstBackupUnit2 = this.TokenizingRecData(startHour, endHour, search, isDuplicateHour, isDstEndDay, nStartHour, nEndHour, ref mediaBackupUnit2, 0);
						List<ManagedScheduleInfo> lstNullInfo2 = SystemControl.GetNullTimelineInfo(search, startHour, 0, true);
						SystemControl.SetNullData(this.TTUnit.m_ProgressTimeTable, lstNullInfo2, startHour, currentTrackID, (int)this.TTUnit.m_CurrentDateOfweek, 0, true);
						this.CutData(ref mediaBackupUnit2, lstBackupUnit2, this.TTUnit, startHour, currentTrackID, 0, true);
						for (int k = 0; k < lstBackupUnit2.Count; k++)
						{
							this.m_schedulequeue.PushBackupUnit(lstBackupUnit2[k]);
						}
						mediaBackupUnit2.FlagDuplicateRange = true;
						if (this.m_schedulequeue.GetQueueCount() > queueCount)
						{
							this.m_nTotalBackupUnits++;
							this.m_schedulequeue.m_MediaQueue.Push(mediaBackupUnit2);
						}
					}
					else
					{
						// Ordinary hours use the single DST flag computed for the range start.
						List<BackupUnit> lstBackupUnit3 = this.TokenizingRecData(startHour, endHour, search, isDuplicateHour, isDstEndDay, nStartHour, nEndHour, ref mediaBackupUnit, startDst);
						List<ManagedScheduleInfo> lstNullInfo3 = SystemControl.GetNullTimelineInfo(search, startHour, startDst, false);
						SystemControl.SetNullData(this.TTUnit.m_ProgressTimeTable, lstNullInfo3, startHour, currentTrackID, (int)this.TTUnit.m_CurrentDateOfweek, startDst, false);
						this.CutData(ref mediaBackupUnit, lstBackupUnit3, this.TTUnit, startHour, currentTrackID, startDst, false);
						for (int l = 0; l < lstBackupUnit3.Count; l++)
						{
							this.m_schedulequeue.PushBackupUnit(lstBackupUnit3[l]);
						}
						if (this.m_schedulequeue.GetQueueCount() > queueCount)
						{
							this.m_nTotalBackupUnits++;
							this.m_schedulequeue.m_MediaQueue.Push(mediaBackupUnit);
						}
					}
					isDstEndDay = false;
					isDuplicateHour = false;
					startHour = -1;
					endHour = -1;
				}
			}
			SystemControl.PrintDebug("SetQueue /*Backup Location 확인하자 */ " + this.TTUnit.m_strDeviceName);
			// Only ERROR_NO_HDD stops here. A full disk is left to StartBackup, which can free
			// space when overwrite is enabled.
			REC_STATUS status = this.CheckBackupLocation();
			if (status == REC_STATUS.ERROR_NO_HDD)
			{
				this.NoHDD(REC_STATUS.ERROR_NO_HDD);
				return;
			}
			// Gives every queued unit a file path and drops zero-length units.
			status = this.ProcessingBackupUnit(recorder, this.m_schedulequeue.m_nParentUID);
			SystemControl.PrintDebug("SetQueue " + status.ToString());
			if (status == REC_STATUS.ERROR_NO_HDD)
			{
				this.NoHDD(REC_STATUS.ERROR_NO_HDD);
				return;
			}
			// Backup starts only when every awaited camera channel has reported; Req_TimeLineInfo
			// arms a single camera, so its result is enough.
			if (this.m_schedulequeue.m_ListCameraCH.Count == 0)
			{
				this.TTUnit.m_RecordingStatus.Init();
				SystemControl.PrintDebug("Camera CH 모두 다 받았다!!!!!!!!!!!!!!!! " + this.TTUnit.m_strDeviceName);
				this.m_th = new Thread(new ThreadStart(this.StartBackup));
				this.m_th.Start();
			}
		}

		/// <summary>
		/// Records the failure status, drops queued work and stops the service on a separate
		/// thread.
		/// </summary>
		private void NoHDD(REC_STATUS status)
		{
			this.TTUnit.m_nRecStatus = status;
			this.m_schedulequeue.Init();
			this.m_thBackupComplete = new Thread(new ThreadStart(this.ReqServiceStop));
			this.m_thBackupComplete.Start();
		}

		/// <summary>
		/// Cuts one hour's recording segments into BackupUnits covering [st_hour, et_hour). A
		/// segment whose start is one second after the previous segment's end is merged into the
		/// same unit. A gap, a disallowed event type, or a segment ending at or past et_hour closes
		/// a unit, and the last unit is clipped to et_hour:00:00. For hour 10, the segments
		/// 10:05:00-10:10:00, 10:10:01-10:20:00 and 10:30:00-10:40:00 give 10:05:00-10:20:00 and
		/// 10:30:00-10:40:00. Every start and end takes bDST as its flag.
		/// </summary>
		private List<BackupUnit> TokenizingRecData(int st_hour, int et_hour, SearchTime Search, bool FlagDST, bool IsTodayDST, int StartDSTH, int EndDSTH, ref MediaBackupUnit mediabackupunit, int bDST)
		{
			List<BackupUnit> result = new List<BackupUnit>();
			if (Search.m_lstRecData.Count == 0)
			{
				return new List<BackupUnit>();
			}
			bool found = false;
			BackupUnit backupUnit = null;
			int i = 0;
			SYSTEM_TIME baseTime = SYSTEM_TIME.Now;
			this.TTUnit.m_nCtrlTrackID.GetCurrentTrackID();
			// An unset DST value of -1 is treated as 1.
			int nDST = this.TTUnit.m_DSTInfo.m_nDST;
			if (nDST == -1)
			{
				nDST = 1;
			}
			// Segments are compared against st_hour:00:00 by time of day only; the date part of
			// baseTime plays no role.
			baseTime = new SYSTEM_TIME(1987, 1, 1, st_hour, 0, 0, 0);
			if (nDST == 1 && bDST == 0 && FlagDST)
			{
				baseTime = new SYSTEM_TIME(1987, 1, 1, st_hour, 0, 0, 0);
			}
			if (baseTime.wHour > st_hour)
			{
				return new List<BackupUnit>();
			}
			for (i = 0; i < Search.m_lstRecData.Count; i++)
			{
				// First case: a segment starting inside the hour with an allowed event type opens
				// the first unit unchanged, and the media start moves to it.
				if (Search.m_lstRecData[i].m_tStart.TimeOfDay >= baseTime.TimeOfDay && !found && Search.m_lstRecData[i].m_tStart.wHour < et_hour)
				{
					if (!this.m_schedulequeue.IsAbleEventCondition(Search.m_lstRecData[i].m_nRecType))
					{
						continue;
					}
					backupUnit = new BackupUnit();
					backupUnit.startRecTime = Search.m_lstRecData[i].m_tStart;
					backupUnit.startRecTime.bDST = (byte)bDST;
					backupUnit.nUID = Search.m_lstRecData[i].m_CamUuid;
					backupUnit.m_strCameraCHName = this.TTUnit.m_Camera.Name;
					mediabackupunit.MediaStartTime = backupUnit.startRecTime;
					// m_nTotalBackupUnitTime is the media end minus this start, both as
					// time-of-day values.
					mediabackupunit.m_nTotalBackupUnitTime = Convert.ToUInt32(mediabackupunit.MediaEndTime.TimeOfDay - backupUnit.startRecTime.TimeOfDay);
					if (FlagDST)
					{
						// A segment reaching et_hour or later is cut at et_hour:00:00, and found
						// is set so the search ends.
						if (Search.m_lstRecData[i].m_tEnd.wHour >= et_hour)
						{
							backupUnit.endRecTime = new SYSTEM_TIME(Search.m_lstRecData[i].m_tEnd.wYear, Search.m_lstRecData[i].m_tEnd.wMonth, Search.m_lstRecData[i].m_tEnd.wDay, et_hour, 0, 0, bDST);
							found = true;
						}
						else
						{
							backupUnit.endRecTime = Search.m_lstRecData[i].m_tEnd;
							backupUnit.endRecTime.bDST = (byte)bDST;
						}
					}
					else if (Search.m_lstRecData[i].m_tEnd.wHour >= et_hour)
					{
						backupUnit.endRecTime = new SYSTEM_TIME(Search.m_lstRecData[i].m_tEnd.wYear, Search.m_lstRecData[i].m_tEnd.wMonth, Search.m_lstRecData[i].m_tEnd.wDay, et_hour, 0, 0, bDST);
						found = true;
					}
					else
					{
						backupUnit.endRecTime = Search.m_lstRecData[i].m_tEnd;
						backupUnit.endRecTime.bDST = (byte)bDST;
					}
					break;
				}
				// Second case: a segment that starts before the hour and ends after its start is
				// opened at st_hour:00:00 on the segment's end date.
				if (Search.m_lstRecData[i].m_tStart.TimeOfDay >= baseTime.TimeOfDay || Search.m_lstRecData[i].m_tEnd.TimeOfDay <= baseTime.TimeOfDay || found || !this.m_schedulequeue.IsAbleEventCondition(Search.m_lstRecData[i].m_nRecType))
				{
					continue;
				}
				backupUnit = new BackupUnit();
				backupUnit.startRecTime = new SYSTEM_TIME(Search.m_lstRecData[i].m_tEnd.wYear, Search.m_lstRecData[i].m_tEnd.wMonth, Search.m_lstRecData[i].m_tEnd.wDay, baseTime.wHour, baseTime.wMinute, baseTime.wSecond, bDST);
				backupUnit.nUID = Search.m_lstRecData[i].m_CamUuid;
				backupUnit.m_strCameraCHName = this.TTUnit.m_Camera.Name;
				mediabackupunit.MediaStartTime = backupUnit.startRecTime;
				mediabackupunit.MediaStartTime.bDST = (byte)bDST;
				mediabackupunit.m_nTotalBackupUnitTime = Convert.ToUInt32(mediabackupunit.MediaEndTime.TimeOfDay - backupUnit.startRecTime.TimeOfDay);
				if (FlagDST)
				{
					if (Search.m_lstRecData[i].m_tEnd.wHour >= et_hour)
					{
						backupUnit.startRecTime.bDST = (byte)bDST;
						backupUnit.endRecTime = new SYSTEM_TIME(Search.m_lstRecData[i].m_tEnd.wYear, Search.m_lstRecData[i].m_tEnd.wMonth, Search.m_lstRecData[i].m_tEnd.wDay, et_hour, 0, 0, bDST);
						found = true;
					}
					else
					{
						backupUnit.endRecTime = Search.m_lstRecData[i].m_tEnd;
						backupUnit.endRecTime.bDST = (byte)bDST;
					}
				}
				else if (IsTodayDST)
				{
					if (EndDSTH <= st_hour)
					{
						backupUnit.startRecTime.bDST = (byte)bDST;
						if (Search.m_lstRecData[i].m_tEnd.wHour >= et_hour)
						{
							backupUnit.endRecTime = new SYSTEM_TIME(Search.m_lstRecData[i].m_tEnd.wYear, Search.m_lstRecData[i].m_tEnd.wMonth, Search.m_lstRecData[i].m_tEnd.wDay, et_hour, 0, 0, bDST);
							found = true;
						}
						else
						{
							backupUnit.endRecTime = Search.m_lstRecData[i].m_tEnd;
							backupUnit.endRecTime.bDST = (byte)bDST;
						}
					}
					else
					{
						if (StartDSTH < et_hour)
						{
							break;
						}
						if (Search.m_lstRecData[i].m_tEnd.wHour >= et_hour)
						{
							backupUnit.endRecTime = new SYSTEM_TIME(Search.m_lstRecData[i].m_tEnd.wYear, Search.m_lstRecData[i].m_tEnd.wMonth, Search.m_lstRecData[i].m_tEnd.wDay, et_hour, 0, 0, bDST);
							found = true;
						}
						else
						{
							backupUnit.endRecTime = Search.m_lstRecData[i].m_tEnd;
							backupUnit.endRecTime.bDST = (byte)bDST;
						}
					}
				}
				else if (Search.m_lstRecData[i].m_tEnd.wHour >= et_hour)
				{
					backupUnit.endRecTime = new SYSTEM_TIME(Search.m_lstRecData[i].m_tEnd.wYear, Search.m_lstRecData[i].m_tEnd.wMonth, Search.m_lstRecData[i].m_tEnd.wDay, et_hour, 0, 0, bDST);
					found = true;
				}
				else
				{
					backupUnit.endRecTime = Search.m_lstRecData[i].m_tEnd;
					backupUnit.endRecTime.bDST = (byte)bDST;
				}
				break;
			}
			// If the opening unit already reaches et_hour, it is the whole result.
			if (found)
			{
				SystemControl.PrintDebug("<!-- Set Queue Finished: Find == TRUE -->");
				if (backupUnit != null)
				{
					result.Add(backupUnit);
				}
				return result;
			}
			// The first scan ran off the end without opening a unit, so the result is empty.
			if (i == Search.m_lstRecData.Count && !found)
			{
				SystemControl.PrintDebug("<!-- Set Queue Finished: cnt == Search.m_lstRecData.Count && Find == false -->");
				if (backupUnit != null)
				{
					result.Add(backupUnit);
				}
				return result;
			}
			i++;
			// Merge pass over the segments that follow the opening one.
			for (int j = i; j < Search.m_lstRecData.Count; j++)
			{
				// A disallowed event type closes the open unit, and the next allowed segment
				// starts a new one.
				if (!this.m_schedulequeue.IsAbleEventCondition(Search.m_lstRecData[j].m_nRecType))
				{
					if (backupUnit != null)
					{
						result.Add(backupUnit);
						backupUnit = null;
					}
					continue;
				}
				if (Search.m_lstRecData[j].m_tStart.wHour >= et_hour)
				{
					break;
				}
				if (backupUnit == null)
				{
					backupUnit = new BackupUnit();
					backupUnit.startRecTime = Search.m_lstRecData[j].m_tStart;
					backupUnit.startRecTime.bDST = (byte)bDST;
					backupUnit.nUID = Search.m_lstRecData[j].m_CamUuid;
					backupUnit.m_strCameraCHName = this.TTUnit.m_Camera.Name;
					backupUnit.endRecTime = Search.m_lstRecData[j].m_tEnd;
					backupUnit.endRecTime.bDST = (byte)bDST;
				}
				// Inside the hour, a segment contiguous with the previous one extends the unit;
				// otherwise the unit is closed and a new one starts from this segment.
				if (Search.m_lstRecData[j].m_tEnd.wHour < et_hour)
				{
					if (Search.m_lstRecData[j - 1] != null && Search.m_lstRecData[j - 1].m_tEnd.AddSeconds(1.0) == Search.m_lstRecData[j].m_tStart)
					{
						backupUnit.endRecTime = Search.m_lstRecData[j].m_tEnd;
						backupUnit.endRecTime.bDST = (byte)bDST;
					}
					else
					{
						result.Add(backupUnit);
						backupUnit = new BackupUnit();
						backupUnit.startRecTime = Search.m_lstRecData[j].m_tStart;
						backupUnit.startRecTime.bDST = (byte)bDST;
						backupUnit.nUID = Search.m_lstRecData[j].m_CamUuid;
						backupUnit.m_strCameraCHName = this.TTUnit.m_Camera.Name;
						backupUnit.endRecTime = Search.m_lstRecData[j].m_tEnd;
						backupUnit.endRecTime.bDST = (byte)bDST;
					}
				}
				else if (Search.m_lstRecData[j].m_tEnd.wHour >= et_hour)
				{
					if (backupUnit.startRecTime == Search.m_lstRecData[j].m_tStart || backupUnit.endRecTime.AddSeconds(1.0) == Search.m_lstRecData[j].m_tStart)
					{
						backupUnit.endRecTime = new SYSTEM_TIME(Search.m_lstRecData[j].m_tEnd.wYear, Search.m_lstRecData[j].m_tEnd.wMonth, Search.m_lstRecData[j].m_tEnd.wDay, et_hour, 0, 0, bDST);
						break;
					}
					result.Add(backupUnit);
					backupUnit = new BackupUnit();
					backupUnit.startRecTime = Search.m_lstRecData[j].m_tStart;
					backupUnit.startRecTime.bDST = (byte)bDST;
					backupUnit.nUID = Search.m_lstRecData[j].m_CamUuid;
					backupUnit.m_strCameraCHName = this.TTUnit.m_Camera.Name;
					backupUnit.endRecTime.bDST = (byte)bDST;
					backupUnit.endRecTime = new SYSTEM_TIME(Search.m_lstRecData[j].m_tEnd.wYear, Search.m_lstRecData[j].m_tEnd.wMonth, Search.m_lstRecData[j].m_tEnd.wDay, et_hour, 0, 0, bDST);
					break;
				}
				// For a range that ends at midnight, the last segment keeps its real end instead
				// of a clipped one.
				if (j + 1 == Search.m_lstRecData.Count && et_hour == 24)
				{
					backupUnit.endRecTime = Search.m_lstRecData[j].m_tEnd;
					backupUnit.endRecTime.bDST = (byte)bDST;
					break;
				}
			}
			if (backupUnit != null)
			{
				result.Add(backupUnit);
			}
			SystemControl.PrintDebug("<!-- Set Queue Finished: Normal Status-->");
			return result;
		}

		/// <summary>
		/// Builds the per-second permission table for this hour from the schedule. It then narrows
		/// the media range to the first and last permitted seconds. When almost nothing remains it
		/// empties lstBackupUnit, which stops SetQueue from pushing the media unit.
		/// </summary>
		private void CutData(ref MediaBackupUnit MediaBackupUnit, List<BackupUnit> lstBackupUnit, CameraTimeTableUnit TTUnit, int nhour, int nTrackID, int dst, bool IsTodayDST)
		{
			List<ManagedScheduleInfo> scheduleInfos = new List<ManagedScheduleInfo>();
			int startDateOfWeek = (int)SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_nStartDateOfWeek;
			// With holiday scheduling on, the holiday schedule replaces the normal one when
			// SystemControl reports the target day as a holiday. ONE_WEEK passes the day
			// difference between the processed weekday and now, and other cycles pass -1.
			if (TTUnit.GetScheduleInfo.m_bUseHolidaySchedule)
			{
				double nIntervalDay = -1.0;
				if (TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ONE_WEEK)
				{
					DateTime dt = SystemControl.CalculateSomeDateTime_WeeklySchedule((int)TTUnit.m_CurrentDateOfweek, startDateOfWeek);
					DateTime now = System.DateTime.Now;
					TimeSpan timeSpan = dt - now;
					nIntervalDay = timeSpan.Days;
				}
				else
				{
					nIntervalDay = -1.0;
				}
				DateTime dateTime;
				if (SystemControl.IsHolidaySomeDay(nIntervalDay, out dateTime))
				{
					scheduleInfos = SystemControl.GetManagedScheduleInfo(HolidayScheduleInfo.GetHolidayScheduleInfo, (int)TTUnit.m_CurrentDateOfweek, startDateOfWeek, nhour, TTUnit.m_ProgressTimeTable.m_ExpectMinDt);
				}
				else
				{
					scheduleInfos = SystemControl.GetManagedScheduleInfo(TTUnit.GetScheduleInfo, (int)TTUnit.m_CurrentDateOfweek, startDateOfWeek, nhour, TTUnit.m_ProgressTimeTable.m_ExpectMinDt);
				}
			}
			else
			{
				scheduleInfos = SystemControl.GetManagedScheduleInfo(TTUnit.GetScheduleInfo, (int)TTUnit.m_CurrentDateOfweek, startDateOfWeek, nhour, TTUnit.m_ProgressTimeTable.m_ExpectMinDt);
			}
			int nHour = 0;
			bool isTodayDST = false;
			// The standard copy of a repeated hour uses the extra slot 24, so it does not
			// overwrite the DST copy's table for the same hour; Recording reads slot 24 for those
			// frames.
			if (IsTodayDST && dst == 0)
			{
				nHour = 24;
				isTodayDST = true;
			}
			else
			{
				nHour = nhour;
				isTodayDST = false;
			}
			this.m_schedulequeue.m_CanIRecord[nHour].SetData(scheduleInfos, TTUnit.m_ProgressTimeTable, nHour, (int)TTUnit.m_CurrentDateOfweek, nTrackID, dst, isTodayDST, lstBackupUnit);
			// The table is filled even when there is nothing to cut.
			if (lstBackupUnit.Count == 0)
			{
				return;
			}
			bool found = false;
			// Scans forward for the first permitted second. The media start moves there only if
			// that second is at or after the current start, so the start can move later but never
			// earlier. If seconds 10:15:00-10:44:59 are permitted and the media start is 10:05:00,
			// the start becomes 10:15:00.
			for (int minute = 0; minute < 60; minute++)
			{
				for (int second = 0; second < 60; second++)
				{
					if (this.m_schedulequeue.m_CanIRecord[nHour].m_bTable[minute][second])
					{
						int tableSeconds = minute * 60 + second;
						int mediaSeconds = MediaBackupUnit.MediaStartTime.wMinute * 60 + MediaBackupUnit.MediaStartTime.wSecond;
						if (mediaSeconds <= tableSeconds)
						{
							MediaBackupUnit.MediaStartTime.wMinute = (byte)minute;
							MediaBackupUnit.MediaStartTime.wSecond = (byte)second;
						}
						found = true;
						break;
					}
				}
				if (found)
				{
					break;
				}
			}
			found = false;
			// Scans backward for the last permitted second, which becomes the media end in the
			// start's hour; in the example above that is 10:44:59. If no second is permitted,
			// neither end changes.
			for (int minute = 59; minute >= 0; minute--)
			{
				for (int second = 59; second >= 0; second--)
				{
					if (this.m_schedulequeue.m_CanIRecord[nHour].m_bTable[minute][second])
					{
						MediaBackupUnit.MediaEndTime.wHour = MediaBackupUnit.MediaStartTime.wHour;
						MediaBackupUnit.MediaEndTime.wMinute = (byte)minute;
						MediaBackupUnit.MediaEndTime.wSecond = (byte)second;
						found = true;
						break;
					}
				}
				if (found)
				{
					break;
				}
			}
			// A range of zero or one second is treated as nothing to back up.
			if (MediaBackupUnit.MediaStartTime.TimeOfDay == MediaBackupUnit.MediaEndTime.TimeOfDay)
			{
				lstBackupUnit.Clear();
			}
			if (MediaBackupUnit.MediaStartTime.AddSeconds(1.0) == MediaBackupUnit.MediaEndTime)
			{
				lstBackupUnit.Clear();
			}
		}

		/// <summary>
		/// Drains the queue and gives each unit a path and status through SetBackupUnit. Units
		/// whose end equals their start are dropped, and the rest go back in order. An IOException
		/// is reported as ERROR_NO_HDD and any other exception as ERROR_CAN_NOT_START_RECORD.
		/// </summary>
		private REC_STATUS ProcessingBackupUnit(CommonLib.Channels.Recorder device, Guid ParentUID)
		{
			try
			{
				Queue<BackupUnit> queue = new Queue<BackupUnit>();
				while (this.m_schedulequeue.HasItems())
				{
					BackupUnit backupUnit = this.m_schedulequeue.PopBackupUnit();
					this.SetBackupUnit(device, ref backupUnit, ParentUID);
					if (backupUnit.endRecTime != backupUnit.startRecTime)
					{
						queue.Enqueue(backupUnit);
					}
					else
					{
						backupUnit = null;
					}
				}
				this.m_schedulequeue.SetQueue(queue);
				return REC_STATUS.NONE;
			}
			catch (IOException ex)
			{
				SystemControl.PrintDebug("ProcessingBackupUnuit " + ex.Message);
				return REC_STATUS.ERROR_NO_HDD;
			}
			catch (Exception)
			{
				return REC_STATUS.ERROR_CAN_NOT_START_RECORD;
			}
		}

		/// <summary>
		/// Sets the parent, the backup type from the backup list, and the path with .avi or .sec by
		/// type; any other type keeps the bare name. With no backup location, the unit is left
		/// untouched.
		/// </summary>
		private void SetBackupUnit(CommonLib.Channels.Recorder Device, ref BackupUnit _BackupUnit, Guid ParentUID)
		{
			string path = this.MakeRecFileName(Device, ParentUID, ref _BackupUnit);
			if (path == null)
			{
				return;
			}
			_BackupUnit.m_ParentUID = ParentUID;
			_BackupUnit.nBackupType = (RECORD_FILE_TYPE)SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_nFileBackupType;
			if (_BackupUnit.nBackupType == RECORD_FILE_TYPE.AVI_FILE)
			{
				path += ".avi";
			}
			else if (_BackupUnit.nBackupType == RECORD_FILE_TYPE.SEC_FILE)
			{
				path += ".sec";
			}
			_BackupUnit.strPath = path;
			_BackupUnit.CurrentRequest = REC_STATUS.WAIT;
		}

		/// <summary>
		/// Returns null when no backup location is set. Otherwise it creates the folder if it is
		/// missing, logging any failure and carrying on. It returns model_camera(address) with no
		/// extension, which is the same for every unit of this camera on this recorder.
		/// </summary>
		private string MakeRecFileName(CommonLib.Channels.Recorder _Deviceunit, Guid ParentUID, ref BackupUnit _backup)
		{
			string fileName = null;
			string backupLocation = this.m_strBackupLocation;
			if (backupLocation == "")
			{
				return null;
			}
			try
			{
				if (!Directory.Exists(backupLocation))
				{
					Directory.CreateDirectory(backupLocation);
					SystemControl.PrintDebug("DYDYDY    MakeRecFileName       CreateDirectory");
				}
			}
			catch (Exception ex)
			{
				SystemControl.PrintDebug("MakeRecFileName Exception  FilePath: " + backupLocation);
				SystemControl.PrintDebug("MakeRecFileName Exception" + ex.Message);
			}
			BaseUnit camera = this.TTUnit.m_Camera;
			fileName = _Deviceunit.NetInfo.m_strModelName + "_" + camera.Name + "(" + _Deviceunit.PeerAddress + ")";
			return fileName;
		}

		/// <summary>
		/// Builds the fall-back time in nYear from the first adjustment rule of the recorder's time
		/// zone. With no device, no time zone or no rules, it returns 1987-01-01 00:00 with the DST
		/// flag 1.
		/// </summary>
		private SYSTEM_TIME GetDaylightSavingEndTime(CommonLib.Channels.Recorder device, Guid DeviceUID, int nYear)
		{
			TimeZoneInfo2 timeZoneInfo = null;
			SYSTEM_TIME result = new SYSTEM_TIME(1987, 1, 1, 0, 0, 0, 1);
			if (device == null)
			{
				return result;
			}
			timeZoneInfo = device.m_TimeZone;
			if (timeZoneInfo != null)
			{
				TimeZoneInfo timeZoneInfo2 = timeZoneInfo.GetTimeZoneInfo();
				TimeZoneInfo.AdjustmentRule[] adjustmentRules = timeZoneInfo2.GetAdjustmentRules();
				if (adjustmentRules.Length > 0)
				{
					TimeZoneInfo.TransitionTime daylightTransitionEnd = adjustmentRules[0].DaylightTransitionEnd;
					result = SystemControl.convert_time_dayofweek(nYear, daylightTransitionEnd.Month, daylightTransitionEnd.Week, Convert.ToInt32(daylightTransitionEnd.DayOfWeek), daylightTransitionEnd.TimeOfDay.Hour, daylightTransitionEnd.TimeOfDay.Minute);
				}
			}
			return result;
		}

		/// <summary>
		/// Same as GetDaylightSavingEndTime, but for the spring-forward transition.
		/// </summary>
		private SYSTEM_TIME GetDaylightSavingStartTime(CommonLib.Channels.Recorder device, Guid DeviceUID, int nYear)
		{
			TimeZoneInfo2 timeZoneInfo = null;
			SYSTEM_TIME result = new SYSTEM_TIME(1987, 1, 1, 0, 0, 0, 1);
			if (device == null)
			{
				return result;
			}
			timeZoneInfo = device.m_TimeZone;
			if (timeZoneInfo != null)
			{
				TimeZoneInfo timeZoneInfo2 = timeZoneInfo.GetTimeZoneInfo();
				TimeZoneInfo.AdjustmentRule[] adjustmentRules = timeZoneInfo2.GetAdjustmentRules();
				if (adjustmentRules.Length > 0)
				{
					TimeZoneInfo.TransitionTime daylightTransitionStart = adjustmentRules[0].DaylightTransitionStart;
					result = SystemControl.convert_time_dayofweek(nYear, daylightTransitionStart.Month, daylightTransitionStart.Week, Convert.ToInt32(daylightTransitionStart.DayOfWeek), daylightTransitionStart.TimeOfDay.Hour, daylightTransitionStart.TimeOfDay.Minute);
				}
			}
			return result;
		}

		/// <summary>
		/// Maps the configured NAS share, retrying up to the configured number of times (at least
		/// once) with a wait of retryPeriod minutes after each failed try. Each try updates display
		/// fields on the unit, and each failed try sets a reason in m_nRecStatus2. On success it
		/// returns true and keeps the mapped drive in m_strNasDrive. If m_bFinishMadeNasDrive is
		/// set, it returns false at once.
		/// </summary>
		private bool MadeNasDrive()
		{
			SystemControl.PrintDebug("[MadeNasDrive] MadeNasDrive 만들기 시작 ");
			string mappedDrive = "";
			string nasIp = SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasDriveIP;
			string nasID = SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasID;
			string nasPW = SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasPW;
			string backupPath = SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strBackupLocation;
			// Drops the last character of the configured location, such as a trailing separator.
			backupPath = backupPath.Substring(0, backupPath.Length - 1);
			int retryNumber = XMLSchedule.GetSBOptionOnly().m_nRetryNumber;
			int retryPeriod = XMLSchedule.GetSBOptionOnly().m_nRetryPeriod;
			bool result = false;
			SystemControl.PrintDebug("m_bFinishMadeNasDrive = " + this.m_bFinishMadeNasDrive + "  nRetryNum =" + retryNumber);
			if (this.m_bFinishMadeNasDrive)
			{
				SystemControl.PrintDebug(" m_bFinishMadeNasDrive == true ????????????????????????????????");
				this.m_bFinishMadeNasDrive = false;
				return false;
			}
			this.m_bFinishMadeNasDrive = false;
			int waitedSeconds = 0;
			int tryCount = retryNumber;
			if (tryCount == 0)
			{
				tryCount = 1;
			}
			for (int i = 0; i < tryCount; i++)
			{
				SystemControl.PrintDebug(" i " + i + " nRetryNum " + retryNumber);
				this.TTUnit.m_nRecStatus = REC_STATUS.NO_HDD_2;
				this.TTUnit.m_strNASIP = nasIp;
				this.TTUnit.m_strDoNum = i.ToString();
				this.TTUnit.m_strTryNum = retryNumber.ToString();
				this.TTUnit.m_strTryPeriod = retryPeriod.ToString();
				SystemControl.PrintDebug("[MadeNasDrive] Nas 만들기 시도  = (" + nasIp + " && " + nasID + "  && " + backupPath + ")");
				int errorCode = NasCtrlClass.CreateNasDrive(nasIp, nasID, nasPW, ref mappedDrive, backupPath, true);
				if (errorCode == NasCtrlClass.NO_ERROR)
				{
					SystemControl.PrintDebug("[MadeNasDrive] Nas 만들기 성공 = (" + nasIp + " && " + nasID + "  && " + mappedDrive + ")");
					result = true;
					break;
				}
				// On a credential conflict, the existing connection for the path is removed and a
				// direct connection is tried; if that succeeds, the share counts as mapped.
				if (errorCode == NasCtrlClass.ERROR_SESSION_CREDENTIAL_CONFLICT)
				{
					string errorForNumber = NasCtrlClass.getErrorForNumber(errorCode);
					SystemControl.PrintDebug("[MadeNasDrive] 동일한 사용자가 둘 이상의 사용자 계정을 통해 동일 공유 폴더에 접근하려고 할 때 발생하는 오류입니다(" + errorCode + ") (" + errorForNumber + ") " + this.TTUnit.m_strDeviceName + " " + retryPeriod + " " + nasIp);
					NasCtrlClass.DeleteNetUsetExecute(backupPath);
					string output = "";
					errorCode = NasCtrlClass.AddConnection2(nasIp, backupPath, nasID, nasPW, ref output);
					if (errorCode == 0)
					{
						errorForNumber = NasCtrlClass.getErrorForNumber(errorCode);
						SystemControl.PrintDebug("[MadeNasDrive] 다시 연결 OK 입니다. (" + nasIp + ") (" + backupPath + ") " + this.TTUnit.m_strDeviceName + " " + retryPeriod + " " + nasIp);
						result = true;
						break;
					}
					NasCtrlClass.DeleteNetUsetExecute(nasIp);
					string errorForNumber2 = NasCtrlClass.getErrorForNumber(errorCode);
					SystemControl.PrintDebug("[MadeNasDrive] 다시 연결 실패 입니다. (" + errorCode + ") (" + errorForNumber2 + ") " + this.TTUnit.m_strDeviceName + " " + retryPeriod + " " + nasIp);
					// Password errors are reported as PASSWORD_ERROR; every other failure is
					// reported as NO_HDD_3.
					if (errorCode == NasCtrlClass.ERROR_INVALID_PASSWORD || errorCode == NasCtrlClass.ERROR_INVALID_PASSWORDNAME)
					{
						this.TTUnit.m_nRecStatus2 = REC_STATUS.PASSWORD_ERROR;
					}
					else
					{
						this.TTUnit.m_nRecStatus2 = REC_STATUS.NO_HDD_3;
					}
				}
				else
				{
					string errorForNumber3 = NasCtrlClass.getErrorForNumber(errorCode);
					SystemControl.PrintDebug("[MadeNasDrive] Can't Make NAS Drive (" + errorCode + ") (" + errorForNumber3 + ") " + this.TTUnit.m_strDeviceName + " " + retryPeriod + " " + nasIp);
					if (errorCode == NasCtrlClass.ERROR_INVALID_PASSWORD || errorCode == NasCtrlClass.ERROR_INVALID_PASSWORDNAME)
					{
						this.TTUnit.m_nRecStatus2 = REC_STATUS.PASSWORD_ERROR;
					}
					else
					{
						this.TTUnit.m_nRecStatus2 = REC_STATUS.NO_HDD_3;
					}
				}
				// Waits in one-second sleeps while retryPeriod*60 >= waited, so a period of 2
				// waits about 121 s and a period of 0 waits 1 s. StopBackup cuts the wait short
				// through m_bFinishMadeNasDrive. The wait also follows the last failed try.
				waitedSeconds = 0;
				do
				{
					if (this.m_bFinishMadeNasDrive)
					{
						break;
					}
					Thread.Sleep(1000);
					waitedSeconds++;
				}
				while (retryPeriod * 60 >= waitedSeconds);
				if (this.m_bFinishMadeNasDrive)
				{
					this.m_bFinishMadeNasDrive = false;
					return false;
				}
			}
			if (result)
			{
				this.m_strNasDrive = mappedDrive;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Replaces the first three characters, a drive root such as D:\, with strIPPath:
		/// D:\Backup\Cam with P gives P\Backup\Cam.
		/// </summary>
		private string GetIPHostPath(string strPath, string strIPPath)
		{
			strPath = strPath.Substring(3);
			strIPPath = strIPPath + "\\" + strPath;
			return strIPPath;
		}

		/// <summary>
		/// True when the path exists as a directory; any exception counts as not connected.
		/// </summary>
		private bool IsConnectedNAS(string strIP)
		{
			try
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(strIP);
				if (!directoryInfo.Exists)
				{
					return false;
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Sets NO_HDD_9 while checking. If the first two characters of the location are not a
		/// current SCSI drive, it needs a NAS IP and a successful MadeNasDrive, after which files
		/// go to the IP path. A mapped network drive also switches to the IP path. A configured NAS
		/// that cannot be reached is mapped again. Finally, free space on the original location
		/// decides between NONE and ERROR_FULL_HDD.
		/// </summary>
		private REC_STATUS CheckBackupLocation()
		{
			this.TTUnit.m_nRecStatus = REC_STATUS.NO_HDD_9;
			string backupLocation = SBBackupListInfo.GetBackupLocation(this.TTUnit, false, 0.0);
			string nasIp = SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasDriveIP;
			// Drive letter with its colon, such as D: from D:\Backup.
			string currentDrive = backupLocation.Substring(0, 2);
			this.m_strBackupLocation = backupLocation;
			List<string> scsiDrives = SystemControl.GetCurrentSCSIDrive();
			if (!scsiDrives.Contains(currentDrive))
			{
				SystemControl.PrintDebug("scsi 드라이브 목록에 없다. nas 장비라면 만들준비를 하자 " + backupLocation + " " + this.TTUnit.m_strDeviceName + " strIP= " + nasIp);
				if (nasIp == "")
				{
					SystemControl.PrintDebug("nas  인데 ip 가 없다.  return REC_STATUS.ERROR_NO_HDD " + backupLocation + " " + this.TTUnit.m_strDeviceName);
					return REC_STATUS.ERROR_NO_HDD;
				}
				if (!this.MadeNasDrive())
				{
					return REC_STATUS.ERROR_NO_HDD;
				}
				this.TTUnit.m_nRecStatus = REC_STATUS.MAPPING_NAS_DRIVE;
				this.m_strBackupLocation = this.GetIPHostPath(backupLocation, nasIp);
				SystemControl.PrintDebug("Create New NAS Drive " + backupLocation + " " + this.TTUnit.m_strDeviceName);
			}
			List<string> networkDrive = NasCtrlClass.GetNetworkDrive();
			if (networkDrive.Contains(currentDrive))
			{
				this.m_strBackupLocation = this.GetIPHostPath(backupLocation, nasIp);
			}
			if (nasIp != "" && !this.IsConnectedNAS(nasIp) && !this.MadeNasDrive())
			{
				return REC_STATUS.ERROR_NO_HDD;
			}
			if (!SystemControl.CheckFreeSpace(backupLocation, nasIp))
			{
				SystemControl.PrintDebug("CheckBackupLocation false");
				return REC_STATUS.ERROR_FULL_HDD;
			}
			return REC_STATUS.NONE;
		}

		private void ReqServiceStop()
		{
			this.D_Request.Invoke(new RequestObj(REQ_TYPE.STOP_SERVICE));
		}

		/// <summary>
		/// Starts the next media range. It checks storage, pairs the head BackupUnit with its
		/// MediaBackupUnit, opens the output file, sends the media request and starts the watchdog.
		/// Every failure hands over to BackupComplete, most of them on another thread.
		/// </summary>
		private void StartBackup()
		{
			Thread.Sleep(100);
			SystemControl.PrintDebug("StartBackup Enter");
			REC_STATUS status = this.CheckBackupLocation();
			SystemControl.PrintDebug("StartBackup " + status.ToString());
			// When overwrite is enabled, a full disk is freed by deleting old files; otherwise the
			// full state stays.
			if (status != REC_STATUS.NONE && status == REC_STATUS.ERROR_FULL_HDD)
			{
				this.TTUnit.m_nRecStatus = REC_STATUS.NO_HDD_9;
				string backupLocation = SBBackupListInfo.GetBackupLocation(this.TTUnit, false, 0.0);
				string strNasDriveIP = SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_strNasDriveIP;
				if (XMLSchedule.GetSBOptionOnly().m_bIsOverWrite)
				{
					if (!SystemControl.DeleteOldFileFromBackupPath(backupLocation, strNasDriveIP))
					{
						status = REC_STATUS.ERROR_FULL_HDD;
						this.TTUnit.m_nRecStatus = REC_STATUS.ERROR_FULL_HDD;
					}
					else
					{
						status = REC_STATUS.NONE;
					}
				}
				else
				{
					status = REC_STATUS.ERROR_FULL_HDD;
					this.TTUnit.m_nRecStatus = REC_STATUS.ERROR_FULL_HDD;
				}
			}
			// Any remaining error empties the queue and runs BackupComplete, which then finds no
			// queued range and moves to the next track or weekday or stops the service.
			if (status != REC_STATUS.NONE)
			{
				this.TTUnit.m_nRecStatus = status;
				this.m_schedulequeue.Init();
				this.m_thBackupComplete = new Thread(new ThreadStart(this.BackupComplete));
				this.m_thBackupComplete.Start();
				return;
			}
			if (!this.m_schedulequeue.HasItems())
			{
				this.m_thBackupComplete = new Thread(new ThreadStart(this.BackupComplete));
				this.m_thBackupComplete.Start();
				return;
			}
			this.m_CurrentBackupUnit = this.m_schedulequeue.PopBackupUnit();
			if (this.m_CurrentBackupUnit == null)
			{
				this.m_thBackupComplete = new Thread(new ThreadStart(this.BackupComplete));
				this.m_thBackupComplete.Start();
				return;
			}
			// Media units are popped until one matches the unit's start hour, recorder and camera;
			// any units popped before the match are dropped. With media for hours 3 and 5 and a
			// backup unit at hour 5, the hour-3 media is dropped.
			bool found = false;
			do
			{
				this.m_CurrentMediaBackupUnit = this.m_schedulequeue.m_MediaQueue.Pop();
				if (this.m_CurrentMediaBackupUnit == null)
				{
					found = false;
					break;
				}
				if (this.m_CurrentMediaBackupUnit.MediaStartTime.wHour == this.m_CurrentBackupUnit.startRecTime.wHour && this.m_CurrentMediaBackupUnit.m_nUID == this.m_CurrentBackupUnit.m_ParentUID && this.m_CurrentMediaBackupUnit.m_nCamUID == this.m_CurrentBackupUnit.nUID)
				{
					this.m_nTotalBackupUnits--;
					found = true;
					break;
				}
			}
			while (this.m_schedulequeue.m_MediaQueue.HasItems());
			// With no matching media range, the backup queue is cleared and the job completes.
			if (!found)
			{
				this.m_schedulequeue.QueueClear();
				SystemControl.PrintDebug("[StartBackup] Find==false");
				this.m_thBackupComplete = new Thread(new ThreadStart(this.BackupComplete));
				this.m_thBackupComplete.Start();
				return;
			}
			// For a copy of a repeated hour, the unit's DST value follows the copy's flag, so
			// progress is recorded against the right copy.
			if (this.m_CurrentMediaBackupUnit.FlagDuplicateRange && this.TTUnit.m_DSTInfo.m_nDST != this.m_CurrentMediaBackupUnit.MediaStartTime.bDST && this.TTUnit.m_DSTInfo.m_nDSTHour == this.m_CurrentMediaBackupUnit.MediaStartTime.wHour)
			{
				this.TTUnit.m_DSTInfo.m_nDST = this.m_CurrentMediaBackupUnit.MediaStartTime.bDST;
			}
			if (this.m_schedulequeue.m_nCurrentDeviceUID == Guid.Empty)
			{
				this.m_schedulequeue.m_nCurrentDeviceUID = this.m_CurrentBackupUnit.nUID;
			}
			if (this.m_schedulequeue.m_nCurrentDeviceUID == this.m_CurrentBackupUnit.nUID)
			{
				this.m_schedulequeue.m_nCurrentDeviceUID = this.m_CurrentBackupUnit.nUID;
			}
			else
			{
				this.m_schedulequeue.IsRemainCameraUID(this.m_schedulequeue.m_nCurrentDeviceUID);
			}
			this.m_schedulequeue.m_nCurrentDeviceUID = this.m_CurrentBackupUnit.nUID;
			RequestObj requestObj = new RequestObj(REQ_TYPE.RECORD_MEDIA_REQ);
			MediaReq mediaReq = new MediaReq();
			mediaReq.Uuid = this.m_CurrentBackupUnit.nUID;
			requestObj.m_nNodeUuid = this.TTUnit.m_Camera.Uuid;
			if (this.m_CurrentMediaBackupUnit == null)
			{
				this.m_schedulequeue.QueueClear();
				this.m_schedulequeue.m_MediaQueue.QueueClear();
				this.BackupComplete();
				return;
			}
			MediaReq.TimeInfo timeInfo = new MediaReq.TimeInfo();
			timeInfo.m_tStart = this.m_CurrentMediaBackupUnit.MediaStartTime;
			timeInfo.m_tEnd = this.m_CurrentMediaBackupUnit.MediaEndTime;
			SystemControl.PrintDebug("DY. recordDeviceControl__StartBackup()    mediaReq Uuid (camera): " + this.m_CurrentBackupUnit.nUID + "  Mediareq.m_tStart: " + timeInfo.m_tStart.ToString() + "       m_tEnd: " + timeInfo.m_tEnd.ToString());
			mediaReq.m_lstTime.Add(timeInfo);
			// Files go into a date folder named from the media start.
			this.TTUnit.m_strDateFolderName = SystemControl.ConvFolderName(timeInfo.m_tStart);
			mediaReq.m_nStreamType = STREAM_TYPE.SEC;
			requestObj.m_lstData.Add(mediaReq);
			CommonLib.CODEC_TYPE vCodec = CommonLib.CODEC_TYPE.NONE;
			CommonLib.CODEC_TYPE aCodec = CommonLib.CODEC_TYPE.NONE;
			this.GetCodecInfo(this.m_CurrentBackupUnit.nUID, ref vCodec, ref aCodec);
			CommonLib.SBOption option = XMLSchedule.GetSBOptionOnly();
			if (this.TTUnit.m_Camera.ChannelSubType == CommonLib.Channels.CHANNEL_SUB_TYPE.FISHEYE)
			{
				this.m_FileRecord.m_nViewType = FISHEYE_VIEWMODE_TYPE_SEC.NONE;
				this.m_FileRecord.m_nSubViewNum = 0;
			}
			bool useDigitSignature = SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_bUseDigitSignature;
			// Makes up to three attempts, 5 s apart, to obtain the certificate file under the DB
			// path. If the file is there, the signature uses the current user's password, or no
			// signature info if the user config is not found; without the file, no signature info
			// is set.
			if (useDigitSignature)
			{
				string certPath = CommUtil.GetDBPath();
				certPath += "\\SSMCert_sch.pfx";
				for (int nTry = 0; nTry < 3; nTry++)
				{
					if (File.Exists(certPath))
					{
						break;
					}
					this.Req_DigitalSignature();
					Thread.Sleep(5000);
				}
				if (File.Exists(certPath))
				{
					Guid userUuid = DataCenter.GetInstance().UserUuid;
					CommonLib.Channels.BaseConfig config = DataCenter.GetInstance().GetConfig(userUuid);
					CommonLib.Channels.User user = (CommonLib.Channels.User)config;
					if (user == null)
					{
						this.m_FileRecord.SetDigitalSignitureInfo(null, null);
					}
					else
					{
						this.m_FileRecord.SetDigitalSignitureInfo(user.m_strPassword, certPath);
					}
				}
				else
				{
					this.m_FileRecord.SetDigitalSignitureInfo(null, null);
				}
			}
			if (!Directory.Exists(this.m_strBackupLocation + "\\" + this.TTUnit.m_strDateFolderName))
			{
				Directory.CreateDirectory(this.m_strBackupLocation + "\\" + this.TTUnit.m_strDateFolderName);
				SystemControl.PrintDebug("StartBackup     DYDYDY  CreateDirectory");
			}
			// The output file is opened before the media request is sent, so frames arriving
			// through Recording have somewhere to go. With the password option set, that password
			// is passed when the file is opened.
			if (option.m_bSecBackupPW)
			{
				int trackIndex = this.TTUnit.m_nCtrlTrackID.GetTrackIndex();
				this.m_FileRecord.StartRecord(this.m_strBackupLocation + "\\" + this.TTUnit.m_strDateFolderName, this.m_CurrentBackupUnit.strPath, this.TTUnit.m_strDeviceName, this.m_CurrentBackupUnit.m_strCameraCHName, option.m_strSecBackupPW, 0, 0, vCodec, aCodec, (RECORD_FILE_TYPE)SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_nFileBackupType, 0, trackIndex);
			}
			else
			{
				int trackIndex2 = this.TTUnit.m_nCtrlTrackID.GetTrackIndex();
				this.m_FileRecord.StartRecord(this.m_strBackupLocation + "\\" + this.TTUnit.m_strDateFolderName, this.m_CurrentBackupUnit.strPath, this.TTUnit.m_strDeviceName, this.m_CurrentBackupUnit.m_strCameraCHName, "", 0, 0, vCodec, aCodec, (RECORD_FILE_TYPE)SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_nFileBackupType, 0, trackIndex2);
			}
			int currentTrackID = this.TTUnit.m_nCtrlTrackID.GetCurrentTrackID();
			// Progress is set to the range start before the request goes out.
			this.TTUnit.m_ProgressTimeTable.SetDateTime((int)this.TTUnit.m_CurrentDateOfweek, currentTrackID, mediaReq.m_lstTime[0].m_tStart, this.TTUnit.m_DSTInfo.m_bIsTodayDST, this.TTUnit.m_DSTInfo.m_nDST);
			this.Request(requestObj);
			SystemControl.PrintDebug("Start Backup " + System.DateTime.Now);
			// The watchdog starts only after the request is sent, and each Recording call restarts
			// it.
			this.m_MediaCheckTimer.Start();
			this.TTUnit.m_nRecStatus = REC_STATUS.RECORDING;
			this.TTUnit.m_ProgressTimeTable.m_BackupTime = System.DateTime.Now;
			this.TTUnit.m_RecordingStatus.m_nWorking = 1;
			// m_nWait shows how many media ranges remain queued.
			this.TTUnit.m_RecordingStatus.m_nWait = this.m_schedulequeue.m_MediaQueue.QueueCount();
		}

		/// <summary>
		/// Cancels everything in progress. It aborts the StartBackup and timeline threads, cancels
		/// any NAS retry wait, and stops the watchdog. It closes the media stream and file, empties
		/// the queue, and releases the NAS mapping and the search authority. The status becomes
		/// ROLLBACK unless ERROR_NO_HDD is already set, in which case it is kept.
		/// </summary>
		public void StopBackup()
		{
			if (this.m_th != null && this.m_th.IsAlive)
			{
				this.m_th.Abort();
				this.m_th.Join();
				this.m_th = null;
			}
			// While the flag is set, a running MadeNasDrive wait ends within a second and returns
			// false, and a call made now returns false at once. The flag is cleared again
			// afterwards.
			this.m_bFinishMadeNasDrive = true;
			SystemControl.PrintDebug("<!-- StopBackup --> ??? " + System.DateTime.Now);
			Thread.Sleep(100);
			if (this.m_thTimeline != null && this.m_thTimeline.IsAlive)
			{
				this.m_thTimeline.Abort();
				this.m_thTimeline.Join();
				this.m_thTimeline = null;
			}
			this.m_bFinishMadeNasDrive = false;
			this.m_MediaCheckTimer.Stop();
			this.Req_MediaClose();
			if (this.TTUnit.m_nRecStatus != REC_STATUS.ERROR_NO_HDD)
			{
				this.TTUnit.m_nRecStatus = REC_STATUS.ROLLBACK;
			}
			this.StopFileRecord();
			this.m_schedulequeue.Init();
			if (this.m_strNasDrive != "")
			{
				NasCtrlClass.DisconnectRemote(this.m_strNasDrive);
			}
			this.m_strNasDrive = "";
			try
			{
				this.Req_ReleaseSearchAuth();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Closes the output file. A returned path containing the zero marker after its first
		/// character is removed, with its companion file, by DeleteAbnormalSecFile.
		/// </summary>
		private void StopFileRecord()
		{
			string strFileLocation = this.m_FileRecord.StopRecord();
			if (strFileLocation == null)
			{
				return;
			}
			if (strFileLocation.IndexOf("_00000000_000000_000000") > 0)
			{
				this.DeleteAbnormalSecFile(strFileLocation);
			}
		}

		/// <summary>
		/// Abandons the current media range. It closes the stream and file and drops the remaining
		/// backup units of the same hour, the hour that StartBackup pairs media ranges by. The
		/// first unit of another hour goes back to the front of the queue. The last unit dropped
		/// becomes current, so BackupComplete records its end as progress.
		/// </summary>
		public void GoNextBackup()
		{
			this.Req_MediaClose();
			this.TTUnit.m_nRecStatus = REC_STATUS.RECORDING;
			this.TTUnit.m_RecordingStatus.m_nProcess = "---";
			this.StopFileRecord();
			int wHour = this.m_CurrentMediaBackupUnit.MediaStartTime.wHour;
			while (this.m_schedulequeue.HasItems())
			{
				BackupUnit backupUnit = this.m_schedulequeue.PopBackupUnit();
				if (backupUnit == null)
				{
					break;
				}
				if (backupUnit.startRecTime.wHour != wHour)
				{
					this.m_schedulequeue.InsertFrontQueue(backupUnit);
					break;
				}
				this.m_CurrentBackupUnit = backupUnit;
			}
			this.BackupComplete();
		}

		/// <summary>
		/// Asks the recorder to close the SEC stream of the current camera; with no current unit it
		/// does nothing, and any exception is ignored.
		/// </summary>
		private void Req_MediaClose()
		{
			try
			{
				if (this.m_CurrentBackupUnit != null)
				{
					RequestObj requestObj = new RequestObj(REQ_TYPE.RECORD_MEDIA_CLOSE_REQ);
					MediaReq mediaReq = new MediaReq();
					requestObj.m_nNodeUuid = this.TTUnit.m_Camera.Uuid;
					mediaReq.Uuid = this.m_CurrentBackupUnit.nUID;
					mediaReq.m_nStreamType = STREAM_TYPE.SEC;
					requestObj.m_lstData.Add(mediaReq);
					this.Request(requestObj);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Ends one media range and picks what runs next. That is the next queued range on a new
		/// StartBackup thread; otherwise the next track through Req_GetSearchAuth; otherwise the
		/// next weekday when IsFinished returns false. If none apply, it disconnects the NAS and
		/// stops the service. Any exception also takes that stop path.
		/// </summary>
		private void BackupComplete()
		{
			try
			{
				SystemControl.PrintDebug("<!-- BackupComplete --> " + System.DateTime.Now);
				this.TTUnit.m_RecordingStatus.m_nFinished++;
				if (this.m_CurrentBackupUnit != null)
				{
					int currentTrackID = this.TTUnit.m_nCtrlTrackID.GetCurrentTrackID();
					this.TTUnit.m_ProgressTimeTable.SetDateTime((int)this.TTUnit.m_CurrentDateOfweek, currentTrackID, this.m_CurrentBackupUnit.endRecTime, this.TTUnit.m_DSTInfo.m_bIsTodayDST, this.TTUnit.m_DSTInfo.m_nDST);
				}
				// The owner is told to save the success record time each time a range finishes.
				this.SaveSuccessRecordTime();
				bool restarted = false;
				if (this.m_schedulequeue.HasItems())
				{
					this.m_th = new Thread(new ThreadStart(this.StartBackup));
					this.m_th.Start();
				}
				else
				{
					// The finished track is removed and the next one is selected; if any track
					// remains, the day is searched again for it.
					this.TTUnit.m_nCtrlTrackID.RemoveTrackID();
					this.TTUnit.m_nCtrlTrackID.GetTokenableTrackID();
					this.TTUnit.m_nCtrlTrackID.GetTokenableTotalTrackID();
					if (this.TTUnit.m_nCtrlTrackID.HasTrackID())
					{
						this.TTUnit.m_nRecStatus = REC_STATUS.RECORDING;
						this.m_schedulequeue.Init();
						this.Req_GetSearchAuth();
						restarted = true;
					}
					else
					{
						// Clears the DST info so the next run starts without a repeated hour.
						this.TTUnit.m_DSTInfo.m_bIsTodayDST = false;
						this.TTUnit.m_DSTInfo.m_nDSTHour = -1;
						this.TTUnit.m_DSTInfo.m_nDST = 0;
						this.TTUnit.m_nRecStatus = REC_STATUS.COMPLETE;
						// IsFinished may move a weekly schedule to the next day and return false,
						// which restarts the search for that day.
						if (!this.IsFinished())
						{
							this.m_schedulequeue.Init();
							this.Req_GetSearchAuth();
							restarted = true;
						}
					}
					if (!restarted)
					{
						if (this.m_strNasDrive != "")
						{
							string error = NasCtrlClass.DisconnectRemote(this.m_strNasDrive);
							if (error != null)
							{
								SystemControl.PrintDebug("NasCtrlClass.DisconnectRemote Fail! " + error + " " + this.TTUnit.m_strDeviceName);
							}
							this.m_strNasDrive = "";
						}
						this.m_schedulequeue.Init();
						this.D_Request.Invoke(new RequestObj(REQ_TYPE.STOP_SERVICE));
					}
				}
			}
			catch (Exception ex)
			{
				SystemControl.PrintDebug("BackupComplete Error " + ex.Message + " " + this.TTUnit.m_strDeviceName);
				if (this.m_strNasDrive != "")
				{
					string error2 = NasCtrlClass.DisconnectRemote(this.m_strNasDrive);
					if (error2 != null)
					{
						SystemControl.PrintDebug("NasCtrlClass.DisconnectRemote Fail! " + error2 + " " + this.TTUnit.m_strDeviceName);
					}
					this.m_strNasDrive = "";
				}
				this.m_schedulequeue.Init();
				this.D_Request.Invoke(new RequestObj(REQ_TYPE.STOP_SERVICE));
			}
		}

		/// <summary>
		/// Decides whether the schedule is done. ONE_WEEK steps to the next weekday, wrapping from
		/// NONE to SUN. Back at the list's start weekday the schedule is complete; otherwise the
		/// unit is rescheduled for that day with status NONE and false is returned. ONE_DAY and
		/// SPORTS are complete, and any other cycle returns true with the status unchanged.
		/// </summary>
		public bool IsFinished()
		{
			bool result = true;
			if (this.TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ONE_WEEK)
			{
				this.TTUnit.m_CurrentDateOfweek++;
				if (this.TTUnit.m_CurrentDateOfweek == DATE_OF_WEEK.NONE)
				{
					this.TTUnit.m_CurrentDateOfweek = DATE_OF_WEEK.SUN;
				}
				if ((uint)this.TTUnit.m_CurrentDateOfweek == SBBackupListInfo.GetSbBackupList(this.TTUnit.m_nSBBackupListUID).m_nStartDateOfWeek)
				{
					this.TTUnit.m_nRecStatus = REC_STATUS.COMPLETE;
				}
				else
				{
					SystemControl.ReScheduleWeeklySelectDateOfWeek(this.TTUnit.GetScheduleInfo, ref this.TTUnit, (int)this.TTUnit.m_CurrentDateOfweek);
					this.TTUnit.m_nRecStatus = REC_STATUS.NONE;
					result = false;
				}
			}
			else if (this.TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ONE_DAY)
			{
				this.TTUnit.m_nRecStatus = REC_STATUS.COMPLETE;
			}
			else if (this.TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.SPORTS)
			{
				this.TTUnit.m_nRecStatus = REC_STATUS.COMPLETE;
			}
			return result;
		}

		/// <summary>
		/// Media callback for the open range. It returns -1 during a NAS restart or when a write
		/// triggers one, and 0 otherwise. The first loop uses the first video frame to decide
		/// whether the batch is written; the second loop writes frames and handles the close and
		/// timeout markers.
		/// </summary>
		public int Recording(MediaObj MedObj)
		{
			if (this.m_nRestartCode == RESTART_CODE.NAS_RESTART)
			{
				this.m_MediaCheckTimer.Stop();
				return -1;
			}
			// Because the watchdog restarts on each batch, it fires only after 65 s with no batch
			// at all.
			this.m_MediaCheckTimer.Stop();
			this.m_MediaCheckTimer.Interval = 65000.0;
			this.m_MediaCheckTimer.Start();
			for (int i = 0; i < MedObj.m_lstFrame.Count; i++)
			{
				// An audio frame that comes before any accepted video drops the whole batch.
				if (MedObj.m_lstFrame[i].nMediaType == MEDIA_TYPE.AUDIO)
				{
					if (this.flag_backup && this.flag_CanIRecord)
					{
						continue;
					}
					return 0;
				}
				if (MedObj.m_lstFrame[i].nMediaType == MEDIA_TYPE.VIDEO)
				{
					SYSTEM_TIME m_tRecTime = MedObj.m_lstFrame[i].m_tRecTime;
					// Progress is elapsed time over the total time of the media range: a range of
					// 3600 with 900 elapsed shows 25.0. Above 100, the stream is closed once on
					// its own thread, the restart code becomes ABNORMAL if it was NONE, and the
					// batch is dropped.
					int totalSeconds = this.m_CurrentMediaBackupUnit.MediaEndTime.TimeOfDay - this.m_CurrentMediaBackupUnit.MediaStartTime.TimeOfDay;
					int elapsedSeconds = m_tRecTime.TimeOfDay - this.m_CurrentMediaBackupUnit.MediaStartTime.TimeOfDay;
					float f = (float)elapsedSeconds / (float)totalSeconds * 100f;
					if (f > 100f)
					{
						if (this.m_nRestartCode == RESTART_CODE.NONE)
						{
							this.m_nRestartCode = RESTART_CODE.ABNORMAL;
							Thread thread = new Thread(this.Req_MediaClose);
							thread.Start();
						}
						return 0;
					}
					if (f < 0f)
					{
						f = 0f;
					}
					this.TTUnit.m_RecordingStatus.m_nProcess = string.Format("{0:F1}", f);
					// Frames of a repeated-hour copy take the copy's DST flag. The permission
					// table is then read from slot 24 for the standard copy and from the frame's
					// hour otherwise, and a disallowed second drops the batch.
					if (this.m_CurrentMediaBackupUnit.FlagDuplicateRange)
					{
						m_tRecTime.bDST = this.m_CurrentMediaBackupUnit.MediaStartTime.bDST;
					}
					if (this.m_CurrentMediaBackupUnit.FlagDuplicateRange)
					{
						if (m_tRecTime.bDST == 0)
						{
							if (!this.m_schedulequeue.m_CanIRecord[24].m_bTable[m_tRecTime.wMinute][m_tRecTime.wSecond])
							{
								this.flag_CanIRecord = false;
								return 0;
							}
						}
						else if (!this.m_schedulequeue.m_CanIRecord[m_tRecTime.wHour].m_bTable[m_tRecTime.wMinute][m_tRecTime.wSecond])
						{
							this.flag_CanIRecord = false;
							return 0;
						}
					}
					else if (!this.m_schedulequeue.m_CanIRecord[m_tRecTime.wHour].m_bTable[m_tRecTime.wMinute][m_tRecTime.wSecond])
					{
						this.flag_CanIRecord = false;
						return 0;
					}
					this.flag_CanIRecord = true;
					// Writing begins with the first frame at or after the unit's start; earlier
					// frames are dropped.
					if (!this.flag_backup)
					{
						if (this.m_CurrentBackupUnit.startRecTime.Ticks <= m_tRecTime.Ticks)
						{
							this.flag_backup = true;
							break;
						}
						return 0;
					}
					// Past the unit's end, a next unit with the same camera, hour and DST flag
					// becomes current within the same media stream, and this batch is dropped. A
					// unit with a different camera, hour or flag goes back to the queue and the
					// range ends; an empty queue also ends the range.
					if (this.flag_backup && this.m_CurrentBackupUnit.endRecTime.Ticks < m_tRecTime.Ticks)
					{
						this.flag_backup = false;
						if (this.m_schedulequeue.HasItems())
						{
							BackupUnit backupUnit = this.m_schedulequeue.PopBackupUnit();
							if (backupUnit == null)
							{
								this.StopBackup();
								this.BackupComplete();
								return 0;
							}
							if (this.m_CurrentBackupUnit.nUID != backupUnit.nUID || this.m_CurrentBackupUnit.startRecTime.wHour != backupUnit.startRecTime.wHour || this.m_CurrentBackupUnit.startRecTime.bDST != backupUnit.startRecTime.bDST)
							{
								this.m_schedulequeue.InsertFrontQueue(backupUnit);
								// The current unit is copied before StopBackup and restored
								// afterwards, so BackupComplete records its end time.
								backupUnit = this.m_CurrentBackupUnit.Copy();
								this.StopBackup();
								this.m_CurrentBackupUnit = backupUnit.Copy();
								this.TTUnit.m_nRecStatus = REC_STATUS.RECORDING;
								SystemControl.PrintDebug("[Recording] Go Next Time");
								this.BackupComplete();
								return 0;
							}
							this.m_CurrentBackupUnit = backupUnit;
							return 0;
						}
						BackupUnit backupUnit2 = this.m_CurrentBackupUnit.Copy();
						this.StopBackup();
						this.m_CurrentBackupUnit = backupUnit2.Copy();
						this.BackupComplete();
						return 0;
					}
					break;
				}
			}
			// The second loop writes the frames, and progress advances to each video frame's time.
			RES_CODE resCode = RES_CODE.NONE;
			for (int j = 0; j < MedObj.m_lstFrame.Count; j++)
			{
				if (MedObj.m_lstFrame[j].nMediaType == MEDIA_TYPE.VIDEO)
				{
					VideoFrame videoFrame = (VideoFrame)MedObj.m_lstFrame[j];
					int currentTrackID = this.TTUnit.m_nCtrlTrackID.GetCurrentTrackID();
					this.TTUnit.m_ProgressTimeTable.SetDateTime((int)this.TTUnit.m_CurrentDateOfweek, currentTrackID, videoFrame.m_tRecTime, this.TTUnit.m_DSTInfo.m_bIsTodayDST, this.TTUnit.m_DSTInfo.m_nDST);
					resCode = (RES_CODE)this.m_FileRecord.OnMedia(MedObj.m_lstFrame[j]);
					if (this.NASHDDRemoved(resCode))
					{
						return -1;
					}
				}
				else if (MedObj.m_lstFrame[j].nMediaType == MEDIA_TYPE.AUDIO)
				{
					resCode = (RES_CODE)this.m_FileRecord.OnMedia(MedObj.m_lstFrame[j]);
					if (this.NASHDDRemoved(resCode))
					{
						return -1;
					}
				}
				else if (MedObj.m_lstFrame[j].nMediaType == MEDIA_TYPE.MEDIA_CLOSE || MedObj.m_lstFrame[j].nMediaType == MEDIA_TYPE.MEDIA_TIMEOUT)
				{
					// On a close or timeout marker the watchdog stops; a timeout skips the rest of
					// the hour through GoNextBackup.
					this.m_MediaCheckTimer.Stop();
					if (MedObj.m_lstFrame[j].nMediaType == MEDIA_TYPE.MEDIA_TIMEOUT)
					{
						this.GoNextBackup();
						return 0;
					}
					resCode = (RES_CODE)this.m_FileRecord.OnMedia(MedObj.m_lstFrame[j]);
					if (this.NASHDDRemoved(resCode))
					{
						return -1;
					}
					this.TTUnit.m_nRecStatus = REC_STATUS.COMPLETE;
					string fileLocation = this.m_FileRecord.StopRecord();
					this.Req_MediaClose();
					SystemControl.PrintDebug(System.DateTime.Now.ToString());
					// An empty path from StopRecord means no file was produced. The same range is
					// queued again and restarted up to four times, and the fifth empty result
					// completes it. The counter is cleared only when it reaches five.
					if (fileLocation == "")
					{
						this.m_nBackupEndCount++;
						if (this.m_nBackupEndCount >= 5)
						{
							this.m_nBackupEndCount = 0;
							this.BackupComplete();
						}
						else
						{
							this.m_schedulequeue.m_MediaQueue.InsertFrontQueue(this.m_CurrentMediaBackupUnit);
							this.m_schedulequeue.InsertFrontQueue(this.m_CurrentBackupUnit);
							this.m_th = new Thread(new ThreadStart(this.StartBackup));
							this.m_th.Start();
						}
					}
					else if (fileLocation.IndexOf("_00000000_000000_000000") > 0)
					{
						this.DeleteAbnormalSecFile(fileLocation);
						this.BackupComplete();
					}
					else
					{
						this.BackupComplete();
					}
				}
			}
			return 0;
		}

		/// <summary>
		/// An .avi file is deleted alone. Any other file is deleted, and if its path contains .sec,
		/// the .exe with the same name is deleted too. Failures are ignored.
		/// </summary>
		private void DeleteAbnormalSecFile(string strFileLocation)
		{
			string filePath = strFileLocation;
			string[] parts = strFileLocation.Split('\\');
			string fileName = parts[parts.Length - 1];
			string extension = fileName.Substring(fileName.Length - 4);
			if (extension == ".avi")
			{
				try
				{
					File.Delete(filePath);
					return;
				}
				catch
				{
					return;
				}
			}
			try
			{
				File.Delete(filePath);
				string exePath = filePath;
				int index = exePath.LastIndexOf(".sec");
				if (index > 0)
				{
					exePath = exePath.Remove(index);
					exePath += ".exe";
					File.Delete(exePath);
				}
			}
			catch
			{
			}
		}

		private void GetCodecInfo(Guid nUID, ref CommonLib.CODEC_TYPE VideoCodec, ref CommonLib.CODEC_TYPE AudioCodec)
		{
			this.m_nAudioCodec = VideoCodec;
		}

		/// <summary>
		/// Sent directly through D_Request; unlike Request, it does not set m_nNodeUuid.
		/// </summary>
		private void SaveSuccessRecordTime()
		{
			RequestObj req = new RequestObj(REQ_TYPE.SAVE_SUCCESSRECORDTIME);
			this.D_Request.Invoke(req);
		}
	}
}
