/*
 * Exercises the OPC UA server driver by wiring it the way the host does. Host builds the config
 * object from the driver's ConfigObjectTypeAttribute, attaches a process port with datapoints, and
 * records status and value events. Tests call Open and then drive the driver directly through
 * AsyncReadValue and AsyncWriteValue, or through a real OpcClient. They check the recorded events,
 * node values read back over the wire, and log lines. Each test uses its own port, and disposing
 * Host closes the driver. The ValueHelper conversions and the PackML custom items are called
 * directly, without a server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.OpcUa;
using Lorvinor.Elvis.OpcUa.PackMLConverter;
using Lorvinor.Elvis.Server;
using Opc.UaFx;
using Opc.UaFx.Server;
using Xunit;
using static Lorvinor.Elvis.Server.DebugProcessPortEventType;

namespace PluginTests
{
    /// <summary>The OPC UA server driver joined as the host joins it, and the PackML custom items.</summary>
    public class OpcUaTests
    {
        /// <summary>
        /// Plays the host's part for one driver. It records every StatusChanged as its IsOpen value
        /// and every ProcessValueReceived as its Info, in arrival order.
        /// </summary>
        private sealed class Host : IDisposable
        {
            public readonly OpcUaServerProcessDriver Driver = new();
            public readonly OpcUaServerProcessDriverConfiguration Config;
            public readonly List<ProcessValueReceiveInfo> Values = new();
            public readonly List<bool> Status = new();

            public Host(int port)
            {
                // The config type is read from the driver's ConfigObjectTypeAttribute, so the test
                // uses the same class the host would create.
                var type = Driver.GetType().GetCustomAttribute<ConfigObjectTypeAttribute>().Type;
                Config = (OpcUaServerProcessDriverConfiguration)Activator.CreateInstance(type);
                Config.Port = port;
                ((AsyncProcessDriver)Driver).ConfigObject = Config;
                // The port must exist before Add, which appends datapoints to its
                // ConnectedDatapoints.
                Driver.Port = new ProcessPort();
                Driver.StatusChanged += (s, e) => Status.Add(e.IsOpen);
                Driver.ProcessValueReceived += (s, e) => Values.Add(e.Info);
            }

            /// <summary>
            /// The first address names the datapoint and its path, and every address becomes a
            /// ProcessAddress. The returned DatapointType is what AsyncReadValue and
            /// AsyncWriteValue take. It can still be changed before Open, as the enum test does.
            /// </summary>
            public DatapointType Add(Type dataType, object value, params string[] addresses)
            {
                var type = new DatapointType { DataType = dataType };
                var datapoint = new Datapoint { Name = addresses[0], Path = addresses[0], DatapointType = type, Value = value };
                datapoint.ProcessAddresses.AddRange(addresses.Select(a => new ProcessAddress { Address = a }));
                Driver.Port.ConnectedDatapoints.Add(new DatapointImpl(datapoint));
                return type;
            }

            public OpcClient Client()
            {
                // A service name adds a path segment after the port. For example, the https schema
                // with port 4859 and name Elvis gives an endpoint ending in :4859/Elvis, matching
                // what the driver logs.
                var service = string.IsNullOrEmpty(Config.OpcServiceName) ? "" : "/" + Config.OpcServiceName;
                var client = new OpcClient($"{Config.SchemaDescription}://{Dns.GetHostName()}:{Config.Port}{service}");
                // Connect throws InvalidOperationException when no server answers, which the close
                // and user tests count on.
                client.Connect();
                return client;
            }

            /// <summary>
            /// Tests that already closed the driver call Close a second time here.
            /// </summary>
            public void Dispose() => Driver.Close();
        }

        private static void Check(ProcessValueReceiveInfo info, DebugProcessPortEventType type, string address, object value)
        {
            // Compared as one tuple, so a failure shows event type, address and value together.
            Assert.Equal((type, address, value), (info.EventType, info.Address, info.Value));
        }

        private static IDictionary<string, object> Run(object item, string input, object value)
        {
            return new CustomItemCallContext(new Project(true, null)).Run(item, new Dictionary<string, object> { [input] = value });
        }

        [Fact]
        public void Open_LogsEndpointAndSecurity_AndPublishesOneTypedNodePerAddress()
        {
            using var log = new LogCapture();
            using var host = new Host(4850);
            // Adds a short, an int published under two addresses, and a DateTime, which the driver
            // rejects with an error log line.
            host.Add(typeof(short), (short)7, "Level");
            host.Add(typeof(int), 9, "Counter", "CounterCopy");
            host.Add(typeof(DateTime), DateTime.Now, "Stamp");

            host.Driver.Open();

            // Subset allows other log lines; these four must all be among them.
            Assert.Subset(log.Lines.ToHashSet(), new HashSet<string>
            {
                $"INFO Server will be started on endpoint opc.tcp://{Dns.GetHostName()}:4850.",
                "INFO Add policy sing and encrypt, algorithm basic256sha256",
                "INFO Create self signed certificate.",
                "ERROR Unexpected data type System.DateTime.",
            });
            Assert.Contains(log.Lines, l => l.StartsWith("INFO Certificate stores") && l.Contains(@"OpcUaServer\Trusted Peer Certificates"));
            Assert.Equal(new[] { true }, host.Status);
            // The server sits in the private _server field. It must hold exactly one endpoint
            // policy: sign and encrypt with Basic256Sha256.
            var server = (OpcServer)typeof(OpcUaServerProcessDriver).GetField("_server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Driver);
            var policy = Assert.Single(server.Security.EndpointPolicies);
            Assert.Equal((OpcSecurityMode.SignAndEncrypt, OpcSecurityAlgorithm.Basic256Sha256), (policy.Mode, policy.Algorithm));
            var client = host.Client();
            // Both addresses of the int datapoint read 9. Stamp, whose type was rejected, reads
            // null.
            Assert.Equal(new object[] { (short)7, 9, 9, null }, new[] { "Level", "Counter", "CounterCopy", "Stamp" }.Select(a => client.ReadNode("ns=1;s=" + a)));
        }

        [Fact]
        public void AsyncWriteValue_StoresValueInNode_AndReportsWriteRequest()
        {
            using var host = new Host(4851);
            var type = host.Add(typeof(short), null, "Level");
            host.Driver.Open();

            // The written value reaches the node and is reported once as WriteRequestFromServer.
            host.Driver.AsyncWriteValue("Level", (short)258, type);

            Check(Assert.Single(host.Values), WriteRequestFromServer, "Level", (short)258);
            Assert.Equal((short)258, host.Client().ReadNode("ns=1;s=Level"));
        }

        [Fact]
        public void AsyncReadValue_ReportsNodeValue_NothingOnceClosed()
        {
            using var host = new Host(4852);
            var type = host.Add(typeof(short), (short)42, "Level");
            host.Driver.Open();

            host.Driver.AsyncReadValue("Level", type);
            // After Close the second read is dropped, so only the first is recorded.
            host.Driver.Close();
            host.Driver.AsyncReadValue("Level", type);

            Check(Assert.Single(host.Values), ReadRequestReceived, "Level", (short)42);
        }

        [Fact]
        public void ClientWrite_ReportsValueForEveryAddressOfTheDatapoint()
        {
            using var log = new LogCapture();
            using var host = new Host(4853);
            host.Add(typeof(int), null, "Counter", "CounterCopy");
            host.Driver.Open();
            var client = host.Client();

            // Each client write is reported for its own address with event type Unknown, in write
            // order, and logs no error.
            client.WriteNode("ns=1;s=Counter", 5);
            client.WriteNode("ns=1;s=CounterCopy", 6);

            Check(host.Values[0], Unknown, "Counter", 5);
            Check(host.Values[1], Unknown, "CounterCopy", 6);
            Assert.DoesNotContain(log.Lines, l => l.StartsWith("ERROR"));
        }

        [Fact]
        public void Close_StopsServer_ClientCannotConnect()
        {
            using var host = new Host(4854);
            host.Driver.Open();
            host.Client();

            host.Driver.Close();

            Assert.Throws<InvalidOperationException>(() => host.Client());
        }

        /// <summary>
        /// Reversing the bytes of 258 = 0x0102 gives 0x0201 = 513. The wider types follow the same
        /// rule over their full width, and Byte, being a single byte, stays 7.
        /// </summary>
        [Theory]
        [InlineData("Int16", "258", "513")]
        [InlineData("UInt16", "258", "513")]
        [InlineData("Int32", "16909060", "67305985")]
        [InlineData("UInt32", "16909060", "67305985")]
        [InlineData("Int64", "72623859790382856", "578437695752307201")]
        [InlineData("UInt64", "72623859790382856", "578437695752307201")]
        [InlineData("Single", "2.0000155", "8.000061")]
        [InlineData("Double", "2.000000000000029", "131072.00000000186")]
        [InlineData("Byte", "7", "7")]
        public void ReverseByteOrder_ReversesNumericValues_OnWriteAndOnClientWrite(string typeName, string value, string reversed)
        {
            var dataType = Type.GetType("System." + typeName);
            // Parsing uses the invariant culture and converts to the row's type, so 2.0000155
            // becomes a Single on any locale.
            object Parse(string s) => Convert.ChangeType(s, dataType, CultureInfo.InvariantCulture);
            using var host = new Host(4855);
            host.Config.ReverseByteOrder = true;
            var type = host.Add(dataType, null, "First", "Second");
            host.Driver.Open();

            // The value goes once through the driver and once through a client. Both ways it is
            // reported reversed, and the driver's write also stores the reversed value in the
            // node.
            host.Driver.AsyncWriteValue("First", Parse(value), type);
            host.Client().WriteNode("ns=1;s=Second", Parse(value));

            Check(host.Values[0], WriteRequestFromServer, "First", Parse(reversed));
            Assert.Equal(Parse(reversed), host.Client().ReadNode("ns=1;s=First"));
            Check(host.Values[1], Unknown, "Second", Parse(reversed));
        }

        [Fact]
        public void Open_PublishesEnumByteDatapointAsByteArrayOfOnes()
        {
            using var host = new Host(4856);
            var type = host.Add(typeof(byte), null, "Mode");
            // The type is changed after Add but before Open. With three enum values, the node
            // reads as a byte array of three ones.
            type.Attributes = DatapointAttributes.Enum;
            type.EnumValues.AddRange(Enumerable.Range(0, 3).Select(i => new DatapointEnumValue()));

            host.Driver.Open();

            Assert.Equal(new byte[] { 1, 1, 1 }, host.Client().ReadNode("ns=1;s=Mode"));
        }

        [Fact]
        public void UnknownAddress_LogsNoNode_AndStillReportsTheRequest()
        {
            using var log = new LogCapture();
            using var host = new Host(4857);
            var type = host.Add(typeof(short), null, "Level");
            host.Driver.Open();

            // No node exists for this address. Each call logs the error once and still reports its
            // request, the read with a null value.
            host.Driver.AsyncReadValue("Nope", type);
            host.Driver.AsyncWriteValue("Nope", (short)3, type);

            Assert.Equal(2, log.Lines.Count(l => l == "ERROR No data node assigned to the address Nope."));
            Check(host.Values[0], ReadRequestReceived, "Nope", null);
            Check(host.Values[1], WriteRequestFromServer, "Nope", (short)3);
        }

        /// <summary>
        /// A password with a matching entry in the driver's Users opens the server. A password
        /// without one makes Open throw with the message below, raise no status event and leave
        /// nothing to connect to. No password opens without any Users entry.
        /// </summary>
        [Theory]
        [InlineData("pw", "pw", true)]
        [InlineData("pw", null, false)]
        [InlineData(null, null, true)]
        public void Open_WithUserAndPassword_RequiresAUserTheHostKnows(string? password, string? knownPassword, bool opens)
        {
            using var host = new Host(4858);
            host.Config.UserName = "operator";
            host.Config.UserPassword = password;
            if (knownPassword != null)
                host.Driver.Users["operator"] = knownPassword;

            // The as cast keeps only an InvalidOperationException; any other exception becomes
            // null here.
            var refused = Record.Exception(() => host.Driver.Open()) as InvalidOperationException;

            Assert.Equal(opens ? null : "No configuration with a valid user and password found", refused?.Message);
            Assert.Equal(opens ? new[] { true } : new bool[0], host.Status);
            Assert.Equal(opens, Record.Exception(() => host.Client()) == null);
        }

        [Fact]
        public void Open_WithHttpsSchemaAndServiceName_UsesHttpsEndpoint()
        {
            using var log = new LogCapture();
            using var host = new Host(4859);
            // The https schema and the service name change the logged endpoint, and a client can
            // still connect to it.
            host.Config.Schema = OpcUaSchemes.https;
            host.Config.OpcServiceName = "Elvis";

            host.Driver.Open();

            Assert.Contains($"INFO Server will be started on endpoint https://{Dns.GetHostName()}:4859/Elvis.", log.Lines);
            host.Client();
        }

        [Fact]
        public void OpcDateTime_KeepsItsMilliseconds_ThroughSendAndReceive()
        {
            // ValueHelper is not public and its two methods are static, so they are reached by
            // reflection and invoked with a null target.
            var helper = typeof(OpcUaServerProcessDriver).Assembly.GetType("Lorvinor.Elvis.OpcUa.ValueHelper");
            var type = new DatapointType { DataType = typeof(DateTime), ProcessTypeInfo = "OPCUA_DT" };
            var log = ElvisLogManager.GetLogger(typeof(OpcUaTests));
            var time = new DateTime(2024, 3, 15, 10, 30, 45, 123);

            // With ProcessTypeInfo OPCUA_DT, a DateTime sent and then received must keep its 123
            // milliseconds.
            var sent = helper.GetMethod("ConvertProcessValueToSend").Invoke(null, new object[] { type, time, false, log });
            var received = helper.GetMethod("ConvertProcessValueReceived").Invoke(null, new[] { type, sent, false, log });

            Assert.Equal(time, received);
        }

        [Theory]
        [InlineData(65, "A")]
        [InlineData(200, "?")]
        public void PackMLChar_GivesOneCharacterString(byte packMLChar, string expected)
        {
            // Byte 65 gives the one-character string A; the row with 200 expects a question mark.
            Assert.Equal(expected, Run(new PackML_CharToElvisString(), "PackMLChar", packMLChar)["ElvisString"]);
        }

        /// <summary>
        /// In the eight-byte rows, 24 becomes 2024, 95 becomes 1995, and 123 becomes the
        /// milliseconds. The seven-byte row must leave the output as preset.
        /// </summary>
        [Theory]
        [InlineData("24,3,15,10,30,45,123,0", "2024-03-15T10:30:45.123")]
        [InlineData("95,12,31,23,59,59,0,0", "1995-12-31T23:59:59")]
        [InlineData("24,3,15,10,30,45,123", "2000-01-01")]
        public void PackMLDT_ConvertsEightBytes_OtherLengthsKeepTheOutput(string bytes, string expected)
        {
            // Preset to 2000-01-01 so that a rejected input shows as an unchanged output.
            var item = new PackML_DTToElvisDateTime { ElvisDateTime = new DateTime(2000, 1, 1) };

            var outputs = Run(item, "PackML_DT", bytes.Split(',').Select(byte.Parse).ToArray());

            Assert.Equal(DateTime.Parse(expected, CultureInfo.InvariantCulture), outputs["ElvisDateTime"]);
        }
    }
}
