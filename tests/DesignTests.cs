/*
 * Checks the designer metadata of the Exchange plug-in by gathering attributes the way the
 * designer does. Every type in ExchangeCalendar's assembly that implements IProvideAttributeTable
 * is created, and the attribute tables of all of them are merged. Tests then ask for the
 * attributes of a type or of one member and expect exactly one attribute of each kind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Lorvinor.Elvis.DesignExtensibility;
using Lorvinor.Elvis.ExchangeConnection;
using Microsoft.Windows.Design.Metadata;
using Xunit;

namespace PluginTests
{
    /// <summary>The attribute table the designer finds in the ExchangeConnection design assembly.</summary>
    public class DesignTests
    {
        /// <summary>
        /// With member null the type's own attributes are read, otherwise those of that member. The
        /// true argument to CreateInstance lets non-public constructors be used.
        /// </summary>
        private static List<Attribute> Attributes(Type type, string member = null)
        {
            // As the designer does: every IProvideAttributeTable class of the design assembly.
            var tables = typeof(ExchangeCalendar).Assembly.GetTypes()
                .Where(t => typeof(IProvideAttributeTable).IsAssignableFrom(t))
                .Select(t => ((IProvideAttributeTable)Activator.CreateInstance(t, true)).AttributeTable);
            // Results of all tables are flattened together, so an attribute registered by two
            // tables appears twice and makes the Single calls in the tests fail.
            return tables.SelectMany(t => (member == null ? t.GetCustomAttributes(type) : t.GetCustomAttributes(type, member)).Cast<Attribute>()).ToList();
        }

        [Fact]
        public void CalendarClass_ShowsInTheExchangeTab_WithNameAndToolboxBitmap()
        {
            var attributes = Attributes(typeof(ExchangeCalendar));

            Assert.Equal("Calendar", attributes.OfType<DisplayNameAttribute>().Single().DisplayName);
            Assert.Equal("Exchange", attributes.OfType<ToolboxTabAttribute>().Single().Name);
            // The toolbox bitmap must open as a resource stream that is not empty; using disposes
            // the stream after the checks.
            using var bitmap = attributes.OfType<ToolboxBitmapResourceAttribute>().Single().GetStream();
            Assert.NotNull(bitmap);
            Assert.True(bitmap.Length > 0);
        }

        /// <summary>
        /// Time is an output: not browsable, bindable and without a category. ServerUrl and
        /// Password are settings in the Exchange Server category, browsable but not bindable.
        /// </summary>
        [Theory]
        [InlineData("Time", "Time", null, false, true, ListDisplayMode.Output)]
        [InlineData("ServerUrl", "URL", "Exchange Server", true, false, ListDisplayMode.Settings)]
        [InlineData("Password", "Password", "Exchange Server", true, false, ListDisplayMode.Settings)]
        public void CalendarProperty_IsListedByItsMode(string member, string displayName, string? category, bool browsable, bool bindable, ListDisplayMode mode)
        {
            var attributes = Attributes(typeof(ExchangeCalendar), member);

            Assert.Equal(displayName, attributes.OfType<DisplayNameAttribute>().Single().DisplayName);
            // SingleOrDefault lets the Time row, which has no CategoryAttribute, compare as null.
            Assert.Equal(category, attributes.OfType<CategoryAttribute>().SingleOrDefault()?.Category);
            Assert.Equal(browsable, attributes.OfType<BrowsableAttribute>().Single().Browsable);
            var info = attributes.OfType<DesignerPropertyInformationAttribute>().Single();
            Assert.Equal(bindable, info.Bindable);
            Assert.Equal(mode, info.ListDisplayMode);
        }

        /// <summary>
        /// Condition properties of the calendar output and content properties of the messaging
        /// configuration must each be browsable and carry their own category and display name.
        /// </summary>
        [Theory]
        [InlineData(typeof(ExchangeCalendarOutputProperty), "CategoriesContain", "Condition", "Categories contains")]
        [InlineData(typeof(ExchangeCalendarOutputProperty), "SubjectContains", "Condition", "Subject contains")]
        [InlineData(typeof(ExchangeMessagingDriverConfiguration), "Subject", "Content", "Subject")]
        [InlineData(typeof(ExchangeMessagingDriverConfiguration), "Attachment", "Content", "Attachment")]
        public void ConditionAndContentProperty_GetsCategoryAndDisplayName(Type type, string member, string category, string displayName)
        {
            var attributes = Attributes(type, member);

            Assert.True(attributes.OfType<BrowsableAttribute>().Single().Browsable);
            Assert.Equal(category, attributes.OfType<CategoryAttribute>().Single().Category);
            Assert.Equal(displayName, attributes.OfType<DisplayNameAttribute>().Single().DisplayName);
        }
    }
}
