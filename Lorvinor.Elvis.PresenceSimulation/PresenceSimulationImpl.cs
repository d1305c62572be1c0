using System;
using System.Collections.Generic;
using System.Linq;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.Server;

namespace Lorvinor.Elvis.PresenceSimulation {
  /// <summary>
  /// Implementation code of PresenceSimulation.
  /// </summary>
  public class PresenceSimulationImpl : ItemImpl<PresenceSimulation> {
    private static readonly IElvisLog _log = ElvisLogManager.GetLogger(typeof(PresenceSimulationImpl));

    /// <summary>
    /// A new recording is only started if the first time update of the day comes by 06:00;
    /// otherwise that day is not recorded.
    /// </summary>
    private static readonly TimeSpan LatestStartRecordTime = new TimeSpan(6, 0, 0);
    private static readonly TimeSpan NightRecordBegin = new TimeSpan(2, 0, 0);
    private static readonly TimeSpan NightRecordEnd = new TimeSpan(4, 0, 0);
    private static readonly Random Random = new Random();
    /// <summary>
    /// Weight of the newest night: an old 50% and a new 100% give 0.8*50 + 0.2*100 = 60%.
    /// </summary>
    private const double NewStatisticsWeight = 0.2;

    private ScheduleInstance _collector;
    private DateTime _currentDay = DateTime.MinValue;
    private int _currentDayClass = -1;
    private List<ScheduleCommand> _playback;
    private List<ValueStatistics> _nightStatistics;
    private bool _nightStatisticsModified;

    internal PresenceSimulationImpl(Item item)
      : base((PresenceSimulation)item) {
    }

    /// <summary>
    /// Called when the binder decides that any of the items UserConfigurable
    /// properties has been changed. The default implementation does nothing.
    /// Reordering of items in the items' array properties are not reported through
    /// this function. Custom implementations may override this function.
    /// </summary>
    /// <param name="prop">The changed property.</param>
    /// <param name="index">The index to change for an array valued property</param>
    /// <param name="byChange">
    /// True if the change is caused by a direct normal change of this property, false otherwise. 
    /// Such direct normal change is 1) Changes in the properties normal communication line in the Wires
    /// dialog, 2) changes in the properties underlying datapoint if the property communication line is
    /// not present, or 3) by a call to SetValue with byChange = true.
    /// </param>
    /// <param name="change">The change record if byChange is true.</param>
    /// <param name="client">The client object that caused the change or null.</param>
    /// <param name="itemIsEnabled">True if the item is enabled.</param>
    /// <returns>
    /// True if the property should be assigned its new value. False if the property should be
    /// reverted to its current value.
    /// </returns>
    public override bool Execute(Property prop, int index, bool byChange, ChangeRecord change, object client, bool itemIsEnabled) {
      // Changes that do not come in as direct changes, or arrive while disabled, are rejected and
      // the property keeps its old value.
      if (!byChange) return false;
      if (!itemIsEnabled) return false;
      if (prop == PresenceSimulation.InputProperty) {
        if (_collector != null) {
          TimeSpan time = Item.Time.TimeOfDay;
          // Only the time of day is stored, so the recording can be replayed on any later day of
          // the same class.
          _collector.Commands.Add(new ScheduleCommand { OutputIndex = change.Index, OutputName = Item.GetArrayPropertyNameFromIndex(PresenceSimulation.InputProperty, change.Index), Time = time, Value = change.NewValue });
        }
      } else if (prop == PresenceSimulation.TimeProperty) {
        if (Item.PlayBack) {
          var day = ((DateTime)change.NewValue).Date;
          // Playback data is loaded once per day, or again after a day class change or reset
          // cleared it.
          if (day != _currentDay || _playback == null) {
            _currentDay = day;
            _currentDayClass = Item.DayClass;
            GetPlaybackData();
          }
          ExecuteCommands();
        } else {
          DateTime day = ((DateTime)change.NewValue).Date;
          TimeSpan time = ((DateTime)change.NewValue).TimeOfDay;
          // A date change closes the open recording before a new one is tried.
          if (day != _currentDay || _collector == null) {
            // it's a new day
            if (_collector != null) {
              SaveAndCloseRecording();
            }
            // Past 06:00 no recording starts, and _currentDay is not moved, so this check repeats
            // on every later time update that day.
            if (_collector == null && time <= LatestStartRecordTime) {
              _currentDay = day;
              _currentDayClass = Item.DayClass;
              StartRecording();
            }
          }
          // if we are between 02:00 and 04:00, we update the night statistics
          if (time >= NightRecordBegin && time <= NightRecordEnd) {
            if (_nightStatistics == null)
              LoadNightStatistics();
            UpdateNightStatistics();
          } else if (time > NightRecordEnd && _nightStatisticsModified) {
            SaveNightStatistics();
          }
        }
      } else if (prop == PresenceSimulation.DayClassProperty) {
        // A null value maps to -1, which is also the initial "no class yet" value.
        int dayClass = change.NewValue != null ? (int)change.NewValue : -1;
        if (dayClass != _currentDayClass) {
          _currentDayClass = dayClass;
          if (_collector != null) {
            string dayClassName = GetDayClassName(_currentDayClass);
            // A recording already open is moved to the new class so the rest of the day is filed
            // under it.
            _collector.Name = dayClassName ?? $"DayClass{_currentDayClass}";
            _collector.DayClassNames.Clear();
            _collector.DayClasses.Clear();
            if (dayClassName != null)
              _collector.DayClassNames.Add(dayClassName);
            _collector.DayClasses.Add(_currentDayClass);
          }
          // Dropped so the next time update rebuilds it for the new class.
          _playback = null;
        }
      } else if (prop == PresenceSimulation.PlayBackProperty || prop == PresenceSimulation.EnabledProperty) {
        // Toggling playback or enabling drops the open recording without saving it; its commands
        // are lost.
        _collector = null;
        _playback = null;
        _currentDay = DateTime.MinValue;
      }
      return true;
    }

