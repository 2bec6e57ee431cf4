using System;
using System.Threading;
using System.Runtime.ExceptionServices;

using Alphaleonis.Win32.Filesystem;

using BackupUtilities;

namespace BackupServer
{
    // process the service pipe data
    class VhdAccess
    {
        // store the VHD structure type (gpt/mbr)
        bool mIsGpt;
        // set to force device list read
        bool mReadDeviceList;

        // local 
        public static BackupConfig mBackupConfig = BackupConfig.Instance;

        // check for disconnected lost Vhds
        public void PollForDisconnectedVhds(string vhdPath, bool restore, bool readDeviceList)
        {
            // save the varaible to force device list read
            mReadDeviceList = readDeviceList;

            // update the vhd attachment status and report any changes
            VhdList vhdList = new VhdList(vhdPath, restore, BackupServer.mServerLog);
            // The pipe message is sent only when VhdList reports a status change. mReadDeviceList
            // is kept for the next CreateAndAttachVhd.
            if (vhdList.mStatusChanged)
            {
                // send interface this the sizes update on pipewrite
                PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                msg.id = PipeServer.MessageFlag.UpdateVhdStatusDone;

                // send the message
                BackupServer.mServicePipe.SendMessage(msg);
                BackupServer.mServerLog.LogText("SendMessage=UpdateVhdStatusDone");
            }
        }

        // create and attach a new vhd
        public void CreateAndAttachVhd(Guid jobId, string vhdRoot, string vhdPath, string vhdName, ulong vhdSize, bool isGpt, bool isPurge, bool isSched)
        {
            // Every path reports through SignalCreateAndAttachStatus. A non-empty jobId also files
            // a host capacity error report, which is why success passes Guid.Empty.
            try
            {
                // create vhd type for erase
                mIsGpt = isGpt;

                // check at host capacity before attaching this drive
                DeviceList deviceList = new DeviceList(mReadDeviceList, true, vhdPath, false, BackupServer.mServerLog);
                // Capacity 0 means no limit. The first check allows one unit of slack. Example:
                // capacity 100, in use 60, request 41 gives 101 > 101, which is false, so it
                // proceeds.
                VhdList vhdList = new VhdList(vhdPath, false, BackupServer.mServerLog);

                // check vhd flags
                if (deviceList.mVhdHost.vhdHostCapacity != 0)
                {
                    // pause if the vhd host is beyond resource limit
                    if (vhdList.AllVhdCapacity + vhdSize > deviceList.mVhdHost.vhdHostCapacity + 1)
                    {
                        // check for purge backup
                        if (isPurge)
                        {
                            // do not detach and purge the request we are attaching
                            DetachVhd(vhdList.mOldestVhd, true);

                            // recheck for remaining space
                            VhdList vhdList2 = new VhdList(vhdPath, false, BackupServer.mServerLog);
                            // Purge detaches and deletes only the oldest VHD; DetachVhd also sends
                            // VhdDetachDone. The recheck has no slack, so 60 + 41 against 100
                            // fails here.
                            if (vhdList2.AllVhdCapacity + vhdSize > deviceList.mVhdHost.vhdHostCapacity)
                            {
                                BackupServer.mServerLog.LogError("CreateAndAttachVhd: No room on host (purge) -> VHD Cap: " + vhdList2.AllVhdCapacity + " VHD Size: " + vhdSize + " Host Cap: " + deviceList.mVhdHost.vhdHostCapacity);
                                // we are done... send a signal back
                                SignalCreateAndAttachStatus(jobId, "/StatusHostCapacity", isSched);
                                return;
                            }
                        }
                        else
                        {
                            BackupServer.mServerLog.LogError("CreateAndAttachVhd: No room on host -> VHD Cap: " + vhdList.AllVhdCapacity + " VHD Size: " + vhdSize + " Host Cap: " + deviceList.mVhdHost.vhdHostCapacity);
                            // we are done... send a signal back
                            SignalCreateAndAttachStatus(jobId, "/StatusHostCapacity", isSched);
                            return;
                        }
                    }
                }

                // try to create the vhd
                if (NativeMethods.CREATE_VHD(vhdPath, vhdSize, mIsGpt, mBackupConfig.ConfigSettings) == (uint)CALLBACK_RETURN.CONTINUE)
                {
                    // start attach in a thread
                    Thread th = new Thread(() =>
                    {
                        // attach the new vhd
                        if (NativeMethods.ATTACH_VHD(vhdPath, mBackupConfig.ConfigSettings) == (uint)CALLBACK_RETURN.CONTINUE)
                        {
                            // add this drive to the vhd list file
                            VhdList vhdList3 = new VhdList(vhdPath, false, BackupServer.mServerLog);
                            // This runs on its own thread after CreateAndAttachVhd has returned.
                            // The VHD is added to the list only after a successful attach, and the
                            // caller learns the result from VhdCreateDone.
                            vhdList3.AddVhd(vhdName, vhdRoot, vhdPath, string.Empty, vhdSize);

                            // we are done... send a signal back
                            SignalCreateAndAttachStatus(Guid.Empty, "/StatusOK", isSched);
                        }
                        else
                        {
                            BackupServer.mServerLog.LogError("CreateAndAttachVhd: Attach VHD Failed -> VHD name: " + vhdName);
                            // we are done... send a signal back
                            SignalCreateAndAttachStatus(jobId, "/StatusError", isSched);
                        }
                    });
                    // start the thread
                    th.Start();
                }
                else
                {
                    BackupServer.mServerLog.LogError("CreateAndAttachVhd: Create VHD Failed -> VHD name: " + vhdName);
                    // we are done... send a signal back
                    SignalCreateAndAttachStatus(jobId, "/StatusError", isSched);
                }
            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogError("CreateAndAttachVhd: Exception error=" + e.Message);
                // send back the error
                SignalCreateAndAttachStatus(jobId, "/StatusError", isSched);
            }
        }
        // send back the status on create and attach vhd
        void SignalCreateAndAttachStatus(Guid jobId, string status, bool isSched)
        {
            // send an error report if set
            if (jobId != Guid.Empty)
                BackupUtil.CreateErrorReport(ErrorCodes.VHD_HOST_CAPACITY_ERROR, jobId, false, isSched, BackupServer.mServerLog);

            // we are done... send a signal back
            PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
            // The status is the text passed in, for example "/StatusOK" or "/StatusError".
            msg.id = PipeServer.MessageFlag.VhdCreateDone;
            msg.message = status;

            // send the message
            BackupServer.mServicePipe.SendMessage(msg);
            BackupServer.mServerLog.LogText("SendMessage=CreateVhdDone");
        }

