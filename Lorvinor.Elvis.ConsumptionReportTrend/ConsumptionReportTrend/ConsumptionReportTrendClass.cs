/*
 * Declares the item's class descriptor and its stored properties, which read and write through
 * GetValue and SetValue. It also holds a period setting and a link to a consumption report. The
 * link is resolved from its reference string on first read and then cached. Changing the reference
 * clears the cache, so the next read resolves it again. Snapshot and PreSnapshot receive the
 * values computed for the current window and the window before it.
 */
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.ConsumptionReportDispatch;

using System;
using System.ComponentModel;
using Lorvinor.Elvis.Server;

namespace Lorvinor.Elvis.ConsumptionReportTrend
{
    public partial class ConsumptionReportTrend
	{
        private static readonly IElvisLog _log = ElvisLogManager.GetLogger(typeof(ConsumptionReportTrend));

        /// <summary>
        /// Binds the item type to ConsumptionReportTrendImpl under the class name ReportTrend; the
        /// properties below register against this descriptor.
        /// </summary>
        public static readonly ItemClass Class = new ItemClass("ReportTrend", typeof(ConsumptionReportTrend), typeof(ConsumptionReportTrendImpl));
        public static readonly Property RefreshOutputsProperty = new Property(Class, "RefreshOutputs", "R", typeof(bool), (PropertyAttributes)(138), BindingBehaviour.Static);
        public static readonly Property SnapshotProperty = new Property(Class, "Snapshot", "S", typeof(System.Object[]), (PropertyAttributes)(0), BindingBehaviour.Perform);
        public static readonly Property PreSnapshotProperty = new Property(Class, "PreSnapshot", "PS", typeof(System.Object[]), (PropertyAttributes)(0), BindingBehaviour.Perform);

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Boolean RefreshOutputs
        {
            get { return (System.Boolean)GetValue(RefreshOutputsProperty); }
            set { SetValue(RefreshOutputsProperty, value); }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Object[] Snapshot
        {
            get { return (System.Object[])GetValue(SnapshotProperty); }
            set { SetValue(SnapshotProperty, value); }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public System.Object[] PreSnapshot
        {
            get { return (System.Object[])GetValue(PreSnapshotProperty); }
            set { SetValue(PreSnapshotProperty, value); }
        }

        public PeriodType Period { get; set; }

        private string _consumptionReportReference;
        private ConsumptionReport _consumptionReport;

        [DefaultValue(null)]
        [References(typeof(ConsumptionReport))]
        public string ConsumptionReportReference
        {
            get { return _consumptionReportReference; }
            // Only a real change drops the cached report, so assigning the same reference again
            // keeps the resolved object.
            set { if (value != _consumptionReportReference) { _consumptionReportReference = value; _consumptionReport = null; } }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ConsumptionReport ConsumptionReport
        {
            get 
            {
                // A failed lookup leaves the cache null, so resolution is tried again on every
                // read; a null or empty reference returns null without any lookup.
                if (_consumptionReport == null && !string.IsNullOrEmpty(ConsumptionReportReference))
                {
                    _consumptionReport = ResolveReference(Project, ConsumptionReportReference) as ConsumptionReport;
                    if (_consumptionReport == null)
                    {
                    	// A failed resolution is logged only when the project enables report
                    	// resolution errors.
                    	if (Project.ReportResolutionErrors)
                    		_log.ErrorFormat("Failed to resolve ConsumptionReportReference \"{0}\"", ConsumptionReportReference);
                    }
                }
                return _consumptionReport;
            }
        }
    }
}
