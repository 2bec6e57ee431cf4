using System;
using System.IO;
using System.Xml;

namespace BackupUtilities
{
    /// <summary>
    /// The suite's settings and backup jobs. Settings live in the software settings file
    /// (Logging.GetSoftwareSettingsPath), one element per setting under the document element;
    /// a setter writes the file at once, so every program sees the change.
    /// </summary>
    public partial class BackupConfig
    {
        private static readonly Lazy<BackupConfig> mInstance = new Lazy<BackupConfig>(() => new BackupConfig());
        private static readonly object mSettingsLock = new object();

        public static BackupConfig Instance
        {
            get { return mInstance.Value; }
        }

        private BackupConfig()
        {
        }

        /// <summary>
        /// Reads one setting of a settings file; null when the file or the setting is absent.
        /// </summary>
        public string ReadConfigSetting(string path, string name)
        {
            lock (mSettingsLock)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return null;
                    }
                    XmlDocument doc = new XmlDocument();
                    doc.Load(path);
                    return doc.DocumentElement?[name]?.InnerText;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private void WriteConfigSetting(string path, string name, string value)
        {
            lock (mSettingsLock)
            {
                XmlDocument doc = new XmlDocument();
                if (File.Exists(path))
                {
                    doc.Load(path);
                }
                if (doc.DocumentElement == null)
                {
                    doc.AppendChild(doc.CreateElement("Settings"));
                }
                XmlElement element = doc.DocumentElement[name];
                if (element == null)
                {
                    element = doc.CreateElement(name);
                    doc.DocumentElement.AppendChild(element);
                }
                element.InnerText = value ?? string.Empty;
                doc.Save(path);
            }
        }

        private string GetSetting(string name, string defaultValue = "")
        {
            return ReadConfigSetting(Logging.GetSoftwareSettingsPath(), name) ?? defaultValue;
        }

        private void SetSetting(string name, string value)
        {
            WriteConfigSetting(Logging.GetSoftwareSettingsPath(), name, value);
        }

        private bool GetBool(string name)
        {
            return GetSetting(name, "0") == "1";
        }

        private void SetBool(string name, bool value)
        {
            SetSetting(name, value ? "1" : "0");
        }

        private uint GetUInt(string name, uint defaultValue = 0)
        {
            uint value;
            return uint.TryParse(GetSetting(name), out value) ? value : defaultValue;
        }

        private void SetUInt(string name, uint value)
        {
            SetSetting(name, value.ToString());
        }
    }
}