    private void LoadNightStatistics() {
      var cfgStore = ((ServerProjectHandler)Item.Project.ProjectHandler).UserConfigStore;
      _nightStatistics = (List<ValueStatistics>)cfgStore.Load(Item, "NightStatistics", typeof(List<ValueStatistics>));
      if (_nightStatistics == null)
        _nightStatistics = new List<ValueStatistics>();
      _nightStatisticsModified = false;
      // possibly remove unknown inputs
      var removed = _nightStatistics.RemoveAll(c => Item.GetArrayPropertyIndexFromName(PresenceSimulation.InputProperty, c.InputName) < 0);
      if (removed > 0)
        _log.InfoFormat("LoadNightStatistics removed {0} unknown inputs", removed);
    }

    private void SaveNightStatistics() {
      foreach (var node in _nightStatistics) {
        if (node.Values.Any()) {
          // Inputs with no samples in this night are left as they are.
          var all = node.Values.Sum(c => c.CurrentAccumulator);
          if (all > 0) {
            // accumulate into existing percentage values using the formula (0.8 * OldValue + 0.2 * NewValue)
            foreach (var n in node.Values) {
              // Share of this night's samples, e.g. 90 of 120 samples gives 75%.
              var newPercent = (100.0 * n.CurrentAccumulator) / all;
              n.Percentage = (1 - NewStatisticsWeight) * n.Percentage + NewStatisticsWeight * newPercent;
              n.CurrentAccumulator = 0;
            }
            // remove old value percentages, keep only the 10 values with highest percentages
            node.Values.Sort((v1, v2) => -v1.Percentage.CompareTo(v2.Percentage));
            if (node.Values.Count > 10) {
              node.Values.RemoveRange(10, node.Values.Count - 10);
            }
            // normalize values
            var allPercent = node.Values.Sum(c => c.Percentage);
            // After trimming, percentages are rescaled only if they drift more than one point from
            // 100.
            if (Math.Abs(allPercent - 100) > 1) {
              foreach (var n in node.Values) {
                n.Percentage = (100.0 * n.Percentage) / allPercent;
              }
            }
          }
        }
      }
      // write to user config
      var cfgStore = ((ServerProjectHandler)Item.Project.ProjectHandler).UserConfigStore;
      cfgStore.Save(Item, "NightStatistics", _nightStatistics);
      // Cleared so saving happens at most once per night.
      _nightStatisticsModified = false;
    }

    private void UpdateNightStatistics() {
      for (int i = 0; i < Item.OutputConfiguration.Count; ++i) {
        var name = Item.OutputConfiguration[i].Name;
        var value = Item.Input[i];
        // Outputs without a name or with no current input value add no sample.
        if (name != null && value != null) {
          var inputNameNode = _nightStatistics.FirstOrDefault(c => c.InputName == name);
          if (inputNameNode == null) {
            inputNameNode = new ValueStatistics { InputName = name };
            _nightStatistics.Add(inputNameNode);
          }
          // Values are matched with Equals, so boxed values of different types count as different.
          var valueNode = inputNameNode.Values.FirstOrDefault(c => c.Value.Equals(value));
          if (valueNode == null) {
            valueNode = new ValuePercentage { Value = value };
            inputNameNode.Values.Add(valueNode);
          }
          ++valueNode.CurrentAccumulator;
          _nightStatisticsModified = true;
        }
      }
    }

