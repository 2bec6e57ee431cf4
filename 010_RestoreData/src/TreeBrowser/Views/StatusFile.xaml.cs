/*
 * Shows one backed-up file and its stored versions in a list, and lets the user open, restore or
 * delete the selected version. The constructor builds the list and publishes it through
 * DataSource, and UserControl_Loaded then highlights the entry matching the displayed path. For a
 * path inside a version folder the list comes from the records that
 * SqlItemQueue.SQLiteFileVersions returns; otherwise it holds a single entry built from the
 * display item. Selecting a row copies it into mVersion, which the open, restore and delete
 * handlers all read. Restores, cloud downloads and cloud deletes queue a BackupJobs job and then
 * send a pipe message to the service; a cloud open sets mWaitingForCloud and is finished later by
 * OpenTempCloudFile.
 */
using System;
using BackupUtilities;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using System.Windows;
using System.Data;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using RestoreData.TreeBrowser.Controllers;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;
using System.Windows.Input;
using BackupUtilities.Shared;
using RestoreData.TreeBrowser.Converters;
using RestoreData.Model;
using BackupSettings.Model;
using System.Windows.Media;

namespace RestoreData.TreeBrowser.Views
{
	public partial class StatusFile : UserControl, INotifyPropertyChanged
	{
		#region Private Members
		private static AutoResetEvent SizingInProgress = new AutoResetEvent(true);
		public static bool mAbortSizing = false;
		private FileDisplayItem mFileItem;
		/// <summary>
		/// Set through the ref argument of BackupUtil.RemoveVersionFolder in the constructor, and
		/// decides whether the version lookup runs.
		/// </summary>
		private bool mIsVersionFolder;
		/// <summary>
		/// True when the display item carries a non-empty ID; it switches open and delete to the
		/// queued-job path.
		/// </summary>
		private bool mIsCloudFolder;
		private string mFilePath = string.Empty;
		private VersionStruct mVersion;
		/// <summary>
		/// Empty means no opener was found, which keeps the Open button disabled;
		/// GetDefaultApplication returns "exe" for executables.
		/// </summary>
		private string mDefaultApp = string.Empty; 
		/// <summary>
		/// Set to true when a cloud download is queued in OpenFile, and cleared by
		/// OpenTempCloudFile.
		/// </summary>
		public static bool mWaitingForCloud = false;
		/// <summary>
		/// Position of the version entry that matches the displayed file; -1 means there is nothing
		/// to highlight on load.
		/// </summary>
		private int mVersionIndex = -1;
		#endregion

		#region Public Members
		/// <summary>
		/// One row of the versions list; size holds the byte count as a string with group
		/// separators, and clid is filled only for cloud entries.
		/// </summary>
		public struct VersionStruct
		{
			public string date { get; set; }
			public string size { get; set; }
			public string path { get; set; }
			public string clid { get; set; }
		};
		#endregion

