/*
 * Receives progress messages from the drive backup code over a named pipe and shows them in the
 * formatter panel, and builds that panel's element tree in code. UpdateProgress unpacks a
 * ProgressStruct and clamps its percent. It then either starts a BackgroundWorker on the UI thread
 * or answers the pipe at once with a ProgressUpdateResponse. UpdateEncryptionProgress reads the
 * same number of bytes as text and writes it into FormatterCaption, so InitializeComponent has to
 * run first. Both handlers share static state with the rest of the partial class, notably
 * mProgressLock and the progress fields.
 */
#region USING DIRECTIVES

using Alphaleonis.Win32.Filesystem;
using BackupSettings.Dialogs;
using BackupSettings.Resources;
using BackupUtilities;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using WPFSpark;

#endregion

namespace BackupSettings
{
    /// <summary>
    /// Interaction logic for CtrlFormatter.xaml
    /// </summary>
    public partial class CtrlFormatter : System.Windows.Controls.UserControl
    {
        #region "VARIABLES"

        // Shared backup configuration and the main window
        private static BackupConfig mBackupConfig = BackupConfig.Instance;
        /// <summary>
        /// Static, so every instance of the control reads and writes the same value.
        /// </summary>
        public static CtrlFormatter mInstance = null;
        /// <summary>
        /// Read once when the type is first used; the as cast leaves it null if the application's
        /// main window is not a MainWindow.
        /// </summary>
        public static MainWindow mMainWin = Application.Current.MainWindow as MainWindow;

        private static UInt64 mTotalGridSize = 560;
        private static System.Threading.Timer mDefaultConfigTimer = null;

        /// <summary>
        /// Holds 18 rows of two UInt64 values each, all zero until something fills them.
        /// </summary>
        private static UInt64[,] mMinPartSizeLookup = new UInt64[18, 2];

        // See if the Source Disk has been Loaded
        public static Boolean mIsSourceDiskReady = false;

        private static ProgressBar mCurrentBar = null;
        private static System.Threading.Timer mTimer = null;

        public static bool mIsSiteInfoEncryptionSet = false;

        #endregion

        #region "FORMATTER PROGRESS HANDLING"

        // *****************************************
        // This is the NAMED PIPE FUNCTION for the main thread to process progress messages from the drive backup code
        public void UpdateProgress(byte[] message)
        {
            // Every failure below is caught and logged, so the pipe caller never sees an
            // exception; a message shorter than the struct makes Marshal.Copy throw and lands
            // here.
            try
            {
                // WaitOne blocks the pipe thread until mProgressLock is signalled; the Reset right
                // after turns it off again, so the next call waits until it is set.
                if (mProgressLock.WaitOne())
                {
                    mProgressLock.Reset();
                    PipeServer.ProgressStruct message_struct;

                    // The bytes are copied into unmanaged memory of exactly the struct's
                    // marshalled size and read back as a ProgressStruct; any bytes past that size
                    // are ignored.
                    int myBytes = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
                    IntPtr myIntPtr = Marshal.AllocHGlobal(myBytes);
                    Marshal.Copy(message, 0, myIntPtr, myBytes);
                    message_struct = (PipeServer.ProgressStruct)Marshal.PtrToStructure(myIntPtr, typeof(PipeServer.ProgressStruct));
                    Marshal.FreeHGlobal(myIntPtr);
                    mNewProgress = message_struct.percent;

                    // Example: a percent of 130 is stored as 100; values up to 100 pass through
                    // unchanged.
                    if (mNewProgress > 100)
                        mNewProgress = 100;

                    mProgressType = message_struct.value;
                    // A zero percent, or one equal to mCurrentProgress, skips the UI work; with
                    // current 40 and new 40 the else branch runs.
                    if (mNewProgress != 0 && mNewProgress != mCurrentProgress)
                    {
                        // Invoke runs the delegate on the UI thread and blocks this thread until
                        // it returns. Because the worker is created and started there, its
                        // ProgressChanged and RunWorkerCompleted events are raised back on the UI
                        // thread. On this path the lock stays reset; this method does not set it.
                        this.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.Background, // set the priority to background,
                            new SendOrPostCallback(
                                delegate
                                {
                                    // Create background worker
                                    var _bw = new BackgroundWorker
                                    {
                                        WorkerReportsProgress = true,
                                        WorkerSupportsCancellation = false
                                    };

                                    // Assign the work event functions
                                    _bw.DoWork += new DoWorkEventHandler(bw_DoWork);
                                    _bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                                    _bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

                                    // Start processing background task for the progress request
                                    _bw.RunWorkerAsync();
                                }
                                ),
                            null
                        );
                    }
                    else
                    {
                        // Sets the lock again before replying, so the next message is not blocked,
                        // then tells the sender through mServicePipe that no update was made.
                        mProgressLock.Set();
                        PipeServer.MessageStruct reply_message;
                        reply_message = new PipeServer.MessageStruct();
                        reply_message.id = PipeServer.MessageFlag.ProgressUpdateResponse; // Send progress response message
                        MainWindow.mServicePipe.SendMessage(reply_message);  // Reply with a new message
                        MainWindow.mAppLog.LogText("SendMessage=ProgessUpdateResponse, no update");
                    }

                    // Logged on both branches, with the raw percent from the message rather than
                    // the clamped one.
                    MainWindow.mAppLog.LogText("ProgressFormatter: UpdateProgress -> value=" + message_struct.value + ", percent=" + message_struct.percent);
                }
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("bw_RunWorkerCompleted: Exception Error=" + ex.Message);
            }
        }

