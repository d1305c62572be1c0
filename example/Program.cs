// The host's part for each plug-in, so that every job can be started from the command line:
// dotnet run --project example -- COMMAND ARGS (see README.md).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Lorvinor.Elvis.ConsumptionReportDispatch;
using Lorvinor.Elvis.ConsumptionReportTrend;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.CustomItemConsumptionTrend;
using Lorvinor.Elvis.DesignExtensibility;
using Lorvinor.Elvis.ExchangeConnection;
using Lorvinor.Elvis.OpcUa;
using Lorvinor.Elvis.OpcUa.PackMLConverter;
using Lorvinor.Elvis.PresenceSimulation;
using Lorvinor.Elvis.Server;
using Microsoft.Windows.Design.Metadata;
using Opc.UaFx;
using PropertyAttributes = Lorvinor.Elvis.Core.PropertyAttributes;

// Invariant culture makes every double.Parse, DateTime.Parse and Convert call below, and every
// printed number, read and write the same text on any machine: "1.5" stays one and a half instead
// of failing where a comma is the decimal separator.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// log4net is configured for the repository of the assembly holding ElvisLogManager, the same
// repository its GetLogger draws from, so plug-in log lines reach the console as level, short
// logger name and message.
BasicConfigurator.Configure(LogManager.GetRepository(typeof(ElvisLogManager).Assembly), new ConsoleAppender { Layout = new PatternLayout("%-5level %logger{1} - %message%newline") });
// With no arguments the command is empty and falls through to the usage text.
var command = args.Length > 0 ? args[0] : "";
switch (command)
{
    case "presence": Presence(args[1]); break;
    // PreSnapshot is optional and passed as null when only one list is given; each list is
    // comma-separated readings as Readings parses them.
    case "trend": RunCustomItem(new CustomItemTrend(), new() { ["Snapshot"] = Readings(args[1]), ["PreSnapshot"] = args.Length > 2 ? Readings(args[2]) : null }); break;
    case "report": Report(Enum.Parse<PeriodType>(args[1]), args[2]); break;
    case "opcua": OpcUa(args[1]); break;
    case "packml-char": RunCustomItem(new PackML_CharToElvisString(), new() { ["PackMLChar"] = byte.Parse(args[1]) }); break;
    // The bytes come as one comma-separated decimal list, e.g. "1,2,3,4,5,6,7,8".
    case "packml-dt": RunCustomItem(new PackML_DTToElvisDateTime(), new() { ["PackML_DT"] = args[1].Split(',').Select(byte.Parse).ToArray() }); break;
    case "design": Design(); break;
    // Exit code 2 marks a usage error; every handled command returns 0.
    default: Console.WriteLine("usage: presence SCRIPT | trend SNAPSHOT [PRESNAPSHOT] | report PERIOD READINGS | opcua SCRIPT | packml-char BYTE | packml-dt B0,...,B7 | design"); return 2;
}
return 0;

// Each non-blank line not starting with '#' is one command, trimmed and split on runs of spaces,
// so "a  b" gives ["a", "b"] and words[0] always exists.
static IEnumerable<string[]> Script(string path) =>
    File.ReadLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries));

// The order matters: bool, then int, then double, then the raw text, so "true" gives true, "3" an
// int, "3.5" a double and "on" the string "on".
static object Parse(string text) =>
    bool.TryParse(text, out var b) ? b : int.TryParse(text, out var i) ? i : double.TryParse(text, out var d) ? d : text;

// An empty field becomes null, so "1,,3" gives [1.0, null, 3.0].
static object[] Readings(string text) => text.Split(',').Select(t => t.Length == 0 ? null : (object)double.Parse(t)).ToArray();

// Arrays are printed element by element, because Convert.ToString on an array gives only its type
// name.
static string Show(object value) => value is Array array ? string.Join(", ", array.Cast<object>()) : Convert.ToString(value);

// Run sets each input by property name, calls Execute and returns every [Output] property; a key
// that is not an [Input] property throws ArgumentException.
static void RunCustomItem(object item, Dictionary<string, object> inputs)
{
    foreach (var output in new CustomItemCallContext(new Project(true, null)).Run(item, inputs))
        Console.WriteLine($"{output.Key}: {Show(output.Value)}");
}

