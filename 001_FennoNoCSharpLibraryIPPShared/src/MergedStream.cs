/*
 * Presents several streams as one forward-only read stream. Read drains the stream at _current and
 * moves to the next only when that stream returns 0, so the streams are read in array order.
 */
using System;
using System.IO;

namespace FennoNo.CSharp.Library.IPP.Shared
{
    /// <summary>
    /// Read-only stream that reads the given streams one after another.
    /// </summary>
    public class MergedStream : Stream
    {
        private readonly Stream[] _streams;
        /// <summary>
        /// Index of the stream now being read. It only grows, so once it reaches _streams.Length
        /// every Read returns 0, as does an empty array.
        /// </summary>
        private int _current;

        public MergedStream(Stream[] streams)
        {
            _streams = streams;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            while (_current < _streams.Length)
            {
                // One call reads from one stream only, so it can return fewer than count bytes
                // while later streams still hold data. For example, with 3 bytes left in the first
                // stream and count 10, it returns 3.
                var read = _streams[_current].Read(buffer, offset, count);
                if (read > 0)
                {
                    return read;
                }
                _current++;
            }
            return 0;
        }

        /// <summary>
        /// There is nothing to flush, since the stream cannot be written.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
