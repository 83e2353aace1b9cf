/*
 * Static extension helpers for reading and writing fixed binary layouts in byte arrays, plus
 * string, number and list utilities. The Get* readers and Set writers go through BitConverter, so
 * multi-byte values use the machine's byte order. Every Set overload converts its value to bytes
 * and hands them to the byte[] overload. Resize builds on Pad, and the double form of
 * NumberOfDecimalPlaces builds on the decimal form.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Gardanix.Galileo.Library
{
    public static class Extensions
    {
        /// <summary>
        /// Returns as much of the requested range as exists instead of throwing. Null or empty
        /// input, or a position at or past the end, gives an empty string. For "abcdef" with
        /// position 4 and length 5, 6 &lt; 9, so the second branch returns "ef".
        /// </summary>
        public static string SafeSubstring(this string str, int position, int length)
        {
            if (String.IsNullOrEmpty(str))
                return "";
            else if (str.Length >= (position + length))
                return str.Substring(position, length);
            else if (str.Length >= (position + 1))
                return str.Substring(position);
            else
                return "";
        }

        /// <summary>
        /// Reads a two-byte year at startIndex, followed by a one-byte month and a one-byte day. A
        /// year of zero or below, or a zero month or day, yields DateTime.MinValue. A month or day
        /// outside the calendar still makes the DateTime constructor throw.
        /// </summary>
        public static DateTime GetDate(this byte[] bytes, int startIndex)
        {
            var year = BitConverter.ToInt16(bytes, startIndex);
            byte month = bytes[startIndex + 2];
            byte day = bytes[startIndex + 3];

            if (year > 0 && month > 0 && day > 0)
                return new DateTime(year, month, day);
            else
                return DateTime.MinValue;
        }

        public static string GetAsciiString(this byte[] bytes, int startIndex, int length)
        {
            var rtn = Encoding.ASCII.GetString(bytes, startIndex, length);

            // Trimming NUL from both ends turns a zero-padded fixed-width field into its text, and
            // an all-zero field into an empty string.
            return rtn.Trim('\0');
        }

        public static byte[] GetBytesFromAscii(this string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// Truncates or zero-fills to exactly length bytes in a new array: {1,2,3} resized to 5
        /// gives {1,2,3,0,0}, and resized to 2 gives {1,2}.
        /// </summary>
        public static byte[] Resize(this byte[] bytes, int length)
        {
            return bytes.Take(length).Pad((byte)0, length).ToArray();
        }

        /// <summary>
        /// Tries "true" or "false" in any letter case first, then falls back to a number, where
        /// only values above zero count as true. "2" and "0.5" give true; "0", "-1", null and other
        /// text give false. The numeric parse uses the current culture.
        /// </summary>
        public static bool ToBoolean(this string value)
        {
            bool bValue;
            if (Boolean.TryParse(value, out bValue))
                return bValue;

            double dValue;
            return Double.TryParse(value, out dValue) && dValue > 0;
        }

        /// <summary>
        /// This will set the byte[] data in the array starting at the startIndex
        /// </summary>
        public static void Set(this byte[] array, int startIndex, bool value)
        {
            var valueBytes = BitConverter.GetBytes(value);

            Set(array, startIndex, valueBytes);
        }

        /// <summary>
        /// This will set the byte[] data in the array starting at the startIndex
        /// </summary>
        public static void Set(this byte[] array, int startIndex, short value)
        {
            var valueBytes = BitConverter.GetBytes(value);

            Set(array, startIndex, valueBytes);
        }

        /// <summary>
        /// This will set the byte[] data in the array starting at the startIndex
        /// </summary>
        public static void Set(this byte[] array, int startIndex, int value)
        {
            var valueBytes = BitConverter.GetBytes(value);

            Set(array, startIndex, valueBytes);
        }

        /// <summary>
        /// This will set the byte[] data in the array starting at the startIndex
        /// </summary>
        public static void Set(this byte[] array, int startIndex, long value)
        {
            var valueBytes = BitConverter.GetBytes(value);

            Set(array, startIndex, valueBytes);
        }

        /// <summary>
        /// This will set the byte[] data in the array starting at the startIndex
        /// </summary>
        public static void Set(this byte[] array, int startIndex, ushort value)
        {
            var valueBytes = BitConverter.GetBytes(value);

            Set(array, startIndex, valueBytes);
        }

        /// <summary>
        /// This will set the byte[] data in the array starting at the startIndex
        /// </summary>
        public static void Set(this byte[] array, int startIndex, uint value)
        {
            var valueBytes = BitConverter.GetBytes(value);

            Set(array, startIndex, valueBytes);
        }

        /// <summary>
        /// This will set the byte[] data in the array starting at the startIndex
        /// </summary>
        public static void Set(this byte[] array, int startIndex, byte[] value)
        {
            // Copies byte by byte with no length check of its own, so running past the end of
            // array throws after the earlier bytes have already been written.
            for (int i = 0; i < value.Length; ++i)
            {
                array.SetValue(value.ElementAt(i), startIndex + i);
            }
        }

        public static bool GetBoolean(this byte[] array, int startIndex)
        {
            return BitConverter.ToBoolean(array, startIndex);
        }

        public static short GetInt16(this byte[] array, int startIndex)
        {
            return BitConverter.ToInt16(array, startIndex);
        }

        public static int GetInt32(this byte[] array, int startIndex)
        {
            return BitConverter.ToInt32(array, startIndex);
        }

        public static long GetInt64(this byte[] array, int startIndex)
        {
            return BitConverter.ToInt64(array, startIndex);
        }

        public static ushort GetUInt16(this byte[] array, int startIndex)
        {
            return BitConverter.ToUInt16(array, startIndex);
        }

        public static uint GetUInt32(this byte[] array, int startIndex)
        {
            return BitConverter.ToUInt32(array, startIndex);
        }

        public static ulong GetUInt64(this byte[] array, int startIndex)
        {
            return BitConverter.ToUInt64(array, startIndex);
        }

        /// <summary>
        /// Skip and Take clamp to the array, so a range past the end yields fewer bits instead of
        /// throwing. Bit 0 of the result is the lowest bit of the first byte.
        /// </summary>
        public static BitArray GetBits(this byte[] array, int startIndex, int length)
        {
            var bitBytes = array.Skip(startIndex).Take(length).ToArray();
            return new BitArray(bitBytes);
        }

        public static int NumberOfDecimalPlaces(this double number)
        {
            return Convert.ToDecimal(number).NumberOfDecimalPlaces();
        }

        public static int NumberOfDecimalPlaces(this decimal number)
        {
            var bits = decimal.GetBits(number);
            // A decimal keeps its scale in bits 16 to 23 of its fourth int, which is byte 2 of
            // that int's bytes. Both 1.25m and 1.50m give 2, because trailing zeros count toward
            // the scale.
            var exponent = BitConverter.GetBytes(bits[3])[2];

            return exponent;
        }

        /// <summary>
        /// Sums the two-byte words, read in machine byte order, into a ushort that wraps modulo
        /// 65536; a null array gives 0. On a little-endian machine {1,0,2,0} gives 1 + 2 = 3.
        /// </summary>
        public static ushort Get16BitChecksum(this byte[] array)
        {
            if (array == null)
                return 0;

            ushort checksum = 0;

            for (int i = 0; i < array.Length; i += 2)
            {
                if (i < array.Length)
                    checksum = (ushort)(checksum + array.GetUInt16(i));
            }

            return checksum;
        }

        /// <summary>
        /// Splits the list into consecutive copies of chunkSize items each, with the leftover in
        /// the last one; seven items with chunkSize 3 give sizes 3, 3 and 1.
        /// </summary>
        public static List<List<T>> ChunkList<T>(this List<T> list, int chunkSize)
        {
            var result = new List<List<T>>();

            for (int i = 0; i < list.Count; i += chunkSize)
            {
                result.Add(list.GetRange(i, Math.Min(chunkSize, list.Count - i)));
            }

            return result;
        }

        /// <summary>
        /// Reorders items rather than grouping them. The list is cut into numberOfCollections
        /// contiguous runs, with the first remainder runs one item longer, and the runs are then
        /// interleaved. Five items a to e over 2 collections give the runs [a,b,c] and [d,e], and
        /// the result a, d, b, e, c.
        /// </summary>
        public static List<T> Distribute<T>(this List<T> items, int numberOfCollections)
        {
            if (numberOfCollections < 1)
                throw new ArgumentException("numberOfCollections should be greater than 0");

            if (items == null || items.Count == 0)
                return new List<T>();

            var collections = Enumerable.Range(0, numberOfCollections).Select(i => new List<T>()).ToList();

            //Calculate the minimum size of the item count per collection
            var number = items.Count / numberOfCollections;

            //Get and distribute the remaining items in the first x collections
            var remainder = items.Count % numberOfCollections;

            var itemCount = 0;
            //Add items into the respective collections
            for (int i = 0; i < numberOfCollections; i++)
            {
                var count = number;

                if (i < remainder)
                    count++;

                collections[i].AddRange(items.Skip(itemCount).Take(count));

                itemCount += count;
            }

            var rtn = new List<T>();

            //Create the flattened list in a distributed way
            for (int i = 0; i < number + 1; i++)
            {
                // Each pass takes element i from every run in order. The number + 1 passes cover
                // the longest run, and shorter runs are skipped on the last pass.
                foreach (var collection in collections)
                {
                    if (i < collection.Count)
                        rtn.Add(collection.ElementAt(i));
                }
            }

            return rtn;
        }

        /// <summary>
        /// Always returns a new List that only grows to totalLength and never truncates; a null
        /// input is treated as empty.
        /// </summary>
        public static IEnumerable<T> Pad<T>(this IEnumerable<T> enumerable, T padValue, int totalLength)
        {
            if (enumerable == null)
                enumerable = Enumerable.Empty<T>();

            var rtn = new List<T>(enumerable);

            for (int i = rtn.Count; i < totalLength; ++i)
            {
                rtn.Add(padValue);
            }

            return rtn;
        }

        /// <summary>
        /// Compares position by position with Equals, so boxed values such as ints compare by
        /// value. Null arrays, differing lengths, or a null at any position, even where both arrays
        /// hold null there, give false.
        /// </summary>
        public static bool ElementsEqual(this Array array, Array compare)
        {
            if (array == null || compare == null)
                return false;

            if (array.Length != compare.Length)
                return false;

            for (int i = 0; i < array.Length; ++i)
            {
                var x = array.GetValue(i);
                var y = compare.GetValue(i);

                if (x != null && y != null)
                {
                    if (!x.Equals(y))
                        return false;
                }
                else if (x == null || y == null)
                    return false;
            }

            return true;
        }
    }
}
