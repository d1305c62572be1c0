/*
 * Lists the calendar windows a trend item can compute consumption over.
 */
namespace Lorvinor.Elvis.ConsumptionReportDispatch
{
    public enum PeriodType
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        Yearly = 3,
    }
}
