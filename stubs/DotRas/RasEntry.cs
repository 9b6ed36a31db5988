/*
 * Stand-in for the Windows RAS library (DotRas): a phone book entry and its options. Update stores a
 * copy of the entry in its phone book; UpdateCredentials stores the pre-shared key with it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace DotRas
{
    public enum RasVpnStrategy
    {
        PptpOnly,
        L2tpOnly,
        IkeV2Only
    }

    public enum RasEncryptionType
    {
        RequireMax
    }

    public enum RasPreSharedKey
    {
        Client
    }

    public sealed class RasEntryOptions : ICloneable
    {
        public bool RequireMSEncryptedPassword { get; set; }
        public bool RequirePap { get; set; }
        public bool RequireMSChap { get; set; }
        public bool RequireMSChap2 { get; set; }
        public bool UsePreSharedKey { get; set; }
        public bool ReconnectIfDropped { get; set; }

        public object Clone() => MemberwiseClone();
    }

    public sealed class RasSubEntry : ICloneable
    {
        public object Clone() => MemberwiseClone();
    }

    public sealed class RasEntry
    {
        internal RasPhoneBook Owner;
        internal string PreSharedKey;

        private RasEntry()
        {
        }

        public string Name { get; private set; }
        public string PhoneNumber { get; set; }
        public RasDevice Device { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasEncryptionType EncryptionType { get; set; }
        public RasEntryOptions Options { get; set; } = new RasEntryOptions();
        public Collection<string> AlternatePhoneNumbers { get; private set; } = new Collection<string>();
        public Collection<RasSubEntry> SubEntries { get; private set; } = new Collection<RasSubEntry>();
        public string AreaCode { get; set; }
        public int Channels { get; set; }
        public int CountryCode { get; set; }
        public int CountryId { get; set; }
        public int CustomAuthKey { get; set; }
        public string CustomDialDll { get; set; }
        public int DialExtraPercent { get; set; }
        public int DialExtraSampleSeconds { get; set; }
        public int DialMode { get; set; }
        public string DnsAddress { get; set; }
        public string DnsAddressAlt { get; set; }
        public string DnsSuffix { get; set; }
        public int EntryType { get; set; }
        public int FrameSize { get; set; }
        public int FramingProtocol { get; set; }
        public int HangUpExtraPercent { get; set; }
        public int HangUpExtraSampleSeconds { get; set; }
        public int IdleDisconnectSeconds { get; set; }
        public string IPAddress { get; set; }
        public int IPv4InterfaceMetric { get; set; }
        public string IPv6Address { get; set; }
        public string IPv6DnsAddress { get; set; }
        public string IPv6DnsAddressAlt { get; set; }
        public int IPv6InterfaceMetric { get; set; }
        public int IPv6PrefixLength { get; set; }
        public int NetworkOutageTime { get; set; }
        public int NetworkProtocols { get; set; }
        public string PrerequisiteEntryName { get; set; }
        public string PrerequisitePhoneBook { get; set; }
        public int RedialCount { get; set; }
        public int RedialPause { get; set; }
        public string Script { get; set; }
        public int TcpWindowSize { get; set; }
        public string WinsAddress { get; set; }
        public string WinsAddressAlt { get; set; }
        public string X25Address { get; set; }
        public string X25Facilities { get; set; }
        public string X25PadType { get; set; }
        public string X25UserData { get; set; }

        /// <summary>
        /// Only the name, address, strategy and device are set in this stub, so EntryType,
        /// FramingProtocol and the options keep their defaults, while DotRas's CreateVpnEntry also
        /// fills in VPN defaults.
        /// </summary>
        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
        {
            return new RasEntry { Name = name, PhoneNumber = serverAddress, VpnStrategy = strategy, Device = device };
        }

        public void Update()
        {
            lock (RasPhoneBook.Sync)
            {
                var stored = RasPhoneBook.Stored(Owner.Path);
                var index = stored.FindIndex(e => e.Name == Name);
                if (index < 0)
                {
                    stored.Add(Copy(null));
                }
                else
                {
                    stored[index] = Copy(null);
                }
            }
        }

        /// <summary>
        /// The key argument is ignored in this stub and the value is always stored as the entry's
        /// single pre-shared key, while DotRas stores it as the client, server or demand-dial key
        /// that the argument names.
        /// </summary>
        public void UpdateCredentials(RasPreSharedKey key, string value)
        {
            lock (RasPhoneBook.Sync)
            {
                RasPhoneBook.Stored(Owner.Path).First(e => e.Name == Name).PreSharedKey = value;
                PreSharedKey = value;
            }
        }

        internal RasEntry Copy(RasPhoneBook owner)
        {
            var copy = (RasEntry) MemberwiseClone();
            copy.Owner = owner;
            copy.Options = (RasEntryOptions) Options.Clone();
            copy.AlternatePhoneNumbers = new Collection<string>(AlternatePhoneNumbers.ToList());
            copy.SubEntries = new Collection<RasSubEntry>(SubEntries.Select(s => (RasSubEntry) s.Clone()).ToList());
            return copy;
        }
    }
}
