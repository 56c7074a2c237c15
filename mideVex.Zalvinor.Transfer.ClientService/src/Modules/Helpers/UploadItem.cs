/*
 * Immutable value describing one file to upload: its path, its UploadSection and an optional
 * archive folder, with value equality so items can be compared or used as keys in hashed
 * collections.
 */
using mideVex.Zalvinor.Transfer.Shared;
using System;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules.Helpers
{
    class UploadItem : IEquatable<UploadItem>
    {
        public UploadItem(string path, UploadSection section, string archiveFolder = null)
        {
            Path = path;
            Section = section;
            ArchiveFolder = archiveFolder;
        }

        public string Path { get; private set; }

        public UploadSection Section { get; private set; }

        public string ArchiveFolder { get; private set; }

        public bool Equals(UploadItem other)
        {
            // Strings compare ordinally and case-sensitively, so a null and an empty ArchiveFolder
            // count as different items.
            return other != null && Path == other.Path && Section == other.Section && ArchiveFolder == other.ArchiveFolder;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UploadItem);
        }

        public override int GetHashCode()
        {
            // Null strings hash as empty so the XOR never dereferences null, and equal items
            // always hash equally.
            return (Path ?? string.Empty).GetHashCode() ^ Section.GetHashCode() ^ (ArchiveFolder ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(ArchiveFolder))
            {
                return string.Format("[({0}) {1} -> {2}]", Section, Path, ArchiveFolder);
            }
            else
            {
                return string.Format("[({0}) {1}]", Section, Path);
            }
        }
    }
}
