/*
 * Request body for the refresh endpoint, pairing the installation with its client token.
 */
using System.Runtime.Serialization;

namespace Almefen.Licensing
{
    [DataContract]
    public sealed class LicenseRefresh
    {
        [DataMember] public string InstallationId { get; set; }
        [DataMember] public string ClientToken { get; set; }
    }
}
