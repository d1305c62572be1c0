/*
 * Runs an OPC UA server as an Elvis process driver and passes values between OPC UA nodes and
 * Elvis datapoints. Open must run first: it builds the endpoint URI from the configuration,
 * creates the ElvisNodeManager and OpcServer, adds the user ACL, the security policy and the
 * certificate, then starts the server. AsyncReadValue and AsyncWriteValue use _server, which only
 * Open assigns, and go through the server's default node manager. Each read, write and
 * ApplyValueChanges call reports its value back to Elvis through OnProcessValueReceived. Close
 * stops the server and also works if Open never created one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.OpcUa.Properties;
using Lorvinor.Elvis.Server;
using Opc.UaFx;
using Opc.UaFx.Server;

namespace Lorvinor.Elvis.OpcUa
{
    [ConfigObjectType(typeof(OpcUaServerProcessDriverConfiguration))]
    [LicensedComponent('E', true)]
    [DisplayName("OpcUaServer")]
    public class OpcUaServerProcessDriver : AsyncProcessDriver
    {
        #region Variables

        private static readonly IElvisLog Log = ElvisLogManager.GetLogger(typeof(OpcUaServerProcessDriver));
        private readonly Dictionary<string, List<Datapoint>> _nodes = new Dictionary<string, List<Datapoint>>();

        private OpcReadOnlyNamespaceCollection _namespaces;
        private OpcServer _server;
        private string _serverName;

        private ElvisNodeManager _elvisNodeManager;

        #endregion

        #region Properties

        private OpcReadOnlyNamespaceCollection Namespaces => _namespaces ?? (_namespaces = _server.Namespaces);

        /// <summary>
        /// Gets the OpcUaServer driver configuration object
        /// </summary>
        public new OpcUaServerProcessDriverConfiguration ConfigObject
        {
            // The cast throws InvalidCastException if the base configuration object is of any
            // other type.
            get { return (OpcUaServerProcessDriverConfiguration)base.ConfigObject; }
        }

        private string ServerName
        {
            get
            {
                // The host name is looked up once and then cached, so every later use of
                // ServerName returns the same string.
                if (string.IsNullOrEmpty(_serverName))
                    _serverName = Dns.GetHostName();

                return _serverName;
            }
        }

        #endregion


        #region AsyncProcessDriver

        /// <inheritdoc/>
        public override void Open()
        {
            OpcUaLicenceManagement.ActivateLicenceKey();

            // A login is only checked when both user name and password are set; otherwise the
            // server starts without a user-name ACL.
            if (RequiresLogin && !ValidateUser(ConfigObject.UserName, ConfigObject.UserPassword))
                throw new InvalidOperationException(Resources.NoValidUserDefined);

            var serverUri = string.IsNullOrEmpty(ConfigObject.OpcServiceName)
                ? $"{ConfigObject.SchemaDescription}://{ServerName}:{ConfigObject.Port}"
                : $"{ConfigObject.SchemaDescription}://{ServerName}:{ConfigObject.Port}/{ConfigObject.OpcServiceName}";

            Log.Info("Server will be started on endpoint " + serverUri + ".");

            try
            {
                // The node manager is given this driver and is also the object that NodeManager
                // later casts back from _server.DefaultNodeManager.
                _elvisNodeManager = new ElvisNodeManager(this);
                _server = new OpcServer(serverUri, _elvisNodeManager);

                if (RequiresLogin)
                {
                    // The ACL is enabled with one entry, holding the configured credentials.
                    _server.Security.UserNameAcl.IsEnabled = true;
                    _server.Security.UserNameAcl.AddEntry(ConfigObject.UserName,
                        ConfigObject.UserPassword);
                }

                // set up security stuff
                InitializeSecurityPolicies();
                // Security policies and certificates are set before Start so that the server
                // starts with them.
                InitializeCertificateStore();

                // all initialized, start server
                _server.Start();

                // Status true is reported only after Start has returned without an exception.
                OnStatusChanged(new StatusChangedEventArgs(true));
                Log.Info("Open state changed.");
            }
            catch (Exception ex)
            {
                // The failure is logged and reported as status false with the exception text, then
                // rethrown so the caller also sees it; _server stays assigned, so Close can still
                // stop it.
                Log.Error(ex);
                OnStatusChanged(new StatusChangedEventArgs(false, ex.ToString()));
                throw;
            }
        }

        private void InitializeSecurityPolicies()
        {
            // add a single endpoint policy which encrypts and signs customer
            //  communications with basic256sha256 algorithm
            Log.Info("Add policy sing and encrypt, algorithm basic256sha256");
            // Only one endpoint policy is added, so every client must sign and encrypt with
            // Basic256Sha256.
            _server.Security.EndpointPolicies.Add(
                new OpcSecurityPolicy(OpcSecurityMode.SignAndEncrypt, OpcSecurityAlgorithm.Basic256Sha256));
        }

        /// <summary>
        /// Sets the application identity, picks a store root by how the process runs, then loads
        /// the server certificate from the application store or creates a self-signed one.
        /// </summary>
        private void InitializeCertificateStore()
        {
            var appName = Constants.ServerAppName;
            _server.ApplicationName = appName;
            // The Uri constructor throws UriFormatException if the configured namespace is not an
            // absolute URI.
            _server.ApplicationUri = new Uri(ConfigObject.Namespace);

            // Environment.UserInteractive is false when the process runs as a service, so the
            // ProgramData root is used there and the LocalApplicationData root otherwise.
            var storeBasePath = Environment.UserInteractive
                ? Constants.CertificateStoreBasePath
                : Constants.CertificateStoreBasePathService;

            // Setup the application store paths.
            _server.CertificateStores.ApplicationStore.Path = storeBasePath + "\\" + appName + "\\App Certificates";
            // For a service this gives %ProgramData%\Lorvinor.Elvis.OpcUaServer\Rejected
            // Certificates.
            _server.CertificateStores.RejectedStore.Path = storeBasePath + "\\" + appName + "\\Rejected Certificates";
            _server.CertificateStores.TrustedIssuerStore.Path =
                storeBasePath + "\\" + appName + "\\Trusted Issuer Certificates";
            _server.CertificateStores.TrustedPeerStore.Path =
                storeBasePath + "\\" + appName + "\\Trusted Peer Certificates";

            var cs = _server.CertificateStores;
            Log.Info($"Certificate stores initialized: {Environment.NewLine}" +
                     $"  Application Store: {cs.ApplicationStore.Path}{Environment.NewLine}" +
                     $"  Rejected Store: {cs.RejectedStore.Path}{Environment.NewLine}" +
                     $"  Trusted Issuer Store: {cs.TrustedIssuerStore.Path}{Environment.NewLine}" +
                     $"  Trusted Peer Store: {cs.TrustedPeerStore.Path}");
            // Automatic creation is turned off because the steps below decide whether to load or
            // create the certificate.
            _server.CertificateStores.AutoCreateCertificate = false;

            X509Certificate2 cert;
            // The certificate file is looked for directly inside the application store folder.
            var serverCertFile =
                Path.Combine(_server.CertificateStores.ApplicationStore.Path, Constants.ServerCertificateFileName);
            if (File.Exists(serverCertFile))
            {
                Log.Info("Use certificate from application store path.");
                cert = OpcCertificateManager.LoadCertificate(serverCertFile);
            }
            else
            {
                Log.Info("Create self signed certificate.");
                // Without a certificate file, a new self-signed certificate is created for this
                // server.
                cert = OpcCertificateManager.CreateCertificate(_server);
            }

            _server.Certificate = cert;
            // The certificate is added only if the store lacks it, so a loaded certificate is not
            // stored twice.
            if (!_server.CertificateStores.ApplicationStore.Contains(cert))
            {
                Log.Info("Save certificate to application store.");
                _server.CertificateStores.ApplicationStore.Add(cert);
            }
        }

        /// <inheritdoc/>
        public override void AsyncReadValue(string address, DatapointType datapointType)
        {
            // While the server is not started, the read is only logged and no value event is
            // raised.
            if (_server.State != OpcServerState.Started)
            {
                Log.Debug(
                    $"AsyncReadValue status is not OpcServerState.Started. It is {_server.State} instead.");
                return;
            }

            // The current node value is read through the node manager and reported as a read
            // request.
            var value = NodeManager.GetValue(address);
            Log.Debug($"AsyncReadValue from address: {address}, value: {value}.");

            var pvri = new ProcessValueReceiveInfo(address, value, null, DebugProcessPortEventType.ReadRequestReceived);
            var pvre = new ProcessValueReceivedEventArgs(pvri);
            OnProcessValueReceived(pvre);
        }

        public override void AsyncWriteValue(string address, object value, DatapointType datapointType)
        {
            Log.Debug($"AsyncWriteValue to address: {address}, value: {value}.");

            // The byte order is inverted according to ReverseByteOrder before storing, and the
            // converted value is the one reported in the event.
            value = ValueHelper.InvertByteOrder(datapointType, value, ConfigObject.ReverseByteOrder);
            NodeManager.SetValue(address, value);

            var pvri = new ProcessValueReceiveInfo(address, value, null, DebugProcessPortEventType.WriteRequestFromServer);
            var pvre = new ProcessValueReceivedEventArgs(pvri);
            OnProcessValueReceived(pvre);
        }

        public override void Close()
        {
            // The null check lets Close run when Open never created the server.
            _server?.Stop();
            base.Close();
        }

        #endregion

        #region public methods


        /// <summary>
        /// Called with a changed node value; the datapoint type from the node manager selects the
        /// byte-order conversion, the same one AsyncWriteValue applies, before the value is
        /// reported with event type Unknown.
        /// </summary>
        public void ApplyValueChanges(string address, object value)
        {
            Log.Debug($"ApplyValueChanges on address: {address}, value: {value}.");

            var dpType = _elvisNodeManager.GetDatapointType(address);

            var pvri = new ProcessValueReceiveInfo(address, ValueHelper.InvertByteOrder(dpType, value, ConfigObject.ReverseByteOrder), null, DebugProcessPortEventType.Unknown);
            var pvre = new ProcessValueReceivedEventArgs(pvri);
            OnProcessValueReceived(pvre);
        }

        #endregion

        #region helper

        private bool RequiresLogin
        {
            get
            {
                // Both values must be non-empty; a user name without a password means no login.
                return !string.IsNullOrEmpty(ConfigObject.UserName) &&
                       !string.IsNullOrEmpty(ConfigObject.UserPassword);
            }
        }

        /// <summary>
        /// Works only because Open creates the server with an ElvisNodeManager as its node manager.
        /// </summary>
        private ElvisNodeManager NodeManager => (ElvisNodeManager)_server.DefaultNodeManager;

        #endregion
    }
}
