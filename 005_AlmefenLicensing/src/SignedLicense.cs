/*
 * Envelope pairing a key id with a Base64 payload and its Base64 signature; UpdateClient reads
 * update manifests in the same shape.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Almefen.Licensing
{
    [DataContract]
    public sealed class SignedLicense
    {
        [DataMember]
        public string KeyId { get; set; }
        [DataMember]
        public string PayloadBase64 { get; set; }
        [DataMember]
        public string SignatureBase64 { get; set; }
    }
}
