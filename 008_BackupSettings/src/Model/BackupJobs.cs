#region Imported Namespaces

using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
#if RESTOREDATA
using RestoreData;
using RestoreData.DataAccess;
using RestoreData.Resources;
#else
using BackupSettings.DataAccess;
using BackupSettings.Resources;
#endif
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
using String = System.String;

#endregion Imported Namespaces

namespace BackupSettings.Model
{
   using static BackupUtilities.BackupConfig;

   /// <summary>
   /// Model of one backup job. Every write reloads the whole XML list under the "BackupJobs" global
   /// instance, finds the job element whose id matches JobId, edits it and saves the whole file.
   /// </summary>
   public partial class BackupJobs : INotifyPropertyChanged
   {
      private static Logging              mAppLog;
      public  List<BackupJobItem>         JobItems;
      public  List<String>                mUniqueTargets = new List<String>();
      public  BackupSchedule              Schedule;
      private Int32                       _backupCreationStatus = -1;
      private Boolean                     _isJobSelected;
      private String                      _lastBackupDate       = String.Empty;

      /// <summary>
      /// Builds a job from the strings stored in the list. A non-numeric count or status throws
      /// FormatException, and a malformed id throws from the Guid constructor.
      /// </summary>
      public static BackupJobs CreateJob(string jobName, string id, string isBackupComplete,
        string lastBackup, string itemCount, string sysExcludeCount,
        string dataExcludeCount, string sourcesig, string targetsig, string vhdsig)
      {
         return new BackupJobs
         {
            JobName              = jobName,
            JobId                = new Guid(id),
            BackupCreationStatus = Convert.ToInt32(isBackupComplete, 10),
            LastBackupDate       = lastBackup,
            ItemCount            = Convert.ToUInt32(itemCount, 10),
            SysExcludeCount      = Convert.ToUInt32(sysExcludeCount, 10),
            DataExcludeCount     = Convert.ToUInt32(dataExcludeCount, 10),
            SourceSignature      = sourcesig,
            TargetSignature      = targetsig,
            VhdSignature         = vhdsig,
            Schedule             = new BackupSchedule { triggers = new int[39] }
         };
      }

      public BackupJobs()
      {
         // mAppLog is static, so every construction replaces it with the main window's log.
#if RESTOREDATA
         mAppLog                 = MainWindow.Instance.mAppLog;
#else
         mAppLog                 = MainWindow.mAppLog;
#endif
         // The field already holds -1, so this setter does nothing and IsInitialBackupComplete
         // stays false.
         BackupCreationStatus    = -1;
         JobName                 = String.Empty;
         JobId                   = Guid.Empty;
         LastBackupDate          = " ";
         ItemCount               = 0;
         SysExcludeCount         = 0;
         DataExcludeCount        = 0;
         SourceSignature         = String.Empty;
         TargetSignature         = String.Empty;
         // Every flag property below dereferences Schedule, so it must be assigned before any of
         // them is used.
         Schedule                = null;
      }

