// Stand-in for the OPC UA SDK Opc.UaFx, which NuGet does not serve here: an in-process address space
// with no network, holding only the members that Lorvinor.Elvis.OpcUa calls, and a small in-process
// OpcClient that plays a client's writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Opc.UaFx.Server;
using Opc.UaFx.Server.Configuration;

namespace Opc.UaFx
{
    /// <summary>A namespace URI together with its index in a server's namespace table.</summary>
    public class OpcNamespace
    {
        public OpcNamespace(string value, int index)
        {
            Value = value;
            Index = index;
        }

        public string Value { get; }
        public int Index { get; internal set; }

        public OpcName GetName(string name) => new OpcName(name, this);
    }

    /// <summary>A node name, optionally bound to a namespace.</summary>
    public class OpcName
    {
        public OpcName(string value, OpcNamespace ns = null)
        {
            Value = value;
            Namespace = ns;
        }

        public string Value { get; }
        public OpcNamespace Namespace { get; }
    }

    /// <summary>A node id: a string or numeric identifier within a namespace index.</summary>
    public class OpcNodeId
    {
        private readonly OpcNamespace _namespace;

        public OpcNodeId(string value, int namespaceIndex)
        {
            Value = value;
            NamespaceIndex = namespaceIndex;
        }

        public OpcNodeId(uint value, int namespaceIndex)
        {
            Value = value;
            NamespaceIndex = namespaceIndex;
        }

        internal OpcNodeId(string value, OpcNamespace ns) : this(value, ns == null ? 0 : ns.Index)
        {
            _namespace = ns;
        }

        /// <summary>The identifier: a string or a uint.</summary>
        public object Value { get; }
        public string ValueAsString => Convert.ToString(Value, CultureInfo.InvariantCulture);
        public int NamespaceIndex { get; }

        /// <summary>The namespace; its Value is null when the id was not made from a known namespace.</summary>
        public OpcNamespace Namespace => _namespace ?? new OpcNamespace(null, NamespaceIndex);

        /// <summary>Parses "ns=2;s=Temp", "s=Temp", "i=85" or "ns=0;i=85"; throws FormatException otherwise.</summary>
        public static OpcNodeId Parse(string text)
        {
            var rest = text;
            var namespaceIndex = 0;
            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                var separator = rest.IndexOf(';');
                if (separator < 0 || !int.TryParse(rest.Substring(3, separator - 3), NumberStyles.None, CultureInfo.InvariantCulture, out namespaceIndex))
                    throw new FormatException($"Invalid node id '{text}'.");
                rest = rest.Substring(separator + 1);
            }

            if (rest.StartsWith("s=", StringComparison.Ordinal))
                return new OpcNodeId(rest.Substring(2), namespaceIndex);
            if (rest.StartsWith("i=", StringComparison.Ordinal) && uint.TryParse(rest.Substring(2), NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                return new OpcNodeId(number, namespaceIndex);
            throw new FormatException($"Invalid node id '{text}'.");
        }

        public override bool Equals(object obj) => obj is OpcNodeId other && other.NamespaceIndex == NamespaceIndex && Equals(other.Value, Value);

        public override int GetHashCode() => HashCode.Combine(NamespaceIndex, Value);

        /// <summary>OPC UA text form, e.g. "ns=2;s=Temp" or "i=85"; namespace 0 is left out.</summary>
        public override string ToString()
        {
            var identifier = (Value is string ? "s=" : "i=") + ValueAsString;
            return NamespaceIndex == 0 ? identifier : $"ns={NamespaceIndex};{identifier}";
        }
    }

    /// <summary>A server's namespace table; index 0 is the standard OPC UA namespace.</summary>
    public class OpcReadOnlyNamespaceCollection
    {
        private readonly List<OpcNamespace> _namespaces = new List<OpcNamespace>();

        internal OpcReadOnlyNamespaceCollection()
        {
            Add("http://opcfoundation.org/UA/");
        }

        /// <summary>The index of the namespace URI, or -1 when it is not in the table.</summary>
        public int ResolveIndex(string value) => _namespaces.FindIndex(ns => string.Equals(ns.Value, value, StringComparison.Ordinal));

