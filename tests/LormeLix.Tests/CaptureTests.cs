using System;
using System.IO;
using System.Linq;
using System.Text;
using LormeLix.Service;
using Xunit;

namespace LormeLix.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// The size is big-endian over 4 bytes and counts the 8-byte header of size and type, so an
        /// empty body gives 00 00 00 08.
        /// </summary>
        private static byte[] Box(string type, params byte[][] payload)
        {
            byte[] body = payload.SelectMany(p => p).ToArray();
            int size = body.Length + 8;
            return new byte[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size }
                .Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
        }

        private static byte[] Handler(string handlerType)
        {
            // The 8 bytes are version, flags and pre_defined, and the 13 are the 12 reserved bytes
            // plus the empty name's terminator.
            return Box("hdlr", new byte[8], Encoding.ASCII.GetBytes(handlerType), new byte[13]);
        }

        /// <summary>
        /// A visual sample entry: 24 bytes, then width and height, then the rest of its 78 bytes.
        /// </summary>
        private static byte[] SampleDescription(string codec, int width, int height)
        {
            // The 70 bytes plus the 8-byte box header make the 78-byte entry, with width and
            // height as 16-bit big-endian values.
            byte[] entry = new byte[70];
            entry[24] = (byte)(width >> 8); entry[25] = (byte)width;
            entry[26] = (byte)(height >> 8); entry[27] = (byte)height;
            // Version and flags take 4 bytes, then an entry count of 1.
            return Box("stsd", new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 }, Box(codec, entry));
        }

        private static byte[] Track(string handlerType, byte[] stsd)
        {
            return Box("trak", Box("mdia", Handler(handlerType), Box("minf", Box("stbl", stsd))));
        }

        private static (bool, VideoFormat) CheckFile(string extension, byte[] bytes)
        {
            // A fresh name per call keeps tests that run in parallel from sharing a file, and the
            // finally removes it even when the checker throws.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllBytes(path, bytes);
            try
            {
                bool found = new VideoFormatChecker().GetVideoFormat(path, out VideoFormat format);
                return (found, format);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void VideoFormatCheckerReadsTheVideoTrackOfAnMp4()
        {
            // The sound track comes first and must be skipped, also though its sample entry
            // would read as a size.
            byte[] file = Box("ftyp", Encoding.ASCII.GetBytes("isom"), new byte[4])
                .Concat(Box("mdat", new byte[16]))
                .Concat(Box("moov", Track("soun", SampleDescription("mp4a", 2, 16)), Track("vide", SampleDescription("avc1", 3840, 2160))))
                .ToArray();
            // The mdat box lies before moov, so the checker has to skip whole boxes by their size
            // to reach the tracks.
            var (found, format) = CheckFile(".mp4", file);
            Assert.True(found);
            Assert.Equal(("avc1", 3840, 2160), (format.Codec, format.Width, format.Height));
        }

        [Fact]
        public void VideoFormatCheckerReadsTheVideoTrackOfAWebm()
        {
            byte[] ebmlHeader = { 0x1A, 0x45, 0xDF, 0xA3, 0x84, 0x42, 0x82, 0x81, 0x77 };
            byte[] audioEntry = { 0xAE, 0x83, 0x83, 0x81, 0x02 };
            byte[] codec = new byte[] { 0x86, 0x85 }.Concat(Encoding.ASCII.GetBytes("V_VP9")).ToArray();
            byte[] video = { 0xE0, 0x88, 0xB0, 0x82, 0x05, 0x00, 0xBA, 0x82, 0x02, 0xD0 };
            // A one-byte EBML size keeps its value in the low 7 bits, so each body must stay under
            // 127 bytes; here 3 + 7 + 10 = 20.
            byte[] videoEntry = new byte[] { 0xAE, (byte)(0x80 | (3 + codec.Length + video.Length)), 0x83, 0x81, 0x01 }
                .Concat(codec).Concat(video).ToArray();
            // 5 + 22 = 27, where the video entry's 22 is its 2 header bytes and 20 bytes of body.
            byte[] tracks = new byte[] { 0x16, 0x54, 0xAE, 0x6B, (byte)(0x80 | (audioEntry.Length + videoEntry.Length)) }
                .Concat(audioEntry).Concat(videoEntry).ToArray();
            // A Segment of unknown size, as live recorders write it.
            byte[] segment = new byte[] { 0x18, 0x53, 0x80, 0x67, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }
                .Concat(tracks).Concat(new byte[] { 0x1F, 0x43, 0xB6, 0x75, 0xFF, 0xE7, 0x81, 0x00 }).ToArray();
            var (found, format) = CheckFile(".webm", ebmlHeader.Concat(segment).ToArray());
            Assert.True(found);
            Assert.Equal(("V_VP9", 1280, 720), (format.Codec, format.Width, format.Height));
        }

        [Fact]
        public void VideoFormatCheckerRejectsAFileWithoutAVideoTrack()
        {
            byte[] file = Box("ftyp", Encoding.ASCII.GetBytes("M4A "), new byte[4])
                .Concat(Box("moov", Track("soun", SampleDescription("mp4a", 2, 16))))
                .ToArray();
            // With only a sound track, the checker must report nothing found and leave the format
            // null.
            var (found, format) = CheckFile(".mp4", file);
            Assert.False(found);
            Assert.Null(format);
        }

        [Fact]
        public void AnOlderAffinityDecisionIsStaleAndNotWritten()
        {
            var hWnd = new IntPtr(0x5150);
            // Each newly issued version makes every earlier one for the same handle stale.
            long older = WindowHandler.IssueDecisionVersion(hWnd);
            long newer = WindowHandler.IssueDecisionVersion(hWnd);
            Assert.True(WindowHandler.IsDecisionStale(hWnd, older));
            Assert.False(WindowHandler.IsDecisionStale(hWnd, newer));
            // The stale write returns before it reaches the window.
            Assert.False(WindowHandler.SetDisplayAffinity(hWnd, WindowHandler.WdaExcludeFromCapture, older));
        }
    }
}
