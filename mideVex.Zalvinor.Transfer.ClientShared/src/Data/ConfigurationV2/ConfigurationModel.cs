/*
 * Plain settings object without serialization marks, covering schedule, logging, connectors and
 * tenant permissions. The constructor fills in defaults: not activated, interval 15, cron off with
 * an expression already set, transaction logging on, the executing assembly's version, and one
 * download and one automatic upload connector. Validate accepts any state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using mideVex.Zalvinor.Transfer.Shared;

namespace mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2 {
    public class ConfigurationModel {
        public ConfigurationModel()
        {
            version = Assembly.GetExecutingAssembly().GetName().Version;
            activated = false;
            interval = 15;
            useCron = false;
            // Seven fields: second 0, minutes 0/15, and the rest wildcards or a question mark; it
            // is set even though UseCron starts false.
            cronExpression = "0 0/15 * * * ? *";
            // Defaults to true, unlike LogConfiguration.TransactionLogging, which starts false.
            enableTransactionLogging = true;

            // Both default connectors have a null ConnectorId and no path set.
            connectorConfiguration = new List<ConnectorConfigurationModel>() {
                new ConnectorConfigurationModel() {
                    Type = ConnectorType.Download,
                    ConnectorId = null
                },
                new ConnectorConfigurationModel() {
                    Type = ConnectorType.UploadAutomatic,
                    ConnectorId = null
                }
            };

            tenantPermissions = new TenantPermissions();
        }

        private Version version;
        public Version Version {
            get { return version; }
            set { version = value; }
        }

        private ICollection<ConnectorConfigurationModel> connectorConfiguration;

        public ICollection<ConnectorConfigurationModel> ConnectorConfiguration {
            get { return connectorConfiguration; }
            set { connectorConfiguration = value; }
        }

        private bool activated;

        public bool Activated {
            get { return activated; }
            set { activated = value; }
        }

        private bool useCron;

        public bool UseCron {
            get { return useCron; }
            set { useCron = value; }
        }

        private string cronExpression;

        public string CronExpression {
            get { return cronExpression; }
            set { cronExpression = value; }
        }

        bool enableTransactionLogging;

        public bool EnableTransactionLogging {
            get { return enableTransactionLogging; }
            set { enableTransactionLogging = value; }
        }

        /// <summary>
        /// Unsigned, so it cannot hold a negative value.
        /// </summary>
        private uint interval;

        public uint Interval {
            get { return interval; }
            set { interval = value; }
        }

        private TenantPermissions tenantPermissions;

        public TenantPermissions TenantPermissions {
            get {
                return tenantPermissions;
            }
            set {
                tenantPermissions = value;
            }
        }

        /// <summary>
        /// Always succeeds, with a null error text.
        /// </summary>
        public bool Validate( out string errorText )
        {
            errorText = null;
            return true;
        }
    }
}