        /// <summary>The namespace URI at the index, or null when there is none.</summary>
        public string ResolveValue(int index) => index >= 0 && index < _namespaces.Count ? _namespaces[index].Value : null;

        internal int Add(string value)
        {
            var index = ResolveIndex(value);
            if (index > -1)
                return index;
            _namespaces.Add(new OpcNamespace(value, _namespaces.Count));
            return _namespaces.Count - 1;
        }
    }

    /// <summary>A node of the address space.</summary>
    public interface IOpcNode
    {
        OpcNodeId Id { get; }
        OpcName Name { get; }
    }

    /// <summary>Base of all nodes; a node made with a parent adds itself to the parent's children.</summary>
    public abstract class OpcNode : IOpcNode
    {
        private readonly List<OpcNode> _children = new List<OpcNode>();

        protected OpcNode(OpcNode parent, OpcName name, OpcNodeId id)
        {
            Name = name;
            Id = id;
            parent?._children.Add(this);
        }

        public OpcNodeId Id { get; }
        public OpcName Name { get; }
        public IReadOnlyList<OpcNode> Children => _children;
    }

    /// <summary>A folder; its id is the name as a string id in the name's namespace.</summary>
    public class OpcFolderNode : OpcNode
    {
        public OpcFolderNode(OpcName name) : base(null, name, new OpcNodeId(name.Value, name.Namespace))
        {
        }
    }

    /// <summary>Which attributes of a node a change touched.</summary>
    [Flags]
    public enum OpcNodeChanges
    {
        None = 0,
        Value = 1,
    }

    /// <summary>Tells the handlers of AfterApplyChanges what changed.</summary>
    public class OpcNodeChangesEventArgs : EventArgs
    {
        public OpcNodeChangesEventArgs(OpcNodeChanges changes)
        {
            Changes = changes;
        }

        public OpcNodeChanges Changes { get; }

        /// <summary>True when any of the given flags is among the changes.</summary>
        public bool IsChangeOf(OpcNodeChanges changes) => (Changes & changes) != 0;
    }

    /// <summary>A variable node holding a value; setting Value from code raises no event.</summary>
    public abstract class OpcDataVariableNode : OpcNode
    {
        protected OpcDataVariableNode(OpcNode parent, string name, OpcNodeId id, Type dataType, object value)
            : base(parent, new OpcName(name, id.Namespace), id)
        {
            DataType = dataType;
            Value = value;
        }

        public Type DataType { get; }
        public object Value { get; set; }

        /// <summary>Raised after a client write has been applied to the node.</summary>
        public event EventHandler<OpcNodeChangesEventArgs> AfterApplyChanges;

        /// <summary>Applies a client write: stores the value and raises AfterApplyChanges.</summary>
        internal bool ApplyClientWrite(object value)
        {
            // A value of another type is converted to the node's data type, as the server does.
            if (value != null && !DataType.IsInstanceOfType(value))
                value = Convert.ChangeType(value, DataType, CultureInfo.InvariantCulture);
            Value = value;
            AfterApplyChanges?.Invoke(this, new OpcNodeChangesEventArgs(OpcNodeChanges.Value));
            return true;
        }
    }

    /// <summary>A variable node of data type T.</summary>
    public class OpcDataVariableNode<T> : OpcDataVariableNode
    {
        public OpcDataVariableNode(OpcNode parent, string name, OpcNodeId id) : this(parent, name, id, default(T))
        {
        }

        public OpcDataVariableNode(OpcNode parent, string name, OpcNodeId id, T value) : base(parent, name, id, typeof(T), value)
        {
        }
    }

    /// <summary>Well-known node ids of the standard namespace.</summary>
    public static class OpcObjectTypes
    {
        public static readonly OpcNodeId ObjectsFolder = new OpcNodeId(85u, 0);
    }

    /// <summary>How endpoint messages are secured.</summary>
    public enum OpcSecurityMode
    {
        SignAndEncrypt,
    }

    /// <summary>The algorithm of an endpoint policy.</summary>
    public enum OpcSecurityAlgorithm
    {
        Basic256Sha256,
    }

    /// <summary>An endpoint security policy: a mode and an algorithm.</summary>
    public class OpcSecurityPolicy
    {
        public OpcSecurityPolicy(OpcSecurityMode mode, OpcSecurityAlgorithm algorithm)
        {
            Mode = mode;
            Algorithm = algorithm;
        }

