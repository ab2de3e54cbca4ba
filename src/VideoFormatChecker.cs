using System;
using System.IO;
using System.Text;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// Reads the codec and the frame size of a video file's first video track from its container
    /// headers, without decoding: MP4/MOV (ISO base media file format) and WebM/Matroska, the
    /// types the video share accepts.
    /// </summary>
    public class VideoFormatChecker
    {
        private const uint EbmlHeaderId = 0x1A45DFA3;
        private const uint SegmentId = 0x18538067;
        private const uint TracksId = 0x1654AE6B;
        private const uint ClusterId = 0x1F43B675;
        private const uint TrackEntryId = 0xAE;
        private const uint TrackTypeId = 0x83;
        private const uint CodecIdId = 0x86;
        private const uint VideoId = 0xE0;
        private const uint PixelWidthId = 0xB0;
        private const uint PixelHeightId = 0xBA;
        private const ulong MatroskaVideoTrack = 1;

        /// <summary>
        /// False when the file cannot be read, is of another type, or has no video track with a
        /// size.
        /// </summary>
        public bool GetVideoFormat(string path, out VideoFormat videoFormat)
        {
            videoFormat = null;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(stream))
                {
                    if (stream.Length < 8)
                    {
                        return false;
                    }
                    byte[] head = reader.ReadBytes(8);
                    stream.Position = 0;
                    if (ReadBigEndian(head, 0, 4) == EbmlHeaderId)
                    {
                        videoFormat = ReadMatroska(reader, 0, stream.Length);
                    }
                    else
                    {
                        videoFormat = ReadIsoBoxes(reader, 0, stream.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Debug($"[GetVideoFormat] {path}: {ex.Message}");
                videoFormat = null;
            }

            if (videoFormat == null || videoFormat.Width <= 0 || videoFormat.Height <= 0)
            {
                Log.srvlog.Debug($"[GetVideoFormat] no video format found in {path}");
                videoFormat = null;
                return false;
            }
            Log.srvlog.Debug($"[GetVideoFormat] {path}: {videoFormat.Codec} {videoFormat.Width}x{videoFormat.Height}");
            return true;
        }

        #region ISO base media (mp4, mov)
        /// <summary>
        /// Walks the boxes in [start, end): moov > trak > mdia, where hdlr names a video track and
        /// minf > stbl > stsd holds its first sample entry.
        /// </summary>
        private static VideoFormat ReadIsoBoxes(BinaryReader reader, long start, long end)
        {
            bool isVideoTrack = false;
            long position = start;
            while (position + 8 <= end)
            {
                reader.BaseStream.Position = position;
                byte[] header = reader.ReadBytes(8);
                long size = (long)ReadBigEndian(header, 0, 4);
                string type = Encoding.ASCII.GetString(header, 4, 4);
                long payload = position + 8;
                if (size == 1)
                {
                    size = (long)ReadBigEndian(reader.ReadBytes(8), 0, 8);
                    payload += 8;
                }
                else if (size == 0)
                {
                    size = end - position;
                }
                if (size < payload - position || position + size > end)
                {
                    return null;
                }
                long boxEnd = position + size;

                switch (type)
                {
                    case "minf":
                        // hdlr comes before minf in an mdia box; sound and text tracks are
                        // skipped.
                        if (!isVideoTrack)
                        {
                            break;
                        }
                        goto case "moov";
                    case "moov":
                    case "trak":
                    case "mdia":
                    case "stbl":
                        var inner = ReadIsoBoxes(reader, payload, boxEnd);
                        if (inner != null)
                        {
                            return inner;
                        }
                        break;
                    case "hdlr":
                        reader.BaseStream.Position = payload + 8;
                        isVideoTrack = Encoding.ASCII.GetString(reader.ReadBytes(4)) == "vide";
                        break;
                    case "stsd":
                        return ReadSampleDescription(reader, payload, boxEnd);
                }
                position = boxEnd;
            }
            return null;
        }

        /// <summary>
        /// The first entry of an stsd box. A visual sample entry keeps its width and height 24 bytes
        /// after the entry's header.
        /// </summary>
        private static VideoFormat ReadSampleDescription(BinaryReader reader, long payload, long end)
        {
            if (payload + 8 + 8 + 28 > end)
            {
                return null;
            }
            reader.BaseStream.Position = payload + 8;
            byte[] entry = reader.ReadBytes(8 + 28);
            return new VideoFormat
            {
                Codec = Encoding.ASCII.GetString(entry, 4, 4),
                Width = (int)ReadBigEndian(entry, 8 + 24, 2),
                Height = (int)ReadBigEndian(entry, 8 + 26, 2)
            };
        }
        #endregion

        #region Matroska (webm, mkv)
        /// <summary>
        /// Walks the EBML elements in [start, end): Segment > Tracks > TrackEntry, taking the
        /// first entry of track type video.
        /// </summary>
        private static VideoFormat ReadMatroska(BinaryReader reader, long start, long end)
        {
            long position = start;
            while (position < end)
            {
                uint id = ReadElementHeader(reader, position, end, out long payload, out long elementEnd, out bool unknownSize);

                if (id == SegmentId || id == TracksId)
                {
                    return ReadMatroska(reader, payload, elementEnd);
                }
                if (id == TrackEntryId)
                {
                    var format = ReadTrackEntry(reader, payload, elementEnd);
                    if (format != null)
                    {
                        return format;
                    }
                }
                else if (id == ClusterId)
                {
                    // Frames begin here; a file that had tracks gave them before.
                    return null;
                }
                if (unknownSize)
                {
                    return null;
                }
                position = elementEnd;
            }
            return null;
        }

        private static VideoFormat ReadTrackEntry(BinaryReader reader, long start, long end)
        {
            ulong trackType = 0;
            var format = new VideoFormat();
            long position = start;
            while (position < end)
            {
                uint id = ReadElementHeader(reader, position, end, out long payload, out long elementEnd, out bool unknownSize);
                int length = (int)(elementEnd - payload);

                switch (id)
                {
                    case TrackTypeId:
                        trackType = ReadBigEndian(reader.ReadBytes(length), 0, length);
                        break;
                    case CodecIdId:
                        format.Codec = Encoding.ASCII.GetString(reader.ReadBytes(length)).TrimEnd('\0');
                        break;
                    case VideoId:
                        position = payload;
                        continue;
                    case PixelWidthId:
                        format.Width = (int)ReadBigEndian(reader.ReadBytes(length), 0, length);
                        break;
                    case PixelHeightId:
                        format.Height = (int)ReadBigEndian(reader.ReadBytes(length), 0, length);
                        break;
                }
                position = elementEnd;
            }
            return trackType == MatroskaVideoTrack ? format : null;
        }

        /// <summary>
        /// Reads the ID and size of the element at position. An element of unknown size, or one
        /// that claims more than its parent holds, ends where its parent ends.
        /// </summary>
        private static uint ReadElementHeader(BinaryReader reader, long position, long end, out long payload, out long elementEnd, out bool unknownSize)
        {
            reader.BaseStream.Position = position;
            uint id = ReadElementId(reader);
            long size = ReadElementSize(reader, out unknownSize);
            payload = reader.BaseStream.Position;
            elementEnd = unknownSize ? end : Math.Min(end, payload + size);
            return id;
        }

        /// <summary>
        /// An element ID keeps its length marker: 0x1A45DFA3 is four bytes because its first byte
        /// starts with 0001.
        /// </summary>
        private static uint ReadElementId(BinaryReader reader)
        {
            byte first = reader.ReadByte();
            int length = LeadingZeros(first) + 1;
            if (length > 4)
            {
                throw new InvalidDataException("EBML element ID longer than 4 bytes");
            }
            uint id = first;
            for (int i = 1; i < length; i++)
            {
                id = (id << 8) | reader.ReadByte();
            }
            return id;
        }

        /// <summary>
        /// A size drops its length marker. All value bits set means the size is unknown (the
        /// element runs to the end of its parent).
        /// </summary>
        private static long ReadElementSize(BinaryReader reader, out bool unknownSize)
        {
            byte first = reader.ReadByte();
            int length = LeadingZeros(first) + 1;
            if (length > 8)
            {
                throw new InvalidDataException("EBML size longer than 8 bytes");
            }
            ulong value = (ulong)(first & (0xFF >> length));
            ulong allOnes = (ulong)(0xFF >> length);
            for (int i = 1; i < length; i++)
            {
                byte next = reader.ReadByte();
                value = (value << 8) | next;
                allOnes = (allOnes << 8) | 0xFF;
            }
            unknownSize = value == allOnes;
            return (long)Math.Min(value, long.MaxValue);
        }

        private static int LeadingZeros(byte value)
        {
            int count = 0;
            for (int mask = 0x80; mask != 0 && (value & mask) == 0; mask >>= 1)
            {
                count++;
            }
            return count;
        }
        #endregion

        private static ulong ReadBigEndian(byte[] bytes, int offset, int length)
        {
            if (bytes.Length < offset + length)
            {
                throw new EndOfStreamException();
            }
            ulong value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | bytes[offset + i];
            }
            return value;
        }
    }
}
