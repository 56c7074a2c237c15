/*
 * Carries one file as Base64 text, together with its name and id, as a data contract.
 */
using System;
using System.Runtime.Serialization;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [DataContract]
    public class DownloadContent
    {
        public DownloadContent(string filename, Guid id, byte[] file)
        {
            // Encodes the raw bytes, and a null array throws from Convert; the other constructor
            // stores text that is already encoded without changing it.
            this.Base64File = Convert.ToBase64String(file);
            this.Id = id;
            this.FileName = filename;
        }

        public DownloadContent(string filename, Guid id, string base64File)
        {
            this.Base64File = base64File;
            this.Id = id;
            this.FileName = filename;
        }

        [DataMember]
        public string Base64File { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public Guid Id { get; set; }
    }
}