      /// <summary>Copies any changes made to this job database. We append any non existent files.</summary>
      public void FlushJobChanges()
      {
         XmlDocument xmlDocument   = null;
         XmlElement  xmlRoot;
         XmlNode     xmlJobNodes;

         // Same lock name as every other method here that rewrites the job list.
         using (new BackupUtilities.SingleGlobalInstance("BackupJobs", 3000))
         {
            try
            {
               if (!File.Exists(Logging.GetBackupJobsPath()))
                  InitializeJobListXml();

               xmlDocument = new XmlDocument();
               xmlDocument.Load(Logging.GetBackupJobsPath());

               xmlRoot = xmlDocument.DocumentElement;

               if (xmlRoot["job"] == null)
                  return;                                               // No backup jobs to process

               xmlJobNodes = xmlRoot["job"];

               // Walks sibling elements until the id matches. Reaching the end returns without
               // changes.
               while (xmlJobNodes["id"].InnerText != JobId.ToString())
               {
                  xmlJobNodes = xmlJobNodes.NextSibling;
                  if (xmlJobNodes == null)
                     return;                                            // Could not find the requested Guid job in list
               }

               xmlJobNodes["name"].InnerText              = JobName;
               xmlJobNodes["initialbackup"].InnerText     = IsInitialBackupComplete ? "1" : "0";
               xmlJobNodes["lastbackup"].InnerText        = LastBackupDate != null ? LastBackupDate : " ";
               // The count comes from JobItems, not from ItemCount.
               xmlJobNodes["itemcount"].InnerText         = JobItems.Count.ToString();

               if (JobItems.Count > 0 && JobItems[0].IsTargetNormalized)
               {
                  // Keeps the fixed network marker that AppendNewJob writes for a network job. Any
                  // other value is refreshed from the target drive's partition lookup.
                  if (xmlJobNodes["targetsignature"].IsEmpty ||
                     xmlJobNodes["targetsignature"].InnerText != "0x87654321")
                  {
                     // The target key is the upper-cased drive letter. An unknown letter stores 0.
                     if (JobItems.Count > 0 && DeviceRepository.mPartitionLookup.ContainsKey(Char.ToUpper(JobItems[0].TargetPath[0])))
                     {
                        var signature = DeviceRepository.mPartitionLookup[Char.ToUpper(JobItems[0].TargetPath[0])];
                        // Remove drops the last two characters of the lookup value, so a
                        // 12-character value is stored as its first 10.
                        xmlJobNodes["targetsignature"].InnerText = signature.Remove(signature.Length - 2, 2);
                     }
                     else
                        xmlJobNodes["targetsignature"].InnerText = 0.ToString();
                  }
               }

               // The key is the first character of the source path as given. An unknown key stores
               // 0.
               if (JobItems.Count > 0 && DeviceRepository.mPartitionLookup.ContainsKey(JobItems[0].SourcePath[0]))
               {
                  var signature = DeviceRepository.mPartitionLookup[JobItems[0].SourcePath[0]];
                  xmlJobNodes["sourcesignature"].InnerText = signature.Remove(signature.Length - 2, 2);
               }
               else
                  xmlJobNodes["sourcesignature"].InnerText = 0.ToString();

               // A null VHD signature is stored as "0".
               xmlJobNodes["vhdsignature"].InnerText      = VhdSignature == null ? "0" : VhdSignature;
               // Written as 0x plus 8 upper-case hex digits, so 140 is stored as "0x0000008C".
               xmlJobNodes["schedule"]["type"].InnerText  = "0x" + ((Int32)Schedule.type).ToString("X8");

               /// Save off the data exclusions
               var xmlExcludes = xmlJobNodes["dataexclusions"];


               // The exclusions node is detached here and re-appended after the rewritten items,
               // so it always follows the item elements.
               if (xmlExcludes != null)
                  xmlJobNodes.RemoveChild(xmlJobNodes["dataexclusions"]);

               // Items are rewritten only for a normalized target. Otherwise the stored item nodes
               // stay as they are.
               if (JobItems.Count > 0 && JobItems[0].IsTargetNormalized)
               {
                  /// Reuse the signature for backups across the network
                  var destinQueue = new Queue<string>();

                  try
                  { 
                     // Removes every existing item one at a time, queuing UNC destinations
                     // (leading backslash) in document order. Items whose target is the network
                     // node take them back in that same order below.
                     while (xmlJobNodes["item"] != null)
                     {
                        // An empty destin throws here. The catch below logs it and ends the
                        // removal, leaving the later items in place.
                        if (xmlJobNodes["item"]["destin"].InnerText[0] == '\\')
                           destinQueue.Enqueue(xmlJobNodes["item"]["destin"].InnerText);

                        xmlJobNodes.RemoveChild(xmlJobNodes["item"]);
                     }
                  }
                  catch (Exception ex) { mAppLog.LogError("FlushJobChanges: Remove backup items exception error: " + ex.Message); }

                  // Now Append the items.
                  foreach (var jobItem in JobItems)
                  {
                     /// Reuse the target signature for backups across the network
                     var item   = xmlDocument.CreateElement("item");
                     var source = xmlDocument.CreateElement("source");
                     var destin = xmlDocument.CreateElement("destin");

                     source.InnerText = jobItem.SourcePath;
                     try
                     {
                        // Dequeue throws when no queued UNC destination is left. The catch then
                        // writes the raw TargetPath.
                        if (jobItem.TargetPath == AppStrings.ItemBrowser_NodeNetwork)
                           destin.InnerText = destinQueue.Dequeue();
                        else if (jobItem.TargetPath[0] != '\\') // Not shared folder (\\Server\share)
                           destin.InnerText = DeviceRepository.mPartitionLookup[Char.ToUpper(jobItem.TargetPath[0])] + jobItem.TargetPath.Remove(0, 2);
                        else
                           destin.InnerText = jobItem.TargetPath;
                     }
                     catch (Exception aex)
                     {
                        mAppLog.LogError("FlushJobChanges: Append backup items exception error: " + aex.Message);
                        destin.InnerText = jobItem.TargetPath;
                     }

                     item.AppendChild(source);
                     item.AppendChild(destin);
                     xmlJobNodes.AppendChild(item);
                  }
               }

               // Restore the data exclusions
               if (xmlExcludes != null)
                  xmlJobNodes.AppendChild(xmlExcludes);
            }
            catch (Exception ex)
            {
               mAppLog.LogError("FlushJobChanges: Exception error: " + ex.Message);
               return;
            }
            finally
            {
               // Runs on every exit, including the early returns and the catch, so the document is
               // written back even when nothing changed.
               xmlDocument.Save(Logging.GetBackupJobsPath());
            }
         }
      }

