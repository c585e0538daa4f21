// Stand-in for the platform's NasCtrlClass: Windows network-drive mapping (net use / WNetAddConnection2).
// A NAS share is a local folder listed, with its account, in the site file; mappings live in this process.
using System.Collections.Generic;
using System.IO;
using DllSystemMan;

namespace XTile
{
    public static class NasCtrlClass
    {
        public const int NO_ERROR = 0;
        public const int ERROR_BAD_NETPATH = 53;
        public const int ERROR_ALREADY_ASSIGNED = 85;
        public const int ERROR_INVALID_PASSWORD = 86;
        public const int ERROR_INVALID_PASSWORDNAME = 1216;
        public const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;
        public const int ERROR_NOT_CONNECTED = 2250;

        private class NasMapping
        {
            public string m_strShare;
            public string m_strID;
        }

        /// <summary>The mapped drives by letter ("Z:").</summary>
        private static Dictionary<string, NasMapping> m_dicMapping = new Dictionary<string, NasMapping>();

        /// <summary>Maps the drive letter strPath (such as "Z:") to the share strIP; a Windows error number.</summary>
        public static int CreateNasDrive(string strIP, string strID, string strPW, ref string strMappedDrive, string strPath, bool bPersistent)
        {
            // bPersistent is ignored in this stub, so the mapping lasts only as long as this
            // process; a persistent Windows drive mapping is restored at the next logon.
            int nError = MapDrive(strIP, strID, strPW, strPath);
            if (nError == NO_ERROR)
            {
                strMappedDrive = strPath;
            }
            return nError;
        }

        /// <summary>The same mapping as CreateNasDrive; strOutput gets the error text, or "" on success.</summary>
        public static int AddConnection2(string strIP, string strPath, string strID, string strPW, ref string strOutput)
        {
            int nError = MapDrive(strIP, strID, strPW, strPath);
            strOutput = nError == NO_ERROR ? "" : getErrorForNumber(nError);
            return nError;
        }

        /// <summary>Drops every mapping whose drive letter or share is strTarget.</summary>
        public static void DeleteNetUsetExecute(string strTarget)
        {
            lock (m_dicMapping)
            {
                foreach (string strDrive in new List<string>(m_dicMapping.Keys))
                {
                    if (strDrive == strTarget || IsSameShare(m_dicMapping[strDrive].m_strShare, strTarget))
                    {
                        m_dicMapping.Remove(strDrive);
                    }
                }
            }
        }

        /// <summary>Unmaps the drive letter; null on success, the error text when it was not mapped.</summary>
        public static string DisconnectRemote(string strDrive)
        {
            lock (m_dicMapping)
            {
                return m_dicMapping.Remove(strDrive) ? null : getErrorForNumber(ERROR_NOT_CONNECTED);
            }
        }

        public static List<string> GetNetworkDrive()
        {
            lock (m_dicMapping)
            {
                return new List<string>(m_dicMapping.Keys);
            }
        }

        /// <summary>strIP gets the share the drive letter maps ("" if none); true when it is not a mapped drive.</summary>
        public static bool IsLocalDrive(string strDrive, ref string strIP)
        {
            lock (m_dicMapping)
            {
                NasMapping pMapping;
                bool bMapped = m_dicMapping.TryGetValue(strDrive, out pMapping);
                strIP = bMapped ? pMapping.m_strShare : "";
                return !bMapped;
            }
        }

        public static string getErrorForNumber(int nError)
        {
            switch (nError)
            {
                case NO_ERROR:
                    return "The operation completed successfully.";
                case ERROR_BAD_NETPATH:
                    return "The network path was not found.";
                case ERROR_ALREADY_ASSIGNED:
                    return "The local device name is already in use.";
                case ERROR_INVALID_PASSWORD:
                    return "The specified network password is not correct.";
                case ERROR_INVALID_PASSWORDNAME:
                    return "The format of the specified password is invalid.";
                case ERROR_SESSION_CREDENTIAL_CONFLICT:
                    return "Multiple connections to a shared resource by one user with more than one user name are not allowed.";
                case ERROR_NOT_CONNECTED:
                    return "This network connection does not exist.";
                default:
                    return "Error " + nError;
            }
        }

        private static int MapDrive(string strShare, string strID, string strPW, string strDrive)
        {
            SiteNasShare pShare = SiteFile.Load().m_lstNasShare.Find(x => IsSameShare(x.m_strPath, strShare));
            if (pShare == null || Directory.Exists(pShare.m_strPath) == false)
            {
                return ERROR_BAD_NETPATH;
            }
            lock (m_dicMapping)
            {
                foreach (KeyValuePair<string, NasMapping> pair in m_dicMapping)
                {
                    if (IsSameShare(pair.Value.m_strShare, strShare) && pair.Value.m_strID != strID)
                    {
                        return ERROR_SESSION_CREDENTIAL_CONFLICT;
                    }
                    // In this stub, mapping a drive letter again to the share it already maps
                    // succeeds and overwrites the entry; Windows answers ERROR_ALREADY_ASSIGNED
                    // for any drive letter that is already connected.
                    if (pair.Key == strDrive && IsSameShare(pair.Value.m_strShare, strShare) == false)
                    {
                        return ERROR_ALREADY_ASSIGNED;
                    }
                }
                if (pShare.m_strID != strID || pShare.m_strPassword != strPW)
                {
                    return ERROR_INVALID_PASSWORD;
                }
                NasMapping pMapping = new NasMapping();
                pMapping.m_strShare = strShare;
                pMapping.m_strID = strID;
                m_dicMapping[strDrive] = pMapping;
            }
            return NO_ERROR;
        }

        private static bool IsSameShare(string strShare1, string strShare2)
        {
            return strShare1.TrimEnd('\\', '/') == strShare2.TrimEnd('\\', '/');
        }
    }
}
