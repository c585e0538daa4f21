using System;
using ScheduleBackupControl;

namespace SBService
{
    /// <summary>Runs the schedule-backup service until Enter or the end of its input.</summary>
    internal static class Program
    {
        private static void Main()
        {
            SystemControl.RegisterCallBack(Console.WriteLine);
            BackupControl pControl = new BackupControl();
            pControl.StartService();
            Console.ReadLine();
            pControl.Release();
        }
    }
}
