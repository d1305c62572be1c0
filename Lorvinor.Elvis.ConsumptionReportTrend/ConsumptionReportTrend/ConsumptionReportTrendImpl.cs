/*
 * Computes consumption for the configured period and for the period before it, then publishes both
 * results on the item. Execute takes the history and input references from the linked report and
 * asks GetPeriod for two windows from one clock reading. It fetches a snapshot array for each
 * window and stores each snapshot's first value into Snapshot and PreSnapshot. GetPeriod builds
 * local calendar windows that end at 23:59:59.
 */
using Lorvinor.Elvis.ConsumptionReportDispatch;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.Server;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorvinor.Elvis.ConsumptionReportTrend
{
    public class ConsumptionReportTrendImpl : ItemImpl<ConsumptionReportTrend>
    {
        internal ConsumptionReportTrendImpl(Item item) : base((ConsumptionReportTrend)item)
        {
        }

        public override bool Execute(Property prop, int index, bool byChange, ChangeRecord change, object client, bool itemIsEnabled)
        {
            try
            {
                Log.Info("Execute called.");

                Core.ConsumptionReport consumptionReport = Item.ConsumptionReport;
                // Both arrays are projected from the same HistoryReferences sequence, so index i
                // in each refers to the same entry.
                string[] historyReferences = consumptionReport.HistoryReferences.Select(g => g.History).ToArray();
                string[] inputReferences = consumptionReport.HistoryReferences.Select(g => g.Input).ToArray();

                // One time for both windows, so the previous period always lies right before the
                // last one.
                DateTime now = DateTime.Now;
                Tuple<DateTime, DateTime> period = GetPeriod(now, false);
                Log.Info($"Getting snapshot with historiesCount={historyReferences.Length}, valuesCount={inputReferences.Length}, start={period.Item1}, end={period.Item2}");
                HistorySnapshot[] snapshots = consumptionReport.GetConsumption(historyReferences, inputReferences, period.Item1, period.Item2);

                period = GetPeriod(now, true);
                Log.Info($"Getting pre snapshot with historiesCount={historyReferences.Length}, valuesCount={inputReferences.Length}, start={period.Item1}, end={period.Item2}");
                HistorySnapshot[] preSnapshots = consumptionReport.GetConsumption(historyReferences, inputReferences, period.Item1, period.Item2);

                Log.Info($"Outputs set: snapshots={snapshots.Length}, pre-snapshots={preSnapshots.Length}");

                var list = new List<object>(snapshots.Length);
                foreach (var snapshot in snapshots)
                    list.Add(snapshot.Values == null ? 0 : snapshot.Values[0]);
                Item.Snapshot = list.ToArray();
                list = new List<object>(preSnapshots.Length);
                foreach (var snapshot in preSnapshots)
                    list.Add(snapshot.Values == null ? 0 : snapshot.Values[0]);
                Item.PreSnapshot = list.ToArray();

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("", ex);
                throw;
            }
        }

        private static readonly IElvisLog Log = ElvisLogManager.GetLogger(typeof(ConsumptionReportTrendImpl));

        private Tuple<DateTime, DateTime> GetPeriod(DateTime time, bool prePeriod)
        {
            DateTime start = DateTime.MinValue;
            DateTime end = DateTime.MaxValue;

            switch (Item.Period)
            {
                case PeriodType.Daily:
                    // Daily covers all of the previous day: a call on day D gives D-1 from 00:00
                    // to 23:59:59, and the pre-period gives D-2.
                    start = time - TimeSpan.FromDays(1);
                    start = new DateTime(start.Year, start.Month, start.Day);
                    end = new DateTime(start.Year, start.Month, start.Day, 23, 59, 59);
                    if (prePeriod)
                    {
                        TimeSpan timeShift = TimeSpan.FromDays(1);
                        start = start - timeShift;
                        end = end - timeShift;
                    }
                    break;
                case PeriodType.Weekly:
                    // Converts DayOfWeek, where Sunday is 0, into days since Monday: Sunday gives
                    // 6, Monday 0, Wednesday 2.
                    int daysSinceMonday = ((int)time.DayOfWeek + 6) % 7;
                    // Steps back to this week's Monday and then a further 7 days, giving the last
                    // full Monday-to-Sunday week; on a Wednesday, start falls 9 days earlier.
                    start = time.AddDays(-daysSinceMonday - 7); // assuming monday is the first day of the week
                    start = new DateTime(start.Year, start.Month, start.Day);
                    end = new DateTime(start.Year, start.Month, start.Day, 23, 59, 59).AddDays(6);
                    if (prePeriod)
                    {
                        TimeSpan timeShift = TimeSpan.FromDays(7);
                        start = start - timeShift;
                        end = end - timeShift;
                    }
                    break;

                case PeriodType.Monthly:
                    // Subtracting the day of the month lands on the previous month's last day: on
                    // 15 March this is the end of February, and the pre-period steps back again to
                    // 31 January.
                    end = time.AddDays(-time.Day);
                    end = new DateTime(end.Year, end.Month, end.Day, 23, 59, 59);
                    if (prePeriod)
                        end = end.AddDays(-end.Day);
                    start = new DateTime(end.Year, end.Month, 1);
                    break;

                case PeriodType.Yearly:
                    // Subtracting DayOfYear gives 31 December of last year; the pre-period keeps
                    // that day but takes the year before.
                    end = time.AddDays(-time.DayOfYear);
                    int year = prePeriod ? end.Year - 1 : end.Year;
                    end = new DateTime(year, end.Month, end.Day, 23, 59, 59);
                    start = new DateTime(end.Year, 1, 1);
                    break;
                // An unknown period keeps MinValue and MaxValue as bounds.
                default:
                    Log.Error("Unexpected period type.");
                    break;
            }

            // Both bounds are built as local times and converted to UTC only here, so each window
            // follows local midnight.
            return Tuple.Create(start.ToUniversalTime(), end.ToUniversalTime());
        }
    }
}
