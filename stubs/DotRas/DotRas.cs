// Stand-in for the DotRas library, which no registry serves here. Windows' RAS is a device
// layer that this machine lacks: entries are written into the phone-book file as INI sections,
// and a dial that finds its entry records an active connection in this process; nothing is
// dialled on the network. Only the members that Service.ServiceActions calls are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;

namespace DotRas
{
    public enum RasDeviceType { Vpn }

    public enum RasVpnStrategy { IkeV2Only }

    public enum RasEntryType { Vpn }

    public enum RasFramingProtocol { Ppp }

    public enum RasEncryptionType { Optional }

    public class RasDevice
    {
        public string Name { get; private set; }

        public static RasDevice Create(string name, RasDeviceType deviceType)
        {
            return new RasDevice { Name = name };
        }
    }

    public class RasEntryOptions
    {
        public bool IPv6RemoteDefaultGateway { get; set; }
        public bool ModemLights { get; set; }
        public bool PreviewDomain { get; set; }
        public bool PreviewUserPassword { get; set; }
        public bool ReconnectIfDropped { get; set; }
        public bool ShowDialingProgress { get; set; }
        public bool DoNotNegotiateMultilink { get; set; }
        public bool RemoteDefaultGateway { get; set; }
        public bool RequireMachineCertificates { get; set; }
        public bool RequireDataEncryption { get; set; }
    }

    public class RasNetworkProtocols
    {
        public bool IP { get; set; }
        public bool IPv6 { get; set; }
        public bool Ipx { get; set; }
    }

    public class RasEntry
    {
        public RasEntry(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public string PhoneNumber { get; set; }
        public RasDevice Device { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasEntryType EntryType { get; set; }
        public RasFramingProtocol FramingProtocol { get; set; }
        public int CustomAuthKey { get; set; }
        public RasEncryptionType EncryptionType { get; set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();
        public RasNetworkProtocols NetworkProtocols { get; set; } = new RasNetworkProtocols();
    }

    public class RasEntryCollection
    {
        private readonly RasPhoneBook phoneBook;

        internal RasEntryCollection(RasPhoneBook phoneBook)
        {
            this.phoneBook = phoneBook;
        }

        /// <summary>
        /// Writes the entry as an INI section of a few fields, while DotRas stores it through the
        /// Windows RAS API with all its properties.
        /// </summary>
        public void Add(RasEntry entry)
        {
            if (phoneBook.Path == null)
                throw new InvalidOperationException("The phone book is not open.");
            string section = "[" + entry.Name + "]" + Environment.NewLine
                + "Type=" + entry.EntryType + Environment.NewLine
                + "PhoneNumber=" + entry.PhoneNumber + Environment.NewLine
                + "Device=" + entry.Device?.Name + Environment.NewLine
                + "VpnStrategy=" + entry.VpnStrategy + Environment.NewLine
                + "IpPrioritizeRemote=" + (entry.Options.RemoteDefaultGateway ? 1 : 0) + Environment.NewLine
                + "RequireDataEncryption=" + (entry.Options.RequireDataEncryption ? 1 : 0) + Environment.NewLine
                + "RequireMachineCertificates=" + (entry.Options.RequireMachineCertificates ? 1 : 0) + Environment.NewLine
                + Environment.NewLine;
            File.AppendAllText(phoneBook.Path, section);
        }
    }

    public class RasPhoneBook : IDisposable
    {
        public RasPhoneBook()
        {
            Entries = new RasEntryCollection(this);
        }

        public string Path { get; private set; }

        public RasEntryCollection Entries { get; private set; }

        public void Open(string phoneBookPath)
        {
            if (!File.Exists(phoneBookPath))
                File.WriteAllText(phoneBookPath, "");
            Path = phoneBookPath;
        }

        public void Dispose()
        {
            Path = null;
        }

        internal static bool HasEntry(string path, string entryName)
        {
            return File.Exists(path) && File.ReadAllLines(path).Any(line => line.Trim() == "[" + entryName + "]");
        }
    }

    public class RasHandle
    {
        public bool IsClosed { get; internal set; }

        public bool IsInvalid { get; internal set; }
    }

    public class RasDialer
    {
        public string EntryName { get; set; }

        public string PhoneBookPath { get; set; }

        public string PhoneNumber { get; set; }

        public NetworkCredential Credentials { get; set; }

        /// <summary>
        /// Credentials and PhoneNumber are ignored here, while DotRas passes them to Windows RAS
        /// for the dial.
        /// </summary>
        public RasHandle Dial()
        {
            // RAS answers ERROR_CANNOT_FIND_PHONEBOOK_ENTRY (623) when the entry is not there.
            if (PhoneBookPath == null || !RasPhoneBook.HasEntry(PhoneBookPath, EntryName))
                throw new InvalidOperationException("RAS error 623: the phone book entry " + EntryName + " was not found.");
            var connection = new RasConnection(EntryName, new RasHandle());
            lock (RasConnection.Active)
                RasConnection.Active.Add(connection);
            return connection.Handle;
        }
    }

    public class RasConnection
    {
        internal static readonly List<RasConnection> Active = new List<RasConnection>();

        internal RasConnection(string entryName, RasHandle handle)
        {
            EntryName = entryName;
            Handle = handle;
        }

        public string EntryName { get; private set; }

        internal RasHandle Handle { get; private set; }

        /// <summary>
        /// Lists only the connections this stub dialled in this process, while DotRas returns every
        /// active RAS connection on the machine.
        /// </summary>
        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (Active)
                return Active.ToList().AsReadOnly();
        }

        /// <summary>
        /// Only drops the connection from the list and marks its handle closed, while DotRas hangs
        /// up the RAS connection through Windows.
        /// </summary>
        public void HangUp()
        {
            lock (Active)
                Active.Remove(this);
            Handle.IsClosed = true;
        }
    }
}
