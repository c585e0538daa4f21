// Stand-in for the platform's XTile FileRecord: the SEC/AVI backup file writer. Writes the frames it is
// given into <folder>\<name>, optionally signs the file, and renames it after the recorded time span.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CommonLib;

namespace XTile
{
    public class FileRecord
    {
        private static readonly byte[] FILE_MAGIC = Encoding.ASCII.GetBytes("SREC");
        private static readonly byte[] SIGN_MAGIC = Encoding.ASCII.GetBytes("SIGN");
        private const string EMPTY_TIME_SPAN = "_00000000_000000_000000";

        public FISHEYE_VIEWMODE_TYPE_SEC m_nViewType;
        public int m_nSubViewNum;

        private readonly object m_Lock = new object();
        private FileStream m_FileStream = null;
        private BinaryWriter m_Writer = null;
        private string m_strFolder = "";
        private string m_strFileName = "";
        private string m_strSignPassword = null;
        private string m_strSignCertPath = null;
        private bool m_bHasVideo = false;
        private SYSTEM_TIME m_tFirstVideo;
        private SYSTEM_TIME m_tLastVideo;

        /// <summary>Sign the files closed from now on with this .pfx; (null, null) turns signing off.</summary>
        public void SetDigitalSignitureInfo(string strPassword, string strCertPath)
        {
            lock (m_Lock)
            {
                m_strSignPassword = strPassword;
                m_strSignCertPath = strCertPath;
            }
        }

