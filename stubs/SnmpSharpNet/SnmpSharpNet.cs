// Stand-in for the SnmpSharpNet library, which no registry serves: an SNMP v1 GET over UDP port 161
// (RFC 1157, BER encoded), with only the members the print service calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SnmpSharpNet
{
    public enum SnmpVersion
    {
        /// <summary>
        /// Only Ver1 is defined; the library's SnmpVersion also has Ver2 and Ver3.
        /// </summary>
        Ver1 = 0
    }

    /// <summary>
    /// An object identifier in dotted form, e.g. ".1.3.6.1.2.1.1.1.0".
    /// </summary>
    public class Oid : IEquatable<Oid>
    {
        private readonly uint[] _arcs;

        public Oid(string oid)
        {
            _arcs = oid.Trim('.').Split('.').Select(uint.Parse).ToArray();
        }

        internal Oid(uint[] arcs)
        {
            _arcs = arcs;
        }

        internal byte[] Encode()
        {
            var bytes = new List<byte> { (byte)(_arcs[0] * 40 + _arcs[1]) };
            foreach (var arc in _arcs.Skip(2))
            {
                var groups = new List<byte> { (byte)(arc & 0x7F) };
                for (var rest = arc >> 7; rest > 0; rest >>= 7)
                {
                    groups.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                }
                bytes.AddRange(groups);
            }
            return bytes.ToArray();
        }

        internal static Oid Decode(byte[] bytes)
        {
            var arcs = new List<uint> { (uint)bytes[0] / 40, (uint)bytes[0] % 40 };
            uint arc = 0;
            foreach (var b in bytes.Skip(1))
            {
                arc = (arc << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) == 0)
                {
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            return new Oid(arcs.ToArray());
        }

        public bool Equals(Oid other) => other != null && _arcs.SequenceEqual(other._arcs);

        public override bool Equals(object obj) => Equals(obj as Oid);

        public override int GetHashCode() => _arcs.Aggregate(17, (hash, arc) => hash * 31 + (int)arc);

        public override string ToString() => string.Join(".", _arcs);
    }

    /// <summary>
    /// A value of a variable binding: its BER tag and content.
    /// </summary>
    public class AsnType
    {
        /// <summary>
        /// Every value here is a plain AsnType that holds its raw content bytes, whereas the
        /// library hands back subclasses such as Integer32 and OctetString, and its Oid also
        /// derives from AsnType, so code that casts results to those types has no counterpart in
        /// this stub.
        /// </summary>
        private const byte Integer = 0x02, OctetString = 0x04, ObjectIdentifier = 0x06;

        internal AsnType(byte tag, byte[] value)
        {
            Type = tag;
            Value = value;
        }

        public byte Type { get; }

        internal byte[] Value { get; }

        /// <summary>
        /// Numbers as decimal, printable strings as text, other bytes as hex separated by spaces.
        /// </summary>
        public override string ToString()
        {
            switch (Type)
            {
                case Integer:
                    return Value.Aggregate(Value.Length > 0 && Value[0] >= 0x80 ? -1L : 0L, (n, b) => (n << 8) | b).ToString();
                case ObjectIdentifier:
                    return Oid.Decode(Value).ToString();
                case OctetString when Value.All(b => b >= 0x20 && b < 0x7F || b == '\r' || b == '\n' || b == '\t'):
                    return Encoding.ASCII.GetString(Value);
                default:
                    return string.Join(" ", Value.Select(b => b.ToString("X2")));
            }
        }
    }

    public class SimpleSnmp
    {
        private const byte Sequence = 0x30, GetRequest = 0xA0, GetResponse = 0xA2, Null = 0x05;
        private static readonly Random RequestIds = new Random();
        private readonly string _host;
        private readonly string _community;

        public SimpleSnmp(string host, string community)
        {
            _host = host;
            _community = community;
        }

        public int PeerPort { get; set; } = 161;

        public int Timeout { get; set; } = 2000;

        /// <summary>
        /// Asks the agent for the values of the given OIDs; null when it does not answer or answers
        /// with an error (e.g. noSuchName).
        /// </summary>
        public Dictionary<Oid, AsnType> Get(SnmpVersion version, string[] oidList)
        {
            int requestId;
            lock (RequestIds)
            {
                requestId = RequestIds.Next(1, int.MaxValue);
            }
            var bindings = oidList.Select(o => Tlv(Sequence, Tlv(0x06, new Oid(o).Encode()), Tlv(Null))).ToArray();
            var request = Tlv(Sequence, Tlv(0x02, EncodeInteger((int)version)), Tlv(0x04, Encoding.ASCII.GetBytes(_community)),
                Tlv(GetRequest, Tlv(0x02, EncodeInteger(requestId)), Tlv(0x02, EncodeInteger(0)), Tlv(0x02, EncodeInteger(0)), Tlv(Sequence, bindings)));

            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = Timeout;
                var address = Dns.GetHostAddresses(_host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                // One datagram is sent and one answer awaited for Timeout milliseconds; the
                // library's SimpleSnmp resends as many times as its Retry property says, and this
                // stub has no such property.
                udp.Send(request, request.Length, new IPEndPoint(address, PeerPort));
                try
                {
                    IPEndPoint from = null;
                    return ParseResponse(udp.Receive(ref from), requestId);
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        private static Dictionary<Oid, AsnType> ParseResponse(byte[] packet, int requestId)
        {
            var message = new BerReader(new BerReader(packet).Read(out _)).ReadAll();
            var pdu = new BerReader(message[2].Value).ReadAll();
            if (message[2].Type != GetResponse || new AsnType(0x02, pdu[0].Value).ToString() != requestId.ToString() || pdu[1].Value.Any(b => b != 0))
            {
                return null;
            }
            var result = new Dictionary<Oid, AsnType>();
            foreach (var binding in new BerReader(pdu[3].Value).ReadAll())
            {
                var parts = new BerReader(binding.Value).ReadAll();
                result[Oid.Decode(parts[0].Value)] = parts[1];
            }
            return result;
        }

        private static byte[] EncodeInteger(int value)
        {
            var bytes = BitConverter.GetBytes(value).Reverse().SkipWhile((b, i) => i < 3 && b == 0).ToList();
            if (bytes[0] >= 0x80)
            {
                bytes.Insert(0, 0);
            }
            return bytes.ToArray();
        }

        private static byte[] Tlv(byte tag, params byte[][] contents)
        {
            var content = contents.SelectMany(c => c).ToArray();
            var stream = new MemoryStream();
            stream.WriteByte(tag);
            if (content.Length < 0x80)
            {
                stream.WriteByte((byte)content.Length);
            }
            else
            {
                var length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                stream.WriteByte((byte)(0x80 | length.Length));
                stream.Write(length, 0, length.Length);
            }
            stream.Write(content, 0, content.Length);
            return stream.ToArray();
        }

        private class BerReader
        {
            private readonly byte[] _data;
            private int _position;

            public BerReader(byte[] data)
            {
                _data = data;
            }

            public byte[] Read(out byte tag)
            {
                tag = _data[_position++];
                int length = _data[_position++];
                if (length >= 0x80)
                {
                    var count = length & 0x7F;
                    length = 0;
                    for (var i = 0; i < count; i++)
                    {
                        length = (length << 8) | _data[_position++];
                    }
                }
                var value = new byte[length];
                Array.Copy(_data, _position, value, 0, length);
                _position += length;
                return value;
            }

            public List<AsnType> ReadAll()
            {
                var items = new List<AsnType>();
                while (_position < _data.Length)
                {
                    var value = Read(out var tag);
                    items.Add(new AsnType(tag, value));
                }
                return items;
            }
        }
    }
}