static void Presence(string script)
{
    // The project handler keeps its files in this fresh temporary folder, which is listed at the
    // end.
    var folder = Directory.CreateTempSubdirectory("userconfig").FullName;
    // A server project makes Add create the item's Impl, so ApplyChange below goes through
    // Impl.Execute.
    var project = new Project(true, new ServerProjectHandler(folder));
    var item = new PresenceSimulation { Name = "PresenceSimulation" };
    project.Add(item);
    var loaded = false;
    // The first line that is not outputs, dayclasses or randomshift triggers LoadComplete, so
    // configuration lines must come before value lines to be seen by ProjectLoadComplete.
    foreach (var words in Script(script))
    {
        // Each name adds one configuration entry; entry i names element i of Output, as printed at
        // the end.
        if (words[0] == "outputs")
            item.OutputConfiguration.AddRange(words.Skip(1).Select(n => new Property(null, n, n, typeof(object), PropertyAttributes.Configuration, BindingBehaviour.Optional)));
        else if (words[0] == "dayclasses")
        {
            // Day classes are numbered by position: "dayclasses Work Free" gives Work=0 and
            // Free=1.
            var type = new DatapointType { Name = "DayClassType", DataType = typeof(int), Attributes = DatapointAttributes.Enum };
            type.EnumValues.AddRange(words.Skip(1).Select((n, i) => new DatapointEnumValue { Name = n, Value = i }));
            project.Add(type);
            item.DayClassTypeReference = type.Name;
        }
        else if (words[0] == "randomshift")
            item.RandomShift = double.Parse(words[1]);
        else
        {
            if (!loaded)
                project.LoadComplete();
            loaded = true;
            Console.WriteLine($"> {string.Join(' ', words)}");
            // A value line is "Prop[.Element] value": "Output.Lamp 1" reads the static
            // OutputProperty field, and FlattenHierarchy also finds fields of base classes such as
            // Item.EnabledProperty.
            var name = words[0].Split('.');
            var prop = (Property)typeof(PresenceSimulation).GetField(name[0] + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
            // Index -1 addresses the whole property, as Item.SetValue treats it.
            var index = name.Length > 1 ? item.GetArrayPropertyIndexFromName(prop, name[1]) : -1;
            var value = prop == PresenceSimulation.TimeProperty ? DateTime.Parse(words[1]) : Parse(words[1]);
            // ApplyChange sets the value, then lets Impl.Execute decide; a false answer restores
            // the old value, except for Enabled, and is printed as rejected.
            if (!project.ApplyChange(item, prop, index, value))
                Console.WriteLine($"rejected: {string.Join(' ', words)}");
        }
    }
    for (var i = 0; i < item.OutputConfiguration.Count; ++i)
        Console.WriteLine($"Output[{item.OutputConfiguration[i].Name}]: {item.Output[i]}");
    // Files are sorted by path so the listing comes out in a stable order.
    foreach (var file in Directory.GetFiles(folder).OrderBy(f => f))
        Console.WriteLine($"--- {Path.GetFileName(file)}{Environment.NewLine}{File.ReadAllText(file)}");
}

static void Report(PeriodType period, string readings)
{
    var project = new Project(true, null);
    var report = new ConsumptionReport { Name = "ConsumptionReport" };
    // Each non-blank line is "history,input,time,value".
    foreach (var fields in File.ReadLines(readings).Where(l => l.Trim().Length > 0).Select(l => l.Split(',')))
    {
        // Only the first line of a history adds its reference, so each history is listed once,
        // with the input given on its first line.
        if (!report.HistoryReferences.Any(r => r.History == fields[0]))
            report.HistoryReferences.Add(new HistoryReference { History = fields[0], Input = fields[1] });
        // AddReading stores the time as UTC; GetConsumption later gives the last reading minus the
        // first inside the window.
        report.AddReading(fields[0], DateTime.Parse(fields[2]), double.Parse(fields[3]));
    }
    var trend = new ConsumptionReportTrend { Name = "ReportTrend", ConsumptionReportReference = report.Name, Period = period };
    // Both items are in the project before LoadComplete, so each ProjectLoadComplete runs with the
    // other already resolvable by name.
    project.Add(report);
    project.Add(trend);
    project.LoadComplete();
    // Writing true to RefreshOutputs goes through the binder as an incoming change would.
    project.ApplyChange(trend, ConsumptionReportTrend.RefreshOutputsProperty, -1, true);
    Console.WriteLine($"Snapshot: {Show(trend.Snapshot)}");
    Console.WriteLine($"PreSnapshot: {Show(trend.PreSnapshot)}");
}

static void OpcUa(string script)
{
    var driver = new OpcUaServerProcessDriver();
    // The configuration class is the one named by the driver's [ConfigObjectType], so "config"
    // lines set properties of whatever class the driver declares.
    var config = Activator.CreateInstance(driver.GetType().GetCustomAttribute<ConfigObjectTypeAttribute>().Type);
    ((AsyncProcessDriver)driver).ConfigObject = (ProcessDriverConfiguration)config;
    driver.Port = new ProcessPort();
    driver.StatusChanged += (s, e) => Console.WriteLine($"StatusChanged: {e.IsOpen}{(e.Message == null ? "" : " " + e.Message)}");
    driver.ProcessValueReceived += (s, e) => Console.WriteLine($"ProcessValueReceived: {e.Info.EventType} {e.Info.Address}={Show(e.Info.Value)}");
    // Maps each process address to its datapoint type, so write, read and client lines can convert
    // their text and pass the type.
    var types = new Dictionary<string, DatapointType>();
    foreach (var words in Script(script))
    {
        switch (words[0])
        {
            case "config":
                var prop = config.GetType().GetProperty(words[1]);
                // The property's TypeDescriptor converter turns the text into its type, e.g.
                // "4840" into an int for an int property.
                prop.SetValue(config, TypeDescriptor.GetConverter(prop.PropertyType).ConvertFromInvariantString(words[2]));
                break;
            case "user": driver.Users[words[1]] = words[2]; break;
            case "datapoint":
                // The type word is a System type name such as Int32, or "Enum:N" for a byte type
                // with N values: "Enum:3" gives Value0=0, Value1=1, Value2=2.
                var isEnum = words[2].StartsWith("Enum:");
                var type = new DatapointType { Name = words[2], DataType = isEnum ? typeof(byte) : Type.GetType("System." + words[2]), Attributes = isEnum ? DatapointAttributes.Enum : DatapointAttributes.None };
                if (isEnum)
                    type.EnumValues.AddRange(Enumerable.Range(0, int.Parse(words[2].Substring(5))).Select(i => new DatapointEnumValue { Name = "Value" + i, Value = (byte)i }));
                var datapoint = new Datapoint { Name = words[1], Path = "Datapoints/" + words[1], DatapointType = type };
                datapoint.ProcessAddresses.AddRange(words.Skip(3).Select(a => new ProcessAddress { Address = a }));
                driver.Port.ConnectedDatapoints.Add(new DatapointImpl(datapoint));
                // When two datapoints share an address, the later one's type wins.
                foreach (var address in words.Skip(3))
                    types[address] = type;
                break;
            case "open":
                // A failed Open is only printed, so the rest of the script still runs.
                try { driver.Open(); }
                catch (Exception ex) { Console.WriteLine($"Open failed: {ex.Message}"); }
                break;
            case "write": driver.AsyncWriteValue(words[1], Convert.ChangeType(words[2], types[words[1]].DataType), types[words[1]]); break;
            case "read": driver.AsyncReadValue(words[1], types[words[1]]); break;
            // Writes as an OPC UA client to the endpoint the driver's configuration describes.
            case "client": OpcClientWrite(driver.ConfigObject, words[1], Convert.ChangeType(words[2], types[words[1]].DataType)); break;
            case "close": driver.Close(); break;
        }
    }
}

static void OpcClientWrite(OpcUaServerProcessDriverConfiguration config, string address, object value)
{
    var endpoint = $"{config.SchemaDescription}://{Dns.GetHostName()}:{config.Port}" + (string.IsNullOrEmpty(config.OpcServiceName) ? "" : "/" + config.OpcServiceName);
    var client = new OpcClient(endpoint);
    client.Connect();
    // The node id is namespace 1 with the address as its string identifier.
    client.WriteNode($"ns=1;s={address}", value);
}

static void Design()
{
    // Every IProvideAttributeTable type in the design assembly is created, non-public constructors
    // allowed, and its table collected.
    var tables = typeof(ExchangeCalendar).Assembly.GetTypes().Where(t => typeof(IProvideAttributeTable).IsAssignableFrom(t))
        .Select(t => ((IProvideAttributeTable)Activator.CreateInstance(t, true)).AttributeTable).ToList();
    foreach (var type in new[] { typeof(ExchangeCalendar), typeof(ExchangeCalendarOutputProperty), typeof(ExchangeMessagingDriverConfiguration) })
    {
        Console.WriteLine($"{type.Name}: {string.Join("; ", tables.SelectMany(t => t.GetCustomAttributes(type).Cast<object>()).Select(Describe))}");
        // DeclaredOnly lists only each class's own public properties, not those inherited from
        // Item.
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            Console.WriteLine($"  {prop.Name}: {string.Join("; ", tables.SelectMany(t => t.GetCustomAttributes(type, prop.Name).Cast<object>()).Select(Describe))}");
    }
}

// Known designer attributes are printed as Name=value, the toolbox bitmap also shows whether its
// resource stream is found, and any other attribute falls back to ToString.
static string Describe(object attribute) => attribute switch
{
    DisplayNameAttribute a => $"DisplayName={a.DisplayName}",
    CategoryAttribute a => $"Category={a.Category}",
    DescriptionAttribute a => $"Description={a.Description}",
    BrowsableAttribute a => $"Browsable={a.Browsable}",
    ToolboxTabAttribute a => $"ToolboxTab={a.Name}",
    ToolboxBitmapResourceAttribute a => $"ToolboxBitmap={a.Name} ({(a.GetStream() != null ? "found" : "not found")})",
    DesignerPropertyInformationAttribute a => $"Bindable={a.Bindable}, ListDisplayMode={a.ListDisplayMode}",
    _ => attribute.ToString(),
};
