/*
 * Supplies design-time metadata for a WPF designer. Reading AttributeTable builds a table that
 * registers ZoomBorderCallback for the ZoomBorder type, and that callback attaches a display name
 * to ZoomBorder.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Windows.Design.Metadata;

namespace Lorvinor.Elvis.ConsumptionReportControl.Design
{
    class MetaData : IProvideAttributeTable
    {
        public static readonly EditorBrowsableAttribute AdvancedBrowsable = new EditorBrowsableAttribute(EditorBrowsableState.Advanced);
        public static readonly CategoryAttribute CategoryOther = new CategoryAttribute("Default");
        public static readonly CategoryAttribute CategoryCommon = new CategoryAttribute("Common Properties");
        public static readonly CategoryAttribute CategoryConsumptionReportControl = new CategoryAttribute("ConsumptionReportControl Properties");

        private void ZoomBorderCallback(AttributeCallbackBuilder builder)
        {
            // The display name text comes from a resource string rather than a literal, so it can
            // be changed or localized without editing this code.
            builder.AddCustomAttributes(new DisplayNameAttribute(ZoomBorder.Design.Properties.Resources.ClassDisplayName_ZoomBorder));
        }

        public AttributeTable AttributeTable
        {
            get
            {
                // A new builder and table are created on every get, and nothing is cached between
                // calls.
                AttributeTableBuilder builder = new AttributeTableBuilder();
                builder.AddCallback(typeof(ZoomBorder.ZoomBorder), ZoomBorderCallback);
                return builder.CreateTable();
            }
        }
    }
}
