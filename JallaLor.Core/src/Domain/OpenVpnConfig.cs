/*
 * Download record for one server's OpenVPN configuration under a subscription, with separate URLs
 * for the default, TCP and SSH variants.
 */
using System;

namespace JallaLor.Core.Domain
{
    public class OpenVpnConfig
    {
        public long SubscriptionId { get; set; }
        public long ServerId { get; set; }
        public string FileName { get; set; }
        public Uri ContentUrl { get; set; }
        public Uri ContentUrlTcp { get; set; }
        public Uri ContentUrlSsh { get; set; }
    }
}
