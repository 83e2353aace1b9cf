/*
 * Holds a Roboteq profile loaded from XML: a list of command items plus calibration-check items,
 * with a version, name, ID and access level. Each Item builds the text of a write or read command
 * from its command, index and value. SetChainFlags should run once Parameters is filled, because
 * it marks the items whose command appears more than once, and only marked items include the index
 * in WriteString and ReadString.
 */
#region Imports
using System.Collections.Generic;
using System.Xml.Serialization;
#endregion

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    public class RoboteqConfig
    {
        public RoboteqConfig()
        {
            this.Version = "0.00";
            this.AccessLevel = 0;
            this.ProfileName = "";
            this.Parameters = new System.Collections.Generic.List<Item>();
            this.X6CalibrationCheck = new List<X6Item>();
        }

        /// <summary>
        /// Loops through all the parameters and sets the UseChannel flag if 
        /// sending the associated command requires a channel be sent.
        /// </summary>
        public void SetChainFlags()
        {
            // Records commands already seen on two or more items, so later repeats are marked
            // without scanning again.
            List<string> commandsWithChannel = new List<string>();
            for (int i = 0; i < this.Parameters.Count; i++)
            {
                if (commandsWithChannel.Contains(this.Parameters[i].Command))
                {
                    this.Parameters[i].UseChannel();
                    continue;
                }
                // For commands A, B, A, A: at i=2 the scan finds item 0, records A and marks items
                // 0 and 2. At i=3, A is already recorded, so item 3 is marked. B appears once and
                // stays unmarked. Flags are only ever set, so a second call on the same list
                // changes nothing.
                for (int j = 0; j < i; j++)
                {
                    if (this.Parameters[j].Command != this.Parameters[i].Command)
                    {
                        continue;
                    }
                    if (!commandsWithChannel.Contains(this.Parameters[i].Command))
                    {
                        commandsWithChannel.Add(this.Parameters[i].Command);
                    }
                    this.Parameters[j].UseChannel();
                    this.Parameters[i].UseChannel();
                }
            }
        }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string ProfileName { get; set; }

        [XmlAttribute]
        public bool IsDefault { get; set; }

        [XmlArray]
        public System.Collections.Generic.List<Item> Parameters { get; set; }

        [XmlArray]
        public List<X6Item> X6CalibrationCheck { get; set; }

        [XmlAttribute]
        public ushort ProfileID { get; set; }

        [XmlAttribute]
        public int AccessLevel { get; set; }
    }

    public class Item
    {
        private string _Command;
        private int _Index;
        private int _Multiplier;
        private int _Value;
        private string _Node;

        private int _readValue;
        private bool _useChannel;

        public Item()
        {
            this._Command = "";
            this._Node = "";
            this._Index = 1;
            this._Multiplier = 1;
            // Value and ReadValue start at -1, while Index and Multiplier start at 1.
            this._Value = -1;
            this._readValue = -1;
            this._useChannel = false;
        }


        /// <summary>
        /// Sets this Item to use the channel when issuing commands.
        /// </summary>
        public void UseChannel()
        {
            // The flag has no way to be cleared once set.
            this._useChannel = true;
        }

        /// <summary>
        /// The Command string to send to the device.
        /// </summary>
        [XmlAttribute]
        public string Command
        {
            get { return this._Command; }
            set { this._Command = value; }
        }

        /// <summary>
        /// The index at the end of the command that tells the Roboteq which
        /// motor to use.
        /// </summary>
        [XmlAttribute]
        public int Index
        {
            get { return this._Index; }
            set { this._Index = value; }
        }

        [XmlElement]
        public int Multiplier
        {
            get { return this._Multiplier; }
            set { this._Multiplier = value; }
        }

        /// <summary>
        /// The value to send when issuing the command
        /// </summary>
        [XmlElement]
        public int Value
        {
            get { return this._Value; }
            set { this._Value = value; }
        }

        [XmlAttribute]
        public string Node
        {
            get { return this._Node; }
            set { this._Node = value; }
        }

        public int ReadValue
        {
            get { return this._readValue; }
            set { this._readValue = value; }
        }

        public bool UseChannelValue
        {
            get { return this._useChannel; }
        }

        /// <summary>
        /// Returns the command to send. `!GO 1 500`
        /// </summary>
        public string WriteString()
        {
            // For example, Command !GO with Index 1 and Value 500 gives !GO 1 500 when the channel
            // flag is set, and !GO 500 otherwise.
            if (this._useChannel)
            {
                return string.Format("{0} {1} {2}", this.Command, this.Index, this.Value);
            }
            else
            {
                return string.Format("{0} {1}", this.Command, this.Value);
            }
        }

        /// <summary>
        /// Returns the command to send given a channel. `?GO 1`
        /// </summary>
        public string ReadString()
        {
            // For example, ?GO with Index 1 gives ?GO 1 when the item is flagged, and just ?GO
            // otherwise.
            if (this._useChannel)
            {
                return string.Format("{0} {1}", this.Command, this.Index);
            }
            else
            {
                return string.Format("{0}", this.Command);
            }
        }
    }
}
