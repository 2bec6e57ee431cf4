/*
 * Plain data for a named backup schedule: its schedule type, plus a trigger array with a separate
 * count.
 */
namespace  RestoreData.Model
{
    using BackupUtilities;

    public  class BackupSchedule
    { 
       public string                              name;      
       public BackupConfig.JobScheduleType        type;	
       public int                                 triggerCount;
       public int[]                               triggers;
    };
}
