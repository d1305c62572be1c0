/*
 * Drives a PresenceSimulation item through a server project whose user config store lives in a
 * temporary folder. All changes are applied as property changes: time, inputs, day class, PlayBack
 * and Enabled. Recording and night statistics are checked by loading what the item saved under
 * ScheduleConfiguration and NightStatistics and formatting it as strings. Playback is checked
 * through the Output array and the log. Calling Start again within a test gives a fresh item over
 * the same folder, so saved data carries over to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.PresenceSimulation;
using Lorvinor.Elvis.Server;
using Xunit;
using static Lorvinor.Elvis.PresenceSimulation.PresenceSimulation;

namespace PluginTests
{
    /// <summary>PresenceSimulation as the host joins it: server project, user config store, binder.</summary>
    public sealed class PresenceSimulationTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own store folder,
        /// which Dispose deletes.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("presence").FullName;
        private Project _project;
        private PresenceSimulation _item;

        public PresenceSimulationTests()
        {
            Start();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Recording_StoresEachInputChange_AndSavesOnTheNextDay()
        {
            // Day class 1 is Holiday. Changes at 05:00 and 07:30 are held and saved only when day
            // 2 starts, as one schedule of output index, name, time and value. The recording of
            // day 2 then replaces it when day 3 starts.
            Set(DayClassProperty, 1);
            At(1, "05:00");
            In("Blind", true);
            At(1, "07:30");
            In("Light", 42);
            Assert.Null(Stored());
            At(2, "05:00");
            Assert.Equal(new[] { "Holiday [1] [Holiday]: 1 Blind 05:00:00 True; 0 Light 07:30:00 42" }, Stored());
            In("Light", 0);
            At(3, "05:00");
            Assert.Equal(new[] { "Holiday [1] [Holiday]: 0 Light 05:00:00 0" }, Stored());
        }

        [Theory]
        [InlineData("06:00", true)]
        [InlineData("06:01", false)]
        public void Recording_StartsOnlyWhenTheDayBeginsBySix(string first, bool recorded)
        {
            // Without a day class type, the stored schedule is named DayClass2 and has no day
            // class names.
            Start(dayClasses: false);
            Set(DayClassProperty, 2);
            // A day is recorded only if its first time is no later than 06:00; an input changed at
            // 06:00 is then stored with that time.
            At(1, first);
            In("Light", 1);
            At(2, "05:00");
            Assert.Equal(recorded ? new[] { "DayClass2 [2] []: 0 Light 06:00:00 1" } : null, Stored());
        }

        [Fact]
        public void NightStatistics_CountsNightValues_AndSavesPercentagesAfterFour()
        {
            // Light is x at 01:59, a sample that must not count; FirstNight then samples on, on
            // and off.
            In("Light", "x");
            At(1, "01:59");
            FirstNight();
            Assert.Null(Statistics());
            // The night is saved once 04:00 has passed. Two of three samples on gives 66.667, and
            // one off gives 33.333.
            At(1, "04:01");
            Assert.Equal(new[] { "Light: on 66.667, off 33.333" }, Statistics());
        }

        [Fact]
        public void NightStatistics_FoldsASecondNightIntoTheSavedOne()
        {
            FirstNight();
            At(1, "04:01");
            // A new item over the same folder loads the saved night, and its own night is all on.
            // The expected values fit 0.8 × 66.667 + 0.2 × 100 = 73.333 and 0.8 × 33.333 = 26.667.
            Start();
            In("Light", "on");
            At(2, "03:00");
            At(2, "04:01");
            Assert.Equal(new[] { "Light: on 73.333, off 26.667" }, Statistics());
        }

        [Fact]
        public void NightStatistics_KeepsTheTenHighestValues_Normalised()
        {
            // Samples from 02:00 to 02:13 give 0 three times and 1 to 11 once each. Ten values are
            // kept, 0 and nine others, holding 12 samples: 0 has 3/12 = 25.000 and each other
            // value 1/12 = 8.333.
            for (var i = 0; i < 14; ++i)
            {
                In("Light", Math.Max(0, i - 2));
                At(1, $"02:{i:00}");
            }
            At(1, "04:01");
            var values = Statistics().Single().Split(", ");
            Assert.Equal(10, values.Length);
            Assert.Equal("Light: 0 25.000", values[0]);
            Assert.All(values.Skip(1), v => Assert.EndsWith(" 8.333", v));
        }

        [Fact]
        public void Playback_FiresTheDayClassCommands_WhenTimeReachesThem()
        {
            // Workday is class 0 and Holiday class 1. Only the commands of the current class may
            // fire, each writing its value to the output at its index.
            _item.SetScheduleInstance(Schedule("Workday", 0, (0, "Light", "05:00", 7)));
            _item.SetScheduleInstance(Schedule("Holiday", 1, (1, "Blind", "05:00", true), (0, "Light", "07:30", 42)));
            Set(DayClassProperty, 1);
            Set(PlayBackProperty, true);
            using var log = new LogCapture();
            // At 04:59 of day 2 nothing has fired; at 05:00 Blind gets True and at 07:30 Light
            // gets 42, each with one log line.
            At(2, "04:59");
            Assert.Null(_item.Output[1]);
            At(2, "05:00");
            Assert.Equal(new object[] { null, true }, new[] { _item.Output[0], _item.Output[1] });
            At(2, "07:30");
            Assert.Equal(42, _item.Output[0]);
            Assert.Equal(new[] { "INFO PresenceSimulation PS: Output[Blind]=True", "INFO PresenceSimulation PS: Output[Light]=42" }, log.Lines);
        }

        [Theory]
        [InlineData(0, "11:59", "12:00")]
        [InlineData(0.5, "05:59", "18:00")]
        public void Playback_FiresEachCommandOnce_AtItsShiftedTime(double randomShift, string before, string due)
        {
            // Shift 0.5 weighs each hour 0.5 to 1.5 before scaling, so 12:00 lands between 06:00 and 18:00.
            _item.RandomShift = randomShift;
            _item.SetScheduleInstance(Schedule("Workday", 0, (0, "Light", "12:00", 1)));
            Set(PlayBackProperty, true);
            using var log = new LogCapture();
            At(1, before);
            Assert.Empty(log.Lines);
            // Setting the due time twice and then 23:59 must still leave one log line, because
            // each command fires once.
            At(1, due);
            At(1, due);
            At(1, "23:59");
            Assert.Single(log.Lines);
        }

        [Theory]
        [InlineData(0, "up", "down")]
        [InlineData(0, "down", null)]
        [InlineData(1, "up", null)]
        public void Playback_SetsADominantNightValue_OnItsOwnInputsOutput(int others, string current, string? expected)
        {
            // Three night samples of "down", then the others: 100% is dominant, 75% is not.
            for (var i = 0; i < 3 + others; ++i)
            {
                In("Blind", i < 3 ? "down" : "half");
                At(1, $"02:{i:00}");
            }
            At(1, "04:01");
            // Output[1] is Blind's output. It is set to the dominant night value only when the
            // current input differs from it. With a fourth sample of half, down holds 75% and is
            // not dominant.
            In("Blind", current);
            Set(PlayBackProperty, true);
            At(2, "01:00");
            Assert.Equal(new object[] { null, expected }, new[] { _item.Output[0], _item.Output[1] });
        }

        [Fact]
        public void DayClassChange_MovesTheOpenRecordingToTheNewClass()
        {
            // A recording begun under the default class is saved under Holiday when the class
            // changes to 1 before the day ends.
            At(1, "05:00");
            In("Light", 1);
            Set(DayClassProperty, 1);
            At(2, "05:00");
            Assert.Equal(new[] { "Holiday [1] [Holiday]: 0 Light 05:00:00 1" }, Stored());
        }

        [Fact]
        public void DayClassChange_ReloadsPlaybackForTheNewClass()
        {
            _item.SetScheduleInstance(Schedule("Workday", 0, (0, "Light", "05:00", 7)));
            _item.SetScheduleInstance(Schedule("Holiday", 1, (0, "Light", "05:00", 42)));
            Set(PlayBackProperty, true);
            // At 00:10 of day 1 Workday is playing; after the switch, Holiday's 05:00 command
            // fires with 42.
            At(1, "00:10");
            Set(DayClassProperty, 1);
            At(1, "05:00");
            Assert.Equal(42, _item.Output[0]);
        }

        [Theory]
        [InlineData("PlayBack")]
        [InlineData("Enabled")]
        public void Switching_PlayBackOrEnabled_DropsTheRecording(string switched)
        {
            At(1, "05:00");
            In("Light", 1);
            var playBack = switched == "PlayBack";
            var prop = playBack ? PlayBackProperty : Item.EnabledProperty;
            // PlayBack on and off again, or Enabled off and on again.
            _project.ApplyChange(_item, prop, -1, playBack);
            // Whichever property was switched, the open recording of day 1 is dropped and nothing
            // is saved on day 2.
            Set(prop, !playBack);
            At(2, "05:00");
            Assert.Null(Stored());
        }

        [Fact]
        public void DisabledItem_RejectsChanges_ButKeepsEnabledAsSet()
        {
            At(1, "05:00");
            // Turning Enabled off returns false, yet Enabled ends up false. After that, time and
            // input changes are rejected and leave both as they were.
            Assert.False(_project.ApplyChange(_item, Item.EnabledProperty, -1, false));
            Assert.False(_item.Enabled);
            Assert.False(_project.ApplyChange(_item, TimeProperty, -1, new DateTime(2026, 12, 2)));
            Assert.False(_project.ApplyChange(_item, InputProperty, 0, 1));
            Assert.Equal(new DateTime(2026, 12, 1, 5, 0, 0), _item.Time);
            Assert.Null(_item.Input[0]);
        }

        [Fact]
        public void LoadComplete_SizesAndNamesInputAndOutput_ByOutputConfiguration()
        {
            // Output and Input get one entry per OutputConfiguration entry, Light at index 0 and
            // Blind at 1, so Input can also be read by name.
            Assert.Equal(new object[2], _item.GetValue(OutputProperty));
            Assert.Equal(new object[2], _item.GetValue(InputProperty));
            In("Blind", "down");
            Assert.Equal(new object[] { null, "down" }, _item.GetValue(InputProperty));
            Assert.Equal("down", _item.Input["Blind"]);
        }

        private void Start(bool dayClasses = true)
        {
            // Outputs and the day class type are added before LoadComplete, which sizes Input and
            // Output from them; the enum maps Workday to 0 and Holiday to 1.
            _project = new Project(true, new ServerProjectHandler(_folder));
            _item = new PresenceSimulation { Name = "PS" };
            _project.Add(_item);
            _item.OutputConfiguration.AddRange(new[] { "Light", "Blind" }.Select(n => new Property(null, n, n, typeof(object), PropertyAttributes.Configuration, BindingBehaviour.Optional)));
            if (dayClasses)
            {
                var type = new DatapointType { Name = "DayClassType", DataType = typeof(int), Attributes = DatapointAttributes.Enum };
                type.EnumValues.AddRange(new[] { "Workday", "Holiday" }.Select((n, i) => new DatapointEnumValue { Name = n, Value = i }));
                _project.Add(type);
                _item.DayClassTypeReference = type.Name;
            }
            _project.LoadComplete();
        }

        private void Set(Property prop, object value, int index = -1)
        {
            // Every change must be accepted; index -1 addresses the whole property, any other
            // index one array entry.
            Assert.True(_project.ApplyChange(_item, prop, index, value));
        }

        private void At(int day, string time)
        {
            // All days fall in December 2026.
            Set(TimeProperty, new DateTime(2026, 12, day) + TimeSpan.Parse(time, CultureInfo.InvariantCulture));
        }

        private void In(string name, object value)
        {
            // Input entries are addressed by the name of their output configuration entry.
            Set(InputProperty, value, _item.GetArrayPropertyIndexFromName(InputProperty, name));
        }

        /// <summary>Light is "on" at 02:00 and 03:00 and "off" at 04:00; Blind has no value.</summary>
        private void FirstNight()
        {
            In("Light", "on");
            At(1, "02:00");
            At(1, "03:00");
            In("Light", "off");
            At(1, "04:00");
        }

        private static ScheduleInstance Schedule(string name, int dayClass, params (int Index, string Name, string Time, object Value)[] commands)
        {
            var schedule = new ScheduleInstance { Name = name, DayClasses = { dayClass } };
            schedule.Commands.AddRange(commands.Select(c => new ScheduleCommand { OutputIndex = c.Index, OutputName = c.Name, Time = TimeSpan.Parse(c.Time, CultureInfo.InvariantCulture), Value = c.Value }));
            return schedule;
        }

        private T Load<T>(string name)
        {
            // The store keeps entries per item and name; through the ?. in Stored and Statistics,
            // an entry never saved comes back as null.
            return (T)((ServerProjectHandler)_project.ProjectHandler).UserConfigStore.Load(_item, name, typeof(T));
        }

        private string[] Stored()
        {
            return Load<List<ScheduleInstance>>("ScheduleConfiguration")?.Select(s => $"{s.Name} [{string.Join(",", s.DayClasses)}] [{string.Join(",", s.DayClassNames)}]: "
                + string.Join("; ", s.Commands.Select(c => $"{c.OutputIndex} {c.OutputName} {c.Time} {c.Value}"))).ToArray();
        }

        private string[] Statistics()
        {
            // Percentages are written with three decimals in the invariant culture, so 2 of 3
            // shows as 66.667.
            return Load<List<ValueStatistics>>("NightStatistics")?.Select(s => $"{s.InputName}: "
                + string.Join(", ", s.Values.Select(v => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.000}", v.Value, v.Percentage)))).ToArray();
        }
    }
}
