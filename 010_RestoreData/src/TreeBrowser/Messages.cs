/*
 * Gathers fifteen string constants with distinct camel-case values, so code that compares or
 * dispatches on these strings can use the names instead of repeating literals.
 */
using RestoreData.TreeBrowser;
using System;

namespace RestoreData.TreeBrowser
{
    /// <summary>Class to manage message string definitions</summary>
    public static class Messages
    {
        /// <summary>
        /// Because these are const, each value is copied into the code that uses it at compile
        /// time, so changing a value requires rebuilding that code.
        /// </summary>
        public const string ZoomLevelSelectedChanged = "zoomChanged";
        public const string DirectorySelectedChanged = "directoryChanged";
        public const string TargetSelectedChanged = "targetChanged";
        public const string FileItemChecked = "fileItemChecked";
        public const string FolderUnchecked = "folderUnchecked";
        public const string FolderChecked = "folderChecked";
        public const string ExternalDeviceConnected = "externalDeviceConnected";
        public const string SelectTargetDevice = "selectTargetDevice";
        public const string GetSourceItems = "getSourceItems";
        public const string GetDisconnectPath = "getDisconnectPath";
        public const string CreateTargetRootFolder = "createTargetRootFolder";
        public const string GetTargetItems = "getTargetItems";
        public const string SetSourceItem = "setSourceItem";
        public const string SetTargetDriveItem = "setTargetDriveItem";
        public const string SetTargetPath = "setTargetPath";
    }
}
