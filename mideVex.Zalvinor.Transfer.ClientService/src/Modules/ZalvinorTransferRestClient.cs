/*
 * Talks to the transfer web API over HTTP. Every call POSTs a JSON body to a base URL plus a
 * method name and maps the JSON response back to a typed result. The constructor checks the
 * credentials and requires at least one of the upload and download base URLs, each valid when
 * present. The public methods build request objects that carry the credentials. MakeRequest picks
 * the base URL by direction, serializes with DataContractJsonSerializer and hands the text to
 * PerformRequest. Failures surface as exceptions from the web request or the serializer, except in
 * TestConnection, which turns them into false.
 */
using mideVex.Zalvinor.Transfer.Shared;
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Text;

namespace mideVex.Zalvinor.Transfer.ClientService.Modules
{
    /// <summary>
    /// Client class for communicating with zalvinor transfer api
    /// </summary>
    public class ZalvinorTransferRestClient
    {
        #region Inner types

        /// <summary>
        /// Chooses the base URL in MakeRequest. Upload and download each require their own URL; any
        /// uses the download URL when it is set, otherwise the upload URL.
        /// </summary>
        private enum RestApi
        {
            any,
            upload,
            download
        }

        private static class RestApiMethods
        {
            internal static class CommonApi
            {
                internal const string Ping = "Ping"; // to check that service is alive
                internal const string Validate = "Validate"; // to check user authentication
                internal const string CheckVersion = "CheckVersion"; // to check that client and service versions are compatible
            }

            internal static class DownloadApi
            {
                internal const string Download = "Download"; // to donwload data from service
                internal const string ConfirmDownload = "ConfirmDownload"; // to confirm data has been received
            }

            internal static class UploadApi
            {
                internal const string Upload = "Upload"; // to upload data to service
            }
        }

        #endregion // inner types

        private string agreementId; /// tenant id / MyZalvinor-ID
        private string userName; /// user name / access token
        /// <summary>
        /// Kept as a SecureString and disposed by the finalizer. MakeAuth turns it back into
        /// characters for each request.
        /// </summary>
        private SecureString password; /// password / refresh token
        private string uploadUrl;
        private string downloadUrl;
        /// <summary>
        /// The version sent by CheckVersion. It is fixed here, not read from the assembly.
        /// </summary>
        private System.Version ApiVersion = new System.Version(1, 0, 0, 0);

        #region Constructor / Destructor

        /// <summary>
        /// Initializes a new instance of the "ZalvinorTransferRestApi" class, which can be used to communicate with zalvinor transfer api
        /// </summary>
        /// <param name="agreementId">tenant identifier (e.g. MyZalvinor-ID)</param>
        /// <param name="userName">user name / access token</param>
        /// <param name="password">password / refresh token</param>
        /// <param name="uploadUrl">base url of upload api</param>
        /// <param name="downloadUrl">base url of download api</param>
        public ZalvinorTransferRestClient(string agreementId, string userName, char[] password, string uploadUrl, string downloadUrl)
        {
            if (string.IsNullOrEmpty(agreementId))
            {
                throw new ArgumentNullException("agreementId");
            }

            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName");
            }

            // Rejects a null password array as well as an empty one.
            if (password == null || password.Length == 0)
            {
                throw new ArgumentNullException("password");
            }

            // One URL may be empty, but calls routed to that direction then fail in MakeRequest.
            // For example, a client with only a download URL throws an ArgumentException from
            // UploadDocument.
            if (string.IsNullOrEmpty(uploadUrl) && string.IsNullOrEmpty(downloadUrl))
            {
                throw new ArgumentNullException("Either upload or download url must be specified");
            }

            // Each URL is checked only when present, and it must be absolute with an http or https
            // scheme.
            if (!string.IsNullOrEmpty(downloadUrl) && !IsValidUrl(downloadUrl))
            {
                throw new ArgumentException("downloadUrl must be a valid http or https address");
            }

            if (!string.IsNullOrEmpty(uploadUrl) && !IsValidUrl(uploadUrl))
            {
                throw new ArgumentException("uploadUrl must be a valid http or https address");
            }

            this.agreementId = agreementId;
            this.userName = userName;
            this.password = password.ToSecureString();
            this.uploadUrl = uploadUrl;
            this.downloadUrl = downloadUrl;
        }

        ~ZalvinorTransferRestClient()
        {
            if (password != null)
            {
                password.Dispose();
            }
        }

        #endregion // Constructor / Destructor

        #region API methods