      /// <summary>Writes new source and target signatures to this job and its items.</summary>
      public void UpdateTargeteSignature(String source, String target)
      {
         XmlDocument xmlDocument   = null;
         XmlElement  xmlRoot;
         XmlNode     xmlJobNodes;

         using (new BackupUtilities.SingleGlobalInstance("BackupJobs", 3000))
         {
            try
            {
               if (!File.Exists(Logging.GetBackupJobsPath()))
                  InitializeJobListXml();

               xmlDocument = new XmlDocument();
               xmlDocument.Load(Logging.GetBackupJobsPath());

               xmlRoot = xmlDocument.DocumentElement;

               if (xmlRoot["job"] == null)
                  return; // No backup jobs to process

               xmlJobNodes = xmlRoot["job"];

               while (xmlJobNodes["id"].InnerText != JobId.ToString())
                  xmlJobNodes = xmlJobNodes.NextSibling;

               xmlJobNodes["sourcesignature"].InnerText   = source;
               xmlJobNodes["targetsignature"].InnerText   = target;

               XmlNode xmlNode = xmlJobNodes["item"];
               while (xmlNode != null)
               {
                  var destin = xmlNode["destin"].InnerText;
                  // Keeps everything from the last '-' of the old destination's key, the text
                  // before its first '\'. With target "S2", "S1-1\Backup\261214-0459@~&g\C"
                  // becomes "S2-1\Backup\261214-0459@~&g\C". A key with no '-' throws, which
                  // is logged, and the finally still saves what was rewritten up to that point.
                  xmlNode["destin"].InnerText = target + destin.Substring(destin.Split('\\')[0].LastIndexOf('-'));
                  xmlNode = xmlNode.NextSibling;
               }

            }
            catch (Exception ex)
            {
               mAppLog.LogError("UpdateTargeteSignature: Exception error: " + ex.Message);
               return;
            }
            finally
            {
               xmlDocument.Save(Logging.GetBackupJobsPath());
            }
         }
      }

      /// <summary>Appends a new job to the list.</summary>
      public void AppendNewJob() { AppendNewJob(finalize: false, netjob: false); }

