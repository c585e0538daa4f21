/*
 * Subclasses get a single background thread per control that drains a message queue before a media
 * queue and calls the abstract hooks, so OnResponse, OnEvent and OnMedia never run at the same
 * time for one control. Any thread may push. Each push signals one AutoResetEvent, which wakes the
 * loop when it has found both queues empty. StartMsgQueue and StopMsgQueue bracket the thread's
 * life, and the unit list with its index picks what TTUnit returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using CommonLib;
using SBCommonLib;

namespace ScheduleBackupControl
{
    /// <summary>
    /// The cameras a record control backs up one after another, and the thread that hands it, in order,
    /// the responses, events and media the managers send.
    /// </summary>
    internal abstract class RecordControlBase
    {
        /// <summary>The queue of media, emptied with Clear() as RecordControl does.</summary>
        protected class MediaObjQueue : UnitQueue<MediaObj>
        {
            public void Clear()
            {
                QueueClear();
            }
        }

        /// <summary>
        /// TTUnit indexes this list, so it must hold at least one unit before TTUnit is read; an
        /// empty list makes TTUnit throw.
        /// </summary>
        public List<CameraTimeTableUnit> m_lstTTUnit = new List<CameraTimeTableUnit>();
        protected Guid m_nCamUID;
        protected bool m_bGoFlag = false;
        protected uint m_nMediaID = 0;
        /// <summary>
        /// While this is false, the loop handles only responses and events, and media stay queued
        /// until it is set again.
        /// </summary>
        protected bool m_bHandleMediaObj = true;
        protected MediaObjQueue m_MedQueue = new MediaObjQueue();
        /// <summary>
        /// Set just before OnMedia, so it holds the media being handled or the last media handled.
        /// </summary>
        protected MediaObj m_Objmed = null;

        private UnitQueue<object> m_MsgQueue = new UnitQueue<object>();
        /// <summary>
        /// A Set with no waiter leaves the event signalled, so a push made between the loop's empty
        /// check and its WaitOne still wakes it at once.
        /// </summary>
        private AutoResetEvent m_evtQueue = new AutoResetEvent(false);
        /// <summary>
        /// The loop runs only while this equals its own thread, so clearing it ends the loop after
        /// the current item. It is volatile so the loop sees the change without taking the lock.
        /// </summary>
        private volatile Thread m_MsgThread = null;
        private object m_objMsgThreadLock = new object();
        private int m_nTTUnitIndex = 0;

        public CameraTimeTableUnit TTUnit
        {
            get { return m_lstTTUnit[m_nTTUnitIndex]; }
        }

        public int TTUnitIndex
        {
            get { return m_nTTUnitIndex; }
        }

        public Guid CamUID
        {
            get { return m_nCamUID; }
        }

        public bool GoFlag
        {
            get { return m_bGoFlag; }
        }

        /// <summary>Moves to the next camera, back to the first past the last; false when it went back.</summary>
        public bool IncreaseTTUnitIndex()
        {
            // Example with 3 units: index 2 becomes 3, which is not below 3, so it goes back to 0
            // and the method returns false. With an empty list, any call also returns false.
            m_nTTUnitIndex++;
            if (m_nTTUnitIndex >= m_lstTTUnit.Count)
            {
                m_nTTUnitIndex = 0;
                return false;
            }
            return true;
        }

        public void InitTTUnitIndex()
        {
            m_nTTUnitIndex = 0;
        }

        public void PushMessage(RequestObj ReqObj)
        {
            m_MsgQueue.Push(ReqObj);
            m_evtQueue.Set();
        }

        public void PushMessage(EventObj EvtObj)
        {
            m_MsgQueue.Push(EvtObj);
            m_evtQueue.Set();
        }

        public void PushMedobj(MediaObj MedObj)
        {
            m_MedQueue.Push(MedObj);
            m_evtQueue.Set();
        }

        protected void StartMsgQueue()
        {
            lock (m_objMsgThreadLock)
            {
                // A second call while a thread is running does nothing, so one control never gets
                // two loops.
                if (m_MsgThread != null)
                {
                    return;
                }
                m_MsgThread = new Thread(MsgThreadProc);
                m_MsgThread.IsBackground = true;
                m_MsgThread.Start();
            }
        }

        protected void StopMsgQueue()
        {
            Thread pThread;
            lock (m_objMsgThreadLock)
            {
                pThread = m_MsgThread;
                m_MsgThread = null;
            }
            // Pending items are dropped, and the Set wakes a waiting loop so it rechecks
            // m_MsgThread and exits.
            m_MsgQueue.QueueClear();
            m_MedQueue.Clear();
            m_evtQueue.Set();
            // No join is done from the loop's own thread (for example from inside a hook), which
            // would otherwise wait a second and then abort itself. Any other thread that does not
            // finish within a second is aborted.
            if (pThread != null && pThread != Thread.CurrentThread && pThread.Join(1000) == false)
            {
                pThread.Abort();
            }
        }

        private void MsgThreadProc()
        {
            while (m_MsgThread == Thread.CurrentThread)
            {
                object pMsg = m_MsgQueue.Pop();
                // Media are taken only when no message is waiting. If a response arrives while
                // media are queued, it is handled before the next media.
                MediaObj pMedia = (pMsg == null && m_bHandleMediaObj) ? m_MedQueue.Pop() : null;
                try
                {
                    if (pMsg is RequestObj)
                    {
                        OnResponse((RequestObj)pMsg);
                    }
                    else if (pMsg is EventObj)
                    {
                        OnEvent((EventObj)pMsg);
                    }
                    else if (pMedia != null)
                    {
                        m_Objmed = pMedia;
                        OnMedia(pMedia);
                    }
                    else
                    {
                        // There is no timeout, so an idle loop sleeps until the next push or
                        // StopMsgQueue.
                        m_evtQueue.WaitOne();
                    }
                }
                catch (ThreadAbortException)
                {
                    // Caught apart so that an abort from StopMsgQueue is not logged as an error.
                    throw;
                }
                catch (Exception ex)
                {
                    // The failing item is dropped and the loop goes on, so one exception in a hook
                    // does not end the thread.
                    SystemControl.PrintDebug("[RecordControlBase] " + ex);
                }
            }
        }

        public abstract void StartService();
        public abstract void StopService();
        public abstract void Release();
        protected abstract void OnResponse(RequestObj ResObj);
        protected abstract void OnEvent(EventObj EvtObj);
        /// <summary>
        /// The loop ignores the returned value.
        /// </summary>
        protected abstract int OnMedia(MediaObj MedObj);
    }
}
