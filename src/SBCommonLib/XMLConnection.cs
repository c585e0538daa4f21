/*
 * Exchanges SBRequest objects with one client, one XML line each way. Request_ScheduleBackup
 * serializes without a declaration or namespace attributes, with Indent left false so no line
 * breaks are added, and closes the session when sending throws IOException. OnReceiveLine parses
 * each incoming line and hands the request to the callback, dropping lines that do not
 * deserialize.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Serialization;
using ScheduleBackupControl;

namespace SBCommonLib
{
    /// <summary>One client of the mini server: each line either way is one SBRequest as XML.</summary>
    public class XMLConnection : NetworkLib.BaseSession
    {
        /// <summary>
        /// One serializer serves every connection; XmlSerializer's Serialize and Deserialize may be
        /// called from several threads at once.
        /// </summary>
        private static XmlSerializer m_Serializer = new XmlSerializer(typeof(SBRequest));
        private DeleSBCallBack m_CallBack;

        public XMLConnection(TcpClient pClient, DeleSBCallBack pCallBack)
            : base(pClient)
        {
            m_CallBack = pCallBack;
        }

        public void Request_ScheduleBackup(SBRequest pRequest)
        {
            XmlWriterSettings pSettings = new XmlWriterSettings();
            pSettings.OmitXmlDeclaration = true;
            XmlSerializerNamespaces pNamespaces = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace stops the default xmlns:xsi and
            // xmlns:xsd attributes from being written.
            pNamespaces.Add("", "");
            StringWriter pLine = new StringWriter();
            using (XmlWriter pWriter = XmlWriter.Create(pLine, pSettings))
            {
                m_Serializer.Serialize(pWriter, pRequest, pNamespaces);
            }
            try
            {
                SendLine(pLine.ToString());
            }
            catch (IOException)
            {
                // A failed send closes the session, so the caller gets no exception.
                Close();
            }
        }

        protected override void OnReceiveLine(string strLine)
        {
            SBRequest pRequest;
            try
            {
                pRequest = (SBRequest)m_Serializer.Deserialize(new StringReader(strLine));
            }
            catch (InvalidOperationException)
            {
                // Malformed XML, or XML that is not an SBRequest, makes Deserialize throw
                // InvalidOperationException; the line is dropped and the connection stays open.
                return;
            }
            m_CallBack(pRequest);
        }
    }
}