      public void AppendNewJob(Boolean finalize, Boolean netjob)
      {
         XmlDocument xmlDocument = null;
         XmlNode     jobNode     = null;

         using (new BackupUtilities.SingleGlobalInstance("BackupJobs", 3000))
         {
            try
            {
               if (!File.Exists(Logging.GetBackupJobsPath()))
                  InitializeJobListXml();

               xmlDocument             = new XmlDocument();
               try
               {
                  xmlDocument.Load(Logging.GetBackupJobsPath());
               }
               catch (Exception lex)
               {
                  // A file under 32 bytes that fails to load is taken as empty and recreated. A
                  // larger unreadable file leaves DocumentElement null, the outer catch logs it,
                  // and nothing is saved.
                  if (new FileInfo(Logging.GetBackupJobsPath()).Length < 32)
                  {
                     File.Delete(Logging.GetBackupJobsPath());
                     InitializeJobListXml();
                     xmlDocument       = new XmlDocument();
                     xmlDocument.Load(Logging.GetBackupJobsPath());
                     mAppLog.LogError("AppendNewJob: Null backup job list exception error: " + lex.Message);
                  }
               }
               XmlElement  xmlRoot     = xmlDocument.DocumentElement;
               // jobcount must parse as a base-10 integer. It is raised by one for the new job.
               var         jobs        = Convert.ToInt32(xmlRoot["jobcount"].InnerText, 10);
               xmlRoot["jobcount"].InnerText = (++jobs).ToString();

               jobNode                 = xmlDocument.CreateElement("job");
               xmlRoot.AppendChild(jobNode);

               var name                = xmlDocument.CreateElement("name");
               name.InnerText          = JobName;
               jobNode.AppendChild(name);

               var id                  = xmlDocument.CreateElement("id");
               id.InnerText            = JobId.ToString();
               jobNode.AppendChild(id);

               var isBackupComplete    = xmlDocument.CreateElement("initialbackup");
               // CreateJob reads this back through BackupCreationStatus, where any nonzero value,
               // -1 included, makes IsInitialBackupComplete true.
               isBackupComplete.InnerText = finalize ? "0" : "-1";
               jobNode.AppendChild(isBackupComplete);

               var lastBackup          = xmlDocument.CreateElement("lastbackup");
               // A single space, not an empty string, matching the constructor default and what
               // FlushJobChanges writes for a null date.
               lastBackup.InnerText    = " ";
               jobNode.AppendChild(lastBackup);

               var itemCount           = xmlDocument.CreateElement("itemcount");
               itemCount.InnerText     = JobItems.Count.ToString();
               jobNode.AppendChild(itemCount);

               var sysCount            = xmlDocument.CreateElement("sysexcludecount");
               sysCount.InnerText      = 0.ToString();
               jobNode.AppendChild(sysCount);

               var dataCount           = xmlDocument.CreateElement("dataexcludecount");
               dataCount.InnerText     = 0.ToString();
               jobNode.AppendChild(dataCount);

               var sourceSig           = xmlDocument.CreateElement("sourcesignature");
               if (JobItems.Count > 0 && DeviceRepository.mPartitionLookup.ContainsKey(JobItems[0].SourcePath[0]))
               {
                  // A '-' at index 8 means the value is in GUID layout, and its first 36
                  // characters are kept. Otherwise the first 10 are kept, e.g. "0x" plus 8 hex
                  // digits.
                  if (DeviceRepository.mPartitionLookup[Char.ToUpper(JobItems[0].SourcePath[0])][8] == '-')
                     sourceSig.InnerText = DeviceRepository.mPartitionLookup[JobItems[0].SourcePath[0]].Substring(0, 36);
                  else
                     sourceSig.InnerText = DeviceRepository.mPartitionLookup[JobItems[0].SourcePath[0]].Substring(0, 10);
               }
               else
                  sourceSig.InnerText = 0.ToString();
               jobNode.AppendChild(sourceSig);

               var targetSig           = xmlDocument.CreateElement("targetsignature");
               // This fixed value is the one FlushJobChanges checks for so it won't overwrite a
               // network job's target signature.
               if (netjob)
                  targetSig.InnerText  = "0x87654321";
               else if (JobItems.Count > 0 && DeviceRepository.mPartitionLookup.ContainsKey(Char.ToUpper(JobItems[0].TargetPath[0])))
               {
                  var signature = DeviceRepository.mPartitionLookup[Char.ToUpper(JobItems[0].TargetPath[0])];

                  if (signature[8] == '-')
                     targetSig.InnerText = DeviceRepository.mPartitionLookup[Char.ToUpper(JobItems[0].TargetPath[0])].Substring(0, 36);
                  else if (signature[0] == '0' && signature[1] == 'x')
                     targetSig.InnerText = DeviceRepository.mPartitionLookup[Char.ToUpper(JobItems[0].TargetPath[0])].Substring(0, 10);
                  else
                  {
                     var signati = DeviceRepository.mPartitionLookup[Char.ToUpper(JobItems[0].TargetPath[0])];
                     // For any other form, everything before the last '-' is kept.
                     targetSig.InnerText = signati.Substring(0, signati.LastIndexOf("-"));
                  }
               }

               else
                  targetSig.InnerText  = "0x12345678";
               jobNode.AppendChild(targetSig);


               var vhdSig              = xmlDocument.CreateElement("vhdsignature");
               vhdSig.InnerText        = 0.ToString();
               jobNode.AppendChild(vhdSig);
               /*
                  <schedule>
                     <name>BackupDailyL15</name>
                     <type>0x0000008c</type>
                     <fullbackupmask>0</fullbackupmask>
                     <triggercount>0</triggercount>
                  </schedule>                 */
               var schedule            = xmlDocument.CreateElement("schedule");

               var schedName           = xmlDocument.CreateElement("name");
               schedName.InnerText     = Schedule.name;
               schedule.AppendChild(schedName);

               var schedType           = xmlDocument.CreateElement("type");
               // Same 0x plus 8 hex digit format that FlushJobChanges writes.
               schedType.InnerText     = "0x" + ((Int32)Schedule.type).ToString("X8");
               schedule.AppendChild(schedType);

               var fbmask              = xmlDocument.CreateElement("fullbackupmask");
               fbmask.InnerText        = "0";
               schedule.AppendChild(fbmask);

               var trigCount           = xmlDocument.CreateElement("triggercount");
               trigCount.InnerText     = "0";
               schedule.AppendChild(trigCount);

               jobNode.AppendChild(schedule);

               foreach (var jobItem in JobItems)
               {
                  var item             = xmlDocument.CreateElement("item");

                  var source           = xmlDocument.CreateElement("source");
                  source.InnerText     = jobItem.SourcePath;
                  item.AppendChild(source);

                  var destin           = xmlDocument.CreateElement("destin");
                  // Unlike FlushJobChanges there is no network queue here. An unknown drive letter
                  // stores the raw path, and an empty TargetPath throws, so the job is not
                  // appended.
                  if (DeviceRepository.mPartitionLookup.ContainsKey(Char.ToUpper(jobItem.TargetPath[0])))
                     destin.InnerText  = DeviceRepository.mPartitionLookup[Char.ToUpper(jobItem.TargetPath[0])] + jobItem.TargetPath.Remove(0, 2);
                  else
                     destin.InnerText  = jobItem.TargetPath;
                  item.AppendChild(destin);

                  jobNode.AppendChild(item);
               }

               // Saved only on success. Any earlier failure leaves the file as it was.
               xmlDocument.Save(Logging.GetBackupJobsPath());
            }
            catch (Exception ex)
            {
               mAppLog.LogError("AppendNewJob: Exception error: " + ex.Message);
               return;
            }
         }
      }

