/*
 * Builds a tri-state checkbox tree of file extensions from the extension list XML file: one root
 * entry with five category children, each holding one leaf per extension. CreateExtensionList
 * reads each category's count and builds its leaves with GetExtensions. It sets each category's
 * state from how many leaves are preselected, then links parents with Initialize and settles the
 * root with VerifyCheckState. After that, setting IsChecked on any node pushes a definite value
 * down to its descendants and recomputes each ancestor from its children. The category lists,
 * counts and checked counts live in static fields, so each CreateExtensionList call overwrites
 * them.
 */
using System;
using System.Xml;
using Alphaleonis.Win32.Filesystem;

using System.ComponentModel;
using System.Collections.Generic;

using BackupUtilities;

namespace BackupSettings.DataAccess
{
    public class ExtensionViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set by Initialize and null on the root, which is where upward propagation stops.
        /// </summary>
        ExtensionViewModel mParent;
        static Logging mLog = MainWindow.mAppLog;

        #region Data
        public static UInt32 picCount = 0;
        public static UInt32 docCount = 0;
        public static UInt32 musCount = 0;
        public static UInt32 vidCount = 0;
        public static UInt32 newCount = 0;

        /// <summary>
        /// Count of preselected extensions per category, filled by GetExtensions through its ref
        /// argument.
        /// </summary>
        public static UInt32 picCheckState = 0;
        public static UInt32 docCheckState = 0;
        public static UInt32 musCheckState = 0;
        public static UInt32 vidCheckState = 0;
        public static UInt32 newCheckState = 0;

        public static List<ExtensionViewModel> mPicExtensionList = null;
        public static List<ExtensionViewModel> mDocExtensionList = null;
        public static List<ExtensionViewModel> mMusExtensionList = null;
        public static List<ExtensionViewModel> mVidExtensionList = null;
        public static List<ExtensionViewModel> mNewExtensionList = null;
        #endregion

        #region Helper functions

        /// <summary>
        /// Helper Function to build the extension list of a category and count its checked elements, used to set checkbox state
        /// </summary>
        /// <param name="node"></param>
        /// <param name="extCount"></param>
        /// <param name="checkedCount"></param>
        /// <returns></returns>
        static List<ExtensionViewModel> GetExtensions(XmlNode node, UInt32 extCount, ref UInt32 checkedCount)
        {
            // Reads the first extCount child nodes of the category element, each of which needs
            // name, desc and sel children; an extCount above the number of children throws.
            List<ExtensionViewModel> extList = new List<ExtensionViewModel>();

            if (extCount > 0)
            {
                for (int i = 0; i < extCount; i++)
                {
                    mLog.LogText("GetExtensions: " + node.Name + " = " + node.ChildNodes[i]["name"].InnerText);

                    string name = node.ChildNodes[i]["name"].InnerText;
                    // Outside English, a non-empty desc is appended in parentheses followed by
                    // three spaces, e.g. "jpg" with desc "Bild" becomes "jpg (Bild)   ".
                    if (!BackupConfig.IsLangEnglish && node.ChildNodes[i]["desc"].InnerText != "")
                    {
                        name = name + " (" + node.ChildNodes[i]["desc"].InnerText + ")   ";
                    }

                    ExtensionViewModel extension = new ExtensionViewModel(name);

                    // Extension has default preselected value stored in "sel"
                    extension._isChecked = node.ChildNodes[i]["sel"].InnerText == "1" ? true : false;

                    // _isChecked was set directly rather than through IsChecked, so no
                    // notification or propagation happens while the list is being built.
                    if (extension._isChecked == true)
                    {
                        checkedCount++;
                    }

                    extList.Add(extension);
                }
            }

            return extList;
        }

        /// <summary>
        /// Helper function to Get category check state
        /// </summary>
        /// <param name="childCount"></param>
        /// <param name="childCheckCount"></param>
        /// <returns></returns>
        static bool? GetCheckState(UInt32 childCount, UInt32 childCheckCount)
        {
            // All selected gives true, none gives false and anything between gives null, e.g. 2 of
            // 5 gives null; an empty category, with both counts 0, gives true.
            if (childCheckCount == childCount)
            {
                return true;
            }
            else if (childCheckCount == 0)
            {
                return false;
            }
            else
            {
                return null;
            }
        }
        #endregion

