using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    /// <summary>
    /// Holds information about the configurable items for a Machine.
    /// </summary>
    [Serializable]
    [XmlRoot("Parameter")]
    public class Parameter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Parameter" /> class.
        /// </summary>
        public Parameter()
        {
            // An instance always starts with an empty Values list and DataType "Number", so code
            // that calls Values.Any() or First() never meets null unless a caller or the
            // deserializer sets it to null.
            this.Values = new List<ParameterValue>();
            this.DataType = "Number";
            this.ParameterNumber = 0;
            this.Name = string.Empty;
            this.Size = 0;
            this.Description = string.Empty;
            this.AccessLevel = 0;
        }

        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        /// <value>
        /// The type of the data.
        /// </value>
        [XmlAttribute]
        public string DataType { get; set; }

        /// <summary>
        /// Gets or sets the number of the parameter.
        /// </summary>
        /// <value>
        /// The number of the parameter.
        /// </value>
        [XmlAttribute]
        public uint ParameterNumber { get; set; }

        /// <summary>
        /// Gets or sets the name of the parameter.
        /// </summary>
        /// <value>
        /// The name of the parameter.
        /// </value>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the size of the parameter in bytes.
        /// </summary>
        /// <value>
        /// The size.
        /// </value>
        [XmlAttribute]
        public int Size { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        [XmlAttribute]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the access level.
        /// </summary>
        /// <value>
        /// The access level.
        /// </value>
        [XmlAttribute]
        public int AccessLevel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [automatic send].
        /// </summary>
        /// <value>
        /// <c>true</c> if [automatic send]; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute]
        public bool AutoSend { get; set; }

        /// <summary>
        /// Gets or sets the values.
        /// </summary>
        /// <value>
        /// The values.
        /// </value>
        [XmlElement]
        public List<ParameterValue> Values { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [requires password].
        /// </summary>
        /// <value>
        /// <c>true</c> if [requires password]; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute]
        public bool RequiresPassword { get; set; }

        /// <summary>
        /// Gets or sets the allowed locales as a comma-delimited list. A parameter will be hidden from users that are not in the allowed locales list.
        /// </summary>
        [XmlAttribute]
        public string AllowedLocales { get; set; }

        /// <summary>
        /// Gets the allowed locales as a list. A parameter will be hidden from users that are not in the allowed locales list.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<string> AllowedLocalesList
        {
            get
            {
                // A null AllowedLocales yields an empty sequence. Empty entries are dropped, so
                // "en,,fr" gives two locales and a trailing comma adds none.
                return (this.AllowedLocales ?? "").Split(new[] { ",", }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Gets or sets the actual value of the parameter.
        /// </summary>
        /// <value>
        /// The actual value.
        /// </value>
        [XmlIgnore]
        public object ActualValue { get; set; }

        /// <summary>
        /// Gets the scale factor as determined from the possible values.
        /// </summary>
        [XmlIgnore]
        public double ScaleFactor
        {
            get
            {
                // The scale comes only from the first allowed value. A missing list, an empty list
                // or a zero scale all give 1, so the scaling methods never divide by zero.
                if (this.Values != null && this.Values.Any())
                {
                    double scale = this.Values.First().ScaleFactor;
                    if (scale != 0)
                    {
                        return scale;
                    }
                }

                return 1;
            }
        }

        /// <summary>
        /// Scales the actual value to the raw parameter value using the scale factor from the allowed values.
        /// </summary>
        public object ScaleActualValue()
        {
            if (this.ActualValue == null)
            {
                return null;
            }

            if (this.DataType == "Number")
            {
                // The result is always a double, whatever integer type ActualValue held. With a
                // scale of 10, an actual value of 2.5 becomes 25.0.
                return Convert.ToDouble(this.ActualValue) * this.ScaleFactor;
            }
            else
            {
                return this.ActualValue;
            }
        }

        /// <summary>
        /// Descales the give value to the actual parameter value using the scale factor from the allowed values.
        /// </summary>
        public object DescaleValue(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (this.DataType == "Number")
            {
                // This is the inverse of ScaleActualValue. With a scale of 10, a raw value of 25
                // becomes 2.5.
                return Convert.ToDouble(value) / this.ScaleFactor;
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Converts the parameter and value to a string.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}: {1}", this.Name, this.ActualValue);
        }

        /// <summary>
        /// Sets the default value.
        /// </summary>
        public void SetDefaultValue()
        {
            this.ActualValue = this.GetDefaultValue();
        }

        /// <summary>
        /// Gets the default value for this parameter.
        /// </summary>
        public object GetDefaultValue()
        {
            // Arrays build their default from every element's own Value. An empty string makes
            // ValueFromString take its per-element branch.
            if (this.DataType == "Array")
            {
                return ValueFromString(string.Empty, this.DataType, this.Size, this.Values);
            }
            else if (this.Values.Any())
            {
                var possibleValue = this.Values.First();
                // A type on the first allowed value overrides the parameter's type. A null type
                // falls back to the parameter's own type.
                return ValueFromString(possibleValue.Value, possibleValue.DataType ?? this.DataType, possibleValue.Size, possibleValue.Values);
            }

            return null;
        }

        /// <summary>
        /// Sets the value from string.
        /// </summary>
        /// <param name="input">The input.</param>
        public void SetValueFromString(string input)
        {
            this.ActualValue = this.GetValueFromString(input);
        }

        /// <summary>
        /// Gets the value of the string into the correct data type for this parameter.
        /// </summary>
        public object GetValueFromString(string input)
        {
            return ValueFromString(input, this.DataType, this.Size, this.Values);
        }

        /// <summary>
        /// Determines whether the value is valid for this parameter, subject to the allowed values if configured.
        /// </summary>
        public bool IsValidValue(string input)
        {
            object actualValue;
            try
            {
                actualValue = this.GetValueFromString(input);
            }
            catch (OverflowException)
            {
                // A number outside the parameter's unsigned type is not a valid value.
                return false;
            }
            if (actualValue == null)
            {
                return false;
            }
            else if (this.DataType == "Number")
            {
                // A Number with no allowed values is always invalid, because range checking needs
                // the first entry.
                if (!this.Values.Any())
                {
                    return false;
                }

                // Only the first allowed value takes part in validation.
                return this.Values.First().IsValidValue(actualValue);
            }

            // Strings, Enums, Booleans and Arrays are valid whenever the conversion produced a
            // value.
            return true;
        }

        /// <summary>
        /// Sets the value from bytes.
        /// </summary>
        /// <param name="data">The data.</param>
        public void SetValueFromBytes(byte[] data)
        {
            this.ActualValue = ValueFromBytes(data, this.DataType, this.Size, this.Values);
        }

        /// <summary>
        /// Sets the value from feature parameter.
        /// </summary>
        /// <param name="featureParameter">The feature parameter.</param>
        public void SetValueFromFeatureParameter(FeatureParameter featureParameter)
        {
            // A feature parameter with a different number is ignored without any error.
            if (featureParameter.ParameterNumber == this.ParameterNumber)
            {
                this.SetValueFromString(featureParameter.Value);
            }
        }

        /// <summary>
        /// Sets the values for an array.
        /// </summary>
        public void SetArrayValues(List<ParameterValue> list)
        {
            if (this.DataType == "Array")
            {
                // The element values are converted with their own DataType, with no fallback to
                // the parent type.
                this.ActualValue = list.Select(p => ValueFromString(p.Value, p.DataType, p.Size, p.Values)).ToArray();
                foreach (var item in list)
                {
                    // Values are copied back by name. An element whose name matches no entry in
                    // Values changes only ActualValue.
                    var match = this.Values.FirstOrDefault(p => p.Name == item.Name);
                    if (match != null)
                    {
                        match.Value = item.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the byte array for the value.
        /// </summary>
        public byte[] GetBytesFromValue()
        {
            if (this.ActualValue == null)
            {
                return new byte[0];
            }

            return GetBytesFromValue(this.DataType, this.Size, this.ActualValue, this.Values);
        }

        /// <summary>
        /// Gets the byte array for data.
        /// </summary>
        public static byte[] GetBytesFromValue(string dataType, int size, object actualValue, List<ParameterValue> possibleValues)
        {
            switch (dataType)
            {
                case "String":
                    // The ASCII bytes are padded with zeros up to the declared size.
                    return actualValue.ToString().GetBytesFromAscii().Pad<byte>(0, size).ToArray();
                case "Number":
                    return NumberToBytes(actualValue, size).Pad<byte>(0, size).ToArray();
                case "Enum":
                    // An Enum is written as the bytes of the matching allowed value, using that
                    // value's own type and size. No match gives an empty array.
                    var foundValue = possibleValues.FirstOrDefault(v => v.Value == actualValue.ToString());
                    if (foundValue != null)
                    {
                        return GetBytesFromValue(foundValue.DataType ?? dataType, foundValue.Size, foundValue.Value, foundValue.Values);
                    }

                    return new byte[0];
                case "Boolean":
                    // BitConverter writes a bool as a single byte, which is then zero-padded to
                    // the declared size.
                    return BitConverter.GetBytes(Convert.ToBoolean(actualValue)).Pad<byte>(0, size).ToArray();
                case "Array":
                    var arrayData = new List<byte>();
                    var arrayValues = actualValue as object[];
                    int offset = 0;
                    // One slot of arrayValues is read per allowed value, in order. A shorter
                    // arrayValues stops the loop and the rest is zero-padded below.
                    foreach (var value in possibleValues)
                    {
                        if (offset >= arrayValues.Length)
                        {
                            break;
                        }

                        string currentValue = arrayValues[offset++].ToString();
                        arrayData.AddRange(NumberToBytes(currentValue, value.Size));
                    }

                    // The concatenated elements are cut at the declared size and padded with zeros
                    // if shorter. For example, elements of size 2 and 4 with a size of 4 keep only
                    // the first 4 bytes.
                    return arrayData.Take(size).Pad<byte>(0, size).ToArray();
                default:
                    return new byte[0];
            }
        }

        /// <summary>
        /// Sets the value from bytes.
        /// </summary>
        private static object ValueFromBytes(byte[] data, string dataType, int size, List<ParameterValue> possibleValues)
        {
            switch (dataType)
            {
                case "String":
                    return data.GetAsciiString(0, data.Length);
                case "Number":
                    return BytesToNumber(data, size);
                case "Enum":
                    if (possibleValues != null)
                    {
                        // Each candidate's bytes are decoded with that candidate's own type and
                        // compared as text with its Value. The first match wins.
                        var foundValue = possibleValues.FirstOrDefault(p => p.Value == (ValueFromBytes(data, p.DataType, p.Size, p.Values) ?? "").ToString());
                        if (foundValue != null)
                        {
                            return ValueFromString(foundValue.Value, foundValue.DataType ?? dataType, foundValue.Size, foundValue.Values);
                        }
                    }

                    break;
                case "Boolean":
                    return data.GetBoolean(0);
                case "Array":
                    var arrayData = new List<object>();
                    int offset = 0;
                    if (possibleValues != null)
                    {
                        foreach (var pv in possibleValues)
                        {
                            // Each element takes the next pv.Size bytes. The decoded text is also
                            // written back into that element's Value.
                            var value = ValueFromBytes(data.Skip(offset).Take(pv.Size).ToArray(), pv.DataType ?? dataType, pv.Size, pv.Values);
                            if (value != null)
                            {
                                pv.Value = value.ToString();
                                arrayData.Add(value);
                            }

                            offset += pv.Size;
                            // Decoding stops once the data runs out, so short data returns fewer
                            // elements than possibleValues holds.
                            if (offset >= data.Length)
                            {
                                break;
                            }
                        }
                    }

                    return arrayData.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Sets the value from string.
        /// </summary>
        private static object ValueFromString(string data, string dataType, int size, List<ParameterValue> possibleValues)
        {
            switch (dataType)
            {
                case "String":
                    // The text is cut to the declared byte size.
                    return data.SafeSubstring(0, size);
                case "Number":
                    return StringToNumber(data, size);
                case "Enum":
                    if (possibleValues != null)
                    {
                        var foundValue = possibleValues.FirstOrDefault(p => p.Value == data);
                        if (foundValue != null)
                        {
                            return ValueFromString(foundValue.Value, foundValue.DataType ?? dataType, foundValue.Size, foundValue.Values);
                        }
                    }

                    break;
                case "Boolean":
                    return data.ToBoolean();
                case "Array":
                    if (!string.IsNullOrWhiteSpace(data) && possibleValues != null)
                    {
                        var parts = data.Split(',');
                        var arrayData = new List<object>();
                        // The comma-separated count must equal the element count. Otherwise the
                        // method falls through and returns null.
                        if (parts.Length == possibleValues.Count)
                        {
                            int offset = 0;
                            foreach (var pv in possibleValues)
                            {
                                var value = ValueFromString(parts[offset++], pv.DataType, pv.Size, pv.Values);
                                // Elements that fail to convert are left out, so the result can be
                                // shorter than possibleValues.
                                if (value != null)
                                {
                                    arrayData.Add(value);
                                }
                            }

                            return arrayData.ToArray();
                        }
                    }
                    else if (possibleValues != null)
                    {
                        var arrayData = new List<object>();
                        foreach (var pv in possibleValues)
                        {
                            var value = ValueFromString(pv.Value, pv.DataType ?? dataType, pv.Size, pv.Values);
                            if (value != null)
                            {
                                arrayData.Add(value);
                            }
                        }

                        return arrayData.ToArray();
                    }

                    break;
            }

            return null;
        }

        /// <summary>
        /// Changes a string to a value.
        /// </summary>
        private static object StringToNumber(string value, int size)
        {
            double number;
            // Parsing uses the current culture. The double is rounded to the target unsigned type,
            // so 2.5 becomes 2, 3.5 becomes 4, and a negative value throws an OverflowException.
            if (double.TryParse(value, out number))
            {
                switch (size)
                {
                    case 1:
                        return Convert.ToByte(number);
                    case 2:
                        return Convert.ToUInt16(number);
                    case 4:
                        return Convert.ToUInt32(number);
                    case 8:
                        return Convert.ToUInt64(number);
                }
            }

            // A size other than 1, 2, 4 or 8, or unparseable text, gives the int -1 rather than
            // null.
            return -1;
        }

        /// <summary>
        /// Changes a byte array to a value.
        /// </summary>
        private static object BytesToNumber(byte[] bytes, int size)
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
            }

            // A size other than 1, 2, 4 or 8 gives the int -1.
            return -1;
        }

        /// <summary>
        /// Changes an object to a byte array.
        /// </summary>
        private static byte[] NumberToBytes(object value, int size)
        {
            switch (size)
            {
                case 1:
                    return new[] { Convert.ToByte(value) };
                case 2:
                    return BitConverter.GetBytes(Convert.ToUInt16(value));
                case 4:
                    return BitConverter.GetBytes(Convert.ToUInt32(value));
                case 8:
                    return BitConverter.GetBytes(Convert.ToUInt64(value));
            }

            // An unsupported size produces no bytes. The callers then zero-pad the output to the
            // declared size.
            return new byte[0];
        }

        /// <summary>
        /// Gets or sets the display name if diffrent from the name
        /// </summary>
        [XmlIgnore]
        public string DisplayName { get; set; }
    }
}