        /// <summary>
        /// Tests rest service availability. This is launched every time test connection in GUI is pressed
        /// </summary>
        /// <returns>
        /// whether test connection succeeded
        /// </returns>
        public bool TestConnection()
        {
            try
            {
                // This ping goes to the download URL when set, otherwise to the upload URL, and
                // carries no body.
                MakeRequest<string, string>(RestApi.any, RestApiMethods.CommonApi.Ping, null);

                if (uploadUrl != downloadUrl && !string.IsNullOrEmpty(uploadUrl) && !string.IsNullOrEmpty(downloadUrl))
                {
                    // if base urls are not the same, each one is tested separately
                    MakeRequest<string, string>(RestApi.upload, RestApiMethods.CommonApi.Ping, null);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Upload file. Called whenever file has been selected and "Upload" button pressed.</summary>
        /// <param name="data">content to upload</param>
        /// <param name="fileName">name of file to upload. Combined with file data to construct upload file</param>
        /// <param name="section">upload file "UploadSection" is where in a path file is categorized before uploading</param>
        /// <param name="connectorId">identifier of upload connector settings, to separate upload connectors from each other</param>
        /// <returns>whether upload was successful</returns>
        public bool UploadDocument(byte[] data, string fileName, UploadSection section, string connectorId)
        {
            try
            {
                // The file travels inside the JSON body as Base64. The response body is not used,
                // and true is returned whenever no exception was thrown.
                string encodedFile = Convert.ToBase64String(data);

                UploadRequest request = new UploadRequest
                {
                    Auth = MakeAuth(),
                    FileName = fileName,
                    UploadSection = section,
                    Base64File = encodedFile
                };

                MakeRequest<string, UploadRequest>(RestApi.upload, RestApiMethods.UploadApi.Upload, request);

                return true;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>Download file. Called when "Download Now" is pressed.</summary>
        /// <param name="connectorId">identifier of download connector settings, to separate download connectors from each other</param>
        /// <param name="fileName">out parameter whose value is file name of downloaded file</param>
        /// <param name="file">out parameter whose value is content of downloaded file</param>
        /// <param name="downloadId">identifier of download. This is used with "ConfirmDownload" to communicate that file has been received</param>
        public void DownloadDocument(Guid connectorId, out string fileName, out byte[] file, out Guid downloadId)
        {
            try
            {
                DownloadRequest request = new DownloadRequest
                {
                    Auth = MakeAuth(),
                    ConnectorId = connectorId,
                };

                var result = MakeRequest<DownloadContent, DownloadRequest>(RestApi.download, RestApiMethods.DownloadApi.Download, request);

                // An empty response body makes MakeRequest return null. That case is reported as a
                // null fileName, a null file and a downloadId of Guid.Empty.
                if (result != null)
                {
                    fileName = result.FileName;
                    file = Convert.FromBase64String(result.Base64File);
                    downloadId = result.Id;
                }
                else
                {
                    fileName = null;
                    file = null;
                    downloadId = Guid.Empty;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>Makes confirm request. Called when file has been received and saved.</summary>
        /// <param name="downloadId">download id received from DownloadDocument call</param>
        /// <param name="connectorId">connectorid used in DownloadDocument</param>
        public void ConfirmDownload(Guid downloadId, Guid connectorId)
        {
            try
            {
                // The request pairs the id returned by DownloadDocument with the same connector.
                // MakeVoidRequest discards whatever the response contains.
                DownloadConfirm request = new DownloadConfirm
                {
                    Auth = MakeAuth(),
                    ConnectorId = connectorId,
                    Id = downloadId,
                };

                MakeVoidRequest<DownloadConfirm>(RestApi.download, RestApiMethods.DownloadApi.ConfirmDownload, request);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>Validate login info. This is called right after you enter your login info.</summary>
        /// <returns>LoginResult object, which contains result of authentication</returns>
        public LoginResult Validate()
        {
            try
            {
                LoginInfo loginInfo = MakeAuth();
                // Sends only the credentials. The result is null when the response body is empty.
                LoginResult result = MakeRequest<LoginResult, LoginInfo>(RestApi.any, RestApiMethods.CommonApi.Validate, loginInfo);
                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Checks, whether the ZalvinorTransferClientService (VTCS) version is compatible with the ZALVINOR Transfer API version. 
        /// The VTCS sends its version to the API and the API sends back the result of the version number compare.
        /// </summary>
        public VersionCheckResult CheckVersion()
        {
            try
            {
                // Sends ApiVersion, not the assembly version, and the request carries no
                // credentials.
                VersionCheckResult result = MakeRequest<VersionCheckResult, System.Version>(RestApi.any, RestApiMethods.CommonApi.CheckVersion, ApiVersion);
                return result;
            }
            catch
            {
                throw;
            }
        }

        #endregion // API methods

        #region Helpers

        /// <summary>simple url validity test</summary>
        /// <param name="url">url to test</param>
        /// <returns>whether url seems valid</returns>
        private static bool IsValidUrl(string url)
        {
            Uri result;
            if (Uri.TryCreate(url, UriKind.Absolute, out result))
            {
                if (   result.Scheme.Equals("http", StringComparison.InvariantCultureIgnoreCase)
                    || result.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        #region Serialization / Deserialization

        /// <summary>
        /// Used where the response carries nothing needed: the request runs through MakeRequest as
        /// usual and the result is dropped.
        /// </summary>
        private void MakeVoidRequest<Tin>(RestApi dir, string method, Tin input)
            where Tin : class
        {
            MakeRequest<string, Tin>(dir, method, input);
        }

        private Tout MakeRequest<Tout, Tin>(RestApi dir, string method, Tin input)
            where Tout : class
            where Tin : class
        {
            // append directory name to base url
            string url;
            switch (dir)
            {
                case RestApi.any:
                    if (!string.IsNullOrEmpty(downloadUrl))
                    {
                        url = downloadUrl;
                    }
                    else if (!string.IsNullOrEmpty(uploadUrl))
                    {
                        url = uploadUrl;
                    }
                    else
                    {
                        throw new ArgumentException("Neither Upload nor Download url has not been specified");
                    }
                    break;
                case RestApi.upload:
                    if (string.IsNullOrEmpty(uploadUrl))
                    {
                        throw new ArgumentException("Upload url has not been specified");
                    }
                    url = uploadUrl;
                    break;
                case RestApi.download:
                    if (string.IsNullOrEmpty(downloadUrl))
                    {
                        throw new ArgumentException("Download url has not been specified");
                    }
                    url = downloadUrl;
                    break;
                default:
                    throw new ArgumentException(String.Format("Unknown transfer direction '{0}'", dir));
            }

            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException("Url must be specified prior to calling MakeRequest");
            }

            // append method name to api url
            string baseUrl = url.TrimEnd(new char[] {'/'});
            url = baseUrl + "/" + method.TrimStart(new char[]{'/'});

            // serialize passed-in data object as string
            string infoSerialized;
            // A null input sends no body, because PerformRequest skips writing when the data is
            // null or empty.
            if (input == null)
            {
                infoSerialized = null;
            }
            else
            {
                infoSerialized = JsonSerialize<Tin>(input);
            }

            // parse return json into output data object
            string returnData = PerformRequest(url, infoSerialized, "POST");

            // Tout is constrained to classes, so default(Tout) is null when the response is empty.
            Tout output;
            // handle null results because otherwise json deserializer throws
            if (string.IsNullOrEmpty(returnData))
            {
                // return default of output type when result is empty
                output = default(Tout);
            }
            else
            {
                output = JsonDeserialize<Tout>(returnData);
            }
            return output;
        }

        #region JSON

        private static string JsonSerialize<Tin>(Tin input)
        {
            // DataContractJsonSerializer writes UTF-8. The stream is rewound so that the reader,
            // which defaults to UTF-8, returns the whole JSON text.
            MemoryStream serializedStream = new MemoryStream();
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Tin));
            serializer.WriteObject(serializedStream, input);
            serializedStream.Position = 0;
            StreamReader streamReader = new StreamReader(serializedStream);
            string jsonOut = streamReader.ReadToEnd();
            return jsonOut;
        }

        private static Tout JsonDeserialize<Tout>(string input)
        {
            // The text is handed over as UTF-16 bytes. The JSON serializer detects UTF-16 input
            // as well as UTF-8.
            using (MemoryStream deserializedStream = new MemoryStream(Encoding.Unicode.GetBytes(input)))
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Tout));
                return (Tout)deserializer.ReadObject(deserializedStream);
            }
        }

        #endregion // JSON

        /// <summary>Executes http request with parameters and returns response </summary>
        /// <param name="url">the address of the request</param>
        /// <param name="data">data of the request</param>
        /// <param name="method"> HTTP methos of the request (e.g. GET or POST)</param>
        /// <returns>Response stream</returns>
        public string PerformRequest(string url, string data, string method)
        {
            // MakeRequest always passes POST as the method.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            // Set values for the request back
            webRequest.Method = method;

            try
            {
                if (!string.IsNullOrEmpty(data))
                {
                    webRequest.ContentType = "application/json";
                    // The body is written as UTF-8 without a byte order mark, so the length is
                    // its byte count, not its character count.
                    var encoding = new UTF8Encoding(false);
                    webRequest.ContentLength = encoding.GetByteCount(data);

                    using (var stream = webRequest.GetRequestStream())
                    using (var requestWriter = new StreamWriter(stream, encoding))
                    {
                        requestWriter.Write(data);
                    }
                }

                // Get response
                var response = webRequest.GetResponse();

                // GetResponse, just above, throws a WebException for error status codes, so only
                // successful responses are read here. A missing response stream yields null.
                using (var responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    using (var responseReader = new StreamReader(responseStream))
                    {
                        string responseData = responseReader.ReadToEnd();
                        return responseData;
                    }
                }
                return null;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Built anew for every request, so each body carries the agreement id, the user name and
        /// the password characters.
        /// </summary>
        private LoginInfo MakeAuth()
        {
            return new LoginInfo
            {
                AgreementId = agreementId,
                UserName = userName,
                Password = password.GetChars(),
            };
        }

        #endregion // Serialization / Deserialization

        #endregion // Helpers
    }
}
