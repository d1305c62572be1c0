/*
 * Builds a DateTime from an 8-byte input, reading year, month, day, hour, minute, second and
 * millisecond from bytes 0 to 6.
 */
using System;
using Lorvinor.Elvis.CustomBehaviour;

namespace Lorvinor.Elvis.OpcUa.PackMLConverter
{
    [ActiveItem]
    public class PackML_DTToElvisDateTime
    {
        [Input]
        public byte[] PackML_DT { get; set; }

        [Output]
        public DateTime ElvisDateTime { get; set; }

        public void Execute(ICustomItemCallContext context)
        {
            // Null input or any length other than 8 leaves ElvisDateTime unchanged.
            if (PackML_DT == null || PackML_DT.Length != 8) return;
            // Values of 90 and above fall in the 1900s and lower ones in the 2000s: 95 gives 1995,
            // 23 gives 2023.
            var year = PackML_DT[0] >= 90 ? 1900 + PackML_DT[0] : 2000 + PackML_DT[0];
            var month = PackML_DT[1];
            var day = PackML_DT[2];
            var hour = PackML_DT[3];
            var minute = PackML_DT[4];
            var second = PackML_DT[5];
            var millisecond = PackML_DT[6];

            // Out-of-range parts, such as month 13, make the DateTime constructor throw
            // ArgumentOutOfRangeException.
            ElvisDateTime = new DateTime(year, month, day, hour, minute, second, millisecond);
        }
    }
}
