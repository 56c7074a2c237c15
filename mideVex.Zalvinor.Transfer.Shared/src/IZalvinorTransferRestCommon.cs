/*
 * WCF REST contract shared by the upload and download services, with JSON in both directions;
 * sessions are not allowed, so each call stands alone.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IZalvinorTransferRestCommon
    {
        /// <summary>
        /// WebInvoke without a Method uses POST, so the operations here take POST, while PingGet
        /// offers the same reply over GET.
        /// </summary>
        [WebInvoke(UriTemplate = "Validate", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        LoginResult Validate(LoginInfo auth);

        [WebInvoke(UriTemplate = "CheckVersion", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        VersionCheckResult CheckClientVersion(Version version);

        [WebInvoke(UriTemplate = "Ping", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string Ping();

        [WebGet(UriTemplate = "PingGet", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        string PingGet();
    }
}
