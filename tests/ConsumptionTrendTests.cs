/*
 * Tests the two consumption trend items. The custom item trend runs through a call context with
 * Snapshot and PreSnapshot inputs, and the test reads its Consumptions and Differences outputs.
 * The report trend is added to a project, LoadComplete is called, and then a change of its refresh
 * property is applied. The report trend's period window is read by reflection from a non-public
 * method of its Impl; expected bounds are built in local time and compared in UTC. Log lines are
 * collected by a LogCapture opened after any setup whose messages must not count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Lorvinor.Elvis.ConsumptionReportDispatch;
using Lorvinor.Elvis.ConsumptionReportTrend;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.CustomItemConsumptionTrend;
using Xunit;

namespace PluginTests
{
    /// <summary>The consumption trends: the custom item CustomItemTrend and the report trend item ConsumptionReportTrend.</summary>
    public class ConsumptionTrendTests
    {
        /// <summary>
        /// Each call builds a new Project and call context, so between two calls only the item
        /// passed in carries over. The odd-snapshot test relies on this to see the outputs of an
        /// earlier run.
        /// </summary>
        private static IDictionary<string, object> RunTrend(CustomItemTrend item, object[] snapshot, object[] preSnapshot)
        {
            var inputs = new Dictionary<string, object> { ["Snapshot"] = snapshot, ["PreSnapshot"] = preSnapshot };
            return new CustomItemCallContext(new Project(true, null)).Run(item, inputs);
        }

        private static ConsumptionReportTrend AddTrend(Project project, string reference, PeriodType period)
        {
            var trend = new ConsumptionReportTrend { Name = "ReportTrend", ConsumptionReportReference = reference, Period = period };
            project.Add(trend);
            project.LoadComplete();
            return trend;
        }

        [Fact]
        public void CustomItemTrend_GivesPairConsumptions_AndDifferencesOfSharedMeters()
        {
            // Snapshot pairs give 25 − 10 = 15 and 4 − null = 4, so a null entry counts as zero.
            // PreSnapshot gives the single pair 12 − 0 = 12. Its one difference, 15 − 12 = 3,
            // covers only the meter that both lists hold.
            var outputs = RunTrend(new CustomItemTrend(), new object[] { 10.0, 25.0, null, 4.0 }, new object[] { 0.0, 12.0 });

            Assert.Equal(new[] { 15.0, 4.0 }, outputs["Consumptions"]);
            Assert.Equal(new[] { 3.0 }, outputs["Differences"]);
        }

        [Fact]
        public void CustomItemTrend_OddSnapshot_LogsError_AndKeepsBothOutputs()
        {
            var item = new CustomItemTrend();
            // This first run sets the outputs to 15 and 3, which the rejected three-entry run
            // below must leave in place.
            RunTrend(item, new object[] { 10.0, 25.0 }, new object[] { 0.0, 12.0 });
            // Opened after the first run, so only messages of the second run are captured.
            using var log = new LogCapture();

            var outputs = RunTrend(item, new object[] { 1.0, 2.0, 3.0 }, new object[] { 0.0, 1.0 });

            Assert.Contains("ERROR Snapshot list must not have an odd number of entries.", log.Lines);
            Assert.Equal(new[] { 15.0 }, outputs["Consumptions"]);
            Assert.Equal(new[] { 3.0 }, outputs["Differences"]);
        }

        [Fact]
        public void ReportTrend_Daily_SnapshotIsYesterday_PreSnapshotTheDayBefore_ZeroWithoutReadings()
        {
            var today = DateTime.Now.Date;
            var project = new Project(true, null);
            var report = new ConsumptionReport { Name = "ConsumptionReport" };
            report.HistoryReferences.Add(new HistoryReference { History = "Water", Input = "WaterMeter" });
            report.HistoryReferences.Add(new HistoryReference { History = "Gas", Input = "GasMeter" });
            // Water reads 50 and 70 two days ago, giving 20, and 100 and 130 yesterday, giving 30.
            // The 500 just after midnight today falls in neither day. Gas has only a reading from
            // today, so both its values are an integer zero rather than 0.0.
            report.AddReading("Water", today.AddDays(-2).AddHours(1), 50);
            report.AddReading("Water", today.AddDays(-2).AddHours(20), 70);
            report.AddReading("Water", today.AddDays(-1).AddHours(1), 100);
            report.AddReading("Water", today.AddDays(-1).AddHours(22), 130);
            report.AddReading("Water", today.AddMinutes(1), 500);
            report.AddReading("Gas", today.AddMinutes(1), 7);
            project.Add(report);
            var trend = AddTrend(project, report.Name, PeriodType.Daily);

            // Applying the refresh property (index -1, value true) is what makes the trend compute
            // Snapshot and PreSnapshot.
            project.ApplyChange(trend, ConsumptionReportTrend.RefreshOutputsProperty, -1, true);

            Assert.Equal(new object[] { 30.0, 0 }, trend.Snapshot);
            Assert.Equal(new object[] { 20.0, 0 }, trend.PreSnapshot);
        }

        /// <summary>
        /// Weeks run Monday to Sunday: the weekly rows' first time is a Sunday at 23:00, so that
        /// week is not over and the last full week ends the Sunday before. At 00:30 the next
        /// Monday, the week just ended becomes the last full one. The daily rows cross a leap day,
        /// and the last monthly row steps from March back over February to January.
        /// </summary>
        [Theory]
        [InlineData(PeriodType.Daily, "2028-03-01T10:00", false, "2028-02-29", "2028-02-29")]
        [InlineData(PeriodType.Daily, "2028-03-01T10:00", true, "2028-02-28", "2028-02-28")]
        [InlineData(PeriodType.Weekly, "2026-12-13T23:00", false, "2026-11-30", "2026-12-06")]
        [InlineData(PeriodType.Weekly, "2026-12-13T23:00", true, "2026-11-23", "2026-11-29")]
        [InlineData(PeriodType.Weekly, "2026-12-14T00:30", false, "2026-12-07", "2026-12-13")]
        [InlineData(PeriodType.Monthly, "2027-01-15T12:00", false, "2026-12-01", "2026-12-31")]
        [InlineData(PeriodType.Monthly, "2027-01-15T12:00", true, "2026-11-01", "2026-11-30")]
        [InlineData(PeriodType.Monthly, "2026-03-31T12:00", true, "2026-01-01", "2026-01-31")]
        [InlineData(PeriodType.Yearly, "2027-01-15T12:00", false, "2026-01-01", "2026-12-31")]
        [InlineData(PeriodType.Yearly, "2027-01-15T12:00", true, "2025-01-01", "2025-12-31")]
        public void ReportTrend_Period_IsLastFullPeriodOrTheOneBefore_InLocalTimeAsUtc(PeriodType period, string time, bool prePeriod, string firstDay, string lastDay)
        {
            var trend = AddTrend(new Project(true, null), null, period);
            // GetPeriod is a non-public instance method of Impl. It takes a local time and a flag
            // asking for the period before the last full one, and returns a Tuple of start and
            // end.
            var getPeriod = trend.Impl.GetType().GetMethod("GetPeriod", BindingFlags.Instance | BindingFlags.NonPublic);

            var window = (Tuple<DateTime, DateTime>)getPeriod.Invoke(trend.Impl, new object[] { Local(time), prePeriod });

            Assert.Equal(Local(firstDay).ToUniversalTime(), window.Item1);
            // The end is the last day plus 86399 seconds, which is 23:59:59, so both bounds are
            // inclusive; local midnight is converted to UTC before comparing.
            Assert.Equal(Local(lastDay).AddSeconds(86399).ToUniversalTime(), window.Item2);
            Assert.Equal(DateTimeKind.Utc, window.Item1.Kind);
            Assert.Equal(DateTimeKind.Utc, window.Item2.Kind);
        }

        [Fact]
        public void ReportTrend_UnresolvedReference_LogsIt_AndExecuteFails()
        {
            var project = new Project(true, null);
            // The reference names no item in the project, and the failure shows only once the
            // refresh runs.
            var trend = AddTrend(project, "Missing", PeriodType.Daily);
            using var log = new LogCapture();

            // The refresh logs the failed resolution and then ends in a NullReferenceException.
            Assert.Throws<NullReferenceException>(() => project.ApplyChange(trend, ConsumptionReportTrend.RefreshOutputsProperty, -1, true));

            Assert.Contains("ERROR Failed to resolve ConsumptionReportReference \"Missing\"", log.Lines);
            Assert.Contains("ERROR ", log.Lines);
            Assert.Null(trend.Snapshot);
        }

        private static DateTime Local(string text)
        {
            // Marking the parsed time as Local makes ToUniversalTime use the machine's time zone,
            // so the expected UTC bounds follow the zone the tests run in.
            return DateTime.SpecifyKind(DateTime.Parse(text, CultureInfo.InvariantCulture), DateTimeKind.Local);
        }
    }
}
