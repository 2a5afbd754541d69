/*
 * Builds WAV files byte by byte in memory and checks that PcmWave.Read returns 16-bit PCM samples
 * as floats with the channel count and sample rate. It also checks that broken or unsupported
 * input throws InvalidDataException. Riff wraps chunks made by Chunk, Fmt and Data behind a RIFF
 * header whose size counts everything after it. Read feeds those bytes through a MemoryStream.
 * RiffSized lets a case declare a wrong total size or a different form type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vampirizm.Audio;
using Xunit;

namespace Vampirizm.Tests
{
    public class PcmWaveTests
    {
        /// <summary>
        /// Writes the four-character id, then the body length as a 32-bit count in host byte order
        /// (little-endian on usual hosts, as RIFF expects), then the body. The size leaves out the
        /// pad byte, so a 3-byte body declares 3 and takes 12 bytes in all.
        /// </summary>
        static byte[] Chunk(string id, byte[] body, bool pad = true)
        {
            var bytes = new List<byte>(Encoding.ASCII.GetBytes(id));
            bytes.AddRange(BitConverter.GetBytes((uint)body.Length));
            bytes.AddRange(body);
            if (pad && body.Length % 2 == 1) bytes.Add(0);
            return bytes.ToArray();
        }

        static byte[] Fmt(int tag = 1, int channels = 1, int rate = 8000, int blockAlign = -1, int bits = 16, int extra = 0)
        {
            // The default block align assumes 16-bit samples, so two channels give 4 bytes per
            // frame. Passing a value lets a case disagree with the channel count or bit depth.
            if (blockAlign < 0) blockAlign = channels * 2;
            var body = new List<byte>();
            body.AddRange(BitConverter.GetBytes((ushort)tag));
            body.AddRange(BitConverter.GetBytes((ushort)channels));
            body.AddRange(BitConverter.GetBytes(rate));
            // Byte rate is derived as rate times block align: 8000 × 2 = 16000 by default.
            body.AddRange(BitConverter.GetBytes(rate * blockAlign));
            body.AddRange(BitConverter.GetBytes((ushort)blockAlign));
            body.AddRange(BitConverter.GetBytes((ushort)bits));
            // Extra zero bytes lengthen the fmt body past 16, so the reader has to skip them by
            // the chunk size.
            body.AddRange(new byte[extra]);
            return Chunk("fmt ", body.ToArray());
        }

        static byte[] Data(params short[] samples) => Chunk("data", samples.SelectMany(s => BitConverter.GetBytes(s)).ToArray());

        static byte[] Riff(params byte[][] chunks) => RiffSized(null, "WAVE", chunks);

        static byte[] RiffSized(uint? size, string form, params byte[][] chunks)
        {
            var body = Encoding.ASCII.GetBytes(form).Concat(chunks.SelectMany(c => c)).ToArray();
            // The size field defaults to the form id plus all chunks, which is what a well-formed
            // file declares.
            return Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(size ?? (uint)body.Length)).Concat(body).ToArray();
        }

        static float[] Read(byte[] wav, out int channels, out int rate)
        {
            using (var stream = new MemoryStream(wav)) return PcmWave.Read(stream, out channels, out rate);
        }

        [Fact]
        public void ReadsMonoSamplesScaledBy32768()
        {
            float[] samples = Read(Riff(Fmt(), Data(-32768, 0, 16384, 32767)), out int channels, out int rate);
            Assert.Equal(1, channels);
            Assert.Equal(8000, rate);
            // 32767 maps to just under 1 because every sample is divided by 32768, not 32767.
            Assert.Equal(new[] { -1f, 0f, 0.5f, 32767f / 32768f }, samples);
        }

        [Fact]
        public void ReadsStereoPastOddChunksFmtExtensionsAndTrailingBytes()
        {
            // The LIST body is odd, so its pad byte must be skipped. The three trailing 9s inside
            // the RIFF size are too short to hold a chunk header.
            byte[] wav = Riff(
                Chunk("LIST", new byte[] { 1, 2, 3 }),
                Fmt(channels: 2, rate: 44100, extra: 2),
                Data(1, 2),
                Data(-16384, 16384, 8192, -8192),
                new byte[] { 9, 9, 9 });
            // Two more bytes after the declared RIFF end must be ignored.
            using (var stream = new MemoryStream(wav.Concat(new byte[] { 7, 7 }).ToArray()))
            {
                float[] samples = PcmWave.Read(stream, out int channels, out int rate);
                Assert.Equal(2, channels);
                Assert.Equal(44100, rate);
                // Only the second data chunk's samples appear (-16384 / 32768 = -0.5 and so on);
                // the earlier Data(1, 2) is not in the result.
                Assert.Equal(new[] { -0.5f, 0.5f, 0.25f, -0.25f }, samples);
                // The stream is still readable afterwards, so Read leaves disposal to its caller.
                Assert.True(stream.CanRead);
            }
        }

        public static IEnumerable<object[]> Malformed()
        {
            var cases = new Dictionary<string, byte[]>
            {
                ["shorter than 12 bytes"] = Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAV"),
                ["not RIFF"] = Encoding.ASCII.GetBytes("RIFX").Concat(Riff(Fmt(), Data(1)).Skip(4)).ToArray(),
                ["not WAVE"] = RiffSized(null, "AVI ", Fmt(), Data(1)),
                ["RIFF size past the end"] = RiffSized(100, "WAVE", Fmt(), Data(1)),
                ["chunk size past the end"] = Riff(Fmt(), Encoding.ASCII.GetBytes("data").Concat(BitConverter.GetBytes(64u)).Concat(new byte[4]).ToArray()),
                ["float format"] = Riff(Fmt(tag: 3), Data(1)),
                ["fmt shorter than 16"] = Riff(Chunk("fmt ", new byte[] { 1, 0, 1, 0, 64, 31, 0, 0 }), Data(1)),
                ["8-bit"] = Riff(Fmt(bits: 8, blockAlign: 2), Data(1)),
                ["three channels"] = Riff(Fmt(channels: 3), Data(1, 2, 3)),
                ["no channels"] = Riff(Fmt(channels: 0), Data(1)),
                ["block align mismatch"] = Riff(Fmt(blockAlign: 4), Data(1, 2)),
                ["zero sample rate"] = Riff(Fmt(rate: 0), Data(1)),
                ["no fmt"] = Riff(Data(1)),
                ["no data"] = Riff(Fmt()),
                ["empty data"] = Riff(Fmt(), Data()),
                ["partial stereo frame"] = Riff(Fmt(channels: 2), Data(1, 2, 3)),
                ["odd mono data"] = Riff(Fmt(), Chunk("data", new byte[] { 1, 0, 2 })),
            };
            return cases.Select(c => new object[] { c.Key, c.Value });
        }

        [Theory]
        [MemberData(nameof(Malformed))]
        public void RefusesMalformedOrUnsupportedFiles(string name, byte[] wav)
        {
            // The name only labels the theory case.
            Assert.NotNull(name);
            Assert.Throws<InvalidDataException>(() => Read(wav, out _, out _));
        }
    }
}