        public OpcSecurityMode Mode { get; }
        public OpcSecurityAlgorithm Algorithm { get; }
    }

    /// <summary>Creates and loads application certificates.</summary>
    public static class OpcCertificateManager
    {
        /// <summary>A self-signed RSA certificate with private key, CN = ApplicationName and the ApplicationUri as SAN URI.</summary>
        public static X509Certificate2 CreateCertificate(OpcServer server)
        {
            var applicationUri = server.ApplicationUri ?? server.Address;
            var subject = new X500DistinguishedNameBuilder();
            subject.AddCommonName(string.IsNullOrEmpty(server.ApplicationName) ? applicationUri.Host : server.ApplicationName);
            var alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddUri(applicationUri);

            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest(subject.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, true));
            request.CertificateExtensions.Add(alternativeNames.Build());

            var now = DateTimeOffset.UtcNow;
            using var created = request.CreateSelfSigned(now, now.AddYears(5));
            // Round trip through PFX so the returned certificate owns its private key.
            return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
        }

        /// <summary>Loads a PFX (without password) or a DER/PEM certificate file.</summary>
        public static X509Certificate2 LoadCertificate(string path)
        {
            return X509Certificate2.GetCertContentType(path) == X509ContentType.Pkcs12
                ? X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable)
                : X509CertificateLoader.LoadCertificateFromFile(path);
        }
    }

    /// <summary>Plays a client in process: connects to a started OpcServer by its endpoint URI and reads or writes nodes.</summary>
    public class OpcClient
    {
        private OpcServer _server;

        public OpcClient(string serverAddress) : this(new Uri(serverAddress))
        {
        }

        public OpcClient(Uri serverAddress)
        {
            ServerAddress = serverAddress;
        }

        public Uri ServerAddress { get; }

        /// <summary>Throws InvalidOperationException when no started server has the endpoint URI.</summary>
        public void Connect()
        {
            _server = OpcServer.FindStarted(ServerAddress)
                ?? throw new InvalidOperationException($"No started OPC UA server at {ServerAddress}.");
        }

        /// <summary>Writes a variable node ("ns=2;s=ADDRESS") and raises its AfterApplyChanges; false when there is no such variable node.</summary>
        public bool WriteNode(string nodeId, object value) => ConnectedServer().FindNode(OpcNodeId.Parse(nodeId)) is OpcDataVariableNode node && node.ApplyClientWrite(value);

        /// <summary>The value of a variable node, or null when there is no such node.</summary>
        public object ReadNode(string nodeId) => (ConnectedServer().FindNode(OpcNodeId.Parse(nodeId)) as OpcDataVariableNode)?.Value;

        private OpcServer ConnectedServer()
        {
            if (_server == null || _server.State != OpcServerState.Started)
                throw new InvalidOperationException($"Not connected to a started OPC UA server at {ServerAddress}.");
            return _server;
        }
    }
}

namespace Opc.UaFx.Server
{
    /// <summary>The life cycle state of an OpcServer.</summary>
    public enum OpcServerState
    {
        Created,
        Started,
        Stopped,
    }

    /// <summary>Collects the references that CreateNodes adds from its nodes to existing nodes.</summary>
    public class OpcNodeReferenceCollection
    {
        private readonly List<KeyValuePair<IOpcNode, OpcNodeId>> _references = new List<KeyValuePair<IOpcNode, OpcNodeId>>();

        public void Add(IOpcNode node, OpcNodeId targetId) => _references.Add(new KeyValuePair<IOpcNode, OpcNodeId>(node, targetId));
    }

    /// <summary>Base of node managers: owns one namespace and creates its nodes when the server starts.</summary>
    public abstract class OpcNodeManager
    {
        protected OpcNodeManager(string namespaceUri)
        {
            DefaultNamespace = new OpcNamespace(namespaceUri, -1);
        }

        /// <summary>The manager's namespace; its Index is -1 until the server starts.</summary>
        public OpcNamespace DefaultNamespace { get; }
        public int DefaultNamespaceIndex => DefaultNamespace.Index;

        protected virtual IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references) => Enumerable.Empty<IOpcNode>();

