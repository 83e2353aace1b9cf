#region Imports
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
#endregion

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    [Serializable]
    public class ParameterValue
    {
        public ParameterValue()
        {
            this.Units = string.Empty;
            this.LowLimit = 0;
            this.HighLimit = 0;
            this.ScaleFactor = 0;
            this.Value = string.Empty;
            this.Name = string.Empty;
        }

        /// <summary>
        /// The SI units for this parameter value. For example: Amps
        /// </summary>
        [XmlAttribute]
        public string Units { get; set; }

        /// <summary>
        /// The low limit for valid input. 
        /// </summary>
        [XmlAttribute]
        public double LowLimit { get; set; }

        /// <summary>
        /// The high limit for valid input.
        /// </summary>
        [XmlAttribute]
        public double HighLimit { get; set; }

        /// <summary>
        /// Example: if the motor firmware takes milliamps, the iDrive Factor 0.001
        /// Example: if the motor firmware takes tenth of a percent, the iDrive Factor 0.1
        /// </summary>
        [XmlAttribute]
        public double ScaleFactor { get; set; }

        /// <summary>
        /// The current/visible value. If there is a ScaleFactor, this will be the de-scaled value.
        /// </summary>
        [XmlAttribute]
        public string Value { get; set; }

        /// <summary>
        /// Size has no default and starts at 0.
        /// </summary>
        [XmlAttribute]
        public int Size { get; set; }

        /// <summary>
        /// The name/description for this value
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The Data type. Accepted enum values are "Number", "Text"
        /// </summary>
        [XmlAttribute]
        public string DataType { get; set; }

        /// <summary>
        /// Not marked with an Xml attribute, so it is serialized as a nested element list.
        /// </summary>
        public List<ParameterValue> Values { get; set; }

        /// <summary>
        /// Scales the value for the iDrive given the iDrive Factor.
        /// </summary>
        public string ScaleValue()
        {
            if (string.IsNullOrEmpty(this.Value))
            {
                return null;
            }
            if (this.DataType == "Number")
            {
                double fromIDrive = Convert.ToDouble(this.Value);
                // A ScaleFactor of 0 is treated as 1, so the value is left unscaled.
                double factor = (this.ScaleFactor == 0) ? 1 : this.ScaleFactor;
                // Example: a raw value of 1500 with factor 0.001 gives "1.5". Output is rounded to
                // two decimals.
                return (fromIDrive * factor).ToString("0.##");
            }
            else
            {
                return this.Value;
            }
        }

        /// <summary>
        /// descales the value for the iDrive given the iDrive Factor.
        /// </summary>
        public object DescaleValue(object value)
        {
            if (value == null || value.ToString() == "")
            {
                return null;
            }
            if (this.DataType == "Number")
            {
                double desiredValue = Convert.ToDouble(value);
                double factor = (this.ScaleFactor == 0) ? 1 : this.ScaleFactor;
                // Inverse of ScaleValue, with the fractional part dropped. Example: 1.5 / 0.001 =
                // 1500, and 1.5004 also gives 1500.
                return (double)Math.Truncate((decimal)desiredValue / (decimal)factor); // Div instead of Mul();
            }
            return value;
        }

        /// <summary>
        /// The limits are inclusive. With the default limits of 0 and 0, only 0 passes. Any
        /// non-Number data type is always valid.
        /// </summary>
        public bool IsValidValue(object value)
        {
            if (value == null)
            {
                return false;
            }
            if (this.DataType == null)
            {
                return false;
            }
            bool isValid;
            if (this.DataType == "Number")
            {
                double val;

                try
                {
                    val = Convert.ToDouble(value);
                    isValid = (val >= this.LowLimit) && (val <= this.HighLimit);
                }
                catch
                {
                    isValid = false;
                }
            }
            else
            {
                return true;
            }
            return isValid;
        }

        [XmlIgnore]
        public string DisplayName { get; set; }
    }
}
