/*
 * Defines the configurable item for a presence simulation. It holds the current time, day class
 * and a playback switch, plus Input and Output arrays whose names and length come from
 * OutputConfiguration. PresenceSimulationImpl records Input changes into a ScheduleInstance and
 * stores it through SetScheduleInstance. In playback it reads GetScheduleData for the day class
 * and writes the commands to Output. ProjectLoadComplete must run before the arrays are used,
 * because it builds the name map and, on the server, sizes both arrays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;

namespace Lorvinor.Elvis.PresenceSimulation {

  /// User configurable part of the presence simulation
  [System.Runtime.InteropServices.Guid("75f6dbc6-4827-47e2-a5a9-b41665d73032")]
  public class PresenceSimulation : Item {

    private static readonly IElvisLog _log = ElvisLogManager.GetLogger(typeof(PresenceSimulation));

    /// Reference to the class representing this item type.
    public static readonly ItemClass Class = new ItemClass("PresenceSimulation", typeof(PresenceSimulation), typeof(PresenceSimulationImpl));

    /// <summary>
    /// Time is the only property marked Client2Server, and PresenceSimulationImpl reacts to each
    /// change of it to record or to play back.
    /// </summary>
    public static readonly Property TimeProperty = new Property(
      Class, "Time", "T", typeof(DateTime),
      PropertyAttributes.Configuration | PropertyAttributes.Client2Server,
      BindingBehaviour.Mandatory);

    public static readonly Property DayClassProperty = new Property(
      Class, "DayClass", "DC", typeof(int),
      PropertyAttributes.Configuration,
      BindingBehaviour.Mandatory);

    public static readonly Property PlayBackProperty = new Property(
      Class, "PlayBack", "P", typeof(bool),
      PropertyAttributes.Configuration,
      BindingBehaviour.Mandatory);

    /// Input values from other PC's "busses"
    public static readonly Property InputProperty = new Property(
      Class, "Input", "I", typeof(object),
      PropertyAttributes.Configuration | PropertyAttributes.ServerOwned | PropertyAttributes.Server2Client,
      BindingBehaviour.Mandatory);

    /// Output values to other PC's "busses".
    public static readonly Property OutputProperty = new Property(
      Class, "Output", "O", typeof(object),
      PropertyAttributes.ServerOwned | PropertyAttributes.Server2Client,
      BindingBehaviour.Optional);

    /// <summary>
    /// This one list gives the names, order and length of both the Input and the Output array, so
    /// index i means the same configured entry in each.
    /// </summary>
    private readonly List<Property> _outputConfig = new List<Property>();

    private readonly List<ScheduleInstance> _scheduleConfiguration = new List<ScheduleInstance>();

    /// <summary>
    /// This caches the result of resolving DayClassTypeReference and is cleared whenever that
    /// reference changes.
    /// </summary>
    private DatapointType _dayClassType;

    private string _dayClassTypeReference;

    /// <summary>
    /// ProjectLoadComplete builds this map; the Input and Output wrappers keep whatever map exists
    /// when they are first accessed.
    /// </summary>
    private IDictionary<string, int> _nameToIndex;

    public PresenceSimulation() {
      RandomShift = 0;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime Time {
      get {
        var time = GetValue(TimeProperty);
        // An unset time reads as the current local clock rather than DateTime.MinValue.
        return time == null ? DateTime.Now : (DateTime)time;
      }
      set {
        SetValue(TimeProperty, value);
      }
    }

    [DefaultValue(0)]
    public int DayClass {
      get {
        var dayClass = GetValue(DayClassProperty);
        // An unset day class reads as 0.
        return dayClass != null ? Convert.ToInt32(dayClass) : 0;
      }
      set {
        SetValue(DayClassProperty, value);
      }
    }

    [DefaultValue(false)]
    public bool PlayBack {
      get {
        var v = GetValue(PlayBackProperty);
        return v != null && Convert.ToBoolean(v);
      }
      set {
        SetValue(PlayBackProperty, value);
      }
    }

    private ArrayPropertyValueWithName<object> _input;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ArrayPropertyValueWithName<object> Input {
      get {
        if (_input == null)
          _input = new ArrayPropertyValueWithName<object>(this, InputProperty, _nameToIndex);
        return _input;
      }
    }

    private ArrayPropertyValueWithName<object> _output;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ArrayPropertyValueWithName<object> Output {
      get {
        if (_output == null)
          _output = new ArrayPropertyValueWithName<object>(this, OutputProperty, _nameToIndex);
        return _output;
      }
    }

    [References(typeof(DatapointType))]
    public string DayClassTypeReference {
      get {
        return _dayClassTypeReference;
      }
      set {
        // Assigning the same reference again keeps the resolved cache; a different one forces a
        // new lookup.
        if (value != _dayClassTypeReference) {
          _dayClassTypeReference = value;
          _dayClassType = null;
        }
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DatapointType DayClassType {
      get {
        // A failed resolution leaves the cache null, so every later get retries the lookup and may
        // log again.
        if (_dayClassType == null && !string.IsNullOrEmpty(DayClassTypeReference)) {
          _dayClassType = ResolveReference(Project, DayClassTypeReference) as DatapointType;
          if (_dayClassType == null && Project.ReportResolutionErrors)
            _log.ErrorFormat("Failed to resolve DayClassTypeReference \"{0}\"", DayClassTypeReference);
        }
        return _dayClassType;
      }
    }

    /// <summary>
    /// PresenceSimulationImpl warps playback times by this factor when it is above 0. Each hour
    /// gets a weight of max(0, 1 + 2*shift*(r-0.5)), so 0.5 gives weights between 0.5 and 1.5
    /// before they are normalised to sum to 24.
    /// </summary>
    public double RandomShift { get; set; }

    [ArrayPropertyConfiguration("Output", "Input")]
    public List<Property> OutputConfiguration {
      get {
        return _outputConfig;
      }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [UserConfigurable]
    public List<ScheduleInstance> ScheduleConfiguration {
      get {
        return _scheduleConfiguration;
      }
    }

    /// <summary>
    /// This replaces the first instance with the same non-empty name, or else appends. An instance
    /// with a null or empty name is always appended, so such entries can accumulate.
    /// </summary>
    public void SetScheduleInstance(ScheduleInstance scheduleInstance) {
      if (!string.IsNullOrEmpty(scheduleInstance.Name)) {
        for (int i = 0; i < ScheduleConfiguration.Count; ++i) {
          if (ScheduleConfiguration[i].Name == scheduleInstance.Name) {
            ScheduleConfiguration[i] = scheduleInstance;
            return;  // done
          }
        }
      }
      ScheduleConfiguration.Add(scheduleInstance);
    }

    public IEnumerable<ScheduleCommand> GetScheduleData(int dayClass) {
      // This merges the commands of every instance listing the day class and sorts them by time.
      // For example, instances for classes {1,2} and {1} both feed class 1. OrderBy is stable, so
      // commands with equal times keep their list order.
      return ScheduleConfiguration.Where(i => i.DayClasses.Contains(dayClass)).SelectMany(i => i.Commands).OrderBy(c => c.Time);
    }

    public override Property GetProperty(Property prop, int index) {
      // DayClass takes its element property from the resolved datapoint type when one exists;
      // otherwise it falls back to the base lookup.
      if (prop.Equals(DayClassProperty)) {
        var dayClassType = DayClassType;
        if (dayClassType != null)
          return dayClassType.Property;
      } else if (prop.Equals(OutputProperty) || prop.Equals(InputProperty)) {
        // Input and Output share OutputConfiguration, so they always report the same length and
        // names.
        return GetArrayElementProperty(prop, OutputConfiguration, index);
      }
      return base.GetProperty(prop, index);
    }

    public override int GetArrayPropertyLength(Property prop) {
      if (prop.Equals(OutputProperty) || prop.Equals(InputProperty))
        return OutputConfiguration.Count;
      return base.GetArrayPropertyLength(prop);
    }

    public override int GetArrayPropertyIndexFromName(Property prop, string name) {
      if (prop.Equals(OutputProperty) || prop.Equals(InputProperty))
        return GetArrayPropertyIndexFromNameImpl(prop, name, OutputConfiguration);
      return base.GetArrayPropertyIndexFromName(prop, name);
    }

    protected override void ProjectLoadComplete() {
      base.ProjectLoadComplete();
      // The base completion runs first so the project is loaded before the map and arrays are
      // built. Index -1 assigns a whole array, and on the server both arrays get one null slot per
      // configured entry.
      _nameToIndex = CreateNameToIndexMap(nameof(OutputConfiguration), OutputConfiguration);
      if (Project.IsServer) {
        SetValue(OutputProperty, -1, new object[OutputConfiguration.Count]);
        SetValue(InputProperty, -1, new object[OutputConfiguration.Count]);
      }
    }
  }
}