		#region StatusProgress
		public StatusFile(FileDisplayItem fileItem, string fileName)
		{
			mFileItem = fileItem;
			mFilePath = fileName;
			if (fileItem.ID != null && fileItem.ID != string.Empty)
				mIsCloudFolder = true;
			mDefaultApp = GetDefaultApplication(fileItem.Name);
			InitializeComponent();
			tbFile.Text = Path.GetFileName(fileName);
			// The ref argument reports whether the folder was a version folder, and that result
			// gates the lookup below.
			tbFolder.Text = BackupUtil.RemoveVersionFolder(Path.GetDirectoryName(fileName), ref mIsVersionFolder);
			lvVersions.SelectedIndex = 0;
			List < VersionStruct > list = new List < VersionStruct > ();
			if (mIsVersionFolder)
			{
				try
				{
					// root points 11 characters before the "@~" marker, and start is the offset
					// just past the first backslash after root, plus two. real is the prefix up to
					// root+start, and path rebuilds a drive-rooted path from the character at
					// root+start-2 followed by ":\" and the remainder. driveid is the folder
					// segment that begins three characters after "@~".
					int root = fileName.IndexOf("@~") - 11;
					int start = fileName.Substring(root).IndexOf("\\") + 3;
					string real = fileName.Substring(0, root + start);
					string path = fileName[root + start-2] + ":\\" + fileName.Substring(root + start);
					string driveid = fileName.Substring(fileName.IndexOf("@~") + 3);
					driveid = driveid.Substring(0, driveid.IndexOf("\\"));
					SqlItemQueue.SQLiteFileVersions sqlDB = new SqlItemQueue.SQLiteFileVersions(driveid, false, MainWindow.Instance.mAppLog);
					List<string> files = sqlDB.GetFileVersions(path, real);
					int index = 0;
					foreach (string srcfile in files)
					{
						// When a stored version sits on a different drive letter, its first
						// character is swapped for the displayed file's letter, so the prefix test
						// and existence check run on the current drive.
						string file = (srcfile[0] != fileName[0]) ? fileName[0] + srcfile.Substring(1) : srcfile;
						// The version whose folder is a prefix of the displayed path is the
						// current one, and its index is kept for highlighting in
						// UserControl_Loaded.
						if ((fileName.Substring(0, file.Length) == file))
							mVersionIndex = index;
						string destfile = fileName.Substring(root);
						destfile = file + destfile.Substring(destfile.IndexOf("\\") + 3);
						if (File.Exists(destfile))
						{
							// index counts only versions whose file exists, so it tracks positions
							// in list rather than in files.
							index++;
							FileInfo fi = new FileInfo(destfile);
							VersionStruct vs = new VersionStruct
							{
								size = fi.Length.ToString("###,##0"),
								date = fi.LastWriteTime.ToLongDateString() + " " + fi.LastWriteTime.ToLongTimeString(),
								path = fi.FullName
							};
							list.Add(vs);
						} else MainWindow.Instance.mAppLog.LogError("StatusFile constructor: Inaccessible version file=" + destfile);
					}
					// Restore is offered only when there is more than one version to pick from.
					if (list.Count > 1)
						btnRestore.Visibility = Visibility.Visible;
				}
				catch (Exception ex)
				{
					MainWindow.Instance.mAppLog.LogError("StatusFile constructor: Exception error=" + ex.Message);
				}
			}
			mFileIcon = CreateBitmapSourceFromGdiBitmap(FileToIconConverter.GetFileIcon(Path.GetFileName(fileName)).ToBitmap());
			imgIcon.Source = mFileIcon;
			DataContext = this;
			// When no version entries could be built, the display item's own size and date fill
			// the single row, so the list is never empty.
			if (list.Count == 0)
				// Add single file
				list.Add(new VersionStruct
			{
				size = fileItem.FileSize.ToString("###,##0"),
				date = fileItem.Date.ToLongDateString() + " " + fileItem.Date.ToLongTimeString(),
				path = fileName
			});
			DataSource = list;
		}

		/// <summary>
		/// Gets or sets the DataSource.
		/// </summary>
		/// <value>The dataSource.</value>
		public IList < VersionStruct > DataSource
		{
			get
			{
				return dataSource;
			}
			set
			{
				dataSource = value;
				// Raises the change event so bindings on DataSource refresh after the list is
				// replaced.
				OnPropertyChanged("DataSource");
			}
		}
		public IList < VersionStruct > dataSource = new List < VersionStruct > ();
		#endregion