        internal IEnumerable<IOpcNode> CreateNodesFor(OpcNodeReferenceCollection references) => CreateNodes(references);
    }

    /// <summary>An in-process server: Start builds the manager's node tree and makes it reachable for OpcClient.</summary>
    public class OpcServer
    {
        private static readonly Dictionary<string, OpcServer> Started = new Dictionary<string, OpcServer>();

        private List<IOpcNode> _nodes = new List<IOpcNode>();

        public OpcServer(string address, OpcNodeManager manager)
        {
            Address = new Uri(address);
            DefaultNodeManager = manager;
        }

        public Uri Address { get; }
        public OpcNodeManager DefaultNodeManager { get; }
        public OpcReadOnlyNamespaceCollection Namespaces { get; } = new OpcReadOnlyNamespaceCollection();
        public OpcServerState State { get; private set; } = OpcServerState.Created;
        public OpcServerSecurity Security { get; } = new OpcServerSecurity();
        public OpcCertificateStores CertificateStores { get; } = new OpcCertificateStores();
        public string ApplicationName { get; set; }
        public Uri ApplicationUri { get; set; }
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// Gives the manager its namespace index, builds its node tree and makes the server reachable
        /// for OpcClient; throws InvalidOperationException when another server is started at the address.
        /// </summary>
        public void Start()
        {
            if (Started.ContainsKey(Address.AbsoluteUri))
                throw new InvalidOperationException($"A server is already started at {Address}.");
            DefaultNodeManager.DefaultNamespace.Index = Namespaces.Add(DefaultNodeManager.DefaultNamespace.Value);
            _nodes = DefaultNodeManager.CreateNodesFor(new OpcNodeReferenceCollection()).ToList();
            Started[Address.AbsoluteUri] = this;
            State = OpcServerState.Started;
        }

        public void Stop()
        {
            if (State == OpcServerState.Started)
                Started.Remove(Address.AbsoluteUri);
            State = OpcServerState.Stopped;
        }

        internal static OpcServer FindStarted(Uri address)
        {
            return Started.TryGetValue(address.AbsoluteUri, out var server) ? server : null;
        }

        internal OpcNode FindNode(OpcNodeId id)
        {
            var pending = new Stack<OpcNode>(_nodes.OfType<OpcNode>());
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (node.Id.Equals(id))
                    return node;
                foreach (var child in node.Children)
                    pending.Push(child);
            }

            return null;
        }
    }
}

namespace Opc.UaFx.Server.Configuration
{
    /// <summary>The server's security settings, kept as set.</summary>
    public class OpcServerSecurity
    {
        public OpcUserNameAcl UserNameAcl { get; } = new OpcUserNameAcl();
        public List<OpcSecurityPolicy> EndpointPolicies { get; } = new List<OpcSecurityPolicy>();
    }

    /// <summary>User name and password entries; the stand-in only keeps them.</summary>
    public class OpcUserNameAcl
    {
        private readonly Dictionary<string, string> _entries = new Dictionary<string, string>();

        public bool IsEnabled { get; set; }

        public void AddEntry(string userName, string password) => _entries[userName] = password;
    }

    /// <summary>The four certificate stores; AutoCreateCertificate is only kept, the stand-in never creates one itself.</summary>
    public class OpcCertificateStores
    {
        public OpcCertificateStore ApplicationStore { get; } = new OpcCertificateStore();
        public OpcCertificateStore RejectedStore { get; } = new OpcCertificateStore();
        public OpcCertificateStore TrustedIssuerStore { get; } = new OpcCertificateStore();
        public OpcCertificateStore TrustedPeerStore { get; } = new OpcCertificateStore();
        public bool AutoCreateCertificate { get; set; }
    }

    /// <summary>A certificate store kept in memory; Path is only kept, nothing is written to disk.</summary>
    public class OpcCertificateStore
    {
        private readonly List<X509Certificate2> _certificates = new List<X509Certificate2>();

        public string Path { get; set; }

        /// <summary>Compares by thumbprint.</summary>
        public bool Contains(X509Certificate2 certificate) => _certificates.Any(c => string.Equals(c.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase));

        public void Add(X509Certificate2 certificate)
        {
            if (!Contains(certificate))
                _certificates.Add(certificate);
        }
    }
}
