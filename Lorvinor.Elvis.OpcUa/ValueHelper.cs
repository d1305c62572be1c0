/*
 * Converts values and node addresses between the form used by datapoints and the form used on the
 * OPC UA wire. For numeric types, values can be byte-swapped, and two process type tags change the
 * value form: "OPCUA_CHAR" maps a one-character string to a single ASCII byte, and "OPCUA_DT" maps
 * a DateTime to an 8-byte S7 style date and time with BCD milliseconds. The send and receive
 * conversions run the byte swap first and then the tag conversion. Address helpers switch the part
 * before ';' between a namespace name and its index, and a map helper groups datapoints by the
 * converted address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lorvinor.Elvis.Core;
using Lorvinor.Elvis.CustomBehaviour;
using Lorvinor.Elvis.Server;
using Opc.UaFx;

namespace Lorvinor.Elvis.OpcUa
{
    internal static class ValueHelper
    {
        /// <summary>
        /// Reverses the byte order of a numeric value if requested.
        /// </summary>
        public static object? InvertByteOrder(DatapointType dpType, object? value, bool reverseByteOrder)
        {
            // With the flag off, every value passes through unchanged, whatever its type.
            if (!reverseByteOrder)
                return value;

            // Dispatch is on the declared datapoint type, but the boxed value must also be exactly
            // that type; any mismatch, null or other type breaks out and the value is returned as
            // given.
            switch (dpType.DataType.Name)
            {
                case "Int16":
                    {
                        if (value is not short shortValue)
                            break;

                        // Example: short 1 gives bytes {01,00}, reversed {00,01}, which reads back
                        // as 256; swapping twice restores the original.
                        var shortByteArray = BitConverter.GetBytes(shortValue);
                        Array.Reverse(shortByteArray);
                        return BitConverter.ToInt16(shortByteArray, 0);
                    }
                case "UInt16":
                    {
                        if (value is not ushort ushortVal)
                            break;

                        var ushortByteArray = BitConverter.GetBytes(ushortVal);
                        Array.Reverse(ushortByteArray);
                        return BitConverter.ToUInt16(ushortByteArray, 0);
                    }

                case "Int32":
                    {
                        if (value is not int intValue)
                            break;

                        var intByteArray = BitConverter.GetBytes(intValue);
                        Array.Reverse(intByteArray);
                        return BitConverter.ToInt32(intByteArray, 0);
                    }

                case "UInt32":
                    {
                        if (value is not uint uintValue)
                            break;

                        var uintByteArray = BitConverter.GetBytes(uintValue);
                        Array.Reverse(uintByteArray);
                        return BitConverter.ToUInt32(uintByteArray, 0);
                    }

                case "Int64":
                    {
                        if (value is not long longValue)
                            break;

                        var longByteArray = BitConverter.GetBytes(longValue);
                        Array.Reverse(longByteArray);
                        return BitConverter.ToInt64(longByteArray, 0);
                    }

                case "UInt64":
                    {
                        if (value is not ulong ulongVal)
                            break;

                        var ulongByteArray = BitConverter.GetBytes(ulongVal);
                        Array.Reverse(ulongByteArray);
                        return BitConverter.ToUInt64(ulongByteArray, 0);
                    }

                case "Single":
                    {
                        if (value is not float floatVal)
                            break;

                        var floatByteArray = BitConverter.GetBytes(floatVal);
                        Array.Reverse(floatByteArray);
                        return BitConverter.ToSingle(floatByteArray, 0);
                    }

                case "Double":
                    {
                        if (value is not double doubleValue)
                            break;

                        var doubleByteArray = BitConverter.GetBytes(doubleValue);
                        Array.Reverse(doubleByteArray);
                        return BitConverter.ToDouble(doubleByteArray, 0);
                    }
            }

            // Types with no case here, such as bool, byte, string and DateTime, come back as they
            // were passed.
            return value;
        }

        /// <summary>
        /// Appends to the caller's dictionary: datapoints sharing a converted address end up in one
        /// list, and an address that fails conversion is stored in its original form.
        /// </summary>
        public static void CreateAddressDpMap(Dictionary<string, List<Datapoint>> nodes, List<DatapointImpl> connectedDatapoints, IElvisLog log, OpcReadOnlyNamespaceCollection? namespaces)
        {
            foreach (var datapoint in connectedDatapoints)
            {
                foreach (var pa in datapoint.Item.ProcessAddresses)
                {
                    // replace namespace name with number
                    var addr = ToNamespaceIndex(pa.Address, namespaces, log);
                    // Adds a list for an address only the first time it appears, so later
                    // datapoints join the existing list.
                    nodes.TryGetValue(addr, out var list);
                    if (list == null)
                    {
                        list = new List<Datapoint>();
                        nodes[addr] = list;
                    }

                    list.Add(datapoint.Item);
                    log.Info($"Process address {addr} subscribed for data change events for datapoint {datapoint.Item.Path}.");
                }
            }
        }

        /// <summary>
        /// Turns "namespaceName;identifier" into "ns=index;identifier", with the index taken from
        /// the supplied namespace table.
        /// </summary>
        public static string ToNamespaceIndex(string address, OpcReadOnlyNamespaceCollection? namespaces, IElvisLog log)
        {
            var splitted = address.Split(';');
            // An address without exactly one ';' cannot be split into namespace and identifier and
            // is returned unchanged.
            if (splitted.Length != 2)
            {
                log.Error($"Unexpected format of process address {address}.");
                return address;
            }

            var namespaceIndex = namespaces?.ResolveIndex(splitted[0]);
            // Example: "urn:plant;s=Temp" with that namespace at index 3 gives "ns=3;s=Temp"; a
            // null table gives a null index, the comparison is false, and the error path is taken.
            if (namespaceIndex > -1) return string.Format("ns={0};{1}", namespaceIndex, splitted[1]);

            log.Error($"Could not find namespace index from namespace {splitted[0]}.");
            return address;
        }

        /// <summary>
        /// The reverse direction of ToNamespaceIndex: builds "namespaceName;identifier" from a node
        /// id.
        /// </summary>
        public static string ToNamespace(OpcNodeId nodeId, OpcReadOnlyNamespaceCollection namespaces, IElvisLog log)
        {
            string elvisNs;
            var splitted = nodeId.ToString().Split(';');
            // Keeps the part after ';' when the id text has exactly one; otherwise the whole text
            // is used as the identifier.
            var val = splitted.Length == 2 ? splitted[1] : nodeId.ToString();
            // Without a namespace value on the node id, the numeric index goes in front of ';', so
            // the lookup below can turn it into a name.
            if (string.IsNullOrEmpty(nodeId.Namespace.Value))
            {
                elvisNs = string.Format("{0};{1}", nodeId.NamespaceIndex, val);
            }
            else
            {
                elvisNs = nodeId.Namespace.Value + ";" + val;
            }

            splitted = elvisNs.Split(';');
            if (splitted.Length != 2)
            {
                log.Error($"Unexpected format of process address {elvisNs}.");
                return elvisNs;
            }

            // A namespace value put in front above does not parse as an integer, so that form
            // reaches the error log and comes back as built.
            if (int.TryParse(splitted[0], out var nsIndex))
            {
                string? ns = namespaces?.ResolveValue(nsIndex);
                if (!string.IsNullOrEmpty(ns))
                    return ns + ";" + splitted[1];
            }

            // Any lookup that fails returns the intermediate "index;identifier" or
            // "namespace;identifier" text instead of throwing.
            log.Error($"Could not find namespace from namespace index {splitted[0]}.");
            return elvisNs;
        }

        /// <summary>
        /// Prepares a datapoint value for writing to OPC UA: byte swap first, then conversion for
        /// the type tag, if any.
        /// </summary>
        public static object? ConvertProcessValueToSend(DatapointType dpType, object? value, bool reverseByteOrder, IElvisLog log)
        {
            value = InvertByteOrder(dpType, value, reverseByteOrder);
            if (string.IsNullOrEmpty(dpType.ProcessTypeInfo))
                return value;

            switch (dpType.ProcessTypeInfo)
            {
                case "OPCUA_CHAR":
                    {
                        // A non-string value is logged and returned after the byte swap, without
                        // conversion.
                        if (value is not string charVal)
                        {
                            log.Error("Could not convert elvis value to OPC CHAR because it is not a string");
                            break;
                        }
                        else
                        {
                            // Only the first ASCII byte is sent; an empty string gives 0, and
                            // characters outside ASCII come out as the encoder's replacement byte.
                            var charBytes = Encoding.ASCII.GetBytes(charVal);
                            byte charByte = 0x00;
                            if (charBytes.Length > 0)
                                charByte = charBytes[0];

                            return charByte;
                        }
                    }

                case "OPCUA_DT":
                    {
                        if (value is not DateTime dt)
                        {
                            log.Error("Could not convert elvis value to byte array of OPC UA type DT because it is not of type DateTime");
                            return value;
                        }

                        var byteArray = new byte[8];
                        // Years before 2000 are stored minus 1900, later ones minus 2000: 1995
                        // gives 95 and 2024 gives 24.
                        byteArray[0] = (byte)(dt.Year < 2000 ? dt.Year - 1900 : dt.Year - 2000);
                        byteArray[1] = (byte)dt.Month;
                        byteArray[2] = (byte)dt.Day;
                        byteArray[3] = (byte)dt.Hour;
                        byteArray[4] = (byte)dt.Minute;
                        byteArray[5] = (byte)dt.Second;

                        // S7 BCD: the last 4 nibbles hold the milliseconds
                        // as hundreds, tens and ones, followed by the day of week
                        var milliSecondsBytes = MillisecondsToS7BCD(dt.Millisecond, (int)dt.DayOfWeek + 1);
                        // DayOfWeek counts Sunday as 0, so the +1 gives 1 to 7; 345 ms on a Monday
                        // becomes bytes 0x34 and 0x52.
                        byteArray[6] = milliSecondsBytes[0];
                        byteArray[7] = milliSecondsBytes[1];
                        return byteArray;
                    }
            }

            return value;
        }

        /// <summary>
        /// Reverses ConvertProcessValueToSend for a value read from OPC UA; any failed check logs
        /// and returns the byte-swapped value unchanged.
        /// </summary>
        public static object? ConvertProcessValueReceived(DatapointType dpType, object? opcValue, bool reverseByteOrder, IElvisLog log)
        {
            opcValue = InvertByteOrder(dpType, opcValue, reverseByteOrder);
            if (string.IsNullOrEmpty(dpType.ProcessTypeInfo))
                return opcValue;

            switch (dpType.ProcessTypeInfo)
            {
                case "OPCUA_CHAR":
                    if (opcValue is byte b)
                    {
                        // One byte becomes a one-character string; bytes above 127 decode to the
                        // ASCII encoder's replacement character.
                        var barr = new byte[] { b };
                        var charArr = Encoding.ASCII.GetChars(barr);
                        return new string(charArr);
                    }
                    else
                    {
                        log.Error("Could not convert opc value to String because it is not a byte.");
                        break;
                    }

                case "OPCUA_DT":
                    if (opcValue is not byte[] barray)
                    {
                        log.Error("Could not convert opc value to DateTime because it is not a byte array.");
                        break;
                    }

                    if (barray.Length != 8)
                    {
                        log.Error("Byte array of length 8 expected for opc variable of type DT.");
                        break;
                    }

                    // Bytes are decoded only when the datapoint itself is a DateTime.
                    if (dpType.DataType != typeof(DateTime))
                    {
                        log.Error("Only the conversion from OPC_DT to DateTime is supported.");
                        break;
                    }

                    // Year bytes 90 and above mean 1900 onwards and lower ones 2000 onwards, so 95
                    // gives 1995 and 24 gives 2024.
                    var year = barray[0] >= 90 ? 1900 + barray[0] : 2000 + barray[0];
                    byte month = barray[1];
                    byte day = barray[2];
                    byte hour = barray[3];
                    byte minute = barray[4];
                    byte second = barray[5];
                    // Milliseconds are decoded from BCD the way MillisecondsToS7BCD encodes them:
                    // hundreds and tens in byte 6, ones in the high nibble of byte 7. Out of range
                    // bytes make the DateTime constructor throw.
                    var millisecond = (barray[6] >> 4) * 100 + (barray[6] & 0x0F) * 10 + (barray[7] >> 4);
                    return new DateTime(year, month, day, hour, minute, second, millisecond);
            }

            return opcValue;
        }

        /// <summary>
        /// Packs milliseconds 0 to 999 as three BCD digits across two bytes, with the day of week
        /// in the low nibble of the second byte.
        /// </summary>
        private static byte[] MillisecondsToS7BCD(int milliseconds, int dayOfWeek)
        {
            var byteArray = new byte[2];
            var lstDigits = GetDigits(milliseconds).ToList();

            // Digits arrive least significant first, so index 2 is hundreds; missing digits count
            // as 0, which covers milliseconds below 100 and zero.
            var hundreds = lstDigits.Count >= 3 ? lstDigits[2] : 0;
            var tens = lstDigits.Count >= 2 ? lstDigits[1] : 0;
            var ones = lstDigits.Count >= 1 ? lstDigits[0] : 0;
            byteArray[0] = (byte)((hundreds << 4) + tens);
            byteArray[1] = (byte)((ones << 4) + dayOfWeek);
            return byteArray;
        }

        /// <summary>
        /// Yields the decimal digits from least to most significant; 0 or a negative input yields
        /// nothing.
        /// </summary>
        private static IEnumerable<int> GetDigits(int source)
        {
            while (source > 0)
            {
                var digit = source % 10;
                source /= 10;
                yield return digit;
            }
        }
    }
}
