/*
 * Stand-in for the Zalvinor backend REST server, which can't be had here. It implements the
 * contracts of 004 (IZalvinorTransferRestUpload, IZalvinorTransferRestDownload and so
 * IZalvinorTransferRestCommon) as JSON over HTTP on an HttpListener, at the UriTemplates the
 * contracts give, the way ZalvinorTransferRestClient calls them.
 * Accounts, versions and the data folder come from the settings file (backend.xml); uploads are
 * stored as files and downloads are the files lying in the outbox. Outbox and upload file names
 * are the document names percent-encoded (Uri.EscapeDataString), so any document name can be
 * stored as a file.
 */
using mideVex.Zalvinor.Transfer.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace mideVex.Zalvinor.Transfer.Stubs.Backend
{
    public class ZalvinorBackend : IZalvinorTransferRestUpload, IZalvinorTransferRestDownload
    {
        private readonly string settingsPath;

        public ZalvinorBackend(string settingsPath)
        {
            this.settingsPath = Path.GetFullPath(settingsPath);
        }

        /// <summary>
        /// Serves the upload contract at baseUri/upload/ and the download contract at baseUri/download/,
        /// each operation at the UriTemplate its contract gives, JSON in and out.
        /// </summary>
        public static HttpListener Start(string settingsPath, string baseUri)
        {
            var backend = new ZalvinorBackend(settingsPath);
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUri.TrimEnd('/') + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    ThreadPool.QueueUserWorkItem(_ => backend.Handle(context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                var contract = segments.Length < 2 ? null
                    : segments[segments.Length - 2] == "upload" ? typeof(IZalvinorTransferRestUpload)
                    : segments[segments.Length - 2] == "download" ? typeof(IZalvinorTransferRestDownload)
                    : null;
                var operation = contract == null ? null : FindOperation(contract, segments[segments.Length - 1], context.Request.HttpMethod);
                if (operation == null)
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }

                var arguments = operation.GetParameters().Select(p => ReadJson(p.ParameterType, context.Request.InputStream)).ToArray();
                object result;
                try
                {
                    result = operation.Invoke(this, arguments);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }

                if (operation.ReturnType != typeof(void))
                {
                    response.ContentType = "application/json";
                    new DataContractJsonSerializer(operation.ReturnType).WriteObject(response.OutputStream, result);
                }
            }
            catch (BackendFault e)
            {
                response.StatusCode = (int)e.StatusCode;
                Console.WriteLine("{0}: {1}", context.Request.Url.AbsolutePath, e.Message);
            }
            catch (Exception e)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                Console.WriteLine("{0}: {1}", context.Request.Url.AbsolutePath, e);
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// The operation of the contract (or the contracts it extends) whose WebInvoke/WebGet UriTemplate is the name.
        /// </summary>
        private static MethodInfo FindOperation(Type contract, string name, string httpMethod)
        {
            return new[] { contract }.Concat(contract.GetInterfaces()).SelectMany(t => t.GetMethods()).FirstOrDefault(m =>
            {
                var invoke = m.GetCustomAttribute<WebInvokeAttribute>();
                var get = m.GetCustomAttribute<WebGetAttribute>();
                return invoke != null ? invoke.UriTemplate == name && httpMethod == (invoke.Method ?? "POST")
                    : get != null && get.UriTemplate == name && httpMethod == "GET";
            });
        }

        private static object ReadJson(Type type, Stream body)
        {
            var memory = new MemoryStream();
            body.CopyTo(memory);
            memory.Position = 0;
            return memory.Length == 0 ? null : new DataContractJsonSerializer(type).ReadObject(memory);
        }

        public static void Main(string[] args)
        {
            var settings = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend.xml");
            var baseUri = args.Length > 1 ? args[1] : "http://127.0.0.1:8734/";
            Start(settings, baseUri);
            Console.WriteLine("Zalvinor backend stand-in listening at {0} (settings {1}); Ctrl+C stops it.", baseUri, settings);
            Thread.Sleep(Timeout.Infinite);
        }

        #region Common

        public LoginResult Validate(LoginInfo auth)
        {
            var account = FindAccount(auth);
            if (account == null)
            {
                return new LoginResult { IsValid = false, AgreementId = auth == null ? null : auth.AgreementId, UserName = auth == null ? null : auth.UserName };
            }

            var connectors = account.Elements("connector").ToDictionary(c => new Guid((string)c.Attribute("id")), c => (string)c.Attribute("name"));
            var permissions = new TenantPermissions((bool?)account.Attribute("upload") ?? false, (bool?)account.Attribute("download") ?? false, connectors);
            return new LoginResult { IsValid = true, AgreementId = auth.AgreementId, UserName = auth.UserName, Permissions = permissions };
        }

        public VersionCheckResult CheckClientVersion(Version version)
        {
            var settings = LoadSettings();
            var newest = new Version((string)settings.Attribute("newestVersion"));
            var minimum = new Version((string)settings.Attribute("minimumVersion") ?? "0.0");

            if (version == null || version < minimum)
            {
                return new VersionCheckResult(VersionCheckRequiredAction.UpgradeRequired, newest);
            }

            return new VersionCheckResult(version < newest ? VersionCheckRequiredAction.UpgradeAvailable : VersionCheckRequiredAction.None, newest);
        }

        public string Ping()
        {
            return "Pong";
        }

        public string PingGet()
        {
            return Ping();
        }

        #endregion

        #region Upload

        public void Upload(UploadRequest content)
        {
            var account = Authorize(content.Auth, "upload");
            var folder = Path.Combine(DataFolder, "upload", (string)account.Attribute("agreementId"), content.UploadSection.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, Uri.EscapeDataString(content.FileName)), Convert.FromBase64String(content.Base64File));
        }

        #endregion

        #region Download

        /// <summary>
        /// Hands out the first document of the connector's outbox, or null when it is empty.
        /// </summary>
        public DownloadContent Download(DownloadRequest request)
        {
            var account = Authorize(request.Auth, "download");
            var file = OutboxFiles(account, request.ConnectorId).FirstOrDefault();
            if (file == null)
            {
                return null;
            }

            var name = Path.GetFileName(file);
            return new DownloadContent(Uri.UnescapeDataString(name), DocumentId(name), File.ReadAllBytes(file));
        }

        public void ConfirmDownload(DownloadConfirm confirm)
        {
            var account = Authorize(confirm.Auth, "download");
            var file = OutboxFiles(account, confirm.ConnectorId).FirstOrDefault(f => DocumentId(Path.GetFileName(f)) == confirm.Id);
            if (file == null)
            {
                throw new BackendFault("Unknown download id " + confirm.Id, HttpStatusCode.NotFound);
            }

            File.Delete(file);
        }

        private IEnumerable<string> OutboxFiles(XElement account, Guid connectorId)
        {
            if (!account.Elements("connector").Any(c => new Guid((string)c.Attribute("id")) == connectorId))
            {
                throw new BackendFault("Unknown connector " + connectorId, HttpStatusCode.NotFound);
            }

            var folder = Path.Combine(DataFolder, "outbox", (string)account.Attribute("agreementId"), connectorId.ToString());
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        /// <summary>
        /// The id of a document is derived from its stored name, so it stays the same until it is confirmed.
        /// </summary>
        private static Guid DocumentId(string storedName)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(storedName)));
            }
        }

        #endregion

        #region Settings

        private XElement LoadSettings()
        {
            return XDocument.Load(settingsPath).Root;
        }

        private string DataFolder
        {
            get { return Path.Combine(Path.GetDirectoryName(settingsPath), (string)LoadSettings().Attribute("dataFolder") ?? "data"); }
        }

        private XElement FindAccount(LoginInfo auth)
        {
            if (auth == null || auth.Password == null)
            {
                return null;
            }

            var password = new string(auth.Password);
            return LoadSettings().Elements("account").FirstOrDefault(a =>
                (string)a.Attribute("agreementId") == auth.AgreementId &&
                (string)a.Attribute("userName") == auth.UserName &&
                (string)a.Attribute("password") == password);
        }

        /// <summary>
        /// Refuses requests whose credentials are wrong or whose account lacks the permission.
        /// </summary>
        private XElement Authorize(LoginInfo auth, string permission)
        {
            var account = FindAccount(auth);
            if (account == null || !((bool?)account.Attribute(permission) ?? false))
            {
                throw new BackendFault("Access denied", HttpStatusCode.Forbidden);
            }

            return account;
        }

        #endregion

        /// <summary>
        /// A refused request, answered with its HTTP status code.
        /// </summary>
        private class BackendFault : Exception
        {
            public BackendFault(string message, HttpStatusCode statusCode) : base(message)
            {
                this.StatusCode = statusCode;
            }

            public HttpStatusCode StatusCode { get; private set; }
        }
    }
}
