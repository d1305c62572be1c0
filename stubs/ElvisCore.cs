// Stand-in for the Elvis host's core API (Lorvinor.Elvis.Core), which is not to be had here: items
// with their property values, the project that holds them, the binder, datapoints and the history
// database, holding only the members that the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.Server;

namespace Lorvinor.Elvis.Core
{
    /// <summary>How a property travels between server and clients.</summary>
    [Flags]
    public enum PropertyAttributes
    {
        Configuration = 1,
        Client2Server = 2,
        ServerOwned = 4,
        Server2Client = 8,
    }

    /// <summary>Whether a property must, may or may not be bound.</summary>
    public enum BindingBehaviour
    {
        Mandatory,
        Optional,
        Static,
        Perform,
    }

    /// <summary>An item type: its name, its class and the class of its server implementation.</summary>
    public class ItemClass
    {
        public ItemClass(string name, Type itemType, Type implType)
        {
            ImplType = implType;
        }

        public Type ImplType { get; }
    }

    /// <summary>The description of one property of an item type, or of one array element.</summary>
    public class Property
    {
        public Property(ItemClass itemClass, string name, string shortName, Type type, PropertyAttributes attributes, BindingBehaviour binding)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>One change of a property value as the binder hands it to an implementation.</summary>
    public class ChangeRecord
    {
        public int Index { get; set; }

        public object NewValue { get; set; }
    }

    /// <summary>Who caused a value change.</summary>
    public class ChangeCausality
    {
        public string CausalityID { get; set; }

        public int ClientID { get; set; }
    }

    /// <summary>
    /// An item of a project: keeps its property values (an array property as object[]; index -1
    /// means the whole array); an unset value reads as null.
    /// </summary>
    public class Item
    {
        public static readonly Property EnabledProperty = new Property(null, "Enabled", "E", typeof(bool), PropertyAttributes.Configuration, BindingBehaviour.Optional);

        private readonly Dictionary<Property, object> _values = new Dictionary<Property, object>();

        public string Name { get; set; }

        /// <summary>The place of the item in the project's tree.</summary>
        public string Path { get; set; }

        public Guid Id { get; } = Guid.NewGuid();

        public Project Project { get; internal set; }

        /// <summary>The server implementation, created when the item is added to a server project.</summary>
        public ItemImpl Impl { get; internal set; }

        public bool Enabled
        {
            get { return GetValue(EnabledProperty) is not bool enabled || enabled; }
            set { SetValue(EnabledProperty, value); }
        }

        public object GetValue(Property prop)
        {
            return GetValue(prop, -1);
        }

        public object GetValue(Property prop, int index)
        {
            _values.TryGetValue(prop, out var value);
            if (index < 0)
                return value;
            return value is object[] array && index < array.Length ? array[index] : null;
        }

        public void SetValue(Property prop, object value)
        {
            SetValue(prop, -1, value);
        }

        /// <summary>Only assigns: a change made by the item itself never runs Execute.</summary>
        public void SetValue(Property prop, int index, object value, ChangeCausality[] causalities = null)
        {
            if (index < 0)
            {
                _values[prop] = value;
                return;
            }
            var array = GetValue(prop) as object[];
            if (array == null || index >= array.Length)
                Array.Resize(ref array, index + 1);
            array[index] = value;
            _values[prop] = array;
        }

        public virtual Property GetProperty(Property prop, int index)
        {
            return prop;
        }

        public virtual int GetArrayPropertyLength(Property prop)
        {
            return (GetValue(prop) as object[])?.Length ?? 0;
        }

        public virtual int GetArrayPropertyIndexFromName(Property prop, string name)
        {
            return -1;
        }

        public string GetArrayPropertyNameFromIndex(Property prop, int index)
        {
            return GetProperty(prop, index)?.Name;
        }

        /// <summary>The configuration entry of element index, null when there is none.</summary>
        protected Property GetArrayElementProperty(Property prop, List<Property> configuration, int index)
        {
            return index >= 0 && index < configuration.Count ? configuration[index] : null;
        }

        protected int GetArrayPropertyIndexFromNameImpl(Property prop, string name, List<Property> configuration)
        {
            return configuration.FindIndex(p => p.Name == name);
        }

