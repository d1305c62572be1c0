/*
 * Holds the OPC UA server driver settings; the constructor sets the same defaults that the
 * DefaultValue attributes declare. The driver builds its endpoint URI from SchemaDescription, Port
 * and OpcServiceName, and uses Namespace as the server's application URI.
 */
using System.ComponentModel;
using Lorvinor.Elvis.Core;

namespace Lorvinor.Elvis.OpcUa
{
    public class OpcUaServerProcessDriverConfiguration : ProcessDriverConfiguration
    {
        public OpcUaServerProcessDriverConfiguration()
        {
            UpdateRate = 1000;
            Port = Constants.DefaultOpcPort;
            Schema = OpcUaSchemes.tcp;
            Namespace = Constants.Namespace;
            NodesFolderName = Constants.NodesFolderName;
            ReverseByteOrder = false;
        }

        [DefaultValue(OpcUaSchemes.tcp)]
        public OpcUaSchemes Schema { get; set; }

        /// <summary>
        /// Browsable false hides this derived value from property grids.
        /// </summary>
        [Browsable(false)]
        public string SchemaDescription
        {
            get
            {
                var converter = new EnumDescriptionTypeConverter<OpcUaSchemes>();
                // The string comes from converting Schema with EnumDescriptionTypeConverter, so it
                // always follows Schema.
                return (string)converter.ConvertTo(Schema, typeof(string));
            }

            // Assignments are accepted but discarded.
            set { }
        }

        [DefaultValue(Constants.DefaultOpcPort)]
        public int Port { get; set; }

        [DefaultValue(1000)]
        public int UpdateRate { get; set; }

        /// <summary>
        /// UserName and UserPassword are null by default, so the driver starts without a login.
        /// </summary>
        [DefaultValue(null)]
        public string UserName { get; set; }

        [DefaultValue(null)]
        public string UserPassword { get; set; }

        /// <summary>
        /// When null or empty, the endpoint URI ends after the port.
        /// </summary>
        [DefaultValue(null)]
        public string OpcServiceName { get; set; }

        /// <summary>
        /// Must be an absolute URI, because the driver turns it into the server's ApplicationUri.
        /// </summary>
        [DefaultValue(Constants.Namespace)]
        public string Namespace { get; set; }

        [DefaultValue(Constants.NodesFolderName)]
        public string NodesFolderName { get; set; }

        [DefaultValue(false)]
        public bool ReverseByteOrder { get; set; }
    }
}
