using System;
using System.Collections.Generic;
using Lorvinor.Elvis.Core;

namespace Lorvinor.Elvis.ExchangeConnection
{
  /// <summary>
  /// The Exchange calendar item: the plain declaration that the designer metadata of this assembly
  /// describes. Nothing here calls an Exchange server.
  /// </summary>
  public class ExchangeCalendar : Item
  {
    /// Reference to the class representing this item type.
    public static readonly ItemClass Class = new ItemClass("ExchangeCalendar", typeof(ExchangeCalendar), null);

    /// Time of the calendar entry last read (an output).
    public static readonly Property TimeProperty = new Property(
      Class, "Time", "T", typeof(DateTime),
      PropertyAttributes.ServerOwned | PropertyAttributes.Server2Client,
      BindingBehaviour.Optional);

    /// Status of the connection to the calendar (an output).
    public static readonly Property StatusProperty = new Property(
      Class, "Status", "S", typeof(string),
      PropertyAttributes.ServerOwned | PropertyAttributes.Server2Client,
      BindingBehaviour.Optional);

    /// Value of the matching output entry (an output).
    public static readonly Property OutputProperty = new Property(
      Class, "Output", "O", typeof(object),
      PropertyAttributes.ServerOwned | PropertyAttributes.Server2Client,
      BindingBehaviour.Optional);

    private readonly List<ExchangeCalendarOutputProperty> _outputConfiguration = new List<ExchangeCalendarOutputProperty>();

    public DateTime Time
    {
      get
      {
        var time = GetValue(TimeProperty);
        // An unset value reads as DateTime.MinValue.
        return time == null ? DateTime.MinValue : (DateTime)time;
      }
      set
      {
        SetValue(TimeProperty, value);
      }
    }

    public string Status
    {
      get
      {
        return (string)GetValue(StatusProperty);
      }
      set
      {
        SetValue(StatusProperty, value);
      }
    }

    public object Output
    {
      get
      {
        return GetValue(OutputProperty);
      }
      set
      {
        SetValue(OutputProperty, value);
      }
    }

    public string ServerUrl { get; set; }

    public string ExchangeVersion { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string Domain { get; set; }

    /// Reload frequency in seconds.
    public int ReloadFrequency { get; set; }

    /// One entry per output condition.
    public List<ExchangeCalendarOutputProperty> OutputConfiguration
    {
      get
      {
        return _outputConfiguration;
      }
    }
  }
}
