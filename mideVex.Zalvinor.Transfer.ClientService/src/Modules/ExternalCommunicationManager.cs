using log4net;
using mideVex.Zalvinor.Transfer.ClientService.Modules.Helpers;
using mideVex.Zalvinor.Transfer.ClientShared;
using mideVex.Zalvinor.Transfer.ClientShared.Communication;
using mideVex.Zalvinor.Transfer.ClientShared.Communication.StatusManager;
using mideVex.Zalvinor.Transfer.ClientShared.Data;
using mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2;
using mideVex.Zalvinor.Transfer.Shared;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules
{
    /// <summary>
    /// Implements IStatusManagerProvider by exposing an aggregated status manager built in the
    /// constructor, which also registers that aggregate with the service's central status manager.
    /// </summary>
    class ExternalCommunicationManager : IStatusManagerProvider<ZalvinorStatus>
    {
        #region Definitions

        /// <summary>
        /// Pending uploads. An item stays in the queue while the worker processes it and is removed
        /// only afterwards, so the duplicate check in AddToUploadQueue also covers the file being
        /// uploaded. Work that must be atomic with a folder scan or a dequeue locks this queue
        /// object.
        /// </summary>
        ConcurrentQueue<UploadItem> uploadQueue = new ConcurrentQueue<UploadItem>();
        ConcurrentQueue<string> downloadQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Worker handles, replaced only when null or completed, so a call made while a worker is
        /// unfinished reuses that worker instead of starting another.
        /// </summary>
        Task uploadTask = null;
        Task downloadTask = null;

        AbstractAggregatedStatusManager<ZalvinorStatus> statusManager = null;
        /// <summary>
        /// Upload and download status are set by the workers and the Now methods; version status is
        /// set by the LastVersionCheckResult setter.
        /// </summary>
        SimpleStatusManager<ZalvinorStatus> versionStatusManager = null;
        SimpleStatusManager<ZalvinorStatus> uploadStatusManager = null;
        SimpleStatusManager<ZalvinorStatus> downloadStatusManager = null;


        /// <summary>
        /// Never null after construction, which the setter's Equals call depends on.
        /// </summary>
        VersionCheckResult lastVersionCheckResult = null;
        public VersionCheckResult LastVersionCheckResult
        {
            get { return lastVersionCheckResult; }
            // Acts only on a changed result. UpgradeRequired turns the version status into
            // SoftError and any other action sets it back to Ok, then VersionInformationUpdated is
            // raised on a thread-pool task. The handler receives the field's value at the time
            // that task runs, which may already be a later result. Setting an equal result changes
            // nothing and raises no event.
            private set
            {
                if (!lastVersionCheckResult.Equals(value))
                {
                    lastVersionCheckResult = value;

                    if (lastVersionCheckResult.RequiredAction == VersionCheckRequiredAction.UpgradeRequired)
                        versionStatusManager.Status = ZalvinorStatus.SoftError;
                    else
                        versionStatusManager.Status = ZalvinorStatus.Ok;

                    Task.Run(() =>
                    {
                        if (VersionInformationUpdated != null)
                            VersionInformationUpdated(lastVersionCheckResult);

                    });
                }
            }
        }

        /// <summary>
        /// Raised from each worker's finally block, so they fire after success, failure or an
        /// authentication rejection alike.
        /// </summary>
        public event Action DownloadTaskEnded;
        public event Action UploadTaskEnded;
        public event VersionCheckEventHandler VersionInformationUpdated;

        public IStatusManager<ZalvinorStatus> StatusManager
        {
            get { return statusManager; }
        }

        /// <summary>
        /// True only while the task is in the Running state; a task that is queued but not yet
        /// started, or already finished, reports false.
        /// </summary>
        public bool UploadRunning
        {
            get { return uploadTask != null && uploadTask.Status == TaskStatus.Running; }
        }

        public bool DownloadRunning
        {
            get { return downloadTask != null && downloadTask.Status == TaskStatus.Running; }
        }

        /// <summary>
        /// Byte limit for uploads, where 0 means no limit; uploadDelay is the number of seconds
        /// that must pass after a file's last write before it is uploaded.
        /// </summary>
        private long maxUploadFileSize;
        private int uploadDelay;
        private readonly long defaultMaxUploadFileSize = 0;
        private readonly int defaultUploadDelay = 5;

        public ExternalCommunicationManager()
        {
            this.maxUploadFileSize = this.defaultMaxUploadFileSize;
            // MaxFileSize is read in kilobytes and stored in bytes. A setting of 2048 becomes 2048
            // * 1024 = 2097152 bytes, while a missing, empty, unparsable or too large setting
            // leaves the cap at 0, which disables the size check.
            var fileSzStr = System.Configuration.ConfigurationManager.AppSettings.Get("MaxFileSize"); // represents KB
            if (string.IsNullOrEmpty(fileSzStr))
            {
                this.maxUploadFileSize = this.defaultMaxUploadFileSize;
            }
            else if (long.TryParse(fileSzStr, out this.maxUploadFileSize))
            {
                // Up to this bound the multiplication by 1024 stays within the long range, because
                // the largest product is 9223372036854774784; larger values disable the cap.
                if (9007199254740991 < this.maxUploadFileSize)
                {
                    Log.ErrorLog.WarnFormat("Configuration: 'MaxFileSize'='{0}' is too large. Disabling max size", maxUploadFileSize);
                    this.maxUploadFileSize = 0;
                }
                else
                {
                    this.maxUploadFileSize *= 1024; // convert from KB to bytes
                }
            }
            else
            {
                // A failed long.TryParse has already overwritten the field with 0, so the explicit
                // reset restores the default.
                Log.ErrorLog.WarnFormat("Configuration: Unable to parse 'MaxFileSize'='{0}' setting as a valid number. Defaulting to {1}.", fileSzStr, this.defaultMaxUploadFileSize == 0 ? "disabling max size" : this.defaultMaxUploadFileSize + " seconds");
                this.maxUploadFileSize = this.defaultMaxUploadFileSize;
            }

            this.uploadDelay = this.defaultUploadDelay;
            var uploadDelayStr = System.Configuration.ConfigurationManager.AppSettings.Get("UploadDelay"); // 5 seconds
            if (string.IsNullOrEmpty(uploadDelayStr))
            {
                this.uploadDelay = this.defaultUploadDelay;
            }
            else if (int.TryParse(uploadDelayStr, out this.uploadDelay))
            {
            }
            else
            {
                // A failed int.TryParse leaves uploadDelay at 0, so it is reset to the default of
                // 5 seconds here. A successfully parsed value, including 0 or a negative number,
                // is kept as is.
                Log.ErrorLog.WarnFormat("Configuration: Unable to parse 'UploadDelay'='{0}' setting as a valid number. Using default of {1} seconds", uploadDelayStr, this.defaultUploadDelay);
                this.uploadDelay = this.defaultUploadDelay;
            }

            var assyVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // Starts from the running assembly's version with no required action, so the first
            // server answer that differs triggers the setter's status update and event.
            lastVersionCheckResult = new VersionCheckResult(VersionCheckRequiredAction.None, assyVersion);

            statusManager = new ZalvinorAggregatedStatusManager(this.GetType().Name + " aggregated");
            this.versionStatusManager = new SimpleStatusManager<ZalvinorStatus>(this.GetType().Name + " version");
            this.uploadStatusManager = new SimpleStatusManager<ZalvinorStatus>(this.GetType().Name + " upload");
            this.downloadStatusManager = new SimpleStatusManager<ZalvinorStatus>(this.GetType().Name + " download");

            // The upload and download managers feed the aggregate exposed through StatusManager,
            // which is then registered with the central status manager.
            statusManager.AddStatusManager(this.uploadStatusManager);
            statusManager.AddStatusManager(this.downloadStatusManager);

            WindowsService.CentralStatusManager.AddStatusManager(this.StatusManager);
        }

        #endregion

        #region Client Private Authentication

        /// <summary>
        /// Null until SetAuthentication succeeds; each later call replaces it with a client built
        /// from the new credentials.
        /// </summary>
        ZalvinorTransferRestClient client;

        /// <summary>
        /// A null authentication is ignored, leaving the current client and stored credentials
        /// unchanged. Otherwise the password is converted with Util.GetChars and passed to the
        /// public overload.
        /// </summary>
        internal void SetAuthentication(Authentication authentication)
        {
            if (authentication != null)
            {
                this.SetAuthentication(
                    authentication.AgreementId,
                    authentication.UserName,
                    mideVex.Zalvinor.Transfer.Shared.Util.GetChars(authentication.Password));
            }
        }

        /// <summary>
        /// Stores the credentials on the service's state manager and builds a new REST client from
        /// them and the uploadUri and downloadUri application settings. The log line holds only the
        /// parameter names, not their values. Any exception is logged and rethrown. If the client
        /// constructor throws, the state manager already holds the new credentials while the
        /// previous client stays in place.
        /// </summary>
        public void SetAuthentication(
            string agreementId,
            string userName,
            Char[] password)
        {
            try
            {
                Log.DebugLog.Info("SetAuthentication: agreementId, userName, password");

                // AppSettings.Get returns null for a missing key, and that null is passed on to
                // the client constructor.
                var uploadUri = System.Configuration.ConfigurationManager.AppSettings.Get("uploadUri");
                var downloadUri = System.Configuration.ConfigurationManager.AppSettings.Get("downloadUri");

                WindowsService.StateManager.Authentication = new Authentication(agreementId, userName, password);

                client = new ZalvinorTransferRestClient(agreementId, userName, password, uploadUri, downloadUri);
            }
            catch (Exception ex)
            {
                Log.DebugLog.Error("SetAuthentication: exception:" + ex.Message);
                throw;
            }
        }

        #endregion

        #region Client Access

        /// <summary>
        /// Single access point for the current client; it returns null before credentials have been
        /// set.
        /// </summary>
        private ZalvinorTransferRestClient GetClient()
        {
            return this.client;
        }
        

        /// <summary>
        /// Asks the server whether this client version may continue and stores the answer, which
        /// updates the version status. Returns true for None and UpgradeAvailable, and false for
        /// UpgradeRequired, a null answer or a null client. It throws for any other action value;
        /// both callers catch that exception and treat it as failure.
        /// </summary>
        private bool CheckVersion(ZalvinorTransferRestClient client)
        {
            Log.DebugLog.Info("CheckVersion");

            if (client != null)
            {
                var result = client.CheckVersion();
                if (result != null)
                {
                    // Stored before the switch so the version status and event reflect the answer
                    // even when the method then returns false.
                    this.LastVersionCheckResult = result;

                    switch (result.RequiredAction)
                    {
                        case VersionCheckRequiredAction.UpgradeRequired:
                            Log.DebugLog.Info("CheckVersion: UpgradeRequired.");
                            Log.ErrorLog.ErrorFormat("An upgrade to newest version [{0}] is required for ZALVINOR Transfer to continue. Please upgrade ZALVINOR Transfer.", result.NewestVersion);
                            return false;
                        case VersionCheckRequiredAction.UpgradeAvailable:
                            Log.DebugLog.Info("CheckVersion: UpgradeAvailable.");
                            Log.ErrorLog.InfoFormat("An upgrade is available for ZALVINOR Transfer. Please upgrade to version [{0}] when possible.", result.NewestVersion);
                            return true;
                        case VersionCheckRequiredAction.None:
                            Log.DebugLog.Info("CheckVersion: None.");
                            
                            return true;
                        default:
                            Log.DebugLog.Info("CheckVersion: unknown!");
                            throw new InvalidOperationException(string.Format("Unknown version check result received from server: {0}", result));
                    }
                }
                else
                {
                    Log.DebugLog.Info("CheckVersion: VersionCheckResult is NULL.");
                    return false;
                }
            }
            else
            {
                Log.DebugLog.Info("CheckVersion: Client is NULL.");
                return false;
            }
        }

        #endregion

        #region Client Authentication

        /// <summary>
        /// Runs the version check and then validates the credentials; on success the permissions
        /// returned by the server are stored on the state manager. Any exception, including one for
        /// an unknown version answer, is logged and turned into false.
        /// </summary>
        internal bool Authenticate()
        {
            try
            {
                var client = this.GetClient();

                // A null client makes CheckVersion return false, so Validate is never called on
                // null here.
                if (CheckVersion(client))
                {
                    var result = client.Validate();
                    if (result != null && result.IsValid)
                    {
                        WindowsService.StateManager.TenantPermissions = result.Permissions;

                        Log.ErrorLog.Info("ZALVINOR Transfer was authenticated.");
                        return true;
                    }
                    else
                    {
                        Log.ErrorLog.ErrorFormat("Authentication of ZALVINOR Transfer failed");
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.ErrorLog.Error("An unexpected exception was thrown during authentication.", ex);
                return false;
            }
        }

        /// <summary>
        /// Same sequence as Authenticate, run at the start of every upload and download request to
        /// confirm that the credentials are still accepted and to refresh the stored permissions.
        /// It differs only in what it logs.
        /// </summary>
        internal bool VerifyConnection()
        {
            try
            {
                var client = this.GetClient();

                if (CheckVersion(client))
                {
                    var result = client.Validate();
                    if (result == null || !result.IsValid)
                    {
                        Log.DebugLog.Info("VerifyConnection: invalid");
                        Log.ErrorLog.Error("Authentication was found invalid during verification");
                        return false;
                    }
                    else
                    {
                        Log.DebugLog.Info("VerifyConnection: valid");
                        WindowsService.StateManager.TenantPermissions = result.Permissions;
                    }

                    return true;
                }
                else
                {
                    Log.DebugLog.Info("VerifyConnection: false");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.DebugLog.Error("VerifyConnection: Exception: " + ex.Message);
                Log.ErrorLog.Error("An unexpected exception was thrown during verification of authentication.", ex);
                return false;
            }
        }

        #endregion

        #region Client Upload

        /// <summary>
        /// Marks the upload status Working, then stops with SoftError if verification,
        /// configuration validation or the upload permission check fails. Otherwise it queues the
        /// files found directly in the folders of PurchaseOrder, Shipment and TaxInvoice connectors
        /// and makes sure a worker exists. Returns true once a worker is started or already
        /// present; it does not wait for the uploads.
        /// </summary>
        internal bool UploadNow()
        {
            try
            {
                Log.TransactionLog.Info("UploadNow: Initiating");

                this.uploadStatusManager.Status = ZalvinorStatus.Working;

                bool authenticated = this.VerifyConnection();
                if (!authenticated)
                {
                    this.uploadStatusManager.Status = ZalvinorStatus.SoftError;
                    return false;
                }

                var config = WindowsService.StateManager.Configuration;

                string errorMsg = null;
                if (!config.Validate(out errorMsg))
                {
                    Log.ErrorLog.Error("Upload: Unable to initiate. Configuration is invalid. Please fix the configuration.\nError: " + errorMsg);
                    this.uploadStatusManager.Status = ZalvinorStatus.SoftError;
                    return false;
                }
                else if (!config.TenantPermissions.Upload)
                {
                    Log.ErrorLog.Error("Upload: Unable to initiate. No permission.");
                    this.uploadStatusManager.Status = ZalvinorStatus.SoftError;
                    return false;
                }
                else
                {
                    // The scan runs under the queue lock so the whole batch is queued as one step
                    // relative to the worker's dequeue. AddToUploadQueue takes the same lock
                    // again, which works because C# monitor locks are re-entrant on the same
                    // thread.
                    lock (uploadQueue)
                    {
                        foreach (var cc in config.ConnectorConfiguration.Where(cc => cc.Type == ConnectorType.PurchaseOrder))
                        {
                            // Only the top level of each folder is listed. A missing folder
                            // throws, and the outer catch turns that into false.
                            var filePaths = System.IO.Directory.GetFiles(cc.Path);

                            // The archive folder travels with the item only when the connector
                            // enables archiving; with null the worker deletes the file after a
                            // successful upload.
                            foreach (var filePath in filePaths)
                                this.AddToUploadQueue(filePath, UploadSection.PurchaseOrder, cc.UseArchive ? cc.ArchivePath : null);
                        }

                        foreach (var cc in config.ConnectorConfiguration.Where(cc => cc.Type == ConnectorType.Shipment))
                        {
                            var filePaths = System.IO.Directory.GetFiles(cc.Path);

                            foreach (var filePath in filePaths)
                                this.AddToUploadQueue(filePath, UploadSection.Shipment, cc.UseArchive ? cc.ArchivePath : null);
                        }

                        foreach (var cc in config.ConnectorConfiguration.Where(cc => cc.Type == ConnectorType.TaxInvoice))
                        {
                            var filePaths = System.IO.Directory.GetFiles(cc.Path);

                            foreach (var filePath in filePaths)
                                this.AddToUploadQueue(filePath, UploadSection.TaxInvoice, cc.UseArchive ? cc.ArchivePath : null);
                        }
                    }

                    // Only one worker at a time. A worker that is still running or waiting to run
                    // picks up the new items, because it loops until the queue is empty.
                    if (uploadTask == null || uploadTask.IsCompleted)
                        uploadTask = Task.Run(() => UploadTaskProcedure());

                    return true;
                }
            }
            catch (Exception e)
            {
                // Exceptions here, such as an unreadable connector folder, are written to the
                // debug log only.
                Log.DebugLog.Error("UploadNow: Upload failed: ", e);
                return false;
            }
        }

        /// <summary>
        /// Queues a file unless an equal item, compared with UploadItem's own equality, is already
        /// queued, or the file is marked System, Hidden or ReadOnly. Because the worker keeps an
        /// item queued until it is done with it, a rescan during an upload does not queue the same
        /// file twice.
        /// </summary>
        private void AddToUploadQueue(string filePath, UploadSection section, string archiveFolder)
        {
            lock (uploadQueue)
            {
                var item = new UploadItem(filePath, section, archiveFolder);

                if (uploadQueue.Contains(item))
                {
                    Log.DebugLog.InfoFormat("Skipping queuing of item as it is already queued: {0}", item);
                }
                else
                {
                    var fileInfo = new System.IO.FileInfo(filePath);
                    if (fileInfo.Attributes.HasFlag(System.IO.FileAttributes.System) ||
                        fileInfo.Attributes.HasFlag(System.IO.FileAttributes.Hidden) ||
                        fileInfo.Attributes.HasFlag(System.IO.FileAttributes.ReadOnly))
                    {
                        Log.DebugLog.InfoFormat("Skipping queuing of item because of its attributes: {0}", item);
                    }
                    else
                    {
                        Log.TransactionLog.InfoFormat("Upload: Queuing item {0}", item);
                        uploadQueue.Enqueue(item);
                    }
                }
            }
        }

        /// <summary>
        /// Worker loop: it peeks the oldest item, decides whether to upload it, then dequeues it
        /// and archives or deletes the file after a successful upload. Skipped or failed items are
        /// dequeued but left on disk, so the next UploadNow scan queues them again. The attribute
        /// check is repeated because the file may have changed since it was queued. The status ends
        /// as Ok only when no upload, archive move or delete failed; skipped files do not count as
        /// failures.
        /// </summary>
        private void UploadTaskProcedure()
        {
            try
            {
                var client = this.GetClient();

                bool allAreOk = true;
                UploadItem item;
                // TryPeek rather than TryDequeue keeps the item visible to the duplicate check
                // while it is processed. The loop ends only when the queue is empty, so it also
                // handles items added by scans made while it runs.
                while (this.uploadQueue.TryPeek(out item))
                {
                    bool uploadOk = false;

                    // A file removed since queuing falls through with uploadOk false and is simply
                    // dequeued.
                    if (System.IO.File.Exists(item.Path))
                    {
                        var fileInfo = new System.IO.FileInfo(item.Path);
                        // Zero-byte files are dequeued without upload or deletion, so they stay in
                        // the folder and are seen again by every scan.
                        if (fileInfo.Length <= 0)
                        {
                            Log.TransactionLog.InfoFormat("Upload: Skipping zero-byte file {0}.", item);
                            Log.ErrorLog.InfoFormat("Upload: Skipping zero-byte file {0}.", item);
                        }
                        else if (
                            fileInfo.Attributes.HasFlag(System.IO.FileAttributes.System) ||
                            fileInfo.Attributes.HasFlag(System.IO.FileAttributes.Hidden) ||
                            fileInfo.Attributes.HasFlag(System.IO.FileAttributes.ReadOnly))
                        {
                            Log.TransactionLog.InfoFormat("Upload: Skipping protected file {0}.", item);
                            Log.ErrorLog.InfoFormat("Upload: Skipping protected file {0}.", item);
                        }
                        else if (this.maxUploadFileSize != 0 && fileInfo.Length > this.maxUploadFileSize)
                        {
                            // Example: against a 2048 KB cap of 2097152 bytes, a file of 2097153
                            // bytes is skipped and left in place.
                            Log.TransactionLog.ErrorFormat("Upload: Skipping too large file {0}. Max size = {1}", item, this.maxUploadFileSize);
                            Log.ErrorLog.ErrorFormat("Upload: Skipping too large file {0}. Max size = {1}", item, this.maxUploadFileSize);
                        }
                        else
                        {
                            // With the default delay of 5 seconds, a file last written at 10:00:00
                            // gets uploadTime 10:00:05 and is skipped while the clock reads
                            // 10:00:05 or earlier. Only a file untouched for more than 5 seconds
                            // is read. LastWriteTime and DateTime.Now are both local time.
                            var lastModifiedTime = fileInfo.LastWriteTime;
                            var uploadTime = lastModifiedTime.AddSeconds(this.uploadDelay);
                            if (uploadTime >= System.DateTime.Now)
                            {
                                Log.TransactionLog.InfoFormat("Upload: Skipping file {0} as it is less than {1} seconds since it was written.", item, this.uploadDelay);
                                Log.ErrorLog.InfoFormat("Upload: Skipping file {0} as it is less than {1} seconds since it was written.", item, this.uploadDelay);
                            }
                            else
                            {
                                var doc = System.IO.File.ReadAllBytes(item.Path);

                                var filename = System.IO.Path.GetFileName(item.Path);
                                Log.TransactionLog.InfoFormat("Upload: Uploading item {0}", item);

                                // The whole file is read into memory, limited only by the optional
                                // size cap. A false result counts as a failure. An exception
                                // leaves the loop with the item still queued and is handled by the
                                // catch blocks below.
                                uploadOk = client.UploadDocument(doc, filename, item.Section, Guid.Empty.ToString());
                                if (uploadOk)
                                {
                                    Log.TransactionLog.InfoFormat("Upload: Succeeded for item {0}", item);
                                }
                                else
                                {
                                    allAreOk = false;
                                    Log.TransactionLog.ErrorFormat("Upload: Failed for item {0}.", item);
                                    Log.ErrorLog.ErrorFormat("Upload: Failed for item {0}.", item);
                                }
                            }
                        }
                    }

                    // Holding the queue lock across the dequeue and the move or delete means a
                    // scan cannot list a file that is about to be removed and queue it again after
                    // it has left the queue.
                    lock (uploadQueue)
                    {
                        UploadItem dequeuedItem;
                        var dequeueResult = uploadQueue.TryDequeue(out dequeuedItem);
                        // Items leave the upload queue only through this worker, so the dequeued
                        // item is expected to be the peeked one. A mismatch or an empty queue is
                        // treated as an internal error that stops the worker through the general
                        // catch.
                        if (!dequeueResult || !dequeuedItem.Equals(item))
                        {
                            string debugMessage;
                            if (dequeueResult)
                                debugMessage = $"\n\tPeeked item: [{item}]\n\tDequeued item: [{dequeuedItem}]";
                            else
                                debugMessage = "Dequeue failed.";

                            this.uploadStatusManager.Status = ZalvinorStatus.SoftError;
                            var errorMessage = $"Something went wrong in dequeuing an upload item. Please contact support: {debugMessage}";
                            throw new InvalidOperationException(errorMessage);
                        }
                        else
                        {
                            if (uploadOk)
                            {
                                if (!string.IsNullOrEmpty(item.ArchiveFolder))
                                {
                                    // Only the file name is kept, joined to the archive folder and
                                    // passed through UniqueifyPath before the move. If the move or
                                    // delete fails, the file stays in its source folder and a
                                    // later scan queues and uploads it again.
                                    var newPath = System.IO.Path.Combine(item.ArchiveFolder, System.IO.Path.GetFileName(item.Path));
                                    newPath = mideVex.Zalvinor.Transfer.ClientShared.Util.UniqueifyPath(newPath);

                                    try
                                    {
                                        System.IO.File.Move(item.Path, newPath);
                                    }
                                    catch (Exception e)
                                    {
                                        allAreOk = false;
                                        Log.TransactionLog.Error(string.Format("Upload: Unable to move item '{0}' to archive folder.", item), e);
                                        Log.ErrorLog.Error(string.Format("Upload: Unable to move item '{0}' to archive folder.", item), e);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        System.IO.File.Delete(item.Path);
                                    }
                                    catch (Exception e)
                                    {
                                        allAreOk = false;
                                        Log.TransactionLog.Error(string.Format("Upload: Unable to delete item '{0}'.", item), e);
                                        Log.ErrorLog.Error(string.Format("Upload: Unable to delete item '{0}'.", item), e);
                                    }
                                }
                            }
                        }
                    }
                }

                if (allAreOk)
                    this.uploadStatusManager.Status = ZalvinorStatus.Ok;
                else
                    this.uploadStatusManager.Status = ZalvinorStatus.SoftError;
            }
            catch (System.ServiceModel.Security.SecurityAccessDeniedException)
            {
                // The server rejected the credentials, so every queued item is dropped. The files
                // stay on disk and the next scan queues them again.
                Log.ErrorLog.Error("Upload: Authentication was rejected. Canceling all queued uploads.");

                lock (uploadQueue)
                {
                    // The body is empty because the loop test itself removes one item per pass;
                    // the loop stops when TryDequeue finds the queue empty.
                    do
                    {
                    } while (uploadQueue.TryDequeue(out _));
                }

                this.uploadStatusManager.Status = ZalvinorStatus.SoftError;
            }
            catch (Exception e)
            {
                Log.ErrorLog.Error("Upload: An unexpected exception was thrown.", e);
                this.uploadStatusManager.Status = ZalvinorStatus.SoftError;
            }
            finally
            {
                // Raised on its own thread-pool task from finally, so it fires however the worker
                // ended. A handler may still observe uploadTask as unfinished.
                Task.Run(() =>
                {
                    if (UploadTaskEnded != null)
                        UploadTaskEnded();

                });
            }
        }

        #endregion

        #region Client Download

        /// <summary>
        /// Same checks as UploadNow, using the Download permission, after which it starts a
        /// download worker unless an unfinished one exists. Nothing is queued here; the worker asks
        /// the server for documents itself.
        /// </summary>
        internal bool DownloadNow()
        {
            try
            {
                Log.TransactionLog.Info("DownloadNow: Initiating");

                this.downloadStatusManager.Status = ZalvinorStatus.Working;

                bool authenticated = this.VerifyConnection();
                if (!authenticated)
                {
                    this.downloadStatusManager.Status = ZalvinorStatus.SoftError;
                    return false;
                }
                else
                {
                    var config = WindowsService.StateManager.Configuration;

                    string errorMsg = null;
                    if (!config.Validate(out errorMsg))
                    {
                        Log.ErrorLog.Error("Download: Unable to initiate. Configuration is invalid. Please fix the configuration.\nError: " + errorMsg);
                        this.downloadStatusManager.Status = ZalvinorStatus.SoftError;
                        return false;
                    }
                    else if (!config.TenantPermissions.Download)
                    {
                        Log.ErrorLog.Error("Download: Unable to initiate. No permission.");
                        this.downloadStatusManager.Status = ZalvinorStatus.SoftError;
                        return false;
                    }
                    else
                    {
                        // A call made while a worker is unfinished returns true without starting
                        // another.
                        if (downloadTask == null || downloadTask.IsCompleted)
                            downloadTask = Task.Run(() => DownloadTaskProcedure());

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.DebugLog.Error("DownloadNow: Download failed: ", e);
                return false;
            }
        }


        /// <summary>
        /// For each connector in the stored tenant permissions, keyed by id with the name as value,
        /// the worker repeatedly downloads one document, writes it into the folder of the single
        /// Generic connector and confirms it to the server. A connector's loop ends when the server
        /// returns no file or any step fails, and such a failure sets the run's status to
        /// SoftError. A document is confirmed only after it has been written, so a failed write or
        /// a missing id leaves it unconfirmed.
        /// </summary>
        private void DownloadTaskProcedure()
        {
            try
            {
                Log.DebugLog.Info("DownloadTaskProcedure");
                var client = this.GetClient();

                bool allAreOk = true;

                // A null connector map means there is nothing to download, and the run ends with
                // Ok status.
                if (WindowsService.StateManager.TenantPermissions.Connectors != null)
                {
                    foreach (var connectorPermission in WindowsService.StateManager.TenantPermissions.Connectors)
                    {
                        var connectorName = connectorPermission.Value;
                        var connectorId = connectorPermission.Key;

                        bool allDownloadsSucceeded = true;
                        string fileName = null;
                        byte[] fileContent = null;
                        Guid downloadId;
                        // Reset each pass so that a DownloadDocument call that throws before
                        // assigning its outputs leaves them empty, instead of holding the previous
                        // document, which would then be written again.
                        do
                        {
                            fileName = null;
                            fileContent = null;
                            downloadId = Guid.Empty;

                            Log.TransactionLog.InfoFormat("Download: Initiating Download from connector '{0}'", connectorName);

                            try
                            {
                                client.DownloadDocument(connectorId, out fileName, out fileContent, out downloadId);
                            }
                            catch (Exception e)
                            {
                                var errorMessage = string.Format("Download: Error while attempting to download file from connector '{0}'", connectorName);
                                Log.ErrorLog.Error(errorMessage, e);
                                Log.TransactionLog.Error(errorMessage, e);
                                allDownloadsSucceeded = false;
                            }

                            // A null content or an empty name means the server has no more
                            // documents for this connector. Nothing is written and the loop
                            // condition stops.
                            if (fileContent != null && !string.IsNullOrEmpty(fileName))
                            {
                                // Without an id the document cannot be confirmed, so it is not
                                // written either.
                                if (downloadId == Guid.Empty)
                                {
                                    var errorMessage = string.Format("Download: Missing download id. Unable to confirm download for document '{0}'", fileName);
                                    Log.ErrorLog.Error(errorMessage);
                                    Log.TransactionLog.Error(errorMessage);

                                    allDownloadsSucceeded = false;
                                }
                                else
                                {
                                    string downloadPath = null;
                                    try
                                    {
                                        // Single throws unless exactly one Generic connector is
                                        // configured. That exception is caught below as a write
                                        // failure for this document. An empty connector path falls
                                        // back to the process's current directory.
                                        var cc = WindowsService.StateManager.Configuration.ConnectorConfiguration.Where(c => c.Type == ConnectorType.Generic).Single();
                                        var outputFolder = string.IsNullOrEmpty(cc.Path)
                                            ? System.IO.Directory.GetCurrentDirectory()
                                            : System.IO.Path.GetFullPath(cc.Path);
                                        // The file name comes from the server, so the combined
                                        // path is normalised and must stay inside the output
                                        // folder. With folder C:\out, a name of ..\x.txt resolves
                                        // to C:\x.txt and is rejected before anything is written.
                                        // An existing file with the same name is overwritten.
                                        downloadPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(outputFolder, fileName));

                                        if (!IsPathInsideFolder(downloadPath, outputFolder))
                                            throw new InvalidOperationException(string.Format("File name '{0}' resolves to a location outside the output directory", fileName));

                                        Log.TransactionLog.InfoFormat("Download: Writing file {0} to output location", fileName);
                                        System.IO.File.WriteAllBytes(downloadPath, fileContent);
                                    }
                                    catch (Exception e)
                                    {
                                        var errorMessage = string.Format("Download: Unable to write file {0} to output directory {1}", fileName, downloadPath);
                                        Log.ErrorLog.Error(errorMessage, e);
                                        Log.TransactionLog.Error(errorMessage, e);
                                        allDownloadsSucceeded = false;
                                    }

                                    // Reached only when this pass's download and write succeeded,
                                    // because any earlier failure would have ended the loop.
                                    if (allDownloadsSucceeded)
                                    {
                                        try
                                        {
                                            client.ConfirmDownload(downloadId, connectorId);
                                        }
                                        catch (Exception e)
                                        {
                                            var errorMessage = string.Format("Download: Unable to confirm file {0} with download id {1}. Duplicate files may be downloaded later", fileName, downloadId);
                                            Log.ErrorLog.Error(errorMessage, e);
                                            Log.TransactionLog.Error(errorMessage, e);
                                            allDownloadsSucceeded = false;
                                        }
                                    }
                                }
                            }
                        }
                        while (allDownloadsSucceeded && fileContent != null && !string.IsNullOrEmpty(fileName));

                        if (!allDownloadsSucceeded)
                            allAreOk = false;
                    }
                }

                // allAreOk is false if any connector stopped on a failure; connectors that simply
                // ran out of documents do not affect it.
                if (allAreOk)
                    this.downloadStatusManager.Status = ZalvinorStatus.Ok;
                else
                    this.downloadStatusManager.Status = ZalvinorStatus.SoftError;
            }

            catch (System.ServiceModel.Security.SecurityAccessDeniedException)
            {
                Log.ErrorLog.Error("Download: Authentication was rejected. Canceling all queued downloads.");

                lock (downloadQueue)
                {
                    do
                    {
                    } while (downloadQueue.TryDequeue(out _));
                }

                this.downloadStatusManager.Status = ZalvinorStatus.SoftError;
            }
            catch (Exception e)
            {
                Log.ErrorLog.Error("Download: An unexpected exception was thrown.", e);
                this.downloadStatusManager.Status = ZalvinorStatus.SoftError;
            }
            finally
            {
                // Raised on a separate task in the same way as UploadTaskEnded, after success,
                // failure or rejection alike.
                Task.Run(() =>
                {
                    if (DownloadTaskEnded != null)
                        DownloadTaskEnded();

                });
            }
        }

        /// <summary>
        /// Compares the paths as case-insensitive text after adding a trailing separator to the
        /// folder. So C:\out accepts C:\out\a.txt but rejects C:\outside\a.txt and C:\out itself.
        /// Both arguments are expected to be full paths already, as DownloadTaskProcedure passes
        /// them.
        /// </summary>
        private static bool IsPathInsideFolder(string path, string folder)
        {
            var separator = System.IO.Path.DirectorySeparatorChar.ToString();
            var prefix = folder.EndsWith(separator) ? folder : folder + separator;
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
