// Stand-in for the platform's NasCtrlClass: Windows network-drive mapping (net use / WNetAddConnection2).
// A NAS share is a local folder listed, with its account, in the site file; mappings live in this process.
using System;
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

        private const int ERROR_BAD_DEVICE = 1200;

        private class NasMapping
        {
            public string m_strShare = "";
            public string m_strID = "";
        }

        private static readonly object m_Lock = new object();
        private static readonly Dictionary<string, NasMapping> m_dicMapping = new Dictionary<string, NasMapping>();

        /// <summary>Maps the drive letter strPath (such as "Z:") to the share strIP; a Windows error number.</summary>
        public static int CreateNasDrive(string strIP, string strID, string strPW, ref string strMappedDrive, string strPath, bool bPersistent)
        {
            string strDrive = "";
            int nError = MapDrive(strIP, strID, strPW, strPath, ref strDrive);
            if (nError == NO_ERROR)
            {
                strMappedDrive = strDrive;
            }
            return nError;
        }

        /// <summary>The same mapping as CreateNasDrive; strOutput gets the error text, or "" on success.</summary>
        public static int AddConnection2(string strIP, string strPath, string strID, string strPW, ref string strOutput)
        {
            string strDrive = "";
            int nError = MapDrive(strIP, strID, strPW, strPath, ref strDrive);
            strOutput = nError == NO_ERROR ? "" : getErrorForNumber(nError);
            return nError;
        }

        /// <summary>Drops every mapping whose drive letter or share is strTarget.</summary>
        public static void DeleteNetUsetExecute(string strTarget)
        {
            string strDrive = NormalizeDrive(strTarget);
            lock (m_Lock)
            {
                List<string> lstRemove = new List<string>();
                foreach (KeyValuePair<string, NasMapping> pair in m_dicMapping)
                {
                    if (pair.Key == strDrive || IsSameShare(pair.Value.m_strShare, strTarget))
                    {
                        lstRemove.Add(pair.Key);
                    }
                }
                foreach (string strKey in lstRemove)
                {
                    m_dicMapping.Remove(strKey);
                }
            }
        }

        /// <summary>Unmaps the drive letter; null on success, the error text when it was not mapped.</summary>
        public static string DisconnectRemote(string strDrive)
        {
            lock (m_Lock)
            {
                if (m_dicMapping.Remove(NormalizeDrive(strDrive)))
                {
                    return null;
                }
            }
            return getErrorForNumber(ERROR_NOT_CONNECTED);
        }

        /// <summary>The mapped drive letters (a new list: callers change its items).</summary>
        public static List<string> GetNetworkDrive()
        {
            lock (m_Lock)
            {
                List<string> lstDrive = new List<string>(m_dicMapping.Keys);
                lstDrive.Sort(StringComparer.Ordinal);
                return lstDrive;
            }
        }

        /// <summary>strIP gets the share the drive letter maps ("" if none); true when it is not a mapped drive.</summary>
        public static bool IsLocalDrive(string strDrive, ref string strIP)
        {
            lock (m_Lock)
            {
                NasMapping pMapping;
                if (m_dicMapping.TryGetValue(NormalizeDrive(strDrive), out pMapping))
                {
                    strIP = pMapping.m_strShare;
                    return false;
                }
            }
            strIP = "";
            return true;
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

        private static int MapDrive(string strShare, string strID, string strPW, string strPath, ref string strDrive)
        {
            strDrive = NormalizeDrive(strPath);
            if (!IsDriveName(strDrive))
            {
                return ERROR_BAD_DEVICE;
            }
            List<SiteNasShare> lstShare = FindShare(strShare);
            if (lstShare.Count == 0 || !Directory.Exists(lstShare[0].m_strPath))
            {
                return ERROR_BAD_NETPATH;
            }
            SiteNasShare pShare = lstShare.Find(x => string.Equals(x.m_strID, strID ?? "", StringComparison.OrdinalIgnoreCase) && x.m_strPassword == (strPW ?? ""));
            if (pShare == null)
            {
                return ERROR_INVALID_PASSWORD;
            }
            lock (m_Lock)
            {
                NasMapping pMapping;
                if (m_dicMapping.TryGetValue(strDrive, out pMapping) && !IsSameShare(pMapping.m_strShare, pShare.m_strPath))
                {
                    return ERROR_ALREADY_ASSIGNED;
                }
                foreach (NasMapping pOther in m_dicMapping.Values)
                {
                    if (IsSameShare(pOther.m_strShare, pShare.m_strPath) && !string.Equals(pOther.m_strID, pShare.m_strID, StringComparison.OrdinalIgnoreCase))
                    {
                        return ERROR_SESSION_CREDENTIAL_CONFLICT;
                    }
                }
                if (pMapping == null)
                {
                    pMapping = new NasMapping();
                    pMapping.m_strShare = strShare;
                    pMapping.m_strID = pShare.m_strID;
                    m_dicMapping[strDrive] = pMapping;
                }
            }
            return NO_ERROR;
        }

        /// <summary>The site's entries for the share (one per account that may map it).</summary>
        private static List<SiteNasShare> FindShare(string strShare)
        {
            List<SiteNasShare> lstShare = new List<SiteNasShare>();
            if (string.IsNullOrEmpty(strShare))
            {
                return lstShare;
            }
            try
            {
                SiteFile pSite = SiteFile.Load();
                if (pSite.m_lstNasShare != null)
                {
                    lstShare = pSite.m_lstNasShare.FindAll(x => x != null && IsSameShare(x.m_strPath, strShare));
                }
            }
            catch (Exception)
            {
            }
            return lstShare;
        }

        private static bool IsSameShare(string strShare1, string strShare2)
        {
            if (string.IsNullOrEmpty(strShare1) || string.IsNullOrEmpty(strShare2))
            {
                return false;
            }
            return NormalizeShare(strShare1) == NormalizeShare(strShare2);
        }

        private static string NormalizeShare(string strShare)
        {
            string strResult = strShare.Replace('\\', '/').TrimEnd('/');
            return strResult.Length == 0 ? "/" : strResult;
        }

        private static string NormalizeDrive(string strDrive)
        {
            if (strDrive == null)
            {
                return "";
            }
            return strDrive.Trim().TrimEnd('\\', '/').ToUpperInvariant();
        }

        private static bool IsDriveName(string strDrive)
        {
            return strDrive.Length == 2 && strDrive[0] >= 'A' && strDrive[0] <= 'Z' && strDrive[1] == ':';
        }
    }
}