        /// <summary>Maps each named entry of a configuration list to its index.</summary>
        protected IDictionary<string, int> CreateNameToIndexMap(string configurationName, List<Property> configuration)
        {
            var map = new Dictionary<string, int>();
            for (int i = 0; i < configuration.Count; ++i)
            {
                if (!string.IsNullOrEmpty(configuration[i].Name))
                    map[configuration[i].Name] = i;
            }
            return map;
        }

        protected static object ResolveReference(Project project, string reference)
        {
            return project?.ResolveReference(reference);
        }

        protected virtual void ProjectLoadComplete()
        {
        }

        internal void RunProjectLoadComplete()
        {
            ProjectLoadComplete();
        }
    }

    /// <summary>Reads and writes the elements of an array property by index or by element name.</summary>
    public class ArrayPropertyValueWithName<T>
    {
        private readonly Item _item;
        private readonly Property _property;
        private readonly IDictionary<string, int> _nameToIndex;

        public ArrayPropertyValueWithName(Item item, Property property, IDictionary<string, int> nameToIndex)
        {
            _item = item;
            _property = property;
            _nameToIndex = nameToIndex;
        }

        public T this[int index]
        {
            get { return (T)_item.GetValue(_property, index); }
            set { _item.SetValue(_property, index, value); }
        }

        /// <summary>An unknown name, or no map, reads as the default value.</summary>
        public T this[string name]
        {
            get { return _nameToIndex != null && _nameToIndex.TryGetValue(name, out var index) ? this[index] : default(T); }
            set { this[_nameToIndex[name]] = value; }
        }
    }

    /// <summary>
    /// The items of one project; adding an item to a server project creates its implementation from
    /// the item type's static Class.
    /// </summary>
    public class Project
    {
        public Project(bool isServer, object projectHandler)
        {
            IsServer = isServer;
            ProjectHandler = projectHandler;
        }

        public bool IsServer { get; }

        public bool ReportResolutionErrors { get; set; } = true;

        public object ProjectHandler { get; }

        public List<Item> Items { get; } = new List<Item>();

        public void Add(Item item)
        {
            item.Project = this;
            Items.Add(item);
            var classField = item.GetType().GetField("Class", BindingFlags.Public | BindingFlags.Static);
            var implType = (classField?.GetValue(null) as ItemClass)?.ImplType;
            if (IsServer && implType != null)
                item.Impl = (ItemImpl)Activator.CreateInstance(implType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { item }, null);
        }

        /// <summary>Loading completes: every item's ProjectLoadComplete runs once.</summary>
        public void LoadComplete()
        {
            foreach (var item in Items)
                item.RunProjectLoadComplete();
        }

        public object ResolveReference(string reference)
        {
            return Items.FirstOrDefault(i => i.Name == reference);
        }

        public IElvisLog GetLogger(string name)
        {
            return ElvisLogManager.GetLogger(name);
        }

        /// <summary>
        /// The binder: applies an incoming change (a wire, a client) to a property of an item and
        /// lets its implementation decide; the old value is put back when Execute answers false,
        /// except for Enabled, which stays as set.
        /// </summary>
        public bool ApplyChange(Item item, Property prop, int index, object value)
        {
            var oldValue = item.GetValue(prop, index);
            item.SetValue(prop, index, value);
            if (item.Impl == null || item.Impl.Execute(prop, index, true, new ChangeRecord { Index = index, NewValue = value }, null, item.Enabled))
                return true;
            if (prop != Item.EnabledProperty)
                item.SetValue(prop, index, oldValue);
            return false;
        }
    }

    /// <summary>Marks a string property as the name of another item of the given type.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReferencesAttribute : Attribute
    {
        public ReferencesAttribute(Type type)
        {
        }
    }

    /// <summary>Marks a list whose entries name and size the given array properties.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ArrayPropertyConfigurationAttribute : Attribute
    {
        public ArrayPropertyConfigurationAttribute(params string[] arrayProperties)
        {
        }
    }

    /// <summary>Marks a property that the server keeps in its user configuration store.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class UserConfigurableAttribute : Attribute
    {
    }

