/*
 * Common base for tree-browser controllers. It provides property-change notification for binding
 * and creates a new Mediator for each controller. Its virtual hooks for exchanging source items
 * and target paths do nothing or return null, and subclasses override the ones they support.
 * Derived classes must implement MessageNotification.
 */
using System.ComponentModel;
using System.Collections.Generic;
using BackupUtilities;
using BackupSettings.TreeBrowser;
using System.Windows;
using Microsoft.Win32;

namespace RestoreData.TreeBrowser.Controllers
{
    public abstract class BaseController : INotifyPropertyChanged, IColleague
    {
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this,
                  new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public int FontType { get; set; }
        public Mediator Mediator { get; private set; }
        /// <summary>
        /// Returns null unless overridden, as the other getter hooks here do, so callers must
        /// handle null from any controller that does not override them.
        /// </summary>
        public virtual string GetDisconnectedPath()
        {
            return null;
        }
        public virtual void SetTargetTreePath(string target, int tabCount)
        {

        }
        public virtual void SetTargetDriveItem(string target)
        {

        }
        public virtual List<string> GetSourceTreeItems()
        {
            return null;
        }
        public virtual void SetSourceTreeItems(List<string> items)
        {

        }
        public virtual string GetTargetTreePath()
        {
            return null;
        }
        public BaseController()
        {
            this.Mediator = new Mediator();
        }

        /// <summary>
        /// Each concrete controller must supply this, because the base class has no default message
        /// handling.
        /// </summary>
        public abstract void MessageNotification(string message, object args);
    }
}
