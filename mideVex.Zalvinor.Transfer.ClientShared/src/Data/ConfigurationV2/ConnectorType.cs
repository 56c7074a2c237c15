/*
 * Connector kinds, each with a Description text for display; Generic is only a second name for
 * Download and shares its value.
 */
namespace mideVex.Zalvinor.Transfer.ClientShared.Data.ConfigurationV2
{
    using mideVex.Zalvinor.Transfer.ClientShared;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;

    public enum ConnectorType
    {
        /// <summary>
        /// Download is the first member, so it has value 0 and is what an unset ConnectorType
        /// holds; Generic compares equal to it.
        /// </summary>
        [Description("Download")]
        Download,

        [Description("Upload automatic")]
        UploadAutomatic,

        [Description("Upload manual")]
        UploadManual,

        [Description("Upload attachment")]
        UploadAttachment,

        [Description("Purchase order")]
        PurchaseOrder,

        [Description("Shipment")]
        Shipment,

        [Description("Tax invoice")]
        TaxInvoice,

        // The download connector, under the name the download loop reads.
        [Description("Download")]
        Generic = Download
    }
}
