/*
 * Converts UDP datagrams to and from a binary layout: a 4-byte packet type written by BitConverter
 * in the machine's byte order, then the UTF-8 user name and message, each terminated by a NUL
 * byte.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FennoNo.AllaTia.Library.Service.UdpCaller
{
    [Serializable]
    public class Packet
    {
        public MessageTypes PacketType { get; set; }
        public string UserName { get; set; }
        public string Message { get; set; }

        public Packet()
        {
        }

        /// <summary>
        /// Needs at least 4 bytes or BitConverter throws. The text after the type is split on NUL;
        /// the first part becomes UserName, the second Message, and any further parts are ignored.
        /// For example "API\0" splits into "API" and "", so Message is empty.
        /// </summary>
        public Packet(byte[] data)
        {
            PacketType = (MessageTypes)BitConverter.ToInt32(data, 0);
            if (data.Length > 4)
            {
                var packetData = Encoding.UTF8.GetString(data, 4, data.Length - 4).Split('\0');
                if (packetData.Length > 0)
                    UserName = packetData[0];

                if (packetData.Length > 1)
                    Message = packetData[1];
            }
        }

        public byte[] ToByte()
        {
            var data = new List<byte>();
            data.AddRange(BitConverter.GetBytes((int)PacketType));
            var buffer = Encoding.UTF8.GetBytes(UserName + "\0");
            data.AddRange(buffer);

            // Message is written only when non-empty, so such a packet ends right after the user
            // name's NUL.
            if (!string.IsNullOrEmpty(Message))
            {
                buffer = Encoding.UTF8.GetBytes(Message + "\0");
                data.AddRange(buffer);
            }

            return data.ToArray();
        }

        public enum MessageTypes
        {
            Unknown = -1,
            RefreshJobs = 2,
            RefreshData = 3,
            PingLogin = 4,
            SendJobToPrinter = 5,
            PopupAction = 6,
            SettingsUpdated = 7,
            ResourcesUpdated = 8,
            PopupNotice = 10,
            PopupInformation = 11,
            PopupWarning = 12,
            PopupError = 13,
        }
    }
}