		#region INotifyPropertyChanged Members
		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string prop)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(prop));
		}
		#endregion

		#region UserControl Events
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (mVersionIndex != -1)
			{
				try
				{
					// Scrolling first realizes the row's container, so ContainerFromIndex can
					// return it; if the container is still null, the cast result throws and the
					// catch logs it.
					lvVersions.ScrollIntoView(lvVersions.Items[mVersionIndex]);
					(lvVersions.ItemContainerGenerator.ContainerFromIndex(mVersionIndex) as ListViewItem).Foreground = Brushes.Blue;
					lvVersions.SelectedIndex = mVersionIndex;
				}
				catch (Exception ex)
				{
					MainWindow.Instance.mAppLog.LogError("UserControl_Loaded(): Exception error=" + ex.Message);
				}
			}
		}
		#endregion

		#region SHGetKnownFolderPath
		public static string OneDrivePath
		{
			get
			{
				// An empty cache means the folder is not yet known, so a failed lookup is retried
				// on the next read.
				if (mOneDrivePath == string.Empty)
				{
					try
					{
						NativeMethods.SHGetKnownFolderPath(NativeMethods.KnownFolder.OneDrive, 0, IntPtr.Zero, out mOneDrivePath);
						if (mOneDrivePath != string.Empty)
							mOneDrivePath = mOneDrivePath.Substring(1);
					}
					catch (Exception ex)
					{
						MainWindow.Instance.mAppLog.LogError("RestoreData.TreeBrowser.Views.StatusFile.GetCloudFileVersions(): OneDrive exception error=" + ex.Message);
					}
				}
				return mOneDrivePath;
			}
		}
		private static string mOneDrivePath = string.Empty;
		#endregion

		#region File Icons
		public static BitmapSource mFileIcon = null;
		public static BitmapSource CreateBitmapSourceFromGdiBitmap(System.Drawing.Bitmap bitmap)
		{
			if (bitmap == null)
				throw new ArgumentNullException("bitmap");
			var rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
			// Locking as 32bpp ARGB gives B, G, R, A byte order in memory, which matches
			// PixelFormats.Bgra32; a 32×32 icon gives a buffer of 32*32*4 = 4096 bytes.
			var bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			try
			{
				var size = (rect.Width * rect.Height) * 4;
				return BitmapSource.Create(bitmap.Width, bitmap.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution,
				System.Windows.Media.PixelFormats.Bgra32, null, bitmapData.Scan0, size, bitmapData.Stride);
			}
			finally
			{
				// Unlocking in finally releases the GDI bitmap even when BitmapSource.Create
				// throws.
				bitmap.UnlockBits(bitmapData);
			}
		}
		#endregion

		#region GetCloudFileVersions
		static IList < VersionStruct > GetCloudFileVersions(string folder)
		{
			List < VersionStruct > list = new List < VersionStruct > ();
			try
			{
				char[] splitchar = {
					':', '.', '-'
				};
				string path = Path.GetDirectoryName(folder);
				// Cloud version records are read from ~sr.xml in the file's parent folder; without
				// that file, an empty list is returned.
				if (File.Exists(path + "\\~sr.xml"))
				{
					var cloudfiles = from p in XDocument.Load(path + "\\~sr.xml").Element("cloudfiles").Descendants() where p.Attribute("name").Value == Path.GetFileName(folder) select p;
					foreach (var p in cloudfiles.ToList())
					{
						string tmp = p.Attribute("date").Value;
						// Characters 0–9 are split on '-' into year, month and day, and characters
						// 11–18 are split on ':', '.' or '-' into hour, minute and second. Any
						// parse error stops the loop, and the entries collected so far are
						// returned.
						string[] datepart = tmp.Substring(0, 10).Split('-');
						string[] timepart = tmp.Substring(11, 8).Split(splitchar);
						DateTime dt = new DateTime(Convert.ToInt32(datepart[0]), Convert.ToInt32(datepart[1]), Convert.ToInt32(datepart[2]),
						Convert.ToInt32(timepart[0]), Convert.ToInt32(timepart[1]), Convert.ToInt32(timepart[2]));
						VersionStruct vs = new VersionStruct
						{
							size = Convert.ToUInt64(p.Attribute("size").Value).ToString("###,##0"),
							date = dt.ToLongDateString() + " " + dt.ToLongTimeString(),
							path = p.Attribute("name").Value,
							clid = p.Attribute("id").Value
						};
						list.Add(vs);
					}
				}
			}
			catch (Exception ex)
			{
				MainWindow.Instance.mAppLog.LogError("GetCloudFileVersions(): Exception error=" + ex.Message);
			}
			return list;
		}
		#endregion

		#region lvVersions_SelectionChanged
		private void lvVersions_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				mVersion = (VersionStruct)lvVersions.SelectedItem;
				if (mDefaultApp == string.Empty || mDefaultApp.Contains("OpenWith"))
					btnOpen.IsEnabled = false;
				else btnOpen.IsEnabled = Convert.ToInt64(mVersion.size.Replace(",", "")) <= 5242880;
				// Files under the OneDrive folder are never opened from here.
				if (OneDrivePath != string.Empty && mVersion.path.Contains(OneDrivePath))
					btnOpen.IsEnabled = false;
			}
			catch (Exception ex)
			{
				// An empty selection makes the unboxing cast throw, and that exception lands here.
				MainWindow.Instance.mAppLog.LogError("lvVersions_SelectionChanged(): Exception error=" + ex.Message);
			}
		}
		#endregion

		#region HandleDoubleClick
		protected void HandleDoubleClick(object sender, MouseButtonEventArgs e)
		{
			OpenFile(true);
		}
		#endregion

		#region OpenClick
		private void btnOpen_Click(object sender, RoutedEventArgs e)
		{
			OpenFile(true);
		}

		public void OpenFile(bool isVersion)
		{
			string file = string.Empty;
			
			if (mIsCloudFolder)
			{
				try
				{
					// The cloud branch only queues a download into the Downloads folder and
					// notifies the service; OpenTempCloudFile opens the file later. With isVersion
					// false, a cloud file is left untouched.
					if (isVersion)
					{
						// Temp download of cloud file
						List < BackupJobItem > items = new List < BackupJobItem > ();
						string srcfile = mFileItem.ID;
						string destfile = BackupUtilities.Shared.GetSpecialFolderPath.GetDownloadsFolder() + "\\" + mFileItem.Name;
						items.Add(BackupJobItem.CreateJobItem(srcfile, destfile));
						new BackupJobs().CreateRestoreJob(items, mVersion.clid);
						mVersion.path = destfile + Path.GetFileName(srcfile);
						StatusFile.mWaitingForCloud = true;
						PipeServer.MessageStruct message = new PipeServer.MessageStruct();
						message.id = PipeServer.MessageFlag.RestoreData;
						MainWindow.Instance.mServicePipe.SendMessage(message);
						MainWindow.Instance.mAppLog.LogText("StatusDrive: SendMessage=RestoreData");
					}
				}
				catch (Exception ex)
				{
					MainWindow.Instance.mAppLog.LogError("btnOpen_Click: Cloud download exception error=" + ex.Message);
				}
			} else
			{
				// A local file is launched only when an opener was found and the chosen path
				// exists.
				file = isVersion ? mVersion.path : mFilePath;
				if (mDefaultApp != string.Empty && file != null && File.Exists(file))
				{
					try
					{
						var p = new Process();
						p.StartInfo = new ProcessStartInfo(file)
						{
							UseShellExecute = true,
							Verb = "open"
						};
						p.Start();
					}
					catch (Exception ex)
					{
						MainWindow.Instance.mAppLog.LogError("btnOpen_Click: Launch process exception error=" + ex.Message);
					}
				}
			}
		}

		public void OpenTempCloudFile()
		{
			try
			{
				// For cloud items this is the Downloads path that OpenFile targeted. The waiting
				// flag is cleared even when the file is absent.
				string file = mIsCloudFolder ? GetSpecialFolderPath.GetDownloadsFolder() + "\\" + mFileItem.Name : mVersion.path;
				if (mDefaultApp != string.Empty && File.Exists(file))
				{
					Process.Start(mDefaultApp, "\"" + file + "\"");
				}
				StatusFile.mWaitingForCloud = false;
			}
			catch (Exception ex)
			{
				MainWindow.Instance.mAppLog.LogError("OpenTempCloudFile: Exception error=" + ex.Message);
			}
		}

		/// <summary>
		/// GetDefaultApplication.
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		private string GetDefaultApplication(string filePath)
		{
			try
			{
				uint pcchOut = 0;
				string Ext = Path.GetExtension(filePath);
				if (Ext == ".exe")
					return "exe";
				// The first call passes no buffer, so the required length comes back in pcchOut
				// with a return of 1 (S_FALSE). The second call fills a buffer of that size and
				// returns 0 on success.
				if (NativeMethods.AssocQueryString(NativeMethods.AssocF.IsProtocol, NativeMethods.AssocStr.Executable, Ext, null, null, ref pcchOut) == 1)
				{
					StringBuilder buildit = new StringBuilder((int)pcchOut);
					if (NativeMethods.AssocQueryString(NativeMethods.AssocF.IsProtocol, NativeMethods.AssocStr.Executable, Ext, null, buildit, ref pcchOut) == 0)
					{
						//For example buildit=Application to run: "H:\Programs\Notepad\Notepad++3\Notepad++.exe"  "%1"
						string app = buildit.ToString();
						if (app.Contains(":\\"))
						{
							if (app.Contains("\""))
							{
								// Keeps the text from the drive letter before ":\" up to the next
								// quote, so a quoted command with a trailing "%1" shrinks to the
								// bare executable path.
								app = app.Substring(app.IndexOf(":\\") - 1);
								app = app.Substring(0, app.IndexOf("\""));
							}
							return app;
						}
					}
				} else
				{
					// When the association query fails, the user's most recent "open with" choice
					// is tried; .txt, .ini and .xaml fall back to notepad. Other failures end with
					// an empty string.
					string xx = RecommendedPrograms(Ext);
					if (xx != string.Empty) return xx;
					else return (Ext == ".txt" || Ext == ".ini" || Ext == ".xaml") ? "notepad" : string.Empty;
				}
			}
			catch (Exception ex)
			{
				MainWindow.Instance.mAppLog.LogError("ItemSelected: Exception error=" + ex.Message);
			}
			return string.Empty;
		}

		public string RecommendedPrograms(string ext)
		{
			List < string > al = new List < string > ();
			string regPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\" + ext;
			using(RegistryKey k = Registry.CurrentUser.OpenSubKey(regPath + "\\OpenWithList"))
			{
				if (k != null)
				{
					// MRUList is a string of value names ordered by recency, so its first
					// character names the most recently used program.
					string mru = (string)k.GetValue("MRUList");
					if (mru != null) return k.GetValue(mru[0].ToString()).ToString();
				}
			}
			return string.Empty;
		}

		#endregion

		#region UserControl Events
		private void btnDelete_Click(object sender, RoutedEventArgs e)
		{
			// Only shows the confirmation prompt for the selected version's path; nothing is
			// deleted here.
			StatusPrompt prompt = new StatusPrompt(false, mVersion.path);
			if (prompt != null)
				MainWindow.Instance.gridControlDock.Children.Add(prompt);
		}
		#endregion

		#region UserControl Events
		private void btnRestore_Click(object sender, RoutedEventArgs e)
		{
			if (lvVersions.SelectedIndex < 0)
				return;
			System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
			// Rows map one-to-one to DataSource, so the selected index picks the source path
			// directly.
			string src = DataSource[lvVersions.SelectedIndex].path;
			// For cloud sources the file name is appended to the target path; local restores get
			// the target path alone.
			// With no destination picked, the version goes back to the folder it was backed up from.
			string target = string.IsNullOrEmpty(TargetRootView.Controller.TargetPath) ? tbFolder.Text.TrimEnd('\\') + "\\" : TargetRootView.Controller.TargetPath;
			string dst = mIsCloudFolder ? target + Path.GetFileName(src) : target;
			List < BackupJobItem > items = new List < BackupJobItem > ();
			items.Add(BackupJobItem.CreateJobItem(src, dst));
			// The restore job is stored before the service is messaged, so the service finds the
			// job when it acts on the message.
			new BackupJobs().CreateRestoreJob(items);
			PipeServer.MessageStruct message = new PipeServer.MessageStruct();
			message.id = PipeServer.MessageFlag.RestoreData;
			MainWindow.Instance.mServicePipe.SendMessage(message);
			MainWindow.Instance.mAppLog.LogText("RestoreData.TreeBrowser.Views.StatusProgress.RestoreClick: SendMessage=RestoreData");
		}
		#endregion

		#region DeleteFile
		public void DeleteFile(bool isCompleted)
		{
			// A completed delete only returns focus to the directory tree.
			if (isCompleted)
			{
				DirectorySelectorView.FocusDirectoryTreeCallback(false);
				return;
			}
			if (mIsCloudFolder)
			{
				List < BackupJobItem > items = new List < BackupJobItem > ();
				// For cloud entries mVersion.path holds the file name, so the full source is
				// rebuilt from the selected tree folder; the third argument marks the job as a
				// delete, and "N/A" fills the destination.
				string srcFile = DirectorySelectorController.mSelectedTreeItem.Path + "\\" + mVersion.path;
				items.Add(BackupJobItem.CreateJobItem(srcFile, "N/A"));
				new BackupJobs().CreateRestoreJob(items, mVersion.clid, true);
				PipeServer.MessageStruct message = new PipeServer.MessageStruct();
				message.id = PipeServer.MessageFlag.DeleteFile;
				MainWindow.Instance.mServicePipe.SendMessage(message);
				MainWindow.Instance.mAppLog.LogText("DeleteFile: SendMessage=RestoreData");
			}else
			{
				// Local versions are removed directly, and only when the file still exists.
				if (Alphaleonis.Win32.Filesystem.File.Exists(mVersion.path)) BackupUtil.DelFile(mVersion.path);
				DirectorySelectorView.FocusDirectoryTreeCallback(false);
			}
		}
		#endregion
	}
}
