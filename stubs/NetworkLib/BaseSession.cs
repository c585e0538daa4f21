// Stand-in for the platform's NetworkLib: a TCP session that sends and receives one text line at a time.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetworkLib
{
    public abstract class BaseSession
    {
        private TcpClient m_Client;
        private StreamWriter m_Writer;
        private Thread m_ReceiveThread;

        protected BaseSession(TcpClient pClient)
        {
            m_Client = pClient;
            m_Writer = new StreamWriter(pClient.GetStream(), new UTF8Encoding(false));
            m_Writer.AutoFlush = true;
        }

        /// <summary>Starts the thread that hands each received line to OnReceiveLine.</summary>
        public void Start()
        {
            m_ReceiveThread = new Thread(ReceiveLoop);
            m_ReceiveThread.IsBackground = true;
            m_ReceiveThread.Start();
        }

        public bool IsConnected { get; private set; } = true;

        public void SendLine(string strLine)
        {
            lock (m_Writer)
            {
                m_Writer.WriteLine(strLine);
            }
        }

        public void Close()
        {
            IsConnected = false;
            m_Client.Close();
        }

        /// <summary>Called on the receive thread for each line the peer sent.</summary>
        protected abstract void OnReceiveLine(string strLine);

        private void ReceiveLoop()
        {
            try
            {
                StreamReader pReader = new StreamReader(m_Client.GetStream(), Encoding.UTF8);
                string strLine;
                while ((strLine = pReader.ReadLine()) != null)
                {
                    OnReceiveLine(strLine);
                }
            }
            catch (Exception)
            {
            }
            IsConnected = false;
        }
    }
}
