using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommonLib;
using ScheduleBackupControl;

namespace SBCommonLib
{
    /// <summary>
    /// The mini server the configuration client talks to: listens on the loopback at the port ScheduleBackup\Port,
    /// one XMLConnection per client; every SBRequest received goes to the registered callback.
    /// </summary>
    public class SBServerMan
    {
        private TcpListener m_Listener = null;
        private Thread m_AcceptThread = null;
        private DeleSBCallBack m_CallBack = null;
        private List<NetworkLib.BaseSession> m_lstSession = new List<NetworkLib.BaseSession>();

        public void Reg_CallBackFunc(DeleSBCallBack pCallBack)
        {
            m_CallBack = pCallBack;
        }

        public void StartMiniServer()
        {
            m_Listener = new TcpListener(IPAddress.Loopback, CommUtil.GetRegIntValueEx("ScheduleBackup", "Port"));
            // Lets a restarted server bind the port while its old connections are in TIME_WAIT.
            m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_Listener.Start();
            m_AcceptThread = new Thread(AcceptThreadProc);
            m_AcceptThread.IsBackground = true;
            m_AcceptThread.Start(m_Listener);
        }

        public void StopMiniServer()
        {
            if (m_Listener == null)
            {
                return;
            }
            m_Listener.Stop();
            m_Listener = null;
            lock (m_lstSession)
            {
                foreach (NetworkLib.BaseSession pSession in m_lstSession)
                {
                    pSession.Close();
                }
                m_lstSession.Clear();
            }
        }

        /// <summary>The sessions still connected, oldest first.</summary>
        public List<NetworkLib.BaseSession> GetSession(int nType)
        {
            lock (m_lstSession)
            {
                m_lstSession.RemoveAll(x => x.IsConnected == false);
                return new List<NetworkLib.BaseSession>(m_lstSession);
            }
        }

        private void AcceptThreadProc(object objListener)
        {
            TcpListener pListener = (TcpListener)objListener;
            try
            {
                while (true)
                {
                    XMLConnection pConn = new XMLConnection(pListener.AcceptTcpClient(), m_CallBack);
                    lock (m_lstSession)
                    {
                        m_lstSession.Add(pConn);
                    }
                    pConn.Start();
                }
            }
            catch (System.Exception ex) when (ex is SocketException || ex is System.ObjectDisposedException)
            {
                // the listener was stopped
            }
        }
    }
}
