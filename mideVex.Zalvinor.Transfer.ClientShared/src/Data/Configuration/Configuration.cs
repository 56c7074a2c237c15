/*
 * Data-contract classes for saved settings: Configuration holds tenant, scheduler and log
 * sections, each created with defaults, plus the version of the executing assembly. Validate
 * checks every section and passes on only the tenant section's error text. SchedulerConfiguration
 * keeps start time, next run and interval normalized through its setters, but the DataMember marks
 * sit on its private fields, so serialization reads and writes the raw fields. The PropertyTools
 * attributes tell a property editor how to label, describe, hide or enable each setting.
 */
using PropertyTools.DataAnnotations;
using System;
using System.Reflection;
using System.Runtime.Serialization;
using mideVex.Zalvinor.Transfer.Shared;

namespace mideVex.Zalvinor.Transfer.ClientShared.Data.Configuration {
    [Serializable, DataContract]
    public class Configuration {
        public Configuration()
        {
            TenantConfiguration = new TenantConfiguration();
            SchedulerConfiguration = new SchedulerConfiguration();
            LogConfiguration = new LogConfiguration();

            // Set at construction; a deserialized object carries whatever version was stored.
            Version = Assembly.GetExecutingAssembly().GetName().Version;
        }
        #region Properties
        [DataMember]
        public Version Version { get; set; }

        [DataMember]
        public TenantConfiguration TenantConfiguration { get; set; }

        [DataMember]
        public SchedulerConfiguration SchedulerConfiguration { get; set; }

        [DataMember]
        public LogConfiguration LogConfiguration { get; set; }
        #endregion

        /// <summary>
        /// All three sections are checked even after one fails, and the result is true only if all
        /// pass; errorText comes from the tenant section alone.
        /// </summary>
        public bool Validate(out string errorText)
        {
            string tenantConfigurationErrorText;

            bool tenantConfigurationValid = TenantConfiguration.Validate(out tenantConfigurationErrorText);
            errorText = tenantConfigurationErrorText;
            
            bool schedulerConfigurationValid = SchedulerConfiguration.Validate();

            bool logConfigurationValid = LogConfiguration.Validate();

            if (tenantConfigurationValid
                && schedulerConfigurationValid) {
                return logConfigurationValid;
            }

            return false;
        }
    }

    [Serializable, DataContract]
    public class LogConfiguration {
        public LogConfiguration()
        {
            TransactionLogging = false;
        }

        [Description("Configuration_LogConfiguration_TransactionLogging_Help"), 
            Category("Configuration_LogConfiguration_Title"), 
            DisplayName("Configuration_LogConfiguration_TransactionLogging")]
        [DataMember]
        public bool TransactionLogging { get; set; }

        internal bool Validate()
        {
            return true;
        }
    }

    [Serializable, DataContract]
    public class SchedulerConfiguration {
        public SchedulerConfiguration()
        {
            Activated = false;
            DateTime now = DateTime.Now;
            // The minutes past the last half hour. Example: 10:47 gives 17, so the start becomes
            // 10:30 plus 30 minutes, which is 11:00 (seconds are kept until the StartTime setter
            // removes them).
            int minutesPastHalfHour = now.Minute % 30;
            StartTime = now - TimeSpan.FromMinutes(minutesPastHalfHour) + TimeSpan.FromMinutes(30);
            // The next run starts at the start time; reading NextRunTime moves it forward.
            nextRunTime = StartTime;
            Interval = TimeSpan.FromMinutes(15);
        }

        #region Properties
        [DataMember,
            Category("Configuration_ScheduleConfiguration_Title"),
            DisplayName("Configuration_ScheduleConfiguration_Activated")]
        public bool Activated { get; set; }

        /// <summary>
        /// These serialized fields bypass the setters, so stored values come back as saved, without
        /// the rounding the setters apply.
        /// </summary>
        [DataMember]
        private DateTime startTime;

        [DataMember]
        private DateTime nextRunTime;

        [DataMember]
        private TimeSpan interval;

        [DisplayName("Configuration_ScheduleConfiguration_StartTime"),
            Description("Configuration_ScheduleConfiguration_StartTime_Help"),
            EnableBy("Activated")]
        public DateTime StartTime {
            get {
                return startTime;
            }
            // Removes whole seconds but keeps smaller parts, then shifts by whole days into the
            // window from now to 24 hours ahead. At 10:00, a value of 08:15 two days ago becomes
            // 08:15 tomorrow, and 23:30 three days ahead becomes 23:30 today. The next run is
            // reset to the result.
            set {
                TimeSpan day = TimeSpan.FromHours(24);
                DateTime today = DateTime.Now;
                DateTime tomorrow = today + day;
                DateTime dateToBeSent = value;
                int seconds = dateToBeSent.Second;
                dateToBeSent -= TimeSpan.FromSeconds(seconds);
                while ( dateToBeSent < today ) {
                    dateToBeSent += day;
                }
                while ( dateToBeSent > tomorrow ) {
                    dateToBeSent -= day;
                }
                startTime = dateToBeSent;
                nextRunTime = dateToBeSent;
            }
        }

        /// <summary>
        /// Reading advances and stores the run time by whole intervals until it is not before now:
        /// start 11:00, interval 15 minutes, read at 11:40 gives 11:45.
        /// </summary>
        [Browsable(false)]
        public DateTime NextRunTime {
            get {
                DateTime now = DateTime.Now;
                // A zero interval (one under a minute is cut to zero) would never move it on.
                while ( now > nextRunTime && Interval > TimeSpan.Zero ) {
                    nextRunTime += Interval;
                }
                return nextRunTime;
            }
        }

        [DisplayName("Configuration_ScheduleConfiguration_Interval"),
            EnableBy("Activated"),
            Description("Configuration_ScheduleConfiguration_Interval_Help"),
            FormatString("hh:mm")]
        public TimeSpan Interval {
            get {
                return interval;
            }
            // Keeps only the hours and minutes, so 1:30:45 becomes 1:30; anything above 23:59,
            // including 23:59:30, becomes 23:59.
            set {
                int hours = value.Hours;
                int minutes = value.Minutes;
                if (value > (TimeSpan.FromHours(23) + TimeSpan.FromMinutes(59)) ){
                    hours = 23;
                    minutes = 59;
                }
                interval = TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(minutes);
            }
        }
        #endregion

        /// <summary>
        /// Always true.
        /// </summary>
        internal bool Validate()
        {
            return true;
        }
    }
}
