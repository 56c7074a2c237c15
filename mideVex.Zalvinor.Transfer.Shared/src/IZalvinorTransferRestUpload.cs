/*
 * Adds a single POST call to the common operations, which sends one Base64 file with a login and
 * returns nothing.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IZalvinorTransferRestUpload : IZalvinorTransferRestCommon
    {
        [WebInvoke(UriTemplate = "Upload", RequestFormat = WebMessageFormat.Json)]
        void Upload(UploadRequest content);
    }
}
