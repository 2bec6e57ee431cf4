/*
 * A tab-like user control that exposes its index, caption, width and selection state as notifying
 * properties over public backing fields. Setters raise PropertyChanged on every assignment, even
 * when the value is unchanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RestoreData.TreeBrowser.Controls
{
    public partial class JobTargetItem : UserControl, INotifyPropertyChanged
    {
        public JobTargetItem()
        {
            InitializeComponent();
        }

        public int mTabIndex;
        public int TabIndx
        {
            get { return mTabIndex; }
            set
            {
                mTabIndex = value;
                OnPropertyChanged("TabIndx");
            }
        }
        public string mTabCaption = String.Empty;
        public string TabCaption
        {
            get { return mTabCaption; }
            set
            {
                mTabCaption = value;
                OnPropertyChanged("TabCaption");
            }
        }
        public int mTabWidth;
        public int TabWidth
        {
            get { return mTabWidth; }
            set
            {
                mTabWidth = value;
                OnPropertyChanged("TabWidth");
            }
        }
        public bool mIsTabSelected;
        public bool IsTabSelected
        {
            get { return mIsTabSelected; }
            set
            {
                mIsTabSelected = value;
                OnPropertyChanged("IsTabSelected");
            }
        }

        /// <summary>
        /// Reassigns three properties to their own backing fields. Values written straight to the
        /// public fields skip notification, and this makes them reach bindings through
        /// PropertyChanged. TabCaption is not re-raised here.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            TabIndx = mTabIndex;
            TabWidth = mTabWidth;
            IsTabSelected = mIsTabSelected;
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
