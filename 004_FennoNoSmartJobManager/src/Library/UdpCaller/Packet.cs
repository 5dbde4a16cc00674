/*
 * Packs a message for the UDP caller into bytes and back: a 4-byte message type from BitConverter,
 * then the UTF-8 user name and an optional message, each ended by a NUL byte. The byte[]
 * constructor reverses ToByte, and PopupAction holds the fields of a popup with its own kind enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace FennoNo.SmartJobManager.Library.UdpCaller
{
    [Serializable]
    public class Packet
    {
        public MessageTypes PacketType { get; set; }
        
        /// <summary>
        /// Guid or string user name identification
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Optional, describes Client action
        /// </summary>
        public string Message { get; set; }

        public Packet()
        { }

        /// <summary>
        /// Needs at least 4 bytes, or BitConverter throws. The type is read in the machine's byte
        /// order, the same order ToByte writes. A payload ending in NUL splits into one extra empty
        /// part, so "bob\0" gives UserName "bob" and Message "" rather than null.
        /// </summary>
        public Packet(byte[] data)
        {
            PacketType = (MessageTypes)BitConverter.ToInt32(data, 0);
            if (data.Length > 4)
            {
                var packetData = Encoding.UTF8.GetString(data, 4, data.Length - 4).Split('\0');
                if (packetData.Length >= 1)
                    UserName = packetData[0];
                if (packetData.Length > 1)
                    Message = packetData[1];
            }
        }

        public byte[] ToByte()
        {
            List<byte> result = new List<byte>();
            result.AddRange(BitConverter.GetBytes((int)PacketType));
            // The NUL is always written, even for a null name, so a packet is never shorter than 5
            // bytes. For example, PingLogin with name "bob" is the 4 type bytes plus
            // 'b','o','b',0, which is 8 bytes.
            var userNameBytes = Encoding.UTF8.GetBytes(UserName + '\0');
            result.AddRange(userNameBytes);
            // An empty or null message adds no bytes, so the reader sees only the name part.
            if (!string.IsNullOrEmpty(Message))
            {
                var messageBytes = Encoding.UTF8.GetBytes(this.Message + '\0');
                result.AddRange(messageBytes);
            }
            return result.ToArray();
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
            HeartBeatCheckJobList = 9,
            PopupNotice = 10,
            PopupInformation = 11,
            PopupWarning = 12,
            PopupError = 13,
        }
    }

    /// <summary>
    /// The ActionTypes numbers differ from the popup values of MessageTypes: Info is 1 here, while
    /// PopupInformation is 11.
    /// </summary>
    public class PopupAction
    {
        public enum ActionTypes
        {
            Info = 1,
            Warning = 2,
            Error = 3,
            Notice = 4
        }

        public ActionTypes Type { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Uuid { get; set; }
    }
}