      /// <summary>Removes a backup job from the list.</summary>
      public void RemoveJob()
      {
         XmlDocument xmlDocument = null;
         XmlNode     jobNode     = null;

         using (new BackupUtilities.SingleGlobalInstance("BackupJobs", 3000))
         {
            try
            {
               if (!File.Exists(Logging.GetBackupJobsPath()))
               {
                  mAppLog.LogError("RemoveJob: Backup job list does not exist!");
                  return;
               }

               xmlDocument             = new XmlDocument();
               xmlDocument.Load(Logging.GetBackupJobsPath());
               XmlElement  xmlRoot     = xmlDocument.DocumentElement;
               var         jobs        = Convert.ToInt32(xmlRoot["jobcount"].InnerText, 10);
               // The count is lowered before the matching job is found.
               xmlRoot["jobcount"].InnerText = (--jobs).ToString();
               jobNode                 = xmlRoot["job"];

               while (jobNode["id"].InnerText != JobId.ToString())
                  jobNode              = jobNode.NextSibling;

               jobNode.ParentNode.RemoveChild(jobNode);
            }
            catch (Exception ex)
            {
               mAppLog.LogError("RemoveJob: Exception error: " + ex.Message);
               return;
            }
            finally
            {
               // Saves on every exit once the list exists, including after a logged failure.
               xmlDocument?.Save(Logging.GetBackupJobsPath()); ;
            }
         }
      }

      /// <summary>Removes the schedule triggers of this backup job.</summary>
      public void RemoveSchedule()
      {
         XmlDocument xmlDocument = null;
         XmlNode     jobNode     = null;

         using (new BackupUtilities.SingleGlobalInstance("BackupJobs", 3000))
         {
            try
            {
               // There is no existence check here. A missing file throws and is only logged.
               xmlDocument             = new XmlDocument();
               xmlDocument.Load(Logging.GetBackupJobsPath());
               XmlElement  xmlRoot     = xmlDocument.DocumentElement;
               jobNode                 = xmlRoot["job"];

               while (jobNode["id"].InnerText != JobId.ToString())
                  jobNode              = jobNode.NextSibling;

               // Clone the schedule nodes and save off the clones
               var scheduleNode        = jobNode["schedule"];
               var sName               = scheduleNode["name"].Clone();
               var type                = scheduleNode["type"].Clone();
               var fbm                 = scheduleNode["fullbackupmask"].Clone();
               var tc                  = scheduleNode["triggercount"].Clone();

               // Now remove all the schedule nodes
               scheduleNode.RemoveAll();

               // Restore the original schedule nodes
               scheduleNode.AppendChild(sName);
               scheduleNode.AppendChild(type);
               // Name and type are restored unchanged. The mask and trigger count are reset to 0.
               fbm.InnerText           = "0";
               scheduleNode.AppendChild(fbm);
               tc.InnerText            = "0";
               scheduleNode.AppendChild(tc);

               xmlDocument.Save(Logging.GetBackupJobsPath());

               // The in-memory schedule is cleared only after the save succeeds.
               Schedule.triggerCount   = 0;
               // 39 slots, the same size CreateJob allocates.
               Schedule.triggers       = new int[39];  // Clear triggers
            }
            catch (Exception ex)
            {
               mAppLog.LogError("RemoveSchedule: Exception error removing schedule triggers=" + ex.Message);
               return;
            }
         }
      }

      /// <summary>Creates an empty backup job list.</summary>
      private void InitializeJobListXml()
      {
         using (new BackupUtilities.SingleGlobalInstance("BackupJobs", 3000))
         {
            try
            {
               var settings = new XmlWriterSettings
               {
                  Indent       = true, 
                  IndentChars  = "  "
               };

               var filepath   = Logging.GetBackupJobsPath();
               // Deleting first means a truncated or unreadable list is fully replaced.
               System.IO.File.Delete(filepath); // Does not throw exception if file does not exist!

               using (var w = XmlWriter.Create(filepath, settings))
               {
                  try
                  {
                     // Writes only a backupjobs root holding jobcount 0, the minimum every reader
                     // here expects before any job element.
                     w.WriteStartElement("backupjobs");
                     w.WriteElementString("jobcount", "0");
                     w.WriteEndElement();
                     w.Flush();
                     mAppLog.LogText("InitializeJobListXml: Successfully initialize backup job list.");
                  }
                  catch (Exception ex)
                  {
                     mAppLog.LogError("InitializeJobListXml: Write XML data exception error: " + ex.Message);
                  }
               }
            }
            catch (Exception ex)
            {
               mAppLog.LogError("InitializeJobListXml: Exception error: " + ex.Message);
            }
         }
      }

