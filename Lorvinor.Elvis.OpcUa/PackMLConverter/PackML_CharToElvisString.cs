/*
 * Turns one input byte into a one-character string by ASCII decoding; bytes above 127 decode to
 * '?'.
 */
using Lorvinor.Elvis.CustomBehaviour;

namespace Lorvinor.Elvis.OpcUa.PackMLConverter
{
    [ActiveItem]
    public class PackML_CharToElvisString
    {
        [Input]
        public byte PackMLChar { get; set; }

        [Output]
        public string ElvisString { get; set; }

        public void Execute(ICustomItemCallContext context)
        {
            var bytes = new[] { PackMLChar };
            var chars = System.Text.Encoding.ASCII.GetChars(bytes);
            ElvisString = new string(chars);
        }
    }
}
