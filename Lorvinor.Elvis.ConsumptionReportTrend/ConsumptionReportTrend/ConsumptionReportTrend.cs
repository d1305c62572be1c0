using System;
using System.Runtime.InteropServices;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.Server;

namespace Lorvinor.Elvis.ConsumptionReportTrend
{
    [Guid("7AF5337B-551A-4F9B-A0AF-CA24519137D6")]
    [LicensedComponent('D', false)]
    public partial class ConsumptionReportTrend : Core.Item
    {
    }
}
