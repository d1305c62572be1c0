/*
 * Turns flat snapshot arrays of before/after value pairs into one consumption per pair (after
 * minus before), then subtracts the previous snapshot's consumptions index by index. Execute sets
 * Consumptions first and sets Differences only when PreSnapshot is also present and valid. An
 * odd-length array logs an error and stops processing at that point.
 */
using System;
using System.Collections.Generic;
using Lorvinor.Elvis.CustomBehaviour;

namespace Lorvinor.Elvis.CustomItemConsumptionTrend
{
    [ActiveItem]
    public class CustomItemTrend
    {
        private IElvisLog _log;

        [Input(IsCommand = true)]
        public object[] Snapshot { get; set; }

        [Input(IsCommand = true)]
        public object[] PreSnapshot { get; set; }

        [Output]
        public double[] Consumptions { get; set; }

        [Output]
        public double[] Differences { get; set; }

        public void Execute(ICustomItemCallContext context)
        {
            // The logger must be assigned before GetConsumption runs, because that method writes
            // to it when the array length is odd.
            _log = context.Project.GetLogger(GetType().Name);

            if (Snapshot == null)
                return;

            var consumptions = GetConsumption(Snapshot);
            if (consumptions == null)
                return;
            Consumptions = consumptions.ToArray();

            if (PreSnapshot == null)
                return;

            var consumptionsPre = GetConsumption(PreSnapshot);
            if (consumptionsPre == null)
                return;

            var diffs = new List<double>(consumptionsPre.Count);
            // Only indexes present in both lists are compared, so 3 current and 2 previous pairs
            // give 2 differences.
            for (var i = 0; i < consumptions.Count; i++)
            {
                if (i >= consumptionsPre.Count)
                    break;
                diffs.Add(consumptions[i] - consumptionsPre[i]);
            }

            Differences = diffs.ToArray();
        }

        private List<double> GetConsumption(object[] snapshots)
        {
            if (snapshots.Length % 2 != 0)
            {
                _log.Error("Snapshot list must not have an odd number of entries.");
                return null;
            }

            var results = new List<double>(snapshots.Length / 2);
            for (var i = 0; i < snapshots.Length / 2; i++)
            {
                // A null entry counts as 0, so the pair [null, 5] yields 5.
                var valueBefore = Convert.ToDouble(snapshots[2 * i] ?? 0);
                var valueAfter = Convert.ToDouble(snapshots[2 * i + 1] ?? 0);
                results.Add(valueAfter - valueBefore);
            }
            return results;
        }

    }
}
