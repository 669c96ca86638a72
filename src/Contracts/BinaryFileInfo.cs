/*
 * Carries a stored file as a WCF message. Its identifier, content type, name and size travel as
 * headers, and the stream is the body. Dispose closes the stream and clears the reference, so a
 * second Dispose does nothing.
 */
using System;
using System.ServiceModel;
using System.IO;

namespace ALNOVIK.ESB.Contracts
{
    [MessageContract]
    public class BinaryFileInfo : IDisposable
    {
        [MessageHeader]
        public Guid BinaryFileID { get; set; }

        [MessageHeader]
        public string ContentType { get; set; }

        [MessageHeader]
        public string FileName { get; set; }

        [MessageHeader]
        public long FileSize { get; set; }

        [MessageBodyMember]
        public Stream FileStream { get; set; }

        public void Dispose()
        {
            if (this.FileStream != null)
            {
                this.FileStream.Dispose();
                this.FileStream = null;
            }
        }
    }
}
