using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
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
        [Fact]
        public void Start_LogsInAndCreatesTheRecordControls()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();

                Assert.Equal(SCHEDULE_BACKUP_STATUS.USER_LOGIN_SUCCESS, ScheduleBackupStatus.Instance.GetStatus());
                Assert.Equal(new[] { TestSite.Camera1Uuid, TestSite.Camera2Uuid }, site.Controls[0].m_lstTTUnit.Select(x => x.m_Camera.Uuid));
            }
        }

        [Fact]
        public void ScheduledBackup_CopiesTheScheduledHoursOfTheChosenTypeOfBothCameras()
        {
            using (TestSite site = new TestSite())
            {
                site.Start();
                TestSite.WaitFor(() => site.Controls[0].GoFlag == false, "the backup to finish");

                Assert.Equal(new[] { site.FileName("Cam1", "100000", "100158"), site.FileName("Cam2", "110000", "110158") }, site.BackupFiles().OrderBy(x => x));
                Assert.True(File.Exists(Path.Combine(site.m_strFolder, "System", "ScheduleBackup_ProgressTTUnit.xml")));
            }
        }
    }
}