        /// <summary>Opens strFolder\strFileName (strFileName carries the extension) and writes the header.</summary>
        public void StartRecord(string strFolder, string strFileName, string strDeviceName, string strCameraName, string strPassword, int nReserved1, int nReserved2, CODEC_TYPE nVideoCodec, CODEC_TYPE nAudioCodec, RECORD_FILE_TYPE nFileType, int nReserved3, int nTrackIndex)
        {
            lock (m_Lock)
            {
                if (m_FileStream != null)
                {
                    StopRecord();
                }
                m_strFolder = strFolder ?? "";
                m_strFileName = strFileName ?? "";
                m_bHasVideo = false;
                m_tFirstVideo = new SYSTEM_TIME();
                m_tLastVideo = new SYSTEM_TIME();
                try
                {
                    m_FileStream = new FileStream(m_strFolder + "\\" + m_strFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                    m_Writer = new BinaryWriter(m_FileStream, Encoding.UTF8);
                    m_Writer.Write(FILE_MAGIC);
                    m_Writer.Write(strDeviceName ?? "");
                    m_Writer.Write(strCameraName ?? "");
                    m_Writer.Write((int)nFileType);
                    m_Writer.Flush();
                }
                catch (Exception)
                {
                    CloseFile();
                }
            }
        }

        /// <summary>Appends a video or audio frame; RES_CODE.NONE, or FILE_WRITE_ERROR when nothing is open or the write fails.</summary>
        public int OnMedia(MediaFrame pFrame)
        {
            lock (m_Lock)
            {
                if (pFrame.nMediaType != MEDIA_TYPE.VIDEO && pFrame.nMediaType != MEDIA_TYPE.AUDIO)
                {
                    return (int)RES_CODE.NONE;
                }
                if (m_Writer == null)
                {
                    return (int)RES_CODE.FILE_WRITE_ERROR;
                }
                byte[] pData = pFrame.m_pData ?? new byte[0];
                try
                {
                    m_Writer.Write((byte)pFrame.nMediaType);
                    WriteTime(m_Writer, pFrame.m_tRecTime);
                    m_Writer.Write(pData.Length);
                    m_Writer.Write(pData);
                    m_Writer.Flush();
                }
                catch (Exception)
                {
                    return (int)RES_CODE.FILE_WRITE_ERROR;
                }
                if (pFrame.nMediaType == MEDIA_TYPE.VIDEO)
                {
                    if (!m_bHasVideo)
                    {
                        m_tFirstVideo = pFrame.m_tRecTime;
                        m_bHasVideo = true;
                    }
                    m_tLastVideo = pFrame.m_tRecTime;
                }
                return (int)RES_CODE.NONE;
            }
        }

        /// <summary>
        /// Closes, signs (when set) and renames the file to name_yyyyMMdd_HHmmss_HHmmss.ext; returns the new path,
        /// null when nothing was open, "" when closing, signing or renaming failed.
        /// </summary>
        public string StopRecord()
        {
            lock (m_Lock)
            {
                if (m_FileStream == null)
                {
                    return null;
                }
                string strOldPath = m_strFolder + "\\" + m_strFileName;
                try
                {
                    m_Writer.Flush();
                }
                catch (Exception)
                {
                    CloseFile();
                    return "";
                }
                if (!CloseFile())
                {
                    return "";
                }
                if (!string.IsNullOrEmpty(m_strSignCertPath) && !SignFile(strOldPath))
                {
                    return "";
                }
                string strNewName = MakeFinalName();
                string strNewPath = m_strFolder + "\\" + strNewName;
                try
                {
                    if (File.Exists(strNewPath))
                    {
                        File.Delete(strNewPath);
                    }
                    File.Move(strOldPath, strNewPath);
                }
                catch (Exception)
                {
                    return "";
                }
                return strNewPath;
            }
        }

        private bool CloseFile()
        {
            bool bResult = true;
            try
            {
                if (m_Writer != null)
                {
                    m_Writer.Close();
                }
                else if (m_FileStream != null)
                {
                    m_FileStream.Close();
                }
            }
            catch (Exception)
            {
                bResult = false;
            }
            m_Writer = null;
            m_FileStream = null;
            return bResult;
        }

        private bool SignFile(string strPath)
        {
            try
            {
                byte[] pContent = File.ReadAllBytes(strPath);
                byte[] pSignature;
                using (X509Certificate2 pCert = new X509Certificate2(m_strSignCertPath, m_strSignPassword))
                using (RSA pKey = pCert.GetRSAPrivateKey())
                {
                    if (pKey == null)
                    {
                        return false;
                    }
                    pSignature = pKey.SignData(pContent, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                using (FileStream pStream = new FileStream(strPath, FileMode.Append, FileAccess.Write))
                using (BinaryWriter pWriter = new BinaryWriter(pStream))
                {
                    pWriter.Write(SIGN_MAGIC);
                    pWriter.Write(pSignature.Length);
                    pWriter.Write(pSignature);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private string MakeFinalName()
        {
            string strName = m_strFileName;
            string strExt = "";
            int nSeparator = strName.LastIndexOfAny(new char[] { '\\', '/' });
            int nDot = strName.LastIndexOf('.');
            if (nDot > nSeparator)
            {
                strExt = strName.Substring(nDot);
                strName = strName.Substring(0, nDot);
            }
            string strSpan = EMPTY_TIME_SPAN;
            if (m_bHasVideo)
            {
                strSpan = string.Format("_{0:D4}{1:D2}{2:D2}_{3:D2}{4:D2}{5:D2}_{6:D2}{7:D2}{8:D2}",
                    m_tFirstVideo.wYear, m_tFirstVideo.wMonth, m_tFirstVideo.wDay,
                    m_tFirstVideo.wHour, m_tFirstVideo.wMinute, m_tFirstVideo.wSecond,
                    m_tLastVideo.wHour, m_tLastVideo.wMinute, m_tLastVideo.wSecond);
            }
            return strName + strSpan + strExt;
        }

        private static void WriteTime(BinaryWriter pWriter, SYSTEM_TIME tTime)
        {
            pWriter.Write(tTime.wYear);
            pWriter.Write(tTime.wMonth);
            pWriter.Write(tTime.wDay);
            pWriter.Write(tTime.wHour);
            pWriter.Write(tTime.wMinute);
            pWriter.Write(tTime.wSecond);
            pWriter.Write(tTime.bDST);
        }
    }
}
