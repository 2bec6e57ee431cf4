using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using BackupUtilities;
using BackupSettings.DataAccess;

namespace BackupSettings.Controls
{
    /// <summary>
    /// Tri-state tree of the real-time (CDP) extension list: five categories, one checkbox per
    /// extension. Added or removed extensions are written to the list file at once (the dialog
    /// keeps a copy to restore on cancel); the checks are written by FlushSelectionChanges.
    /// </summary>
    public partial class Popup_ExtensionList : UserControl
    {
        /// <summary>Set when a check, an addition or a removal changed the list.</summary>
        public static bool WasChangeMade = false;

        // Category elements of the list file, in the order CreateExtensionList reads them, with
        // the element holding each one's count.
        private static readonly string[] mCategories = { "pictures", "docs", "music", "video", "other" };
        private static readonly string[] mCounts = { "piccount", "doccount", "muscount", "vidcount", "newcount" };

        public Popup_ExtensionList()
        {
            InitializeComponent();
            WasChangeMade = false;
            LoadTree();
        }

        private void LoadTree()
        {
            try
            {
                tvExtensions.ItemsSource = ExtensionViewModel.CreateExtensionList();
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("Popup_ExtensionList: LoadTree error=" + ex.Message);
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            WasChangeMade = true;
        }

        private static List<ExtensionViewModel>[] CategoryLists()
        {
            return new List<ExtensionViewModel>[] { ExtensionViewModel.mPicExtensionList, ExtensionViewModel.mDocExtensionList,
                ExtensionViewModel.mMusExtensionList, ExtensionViewModel.mVidExtensionList, ExtensionViewModel.mNewExtensionList };
        }

        /// <summary>
        /// Writes each extension's check ("sel") back to the list file.
        /// </summary>
        public void FlushSelectionChanges()
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(Logging.GetCdpExtensionListPath());
                XmlElement root = xDoc.DocumentElement;
                List<ExtensionViewModel>[] lists = CategoryLists();

                for (int c = 0; c < mCategories.Length; c++)
                {
                    XmlNode category = root[mCategories[c]];
                    if (category == null || lists[c] == null)
                        continue;
                    // The view models were read by child position, so they are written back the same way.
                    for (int i = 0; i < lists[c].Count && i < category.ChildNodes.Count; i++)
                    {
                        category.ChildNodes[i]["sel"].InnerText = lists[c][i].IsChecked == true ? "1" : "0";
                    }
                }
                xDoc.Save(Logging.GetCdpExtensionListPath());
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("FlushSelectionChanges: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Adds an extension such as "*.abc" to the "other" category, checked. An extension
        /// already listed in any category is left as it is.
        /// </summary>
        public void AddExtension(string extension)
        {
            try
            {
                FlushSelectionChanges();
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(Logging.GetCdpExtensionListPath());
                XmlElement root = xDoc.DocumentElement;

                if (FindExtension(root, extension, out _) != null)
                    return;

                XmlElement ext = xDoc.CreateElement("ext");
                XmlElement name = xDoc.CreateElement("name");
                name.InnerText = extension;
                XmlElement desc = xDoc.CreateElement("desc");
                XmlElement sel = xDoc.CreateElement("sel");
                sel.InnerText = "1";
                ext.AppendChild(name);
                ext.AppendChild(desc);
                ext.AppendChild(sel);
                root["other"].AppendChild(ext);
                root["newcount"].InnerText = (Convert.ToUInt32(root["newcount"].InnerText) + 1).ToString();

                xDoc.Save(Logging.GetCdpExtensionListPath());
                WasChangeMade = true;
                LoadTree();
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("AddExtension: Exception error=" + ex.Message);
            }
        }

        /// <summary>
        /// Removes an extension such as "*.abc" from whichever category lists it.
        /// </summary>
        public void RemoveExtension(string extension)
        {
            try
            {
                FlushSelectionChanges();
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(Logging.GetCdpExtensionListPath());
                XmlElement root = xDoc.DocumentElement;

                XmlNode ext = FindExtension(root, extension, out int category);
                if (ext == null)
                    return;

                ext.ParentNode.RemoveChild(ext);
                root[mCounts[category]].InnerText = (Convert.ToUInt32(root[mCounts[category]].InnerText) - 1).ToString();

                xDoc.Save(Logging.GetCdpExtensionListPath());
                WasChangeMade = true;
                LoadTree();
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("RemoveExtension: Exception error=" + ex.Message);
            }
        }

        private static XmlNode FindExtension(XmlElement root, string extension, out int category)
        {
            for (category = 0; category < mCategories.Length; category++)
            {
                XmlNode node = root[mCategories[category]];
                if (node == null)
                    continue;
                foreach (XmlNode ext in node.ChildNodes)
                {
                    if (ext["name"] != null && String.Equals(ext["name"].InnerText, extension, StringComparison.OrdinalIgnoreCase))
                        return ext;
                }
            }
            category = -1;
            return null;
        }
    }
}