    /// <summary>Names the licence feature of a component; it grants and checks nothing.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LicensedComponentAttribute : Attribute
    {
        public LicensedComponentAttribute(char feature, bool required)
        {
        }
    }

    /// <summary>Names the configuration class of a process driver.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigObjectTypeAttribute : Attribute
    {
        public ConfigObjectTypeAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    /// <summary>Base of the configuration of a process driver.</summary>
    public class ProcessDriverConfiguration
    {
    }

    /// <summary>One recorded or scheduled switching command.</summary>
    public class ScheduleCommand
    {
        public int OutputIndex { get; set; }

        public string OutputName { get; set; }

        [XmlIgnore]
        public TimeSpan Time { get; set; }

        /// <summary>Time as XML text, which XmlSerializer does not write for a TimeSpan by itself.</summary>
        [XmlElement("Time")]
        public string TimeText
        {
            get { return XmlConvert.ToString(Time); }
            set { Time = XmlConvert.ToTimeSpan(value); }
        }

        public object Value { get; set; }
    }

    /// <summary>A named list of commands for the day classes it lists.</summary>
    public class ScheduleInstance
    {
        public string Name { get; set; }

        public List<int> DayClasses { get; } = new List<int>();

        public List<string> DayClassNames { get; } = new List<string>();

        public List<ScheduleCommand> Commands { get; } = new List<ScheduleCommand>();
    }

    [Flags]
    public enum DatapointAttributes
    {
        None = 0,
        Enum = 1,
    }

    /// <summary>One named value of an enum datapoint type.</summary>
    public class DatapointEnumValue
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    /// <summary>The type of a datapoint: its .NET type and, for an enum type, its values.</summary>
    public class DatapointType : Item
    {
        private Property _property;

        public Type DataType { get; set; }

        public DatapointAttributes Attributes { get; set; }

        public List<DatapointEnumValue> EnumValues { get; } = new List<DatapointEnumValue>();

        public string ProcessTypeInfo { get; set; }

        /// <summary>The description of a property that holds a value of this type.</summary>
        public Property Property
        {
            get { return _property ?? (_property = new Property(null, Name, Name, DataType, PropertyAttributes.Configuration, BindingBehaviour.Optional)); }
        }
    }

    /// <summary>An address of a datapoint in its process.</summary>
    public class ProcessAddress
    {
        public string Address { get; set; }
    }

    /// <summary>A process value of the project.</summary>
    public class Datapoint : Item
    {
        public object Value { get; set; }

        public DatapointType DatapointType { get; set; }

        public List<ProcessAddress> ProcessAddresses { get; } = new List<ProcessAddress>();
    }

    /// <summary>A pair of a history and the input it records.</summary>
    public class HistoryReference
    {
        public string History { get; set; }

        public string Input { get; set; }
    }

    /// <summary>What one history holds in a time window.</summary>
    public class HistorySnapshot
    {
        public object[] Values { get; set; }
    }

    /// <summary>The host's history database: readings of meter histories.</summary>
    public class ConsumptionReport : Item
    {
        private readonly List<Tuple<string, DateTime, double>> _readings = new List<Tuple<string, DateTime, double>>();

        public List<HistoryReference> HistoryReferences { get; } = new List<HistoryReference>();

        public void AddReading(string history, DateTime time, double value)
        {
            _readings.Add(Tuple.Create(history, time.ToUniversalTime(), value));
        }

        /// <summary>
        /// One snapshot per history, in order: the last reading minus the first inside [start, end]
        /// (UTC), or no values when the history has no reading there.
        /// </summary>
        public HistorySnapshot[] GetConsumption(string[] histories, string[] inputs, DateTime start, DateTime end)
        {
            return histories.Select(history =>
            {
                var inWindow = _readings.Where(r => r.Item1 == history && r.Item2 >= start && r.Item2 <= end).OrderBy(r => r.Item2).ToList();
                return new HistorySnapshot { Values = inWindow.Count == 0 ? null : new object[] { inWindow.Last().Item3 - inWindow.First().Item3 } };
            }).ToArray();
        }
    }
}
