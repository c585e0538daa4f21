/*
 * Part of BackupControlCentre: one pass over the shared record-control list that prepares and
 * starts the idle controls, holding the list's lock for the whole pass, so anything else that
 * locks m_ListRecControl waits until every start call has returned.
 */
using System;
using CommonLib.Channels;
using SBCommonLib;

namespace ScheduleBackupControl
{
    partial class BackupControlCentre
    {
        /// <summary>
        /// Starts every record control that is not running and whose current camera has a schedule and is ready (or
        /// reset for a new window), giving its cameras the backup list's schedule window where they have none.
        /// </summary>
        void ControlRecCtrl()
        {
            lock (m_ListRecControl)
            {
                for (int i = 0; i < m_ListRecControl.Count; i++)
                {
                    RecordControl RecCtrl = m_ListRecControl[i];
                    CameraTimeTableUnit TimeUnit = RecCtrl.TTUnit;
                    // A true GoFlag means the control is already running. The status test and the
                    // schedule test look only at the camera at the control's current index, not at
                    // the other cameras in its list.
                    if (RecCtrl.GoFlag || (TimeUnit.m_nRecStatus != REC_STATUS.READY && TimeUnit.m_nRecStatus != REC_STATUS.NONE) || TimeUnit.GetScheduleInfo == null)
                    {
                        continue;
                    }

                    for (int j = 0; j < RecCtrl.m_lstTTUnit.Count; j++)
                    {
                        CameraProgressTimeTableUnit pProgress = RecCtrl.m_lstTTUnit[j].m_ProgressTimeTable;
                        // DateTime.MinValue marks a window not yet set, so a window that is
                        // already set is kept. This loop covers every camera of the control, not
                        // just the current one.
                        if (pProgress.m_ExpectMaxDt == DateTime.MinValue)
                        {
                            SBBackupList pList = SBBackupListInfo.GetSbBackupList(RecCtrl.m_lstTTUnit[j].m_nSBBackupListUID);
                            // The cycle comes from the current camera's schedule and is used for
                            // all of the control's cameras: WEEKLY stays weekly, and any other
                            // cycle, HOLIDAY or HOURLY included, is computed as DAILY.
                            ScheduleInfo.TIME_CYCLE nCycle = TimeUnit.GetScheduleInfo.m_nTimeCycle == ScheduleInfo.TIME_CYCLE.WEEKLY ? ScheduleInfo.TIME_CYCLE.WEEKLY : ScheduleInfo.TIME_CYCLE.DAILY;
                            pProgress.m_ExpectMaxDt = SystemControl.GetExpectMaxDt(pList, nCycle, (int)pList.m_nStartDateOfWeek);
                            pProgress.m_ExpectMinDt = SystemControl.GetExpectMinDt(pList, nCycle, (int)pList.m_nStartDateOfWeek);
                        }
                    }

                    // TimeUnit is a local copy of the list's reference, so if either call assigns
                    // a new object through ref, only this local changes and the control's list
                    // still holds the old unit.
                    SystemControl.SetArrayDeviceTimeTable(TimeUnit.GetScheduleInfo, ref TimeUnit);
                    RecCtrl.m_RecDeviceCtrl.ResetRecordDeviceControl(ref TimeUnit);
                    RecCtrl.StartService();
                }
            }
        }
    }
}
