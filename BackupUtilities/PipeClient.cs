using System;
using System.IO.Pipes;
using System.Threading;

namespace BackupUtilities
{
    /// <summary>
    /// Client side of a service pipe: every program connects with one, sends MessageStructs and
    /// gets the service's messages, raw, through MessageFromServer (message[0] is the MessageFlag).
    /// </summary>
    public class PipeClient : IDisposable
    {
        public delegate void MessageReceivedFromServer(byte[] message);
        public event MessageReceivedFromServer MessageFromServer;

        public Thread mReadThread;
        private NamedPipeClientStream mPipe;
        private readonly string mPipeName;
        private readonly Logging mLog;
        private readonly object mWriteLock = new object();

        public PipeClient(PipeAccess access, Logging.LogFile logFile)
        {
            mPipeName = PipeServer.GetPipeName(access);
            mLog = new Logging(logFile);
            // Callers test Connected at once (013, 011, 009); Connect retries.
            Connect();
        }

        public bool Connected { get; set; }

        /// <summary>
        /// Tries once, for a second, to reach the service; Connected tells whether it did.
        /// </summary>
        public void Connect()
        {
            if (Connected)
            {
                return;
            }
            try
            {
                mPipe = new NamedPipeClientStream(".", mPipeName, PipeDirection.InOut, PipeOptions.None);
                mPipe.Connect(1000);
                Connected = true;
                mReadThread = new Thread(ReadFromServer) { IsBackground = true, Name = mPipeName };
                mReadThread.Start();
            }
            catch (Exception ex)
            {
                Connected = false;
                mLog.LogError("PipeClient.Connect: " + mPipeName + " Exception error=" + ex.Message);
                mPipe?.Dispose();
                mPipe = null;
            }
        }

        private void ReadFromServer()
        {
            NamedPipeClientStream pipe = mPipe;
            try
            {
                byte[] message;
                while ((message = PipeServer.ReadFrame(pipe)) != null)
                {
                    MessageFromServer?.Invoke(message);
                }
            }
            catch (Exception ex)
            {
                if (Connected)
                {
                    mLog.LogError("PipeClient.ReadFromServer: " + mPipeName + " Exception error=" + ex.Message);
                }
            }
            Connected = false;
        }

        /// <summary>
        /// Returns the number of bytes sent, 0 when the pipe is not connected or the write failed.
        /// </summary>
        public int SendMessage(PipeServer.MessageStruct message)
        {
            if (!Connected || mPipe == null)
            {
                mLog.LogError("PipeClient.SendMessage: " + mPipeName + " not connected, message=" + message.id.ToString());
                return 0;
            }
            try
            {
                byte[] bytes = PipeServer.ToBytes(message);
                lock (mWriteLock)
                {
                    PipeServer.WriteFrame(mPipe, bytes);
                }
                return bytes.Length;
            }
            catch (Exception ex)
            {
                mLog.LogError("PipeClient.SendMessage: " + mPipeName + " Exception error=" + ex.Message);
                ClosePipe();
                return 0;
            }
        }

        public void ClosePipe()
        {
            Connected = false;
            mPipe?.Dispose();
            mPipe = null;
        }

        public void Dispose()
        {
            ClosePipe();
        }
    }
}
