/*
 * Splits a raw message into a leading protocol byte and the payload after it, or builds such a
 * message from those two parts. Both constructors go through InitData, and the read-only
 * properties expose what it stores.
 */
using System;
using System.Linq;
using System.Text;

namespace Gardanix.Galileo.Library.Routing
{
    public class DataPacket
    {
        private byte[] _data;
        private byte _protocolNumber;
        private byte[] _payload;

        public DataPacket(byte protocolNumber, byte[] payload)
        {
            // Prepends the protocol byte to a copy of payload, so the caller's payload array is
            // not kept.
            var pk = payload.ToList();
            pk.Insert(0, protocolNumber);

            InitData(pk.ToArray());
        }

        public DataPacket(byte[] rawData)
        {
            if (rawData == null || rawData.Length == 0)
                throw new ArgumentException("data is null or empty");

            InitData(rawData);
        }

        protected virtual void InitData(byte[] rawData)
        {
            // rawData is stored as given, so a caller's later edits show through RawData. They do
            // not show through Payload, which is a copy.
            _data = rawData;
            _protocolNumber = _data[0];
            _payload = _data.Skip(1).ToArray();
        }

        public byte[] RawData
        {
            get
            {
                return _data;
            }
        }

        public byte ProtocolNumber
        {
            get
            {
                return _protocolNumber;
            }
        }

        public byte[] Payload
        {
            get
            {
                return _payload;
            }
        }

        public override string ToString()
        {
            // Protocol 10 with payload {1,2} prints "A: 1-2-".
            return string.Format("{0}: {1}", ProtocolNumber.ToString("X"), GetPayloadAsString());
        }

        private string GetPayloadAsString()
        {
            if (_payload == null)
                return "";

            var str = new StringBuilder();

            foreach (var i in _payload)
            {
                str.Append(i.ToString()).Append("-");
            }

            return str.ToString();
        }
    }
}
