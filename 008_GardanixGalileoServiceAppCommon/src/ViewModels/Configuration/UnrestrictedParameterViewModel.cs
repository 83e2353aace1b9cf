/*
 * Reads and writes one configuration parameter by number over a USB connection, with the value
 * entered as comma-separated hex bytes, ASCII text or an unsigned decimal. Which format applies
 * depends on the IsHex, IsString and IsDecimal flags. Those flags also control which input the
 * Value setter accepts. Reads and writes both complete through callbacks into SetResponse, which
 * fills the hex, text and decimal views of the bytes and the success or fail icons. A read stores
 * the size reported by the device in Size, and later writes use that size.
 */
using Caliburn.Micro;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class UnrestrictedParameterViewModel : PropertyChangedBase
    {
        private USBConnectionManager _connectionManager;
        private uint _ParameterNumber;
        private string _Value;
        private string _StringResponse;
        private string _HexResponse;
        private string _DecimalResponse;
        private bool _IsHex;
        private bool _IsString;
        private bool _IsDecimal;
        private bool _IsArray;
        private int _Size;
        private bool _SuccessIconIsVisible;
        private bool _FailIconIsVisible;


        public UnrestrictedParameterViewModel(USBConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
            // Hex is the starting input format, so the Value setter validates input as hex until
            // another format is selected.
            this.IsHex = true;
        }

        /// <summary>
        /// Does nothing while disconnected. The fail icon is shown before the write starts and is
        /// cleared only when a callback reports success. If the input is blank, fails to parse, or
        /// no format flag is set, nothing is sent and the fail icon stays visible.
        /// </summary>
        public void WriteValue()
        {
            if (_connectionManager.IsConnected)
            {
                byte[] bytes;
                this.SuccessIconIsVisible = false;
                this.FailIconIsVisible = true;

                if (!string.IsNullOrWhiteSpace(this.Value))
                {
                    if (this.IsHex && TryGetHexValues(this.Value, out bytes))
                    {
                        // Success here means the callback's returned bytes equal the bytes sent.
                        // The response fields show the sent bytes, not the returned ones.
                        _connectionManager.ConfigAPI.WriteData(this.ParameterNumber, this.Size, bytes, rval => SetResponse(bytes, rval.ElementsEqual(bytes)));
                    }
                    else if (this.IsString)
                    {
                        bytes = Value.GetBytesFromAscii();
                        // For text, success means the bytes echoed back match the bytes sent,
                        // padded to the parameter's size, element by element.
                        _connectionManager.ConfigAPI.WriteData(this.ParameterNumber, this.Size, bytes, rval => SetResponse(bytes, rval.ElementsEqual(bytes.Resize(this.Size))));
                    }
                    else if (this.IsDecimal && UInt64.TryParse(this.Value, out ulong number))
                    {
                        // BitConverter gives the eight bytes of the number in host byte order (low
                        // byte first on little-endian hosts), cut to the parameter size. Example:
                        // 258 with Size 2 gives 02,01; with Size 12 all eight bytes are kept.
                        bytes = BitConverter.GetBytes(number).Take(Math.Min(this.Size, 8)).ToArray();
                        // Only the first min(Size, 8) returned bytes are compared, matching the
                        // length cut applied to the bytes sent.
                        _connectionManager.ConfigAPI.WriteData(this.ParameterNumber, this.Size, bytes, rval => SetResponse(bytes, rval.Take(Math.Min(this.Size, 8)).ToArray().ElementsEqual(bytes)));
                    }
                }
            }
        }

        public void ReadValue()
        {
            if (_connectionManager.IsConnected)
            {
                // The fields are cleared first, so a read that never calls back leaves them blank
                // rather than showing the previous result.
                this.StringResponse = this.DecimalResponse = this.HexResponse = "";
                // The size reported by the device overwrites Size, so a following write uses the
                // parameter's actual length.
                _connectionManager.ConfigAPI.ReadData(this.ParameterNumber, (status, size, bytes) => { this.Size = size; SetResponse(bytes, status); });
            }
        }

        /// <summary>
        /// The success and fail icons are always set to opposite states. Hex uses "X" without
        /// padding, so bytes 10 and 255 show as "A,FF".
        /// </summary>
        private void SetResponse(byte[] bytes, bool status)
        {
            this.SuccessIconIsVisible = status;
            this.FailIconIsVisible = !status;
            this.HexResponse = string.Join(",", bytes.Select(b => b.ToString("X")));
            this.StringResponse = bytes.GetAsciiString(0, bytes.Length);
            // At most eight bytes are taken and passed to Pad with a zero byte and a length of 8
            // before a UInt64 is read at offset 0. This lets a response shorter than eight bytes
            // still produce a decimal value.
            this.DecimalResponse = bytes.Take(8).Pad((byte)0, 8).ToArray().GetUInt64(0).ToString();
        }

        /// <summary>
        /// Parses in two passes: the first rejects the whole string if any piece is not a valid
        /// byte, and the second converts the pieces. Empty pieces are dropped, so "1A,,FF" gives 1A
        /// and FF. "100" fails because it exceeds a byte. HexNumber allows leading and trailing
        /// spaces around each piece. A string of only commas returns true with an empty array.
        /// </summary>
        private static bool TryGetHexValues(string str, out byte[] bytes)
        {
            bytes = null;
            var values = str.Split(new string[]{ "," }, StringSplitOptions.RemoveEmptyEntries);
            if (values.Any(s => { return !byte.TryParse(s, NumberStyles.HexNumber, CultureInfo.CurrentCulture.NumberFormat, out byte hex); }))
                return false;
            bytes = values.Select(s => { return byte.Parse(s, NumberStyles.HexNumber, CultureInfo.CurrentCulture.NumberFormat); }).ToArray();
            return true;
        }

        public uint ParameterNumber
        {
            get
            {
                return _ParameterNumber;
            }
            set
            {
                if (_ParameterNumber != value)
                {
                    _ParameterNumber = value;
                    NotifyOfPropertyChange(() => ParameterNumber);
                }
            }
        }

        public string Value
        {
            get
            {
                return _Value;
            }
            set
            {
                // Invalid input is dropped rather than stored, but the change notice below still
                // fires, so a bound view reloads the value that was last accepted.
                if (_Value != value)
                {
                    // In hex mode, a non-empty value must parse as comma-separated bytes; a blank
                    // value is stored so that the field can be cleared.
                    if (IsHex)
                    {
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (TryGetHexValues(value, out byte[] _))
                                _Value = value;
                        }
                        else
                        {
                            this._Value = value;
                        }
                    }
                    else if (IsDecimal)
                    {
                        // In decimal mode, only values that parse as ulong are stored, in
                        // normalized form: "007" becomes "7". A blank value is rejected, so the
                        // field cannot be emptied in this mode.
                        if (ulong.TryParse(value, out ulong number))
                            _Value = number.ToString();
                    }
                    else
                    {
                        this._Value = value;
                    }
                    NotifyOfPropertyChange(() => Value);
                }
            }
        }

        public string StringResponse
        {
            get
            {
                return _StringResponse;
            }
            set
            {
                if (_StringResponse != value)
                {
                    _StringResponse = value;
                    NotifyOfPropertyChange(() => StringResponse);
                }
            }
        }

        public string HexResponse
        {
            get
            {
                return _HexResponse;
            }
            set
            {
                if (_HexResponse != value)
                {
                    _HexResponse = value;
                    NotifyOfPropertyChange(() => HexResponse);
                }
            }
        }

        public string DecimalResponse
        {
            get
            {
                return _DecimalResponse;
            }
            set
            {
                if (_DecimalResponse != value)
                {
                    _DecimalResponse = value;
                    NotifyOfPropertyChange(() => DecimalResponse);
                }
            }
        }

        public bool IsHex
        {
            get
            {
                return _IsHex;
            }
            set
            {
                if (_IsHex != value)
                {
                    _IsHex = value;
                    NotifyOfPropertyChange(() => IsHex);
                }
            }
        }

        public bool IsString
        {
            get
            {
                return _IsString;
            }
            set
            {
                if (_IsString != value)
                {
                    _IsString = value;
                    NotifyOfPropertyChange(() => IsString);
                }
            }
        }

        public bool IsDecimal
        {
            get
            {
                return _IsDecimal;
            }
            set
            {
                if (_IsDecimal != value)
                {
                    _IsDecimal = value;
                    NotifyOfPropertyChange(() => IsDecimal);
                }
            }
        }

        public bool IsArray
        {
            get
            {
                return _IsArray;
            }
            set
            {
                if (_IsArray != value)
                {
                    _IsArray = value;
                    NotifyOfPropertyChange(() => IsArray);
                }
            }
        }


        /// <summary>
        /// Set by ReadValue from the device response. Writes pass it as the parameter length; text
        /// writes also use it for the echo comparison, and decimal writes use it to cut the
        /// number's bytes.
        /// </summary>
        public int Size
        {
            get
            {
                return _Size;
            }
            set
            {
                if (_Size != value)
                {
                    _Size = value;
                    NotifyOfPropertyChange(() => Size);
                }
            }
        }

        public bool SuccessIconIsVisible
        {
            get
            {
                return _SuccessIconIsVisible;
            }
            set
            {
                if (_SuccessIconIsVisible != value)
                {
                    _SuccessIconIsVisible = value;
                    NotifyOfPropertyChange(() => SuccessIconIsVisible);
                }
            }
        }

        public bool FailIconIsVisible
        {
            get
            {
                return _FailIconIsVisible;
            }
            set
            {
                if (_FailIconIsVisible != value)
                {
                    _FailIconIsVisible = value;
                    NotifyOfPropertyChange(() => FailIconIsVisible);
                }
            }
        }

    }
}