        public static List<ExtensionViewModel> CreateExtensionList()
        {
            // These fields are static and GetExtensions only adds to the checked counts, so they
            // must be zeroed before each build.
            picCount = 0;
            docCount = 0;
            musCount = 0;
            vidCount = 0;
            newCount = 0;

            picCheckState = 0;
            docCheckState = 0;
            musCheckState = 0;
            vidCheckState = 0;
            newCheckState = 0;

            // A missing file is only logged, and the read below is still attempted.
            if (!Alphaleonis.Win32.Filesystem.File.Exists(Logging.GetCdpExtensionListPath()))
            {
                mLog.LogError("InitializeExtensions: No extension list was found.");
            }


            XmlElement root = null;
            using (XmlReader reader = new XmlTextReader(Logging.GetCdpExtensionListPath()))
            {
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(reader);
                    root = xDoc.DocumentElement;
                    // If loading fails, the counts stay 0 and root stays null.
                    picCount = Convert.ToUInt32(root["piccount"].InnerXml);
                    docCount = Convert.ToUInt32(root["doccount"].InnerXml);
                    musCount = Convert.ToUInt32(root["muscount"].InnerXml);
                    vidCount = Convert.ToUInt32(root["vidcount"].InnerXml);
                    newCount = Convert.ToUInt32(root["newcount"].InnerXml);
                }
                catch (Exception e)
                {
                    mLog.LogError("InitializeExtensions: Exception error=" + e.Message);
                }
            }

            // In each category initializer, Children is assigned before IsChecked, so the computed
            // state lands on a node that already has its leaves and pushing true or false down
            // matches them. mParent is not linked yet, so these assignments do not reach the root.
            var initialExtSelection = new ExtensionViewModel(BackupSettings.Resources.AppStrings.Ssd_SpecLibraries) { IsInitiallySelected = true, Children = 
                { 
                    new ExtensionViewModel(BackupUtilities.Shared.GetSpecialFolderPath.GetFolderDisplayName(BackupUtilities.Shared.GetSpecialFolderPath.GetPicturesFolder(), MainWindow.mAppLog)) { Children = (mPicExtensionList = GetExtensions(root["pictures"], picCount, ref picCheckState)), IsChecked = GetCheckState(picCount, picCheckState) },
                    new ExtensionViewModel(BackupUtilities.Shared.GetSpecialFolderPath.GetFolderDisplayName(BackupUtilities.Shared.GetSpecialFolderPath.GetDocumentsFolder(), MainWindow.mAppLog)) { Children = (mDocExtensionList = GetExtensions(root["docs"], docCount, ref docCheckState)), IsChecked = GetCheckState(docCount, docCheckState) },
                    new ExtensionViewModel(BackupUtilities.Shared.GetSpecialFolderPath.GetFolderDisplayName(BackupUtilities.Shared.GetSpecialFolderPath.GetMusicFolder(), MainWindow.mAppLog)) { Children = (mMusExtensionList = GetExtensions(root["music"], musCount, ref musCheckState)), IsChecked = GetCheckState(musCount, musCheckState) },
                    new ExtensionViewModel(BackupUtilities.Shared.GetSpecialFolderPath.GetFolderDisplayName(BackupUtilities.Shared.GetSpecialFolderPath.GetVideoFolder(), MainWindow.mAppLog)) { Children = (mVidExtensionList = GetExtensions(root["video"], vidCount, ref vidCheckState)), IsChecked = GetCheckState(vidCount, vidCheckState) },
                    new ExtensionViewModel(BackupSettings.Resources.AppStrings.App_CdpOther) { Children = (mNewExtensionList = GetExtensions(root["other"], newCount, ref newCheckState)), IsChecked = GetCheckState(newCount, newCheckState) }
                }
            };

            // Parent links must exist before the root's state is derived, so that later changes on
            // any node travel upward.
            initialExtSelection.Initialize();
            initialExtSelection.VerifyCheckState();

            List<ExtensionViewModel> EXLIST = new List<ExtensionViewModel>() { initialExtSelection };

            return EXLIST;
        }


        /// <summary>
        /// Starts false, so assigning false to a fresh node returns early without raising
        /// PropertyChanged.
        /// </summary>
        bool? _isChecked = false;

        public ExtensionViewModel(string name)
        {
            Name = name;
            Children = new List<ExtensionViewModel>();
        }

        void Initialize()
        {
            foreach (ExtensionViewModel child in Children)
            {
                child.mParent = this;
                child.Initialize();
            }
        }

        public List<ExtensionViewModel> Children { get; private set; }
        public bool IsInitiallySelected { get; private set; }
        public string Name { get; private set; }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetIsChecked(value, true, true); }
        }

        void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // Returning on an unchanged value ends the back-and-forth between a child updating its
            // parent and a parent updating its children.
            if (value == _isChecked)
                return;

            _isChecked = value;

            // Null is never pushed down. Children are told not to update the parent, which is
            // instead recomputed once below.
            if (updateChildren && _isChecked.HasValue)
                Children.ForEach(delegate(ExtensionViewModel c) { c.SetIsChecked(_isChecked, true, false); });

            if (updateParent && mParent != null)
                mParent.VerifyCheckState();

            OnPropertyChanged("IsChecked");
        }

        void VerifyCheckState()
        {
            bool? state = null;
            // The result is the children's common value, or null as soon as two differ; with no
            // children it is null.
            for (int i = 0; i < Children.Count; ++i)
            {
                bool? current = Children[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            // updateChildren is false so the derived state does not overwrite the children it came
            // from, while the change still travels up.
            SetIsChecked(state, false, true);
        }

        void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
        #endregion
    }
}
