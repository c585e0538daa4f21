/*
 * Checks single rules of the backup code on objects built in memory, and loads a written test
 * configuration only where a rule reads it. One group covers which seconds of an hour are marked
 * for copying and how a camera's progress table marks the scheduled hours and resets them once the
 * window has passed. Other tests cover the queue and message-thread order and how a GET_OBJ answer
 * becomes OPEN requests. The rest cover status texts, concurrent settings reads and reloading the
 * config file when it changes. Several tests assign the static SBBackupListInfo.m_lstBackupList,
 * so that list is shared state between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib;
using CommonLib.Channels;
using SBCommonLib;
using ScheduleBackupControl;
using Xunit;

namespace Tests
{
    /// <summary>The rules the jobs rest on: which seconds are copied, queues, progress, schedules, texts, the config.</summary>
    public class RuleTests
    {
        /// <summary>
        /// All test times fall on one fixed day with zero milliseconds, so values built here
        /// compare equal to what the code under test produces for the same clock time.
        /// </summary>
        private static SYSTEM_TIME Time(int nHour, int nMinute, int nSecond)
        {
            return new SYSTEM_TIME(2026, 3, 1, nHour, nMinute, nSecond, 0);
        }

        /// <summary>
        /// No recording from nFromMinute to the end of nToMinute, as GetNullTimelineInfo gives it: bounded by the recorded
        /// seconds on either side, but at the hour's edges.
        /// </summary>
        private static ManagedSystemTime Range(int nHour, int nFromMinute, int nToMinute)
        {
            // Worked example: Range(10, 10, 14) runs from 10:09:59 to 10:15:00, while Range(10, 0,
            // 59) runs from 10:00:00 to 10:59:59 because neither neighbouring second lies inside
            // the hour.
            ManagedSystemTime pRange = new ManagedSystemTime();
            pRange.StartTime = nFromMinute == 0 ? Time(nHour, 0, 0) : Time(nHour, nFromMinute - 1, 59);
            pRange.EndTime = nToMinute == 59 ? Time(nHour, 59, 59) : Time(nHour, nToMinute + 1, 0);
            return pRange;
        }

        /// <summary>
        /// The table holds only seconds inside the schedule (10:00:00–10:29:59) and inside the
        /// unit's recording (from 10:05). It leaves out minutes 10–14, which the progress already
        /// holds as a no-recording range. The expected seconds of the hour are therefore 300–599
        /// (minutes 5–9) and 900–1799 (minutes 15–29).
        /// </summary>
        [Fact]
        public void CanIRecord_MarksTheScheduledSecondsOfTheUnitsNotYetInTheProgress()
        {
            CameraProgressTimeTableUnit pProgress = new CameraProgressTimeTableUnit();
            pProgress.InitProgress();
            pProgress.SetNullDateTime(0, -1, false, 0, new List<ManagedSystemTime> { Range(10, 10, 14) });
            ManagedScheduleInfo pSchedule = new ManagedScheduleInfo();
            pSchedule.StartTime = new DateTime(2026, 3, 1, 10, 0, 0);
            pSchedule.EndTime = new DateTime(2026, 3, 1, 10, 29, 59);
            BackupUnit pUnit = new BackupUnit();
            pUnit.startRecTime = Time(10, 5, 0);
            pUnit.endRecTime = Time(10, 40, 0);

            CanIRecord pTable = new CanIRecord();
            // The 10 is the hour the table is built for; the other arguments are passed as the
            // code expects them.
            pTable.SetData(new List<ManagedScheduleInfo> { pSchedule }, pProgress, 10, 0, -1, 0, false, new List<BackupUnit> { pUnit });

            // m_bTable is indexed by minute and then by second, so this flattens it to
            // second-of-hour numbers 0–3599 for one comparison.
            List<int> lstMarked = Enumerable.Range(0, 3600).Where(x => pTable.m_bTable[x / 60][x % 60]).ToList();
            Assert.Equal(Enumerable.Range(5 * 60, 5 * 60).Concat(Enumerable.Range(15 * 60, 15 * 60)), lstMarked);
        }

        /// <summary>
        /// The start is the whole first hour of the block. An end hour of 24 has no clock time on
        /// the same day, so the end falls back to 23:59:59. For end hour 11 the expected end
        /// carries 1 millisecond.
        /// </summary>
        [Fact]
        public void MediaOpenTime_StartsAtTheBlocksFirstHourAndEndsAtItsEndHour()
        {
            Guid DeviceUuid = Guid.NewGuid();
            Guid CameraUuid = Guid.NewGuid();
            MediaQueue pQueue = new MediaQueue();
            MediaBackupUnit pHour = pQueue.SetMediaOpenTime(new DateTime(2026, 3, 1), 10, 11, 0, 1, DeviceUuid, CameraUuid);
            MediaBackupUnit pLast = pQueue.SetMediaOpenTime(new DateTime(2026, 3, 1), 23, 24, 0, 0, DeviceUuid, CameraUuid);

            Assert.Equal(Time(10, 0, 0), pHour.MediaStartTime);
            Assert.Equal(new SYSTEM_TIME(2026, 3, 1, 11, 0, 0, 1), pHour.MediaEndTime);
            // The device and camera Guids must be copied onto the unit unchanged.
            Assert.Equal(new[] { DeviceUuid, CameraUuid }, new[] { pHour.m_nUID, pHour.m_nCamUID });
            Assert.Equal(Time(23, 59, 59), pLast.MediaEndTime);
        }

        /// <summary>
        /// Both queues pop a unit put in with InsertFrontQueue before the units pushed earlier,
        /// then the rest in push order. Both return null once empty. Only a record type other than
        /// NONE is accepted as an event condition.
        /// </summary>
        [Fact]
        public void Queues_PopInsertedFrontFirstThenInOrder_NullWhenEmpty_AndTakeOnlyRecordTypesWithVideo()
        {
            ScheduleQueue pQueue = new ScheduleQueue();
            Assert.False(pQueue.IsAbleEventCondition(RECORD_TYPE.NONE));
            Assert.True(pQueue.IsAbleEventCondition(RECORD_TYPE.MOTION));
            BackupUnit[] arrUnit = { new BackupUnit(), new BackupUnit(), new BackupUnit() };
            pQueue.PushBackupUnit(arrUnit[1]);
            pQueue.PushBackupUnit(arrUnit[2]);
            pQueue.InsertFrontQueue(arrUnit[0]);
            Assert.Equal(arrUnit, new[] { pQueue.PopBackupUnit(), pQueue.PopBackupUnit(), pQueue.PopBackupUnit() });
            Assert.Null(pQueue.PopBackupUnit());

            MediaBackupUnit[] arrMedia = { new MediaBackupUnit(), new MediaBackupUnit() };
            pQueue.m_MediaQueue.Push(arrMedia[1]);
            pQueue.m_MediaQueue.InsertFrontQueue(arrMedia[0]);
            Assert.Equal(arrMedia, new[] { pQueue.m_MediaQueue.Pop(), pQueue.m_MediaQueue.Pop() });
            Assert.Null(pQueue.m_MediaQueue.Pop());
        }

        /// <summary>
        /// A RecordControlBase that only records, in arrival order, every request, event and media
        /// object its message thread hands over. Nothing else happens, so the test can check order
        /// and filtering alone.
        /// </summary>
        private class MessageProbe : RecordControlBase
        {
            /// <summary>
            /// Written on the message thread and read by the test thread, so the adds are locked.
            /// </summary>
            public List<object> m_lstSeen = new List<object>();

            /// <summary>
            /// Sets the base class's m_bHandleMediaObj, which decides whether queued media objects
            /// are handed to OnMedia at all.
            /// </summary>
            public bool HandleMedia
            {
                set { m_bHandleMediaObj = value; }
            }

            /// <summary>
            /// Starts only the message queue thread, without the device work a real control does.
            /// </summary>
            public override void StartService()
            {
                StartMsgQueue();
            }

            public override void StopService()
            {
                StopMsgQueue();
            }

            public override void Release()
            {
            }

            protected override void OnResponse(RequestObj ResObj)
            {
                lock (m_lstSeen) m_lstSeen.Add(ResObj);
            }

            protected override void OnEvent(EventObj EvtObj)
            {
                lock (m_lstSeen) m_lstSeen.Add(EvtObj);
            }

            protected override int OnMedia(MediaObj MedObj)
            {
                lock (m_lstSeen) m_lstSeen.Add(MedObj);
                return 0;
            }
        }

        /// <summary>
        /// Media pushed before the messages is held back while media handling is off. The three
        /// messages still arrive in push order, and the sleep gives a wrongly delivered media
        /// object time to show up. After handling is switched on, the next message comes first and
        /// the media follows. Once the service is stopped, further pushes are not delivered.
        /// </summary>
        [Fact]
        public void MessageThread_HandsMessagesInOrderBeforeMedia_AndMediaOnlyWhileHandled()
        {
            MessageProbe pProbe = new MessageProbe();
            MediaObj pMedia = new MediaObj();
            object[] arrMsg = { new RequestObj(REQ_TYPE.MEDIA_OPEN), new EventObj(), new RequestObj(REQ_TYPE.MEDIA_CLOSE), new RequestObj(REQ_TYPE.NOTIFY) };
            pProbe.HandleMedia = false;
            pProbe.PushMedobj(pMedia);
            pProbe.PushMessage((RequestObj)arrMsg[0]);
            pProbe.PushMessage((EventObj)arrMsg[1]);
            pProbe.PushMessage((RequestObj)arrMsg[2]);
            pProbe.StartService();
            TestSite.WaitFor(() => pProbe.m_lstSeen.Count == 3, "the messages");
            Thread.Sleep(200);
            Assert.Equal(arrMsg.Take(3), pProbe.m_lstSeen);

            pProbe.HandleMedia = true;
            pProbe.PushMessage((RequestObj)arrMsg[3]);
            TestSite.WaitFor(() => pProbe.m_lstSeen.Count == 5, "the media");
            Assert.Equal(arrMsg.Concat(new object[] { pMedia }), pProbe.m_lstSeen);

            pProbe.StopService();
            pProbe.PushMessage(new RequestObj());
            Thread.Sleep(200);
            Assert.Equal(5, pProbe.m_lstSeen.Count);
        }

        /// <summary>
        /// One GET_OBJ answer yields one OPEN per backup list and recorder pair. List1 gives Cam1
        /// and Cam2 on the first recorder and Cam3 on the second, and List2 gives Cam2 again. The
        /// Guid without a camera object reaches no OPEN, and one CONTROL_RECORD follows the OPENs.
        /// Saved progress is read back per list: List1's Cam2 gets its expected date and progress
        /// end back, while List2's Cam2 keeps DateTime.MinValue.
        /// </summary>
        [Fact]
        public void DeviceList_OpensOneControlPerRecorderOfAList_AndReadsSavedProgressBack()
        {
            using (TestSite site = new TestSite())
            {
                site.Write();
                Recorder pRecorder2 = new Recorder();
                pRecorder2.Uuid = Guid.NewGuid();
                Camera pCamera3 = TestSite.NewCamera(Guid.NewGuid(), "Cam3", "");
                pCamera3.ParentUuid = pRecorder2.Uuid;
                site.List.m_bMotion = true;
                site.List.m_lstCameraUuid.AddRange(new[] { pCamera3.Uuid, Guid.NewGuid() });
                SBBackupList pList2 = new SBBackupList();
                pList2.m_nBackupListUID = 2;
                pList2.m_lstCameraUuid.Add(TestSite.Camera2Uuid);
                // Assigns the static list every control reads, so this test's two lists replace
                // whatever an earlier test left there.
                SBBackupListInfo.m_lstBackupList = new List<SBBackupList> { site.List, pList2 };
                RequestObj pObjects = new RequestObj(REQ_TYPE.GET_OBJ);
                pObjects.m_lstData.AddRange(site.m_Site.m_lstRecorder.Concat<BaseObj>(site.m_Site.m_lstCamera).Concat(site.m_Site.m_lstSchedule));
                pObjects.m_lstData.AddRange(new BaseObj[] { pRecorder2, pCamera3 });
                List<RequestObj> lstSent = new List<RequestObj>();
                DeviceListControl pDeviceList = new DeviceListControl();
                pDeviceList.RegisterCallBack(x => { lstSent.Add(x); return 0; });

                pDeviceList.Res_GetObject(pObjects);
                Assert.Equal(new List<REQ_TYPE> { REQ_TYPE.OPEN, REQ_TYPE.OPEN, REQ_TYPE.OPEN, REQ_TYPE.CONTROL_RECORD }, lstSent.Select(x => x.m_nCommand));
                Func<int, IEnumerable<Guid>> fnCameras = i => lstSent[i].m_lstData.Select(x => ((CameraTimeTableUnit)x).m_Camera.Uuid);
                Assert.Equal(new[] { TestSite.Camera1Uuid, TestSite.Camera2Uuid }, fnCameras(0));
                Assert.Equal(new[] { pCamera3.Uuid }, fnCameras(1));
                Assert.Equal(new[] { TestSite.Camera2Uuid }, fnCameras(2));
                CameraTimeTableUnit pUnit = (CameraTimeTableUnit)lstSent[0].m_lstData[1];
                // m_bMotion on the list adds MOTION after the REGULAR type every unit is expected
                // to have.
                Assert.Equal(new List<RECORD_TYPE> { RECORD_TYPE.REGULAR, RECORD_TYPE.MOTION }, pUnit.m_lstEvtType);
                Assert.Equal(TestSite.ScheduleUuid, pUnit.GetScheduleInfo.Uuid);

                pUnit.m_ProgressTimeTable.m_ExpectMinDt = new DateTime(2026, 3, 1);
                // Puts an end time of 10:00:05 into hour 10's progress, which is what must survive
                // the save and reload below.
                pUnit.m_ProgressTimeTable.SetDateTime(0, -1, Time(10, 0, 5), false, 0);
                pDeviceList.SaveCameraTimeTableUnit();
                lstSent.Clear();
                pDeviceList.Res_GetObject(pObjects);
                CameraProgressTimeTableUnit pBack = ((CameraTimeTableUnit)lstSent[0].m_lstData[1]).m_ProgressTimeTable;
                Assert.Equal(new DateTime(2026, 3, 1), pBack.m_ExpectMinDt);
                Assert.Equal(Time(10, 0, 5), pBack.m_lstOneDayItem[0].m_lstTrackIDItem[0].m_DailyItem.m_lstHourlyItem[10].m_lstProgressItem[0].dtEnd);
                Assert.Equal(DateTime.MinValue, ((CameraTimeTableUnit)lstSent[2].m_lstData[0]).m_ProgressTimeTable.m_ExpectMinDt);
            }
        }

        /// <summary>
        /// m_arrayDeviceTimeTable marks each scheduled hour (10 and 11) with the device Guid, and
        /// the no-recording ranges added between calls add up. Hour 10 plus 11:00–11:29 leaves the
        /// unit READY, and adding 11:30–11:59 makes it COMPLETE. Once the expected maximum time has
        /// passed, the hours are marked again and hour 10's progress items are cleared.
        /// </summary>
        [Fact]
        public void DeviceTimeTable_MarksScheduledHoursUntilDone_AndResetsProgressOutsideTheWindow()
        {
            SBBackupList pList = new SBBackupList();
            pList.m_nBackupListUID = 1;
            SBBackupListInfo.m_lstBackupList = new List<SBBackupList> { pList };
            CameraTimeTableUnit pUnit = new CameraTimeTableUnit();
            pUnit.m_nDeviceUID = TestSite.RecorderUuid;
            pUnit.m_nSBBackupListUID = 1;
            pUnit.m_ProgressTimeTable.InitProgress();
            // The window is set around the current time so the first calls treat the schedule as
            // current rather than passed.
            pUnit.m_ProgressTimeTable.m_ExpectMinDt = DateTime.Now.AddHours(-1);
            pUnit.m_ProgressTimeTable.m_ExpectMaxDt = DateTime.Now.AddHours(1);
            ScheduleInfo pSchedule = TestSite.NewDailySchedule(TestSite.ScheduleUuid, 10, 11);
            Func<IEnumerable<int>> fnHours = () => Enumerable.Range(0, 24).Where(x => pUnit.m_arrayDeviceTimeTable[x, 0] == TestSite.RecorderUuid);

            SystemControl.SetArrayDeviceTimeTable(pSchedule, ref pUnit);
            Assert.Equal(new[] { 10, 11 }, fnHours());

            pUnit.m_ProgressTimeTable.SetNullDateTime(0, -1, false, 0, new List<ManagedSystemTime> { Range(10, 0, 59), Range(11, 0, 29) });
            SystemControl.SetArrayDeviceTimeTable(pSchedule, ref pUnit);
            Assert.Equal(REC_STATUS.READY, pUnit.m_nRecStatus);

            pUnit.m_ProgressTimeTable.SetNullDateTime(0, -1, false, 0, new List<ManagedSystemTime> { Range(11, 30, 59) });
            SystemControl.SetArrayDeviceTimeTable(pSchedule, ref pUnit);
            Assert.Equal(REC_STATUS.COMPLETE, pUnit.m_nRecStatus);

            pUnit.m_ProgressTimeTable.m_ExpectMaxDt = DateTime.Now.AddMinutes(-1);
            // A fresh array proves the hours are marked again by this call and are not left over
            // from the earlier ones.
            pUnit.m_arrayDeviceTimeTable = new Guid[24, 1];
            SystemControl.SetArrayDeviceTimeTable(pSchedule, ref pUnit);
            Assert.Equal(new[] { 10, 11 }, fnHours());
            Assert.Empty(pUnit.m_ProgressTimeTable.m_lstOneDayItem[0].m_lstTrackIDItem[0].m_DailyItem.m_lstHourlyItem[10].m_lstProgressItem);
        }

        /// <summary>
        /// Texts are loaded from the written site while it exists and are still used after it is
        /// disposed. NO_HDD_2 is filled in with the NAS address, retry period and counters and then
        /// followed by the text for m_nRecStatus2. ROLLBACK has no text, so its enum name is shown
        /// as is.
        /// </summary>
        [Fact]
        public void SBLanguage_ShowsTheTextOfEachStatusName()
        {
            using (TestSite site = new TestSite())
            {
                site.Write();
                SBLanguage.SetLanguage(LANGUAGE_TYPE.DEFAULT);
            }
            CameraTimeTableUnit pUnit = new CameraTimeTableUnit();
            Func<REC_STATUS, string> fnText = x => { pUnit.m_nRecStatus = x; return SBLanguage.ConvertRecStatus(pUnit); };
            pUnit.m_strNASIP = "nas";
            pUnit.m_strTryPeriod = "5";
            pUnit.m_strDoNum = "1";
            pUnit.m_strTryNum = "3";
            pUnit.m_nRecStatus2 = REC_STATUS.NO_HDD_3;

            Assert.Equal("Backing up", fnText(REC_STATUS.RECORDING));
            Assert.Equal("Not enough space", fnText(REC_STATUS.ERROR_FULL_HDD));
            Assert.Equal("Wrong backup path", fnText(REC_STATUS.ERROR_NO_HDD));
            Assert.Equal("Retrying network drive (nas, every 5 min, 1/3) Cannot create NAS drive, check setup", fnText(REC_STATUS.NO_HDD_2));
            Assert.Equal("ROLLBACK", fnText(REC_STATUS.ROLLBACK));
            Assert.Equal("Logging in", SBLanguage.ConvertScheduleBackupStatus(SCHEDULE_BACKUP_STATUS.USER_TRY_LOGIN));
            Assert.Equal("Wrong ID", SBLanguage.ConvertSystemManagerErrorCode(700));
        }

        /// <summary>
        /// Eight threads each read the database path 2000 times at once. Any read that comes back
        /// empty counts as lost, and the count must stay zero.
        /// </summary>
        [Fact]
        public void Settings_ReadOnSeveralThreadsAtOnce_AreNeverLost()
        {
            using (TestSite site = new TestSite())
            {
                site.Write();
                int nLost = 0;
                Thread[] arrThread = Enumerable.Range(0, 8).Select(x => new Thread(() =>
                {
                    for (int i = 0; i < 2000; i++)
                    {
                        if (CommUtil.GetDBPath() == "")
                        {
                            Interlocked.Increment(ref nLost);
                        }
                    }
                })).ToArray();
                Array.ForEach(arrThread, x => x.Start());
                Array.ForEach(arrThread, x => x.Join());
                Assert.Equal(0, nLost);
            }
        }

        /// <summary>
        /// Repeated reads return the same cached SaveInfo object until the file's write time
        /// changes. The write time is moved a minute ahead so the rewritten file counts as newer
        /// even when it is saved within the same timestamp.
        /// </summary>
        [Fact]
        public void Config_IsReadAgainWhenTheFileChanges()
        {
            using (TestSite site = new TestSite())
            {
                site.Write();
                SaveInfo pInfo = XMLSchedule.GetSBOptionOnly();
                Assert.Equal(TestSite.Camera2Uuid, pInfo.m_lstBackupList[0].m_lstCameraUuid[1]);
                Assert.Same(pInfo, XMLSchedule.GetSBOptionOnly());

                string strFile = Path.Combine(site.m_strFolder, "System", "ScheduleBackup.xml");
                File.WriteAllText(strFile, File.ReadAllText(strFile).Replace("List1", "Renamed"));
                File.SetLastWriteTime(strFile, DateTime.Now.AddMinutes(1));
                Assert.Equal("Renamed", XMLSchedule.GetSBOptionOnly().m_lstBackupList[0].m_strBackupListName);
            }
        }
    }
}
