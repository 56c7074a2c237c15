/*
 * Request body for an upload: the login, the file as Base64 text with its name, and the section it
 * is filed under.
 */
using System.Runtime.Serialization;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [DataContract]
    public class UploadRequest
    {
        [DataMember]
        public LoginInfo Auth { get; set; }

        [DataMember]
        public string Base64File { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public UploadSection UploadSection { get; set; }
    }

    /// <summary>
    /// The web contracts use JSON, where DataContractJsonSerializer writes enum values as numbers.
    /// The order of these members therefore fixes what is sent: Automatic is 0 and TaxInvoice is 5.
    /// </summary>
    [DataContract]
    public enum UploadSection
    {
        [EnumMember]
        Automatic,
        [EnumMember]
        Manual,
        [EnumMember]
        Attachment,
        [EnumMember]
        PurchaseOrder,
        [EnumMember]
        Shipment,
        [EnumMember]
        TaxInvoice
    }
}