      public void ServerUpdateJob(Boolean readJobListOnly)
      {
         ServerUpdateJob(readJobListOnly, purgeJob: false);
      }

      /// <summary>Tell the server to reload the current job.</summary>
      public void ServerUpdateJob(Boolean readJobListOnly, Boolean purgeJob)
      {
         var m          = new PipeServer.MessageStruct();

         m.id           = PipeServer.MessageFlag.UpdateBackupJobsFromExtList;
         // Message is "/GUID " plus the job id, then " /READJOBLISTONLY" and " /PURGE" in that
         // order when requested.
         m.message      = "/GUID " + JobId.ToString();
         if (readJobListOnly)
            m.message   += " /READJOBLISTONLY";
         if (purgeJob)
            m.message   += " /PURGE";
#if RESTOREDATA
         MainWindow.Instance.mServicePipe.SendMessage(m);
#else
         MainWindow.mServicePipe.SendMessage(m);
#endif
         mAppLog.LogText("ServerUpdateJob: SendMessage=UpdateBackupJobsFromExtList");
      }

      /// <summary>Tell the server to start the file watcher.</summary>
      public void ServerUpdateWatcher()
      {
         var m       = new PipeServer.MessageStruct();

         // This message carries no job id.
         m.id        = PipeServer.MessageFlag.StartFileWatcher;
#if RESTOREDATA
         MainWindow.Instance.mServicePipe.SendMessage(m);
#else
         MainWindow.mServicePipe.SendMessage(m);
#endif
         mAppLog.LogText("ServerUpdateJob: SendMessage=StartFileWatcher");
      }

      // INotifyPropertyChanged implementation
      public event PropertyChangedEventHandler PropertyChanged;

      private void OnPropertyChanged(String propertyName)
      {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }

      /// <summary>Returns name of the backup job.</summary>
      public String JobName { set; get; }

      /// <summary>Returns unique id of the backup job.</summary>
      public Guid   JobId { set; get; }

      /// <summary>gets and sets wether a backup has been completed.</summary>
      public Int32  BackupCreationStatus
      {
         get { return _backupCreationStatus; }
         set
         {
            // Skipping equal values avoids resetting IsInitialBackupComplete. Any nonzero value,
            // -1 included, makes it true, and no change notification is raised.
            if (_backupCreationStatus != value)       // No need to continuously refresh the list
            {
               _backupCreationStatus = value;
               IsInitialBackupComplete = value != 0;
            }
         }
      }

      /// <summary>gets and sets wether a backup has been completed.</summary>
      public Boolean IsInitialBackupComplete { set; get; }

      /// <summary>Returns the number of items in the backup list.</summary>
      public UInt32 ItemCount { set; get; }

      /// <summary>Returns the number of system exclusions.</summary>
      public UInt32 SysExcludeCount { set; get; }

      /// <summary>Returns the number of data exclusions.</summary>
      public UInt32 DataExcludeCount { set; get; }

      /// <summary>Returns the id of the source for backup list.</summary>
      public String  SourceSignature { set; get; }

      /// <summary>Returns the id of the target for backup list.</summary>
      public String  TargetSignature { set; get; }

      /// <summary>Returns the id of the vhd for backup list.</summary>
      public String  VhdSignature { set; get; }

      /// <summary>Returns the id of the vhd host for backup list.</summary>
      public String  VhdHost {
         get
         {
            if (VhdSignature == null)
               return String.Empty;
            // For a "0x" form, everything from the last '-' is dropped, so "0x1234ABCD-3" gives
            // "0x1234ABCD". Any other value keeps its first 36 characters, or gives empty when
            // shorter.
            if (VhdSignature.StartsWith("0x"))
            {
               if (VhdSignature.LastIndexOf('-') != -1)
                  return VhdSignature.Remove(VhdSignature.LastIndexOf('-'));
               else
                  return VhdSignature;
            }
            else if (VhdSignature.Length < 36)
               return String.Empty;

            return VhdSignature.Substring(0, 36);
         }
         }

      /// <summary>Returns the volume containing the vhd.</summary>
      public String VhdVolume { get { return VhdSignature.IndexOf('\\') == -1 ? VhdSignature : VhdSignature.Remove(VhdSignature.IndexOf('\\')); } }

      /// <summary>Returns the the vhd path.</summary>
      public String VhdPath { get { return VhdSignature.IndexOf('\\') == -1 ? String.Empty : VhdSignature.Remove(0, VhdSignature.IndexOf('\\')); } }

      /// <summary>Gets and sets whether the job is selected.</summary>
      public Boolean IsJobSelected
      {
         get { return _isJobSelected; }
         set
         {
            if (_isJobSelected != value)
            {
               _isJobSelected = value;
               OnPropertyChanged("IsJobSelected");
            }
         }
      }