    private void GetPlaybackData() {
      // take commands from schedule instances matching the current day class
      var timeLimit = Item.Time.TimeOfDay;
      // In the first half hour of the day the whole day's commands are taken, so switches just
      // after midnight are not skipped.
      if (timeLimit.TotalMinutes <= 30) {
        timeLimit = TimeSpan.Zero;
      }
      _playback = Item.GetScheduleData(_currentDayClass).Where(c => c.Time >= timeLimit).Select(c => new ScheduleCommand { OutputIndex = c.OutputIndex, OutputName = c.OutputName, Time = c.Time, Value = c.Value }).ToList();
      if (_nightStatistics == null)
        LoadNightStatistics();
      // use statistics data about switching lights on and set a new value for those inputs which did not have a command close to the current time
      foreach (var statistics in _nightStatistics) {
        if (statistics.Values.Count > 0) {
          // Only a clearly dominant night value (above 80%) is used to force a state.
          if (statistics.Values[0].Percentage > 80) {
            var value = Item.Input[statistics.InputName];
            if (value == null || !Equals(value, statistics.Values[0].Value)) {
              var existingCommand = _playback.FirstOrDefault(c => c.OutputName == statistics.InputName);
              // Added when no recorded command for this input falls at or before 02:00, which
              // would otherwise set it during the night.
              if (existingCommand == null || existingCommand.Time > NightRecordBegin) {
                // Fired at a random time within the first hour, on the output of this input.
                _playback.Add(new ScheduleCommand { OutputIndex = Item.GetArrayPropertyIndexFromName(PresenceSimulation.InputProperty, statistics.InputName), OutputName = statistics.InputName, Time = TimeSpan.FromHours(Random.NextDouble()), Value = statistics.Values[0].Value });
              }
            }
          }
        }
      }
      // ExecuteCommands relies on this ascending order to find due commands.
      _playback.Sort((c1, c2) => c1.Time.CompareTo(c2.Time));
      // apply a random distribution to the command time in case it is configured
      if (Item.RandomShift > 0) {
        const int hours = 24;
        var weights = new double[hours];
        double sum = 0;
        for (int i = 0; i < hours; ++i) {
          // Each hour's weight is 1 plus or minus up to RandomShift, never below 0.
          weights[i] = Math.Max(0, 1 + 2 * Item.RandomShift * (Random.NextDouble() - 0.5));
          sum += weights[i];
        }
        for (int i = 0; i < hours; ++i) {
          // Scaled so the weights sum to 24, so the mapping still spans 0 to 24 hours.
          weights[i] = (weights[i] * hours) / sum;
        }
        // Piecewise-linear time warp: e.g. with weights 0.5 and 1.5 for hours 0 and 1, 01:30 maps
        // to 0.5 + 0.5*1.5 = 1.25 h. It keeps order, so the sort stays valid.
        Func<TimeSpan, TimeSpan> warp = c => {
          int k = c.Hours;
          double s = 0;
          for (int h = 0; h < k; ++h) {
            s += weights[h];
          }
          s += (c - TimeSpan.FromHours(k)).TotalHours * weights[k];
          return TimeSpan.FromHours(s);
        };
        foreach (var cmd in _playback) {
          cmd.Time = warp(cmd.Time);
        }
      }
    }

    private void StartRecording() {
      _collector = new ScheduleInstance();
      string dayClassName = GetDayClassName(_currentDayClass);
      _collector.Name = dayClassName ?? $"DayClass{_currentDayClass}";
      if (dayClassName != null) {
        _collector.DayClassNames.Add(dayClassName);
      }
      _collector.DayClasses.Add(_currentDayClass);
    }

    private void SaveAndCloseRecording() {
      if (_collector != null && _collector.Commands.Any()) {
        Item.SetScheduleInstance(_collector);
        var cfgStore = ((ServerProjectHandler)Item.Project.ProjectHandler).UserConfigStore;
        cfgStore.Save(Item, nameof(Item.ScheduleConfiguration), Item.ScheduleConfiguration);
      }
      _collector = null;
    }

    private string GetDayClassName(int dayClass) {
      if (Item.DayClassType == null)
        return null;
      var enumValue = Item.DayClassType.EnumValues.FirstOrDefault(c => Convert.ToInt32(c.Value) == dayClass);
      if (enumValue == null)
        return null;
      return enumValue.Name;
    }

    private void ExecuteCommands() {
      if (_playback == null)
        return;
      // distribute values to the outputs
      var now = Item.Time.TimeOfDay;
      // All outputs of one run carry this item's id as causality.
      var causalities = new[] { new ChangeCausality { CausalityID = Item.Id.ToString(), ClientID = 0 } };
      // Every command at or before now is due; if none is later than now, all are due.
      int i = _playback.FindIndex(c => c.Time > now);
      if (i < 0)
        i = _playback.Count;
      if (i == 0)
        return;
      var commands = _playback.Take(i).ToArray();
      // Executed commands are removed so each fires only once per day.
      _playback.RemoveRange(0, i);
      foreach (var c in commands) {
        _log.InfoFormat("PresenceSimulation {0}: Output[{1}]={2}", Item.Name, (!string.IsNullOrEmpty(c.OutputName) ? c.OutputName : c.OutputIndex.ToString()), c.Value);
        Item.SetValue(PresenceSimulation.OutputProperty, c.OutputIndex, c.Value, causalities);
      }
    }

    internal ScheduleCommand[] GetPendingPlaybackCommands() {
      if (_playback == null)
        return null;
      return _playback.ToArray();
    }

  }
}
