/*
 * Settings for one connector: its type, a path, an optional connector Guid, an archive flag and an
 * archive path. A null ConnectorId is the state in which ConfigurationModel's defaults leave each
 * connector.
 */
using System;

namespace mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2 {
    public class ConnectorConfigurationModel {
        private ConnectorType type;

        public ConnectorType Type {
            get { return type; }
            set { type = value; }
        }

        private string path;

        public string Path {
            get { return path; }
            set { path = value; }
        }

        private Guid? connectorId;

        public Guid? ConnectorId {
            get { return connectorId; }
            set { connectorId = value; }
        }

        private bool useArchive;
        public bool UseArchive {
            get { return useArchive; }
            set { useArchive = value; }
        }

        private string archivePath;
        public string ArchivePath {
            get { return archivePath; }
            set { archivePath = value; }
        }
    }
}
