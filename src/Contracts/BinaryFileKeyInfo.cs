/*
 * Message sent to DownloadFile that names a stored file by its identifier.
 */
using System;
using System.ServiceModel;

namespace ALNOVIK.ESB.Contracts
{
    [MessageContract]
    public class BinaryFileKeyInfo
    {
        [MessageBodyMember]
        public Guid BinaryFileID { get; set; }
    }
}
