/*
 * Static helpers for a scheduled backup service. They keep a backup folder within its free-space
 * and age limits by deleting video files from its eight-digit date folders, oldest first, and they
 * decide which hours of a camera's device time table still need backup. Scheduling runs
 * SetArrayDeviceTimeTable, then SetSchedule, then ReScheduleDaily or ReScheduleWeekly, which call
 * CompareSchedule for each hour; a hit rewrites the 24-row table through SetScheduleTimeTable.
 * GetExpectMinDt and GetExpectMaxDt give the window outside which stored progress is reset.
 * PrintDebug sends messages to trace, the log manager and one shared static callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using CommonLib;
using CommonLib.Channels;
using DllSystemMan;
using DllDataMan;
using ScheduleBackupControl;
using SBCommonLib;
using LogLib;
using XTile;
using System.Management;
using DllMediaMan;
using System.Threading;

namespace ScheduleBackupControl
{
    /// <summary>
    /// All members are static, so every caller shares the registered callback and the public flags.
    /// </summary>
    public class SystemControl
    {
        /// <summary>
        /// Signature a host registers to receive each debug message as plain text.
        /// </summary>
        public delegate void CALLBACK(string msg);
        /// <summary>
        /// Win32 call that reports available-to-caller, total and total-free byte counts for the
        /// volume holding the given directory or share path; only the total-free count is read
        /// here.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern int GetDiskFreeSpaceEx(string lpDirectoryName,
            out ulong lpFreeBytesAvailable,
            out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);
        
        /// <summary>
        /// Replaces any earlier callback, so only one receiver is active at a time; passing null
        /// stops forwarding.
        /// </summary>
        public static void RegisterCallBack(CALLBACK _callback)
        {
            m_callBack = _callback;
        }

        /// <summary>
        /// Written by RegisterCallBack and read on every PrintDebug call; null means no forwarding.
        /// </summary>
        public static CALLBACK m_callBack = null;
        /// <summary>
        /// Writes the message to the trace listeners, then to the backup log category, then to the
        /// callback if one is set, in that order.
        /// </summary>
        public static void PrintDebug(string Msg)
        {
            Trace.WriteLine(Msg);
            LogManager.OutputDebugString(Msg, SUB_LOG_TYPE.SLT_BACKUP);
            if (m_callBack != null)
            {
                m_callBack(Msg);
            }
        }
        public static bool m_bIsViewCamName2 = false;
        /// <summary>
        /// Reports whether a file can't be opened for exclusive read/write right now. Any exception
        /// counts as "in use", so a missing or permission-denied file also returns true and is
        /// skipped by both deletion loops.
        /// </summary>
        public static bool IsFileUsed(FileInfo f)
        {
            FileStream stream = null;
            try
            {
                // FileShare.None makes the open fail while any other handle to the file is open,
                // which is the actual lock test.
                stream = f.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch
            {
                if (stream != null)
                    stream.Close();
                // Both exits pause 2 ms, so scanning N files costs at least 2·N ms.
                System.Threading.Thread.Sleep(2);
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            System.Threading.Thread.Sleep(2);
            return false;
        }
        public static bool IsPrint = false;
        /// <summary>
        /// Frees space by deleting the oldest backup files until CheckFreeSpace passes. Date
        /// folders are visited in ascending numeric order, and files in each folder by creation
        /// time, oldest first. Returns true as soon as a folder pass ends with enough space.
        /// Returns false if every folder is processed without reaching the limit, if no date
        /// folders exist, or if any exception occurs.
        /// </summary>
        public static bool DeleteOldFileFromBackupPath(string strPath, string strNetworkPath)
        {
            try
            {
                // Eight-digit numeric subfolders in ascending order, so lower-numbered folders are
                // emptied first.
                List<string> lstPath = GetSubBackupLocation(strPath);
                bool bIsPoss = false;
                for (int i = 0; i < lstPath.Count; i++)
                {
                    DirectoryInfo dir = new DirectoryInfo(lstPath[i]);
                    if (dir.Exists == false)
                    {
                        dir.Create();
                    }
                    FileInfo[] Files = dir.GetFiles();
                    // Oldest creation time first, so within a folder the earliest recordings go
                    // first.
                    Array.Sort(Files, delegate(FileInfo f1, FileInfo f2) { return f1.CreationTime.CompareTo(f2.CreationTime); });
                    for (int j = 0; j < Files.Length; j++)
                    {
                        FileInfo fileInfo = Files[j];
                        // string.Equals is ordinal and case-sensitive, so ".AVI" or ".Sec" files
                        // are never touched.
                        if (fileInfo.Extension.Equals(".avi") || fileInfo.Extension.Equals(".sec"))
                        {
                            if (IsFileUsed(fileInfo) == true)
                                continue;
                            else
                            {
                                // Checked before each deletion so no more files are removed than
                                // needed; the break only leaves this folder, and the check after
                                // the loop then returns true.
                                if (CheckFreeSpace(strPath, strNetworkPath) == true)
                                {
                                    break;
                                }
                                // Files whose names don't have the expected underscore-separated
                                // layout are kept even when space is short.
                                if (IsValidBackupFile(fileInfo) == false)
                                {
                                    continue;
                                }
                                // A .sec file has an .exe of the same base name; the .exe is
                                // removed first so it isn't left behind.
                                if (fileInfo.Extension.Equals(".sec"))
                                {
                                    string fullName = fileInfo.FullName;
                                    string exeFileName = Path.ChangeExtension(fullName, ".exe");
                                    if (System.IO.File.Exists(exeFileName))
                                    {
                                        System.IO.File.Delete(exeFileName);
                                    }
                                }
                                fileInfo.Delete();
                            }
                        }
                    }
                    // Once a folder pass ends with enough space, the newer folders are not
                    // touched; otherwise the next folder is processed.
                    if (CheckFreeSpace(strPath, strNetworkPath))
                    {
                        bIsPoss = true;
                        break;
                    }
                    else
                    {
                        bIsPoss = false;
                        continue;
                    }
                }
                return bIsPoss;
            }
            catch (Exception e)
            {
                PrintDebug("[ScheduleBackup][DeleteOldFileFromBackupPath][Exception] " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Formats the year padded to four digits and the month and day to two each, giving the
        /// eight-digit name that GetSubBackupLocation accepts.
        /// </summary>
        public static string ConvFolderName(SYSTEM_TIME target)
        {
            string strFolderName = string.Format("{0:d04}{1:d02}{2:d02}", target.wYear, target.wMonth, target.wDay);
            return strFolderName;
        }

        /// <summary>
        /// Accepts a backup file only when its full name, extension included, splits on '_' into at
        /// least five parts and the extension is .avi, .sec or .exe. For example, "a_b_c_d_e.avi"
        /// gives 5 tokens and passes, while "a_b_c_d.avi" gives 4 tokens, skips both branches and
        /// returns false.
        /// </summary>
        public static bool IsValidBackupFile(FileInfo fileInfo)
        {
            string strFileName = fileInfo.Name;
            string[] strToken = strFileName.Split('_');
            if (strToken.Length <= 3)
            {
                return false;
            }
            else if (strToken.Length >= 5)
            {
                if (fileInfo.Extension.Equals(".avi") || fileInfo.Extension.Equals(".sec") || fileInfo.Extension.Equals(".exe"))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when the target volume's total free bytes are at least the configured minimum in
        /// GiB. The network path is queried when it is non-empty, otherwise the logical path. For
        /// example, m_nMinFreeSpace = 10 gives 10·1024³ = 10,737,418,240 bytes. Any exception
        /// returns false, which makes DeleteOldFileFromBackupPath keep deleting.
        /// </summary>
        public static bool CheckFreeSpace(string strLogicalPath, string strNetworkPath)
        {
            try
            {
                // Creates the directory first so the free-space query has an existing path to
                // resolve.
                ChkBackupLocation(strLogicalPath, strNetworkPath);
                string SrcPath = strLogicalPath;
                ulong freeUserBytes, totalBytes, TotalFreeBytes;
                if (strNetworkPath == "")
                {
                    GetDiskFreeSpaceEx(SrcPath, out freeUserBytes, out totalBytes, out TotalFreeBytes);
                }
                else
                {
                    GetDiskFreeSpaceEx(strNetworkPath, out freeUserBytes, out totalBytes, out TotalFreeBytes);
                }
                ulong Len = XMLSchedule.GetSBOptionOnly().m_nMinFreeSpace;
                // The multiplication is done in ulong, so GiB values well beyond the int range do
                // not wrap.
                Len = Len * 1024 * 1024 * 1024;
                // Compares the total free bytes of the volume, not the bytes available to the
                // calling user.
                if (TotalFreeBytes < Len)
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
        /// Creates the network directory when one is given, otherwise the local one. Every
        /// exception is swallowed, so an unreachable share just leaves the later free-space query
        /// to fail.
        /// </summary>
        public static void ChkBackupLocation(string strPath, string strNetworkLocation)
        {
            try
            {
                if (strNetworkLocation == "")
                {
                    DirectoryInfo BackupDir = new DirectoryInfo(strPath);
                    if (BackupDir.Exists == false)
                    {
                        BackupDir.Create();
                    }
                }
                else
                {
                    DirectoryInfo BackupDir = new DirectoryInfo(strNetworkLocation);
                    if (BackupDir.Exists == false)
                    {
                        BackupDir.Create();
                    }
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Returns full paths of the subfolders whose names are exactly eight characters and parse
        /// as an int, sorted ascending by that number through the SortedList key. A missing root
        /// gives an empty list rather than an exception.
        /// </summary>
        public static List<string> GetSubBackupLocation(string strBackupLocation)
        {
            if (Directory.Exists(strBackupLocation) == false)
            {
                return (new List<string>());
            }
            string[] Paths = System.IO.Directory.GetDirectories(strBackupLocation);
            SortedList sortedList = new SortedList();
            if (Paths == null)
            {
                return (new List<string>());
            }
            for (int i = 0; i < Paths.Length; i++)
            {
                string path = Paths[i];
                DirectoryInfo DirInfo = new DirectoryInfo(path);
                if (DirInfo != null)
                {
                    // Only eight-character names pass, matching the ConvFolderName format; other
                    // folders are ignored entirely.
                    if (DirInfo.Name.Length != 8)
                    {
                        continue;
                    }
                    int value = 0;
                    if (int.TryParse(DirInfo.Name, out value))
                    {
                        sortedList.Add(value, value);
                    }
                }
            }

            List<string> lstSortedPaths = new List<string>();
            for (int i = 0; i < sortedList.Count; i++)
            {
                // The path is rebuilt from the parsed integer value, not from the original folder
                // name.
                string path = strBackupLocation + "\\" + sortedList.GetByIndex(i);
                lstSortedPaths.Add(path);
            }
            return lstSortedPaths;
        }

        /// <summary>
        /// Age-based cleanup, run only when auto-delete is enabled in the options. In every date
        /// folder it deletes unlocked, validly named .avi and .sec files created more than
        /// m_nAutoDeleteDuration days ago, together with any .exe that shares a .sec file's base
        /// name. Any exception ends the whole pass silently.
        /// </summary>
        public static void DeleteOldFile(string strPath)
        {
            if (XMLSchedule.GetSBOptionOnly().m_bIsUseAutoDelete == false)
            {
                return;
            }

            try
            {
                int nAutoDeleteDuration = XMLSchedule.GetSBOptionOnly().m_nAutoDeleteDuration;
                List<string> strPaths = SystemControl.GetSubBackupLocation(strPath);
                for (int k = 0; k < strPaths.Count; k++)
                {
                    DirectoryInfo dir = new DirectoryInfo(strPaths[k]);
                    if (dir.Exists == false)
                    {
                        continue;
                    }
                    FileInfo[] Files = dir.GetFiles();
                    //날짜로 정렬
                    Array.Sort(Files, delegate(FileInfo f1, FileInfo f2) { return f1.CreationTime.CompareTo(f2.CreationTime); });
                    for (int i = 0; i < Files.Length; i++)
                    {
                        FileInfo fileInfo = Files[i];

                        if (fileInfo.Extension.Equals(".avi") || fileInfo.Extension.Equals(".sec"))
                        {
                            if (IsFileUsed(fileInfo) == true)
                                continue;
                            else
                            {
                                // For example, with a duration of 30 the cutoff is now minus 30
                                // days, and only files created strictly before that moment are
                                // removed.
                                if (DateTime.Now.AddDays(nAutoDeleteDuration * -1) > fileInfo.CreationTime && IsValidBackupFile(fileInfo) == true)
                                {
                                    if (fileInfo.Extension.Equals(".sec"))
                                    {
                                        string fullName = fileInfo.FullName;
                                        string exeFileName = Path.ChangeExtension(fullName, ".exe");
                                        if (File.Exists(exeFileName))
                                        {
                                            File.Delete(exeFileName);
                                        }
                                    }
                                    fileInfo.Delete();
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tests whether the day MinDay days from now matches any holiday entry; for example, -1
        /// checks yesterday. Entries are checked in list order and the first match wins. With no
        /// match it returns false and sets result to now plus MinDay, which callers still use as a
        /// date.
        /// </summary>
        public static bool IsHolidaySomeDay(double MinDay, out DateTime result)
        {
            ScheduleInfo scHoliday = HolidayScheduleInfo.GetHolidayScheduleInfo;
            DateTime compareDt = DateTime.Now.AddDays(MinDay);
            for (int i = 0; i < scHoliday.m_lstScheduleDay.Count; i++)
            {
                if (scHoliday.m_lstScheduleDay[i].m_nType == 0)
                {
                    //Holiday mode0 현재 날짜로부터 몇일차이인지 계산함. 월/일을 비교하여 같을 경우 true.
                    if (scHoliday.m_lstScheduleDay[i].m_nHolidayDate.Month == compareDt.Month && scHoliday.m_lstScheduleDay[i].m_nHolidayDate.Day == compareDt.Day)
                    {
                        // Type 0 matches on month and day only, so the stored year is ignored and
                        // the stored date itself is returned.
                        result = scHoliday.m_lstScheduleDay[i].m_nHolidayDate;
                        return true;
                    }
                }
                else if (scHoliday.m_lstScheduleDay[i].m_nType == 1)
                {
                    //Holiday mode1 Holiday 설정 모드. ex)11월 넷째주 일요일을 비교.
                    if (scHoliday.m_lstScheduleDay[i].m_nMonth != 0 && scHoliday.m_lstScheduleDay[i].m_nDayofWeek != 0 && scHoliday.m_lstScheduleDay[i].m_nWeek != 0)
                    {
                        // Finds the configured nth weekday of the month in the compared year, then
                        // compares only its month and day.
                        SYSTEM_TIME time_temp = convert_time_dayofweek(compareDt.Year, (int)scHoliday.m_lstScheduleDay[i].m_nMonth, (int)scHoliday.m_lstScheduleDay[i].m_nWeek, (int)scHoliday.m_lstScheduleDay[i].m_nDayofWeek, compareDt.Hour, 0);
                        if ((int)time_temp.wMonth == compareDt.Month && (int)time_temp.wDay == compareDt.Day)
                        {
                            result = new DateTime((int)time_temp.wYear, (int)time_temp.wMonth, (int)time_temp.wDay, (int)time_temp.wHour, (int)time_temp.wMinute, (int)time_temp.wSecond);
                            return true;
                        }
                    }
                }
                else
                {
                    //Holiday mode2
                    if ((uint)scHoliday.m_lstScheduleDay[i].m_nMonth == compareDt.Month && (uint)scHoliday.m_lstScheduleDay[i].m_nDay == compareDt.Day)
                    {
                        // Other types compare their separate month and day fields, and the result
                        // keeps the current time of day.
                        result = compareDt;
                        return true;
                    }
                }
            }
            result = DateTime.Now.AddDays(MinDay);
            return false;
        }

        /// <summary>
        /// Appends one RECORD_TYPE per enabled event flag in a fixed order. The list is not cleared
        /// first, so calling this twice on the same unit adds duplicates.
        /// </summary>
        public static void GetEventList(SBBackupList list, CameraTimeTableUnit TTUnit)
        {
            if (list.m_bAudioDetect)
                TTUnit.m_lstEvtType.Add(RECORD_TYPE.VIDEO_AUDIO);
            if (list.m_bCont)
                TTUnit.m_lstEvtType.Add(RECORD_TYPE.REGULAR);
            if (list.m_bIV)
                TTUnit.m_lstEvtType.Add(RECORD_TYPE.INTERVAL);
            if (list.m_bManually)
                TTUnit.m_lstEvtType.Add(RECORD_TYPE.MANUAL);
            if (list.m_bMotion)
                TTUnit.m_lstEvtType.Add(RECORD_TYPE.MOTION);
            if (list.m_bSensor)
                TTUnit.m_lstEvtType.Add(RECORD_TYPE.SENSOR);
            if (list.m_bVideoLoss)
                TTUnit.m_lstEvtType.Add(RECORD_TYPE.VIDEO_LOSS);
        }

        /// <summary>
        /// Copies the gap intervals into SYSTEM_TIME form and hands them to the unit for one day
        /// and track. If that track ID is not in the day's list, the method returns without
        /// changing anything; the found index serves only as an existence check.
        /// </summary>
        public static void SetNullData(CameraProgressTimeTableUnit TTUnit, List<ManagedScheduleInfo> lstNull, int hour, int nTrackID, int DateOfWeek, int dst, bool IsTodayDST = false)
        {
            int index = -1;
            for (int j = 0; j < TTUnit.m_lstOneDayItem[DateOfWeek].m_lstTrackIDItem.Count; j++)
            {
                if (TTUnit.m_lstOneDayItem[DateOfWeek].m_lstTrackIDItem[j].m_nTrackID == nTrackID)
                {
                    index = j;
                    break;
                }
            }
            if (index == -1)
            {
                return;
            }
            List<ManagedSystemTime> lstNullTime = new List<ManagedSystemTime>();
            for (int i = 0; i < lstNull.Count; i++)
            {
                ManagedSystemTime temp = new ManagedSystemTime();
                // Milliseconds are dropped; only the date and the hour, minute and second fields
                // carry over.
                temp.StartTime = new SYSTEM_TIME(lstNull[i].StartTime.Year, lstNull[i].StartTime.Month, lstNull[i].StartTime.Day,
                    lstNull[i].StartTime.Hour, lstNull[i].StartTime.Minute, lstNull[i].StartTime.Second, 0);
                temp.EndTime = new SYSTEM_TIME(lstNull[i].EndTime.Year, lstNull[i].EndTime.Month, lstNull[i].EndTime.Day,
                    lstNull[i].EndTime.Hour, lstNull[i].EndTime.Minute, lstNull[i].EndTime.Second, 0);
                lstNullTime.Add(temp);
            }
            TTUnit.SetNullDateTime(DateOfWeek, nTrackID, IsTodayDST, dst, lstNullTime);
        }
        /// <summary>
        /// Computes the gaps, within one clock hour, that no recording covers. Each recording is
        /// first clipped to that hour by whether it starts before, in or after it and ends in or
        /// after it. With IsTodayDST set, only the pieces whose bDST flag equals dst are kept. The
        /// covered seconds are marked in a 3600-slot array, and the uncovered runs are returned.
        /// Only the time of day in the returned values matters, since the date part is a fixed
        /// constant.
        /// </summary>
        public static List<ManagedScheduleInfo> GetNullTimelineInfo(CommonLib.Control.SearchTime search, int hour, int dst, bool IsTodayDST = false)
        {
            List<ManagedScheduleInfo> lstSchedule = new List<ManagedScheduleInfo>();

            for (int i = 0; i < search.m_lstRecData.Count; i++)
            {
                SYSTEM_TIME start = search.m_lstRecData[i].m_tStart;
                SYSTEM_TIME end = search.m_lstRecData[i].m_tEnd;
                // Comparisons use the hour field alone, so a recording is judged only by its start
                // and end hours against the requested hour.
                if (start.wHour < hour && end.wHour == hour)
                {
                    if (IsTodayDST)
                    {
                        if (end.bDST == dst)
                        {
                            ManagedScheduleInfo temp = new ManagedScheduleInfo();
                            temp.StartTime = new DateTime(1987, 1, 1, hour, 0, 0, 0);
                            temp.EndTime = new DateTime(1987, 1, 1, hour, (int)end.wMinute, (int)end.wSecond);
                            lstSchedule.Add(temp);
                        }
                        else if (end.bDST != start.bDST && end.bDST != dst && start.bDST == dst)
                        {
                            ManagedScheduleInfo temp = new ManagedScheduleInfo();
                            temp.StartTime = new DateTime(1987, 1, 1, hour, 0, 0, 0);
                            temp.EndTime = new DateTime(1987, 1, 1, hour, 59, 59);
                            lstSchedule.Add(temp);
                        }
                    }
                    else
                    {
                        ManagedScheduleInfo temp = new ManagedScheduleInfo();
                        temp.StartTime = new DateTime(1987, 1, 1, hour, 0, 0, 0);
                        temp.EndTime = new DateTime(1987, 1, 1, hour, (int)end.wMinute, (int)end.wSecond);
                        lstSchedule.Add(temp);
                    }
                }
                else if (start.wHour == hour && end.wHour > hour)
                {
                    if (IsTodayDST)
                    {
                        if (start.bDST == dst)
                        {
                            ManagedScheduleInfo temp = new ManagedScheduleInfo();
                            temp.StartTime = new DateTime(1987, 1, 1, hour, (int)start.wMinute, (int)start.wSecond);
                            temp.EndTime = new DateTime(1987, 1, 1, hour, 59, 59);
                            lstSchedule.Add(temp);
                        }
                        else if (start.bDST != dst && end.bDST == dst)
                        {
                            ManagedScheduleInfo temp = new ManagedScheduleInfo();
                            temp.StartTime = new DateTime(1987, 1, 1, hour, 0, 0);
                            temp.EndTime = new DateTime(1987, 1, 1, hour, 59, 59);
                            lstSchedule.Add(temp);
                        }
                    }
                    else
                    {
                        ManagedScheduleInfo temp = new ManagedScheduleInfo();
                        temp.StartTime = new DateTime(1987, 1, 1, hour, (int)start.wMinute, (int)start.wSecond);
                        temp.EndTime = new DateTime(1987, 1, 1, hour, 59, 59);
                        lstSchedule.Add(temp);
                    }
                }
                else if (start.wHour == hour && end.wHour == hour)
                {
                    if (IsTodayDST)
                    {
                        if (start.bDST == dst && end.bDST == dst && start.bDST == end.bDST)
                        {
                            ManagedScheduleInfo temp = new ManagedScheduleInfo();
                            temp.StartTime = new DateTime(1987, 1, 1, hour, (int)start.wMinute, (int)start.wSecond);
                            temp.EndTime = new DateTime(1987, 1, 1, hour, (int)end.wMinute, (int)end.wSecond);
                            lstSchedule.Add(temp);
                        }
                        else if (start.bDST == dst && start.bDST != end.bDST)
                        {
                            //start 부터 59분
                            ManagedScheduleInfo temp = new ManagedScheduleInfo();
                            temp.StartTime = new DateTime(1987, 1, 1, hour, (int)start.wMinute, (int)start.wSecond);
                            temp.EndTime = new DateTime(1987, 1, 1, hour, 59, 59);
                            lstSchedule.Add(temp);
                            // This break leaves the loop over recordings, so recordings after this
                            // one are not examined for this hour.
                            break;
                        }
                        else if (end.bDST == dst && start.bDST != end.bDST)
                        {
                            ManagedScheduleInfo temp = new ManagedScheduleInfo();
                            temp.StartTime = new DateTime(1987, 1, 1, hour, 0, 0);
                            temp.EndTime = new DateTime(1987, 1, 1, hour, (int)end.wMinute, (int)end.wSecond);
                            lstSchedule.Add(temp);
                            break;
                        }
                        else if (start.bDST != dst && start.bDST == end.bDST)
                        {
                            // Both ends are on the other DST side, so this recording adds nothing
                            // to the requested hour.
                            continue;
                        }
                    }
                    else
                    {
                        ManagedScheduleInfo temp = new ManagedScheduleInfo();
                        temp.StartTime = new DateTime(1987, 1, 1, hour, (int)start.wMinute, (int)start.wSecond);
                        temp.EndTime = new DateTime(1987, 1, 1, hour, (int)end.wMinute, (int)end.wSecond);
                        lstSchedule.Add(temp);
                    }
                }
                else if (start.wHour < hour && end.wHour > hour)
                {
                    ManagedScheduleInfo temp = new ManagedScheduleInfo();
                    temp.StartTime = new DateTime(1987, 1, 1, hour, 0, 0);
                    temp.EndTime = new DateTime(1987, 1, 1, hour, 59, 59);
                    lstSchedule.Add(temp);
                }
            }

            List<ManagedScheduleInfo> Nulltemp = new List<ManagedScheduleInfo>();
            bool[] isSchedule = new bool[60 * 60];
            for (int j = 0; j < 60 * 60; j++)
            {
                isSchedule[j] = false;
            }
            for (int i = 0; i < lstSchedule.Count; i++)
            {
                int start = lstSchedule[i].StartTime.Minute * 60 + lstSchedule[i].StartTime.Second;
                int end = lstSchedule[i].EndTime.Minute * 60 + lstSchedule[i].EndTime.Second;

                // The end second is exclusive here, so an interval ending at 59:59 leaves second
                // 3599 unmarked.
                for (int j = start; j < end; j++)
                {
                    isSchedule[j] = true;
                }
            }

            bool IsStart = false;
            int currPos = 0;
            // Scans for runs of uncovered seconds. For example, with hour 10 and one recording
            // from 10:05:00 to 10:50:00, seconds 300–2999 are marked. Second 0 opens a run that
            // closes at 300, giving a gap from 10:00:00 to 10:05:00. Second 3000 opens another run
            // that is closed at j = 3599, giving a gap from 10:50:00 to 10:59:59.
            for (int j = 0; j < 60 * 60; j++)
            {
                if (false == isSchedule[j] && false == IsStart)
                {
                    //not start ==> start
                    currPos = j;
                    IsStart = true;
                    continue;
                }
                else if (true == isSchedule[j] && false != IsStart || (IsStart && j == 60 * 60 - 1))
                {
                    //start ==> not start
                    ManagedScheduleInfo tempTime = new ManagedScheduleInfo();
                    // Splits the second offset into minutes and seconds; for example, 3000 gives
                    // 3000 % 60 = 0 seconds and (3000 − 0) / 60 = 50 minutes.
                    int startCurrPos = currPos % 60;
                    int startCurrMin = (currPos - startCurrPos) / 60;
                    int endCurrPos = j % 60;
                    int endCurrMin = (j - endCurrPos) / 60;
                    tempTime.StartTime = new DateTime(1987, 1, 1, hour, startCurrMin, startCurrPos);
                    tempTime.EndTime = new DateTime(1987, 1, 1, hour, endCurrMin, endCurrPos);
                    Nulltemp.Add(tempTime);
                    IsStart = false;
                    continue;
                }
            }
            return Nulltemp;
        }
        /// <summary>
        /// Clips each schedule entry of one day to the given hour and stamps it with the date that
        /// schedule refers to. DAILY and ALL_TIME use yesterday. WEEKLY uses the matching weekday
        /// in the week before ExpectMin. HOLIDAY uses IsHolidaySomeDay(-1), which is the holiday's
        /// date or yesterday. For any other cycle the year, month and day stay 0, and the DateTime
        /// constructor throws ArgumentOutOfRangeException.
        /// </summary>
        public static List<ManagedScheduleInfo> GetManagedScheduleInfo(ScheduleInfo scinfo, int nDayOfWeek, int nStartDayOfWeek, int hour, DateTime ExpectMin)
        {
            List<ManagedScheduleInfo> SetTodaySchedule = new List<ManagedScheduleInfo>();
            if(scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOLIDAY)
            {
                // A holiday schedule keeps a single day's list at index 0 whatever weekday is
                // asked for.
                nDayOfWeek = 0;
            }
            for (int i = 0; i < scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule.Count; i++)
            {
                int year = 0;
                int month = 0;
                int day = 0;
                if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.DAILY)
                {
                    year = (DateTime.Now.AddDays(-1)).Year;
                    month = (DateTime.Now.AddDays(-1)).Month;
                    day = (DateTime.Now.AddDays(-1)).Day;
                }
                else if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.WEEKLY)
                {
                    DateTime temp = CalculateSelectedDay_WeeklySchedule(nDayOfWeek, ExpectMin);
                    year = temp.Year;
                    month = temp.Month;
                    day = temp.Day;
                }
                else if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOLIDAY)
                {
                    DateTime temp = new DateTime();
                    IsHolidaySomeDay(-1, out temp);
                    year = temp.Year;
                    month = temp.Month;
                    day = temp.Day;
                }
                else if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ALL_TIME)
                {
                    year = (DateTime.Now.AddDays(-1)).Year;
                    month = (DateTime.Now.AddDays(-1)).Month;
                    day = (DateTime.Now.AddDays(-1)).Day;
                }

                if (scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Hour < hour
                    && scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Hour == hour)
                {
                    ManagedScheduleInfo temp = new ManagedScheduleInfo();
                    temp.StartTime = new DateTime(year, month, day, hour, 0, 0);
                    temp.EndTime = new DateTime(year, month, day, hour, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Minute, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Second);
                    SetTodaySchedule.Add(temp);
                }
                else if (scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Hour == hour
                      && scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Hour > hour)
                {
                    ManagedScheduleInfo temp = new ManagedScheduleInfo();
                    temp.StartTime = new DateTime(year, month, day, hour, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Minute, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Second);
                    temp.EndTime = new DateTime(year, month, day, hour, 59, 59);
                    SetTodaySchedule.Add(temp);
                }
                else if (scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Hour == hour
                      && scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Hour == hour)
                {
                    ManagedScheduleInfo temp = new ManagedScheduleInfo();
                    temp.StartTime = new DateTime(year, month, day, hour, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Minute, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Second);
                    temp.EndTime = new DateTime(year, month, day, hour, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Minute, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Second);
                    SetTodaySchedule.Add(temp);
                }
                else if (scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Hour <= hour
                    && scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Hour >= hour)
                {
                    ManagedScheduleInfo temp = new ManagedScheduleInfo();
                    if (scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Hour == hour)
                    {
                        temp.StartTime = new DateTime(year, month, day, hour, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Minute, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Second);
                    }
                    else if (scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Hour < hour)
                    {
                        temp.StartTime = new DateTime(year, month, day, hour, 0, 0);
                    }
                    if (scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Hour == hour)
                    {
                        temp.EndTime = new DateTime(year, month, day, hour, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Minute, scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Second);
                    }
                    else if (scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Hour > hour)
                    {
                        temp.EndTime = new DateTime(year, month, day, hour, 59, 59);
                    }
                    SetTodaySchedule.Add(temp);
                }
            }
            return SetTodaySchedule;
        }
        /// <summary>
        /// Both window ends are inclusive.
        /// </summary>
        public static bool IsInsideScheduleNow(DateTime ExpectMindt, DateTime ExpectMaxdt, DateTime CompareDt)
        {
            if (ExpectMindt <= CompareDt && CompareDt <= ExpectMaxdt)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the date of weekday SomeDayOfWeek in the weekly cycle before the current one,
        /// with the current time of day; weekdays are numbered as .NET DayOfWeek. For example,
        /// start = 1, target = 3 and today = 5: nPlusDate = 3 − 1 − 7 = −5 and nTemp = −(5 − 1) =
        /// −4, so the result is now minus 9 days, the Wednesday a week before this cycle's
        /// Wednesday.
        /// </summary>
        public static DateTime CalculateSomeDateTime_WeeklySchedule(int SomeDayOfWeek, int StartWeek)
        {
            int nSomeDay = SomeDayOfWeek; //원하는 요일(비교할 요일)
            int nStart = StartWeek;
            // Gives ((target − start) mod 7) − 7, a value from −7 to −1; a target equal to the
            // start gives −7.
            int nPlusDate = nSomeDay - nStart - 7;
            if (nPlusDate < -7)
                nPlusDate = nPlusDate + 7;

            DateTime now = DateTime.Now;
            int nCurrDay = (int)now.DayOfWeek;
            // The days back to the most recent start weekday, 0 when today is the start weekday.
            int nTemp = nCurrDay - nStart;
            if (nTemp < 0)
                nTemp = nTemp + 7;
            nTemp = nTemp * -1;
            DateTime BaseDt = System.DateTime.Now.AddDays(nTemp);
            BaseDt = BaseDt.AddDays(nPlusDate);
            return BaseDt;
        }
        /// <summary>
        /// Returns the first date on or after ExpectDateTime minus 7 days that falls on
        /// CurrentDayOfWeek, keeping its time of day. For example, if that date falls on weekday 5
        /// and the target is 2, Gap = 3, which becomes 7 − 3 = 4, and 5 + 4 wraps to weekday 2.
        /// </summary>
        public static DateTime CalculateSelectedDay_WeeklySchedule(int CurrentDayOfWeek, DateTime ExpectDateTime)
        {
            DateTime temp = ExpectDateTime.AddDays(-7);
            int Gap = (int)temp.DayOfWeek - CurrentDayOfWeek;
            if (Gap < 0)
                Gap = Gap * -1;
            else if (Gap > 0)
                Gap = 7 - Gap;
            return temp.AddDays(Gap);
        }

        /// <summary>
        /// Entry point for rebuilding a camera's hourly device table. When holiday use is on, a
        /// DAILY or ALL_TIME schedule is swapped for the holiday schedule if yesterday was a
        /// holiday. WEEKLY leaves the per-day holiday check to ReScheduleWeekly. With holiday use
        /// on and any other cycle, such as HOLIDAY, neither branch runs and the table is left
        /// unchanged.
        /// </summary>
        public static void SetArrayDeviceTimeTable(ScheduleInfo scinfo, ref CameraTimeTableUnit TTUnit)
        {
            ScheduleInfo scHoliday = HolidayScheduleInfo.GetHolidayScheduleInfo;
            if (scinfo.m_bUseHolidaySchedule == true)
            {
                DateTime result;
                double Mindt = 0;
                if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.DAILY || scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ALL_TIME)
                {
                    Mindt = -1;
                    if (IsHolidaySomeDay(Mindt, out result))
                    {
                        SetSchedule(scHoliday, ref TTUnit);
                        return;
                    }
                    else
                    {
                        SetSchedule(scinfo, ref TTUnit);
                        return;
                    }
                }
                else if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.WEEKLY)
                {
                    SetSchedule(scinfo, ref TTUnit);
                    return;
                }
            }
            else
            {
                SetSchedule(scinfo, ref TTUnit);
            }
        }
        /// <summary>
        /// Dispatches on the schedule's cycle. DAILY, HOLIDAY and ALL_TIME all use day index 0,
        /// while WEEKLY walks the seven days.
        /// </summary>
        private static void SetSchedule(ScheduleInfo scinfo, ref CameraTimeTableUnit TTUnit)
        {
            if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.DAILY)
            {
                ReScheduleDaily(scinfo, ref TTUnit, 0);
            }
            else if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.WEEKLY)
            {
                ReScheduleWeekly(scinfo, ref TTUnit);
            }
            else if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOLIDAY)
            {
                ReScheduleHoliday(scinfo, ref TTUnit);
            }
            else if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.ALL_TIME)
            {
                //오늘 날짜만 체크하면 됩니다.
                TTUnit.m_CurrentDateOfweek = DATE_OF_WEEK.SUNDAY; //항상 일요일.
                ReScheduleDaily(scinfo, ref TTUnit, 0);
            }
        }

        /// <summary>
        /// A holiday schedule is a single day stored at index 0, so it reuses the daily path.
        /// </summary>
        private static bool ReScheduleHoliday(ScheduleInfo scinfo, ref CameraTimeTableUnit TTUnit)
        {
            return ReScheduleDaily(scinfo,ref TTUnit,0);
        }

        /// <summary>
        /// Returns 1 if the given hour of the track still needs backup under the schedule in force
        /// for that day, else 0. Apart from that result, a hit in CompareSchedule also sets
        /// m_CurrentDateOfweek and rewrites the device table. An unknown track ID falls back to
        /// index 0.
        /// </summary>
        public static int GetDST(int DateOfWeek, ref CameraTimeTableUnit TTUnit, int nTrackID, int nHour)
        {
            //index 찾기
            int index = 0;
            for (int j = 0; j < TTUnit.m_ProgressTimeTable.m_lstOneDayItem[DateOfWeek].m_lstTrackIDItem.Count; j++)
            {
                if (TTUnit.m_ProgressTimeTable.m_lstOneDayItem[DateOfWeek].m_lstTrackIDItem[j].m_nTrackID == nTrackID)
                {
                    index = j;
                    break;
                }
            }
            double Mindt = -1;
            if (TTUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.WEEKLY)
            {
                DateTime dt = CalculateSomeDateTime_WeeklySchedule((int)TTUnit.m_CurrentDateOfweek, (int)SBCommonLib.SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_nStartDateOfWeek);
                // TimeSpan.Days truncates toward zero; a date 9 days and a few milliseconds back
                // gives −9, the offset IsHolidaySomeDay expects.
                TimeSpan TimeSpanTemp = dt - DateTime.Now;
                Mindt = TimeSpanTemp.Days;
            }
            else
            {
                Mindt = -1;
            }
            DateTime result;
            bool IsSelected = false;
            if (IsHolidaySomeDay(Mindt, out result))
            {
                IsSelected = CompareSchedule(TTUnit.m_ProgressTimeTable.m_lstOneDayItem[DateOfWeek].m_lstTrackIDItem[index].m_DailyItem.m_lstHourlyItem[nHour], ref TTUnit, SBCommonLib.HolidayScheduleInfo.GetHolidayScheduleInfo, DateOfWeek);
            }
            else
            {
                IsSelected = CompareSchedule(TTUnit.m_ProgressTimeTable.m_lstOneDayItem[DateOfWeek].m_lstTrackIDItem[index].m_DailyItem.m_lstHourlyItem[nHour], ref TTUnit, TTUnit.GetScheduleInfo, DateOfWeek);
            }
            if (IsSelected)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Looks for the first track and hour on the given day that CompareSchedule reports as
        /// still needing backup. A hit rewrites the table and returns true; no hit marks the unit
        /// COMPLETE. Progress is reset first if now is outside the expected window, so a new cycle
        /// starts from empty progress.
        /// </summary>
        private static bool ReScheduleDaily(ScheduleInfo scinfo, ref CameraTimeTableUnit TTUnit, int DateOfWeek)
        {
            if (IsInsideScheduleNow(TTUnit.m_ProgressTimeTable.m_ExpectMinDt, TTUnit.m_ProgressTimeTable.m_ExpectMaxDt, DateTime.Now) == false)
            {
                ResetBackupProgress(TTUnit);
            }
            bool Complete = false;
            CameraProgressTimeTableUnit.OneDayItem TempItem = TTUnit.m_ProgressTimeTable.m_lstOneDayItem[DateOfWeek];
            for (int i = 0; i < TempItem.m_lstTrackIDItem.Count; i++)
            {
                CameraProgressTimeTableUnit.TrackIDItem CheckTrackIDItem = TempItem.m_lstTrackIDItem[i];
                for (int j = 0; j < 24; j++)
                {
                    CameraProgressTimeTableUnit.DailyItem.HourlyItem temp3 = null;
                    // The DST hour, or the hour that has a 25th item, is tested twice: index j
                    // sets m_nDST to 1 on a hit, and index 24 sets it to 0.
                    if ((TTUnit.m_DSTInfo.m_bIsTodayDST && TTUnit.m_DSTInfo.m_nDSTHour == j)
                        || CheckTrackIDItem.m_DailyItem.m_lstHourlyItem.Count == 25 && CheckTrackIDItem.m_DailyItem.m_lstHourlyItem[24].m_nHour == j)
                    {
                        //StandardTime
                        temp3 = CheckTrackIDItem.m_DailyItem.m_lstHourlyItem[j];
                        Complete = CompareSchedule(temp3, ref TTUnit, scinfo, DateOfWeek);
                        if (Complete)
                        {
                            TTUnit.m_DSTInfo.m_nDST = 1;
                            break;
                        }

                        //DST
                        temp3 = null;
                        temp3 = CheckTrackIDItem.m_DailyItem.m_lstHourlyItem[24]; //24번째 인덱스
                        Complete = CompareSchedule(temp3, ref TTUnit, scinfo, DateOfWeek);
                        if (Complete)
                        {
                            TTUnit.m_DSTInfo.m_nDST = 0;
                            break;
                        }
                    }
                    // Runs for every hour, including one already tried in the DST block above
                    // without a hit.
                    temp3 = CheckTrackIDItem.m_DailyItem.m_lstHourlyItem[j];
                    Complete = CompareSchedule(temp3, ref TTUnit, scinfo, DateOfWeek);
                    if (Complete)
                    {
                        break;
                    }
                }
                if (Complete)
                {
                    break;
                }
            }
            if (false == Complete)
            {
                TTUnit.m_nRecStatus = REC_STATUS.COMPLETE;
            }
            return Complete;
        }
        /// <summary>
        /// Decides whether one hour still needs backup. With no progress recorded, it is enough
        /// that some schedule entry covers the hour. With progress, some scheduled second of the
        /// hour must be missing from it. On a hit it records the day and rewrites the device table
        /// before returning true.
        /// </summary>
        private static bool CompareSchedule(CameraProgressTimeTableUnit.DailyItem.HourlyItem temp3, ref CameraTimeTableUnit TTUnit, ScheduleInfo scinfo, int DateOfWeek)
        {
            if (temp3.m_lstProgressItem.Count == 0)
            {
                if (IsContainHour_InScheduleInfo(temp3.m_nHour, scinfo, DateOfWeek))
                {
                    TTUnit.m_CurrentDateOfweek = (DATE_OF_WEEK)DateOfWeek;
                    SetScheduleTimeTable(scinfo, ref TTUnit, DateOfWeek);
                    return true;
                }
            }
            else
            {
                for (int h = 0; h < temp3.m_lstProgressItem.Count; h++)
                {
                    // The same call is repeated for each progress item with identical arguments,
                    // so the result does not depend on h.
                    if (false == CompareProcessAndScheduleInfo(temp3, scinfo, DateOfWeek, (int)SBCommonLib.SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_nStartDateOfWeek, TTUnit.m_ProgressTimeTable.m_ExpectMinDt))
                    {
                        int TDateOfWeek = DateOfWeek;
                        if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOLIDAY)
                        {
                            TDateOfWeek = 0;
                        }
                        // The body returns on its first pass, so this only tests that the day has
                        // at least one schedule entry.
                        for (int i = 0; i < scinfo.m_lstSchedule[TDateOfWeek].m_lstSchedule.Count; i++)
                        {
                            TTUnit.m_CurrentDateOfweek = (DATE_OF_WEEK)DateOfWeek;
                            SetScheduleTimeTable(scinfo, ref TTUnit, DateOfWeek);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Checks a single weekday. The holiday choice uses the offset of the unit's current
        /// weekday, m_CurrentDateOfweek, not CurrentDateOfWeek, while CurrentDateOfWeek selects the
        /// day that ReScheduleDaily examines.
        /// </summary>
        public static bool ReScheduleWeeklySelectDateOfWeek(ScheduleInfo scinfo, ref CameraTimeTableUnit TTUnit, int CurrentDateOfWeek)
        {
            bool Complete = false;
            if (scinfo.m_bUseHolidaySchedule == true)
            {
                DateTime result;
                DateTime result2;
                result = CalculateSomeDateTime_WeeklySchedule((int)TTUnit.m_CurrentDateOfweek, (int)SBCommonLib.SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_nStartDateOfWeek);
                TimeSpan TimeSpanTemp = result - DateTime.Now;
                double mindt = TimeSpanTemp.Days;
                if (IsHolidaySomeDay(mindt, out result2) == true)
                {
                    Complete = ReScheduleDaily(SBCommonLib.HolidayScheduleInfo.GetHolidayScheduleInfo, ref TTUnit, CurrentDateOfWeek);
                }
                else
                {
                    Complete = ReScheduleDaily(scinfo, ref TTUnit, CurrentDateOfWeek);
                }
            }
            else
            {
                Complete = ReScheduleDaily(scinfo, ref TTUnit, CurrentDateOfWeek);
            }
            return Complete;
        }
        /// <summary>
        /// Weekly rebuild. Unless the start weekday is NONE, it tries each of the seven days in
        /// cycle order, using the holiday schedule on days that fall on a holiday, and stops at the
        /// first day with pending backup. It sets GO and returns true on a hit, otherwise COMPLETE
        /// and false.
        /// </summary>
        public static bool ReScheduleWeekly(ScheduleInfo scinfo, ref CameraTimeTableUnit TTUnit)
        {
            if (SBCommonLib.SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_nStartDateOfWeek == (uint)DATE_OF_WEEK.NONE) //안돌도록 처리.
            {
                for (int i = 0; i < 24; i++)
                {
                    // Every hour slot is cleared, so the device is scheduled in no hour.
                    TTUnit.m_arrayDeviceTimeTable[i, 0] = Guid.Empty;
                }
                return false;
            }

            // Cleared so that only a later hit in CompareSchedule sets the weekday.
            TTUnit.m_CurrentDateOfweek = DATE_OF_WEEK.NONE;
            if (IsInsideScheduleNow(TTUnit.m_ProgressTimeTable.m_ExpectMinDt, TTUnit.m_ProgressTimeTable.m_ExpectMaxDt, DateTime.Now) == false)
            {
                ResetBackupProgress(TTUnit);
            }

            bool Complete = false;

            //요일 리스트로 변환
            var StartDateOfWeek = SBCommonLib.SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_nStartDateOfWeek;
            List<int> lstWeekDays = new List<int>();
            for (int i = 0; i < 7; i++)
            {
                // Wraps the order around the week; for example, a start of 3 gives 3, 4, 5, 6, 0,
                // 1, 2.
                int temp = (int)(StartDateOfWeek + i);
                if (temp >= 7)
                {
                    lstWeekDays.Add((temp - 7));
                }
                else
                {
                    lstWeekDays.Add(temp);
                }
            }


            for (int i = 0; i < lstWeekDays.Count; i++)
            {
                if (scinfo.m_bUseHolidaySchedule == true)
                {
                    DateTime result;
                    DateTime result2;
                    result = CalculateSomeDateTime_WeeklySchedule(lstWeekDays[i], (int)SBCommonLib.SBBackupListInfo.GetSbBackupList(TTUnit.m_nSBBackupListUID).m_nStartDateOfWeek);
                    TimeSpan TimeSpanTemp = result - DateTime.Now;
                    double mindt = TimeSpanTemp.Days;
                    if (IsHolidaySomeDay(mindt, out result2) == true)
                    {
                        Complete = ReScheduleDaily(SBCommonLib.HolidayScheduleInfo.GetHolidayScheduleInfo, ref TTUnit, lstWeekDays[i]);
                    }
                    else
                    {
                        Complete = ReScheduleDaily(scinfo, ref TTUnit, lstWeekDays[i]);
                    }
                }
                else
                {
                    Complete = ReScheduleDaily(scinfo, ref TTUnit, lstWeekDays[i]);
                }
                if (Complete == true)
                {
                    break;
                }
            }
            if (Complete == true)
            {
                TTUnit.m_nRecStatus = REC_STATUS.GO;
                return true; //백업 리스트에 추가.
            }
            else
            {
                //백업 리스트에서 삭제/ 동작 멈춤
                TTUnit.m_nRecStatus = REC_STATUS.COMPLETE;
                return false;
            }
        }

        /// <summary>
        /// Sets the unit back to GO and clears its stored progress.
        /// </summary>
        private static void ResetBackupProgress(CameraTimeTableUnit TTUnit)
        {
            TTUnit.m_nRecStatus = REC_STATUS.GO;
            TTUnit.m_ProgressTimeTable.InitProgress();
        }

        /// <summary>
        /// Hour-level test with inclusive bounds. An entry from 09:30 to 11:15 covers hours 9, 10
        /// and 11, so hour 9 counts even though the entry starts at half past.
        /// </summary>
        private static bool IsContainHour_InScheduleInfo(int nHour, ScheduleInfo scInfo, int DateOfWeek)
        {
            if (scInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOLIDAY)
            {
                DateOfWeek = 0;
            }
            for (int i = 0; i < scInfo.m_lstSchedule[DateOfWeek].m_lstSchedule.Count; i++)
            {
                if (scInfo.m_lstSchedule[DateOfWeek].m_lstSchedule[i].StartTime.Hour <= nHour
                    && scInfo.m_lstSchedule[DateOfWeek].m_lstSchedule[i].EndTime.Hour >= nHour)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Second-level check that progress covers every scheduled second of the hour. Both sets of
        /// intervals are marked inclusive of their end second. A scheduled second with no progress
        /// sets cmpResult to −1 and stops the scan; every other combination counts up, so 3600
        /// means fully covered. Progress items are read by minute and second only.
        /// </summary>
        private static bool CompareProcessAndScheduleInfo(CameraProgressTimeTableUnit.DailyItem.HourlyItem hourItem, ScheduleInfo scInfo1, int DateOfWeek, int StartDateOfWeek, DateTime ExpectMin)
        {
            List<ManagedScheduleInfo> lstA = GetManagedScheduleInfo(scInfo1, DateOfWeek, StartDateOfWeek, hourItem.m_nHour, ExpectMin);
            bool[] ScheduleTimeToCommon = new bool[60 * 60];
            bool[] ScheduleHourToCommon = new bool[60 * 60];
            for (int i = 0; i < 60 * 60; i++)
            {
                ScheduleTimeToCommon[i] = false;
                ScheduleHourToCommon[i] = false;
            }
            for (int i = 0; i < lstA.Count; i++)
            {
                int nDuration = lstA[i].StartTime.Minute * 60 + lstA[i].StartTime.Second;
                int nMaxDuration = lstA[i].EndTime.Minute * 60 + lstA[i].EndTime.Second;
                for (int j = nDuration; j <= nMaxDuration; j++)
                {
                    ScheduleTimeToCommon[j] = true;
                }
            }
            for (int i = 0; i < hourItem.m_lstProgressItem.Count; i++)
            {
                int nDuration = hourItem.m_lstProgressItem[i].dtStart.wMinute * 60 + hourItem.m_lstProgressItem[i].dtStart.wSecond;
                int nMaxDuration = hourItem.m_lstProgressItem[i].dtEnd.wMinute * 60 + hourItem.m_lstProgressItem[i].dtEnd.wSecond;
                for (int j = nDuration; j <= nMaxDuration; j++)
                {
                    ScheduleHourToCommon[j] = true;
                }
            }
            int cmpResult = 0;
            for (int i = 0; i < 60 * 60; i++)
            {
                if (ScheduleTimeToCommon[i]
                    && ScheduleHourToCommon[i]) //둘 다 맞으면 ㅇㅋ 
                {
                    cmpResult++;
                }
                else if (ScheduleTimeToCommon[i] == false && ScheduleHourToCommon[i])
                {
                    cmpResult++;
                }
                else if (ScheduleTimeToCommon[i] && (ScheduleHourToCommon[i] == false))
                {
                    // For example, schedule 10:00:00–10:59:59 against progress 10:00:00–10:30:00
                    // fails here at second 1801.
                    cmpResult = -1;
                    break;
                }
                else if (ScheduleTimeToCommon[i] == false && (ScheduleHourToCommon[i] == false))
                {
                    cmpResult++;
                }
            }
            if (cmpResult == 60 * 60)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records the day, then writes the device UID into column 0 of every hour touched by any
        /// entry, from its start hour to its end hour inclusive, and Guid.Empty into every other
        /// row, so all 24 rows are overwritten. For example, entries 01:00–03:20 and 22:10–23:59
        /// mark rows 1, 2, 3, 22 and 23.
        /// </summary>
        private static void SetScheduleTimeTable(ScheduleInfo scinfo, ref CameraTimeTableUnit TTUnit, int nDayOfWeek)
        {
            // Uses the caller's weekday, set before HOLIDAY remaps the list index to 0.
            TTUnit.m_CurrentDateOfweek = (DATE_OF_WEEK)nDayOfWeek;
            bool[] hour = new bool[24];

            for (int i = 0; i < hour.Length; i++)
            {
                hour[i] = false;
            }
            if (scinfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.HOLIDAY)
            {
                nDayOfWeek = 0;
            }
            for (int i = 0; i < scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule.Count; i++)
            {
                int nDuration = scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].StartTime.Hour;
                int nMaxDuration = scinfo.m_lstSchedule[nDayOfWeek].m_lstSchedule[i].EndTime.Hour;
                for (int j = nDuration; j <= nMaxDuration; j++)
                {
                    hour[j] = true;
                }
            }
            for (int i = 0; i < hour.Length; i++)
            {
                if (hour[i] == true)
                {
                    TTUnit.m_arrayDeviceTimeTable[i, 0] = TTUnit.m_nDeviceUID;
                }
                else
                {
                    TTUnit.m_arrayDeviceTimeTable[i, 0] = Guid.Empty;
                }
            }
        }
        /// <summary>
        /// Returns the next moment the backup start time occurs. For non-weekly cycles it is
        /// today's start time if that is still ahead, otherwise tomorrow's; with a start of
        /// 02:00:00, 01:30 gives today at 02:00 and 03:00 gives tomorrow at 02:00. Weekly gives the
        /// next occurrence of the start weekday at that time, today included if the time has not
        /// passed.
        /// </summary>
        public static DateTime GetExpectMaxDt(SBBackupList list, ScheduleInfo.TIME_CYCLE cycle, int StartDateOfWeek)
        {
            int nBackupHour = list.m_dtStartTime.Hour;
            int nBackupMin = list.m_dtStartTime.Minute;
            int nBackupSec = list.m_dtStartTime.Second;
            int nBackupTime = nBackupHour * 3600 + nBackupMin * 60 + nBackupSec;
            DateTime now = DateTime.Now;
            int hour = now.Hour;
            now = DateTime.Now;
            int min = now.Minute;
            now = DateTime.Now;
            int sec = now.Second;
            int nCurrTime = hour * 3600 + min * 60 + sec;
            now = DateTime.Now;
            int nCurretDayOfWeek = (int)now.DayOfWeek;
            DateTime ExpectMax;
            if (cycle == ScheduleInfo.TIME_CYCLE.WEEKLY)
            {
                if (nCurretDayOfWeek == StartDateOfWeek)
                {
                    if (nCurrTime < nBackupTime)
                    {
                        // CalculateSomeDateTime_WeeklySchedule(S, S) is the most recent S-day
                        // minus 7, so adding 7 gives the most recent S-day, here today.
                        DateTime ExpectMaxtemp = CalculateSomeDateTime_WeeklySchedule(StartDateOfWeek, StartDateOfWeek).AddDays(7);
                        ExpectMax = new DateTime(ExpectMaxtemp.Year, ExpectMaxtemp.Month, ExpectMaxtemp.Day, nBackupHour, nBackupMin, nBackupSec);
                    }
                    else
                    {
                        DateTime ExpectMaxtemp = CalculateSomeDateTime_WeeklySchedule(StartDateOfWeek, StartDateOfWeek).AddDays(14);
                        ExpectMax = new DateTime(ExpectMaxtemp.Year, ExpectMaxtemp.Month, ExpectMaxtemp.Day, nBackupHour, nBackupMin, nBackupSec);
                    }
                }
                else
                {
                    // Adding 14 to the most recent start weekday minus 7 lands on the next start
                    // weekday.
                    DateTime ExpectMaxtemp = CalculateSomeDateTime_WeeklySchedule(StartDateOfWeek, StartDateOfWeek).AddDays(14);
                    ExpectMax = new DateTime(ExpectMaxtemp.Year, ExpectMaxtemp.Month, ExpectMaxtemp.Day, nBackupHour, nBackupMin, nBackupSec);
                }
            }
            else
            {
                if (nCurrTime < nBackupTime)
                {
                    now = DateTime.Now;
                    ExpectMax = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day, nBackupHour, nBackupMin, nBackupSec);
                }
                else
                {
                    DateTime now2 = DateTime.Now;
                    ExpectMax = new DateTime(now2.Year, DateTime.Now.Month, DateTime.Now.Day, nBackupHour, nBackupMin, nBackupSec).AddDays(1);
                }
            }
            return ExpectMax;
        }
        /// <summary>
        /// The window start is one cycle before GetExpectMaxDt: one day for DAILY and ALL_TIME,
        /// seven days for WEEKLY. Any other cycle gets a fixed constant date far in the past.
        /// </summary>
        public static DateTime GetExpectMinDt(SBBackupList list, ScheduleInfo.TIME_CYCLE cycle, int StartDateOfWeek)
        {
            DateTime ExpectMax = GetExpectMaxDt(list, cycle, StartDateOfWeek);
            if (cycle == ScheduleInfo.TIME_CYCLE.ALL_TIME || cycle == ScheduleInfo.TIME_CYCLE.DAILY)
            {
                DateTime ExpectMin = ExpectMax.AddDays(-1);
                return ExpectMin;
            }
            if (cycle == ScheduleInfo.TIME_CYCLE.WEEKLY)
            {
                DateTime ExpectMin = ExpectMax.AddDays(-7);
                return ExpectMin;
            }
            return new DateTime(1987, 1, 1, 1, 0, 0);
        }

        /// <summary>
        /// Takes the first two characters of the location as the drive, such as "D:", so a shorter
        /// string makes Substring throw. It compares the IP string that NasCtrlClass.IsLocalDrive
        /// fills in with strNasIP by exact, case-sensitive match.
        /// </summary>
        public static bool IsSameNASDrive(string strLocation, string strNasIP)
        {
            string curDrive = strLocation.Substring(0, 2);
            string strIp = "";
            NasCtrlClass.IsLocalDrive(curDrive, ref strIp);
            if (strNasIP == strIp)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a list of drive letters such as "C:". It first collects logical drives on SCSI,
        /// IDE and external-USB disks through WMI. It then adds fixed and network drives from
        /// DriveInfo, then the network drives reported by NasCtrlClass, skipping duplicates. On any
        /// exception it logs and returns what it has collected so far.
        /// </summary>
        public static List<string> GetCurrentSCSIDrive()
        {
            List<string> DriveLabels = new List<string>();
            ManagementClass physicalToLogicalClass =null;
            ManagementObjectCollection p2lInstances =null;
            ManagementClass LogicalToDriverClass = null;
            ManagementObjectCollection LogicalClassInstances = null;
            try
            {
                var ms = new ManagementScope(@"\\" + Environment.MachineName + @"\root\cimv2");
                ms.Connect();

                //SCSI DRIVE get
                Dictionary<string, Dictionary<string, string>> systemDrives = new Dictionary<string, Dictionary<string, string>>();
                using (System.Management.
                    ManagementClass diskDrives =
                    new ManagementClass("Win32_Diskdrive"))
                {
                    using (var UT = diskDrives.GetInstances())
                    {
                        foreach (ManagementObject disk in UT)
                        {
                            if (disk != null)
                            {
                                // Only the disk's DeviceId is kept; the inner dictionaries stay
                                // empty and serve only as a set of chosen disks.
                                if (disk["InterfaceType"].ToString() == "SCSI" && !systemDrives.ContainsKey((string)disk["DeviceId"]))
                                {
                                    systemDrives.Add((string)disk["DeviceId"], new Dictionary<string, string>());
                                }
                                else if (disk["InterfaceType"].ToString() == "IDE" && !systemDrives.ContainsKey((string)disk["DeviceId"]))
                                {
                                    systemDrives.Add((string)disk["DeviceId"], new Dictionary<string, string>());
                                }
                                else if (disk["InterfaceType"].ToString() == "USB" && !systemDrives.ContainsKey((string)disk["DeviceId"]))
                                {
                                    //Media Type이 External hard disk media인 경우만
                                    var externalHardDiskMedia = disk["MediaType"]; 
                                    // USB disks count only when WMI reports the media type as an
                                    // external hard disk.
                                    if (externalHardDiskMedia != null && disk["MediaType"].ToString() == "External hard disk media")
                                    { 
                                        systemDrives.Add((string)disk["DeviceId"], new Dictionary<string, string>());
                                    }
                                }
                            }
                        }

                    }
                }
                Dictionary<string, ManagementObject> physicalDrives = new Dictionary<string, ManagementObject>();
                Dictionary<string, ManagementObject> logicalDrives = new Dictionary<string, ManagementObject>();
                physicalToLogicalClass = new System.Management.
                    ManagementClass("Win32_DiskDriveToDiskPartition");
                p2lInstances = physicalToLogicalClass.GetInstances();
                foreach (ManagementObject drive in p2lInstances)
                {
                    if (!physicalDrives.ContainsKey((string)drive["Dependent"]))
                    {
                        // Maps each partition path to its physical disk object, built from the WMI
                        // object path; its properties are fetched when DeviceId is read below.
                        ManagementObject currentPhysicalDrive = new ManagementObject((string)drive["Antecedent"]);
                        physicalDrives.Add((string)drive["Dependent"], currentPhysicalDrive);
                    }
                }
                LogicalToDriverClass = new System.Management.
                    ManagementClass("Win32_LogicalDiskToPartition");
                LogicalClassInstances = LogicalToDriverClass.GetInstances();
                foreach (ManagementObject logical in LogicalClassInstances)
                {
                    if (!logicalDrives.ContainsKey((string)logical["Antecedent"]))
                    {
                        // Maps each partition path to its logical disk, so the two maps join on
                        // the partition path.
                        ManagementObject currentLogical = new ManagementObject((string)logical["Dependent"]);
                        logicalDrives.Add((string)logical["Antecedent"], currentLogical);
                    }
                }
                foreach (System.Collections.Generic.KeyValuePair<string, ManagementObject> pair in physicalDrives)
                {
                    string currentPhysicalKey = (string)pair.Value["DeviceId"];
                    // Keeps a logical drive only when its partition belongs to one of the chosen
                    // disks.
                    if (systemDrives.ContainsKey(currentPhysicalKey) && logicalDrives.ContainsKey(pair.Key))
                    {
                        ManagementObject logicalDrive = logicalDrives[pair.Key];
                        string logicalDriveKey = (string)logicalDrive["Name"];
                        DriveLabels.Add(logicalDriveKey);
                    }
                }
                //Scsi Drive get end
                //하드에서 없는 드라이브 추가해주기.
                DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
                foreach (var temp in drives)
                {
                    // Turns a root like "C:\" into "C:" so it matches the WMI Name format used
                    // above.
                    string label = temp.Name.Replace(@"\", "");
                    PrintDebug("GetCurrentSCSIDrive " + label);
                    if (!DriveLabels.Contains(label))
                    {
                        if (temp.DriveType == System.IO.DriveType.Fixed || temp.DriveType == System.IO.DriveType.Network)
                        {
                            DriveLabels.Add(label);
                        }
                    }
                }
                List<string> NetworkDrive = NasCtrlClass.GetNetworkDrive();
                for (int i = 0; i < NetworkDrive.Count; i++)
                {
                    // Upper-cases the entry in place so the duplicate check matches the other
                    // letters.
                    NetworkDrive[i] = NetworkDrive[i].ToUpper();
                    if (!DriveLabels.Contains(NetworkDrive[i]))
                    {
                        DriveLabels.Add(NetworkDrive[i]);
                    }
                }
            }
            catch (Exception e)
            {
                PrintDebug("[Exception][GetCurrentSCSIDrive()] " + e.Message);
            }
            finally
            {
                // Releases the WMI objects created outside using blocks, whether the queries
                // succeeded or threw.
                if (p2lInstances != null)
                {
                    p2lInstances.Dispose();
                    p2lInstances = null;
                }
                if (null != physicalToLogicalClass)
                {
                    physicalToLogicalClass.Dispose();
                    physicalToLogicalClass = null;
                }
                if (null != LogicalClassInstances)
                {
                    LogicalClassInstances.Dispose();
                    LogicalClassInstances = null;
                }
                if (null != LogicalToDriverClass)
                {
                    LogicalToDriverClass.Dispose();
                    LogicalToDriverClass = null;
                }
            }
            return DriveLabels;
        }

        /// <summary>
        /// Finds the week-th occurrence of weekday dayofweek in a month. It starts at midnight on
        /// day 1, steps one day at a time counting matches, then adds that many days plus the hour.
        /// For example, in a month whose day 1 is a Tuesday, the second Thursday (4) is found at
        /// offset 9, giving day 10. If the month has fewer matches than week, the offset reaches
        /// the month's length and the result falls on the next month's first day.
        /// </summary>
        public static SYSTEM_TIME convert_time_dayofweek(int year, int month, int week, int dayofweek, int hour, int min)
        {
            SYSTEM_TIME Time = new SYSTEM_TIME(year, month, 1, 0, 0, 0, 1);
            int startDayOfWeek;
            DateTime week_dt = new DateTime(year, month, 1);
            int tempweek = Convert.ToInt32(week_dt.DayOfWeek);

            int days_of_month = DateTime.DaysInMonth(year, month);
            week_dt = new DateTime(year, month, days_of_month);
            int tempweek2 = Convert.ToInt32(week_dt.DayOfWeek);

            int week_num = 1;
            int temp_count = 0;
            SYSTEM_TIME temp = Time;
            for (int i = 0; i < days_of_month; i++)
            {
                if ((int)temp.ToDateTime().DayOfWeek == dayofweek)
                {
                    if (week_num == week)
                    {
                        break;
                    }
                    week_num++;
                }
                temp = temp.AddSeconds(86400);
                temp_count++;
            }

            startDayOfWeek = temp_count;
            // The counted offset in days, converted to seconds.
            Time = Time.AddSeconds(startDayOfWeek * 86400);
            Time = Time.AddSeconds(hour * 60 * 60);

            return Time;
        }
    }

}
