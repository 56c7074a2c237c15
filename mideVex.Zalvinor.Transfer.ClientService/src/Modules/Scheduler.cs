/*
 * Runs the periodic download-and-upload job on a Quartz scheduler and keeps it in step with the
 * service state. The constructor subscribes to the configuration and authentication change events.
 * Each event stops the scheduler and, if the configuration is activated, starts it again, so the
 * trigger is rebuilt from the current settings. Start, Stop and the change handler share one lock,
 * so a restart cannot interleave with another start or stop. Dispose stops the scheduler,
 * unsubscribes from both events and shuts the scheduler down, ending its threads.
 */
using System;
using mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager;
using mideVex.Zalvinor.Transfer.ClientShared.Data;
using Quartz;
using Quartz.Impl;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules
{
    internal class Scheduler : IStatusManagerProvider<ZalvinorStatus>, IDisposable
    {
        private readonly SimpleStatusManager<ZalvinorStatus> statusManager;
        /// <summary>
        /// Guards Start, Stop and the change handler. Monitor locks are reentrant, so the handler
        /// can call Stop and Start while it already holds this lock.
        /// </summary>
        private readonly object threadHandlerLock = new object();
        private readonly IScheduler scheduler;

        public Scheduler()
        {
            statusManager = new SimpleStatusManager<ZalvinorStatus>(GetType().Name);
            WindowsService.StateManager.ConfigurationChanged += OnAuthenticationOrConfigurationChanged;
            WindowsService.StateManager.AuthenticationChanged += OnAuthenticationOrConfigurationChanged;
            // The scheduler is only obtained here, not started. No job runs until Start is called,
            // directly or through a change event.
            scheduler = StdSchedulerFactory.GetDefaultScheduler();
        }

        public void Start()
        {
            lock (threadHandlerLock)
            {
                Log.DebugLog.InfoFormat("Scheduler: Start requested");
                // Standby leaves IsStarted true, so a scheduler put into standby by Stop is
                // recognized as startable through InStandbyMode.
                if (!scheduler.IsStarted || scheduler.InStandbyMode)
                {
                    var config = WindowsService.StateManager.Configuration;
                    var uploadAndDownload = JobBuilder.Create<SchedulerJob>().Build();
                    ITrigger trigger;
                    if (config.UseCron)
                    {
                        trigger = TriggerBuilder.Create()
                            .WithCronSchedule(config.CronExpression)
                            .Build();
                    }
                    else
                    {
                        // StartNow makes the first run happen at once, then every Interval
                        // minutes. For example, an Interval of 15 runs at 0, 15 and 30 minutes
                        // after start. A cron trigger instead waits for the next matching time.
                        trigger = TriggerBuilder.Create()
                            .StartNow()
                            .WithSimpleSchedule(x => x
                                .WithIntervalInMinutes((int) config.Interval)
                                .RepeatForever())
                            .Build();
                    }

                    scheduler.ScheduleJob(uploadAndDownload, trigger);
                    scheduler.Start();
                    Log.DebugLog.InfoFormat("Scheduler: Started");
                }
                else
                {
                    Log.DebugLog.Info("Scheduler: Already running");
                }
            }
        }

        public void Stop()
        {
            lock (threadHandlerLock)
            {
                Log.DebugLog.Info("Scheduler: Stop requested");
                if (scheduler.IsStarted && !scheduler.InStandbyMode)
                {
                    Log.DebugLog.Info("Scheduler: Stopping thread");
                    scheduler.Standby();
                    // Clear removes the scheduled job and trigger, so the next Start schedules one
                    // fresh job built from the current configuration instead of adding another
                    // beside the old one.
                    scheduler.Clear();
                }
                else
                {
                    Log.DebugLog.Info("Scheduler: Already stopped");
                }
            }
        }

        public IStatusManager<ZalvinorStatus> StatusManager
        {
            get { return statusManager; }
        }

        public void OnAuthenticationOrConfigurationChanged()
        {
            lock (threadHandlerLock)
            {
                Log.DebugLog.Info("Scheduler: Processing update notice");
                // Activated is read on every notice, so a deactivated configuration leaves the
                // scheduler in standby until a later notice finds it activated again.
                if (WindowsService.StateManager.Configuration.Activated)
                {
                    Log.DebugLog.Info("Scheduler: Enabled state detected");
                    Stop();
                    Start();
                }
                else
                {
                    Log.DebugLog.Info("Scheduler: Disabled state detected");
                    Stop();
                }
            }
        }

        public void Dispose()
        {
            Stop();
            WindowsService.StateManager.ConfigurationChanged -= OnAuthenticationOrConfigurationChanged;
            WindowsService.StateManager.AuthenticationChanged -= OnAuthenticationOrConfigurationChanged;
            scheduler.Shutdown();
        }
    }
}
