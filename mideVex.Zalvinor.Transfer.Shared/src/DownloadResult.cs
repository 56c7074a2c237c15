/*
 * Records where a downloaded file and its result file were written, plus the identifier and
 * extension used to build a file name.
 */
using System;
using System.Runtime.Serialization;

namespace mideVex.Zalvinor.Transfer.Shared
{
    [DataContract]
    public class DownloadResult
    {
        public DownloadResult(string identifier, string extension, string downloadedFilePath, string downloadResultFilePath)
        {
            this.Identifier = identifier;
            this.Extension = extension;
            this.DownloadedFilePath = downloadedFilePath;
            this.DownloadResultFilePath = downloadResultFilePath;
        }

        [DataMember]
        public string Identifier { get; private set; }

        [DataMember]
        public string Extension { get; private set; }

        /// <summary>
        /// Adds a leading dot to the extension if it is missing, then appends it unless the
        /// identifier already ends with it. Identifier "report" with "pdf" gives "report.pdf", and
        /// "report.pdf" with ".pdf" stays "report.pdf". The match is case-sensitive, so
        /// "report.PDF" with "pdf" gives "report.PDF.pdf".
        /// </summary>
        public string FileName
        {
            get
            {
                string extension = Extension.StartsWith(".") ? Extension : "." + Extension;
                string filename = Identifier.EndsWith(extension) ? Identifier : Identifier + extension;

                return filename;
            }
        }

        [DataMember]
        public string DownloadedFilePath { get; private set; }

        [DataMember]
        public string DownloadResultFilePath { get; private set; }
    }
}
