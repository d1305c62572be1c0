/*
 * Picks the endpoint scheme; each member carries its scheme text as a Description attribute.
 */
using System.ComponentModel;

namespace Lorvinor.Elvis.OpcUa
{
    [TypeConverter(typeof(EnumDescriptionTypeConverter<OpcUaSchemes>))]
    public enum OpcUaSchemes
    {
        [Description("opc.tcp")]
        tcp,
       
        [Description("https")] 
        https
    }
}
