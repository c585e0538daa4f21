/*
 * Starts the whole backup service on a per-test TestSite and checks what it produces: backup
 * files, the progress file, counted log lines and status rows. Most tests call Start, wait until
 * every record control's GoFlag is false, then change the site, config, registry or drives and
 * wait for the reaction. The nested Client talks to the service's TCP configuration server with
 * one XML SBRequest per line. ScheduleBackupStatus.Instance and SBLanguage are static, so their
 * state is shared across the service and these tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.Channels;
using SBCommonLib;
using ScheduleBackupControl;
using XTile;
using Xunit;

namespace Tests
{
    /// <summary>The service's jobs, run as the start runs it, against the stand-ins and a site of the test's own.</summary>
    public class ServiceTests
    {
        /// <summary>
        /// Log text written once per service start; counting it shows how many times the device
        /// list has been started.
        /// </summary>
        private const string START_MARK = "m_DeviceListCtrl.StartService(); 시작";

        /// <summary>A configuration client of the mini server.</summary>
        private sealed class Client : IDisposable
        {
            /// <summary>
            /// Connects in the field initializer, so creating a Client throws SocketException when
            /// nothing listens on the port, which PauseResumeStopAndRelease relies on.
            /// </summary>
            public TcpClient m_Client = new TcpClient("localhost", TestSite.PORT);
            private StreamReader m_Reader;
            private StreamWriter m_Writer;

            public Client()
            {
                // A 20-second read timeout makes a missing reply fail Receive with an IOException
                // instead of hanging the test.
                m_Client.ReceiveTimeout = 20000;
                m_Reader = new StreamReader(m_Client.GetStream());
                m_Writer = new StreamWriter(m_Client.GetStream());
                // Flushes each request line as soon as it is written, since the server reads line
                // by line.
                m_Writer.AutoFlush = true;
            }

            public void Send(SB_CMD_TYPE nCmd, int nResType = 0)
            {
                // The command enum is written by name through string concatenation; only the
                // command and result type are filled in.
                m_Writer.WriteLine("<SBRequest><m_nCmdType>" + nCmd + "</m_nCmdType><m_nResType>" + nResType + "</m_nResType></SBRequest>");
            }

            public SBRequest Receive()
            {
                // Each reply is expected to be one line holding a complete SBRequest XML document.
                return (SBRequest)new XmlSerializer(typeof(SBRequest)).Deserialize(new StringReader(m_Reader.ReadLine()));
            }

            public void Dispose()
            {
                m_Client.Close();
            }
        }

        /// <summary>
        /// Finished means every record control's GoFlag is false; with no controls the condition
        /// holds at once.
        /// </summary>
        private static void WaitFinished(TestSite site)
        {
            TestSite.WaitFor(() => site.Controls.TrueForAll(x => x.GoFlag == false), "the backup to finish");
        }

        [Fact]
        public void Start_LogsInAndCreatesTheRecordControls()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();

                Assert.Equal(SCHEDULE_BACKUP_STATUS.USER_LOGIN_SUCCESS, ScheduleBackupStatus.Instance.GetStatus());
                // The first control's units must list Cam1 and Cam2 in the order the backup list
                // gives them.
                Assert.Equal(new[] { TestSite.Camera1Uuid, TestSite.Camera2Uuid }, site.Controls[0].m_lstTTUnit.Select(x => x.m_Camera.Uuid));
            }
        }

        [Fact]
        public void ScheduledBackup_CopiesTheScheduledHoursOfTheChosenTypeOfBothCameras()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();
                WaitFinished(site);

                // Only these two recordings may be copied: Cam1 from 10:00:00 to 10:01:59 and Cam2
                // from 11:00:00 to 11:01:59. A progress file must be saved alongside.
                Assert.Equal(new[] { site.FileName("Cam1", "100000", "100159"), site.FileName("Cam2", "110000", "110159") }, site.BackupFiles().OrderBy(x => x));
                Assert.True(File.Exists(Path.Combine(site.m_strFolder, "System", "ScheduleBackup_ProgressTTUnit.xml")));
            }
        }

        [Fact]
        public void ScheduleWindow_WhenItPassesTheBackupRunsAgainForTheNextWindow()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();
                WaitFinished(site);
                // Counts backups that have already started, so only a new start after the window
                // is pushed into the past counts.
                int nBackups = site.CountLog("Start Backup ");
                // Moving the expected maximum a minute into the past makes the current window
                // count as passed, which should start a backup for the next one.
                site.Controls[0].TTUnit.m_ProgressTimeTable.m_ExpectMaxDt = DateTime.Now.AddMinutes(-1);
                TestSite.WaitFor(() => site.CountLog("Start Backup ") > nBackups, "the next window's backup", 60);
            }
        }

        [Fact]
        public void MiniServer_SendsStatusRowsFromStartUntilStop()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();
                WaitFinished(site);
                using (Client pClient = new Client())
                {

                    // After SBSTART the server sends a row per camera whose name reads as the
                    // camera name, then host and port in brackets with a trailing space. Each row
                    // carries the list name, a daily schedule text and the finished status.
                    pClient.Send(SB_CMD_TYPE.SB_CMD_REQ_SBSTART);
                    SBRequest pStatus = pClient.Receive();
                    Assert.Equal(SB_CMD_TYPE.REQUEST, pStatus.m_nCmdType);
                    Assert.Equal(new[] { "Cam1 (localhost:4520) ", "Cam2 (localhost:4520) " }, pStatus.m_SBStatusList.Select(x => x.m_strCameraName));
                    Assert.All(pStatus.m_SBStatusList, x => Assert.Equal("List1", x.m_strListName));
                    Assert.All(pStatus.m_SBStatusList, x => Assert.StartsWith("Daily(", x.m_strSchedule));
                    Assert.Equal("Backup finished", pStatus.m_SBStatusList[0].m_strStatus);

                    pClient.Send(SB_CMD_TYPE.SB_CMD_REQ_SBSTOP);
                    // After SBSTOP no further row must arrive, so a shorter timeout ends the wait
                    // with an IOException.
                    pClient.m_Client.ReceiveTimeout = 7000;
                    Assert.Throws<IOException>(() => pClient.Receive());
                }
            }
        }

        [Fact]
        public void ClientCommands_ChangeLanguageAndCameraNameAndRestartOnceAndReinit()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();
                WaitFinished(site);
                using (Client pClient = new Client())
                {

                    // A language change to Korean followed by UPDATE_OPTION 1 must show the other
                    // camera name and the Korean finished text in the next status row.
                    pClient.Send(SB_CMD_TYPE.SB_CMD_USER_CHANGE_LANGUAGE, (int)LANGUAGE_TYPE.KOREAN);
                    pClient.Send(SB_CMD_TYPE.SB_CMD_UPDATE_OPTION, 1);
                    pClient.Send(SB_CMD_TYPE.SB_CMD_REQ_SBSTART);
                    SBStatusList pRow = pClient.Receive().m_SBStatusList[0];
                    Assert.Equal("Entrance (localhost:4520) ", pRow.m_strCameraName);
                    Assert.Equal("백업 완료", pRow.m_strStatus);
                    pClient.Send(SB_CMD_TYPE.SB_CMD_REQ_SBSTOP);

                    RecordControl pBefore = site.Controls[0];
                    int nStarts = site.CountLog(START_MARK);
                    // Two restart commands in a row must lead to only one new start, checked by
                    // the start-log count after a six-second wait.
                    pClient.Send(SB_CMD_TYPE.SB_CMD_RESTART_CMS);
                    pClient.Send(SB_CMD_TYPE.SB_CMD_RESTART_CMS);
                    TestSite.WaitFor(() => site.Controls.Count == 1 && site.Controls[0] != pBefore, "the restart");
                    Thread.Sleep(6000);
                    Assert.Equal(nStarts + 1, site.CountLog(START_MARK));

                    // Re-init starts the service once more, and the language is afterwards
                    // LANG_ENG.
                    pClient.Send(SB_CMD_TYPE.SB_CMD_SCHEDULEBACKUP_INIT);
                    TestSite.WaitFor(() => site.CountLog(START_MARK) == nStarts + 2, "the re-init");
                    Assert.Equal(LANGUAGE_TYPE.LANG_ENG, SBLanguage.m_nLngType);
                }
            }
        }

        /// <summary>
        /// With auto delete on, files older than the limit whose names match the backup pattern are
        /// deleted. That covers the 40-day .sec file and its .exe player. The one-day file and the
        /// oddly named notes.sec stay. Once the option is off and saved, an old file survives. A
        /// list whose location is never created is placed first, ahead of List1.
        /// </summary>
        [Fact]
        public void AutoDelete_DeletesOldBackupFilesOnlyWhenOn()
        {
            using (TestSite site = new TestSite())
            {
                site.m_SaveInfo.m_bIsUseAutoDelete = true;
                SBBackupList pGone = new SBBackupList();
                pGone.m_nBackupListUID = 2;
                pGone.m_strBackupLocation = Path.Combine(site.m_strFolder, "gone");
                site.m_SaveInfo.m_lstBackupList.Insert(0, pGone);
                site.Start();
                string strFolder = Path.Combine(site.NasFolder, "List1", "20200101");
                Directory.CreateDirectory(strFolder);
                string strOld = Path.Combine(strFolder, "XRN_Cam1(localhost)_20200101_100000_100100.sec");
                string strOldPlayer = Path.ChangeExtension(strOld, ".exe");
                string strNew = Path.Combine(strFolder, "XRN_Cam1(localhost)_20200101_110000_110100.sec");
                string strOther = Path.Combine(strFolder, "notes.sec");
                foreach (string strFile in new[] { strOld, strOldPlayer, strNew, strOther })
                {
                    File.WriteAllText(strFile, "x");
                    File.SetLastWriteTime(strFile, DateTime.Now.AddDays(strFile == strNew ? -1 : -40));
                }

                site.Centre.Request_DeleteOldFiles();
                Assert.Equal(new[] { strOther, strNew }, Directory.GetFiles(strFolder).OrderBy(x => x));

                site.m_SaveInfo.m_bIsUseAutoDelete = false;
                XMLSchedule.SaveSBOption(site.m_SaveInfo);
                File.WriteAllText(strOld, "x");
                File.SetLastWriteTime(strOld, DateTime.Now.AddDays(-40));
                site.Centre.Request_DeleteOldFiles();
                Assert.True(File.Exists(strOld));
            }
        }

        /// <summary>
        /// A minimum free space of 4000000 leaves too little room, so each completed backup reports
        /// not enough space and nothing is copied. DeleteOldFileFromBackupPath then returns false
        /// and removes the pattern-named .sec, .exe and .avi files, keeping notes.avi. With the
        /// minimum at 0 it returns true and deletes nothing.
        /// </summary>
        [Fact]
        public void LowDisk_ShowsNotEnoughSpace_AndOverwriteDeletesBackupFiles()
        {
            using (TestSite site = new TestSite())
            {
                site.m_SaveInfo.m_nMinFreeSpace = 4000000;
                List<string> lstStatus = new List<string>();
                // Takes the status text at each BackupComplete log line, because the status may
                // change again by the time the test checks it.
                site.m_OnLog = x => { if (x.StartsWith("<!-- BackupComplete")) lstStatus.Add(SBLanguage.ConvertRecStatus(site.Controls[0].TTUnit)); };
                site.Start();
                WaitFinished(site);
                Assert.Contains(SBLanguage.m_strNotEnoughSpace, lstStatus);
                Assert.Empty(site.BackupFiles());

                string strBackup = Path.Combine(site.m_strFolder, "local");
                Func<string[]> fnMakeFiles = () =>
                {
                    string[] arrFile = new[] { "20200101\\XRN_Cam1(x)_20200101_100000_100100.sec", "20200101\\XRN_Cam1(x)_20200101_100000_100100.exe", "20200102\\XRN_Cam1(x)_20200102_100000_100100.avi", "20200102\\notes.avi" };
                    foreach (string strFile in arrFile)
                    {
                        // The table uses backslashes; they are turned into forward slashes so
                        // Path.Combine yields a path on either separator style.
                        string strPath = Path.Combine(strBackup, strFile.Replace('\\', '/'));
                        Directory.CreateDirectory(Path.GetDirectoryName(strPath));
                        File.WriteAllText(strPath, "x");
                        File.SetLastWriteTime(strPath, DateTime.Now.AddDays(strFile.Contains("notes") ? 0 : -1));
                    }
                    return arrFile;
                };
                fnMakeFiles();
                Assert.False(SystemControl.DeleteOldFileFromBackupPath(strBackup, ""));
                Assert.Equal(new[] { Path.Combine(strBackup, "20200102", "notes.avi") }, Directory.GetFiles(strBackup, "*", SearchOption.AllDirectories));

                site.m_SaveInfo.m_nMinFreeSpace = 0;
                XMLSchedule.SaveSBOption(site.m_SaveInfo);
                int nFiles = fnMakeFiles().Length;
                Assert.True(SystemControl.DeleteOldFileFromBackupPath(strBackup, ""));
                Assert.Equal(nFiles, Directory.GetFiles(strBackup, "*", SearchOption.AllDirectories).Length);
            }
        }

        [Fact]
        public void Nas_WrongPasswordRetriesWithThePasswordError_RightOneMapsTheDrive()
        {
            using (TestSite site = new TestSite())
            {
                site.List.m_strNasPW = "wrong";
                site.Start();
                // The expected text is the NAS retry message for the site's NAS folder and the
                // given counters, followed by the CMS cannot-log-in text. The wrong password must
                // end in that message, then the job stops without copying anything.
                string strLastTry = string.Format(SBLanguage.m_strTryCreateBackupSpace, site.NasFolder, "0", "1", "2") + " " + Language.GetInstance().GetText("IDS_CMS_CANNOT_LOGIN");
                TestSite.WaitFor(() => SBLanguage.ConvertRecStatus(site.Controls[0].TTUnit) == strLastTry, "the last try");
                WaitFinished(site);
                Assert.Empty(site.BackupFiles());
            }
            using (TestSite site = new TestSite())
            {
                List<string> lstMapped = new List<string>();
                // With the right password the drive list is read when the new NAS drive is logged,
                // and Z: must be among the mapped drives.
                site.m_OnLog = x => { if (x.StartsWith("Create New NAS Drive")) lstMapped.AddRange(NasCtrlClass.GetNetworkDrive()); };
                site.Start();
                WaitFinished(site);
                Assert.Contains("Z:", lstMapped);
            }
        }

        [Fact]
        public void LoginFailure_ShowsTheCmsErrorAndRestartsAfterFiveMinutes()
        {
            using (TestSite site = new TestSite())
            {
                site.m_SaveInfo.m_strPassword = "wrong";
                // A wrong CMS password sets the shared status to ERROR, and the status row's login
                // text must show the CMS wrong-password reason.
                site.Start(0);
                TestSite.WaitFor(() => ScheduleBackupStatus.Instance.GetStatus() == SCHEDULE_BACKUP_STATUS.ERROR, "the login to fail");
                SBRequest pStatus = null;
                site.m_Control.GetStatus(1000, x => pStatus = x);
                Assert.Equal("Cannot log in Wrong password", pStatus.m_SBStatusList[0].m_strLoginStatus);

                int nStarts = site.CountLog(START_MARK);
                // Backdating the private last-login-try time by five minutes makes the retry
                // interval count as elapsed without waiting for it.
                TestSite.SetField(site.Centre, "m_dtTryLoginTime", DateTime.Now.AddMinutes(-5));
                TestSite.WaitFor(() => site.CountLog(START_MARK) > nStarts, "the restart", 40);
            }
        }

        [Fact]
        public void PauseResumeStopAndRelease()
        {
            using (TestSite site = new TestSite())
            {
                // The job is held before search authority so pausing and resuming happen while it
                // has work left. Pausing shows Paused; releasing the hold and resuming copies both
                // files. Stopping removes all controls, and after Release no client can connect.
                site.StartWaiting();
                site.m_Control.PauseService();
                Assert.Equal("Paused", SBLanguage.ConvertRecStatus(site.Controls[0].TTUnit));

                site.HoldSearchAuthority(false);
                site.m_Control.ResumeService();
                TestSite.WaitFor(() => site.BackupFiles().Length == 2, "the resumed backup");

                site.m_Control.StopService();
                Assert.Empty(site.Controls);
                site.m_Control.Release();
                // Cleared after Release so the control is not used again.
                site.m_Control = null;
                Assert.Throws<SocketException>(() => new Client());
            }
        }

        /// <summary>
        /// Saving a schedule moved to 12:00 restarts the backup, which then copies the 12:00
        /// recording. Deleting all schedules leaves every unit SCHEDULE_LOST and the control
        /// stopped. After the window is pushed into the past, at least two more timer log lines
        /// show the schedule timer still runs.
        /// </summary>
        [Fact]
        public void ScheduleEvents_RestartOnTheChangedScheduleAndLoseTheDeletedOne()
        {
            using (TestSite site = new TestSite())
            {
                site.AddRecording(TestSite.Camera1Uuid, "12:00:00", "12:00:59", RECORD_TYPE.REGULAR);
                site.Start();
                WaitFinished(site);

                site.m_Site.m_lstSchedule[0] = TestSite.NewDailySchedule(TestSite.ScheduleUuid, 12, 12);
                site.SaveSite();
                TestSite.WaitFor(() => File.Exists(site.FileName("Cam1", "120000", "120059")), "the backup on the new schedule");

                WaitFinished(site);
                site.m_Site.m_lstSchedule.Clear();
                site.SaveSite();
                TestSite.WaitFor(() => site.Controls[0].m_lstTTUnit.TrueForAll(x => x.m_nRecStatus == REC_STATUS.SCHEDULE_LOST), "the schedule to be lost");
                Assert.False(site.Controls[0].GoFlag);

                site.Controls[0].TTUnit.m_ProgressTimeTable.m_ExpectMaxDt = DateTime.Now.AddMinutes(-1);
                int nTicks = site.CountLog("타이머 돌고 있는 중");
                TestSite.WaitFor(() => site.CountLog("타이머 돌고 있는 중") >= nTicks + 2, "the schedule timer to go on");
            }
        }

        /// <summary>
        /// Hour 10 alone is first copied as one file from 10:00:00 to 10:59:59. Widening the
        /// schedule to 11 then adds only the part of the recording after that hour, from 11:00:01
        /// to 11:05:00, so the backup holds exactly two files.
        /// </summary>
        [Fact]
        public void ScheduleEvents_WidenedAfterTheBackupCopiesOnlyTheNewHour()
        {
            using (TestSite site = new TestSite())
            {
                site.m_Site.m_lstSchedule[0] = TestSite.NewDailySchedule(TestSite.ScheduleUuid, 10, 10);
                site.AddRecording(TestSite.Camera1Uuid, "10:20:00", "10:20:59", RECORD_TYPE.REGULAR);
                site.AddRecording(TestSite.Camera1Uuid, "10:50:00", "11:05:00", RECORD_TYPE.REGULAR);
                site.List.m_lstCameraUuid.Remove(TestSite.Camera2Uuid);
                site.Start();
                WaitFinished(site);

                site.m_Site.m_lstSchedule[0] = TestSite.NewDailySchedule(TestSite.ScheduleUuid, 10, 11);
                site.SaveSite();
                TestSite.WaitFor(() => site.BackupFiles().Length == 2, "the backup of the new hour");
                WaitFinished(site);
                Assert.Equal(new[] { site.FileName("Cam1", "100000", "105959"), site.FileName("Cam1", "110001", "110500") }, site.BackupFiles().OrderBy(x => x));
            }
        }

        /// <summary>
        /// Renaming a camera restarts the service with both units. Deleting the second camera
        /// restarts it with Cam1 only and also removes that camera from the saved backup list.
        /// </summary>
        [Fact]
        public void DeviceEvents_RestartTheServiceWithoutTheDeletedCamera()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();
                RecordControl pBefore = site.Controls[0];
                site.m_Site.m_lstCamera[0].Name2 = "Gate";
                site.SaveSite();
                TestSite.WaitFor(() => site.Controls.Count == 1 && site.Controls[0] != pBefore, "the restart");
                Assert.Equal(2, site.Controls[0].m_lstTTUnit.Count);

                pBefore = site.Controls[0];
                site.m_Site.m_lstCamera.RemoveAt(1);
                site.SaveSite();
                TestSite.WaitFor(() => site.Controls.Count == 1 && site.Controls[0] != pBefore, "the restart");
                Assert.Equal(new[] { TestSite.Camera1Uuid }, site.Controls[0].m_lstTTUnit.Select(x => x.m_Camera.Uuid));
                Assert.Equal(new[] { TestSite.Camera1Uuid }, XMLSchedule.GetSBOptionOnly().m_lstBackupList[0].m_lstCameraUuid);
            }
        }

        [Fact]
        public void LanguageEvent_RestartsTheServiceWithoutTheSavedProgress()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();
                WaitFinished(site);
                RecordControl pBefore = site.Controls[0];
                int nBackups = site.CountLog("Start Backup ");
                // Changing the language in the registry must restart the service and start a
                // backup again, although the previous backup had already finished.
                site.SetRegistry("COMMON", "Language", (int)LANGUAGE_TYPE.KOREAN);
                TestSite.WaitFor(() => site.Controls.Count == 1 && site.Controls[0] != pBefore, "the restart");
                TestSite.WaitFor(() => site.CountLog("Start Backup ") > nBackups, "the backup anew");
            }
        }

        /// <summary>
        /// Listing the recorder as disconnected must show Device disconnected. Clearing the list,
        /// with the hold released, must resume the backup until both files exist.
        /// </summary>
        [Fact]
        public void ConnectionEvents_PauseAndResumeTheBackup()
        {
            using (TestSite site = new TestSite())
            {
                site.StartWaiting();
                site.m_Site.m_lstDisconnectedRecorder.Add(TestSite.RecorderUuid);
                site.SaveSite();
                TestSite.WaitFor(() => SBLanguage.ConvertRecStatus(site.Controls[0].TTUnit) == "Device disconnected", "the pause");

                site.HoldSearchAuthority(false);
                site.m_Site.m_lstDisconnectedRecorder.Clear();
                site.SaveSite();
                TestSite.WaitFor(() => site.BackupFiles().Length == 2, "the resumed backup");
            }
        }

        /// <summary>
        /// List2 points to a schedule Guid that has no schedule object, so Cam2's control stays
        /// READY. After its units are reset, an added drive starts only the control that has a
        /// schedule. A removed drive rebuilds the drive list, which must replace the preset entry
        /// and here comes out empty.
        /// </summary>
        [Fact]
        public void Drives_AddedStartsReadyControlsWithASchedule_RemovedRenewsTheDriveList()
        {
            using (TestSite site = new TestSite())
            {
                SBBackupList pList2 = new SBBackupList();
                pList2.m_nBackupListUID = 2;
                pList2.m_strBackupListName = "List2";
                pList2.m_strBackupLocation = "Y:\\";
                pList2.m_ScheduleUuid = Guid.NewGuid();
                pList2.m_lstCameraUuid.Add(TestSite.Camera2Uuid);
                site.List.m_lstCameraUuid.Remove(TestSite.Camera2Uuid);
                site.m_SaveInfo.m_lstBackupList.Add(pList2);
                site.Start(2);
                RecordControl pScheduled = site.Controls.Find(x => x.CamUID == TestSite.Camera1Uuid);
                RecordControl pUnscheduled = site.Controls.Find(x => x.CamUID == TestSite.Camera2Uuid);
                WaitFinished(site);
                Assert.Equal(REC_STATUS.READY, pUnscheduled.TTUnit.m_nRecStatus);

                pScheduled.InitTTUnits();
                site.m_Control.HandleAddDrive();
                Assert.True(pScheduled.GoFlag);
                Assert.False(pUnscheduled.GoFlag);

                TestSite.SetField(site.Centre, "m_lstSCSIDrive", new List<string> { "Q:" });
                site.m_Control.HandleRemoveDrive();
                Assert.Empty(TestSite.Field<List<string>>(site.Centre, "m_lstSCSIDrive"));
            }
        }

        [Fact]
        public void DigitalSignature_SignsTheFilesWithTheCertificateFromTheCms()
        {
            using (TestSite site = new TestSite())
            {
                site.List.m_bUseDigitSignature = true;
                site.Start();
                WaitFinished(site);

                // Each signed file holds the content, the ASCII marker SIGN, four more bytes and
                // then the signature, whose length is the key size in bytes. For a 2048-bit key
                // that is 256 bytes, so the content ends 264 bytes before the file's end. The
                // signature must verify as SHA-256 with PKCS#1 padding over the content alone.
                X509Certificate2 pCert = new X509Certificate2(Path.Combine(site.m_strFolder, "SSMCert.pfx"), "admin1234");
                RSA pKey = pCert.GetRSAPublicKey();
                int nSignature = pKey.KeySize / 8;
                Assert.Equal(2, site.BackupFiles().Length);
                foreach (string strFile in site.BackupFiles())
                {
                    byte[] pBytes = File.ReadAllBytes(strFile);
                    int nContent = pBytes.Length - nSignature - 8;
                    Assert.Equal("SIGN", System.Text.Encoding.ASCII.GetString(pBytes, nContent, 4));
                    Assert.True(pKey.VerifyData(pBytes.Take(nContent).ToArray(), pBytes.Skip(nContent + 8).ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                }
            }
            using (TestSite site = new TestSite())
            {
                site.List.m_bUseDigitSignature = true;
                site.List.m_lstCameraUuid.Remove(TestSite.Camera2Uuid);
                // Without a certificate file the backup must still write Cam1's file unsigned,
                // with a longer wait allowed.
                site.m_Site.m_strCertificateFile = "";
                site.Start();
                TestSite.WaitFor(() => File.Exists(site.FileName("Cam1", "100000", "100159")), "the backup without the certificate", 45);
            }
        }

        /// <summary>
        /// A failed MEDIA_OPEN answer must lead to a new search-authority step, seen at a Step2.
        /// log line while the status is MEDIA_OPEN_FAIL. A failed SEARCH_TIMELINE answer must set
        /// RECONNECT_FAIL.
        /// </summary>
        [Fact]
        public void FailedAnswers_MediaOpenAsksSearchAuthorityAgain_TimelineSearchFailsToReconnect()
        {
            using (TestSite site = new TestSite())
            {
                site.StartWaiting();
                RecordControl pControl = site.Controls[0];
                List<REC_STATUS> lstAtAuthority = new List<REC_STATUS>();
                // Records the unit status at each search-authority log line, because the status
                // moves on afterwards.
                site.m_OnLog = x => { if (x.StartsWith("Step2. ")) lstAtAuthority.Add(pControl.TTUnit.m_nRecStatus); };

                RequestObj pMediaOpen = new RequestObj(REQ_TYPE.MEDIA_OPEN);
                pMediaOpen.m_nResCode = RES_CODE.FAIL;
                pMediaOpen.m_nNodeUuid = TestSite.Camera1Uuid;
                pMediaOpen.m_lstData.Add(new MediaReq());
                site.CmsInput.OnResponse(pMediaOpen);
                TestSite.WaitFor(() => lstAtAuthority.Contains(REC_STATUS.MEDIA_OPEN_FAIL), "a new search-authority request");

                RequestObj pTimeline = new RequestObj(REQ_TYPE.SEARCH_TIMELINE);
                pTimeline.m_nResCode = RES_CODE.FAIL;
                pTimeline.m_nNodeUuid = TestSite.Camera1Uuid;
                site.CmsInput.OnResponse(pTimeline);
                TestSite.WaitFor(() => pControl.TTUnit.m_nRecStatus == REC_STATUS.RECONNECT_FAIL, "the reconnect failure");
            }
        }

        [Fact]
        public void TestHooks_Test2StopsAndSaves_DailyScheduleCoversEveryHour()
        {
            using (TestSite site = new TestSite())
            {
                site.StartWaiting();
                string strProgress = Path.Combine(site.m_strFolder, "System", "ScheduleBackup_ProgressTTUnit.xml");
                Assert.False(File.Exists(strProgress));
                // Test2 must stop the running job and save the progress file, which did not exist
                // before.
                site.m_Control.Test2();
                Assert.False(site.Controls[0].GoFlag);
                Assert.True(File.Exists(strProgress));

                // After TestDailyScheduleInfo and a restart, the schedule must be daily, and each
                // day's first entry must span 23:59:59, from the start to the end of the day.
                site.m_Control.TestDailyScheduleInfo();
                site.m_Control.StopService();
                site.m_Control.StartService();
                TestSite.WaitFor(() => site.Controls.Count == 1, "the restart");
                ScheduleInfo pSchedule = site.Controls[0].TTUnit.GetScheduleInfo;
                Assert.Equal(ScheduleInfo.TIME_CYCLE.DAILY, pSchedule.m_nTimeCycle);
                Assert.All(pSchedule.m_lstSchedule, x => Assert.Equal(new TimeSpan(23, 59, 59), x.m_lstSchedule[0].EndTime - x.m_lstSchedule[0].StartTime));
            }
        }
    }
}
