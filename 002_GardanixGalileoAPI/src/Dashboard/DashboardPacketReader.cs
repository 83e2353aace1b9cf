/*
 * Decodes dashboard element values from a packet's bytes, using the element layout of one
 * Dashboard. The constructor gives each element a fixed byte offset starting at 6 and stores a
 * reader closure per element ID. Each closure runs ReadElement, which converts the bytes by type
 * and size, applies an optional decimal scale and maps enumerated states to their values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API.Dashboard
{
    public class DashboardPacketReader
    {
        private Library.MachineConfiguration.Dashboard _dashboard;
        private Dictionary<int, Func<byte[], object>> elementReaders = new Dictionary<int, Func<byte[], object>>();

        public DashboardPacketReader(Library.MachineConfiguration.Dashboard dashboard)
        {
            _dashboard = dashboard;

            int index = 6;

            foreach (var element in dashboard.Elements)
            {
                // Copied per element because index keeps advancing after the closure is created.
                int currentIndex = index;

                elementReaders[element.ID] = (byte[] data) =>
                {
                    return ReadElement(currentIndex, element, data);
                };

                // A scaled element has one scale byte before its value, e.g. a 2-byte element at 6
                // followed by a scaled 4-byte one puts the scale byte at 8, the value at 9 to 12,
                // and the next element at 13.
                index = index + element.Size + (element.Scale ? 1 : 0);
            }
        }

        public bool TryReadElement(int elementID, byte[] data, out object value)
        {
            value = null;

            if (!elementReaders.ContainsKey(elementID))
            {
                // Unknown IDs return false with value null.
                return false;
            }

            value = elementReaders[elementID](data);

            return true;
        }

        private static object ReadElement(int currentIndex, Element element, byte[] packetData)
        {
            // The element's offset is checked against packetData[1] + 1; e.g. with byte 1 at 10,
            // an element starting at 13 yields ElementNull.
            int numberOfElements = packetData[1] + 1;

            // If the element is out of bounds, return ElementNull.
            if (currentIndex > numberOfElements)
                return ElementNull.Value;

            // Get the data.
            object value = ValueFromBytes(packetData.Skip(currentIndex + (element.Scale ? 1 : 0)).Take(element.Size).ToArray(), element.Type, element.Size, element.ElementEnum);

            if (element.Scale)
            {
                // The scale byte is a power of ten to divide by, e.g. raw 1234 with scale 2 gives
                // 12.34 as a double.
                double inc = Convert.ToDouble(value);
                double scale = packetData[currentIndex];

                value = inc / Math.Pow(10, scale);
            }

            // Need to lookup.
            if (element.ElementEnum != null && element.ElementEnum.Any())
            {
                // Enumerated elements return the matching state's Value; with no match, the number
                // itself is returned.
                int val = Convert.ToInt32(value);

                foreach (Enumeration enumeration in element.ElementEnum)
                {
                    if (enumeration.StateID == val)
                        return enumeration.Value;
                }
            }

            return value;
        }

        private static object ValueFromBytes(byte[] data, string dataType, int size, List<Enumeration> possibleValues)
        {
            // Type names compare case-insensitively; fault reads as unsigned, enum as signed, and
            // any other type gives null.
            switch (dataType.ToLower())
            {
                case "string":
                    return data.GetAsciiString(0, data.Length);
                case "signed":
                    return BytesToSignedNumber(data, size);
                case "unsigned":
                case "fault":
                    return BytesToUnsignedNumber(data, size);
                case "enum":
                    return BytesToSignedNumber(data, size);
                case "boolean":
                    return data.GetBoolean(0);
                default: return null;
            }
        }

        private static object BytesToSignedNumber(byte[] bytes, int size)
        {
            // Only sizes 1, 2, 4 and 8 decode; any other size returns int 0.
            switch (size)
            {
                case 1:
                    return (sbyte)bytes[0];
                case 2:
                    return bytes.GetInt16(0);
                case 4:
                    return bytes.GetInt32(0);
                case 8:
                    return bytes.GetInt64(0);
                default: return 0;
            }
        }

        private static object BytesToUnsignedNumber(byte[] bytes, int size)
        {
            switch (size)
            {
                case 1:
                    return bytes[0];
                case 2:
                    return bytes.GetUInt16(0);
                case 4:
                    return bytes.GetUInt32(0);
                case 8:
                    return bytes.GetUInt64(0);
                default: return 0;
            }
        }
    }
}
