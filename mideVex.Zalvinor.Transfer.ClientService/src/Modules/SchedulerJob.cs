/*
 * Quartz job that performs one transfer run. If the configuration is still activated, it downloads
 * and then uploads, each step only when the tenant permissions allow it.
 * DisallowConcurrentExecution keeps a slow run from overlapping the next trigger.
 */
using Quartz;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules
{
    [DisallowConcurrentExecution]
    public class SchedulerJob : IJob
    {
        public void Execute(IJobExecutionContext context)
        {
            if (WindowsService.StateManager.Configuration.Activated)
            {
                Log.TransactionLog.Info("Scheduler initiated action");
                if (WindowsService.StateManager.TenantPermissions.Download)
                {
                    // The finally block logs completion even when the download throws. The
                    // exception still propagates out of Execute, so the upload step of this run is
                    // skipped.
                    try
                    {
                        Log.DebugLog.Info("Scheduler: Download Initiated");
                        WindowsService.ExternalCommunicationManager.DownloadNow();
                    }
                    finally
                    {
                        Log.DebugLog.Info("Scheduler: Download Done");
                    }
                }
                if (WindowsService.StateManager.TenantPermissions.Upload)
                {
                    try
                    {
                        Log.DebugLog.Info("Scheduler: Upload Initiated");
                        WindowsService.ExternalCommunicationManager.UploadNow();
                    }
                    finally
                    {
                        Log.DebugLog.Info("Scheduler: Upload Done");
                    }
                }
            }
        }
    }
}
