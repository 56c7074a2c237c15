/*
 * Adds two calls to the common operations: a POST that returns one file for a login and connector,
 * and a POST with no response body that confirms an item.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IZalvinorTransferRestDownload : IZalvinorTransferRestCommon
    {
        [WebInvoke(UriTemplate = "Download", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        DownloadContent Download(DownloadRequest request);
        
        [WebInvoke(UriTemplate = "ConfirmDownload", ResponseFormat = WebMessageFormat.Json, RequestFormat = WebMessageFormat.Json)]
        void ConfirmDownload(DownloadConfirm confirm);
        
    }
}
