/*
 * Builds the binary body of an IPP operation request. Serialize writes the version, the operation
 * id and the request id, then opens the operation-attributes group with the charset and
 * natural-language attributes. It lets the subclass append its own attributes through
 * WriteOperationAttributes and the shared WriteAttribute, then closes the group. PrintJobRequest
 * supplies the operation id and the printer-uri, requesting-user-name and document-format
 * attributes; the document bytes are not part of the result.
 */
using System;
using System.IO;
using System.Text;

namespace FennoNo.CSharp.Library.IPP.Shared.Models.Requests
{
    /// <summary>
    /// An IPP operation request, encoded as RFC 8010 section 3.1 sets out.
    /// </summary>
    public abstract class Request
    {
        /// <summary>
        /// Shared by all requests. Interlocked.Increment gives each new request a distinct id even
        /// when requests are built on several threads.
        /// </summary>
        private static int _lastRequestId;

        protected const byte OperationAttributesTag = 0x01;
        protected const byte EndOfAttributesTag = 0x03;
        protected const byte NameWithoutLanguage = 0x42;
        protected const byte Uri = 0x45;
        protected const byte Charset = 0x47;
        protected const byte NaturalLanguage = 0x48;
        protected const byte MimeMediaType = 0x49;

        protected Request(short operationId)
        {
            OperationId = operationId;
            RequestId = System.Threading.Interlocked.Increment(ref _lastRequestId);
        }

        public short OperationId { get; }

        public int RequestId { get; }

        /// <summary>
        /// Writes the operation attributes after attributes-charset and attributes-natural-language.
        /// </summary>
        protected abstract void WriteOperationAttributes(Stream stream);

        public byte[] Serialize()
        {
            using (var stream = new MemoryStream())
            {
                // Two bytes for version 1.1: major first, then minor.
                stream.WriteByte(1);
                stream.WriteByte(1);
                WriteInt16(stream, OperationId);
                // The 32-bit request id goes out big-endian as two halves. For example, 65538
                // (0x00010002) is written as 00 01, then 00 02.
                WriteInt16(stream, (short)(RequestId >> 16));
                WriteInt16(stream, (short)RequestId);
                stream.WriteByte(OperationAttributesTag);
                // These two attributes come first in the operation group, before any attribute of
                // the subclass.
                WriteAttribute(stream, Charset, "attributes-charset", "utf-8");
                WriteAttribute(stream, NaturalLanguage, "attributes-natural-language", "en");
                WriteOperationAttributes(stream);
                stream.WriteByte(EndOfAttributesTag);
                return stream.ToArray();
            }
        }

        protected static void WriteAttribute(Stream stream, byte valueTag, string name, string value)
        {
            // Lengths are UTF-8 byte counts, not character counts. For example, the charset
            // attribute is written as the tag, 00 12 (18 bytes), the name, 00 05 and "utf-8".
            var nameBytes = Encoding.UTF8.GetBytes(name);
            var valueBytes = Encoding.UTF8.GetBytes(value);
            stream.WriteByte(valueTag);
            WriteInt16(stream, (short)nameBytes.Length);
            stream.Write(nameBytes, 0, nameBytes.Length);
            WriteInt16(stream, (short)valueBytes.Length);
            stream.Write(valueBytes, 0, valueBytes.Length);
        }

        /// <summary>
        /// Big-endian: high byte first.
        /// </summary>
        private static void WriteInt16(Stream stream, short value)
        {
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }
    }

    /// <summary>
    /// Print-Job (RFC 8011 section 4.2.1): the document follows the encoded request.
    /// </summary>
    public class PrintJobRequest : Request
    {
        public PrintJobRequest(string printerUri, string userName) : base(0x0002)
        {
            PrinterUri = printerUri;
            UserName = userName;
        }

        public string PrinterUri { get; }

        public string UserName { get; }

        /// <summary>
        /// Set it before Serialize to change the document-format value that is sent.
        /// </summary>
        public string DocumentFormat { get; set; } = "application/octet-stream";

        protected override void WriteOperationAttributes(Stream stream)
        {
            WriteAttribute(stream, Uri, "printer-uri", PrinterUri);
            WriteAttribute(stream, NameWithoutLanguage, "requesting-user-name", UserName);
            WriteAttribute(stream, MimeMediaType, "document-format", DocumentFormat);
        }
    }
}