      /// <summary>Gets and sets the date of the last backup.</summary>
      public String LastBackupDate
      {
         get { return _lastBackupDate; }
         set
         {
            if (_lastBackupDate != value)
            {
               _lastBackupDate = value;
               OnPropertyChanged("LastBackupDate");
            }
         }
      }

      /// <summary>Returns the number of days since the last backup.</summary>
      public String GetLastBackup
      {
         get
         {
            DateTime lastBackup;

            // The " " default fails to parse and yields an empty string. Parsing uses the current
            // culture.
            if (DateTime.TryParse(LastBackupDate, out lastBackup))
            {
               var timeSpan = DateTime.Now - lastBackup;

               // Whole days, plus one when more than 12 hours remain. 2 days 13 hours gives "3", 2
               // days 12 hours gives "2". A future date is clamped to 0.
               var name = Convert.ToInt32(timeSpan.Days);
               if (name < 0) name = 0;
               if (timeSpan.Hours > 12) name++;

               return String.Format("{0}", name);
            }

            return String.Empty;
         }
      }

      /// <summary>
      /// True whenever any trigger is recorded. A negative count also counts as scheduled, unlike
      /// IsBackupScheduled.
      /// </summary>
      public Boolean IsScheduledBackup  { get { return Schedule.triggerCount != 0; } }

      public Boolean IsRealTimeBackup
      {
         get { return (Schedule.type & JobScheduleType.REALTIME) == JobScheduleType.REALTIME; }
         // This setter does not write to the list. The caller must flush to persist it.
         set
         {
            Schedule.type = Schedule.type & ~JobScheduleType.REALTIME;
            if (value)
               Schedule.type |= JobScheduleType.REALTIME;
            else
               Schedule.type &= ~JobScheduleType.REALTIME;
         }
      }

      public Boolean IsDataBackup         { get { return (Schedule.type & JobScheduleType.DATA)  == JobScheduleType.DATA; } }
      public Boolean IsSystemBackup       { get { return (Schedule.type & JobScheduleType.SYSTEM) == JobScheduleType.SYSTEM; }
         set
         {
            // Flushes only when the value actually changes.
            if (value != IsSystemBackup)
            {
               if (value)
                  Schedule.type |=   JobScheduleType.SYSTEM;
               else
                  Schedule.type &=   ~JobScheduleType.SYSTEM;
               FlushJobChanges();
            }
         }
      }
      public Boolean IsVhdSystemBackup    { get { return (Schedule.type & JobScheduleType.VHD) == JobScheduleType.VHD; }
         set
         {
            if (value != IsVhdSystemBackup)
            {
               /// If changed to use VHD set system schedule
               if (value)
               {
                  Schedule.type           |= JobScheduleType.VHD;
                  Schedule.type           |= JobScheduleType.SYSTEM;
               }
               else
               {
                  Schedule.type           &= ~JobScheduleType.VHD;
                  Schedule.type           &= ~JobScheduleType.SYSTEM;
               }
               FlushJobChanges();
            }
         }
      }

      /// <summary>
      /// True if any of the three cloud flags is set.
      /// </summary>
      public Boolean IsCloudBackup        { get { return (Schedule.type & JobScheduleType.CLOUD) == JobScheduleType.CLOUD ||
                                                         (Schedule.type & JobScheduleType.CLOUDSYSTEM)  == JobScheduleType.CLOUDSYSTEM ||
                                                         (Schedule.type & JobScheduleType.CLOUDDATAONLY)  == JobScheduleType.CLOUDDATAONLY; } }
      public Boolean IsCloudDataBackup    { get { return (Schedule.type & JobScheduleType.CLOUD) == JobScheduleType.CLOUD; }
         set
         {
            if (value != IsCloudDataBackup)
            {
               if (value)
                  Schedule.type |= JobScheduleType.CLOUD;
               else
                  Schedule.type &= ~JobScheduleType.CLOUD;
               FlushJobChanges();
            }
         }
      }
      public Boolean IsCloudSystemBackup  { get { return (Schedule.type & JobScheduleType.CLOUDSYSTEM) == JobScheduleType.CLOUDSYSTEM; }
         set
         {
            if (value != IsCloudSystemBackup)
            {
               if (value)
                  Schedule.type |= JobScheduleType.CLOUDSYSTEM;
               else
                  Schedule.type &= ~JobScheduleType.CLOUDSYSTEM;
               FlushJobChanges();
            }
         }
      }
      public Boolean IsCloudDataOnlyBackup    { get { return (Schedule.type & JobScheduleType.CLOUDDATAONLY) == JobScheduleType.CLOUDDATAONLY; }
         set
         {
            if (value != IsCloudDataOnlyBackup)
            {
               if (value)
                  Schedule.type |= JobScheduleType.CLOUDDATAONLY;
               else
                  Schedule.type &= ~JobScheduleType.CLOUDDATAONLY;
               FlushJobChanges();
            }
         }
      }

