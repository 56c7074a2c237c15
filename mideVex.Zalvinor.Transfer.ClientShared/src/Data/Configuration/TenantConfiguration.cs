/*
 * Holds one tenant's transfer settings: a download directory and three upload directories, whose
 * visibility, validation and inclusion depend on the download and upload flags of the tenant's
 * permissions. Each setter skips equal values, stores the new one, and raises PropertyChanged for
 * itself plus "DirectoryPaths" and "Item", because the combined path list and the indexer's
 * per-field errors depend on every directory and on the permissions. The IDataErrorInfo indexer
 * reports one field: duplicate paths first, then data-annotation rules, with messages translated
 * through an optional ResourceDictionary. Validate checks the whole configuration at once:
 * permissions present, every active directory exists, then write access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using mideVex.Zalvinor.Transfer.Shared;
using PropertyTools.DataAnnotations;

namespace mideVex.Zalvinor.Transfer.ClientShared.Data.Configuration
{
    /// <summary>
    /// DataMember marks the permissions and the four directory properties for data-contract
    /// serialization; the localization dictionary is excluded from both serialization schemes.
    /// </summary>
    [Serializable]
    [DataContract]
    public class TenantConfiguration : IDataErrorInfo, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Starts from a default TenantPermissions, which Validate treats as missing permissions
        /// until real ones are assigned.
        /// </summary>
        public TenantConfiguration() : this(new TenantPermissions())
        {
        }

        public TenantConfiguration(TenantPermissions tenantPermissions)
        {
            this.tenantPermissions = tenantPermissions;
        }
        
        [PropertyTools.DataAnnotations.Browsable(false)]
        [DataMember]
        public TenantPermissions TenantPermissions
        {
            get { return tenantPermissions; }
            set
            {
                // The static object.Equals returns early for the same reference, for both null, or
                // when TenantPermissions.Equals reports equality, so no notifications fire.
                if (Equals(tenantPermissions, value))
                    return;

                // A null value becomes a fresh default instance, so DownloadAvailable and
                // UploadAvailable can still read flags from it after this setter runs.
                if (value == null)
                {
                    tenantPermissions = new TenantPermissions();

                    // The flags decide field visibility, which directories DirectoryPaths holds,
                    // and therefore what the indexer reports for each field.
                    OnPropertyChanged("DownloadAvailable");
                    OnPropertyChanged("DirectoryPaths");
                    OnPropertyChanged("Item");
                    OnPropertyChanged("UploadAvailable");
                    OnPropertyChanged("TenantPermissions");
                    return;
                }

                tenantPermissions = value;

                OnPropertyChanged("DownloadAvailable");
                OnPropertyChanged("DirectoryPaths");
                OnPropertyChanged("Item");
                OnPropertyChanged("UploadAvailable");
                OnPropertyChanged("TenantPermissions");
            }
        }

        [PropertyTools.DataAnnotations.Browsable(false)]
        public bool DownloadAvailable
        {
            get { return TenantPermissions.Download; }
        }

        /// <summary>
        /// VisibleBy shows the field only while DownloadAvailable is true; the CustomValidation
        /// rule runs when the indexer calls Validator.TryValidateProperty for this member.
        /// </summary>
        [CustomValidation(typeof(PropertyValidation), "ValidateDirectoryExists")]
        [DataMember]
        [PropertyTools.DataAnnotations.Category("Configuration_Tenant_Download_Title")]
        [DirectoryPath]
        [PropertyTools.DataAnnotations.DisplayName("Configuration_Tenant_DownloadDirectory")]
        [VisibleBy("DownloadAvailable")]
        public string DownloadDirectory
        {
            get { return DownloadDirectoryField; }
            set
            {
                // Ordinal comparison, so a change only in letter case still counts as a change;
                // null equals null.
                if (string.Equals(DownloadDirectoryField, value, StringComparison.Ordinal))
                    return;

                DownloadDirectoryField = value;

                // A new path can create or clear a duplicate in another field, so the indexer is
                // re-announced as well.
                OnPropertyChanged("DirectoryPaths");
                OnPropertyChanged("Item");
                OnPropertyChanged("DownloadDirectory");
            }
        }

        [PropertyTools.DataAnnotations.Browsable(false)]
        public bool UploadAvailable
        {
            get { return TenantPermissions.Upload; }
        }

        [CustomValidation(typeof(PropertyValidation), "ValidateDirectoryExists")]
        [DataMember]
        [DirectoryPath]
        [PropertyTools.DataAnnotations.DisplayName("Configuration_Tenant_UploadDirectory_Automatic")]
        [VisibleBy("UploadAvailable")]
        [PropertyTools.DataAnnotations.Category("Configuration_Tenant_Upload_Title")]
        public string UploadDirectory_Automatic
        {
            get { return UploadDirectoryAutomaticField; }
            set
            {
                if (string.Equals(UploadDirectoryAutomaticField, value, StringComparison.Ordinal))
                    return;

                UploadDirectoryAutomaticField = value;

                OnPropertyChanged("DirectoryPaths");
                OnPropertyChanged("Item");
                OnPropertyChanged("UploadDirectory_Automatic");
            }
        }

        [CustomValidation(typeof(PropertyValidation), "ValidateDirectoryExists")]
        [DataMember]
        [DirectoryPath]
        [PropertyTools.DataAnnotations.DisplayName("Configuration_Tenant_UploadDirectory_Manual")]
        [VisibleBy("UploadAvailable")]
        public string UploadDirectory_Manual
        {
            get { return UploadDirectoryManualField; }
            set
            {
                if (string.Equals(UploadDirectoryManualField, value, StringComparison.Ordinal))
                    return;

                UploadDirectoryManualField = value;

                OnPropertyChanged("DirectoryPaths");
                OnPropertyChanged("Item");
                OnPropertyChanged("UploadDirectory_Manual");
            }
        }

        [CustomValidation(typeof(PropertyValidation), "ValidateDirectoryExists")]
        [DataMember]
        [DirectoryPath]
        [PropertyTools.DataAnnotations.DisplayName("Configuration_Tenant_UploadDirectory_Attachments")]
        [VisibleBy("UploadAvailable")]
        public string UploadDirectory_Attachments
        {
            get { return UploadDirectoryAttachmentsField; }
            set
            {
                if (string.Equals(UploadDirectoryAttachmentsField, value, StringComparison.Ordinal))
                    return;

                UploadDirectoryAttachmentsField = value;

                OnPropertyChanged("DirectoryPaths");
                OnPropertyChanged("Item");
                OnPropertyChanged("UploadDirectory_Attachments");
            }
        }

        [PropertyTools.DataAnnotations.Browsable(false)]
        private List<string> DirectoryPaths
        {
            get
            {
                // A new list is built on every read, in the order download, automatic, manual,
                // attachments. The download and automatic paths are added even when empty, while
                // manual and attachments are skipped when null or empty. Example: both
                // permissions, manual empty, attachments "B" gives [download, automatic, "B"].
                var directoryPaths = new List<String>();
                
                if (DownloadAvailable)
                {
                    directoryPaths.Add(DownloadDirectory);
                }

                if (UploadAvailable)
                {
                    directoryPaths.Add(UploadDirectory_Automatic);
                    if (!String.IsNullOrEmpty(UploadDirectory_Manual))
                    {
                        directoryPaths.Add(UploadDirectory_Manual);
                    }
                    if (!String.IsNullOrEmpty(UploadDirectory_Attachments))
                    {
                        directoryPaths.Add(UploadDirectory_Attachments);
                    }
                }

                return directoryPaths;
            }
        }

        public bool Validate(out string errorText)
        {
            try
            {
                // A default-constructed permissions object is taken to mean none were received.
                if (TenantPermissions.Equals(new TenantPermissions()))
                {
                    errorText = "Missing tenant permissions. Possibly an authentication failure";
                    return false;
                }

                var paths = DirectoryPaths;

                // Is everything accessible?
                bool isValid = paths.All(path => UncUtil.ResourceExists(path));

                bool valid = false;
                if (isValid)
                {
                    string subErrorText = null;
                    
                    // Are we allowed to write to all directories?
                    valid = paths
                        .All(path =>
                        {
                            return Util.HasDirectoryWriteAccess(path, out subErrorText);
                        });

                    errorText = subErrorText;
                }
                else
                {
                    // Existence is checked again per path to list only the missing ones, e.g. "Not
                    // all specified directories exists: 'A', 'C'"; valid stays false.
                    errorText = string.Format("Not all specified directories exists: '{0}'", String.Join("', '", paths.Where(path => !UncUtil.ResourceExists(path))));
                }
                

                return valid;
            }
            catch (Exception ex)
            {
                // Any exception from the permission or directory checks turns into a false result
                // carrying the full exception text.
                var exception = ex.ToString();
                errorText = string.Format("Exception while validating configuration:\n{0}", exception);
                return false;
            }
        }

        [PropertyTools.DataAnnotations.Browsable(false)]
        public string Error
        {
            // There are no object-level errors; every message comes from the indexer per field.
            get { return String.Empty; }
        }

        public string this[string columnName]
        {
            get
            {

                // The property is looked up by name, so columnName must match a public property of
                // this type.
                System.Reflection.PropertyInfo pi = GetType().GetProperty(columnName);
                object value = pi.GetValue(this, null);

                var directory = value as string;
                // Exact string equality over the active paths; the field's own value counts once,
                // so a count above one means another active field has the same path. A path in a
                // field whose permission is off never enters the list.
                if (!string.IsNullOrWhiteSpace(directory) && DirectoryPaths.Count(p => p == directory) > 1)
                    return GetTranslatedErrorMessage("Configuration_Tenant_Error_Field_DuplicateDirectory");

                // MemberName selects which property's validation attributes Validator runs.
                var valCtx = new ValidationContext(this, null, null) { MemberName = columnName };

                var results = new List<ValidationResult>();
                if (!Validator.TryValidateProperty(value, valCtx, results))
                {
                    var builder = new StringBuilder();
                    foreach (var error in results)
                        builder.AppendLine(GetTranslatedErrorMessage(error.ErrorMessage));

                    // Trim drops the final line break that AppendLine adds.
                    return builder.ToString().Trim();
                }

                // Null tells the binding that the field has no error.
                return null;
            }
        }

        [PropertyTools.DataAnnotations.Browsable(false)]
        public ResourceDictionary LocalizationDictionary
        {
            get { return localizationDictionary; }
            set
            {
                if (Equals(localizationDictionary, value))
                    return;

                localizationDictionary = value;

                // New translations change the indexer's messages, so "Item" is raised.
                OnPropertyChanged("Item");
                OnPropertyChanged("LocalizationDictionary");
            }
        }
        /// <summary>
        /// Falls back to the key itself when there is no dictionary or the lookup yields no string.
        /// </summary>
        private string GetTranslatedErrorMessage(string key)
        {
            if (LocalizationDictionary == null)
                return key;

            var translatedErrorMessage = LocalizationDictionary[key] as string;
            if (translatedErrorMessage != null)
                return translatedErrorMessage;

            return key;
        }

        /// <summary>
        /// Excluded from binary serialization and, lacking DataMember, from the data contract, so a
        /// deserialized instance has no dictionary until one is assigned.
        /// </summary>
        [NonSerialized]
        private ResourceDictionary localizationDictionary;

        private TenantPermissions tenantPermissions;

        private string DownloadDirectoryField;

        private string UploadDirectoryAutomaticField;

        private string UploadDirectoryManualField;

        private string UploadDirectoryAttachmentsField;

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first keeps the null check and the call on the same handler
            // list even if a subscriber detaches in between.
            var handler = PropertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
