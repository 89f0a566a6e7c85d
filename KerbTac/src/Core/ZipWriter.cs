/*
 * Writes a ZIP archive sequentially to a caller-owned stream: each entry gets a local header
 * followed by its body, and Finish appends the central directory and end record built from records
 * kept in memory. AddEntry takes a whole byte array and knows the CRC and sizes before writing the
 * header. AddStreamedEntry writes the header with zeroed fields, streams the body through a
 * CRC-and-count wrapper, then seeks back to patch them. An exception during a write leaves the
 * writer marked failed, so no further entries or central directory can be written. Dispose does
 * not finish the archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace KerbTac.Core
{
    /// <summary>
    /// Minimal ZIP32 writer for .kerbtac files (stored and deflated entries). Deflate
    /// availability is probed and entries fall back to stored when it is absent.
    /// </summary>
    public sealed class ZipWriter : IDisposable
    {
        /// <summary>
        /// Holds everything needed to repeat an entry's header in the central directory; offsets
        /// and sizes are 32-bit, so the archive is limited to ZIP32.
        /// </summary>
        private struct EntryRecord
        {
            public string Name;
            public ushort Method;
            public uint Crc;
            public uint CompressedSize;
            public uint UncompressedSize;
            public uint LocalHeaderOffset;
            public ushort DosTime;
            public ushort DosDate;
        }

        private readonly Stream _output;
        private readonly BinaryWriter _writer;
        private readonly bool _allowDeflate;
        private readonly List<EntryRecord> _entries = new List<EntryRecord>();
        /// <summary>
        /// _failed is raised before each multi-step write and cleared only on success, so an
        /// exception part way through leaves it set and EnsureWritable rejects later calls.
        /// </summary>
        private bool _finished;
        private bool _failed;
        private bool _disposed;
        /// <summary>
        /// Caches the result of probing deflate for streamed entries: it is null until the first
        /// streamed entry, then records whether a test compression succeeded.
        /// </summary>
        private bool? _streamingDeflate;

        public ZipWriter(Stream output, bool allowDeflate = true)
        {
            if (output == null) throw new ArgumentNullException("output");
            _output = output;
            _writer = new BinaryWriter(output, Encoding.UTF8, true);
            _allowDeflate = allowDeflate;
        }

        public int EntryCount
        {
            get { return _entries.Count; }
        }

        public void AddText(string name, string text)
        {
            if (text == null) text = string.Empty;
            AddEntry(name, Encoding.UTF8.GetBytes(text));
        }

        public void AddEntry(string name, byte[] data)
        {
            EnsureWritable();
            if (data == null) throw new ArgumentNullException("data");

            byte[] payload = data;
            ushort method = 0;
            // Entries of 64 bytes or less are always stored. Larger ones are deflated only when
            // the result is strictly smaller, so 1000 bytes deflating to 1000 or more stays
            // stored.
            if (_allowDeflate && data.Length > 64)
            {
                var deflated = TryDeflate(data);
                if (deflated != null && deflated.Length < data.Length)
                {
                    payload = deflated;
                    method = 8;
                }
            }

            var record = NewEntry(name, method);
            // The CRC and uncompressed size always describe the original data, even when the
            // payload is compressed.
            record.Crc = Crc32.Compute(data);
            record.CompressedSize = (uint)payload.Length;
            record.UncompressedSize = (uint)data.Length;
            _failed = true;
            WriteLocalHeader(record);
            _writer.Write(payload);
            _entries.Add(record);
            _failed = false;
        }

        /// <summary>
        /// Writes an entry body through a callback stream, then patches CRC and sizes
        /// into the local header. Requires seekable output.
        /// </summary>
        public void AddStreamedEntry(string name, Action<Stream> write)
        {
            EnsureWritable();
            if (write == null) throw new ArgumentNullException("write");
            if (!_output.CanSeek) throw new NotSupportedException("Streamed ZIP entries require seekable output.");

            Stream deflate = null;
            // Probes once with a 65-byte buffer, the smallest size AddEntry would deflate; when
            // deflate is not allowed, the method stays stored.
            if (_allowDeflate && !_streamingDeflate.HasValue) _streamingDeflate = TryDeflate(new byte[65]) != null;
            var record = NewEntry(name, _streamingDeflate == true ? (ushort)8 : (ushort)0);
            _failed = true;
            WriteLocalHeader(record);
            // bodyStart follows the header, so the difference to the final position is the
            // compressed size.
            var bodyStart = _output.Position;

            CheckedEntryStream counting;
            try
            {
                if (record.Method == 8) deflate = OpenDeflate(_output);
                // The checking stream sits in front of the compressor, so its CRC and count cover
                // uncompressed bytes while the output position measures compressed bytes.
                counting = new CheckedEntryStream(deflate ?? _output);
                write(counting);
            }
            catch
            {
                // Errors from disposing during cleanup are swallowed so that the callback's
                // exception is the one rethrown, and _failed stays set.
                try { deflate?.Dispose(); } catch { }
                throw;
            }
            // Disposing the deflate stream flushes its last block before the end position is read,
            // while leaveOpen keeps the output itself open.
            deflate?.Dispose();

            var end = _output.Position;
            var actual = end - bodyStart;
            if (actual > 0xFFFFFFFFL) throw new NotSupportedException("Entry too large for ZIP32.");
            record.Crc = counting.Crc;
            record.CompressedSize = (uint)actual;
            record.UncompressedSize = counting.Count;
            // The CRC field sits 14 bytes into the local header (4 signature, 2 version, 2 flags,
            // 2 method, 2 time, 2 date), and the two sizes follow it directly.
            _output.Position = record.LocalHeaderOffset + 14;
            _writer.Write(record.Crc);
            _writer.Write(record.CompressedSize);
            _writer.Write(record.UncompressedSize);
            _output.Position = end;
            _entries.Add(record);
            _failed = false;
        }

        private void EnsureWritable()
        {
            if (_disposed) throw new ObjectDisposedException("ZipWriter");
            if (_finished || _failed) throw new InvalidOperationException("ZIP archive is finished or has failed.");
        }

        private EntryRecord NewEntry(string name, ushort method)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Entry name must not be empty.", "name");
            // Backslashes become forward slashes because ZIP names use / as the separator.
            name = name.Replace('\\', '/');
            // The local header offset must fit in 32 bits and the name length in the 16-bit field.
            if (_output.Position > 0xFFFFFFFFL || Encoding.UTF8.GetByteCount(name) > 0xFFFF)
                throw new NotSupportedException("Archive too large for ZIP32.");

            ushort dosTime;
            ushort dosDate;
            ToDosDateTime(DateTime.UtcNow, out dosTime, out dosDate);
            return new EntryRecord {
                Name = name,
                Method = method,
                LocalHeaderOffset = (uint)_output.Position,
                DosTime = dosTime,
                DosDate = dosDate
            };
        }

        private void WriteLocalHeader(EntryRecord record)
        {
            var nameBytes = Encoding.UTF8.GetBytes(record.Name);
            _writer.Write(0x04034B50u);
            _writer.Write((ushort)20);
            // Bit 11 of the general-purpose flags marks the name as UTF-8, and version 20 is the
            // minimum needed to extract.
            _writer.Write((ushort)0x0800);
            _writer.Write(record.Method);
            _writer.Write(record.DosTime);
            _writer.Write(record.DosDate);
            _writer.Write(record.Crc);
            _writer.Write(record.CompressedSize);
            _writer.Write(record.UncompressedSize);
            _writer.Write((ushort)nameBytes.Length);
            _writer.Write((ushort)0);
            _writer.Write(nameBytes);
        }

        public void Finish()
        {
            // A second Finish after success returns without writing; after a failure,
            // EnsureWritable throws instead.
            if (_finished) return;
            EnsureWritable();
            _failed = true;

            var central = _output.Position;
            foreach (var entry in _entries)
            {
                var nameBytes = Encoding.UTF8.GetBytes(entry.Name);
                _writer.Write(0x02014B50u);
                _writer.Write((ushort)20);
                _writer.Write((ushort)20);
                _writer.Write((ushort)0x0800);
                _writer.Write(entry.Method);
                _writer.Write(entry.DosTime);
                _writer.Write(entry.DosDate);
                _writer.Write(entry.Crc);
                _writer.Write(entry.CompressedSize);
                _writer.Write(entry.UncompressedSize);
                _writer.Write((ushort)nameBytes.Length);
                _writer.Write((ushort)0);
                _writer.Write((ushort)0);
                _writer.Write((ushort)0);
                _writer.Write((ushort)0);
                _writer.Write(0u);
                _writer.Write(entry.LocalHeaderOffset);
                _writer.Write(nameBytes);
            }

            var centralSize = _output.Position - central;
            if (_entries.Count > 0xFFFF || central > 0xFFFFFFFFL || centralSize > 0xFFFFFFFFL)
                throw new NotSupportedException("Archive too large for ZIP32.");

            // Writes the end of central directory record: this disk and the directory's disk are
            // 0, followed by the entry counts for this disk and in total, the directory size and
            // offset, and an empty comment.
            _writer.Write(0x06054B50u);
            _writer.Write((ushort)0);
            _writer.Write((ushort)0);
            _writer.Write((ushort)_entries.Count);
            _writer.Write((ushort)_entries.Count);
            _writer.Write((uint)centralSize);
            _writer.Write((uint)central);
            _writer.Write((ushort)0);
            _writer.Flush();
            _finished = true;
        }

        public void Dispose()
        {
            // Only marks the writer unusable: nothing is flushed and no central directory is
            // written, so Finish must come first for a readable archive.
            _disposed = true;
            // the caller owns the output stream
        }

        /// <summary>
        /// Kept out of line so that a missing or unusable DeflateStream surfaces as an exception
        /// from this call, inside TryDeflate's try block, rather than when the calling method is
        /// compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Stream OpenDeflate(Stream output)
        {
            return new DeflateStream(output, CompressionLevel.Optimal, true);
        }

        /// <summary>
        /// Deflates into memory; returns null when deflate is unavailable or fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] TryDeflate(byte[] data)
        {
            try
            {
                using (var temp = new MemoryStream())
                {
                    // The compressor is disposed before ToArray so its final block is in the
                    // memory stream.
                    using (Stream compressed = OpenDeflate(temp))
                        compressed.Write(data, 0, data.Length);
                    return temp.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        private static void ToDosDateTime(DateTime utc, out ushort time, out ushort date)
        {
            // DOS dates cannot express years before 1980, so earlier times are clamped to the
            // start of 1980.
            if (utc.Year < 1980) utc = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Seconds are stored halved, so 14:37:59 becomes hour 14, minute 37 and 29 in the low
            // five bits.
            time = (ushort)((utc.Hour << 11) | (utc.Minute << 5) | (utc.Second / 2));
            date = (ushort)(((utc.Year - 1980) << 9) | (utc.Month << 5) | utc.Day);
        }

        private sealed class CheckedEntryStream : Stream
        {
            private readonly Stream _sink;
            private uint _crc = 0xFFFFFFFFu;
            public uint Count { get; private set; }

            public CheckedEntryStream(Stream sink)
            {
                _sink = sink;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // The 32-bit uncompressed size limit is checked before any bytes reach the sink.
                if ((long)Count + count > 0xFFFFFFFFL) throw new NotSupportedException("Entry too large for ZIP32.");
                _sink.Write(buffer, offset, count);
                _crc = Crc32.Update(_crc, buffer, offset, count);
                Count += (uint)count;
            }

            public uint Crc { get { return _crc ^ 0xFFFFFFFFu; } }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { _sink.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