      public Boolean IsOnConnect
      {
         get { return (Schedule.type & JobScheduleType.CONNECT) == JobScheduleType.CONNECT; }
         set
         {
            // Does not write to the list. The caller must flush to persist it.
            Schedule.type = Schedule.type & ~JobScheduleType.CONNECT;
            if (value)
               Schedule.type |= JobScheduleType.CONNECT;
         }
      }

      /// <summary>
      /// Always true, whatever the schedule.
      /// </summary>
      public Boolean IsBackupTargetHotPlug { get { return true; } }

      public Boolean IsShutdownOnComplete
      {
         get { return (Schedule.type & JobScheduleType.SHUTDWN) == JobScheduleType.SHUTDWN; }
         set
         {
            // Does not write to the list. The caller must flush to persist it.
            Schedule.type = Schedule.type & ~JobScheduleType.SHUTDWN;
            if (value)
               Schedule.type |= JobScheduleType.SHUTDWN;
         }
      }

      public Boolean IsCreateBootMenu
      {
         get { return (Schedule.type & JobScheduleType.BOOTMENU) == JobScheduleType.BOOTMENU; }
         set
         {
            // Flushes on every assignment, even when the value is unchanged.
            Schedule.type = Schedule.type & ~JobScheduleType.BOOTMENU;
            if (value)
               Schedule.type |= JobScheduleType.BOOTMENU;
            FlushJobChanges();
         }
      }

      public Boolean IsBootSafeMode
      {
         get { return (Schedule.type & JobScheduleType.BOOTSAFE) == JobScheduleType.BOOTSAFE; }
         set
         {
            Schedule.type = Schedule.type & ~JobScheduleType.BOOTSAFE;
            if (value)
               Schedule.type |= JobScheduleType.BOOTSAFE;
            FlushJobChanges();
         }
      }

      public Boolean IsUsbBoot
      {
         get { return (Schedule.type & JobScheduleType.USBBOOT) == JobScheduleType.USBBOOT; }
         set
         {
            Schedule.type = Schedule.type & ~JobScheduleType.USBBOOT;
            if (value)
               Schedule.type |= JobScheduleType.USBBOOT;
            FlushJobChanges();
         }
      }

      public Boolean IsFullSystemSchedule
      {
         get { return (Schedule.type & JobScheduleType.FULLSYS) == JobScheduleType.FULLSYS; }
         set
         {
            // Does not write to the list. The caller must flush to persist it.
            Schedule.type = Schedule.type & ~JobScheduleType.FULLSYS;
            if (value)
               Schedule.type |= JobScheduleType.FULLSYS;
         }
      }

      public Boolean IsPurgeVhds
      {
         get { return (Schedule.type & JobScheduleType.VHDPURGE) == JobScheduleType.VHDPURGE; }
         set
         {
            // Does not write to the list. The caller must flush to persist it.
            Schedule.type = Schedule.type & ~JobScheduleType.VHDPURGE;
            if (value)
               Schedule.type |= JobScheduleType.VHDPURGE;
         }
      }

      public Boolean IsRansomwareProtection
      {
         get { return (Schedule.type & JobScheduleType.RANSOMWARE) == JobScheduleType.RANSOMWARE; }
         set
         {
            Schedule.type = Schedule.type & ~JobScheduleType.RANSOMWARE;
            if (value)
               Schedule.type |= JobScheduleType.RANSOMWARE;
            FlushJobChanges();
         }
      }

      public Boolean IsExtraDataDrive
      {
         get { return (Schedule.type & JobScheduleType.EXTRADATA) == JobScheduleType.EXTRADATA; }
         set
         {
            Schedule.type = Schedule.type & ~JobScheduleType.EXTRADATA;
            if (value)
               Schedule.type |= JobScheduleType.EXTRADATA;
            FlushJobChanges();
         }
      }

      public Boolean IsBackupMonitoring
      {
         get { return (Schedule.type & JobScheduleType.MONITOR) == JobScheduleType.MONITOR; }
         set
         {
            Schedule.type = Schedule.type & ~JobScheduleType.MONITOR;
            if (value)
               Schedule.type |= JobScheduleType.MONITOR;
            FlushJobChanges();
         }
      }

      public Boolean IsBackupScheduled
      {
         // Strictly positive, unlike IsScheduledBackup, which accepts any nonzero count.
         get { return Schedule.triggerCount > 0; }
      }

      /// <summary>
      /// foreach over a BackupJobs works through this method by pattern, even though IEnumerable is
      /// not declared.
      /// </summary>
      public IEnumerator<BackupJobItem> GetEnumerator() 
      {
         foreach (BackupJobItem jobitem in JobItems) yield return jobitem;
      }

      /// <summary>
      /// An index outside JobItems throws ArgumentOutOfRangeException.
      /// </summary>
      public BackupJobItem this[Int32 i] { get { return JobItems[i]; } }
   }
}