        // attach and existing vhd
        [HandleProcessCorruptedStateExceptions]
        public uint AttachVhd(string vhdPath, bool restore)
        {
            // Returns 1920 when the file is missing and 1 otherwise, even after an exception. The
            // attach result goes out only in the VhdAttachDone message. The attach itself is
            // synchronous; only the refresh and the message run on the thread.
            try
            {
                // check if the file exists
                if (!File.Exists(vhdPath))
                    return 1920;

                // attach existing VHD
                uint status = NativeMethods.ATTACH_VHD(vhdPath, mBackupConfig.ConfigSettings);

                // start attach in a thread
                Thread th = new Thread(() =>
                    {
                        // refresh the device list
                        if (status == (uint)CALLBACK_RETURN.CONTINUE)
                        {
                            // get the new volume letter
                            DeviceList deviceList = new DeviceList(true, true, vhdPath, restore, BackupServer.mServerLog);
                            // Runs only after a successful attach. Passing true also sets
                            // mReadDeviceList for later creates.
                            PollForDisconnectedVhds(vhdPath, restore, true);
                        }
                        // we are done... send a signal back
                        PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                        msg.id = PipeServer.MessageFlag.VhdAttachDone;
                        msg.message = status.ToString();

                        // send the message
                        BackupServer.mServicePipe.SendMessage(msg);
                        BackupServer.mServerLog.LogText("SendMessage=AttachVhdDone");
                    }
                );
                // start the thread
                th.Start();
            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogText("AttachVhd: Exception error=" + e.Message);
            }
            return 1;
        }

        // detach non refcounted vhds
        [HandleProcessCorruptedStateExceptions]
        public uint DetachVhd(string vhdPath, bool delete)
        {
            // Returns 1920 when the file is missing and 1 otherwise. VhdDetachDone is sent with
            // the detach status whether or not the detach succeeded, but not on a missing file or
            // an exception.
            try
            {
                // check if the file exists
                if (!File.Exists(vhdPath))
                    return 1920;

                // detach the drive
                uint detachStatus = NativeMethods.DETACH_VHD(vhdPath, mBackupConfig.ConfigSettings);
                if (detachStatus == (uint)CALLBACK_RETURN.CONTINUE)
                {
                    // remove the drive from disk and vhd list
                    if (delete)
                    {
                        // delete the vhd file
                        if (File.Exists(vhdPath))
                        {
                            // remove the file
                            File.Delete(vhdPath);
                        }
                        // remove file from the vhd list file
                        VhdList vhdList = new VhdList(string.Empty, false, BackupServer.mServerLog);
                        // Deletion happens only after a successful detach. The file is removed
                        // before its entry in the VHD list.
                        vhdList.RemoveVhd(vhdPath);
                    }

                    // recheck for remaining space
                    DeviceList deviceList = new DeviceList(true, true, string.Empty, false, BackupServer.mServerLog);
                }
                // we are done... send a signal back
                PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                msg.id = PipeServer.MessageFlag.VhdDetachDone;
                msg.message = detachStatus.ToString();

                // send the message
                BackupServer.mServicePipe.SendMessage(msg);
                BackupServer.mServerLog.LogText("SendMessage=DetachVhdDone");

            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogText("DetachVhd: Exception error=" + e.Message);
            }
            return 1;
        }

        // detach non refcounted vhds
        [HandleProcessCorruptedStateExceptions]
        public uint DetachAllVhds()
        {
            // Only listed VHDs marked attached whose file exists are detached. Detach results are
            // not checked, and VhdDetachDone carries no message text.
            try
            {
                // enumerate all the vhds
                foreach (VhdList.Vhd ndx in new VhdList(string.Empty, false, BackupServer.mServerLog).EnumerateVhds())
                {
                    // if this is attached... try to detach and purge
                    if (ndx.vhdAttachStatus == VhdAttachStatus.VHD_ATTACHED && File.Exists(ndx.vhdPath))
                    {
                        // detach the non referenced vhd
                        NativeMethods.DETACH_VHD(ndx.vhdPath, mBackupConfig.ConfigSettings);
                    }
                }
                // recheck for remaining space
                DeviceList deviceList = new DeviceList(true, true, string.Empty, false, BackupServer.mServerLog);

                // we are done... send a signal back
                PipeServer.MessageStruct msg = new PipeServer.MessageStruct();
                msg.id = PipeServer.MessageFlag.VhdDetachDone;

                // send the message
                BackupServer.mServicePipe.SendMessage(msg);
                BackupServer.mServerLog.LogText("SendMessage=DetachVhdDone");

            }
            catch (Exception e)
            {
                BackupServer.mServerLog.LogText("DetachVhd: Exception error=" + e.Message);
            }
            return 1;
        }
    }
}
