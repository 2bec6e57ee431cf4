using System;
using System.Collections.Generic;
using System.Xml;

using BackupUtilities;

namespace BackupSettings.Model
{
   public partial class BackupJobs
   {
      /// <summary>
      /// Writes the restore job (Logging.GetRestoreJobPath) that the service's restore engine
      /// (RestoreObject) and its scanner (DataScanner.TraverseRestore) read, under the "BackupJobs"
      /// global instance: one item holding a source and destination pair per job item, then the
      /// cloud id when given and the delete flag when set. The caller then asks the service to run
      /// it (RestoreData).
      /// </summary>
      public void CreateRestoreJob(List<BackupJobItem> items, string cloudId = null, bool delete = false)
      {
         using (new SingleGlobalInstance("BackupJobs", 3000))
         {
            try
            {
               var xmlDocument = new XmlDocument();
               var restore     = xmlDocument.CreateElement("restore");
               var item        = xmlDocument.CreateElement("item");

               foreach (var jobItem in items)
               {
                  var source = xmlDocument.CreateElement("source");
                  var destin = xmlDocument.CreateElement("destin");

                  source.InnerText = jobItem.SourcePath;
                  destin.InnerText = jobItem.TargetPath;
                  item.AppendChild(source);
                  item.AppendChild(destin);
               }

               if (cloudId != null)
               {
                  var cloudid = xmlDocument.CreateElement("cloudid");
                  cloudid.InnerText = cloudId;
                  item.AppendChild(cloudid);
               }

               if (delete)
               {
                  var deleteItem = xmlDocument.CreateElement("delete");
                  deleteItem.InnerText = "1";
                  item.AppendChild(deleteItem);
               }

               restore.AppendChild(item);
               xmlDocument.AppendChild(restore);
               xmlDocument.Save(Logging.GetRestoreJobPath());
               mAppLog.LogText("CreateRestoreJob: items=" + items.Count + (delete ? " delete" : string.Empty));
            }
            catch (Exception ex)
            {
               mAppLog.LogError("CreateRestoreJob: Exception error: " + ex.Message);
            }
         }
      }
   }
}
