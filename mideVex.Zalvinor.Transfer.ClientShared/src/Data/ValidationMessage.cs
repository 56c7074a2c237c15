/*
 * Data-contract result of a check, pairing a validity flag with its message text.
 */
namespace mideVex.Zalvinor.Transfer.ClientShared.Data
{
    using System.Runtime.Serialization;

    [DataContract()]
    public class ValidationMessage
    {
        [DataMember()]
        public string Message { get; set; }

        [DataMember()]
        public bool IsValid { get; set; }
    }
}
