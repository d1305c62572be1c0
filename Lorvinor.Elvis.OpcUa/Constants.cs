namespace Lorvinor.Elvis.OpcUa
{
    /// <summary>
    /// Constants used in the opc ua driver for elvis
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Application name of the opc ua server
        /// </summary>
        public const string ServerAppName = @"Lorvinor.Elvis.OpcUaServer";

        /// <summary>
        /// Default namespace when not defined in driver configuration
        /// </summary>
        public const string Namespace = @"http://opcserver.example/ElvisOpcUaServer";

        /// <summary>
        /// Default name for the folder node that represents the folder that contains the elvis nodes
        /// The point of this folder is to hide the generic namespaces ans folders as much as possible to the client.
        /// </summary>
        public const string NodesFolderName = "Datenpunkte";

        /// <summary>
        /// Default port of the opc ua server
        /// </summary>
        public const int DefaultOpcPort = 4840;

        /// <summary>
        /// Certificate store used when executed by the UI
        /// </summary>
        public const string CertificateStoreBasePath = @"%LocalApplicationData%";

        /// <summary>
        /// Certificate store used when executed as a service
        /// </summary>
        public const string CertificateStoreBasePathService = @"%ProgramData%";

        /// <summary>
        /// Filename of the server certificate
        /// </summary>
        public const string ServerCertificateFileName = "ElvisOpcServerCertificate.pfx";
    }
}