        // *****************************************
        // This is the NAMED PIPE FUNCTION for the main thread to process encryption progress messages from the drive backup code
        public void UpdateEncryptionProgress(byte[] message)
        {
            // Assigned only inside the try and used only there.
            string s;
            try
            {
                int myBytes = Marshal.SizeOf(typeof(PipeServer.ProgressStruct));
                IntPtr myIntPtr = Marshal.AllocHGlobal(myBytes);
                Marshal.Copy(message, 0, myIntPtr, myBytes);
                // PtrToStringAuto reads characters from the start of the buffer up to the first
                // null; on Windows it reads them as UTF-16.
                s = Marshal.PtrToStringAuto(myIntPtr);
                Marshal.FreeHGlobal(myIntPtr);
                // Drops the first character; an empty string makes Substring(1) throw, which the
                // catch logs.
                s = s.Substring(1);

                // FormatterCaption belongs to the UI thread, so the update runs on the
                // application's dispatcher and this thread blocks until it is done. Example: s of
                // "57" shows the in-progress string followed by " - 57%".
                Application.Current.Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Background, // set the priority to background,
                        new System.Threading.ThreadStart(delegate
                            {
                                FormatterCaption.Text = AppStrings.Encrypt_InProgress + " - " + s + "%";
                            }
                        ) // set the delegate function the the code to run in this process
                    );

                MainWindow.mAppLog.LogText("ProgressFormatter: UpdateEncryptionProgress -> percent=" + s + "%");
            }
            catch (Exception ex)
            {
                MainWindow.mAppLog.LogError("bw_RunWorkerCompleted: Exception Error=" + ex.Message);
            }
        }

        #endregion

        #region "LAYOUT"

        /// <summary>
        /// Filled by InitializeComponent; null until it runs.
        /// </summary>
        internal Grid FormatterGrid;
        internal TextBlock FormatterCaption;

        // Source drive
        internal Grid SourceGrid;
        internal Image imgTab5SrcImage;
        internal TextBlock outSrcModelCap, tbSrcModel, outSrcCapacityCap, tbSrcCapacity, outSrcInterfaceCap, tbSrcInterface;
        internal Grid grdTab5SrcParts;
        /// <summary>
        /// Sixteen bars for the source partitions, added without mouse handlers.
        /// </summary>
        internal ProgressBar pbs1, pbs2, pbs3, pbs4, pbs5, pbs6, pbs7, pbs8, pbs9, pbs10, pbs11, pbs12, pbs13, pbs14, pbs15, pbs16;
        internal TextBlock tbSrcVol1, tbSrcVol2, tbSrcVol3, tbSrcVol4, tbSrcVol5, tbSrcVol6, tbSrcVol7, tbSrcVol8,
                           tbSrcVol9, tbSrcVol10, tbSrcVol11, tbSrcVol12, tbSrcVol13, tbSrcVol14, tbSrcVol15, tbSrcVol16;
        internal TextBlock tbSrcCap1, tbSrcCap2, tbSrcCap3, tbSrcCap4, tbSrcCap5, tbSrcCap6, tbSrcCap7, tbSrcCap8,
                           tbSrcCap9, tbSrcCap10, tbSrcCap11, tbSrcCap12, tbSrcCap13, tbSrcCap14, tbSrcCap15, tbSrcCap16;
        internal TextBlock lblTab5SrcCalculating;

        // Target drive
        internal Grid TargetGrid;
        internal Image imgTab5TrgImage;
        internal Border bdrTarget;
        internal TextBlock outTrgModelCap, tbTrgModel, outTrgCapacityCap, tbTrgCapacity, outTrgInterfaceCap, tbTrgInterface;
        internal Grid grdTab5TrgParts;
        /// <summary>
        /// Seventeen target bars, one more than the source rows; each gets enter, leave and
        /// left-button-up handlers from AddTargetBar.
        /// </summary>
        internal ProgressBar pb1, pb2, pb3, pb4, pb5, pb6, pb7, pb8, pb9, pb10, pb11, pb12, pb13, pb14, pb15, pb16, pb17;
        internal TextBlock tbVol1, tbVol2, tbVol3, tbVol4, tbVol5, tbVol6, tbVol7, tbVol8, tbVol9,
                           tbVol10, tbVol11, tbVol12, tbVol13, tbVol14, tbVol15, tbVol16, tbVol17;
        internal TextBlock tbCap1, tbCap2, tbCap3, tbCap4, tbCap5, tbCap6, tbCap7, tbCap8, tbCap9,
                           tbCap10, tbCap11, tbCap12, tbCap13, tbCap14, tbCap15, tbCap16, tbCap17;
        internal TextBlock tbFre1, tbFre2, tbFre3, tbFre4, tbFre5, tbFre6, tbFre7, tbFre8, tbFre9,
                           tbFre10, tbFre11, tbFre12, tbFre13, tbFre14, tbFre15, tbFre16, tbFre17;
        internal Button btnClose;
        /// <summary>
        /// Sixteen rectangles and sixteen tbUsed labels, one fewer than the target bars.
        /// </summary>
        internal System.Windows.Shapes.Rectangle rectUsed1, rectUsed2, rectUsed3, rectUsed4, rectUsed5, rectUsed6, rectUsed7, rectUsed8,
                                                 rectUsed9, rectUsed10, rectUsed11, rectUsed12, rectUsed13, rectUsed14, rectUsed15, rectUsed16;
        internal TextBlock tbUsed1, tbUsed2, tbUsed3, tbUsed4, tbUsed5, tbUsed6, tbUsed7, tbUsed8,
                           tbUsed9, tbUsed10, tbUsed11, tbUsed12, tbUsed13, tbUsed14, tbUsed15, tbUsed16;
        internal TextBlock tbTab5FormatProgress1, tbTab5FormatProgress2, tbTab5FormatProgress3, tbTab5FormatProgress4,
                           tbTab5FormatProgress5, tbTab5FormatProgress6, tbTab5FormatProgress7, tbTab5FormatProgress8,
                           tbTab5FormatProgress9, tbTab5FormatProgress10, tbTab5FormatProgress11, tbTab5FormatProgress12,
                           tbTab5FormatProgress13, tbTab5FormatProgress14, tbTab5FormatProgress15, tbTab5FormatProgress16,
                           tbTab5FormatProgress17;
        internal TextBlock lblTab5Calculating;

        // Partition progress and options
        internal ProgressBar PartitionProgress;
        internal TextBlock tbTab5PartProgress;
        internal TextBlock FormatterSubCaption;
        internal StackPanel stackDefaultParts;
        internal WPFSpark.ToggleSwitch chkTab5DefaultParts;

        /// <summary>
        /// Set on the first InitializeComponent call so later calls return without adding duplicate
        /// children.
        /// </summary>
        private bool _contentLoaded;

        // Adds an element to a panel and hands it back
        private static T AddTo<T>(Panel parent, T element) where T : UIElement
        {
            // Children are appended, so the order of AddTo calls sets the draw order: in a Grid,
            // later children draw over earlier ones in the same cell.
            parent.Children.Add(element);
            return element;
        }

        // Adds a target partition bar with its mouse handlers
        private ProgressBar AddTargetBar(Panel parent)
        {
            // The source bars are added with plain AddTo and get none of these three handlers.
            ProgressBar bar = AddTo(parent, new ProgressBar());
            bar.MouseEnter += new MouseEventHandler(ProgressBar_MouseEnter);
            bar.MouseLeave += new MouseEventHandler(ProgressBar_MouseLeave);
            bar.MouseLeftButtonUp += new MouseButtonEventHandler(ProgressBar_MouseLeftButtonUp);
            return bar;
        }

        /// <summary>
        /// Builds the whole tree in code. FormatterGrid becomes the content, then the caption, the
        /// source grid, the target grid and the partition controls are appended in that order. Each
        /// target bar is followed by its tbVol, tbCap and tbFre blocks. The rectangles, tbUsed
        /// labels and format-progress labels are added after all the bars, so they sit above them
        /// in the Grid's draw order. Checked and Unchecked on the toggle both call the same
        /// handler. The _contentLoaded flag makes repeat calls no-ops.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;

            FormatterGrid = new Grid();
            this.Content = FormatterGrid;
            FormatterCaption = AddTo(FormatterGrid, new TextBlock());

            // Source drive
            SourceGrid = AddTo(FormatterGrid, new Grid());
            imgTab5SrcImage = AddTo(SourceGrid, new Image());
            outSrcModelCap = AddTo(SourceGrid, new TextBlock());
            tbSrcModel = AddTo(SourceGrid, new TextBlock());
            outSrcCapacityCap = AddTo(SourceGrid, new TextBlock());
            tbSrcCapacity = AddTo(SourceGrid, new TextBlock());
            outSrcInterfaceCap = AddTo(SourceGrid, new TextBlock());
            tbSrcInterface = AddTo(SourceGrid, new TextBlock());

            grdTab5SrcParts = AddTo(SourceGrid, new Grid());
            pbs1 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs2 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs3 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs4 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs5 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs6 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs7 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs8 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs9 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs10 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs11 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs12 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs13 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs14 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs15 = AddTo(grdTab5SrcParts, new ProgressBar());
            pbs16 = AddTo(grdTab5SrcParts, new ProgressBar());

            tbSrcVol1 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol2 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol3 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol4 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol5 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol6 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol7 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol8 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol9 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol10 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol11 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol12 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol13 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol14 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol15 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcVol16 = AddTo(grdTab5SrcParts, new TextBlock());

            tbSrcCap1 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap2 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap3 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap4 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap5 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap6 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap7 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap8 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap9 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap10 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap11 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap12 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap13 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap14 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap15 = AddTo(grdTab5SrcParts, new TextBlock());
            tbSrcCap16 = AddTo(grdTab5SrcParts, new TextBlock());
            lblTab5SrcCalculating = AddTo(SourceGrid, new TextBlock());

            // Target drive
            TargetGrid = AddTo(FormatterGrid, new Grid());
            imgTab5TrgImage = AddTo(TargetGrid, new Image());
            bdrTarget = AddTo(TargetGrid, new Border());
            StackPanel targetInfo = new StackPanel();
            bdrTarget.Child = targetInfo;
            outTrgModelCap = AddTo(targetInfo, new TextBlock());
            tbTrgModel = AddTo(targetInfo, new TextBlock());
            outTrgCapacityCap = AddTo(targetInfo, new TextBlock());
            tbTrgCapacity = AddTo(targetInfo, new TextBlock());
            outTrgInterfaceCap = AddTo(targetInfo, new TextBlock());
            tbTrgInterface = AddTo(targetInfo, new TextBlock());

            grdTab5TrgParts = AddTo(TargetGrid, new Grid());
            pb1 = AddTargetBar(grdTab5TrgParts);
            tbVol1 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap1 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre1 = AddTo(grdTab5TrgParts, new TextBlock());
            pb2 = AddTargetBar(grdTab5TrgParts);
            tbVol2 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap2 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre2 = AddTo(grdTab5TrgParts, new TextBlock());
            pb3 = AddTargetBar(grdTab5TrgParts);
            tbVol3 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap3 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre3 = AddTo(grdTab5TrgParts, new TextBlock());
            pb4 = AddTargetBar(grdTab5TrgParts);
            tbVol4 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap4 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre4 = AddTo(grdTab5TrgParts, new TextBlock());
            pb5 = AddTargetBar(grdTab5TrgParts);
            tbVol5 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap5 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre5 = AddTo(grdTab5TrgParts, new TextBlock());
            pb6 = AddTargetBar(grdTab5TrgParts);
            tbVol6 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap6 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre6 = AddTo(grdTab5TrgParts, new TextBlock());
            pb7 = AddTargetBar(grdTab5TrgParts);
            tbVol7 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap7 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre7 = AddTo(grdTab5TrgParts, new TextBlock());
            pb8 = AddTargetBar(grdTab5TrgParts);
            tbVol8 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap8 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre8 = AddTo(grdTab5TrgParts, new TextBlock());
            pb9 = AddTargetBar(grdTab5TrgParts);
            tbVol9 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap9 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre9 = AddTo(grdTab5TrgParts, new TextBlock());
            pb10 = AddTargetBar(grdTab5TrgParts);
            tbVol10 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap10 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre10 = AddTo(grdTab5TrgParts, new TextBlock());
            pb11 = AddTargetBar(grdTab5TrgParts);
            tbVol11 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap11 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre11 = AddTo(grdTab5TrgParts, new TextBlock());
            pb12 = AddTargetBar(grdTab5TrgParts);
            tbVol12 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap12 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre12 = AddTo(grdTab5TrgParts, new TextBlock());
            pb13 = AddTargetBar(grdTab5TrgParts);
            tbVol13 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap13 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre13 = AddTo(grdTab5TrgParts, new TextBlock());
            pb14 = AddTargetBar(grdTab5TrgParts);
            tbVol14 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap14 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre14 = AddTo(grdTab5TrgParts, new TextBlock());
            pb15 = AddTargetBar(grdTab5TrgParts);
            tbVol15 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap15 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre15 = AddTo(grdTab5TrgParts, new TextBlock());
            pb16 = AddTargetBar(grdTab5TrgParts);
            tbVol16 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap16 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre16 = AddTo(grdTab5TrgParts, new TextBlock());
            pb17 = AddTargetBar(grdTab5TrgParts);
            tbVol17 = AddTo(grdTab5TrgParts, new TextBlock());
            tbCap17 = AddTo(grdTab5TrgParts, new TextBlock());
            tbFre17 = AddTo(grdTab5TrgParts, new TextBlock());

            btnClose = AddTo(TargetGrid, new Button());
            btnClose.Click += new RoutedEventHandler(btnClose_Click);

            rectUsed1 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed2 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed3 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed4 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed5 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed6 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed7 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed8 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed9 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed10 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed11 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed12 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed13 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed14 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed15 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());
            rectUsed16 = AddTo(grdTab5TrgParts, new System.Windows.Shapes.Rectangle());

            tbUsed1 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed2 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed3 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed4 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed5 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed6 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed7 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed8 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed9 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed10 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed11 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed12 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed13 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed14 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed15 = AddTo(grdTab5TrgParts, new TextBlock());
            tbUsed16 = AddTo(grdTab5TrgParts, new TextBlock());

            tbTab5FormatProgress1 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress2 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress3 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress4 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress5 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress6 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress7 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress8 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress9 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress10 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress11 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress12 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress13 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress14 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress15 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress16 = AddTo(grdTab5TrgParts, new TextBlock());
            tbTab5FormatProgress17 = AddTo(grdTab5TrgParts, new TextBlock());
            lblTab5Calculating = AddTo(TargetGrid, new TextBlock());

            // Partition progress and options
            PartitionProgress = AddTo(FormatterGrid, new ProgressBar());
            tbTab5PartProgress = AddTo(FormatterGrid, new TextBlock());
            FormatterSubCaption = AddTo(FormatterGrid, new TextBlock());
            stackDefaultParts = AddTo(FormatterGrid, new StackPanel());
            chkTab5DefaultParts = AddTo(stackDefaultParts, new WPFSpark.ToggleSwitch());
            chkTab5DefaultParts.Checked += new RoutedEventHandler(chkTab5DefaultParts_Checked);
            chkTab5DefaultParts.Unchecked += new RoutedEventHandler(chkTab5DefaultParts_Checked);
        }

        #endregion
    }
}
