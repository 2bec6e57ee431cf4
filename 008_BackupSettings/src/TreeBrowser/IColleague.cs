using System;
using System.Collections.Generic;

namespace BackupSettings.TreeBrowser
{
    /// <summary>API for colleages to interface with the Mediator</summary>
    public interface IColleague
    {
        Mediator Mediator
        {
            get;
        }

        /// <summary>Notifiy Colleages of state changes </summary>
        void MessageNotification(String message, Object args);

        /// <summary>Get the path if the disconnect option is chosen</summary>
        string GetDisconnectedPath();

        void SetTargetDriveItem(String target);

        void SetTargetTreePath(String target, Int32 tabCount);

        /// <summary>Source items checked in the tab's tree</summary>
        List<string> GetSourceTreeItems();

        void SetSourceTreeItems(List<string> items);

        /// <summary>Target path chosen in the tab's target tree</summary>
        string GetTargetTreePath();
    }
}
