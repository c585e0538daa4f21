// Stand-in for the platform's CommonLib services: the process's object store (DataCenter), the
// registry and OS helpers (CommUtil, settings under HKEY_CURRENT_USER\Software\SSM) and the string
// tables (Language, loaded from Language\<LANGUAGE_TYPE>.xml beside the program).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using CommonLib.Channels;
using Microsoft.Win32;

namespace CommonLib
{
    public class DataCenter
    {
        private static DataCenter m_Instance = new DataCenter();
        private Dictionary<Guid, BaseUnit> m_dicChannel = new Dictionary<Guid, BaseUnit>();
        private Dictionary<Guid, BaseConfig> m_dicConfig = new Dictionary<Guid, BaseConfig>();

        public Guid UserUuid { get; set; }

        public static DataCenter GetInstance()
        {
            return m_Instance;
        }

        public BaseUnit GetChannel(Guid Uuid)
        {
            lock (m_dicChannel)
            {
                BaseUnit pUnit;
                return m_dicChannel.TryGetValue(Uuid, out pUnit) ? pUnit : null;
            }
        }

        public void UpdateChannel(BaseUnit pUnit)
        {
            lock (m_dicChannel)
            {
                m_dicChannel[pUnit.Uuid] = pUnit;
            }
        }

        public BaseConfig GetConfig(Guid Uuid)
        {
            lock (m_dicConfig)
            {
                BaseConfig pConfig;
                return m_dicConfig.TryGetValue(Uuid, out pConfig) ? pConfig : null;
            }
        }

        public void UpdateConfig(BaseConfig pConfig)
        {
            lock (m_dicConfig)
            {
                m_dicConfig[pConfig.Uuid] = pConfig;
            }
        }
    }

    public static class CommUtil
    {
        private const string REG_ROOT = "Software\\SSM\\";
        private static MODEL_TYPE m_nModelType = MODEL_TYPE.NONE;
        /// <summary>Mono's registry loses values when one key is opened and disposed on several threads at once.</summary>
        private static object m_RegLock = new object();

        private static object ReadReg(string strSection, string strKey)
        {
            lock (m_RegLock)
            {
                using (RegistryKey pKey = Registry.CurrentUser.OpenSubKey(REG_ROOT + strSection))
                {
                    return pKey == null ? null : pKey.GetValue(strKey);
                }
            }
        }

        public static int GetRegIntValueEx(string strSection, string strKey)
        {
            int nValue;
            object pValue = ReadReg(strSection, strKey);
            return pValue != null && int.TryParse(pValue.ToString(), out nValue) ? nValue : 0;
        }

        /// <summary>Reads "Section\\Key" as a string; false when it is not set.</summary>
        public static bool GetRegValue(string strKeyPath, ref string strValue)
        {
            int nPos = strKeyPath.LastIndexOf('\\');
            object pValue = ReadReg(strKeyPath.Substring(0, nPos), strKeyPath.Substring(nPos + 1));
            if (pValue == null)
            {
                return false;
            }
            strValue = pValue.ToString();
            return true;
        }

        public static int GetOSLanguage()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? (int)LANGUAGE_TYPE.KOREAN : (int)LANGUAGE_TYPE.LANG_ENG;
        }

        public static void SetModelType(MODEL_TYPE nModelType)
        {
            m_nModelType = nModelType;
        }

        public static string GetDBPath()
        {
            string strPath = "";
            GetRegValue("COMMON\\DBPath", ref strPath);
            return strPath;
        }
    }

    public class Language
    {
        private static Language m_Instance = new Language();
        private Dictionary<string, string> m_dicText = new Dictionary<string, string>();

        public LANGUAGE_TYPE nLanguageType = LANGUAGE_TYPE.DEFAULT;

        public static Language GetInstance()
        {
            return m_Instance;
        }

        public void InitLanguage()
        {
            lock (m_dicText)
            {
                m_dicText.Clear();
            }
        }

        public void SetLanguage(LANGUAGE_TYPE nType)
        {
            string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Language", nType + ".xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(strFile);
            lock (m_dicText)
            {
                m_dicText.Clear();
                foreach (XmlElement pItem in doc.DocumentElement.GetElementsByTagName("String"))
                {
                    m_dicText[pItem.GetAttribute("ID")] = pItem.GetAttribute("Text");
                }
            }
            nLanguageType = nType;
        }

        public string GetText(string strID)
        {
            lock (m_dicText)
            {
                string strText;
                return m_dicText.TryGetValue(strID, out strText) ? strText : strID;
            }
        }
    }
}
