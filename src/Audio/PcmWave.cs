/*
 * Parses a RIFF/WAVE stream of 16-bit PCM, mono or stereo, and returns interleaved float samples
 * with the channel count and sample rate. Chunks are walked in order: only "fmt " and "data" are
 * read, the rest are skipped, and validation happens after the walk, so the two may come in either
 * order. The stream must be seekable, and it is left open for the caller to dispose.
 */
using System;
using System.IO;
using System.Text;

namespace Vampirizm.Audio
{
    internal static class PcmWave
    {
        internal static float[] Read(Stream stream, out int channels, out int sampleRate)
        {
            channels = sampleRate = 0;
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                if (stream.Length < 12L || ReadId(reader) != "RIFF") throw new InvalidDataException("Expected a RIFF WAV file.");
                // The RIFF size counts the bytes after the 8-byte id and size fields, so end is an
                // absolute stream offset.
                long end = 8L + reader.ReadUInt32();
                if (end > stream.Length || ReadId(reader) != "WAVE") throw new InvalidDataException("Invalid WAV header or truncated file.");
                byte[] pcm = Array.Empty<byte>();
                while (stream.Position + 8L <= end)
                {
                    string id = ReadId(reader);
                    uint size = reader.ReadUInt32();
                    long next = stream.Position + size;
                    if (next > end) throw new InvalidDataException("Truncated WAV chunk.");
                    if (id == "fmt ")
                    {
                        if (size < 16U || reader.ReadUInt16() != 1) throw new InvalidDataException("WAV must use 16-bit PCM encoding.");
                        channels = reader.ReadUInt16();
                        sampleRate = reader.ReadInt32();
                        reader.ReadUInt32();
                        int blockAlign = reader.ReadUInt16();
                        int bits = reader.ReadUInt16();
                        if (channels < 1 || channels > 2 || sampleRate <= 0 || bits != 16 || blockAlign != channels * 2)
                            throw new InvalidDataException("Expected mono or stereo 16-bit PCM WAV.");
                    }
                    else if (id == "data") pcm = reader.ReadBytes(checked((int)size));
                    // RIFF pads odd-sized chunks to an even length, so a 3-byte chunk advances 4
                    // bytes.
                    stream.Position = next + (size & 1U);
                }
                if (channels == 0 || pcm.Length == 0 || pcm.Length % (channels * 2) != 0) throw new InvalidDataException("WAV is missing its format or complete audio frames.");
                float[] result = new float[pcm.Length / 2];
                // Each little-endian byte pair forms a signed short divided by 32768, giving [-1,
                // 1): bytes 00 80 give -1 and FF 7F give about 0.99997.
                for (int i = 0; i < result.Length; i++) result[i] = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8)) / 32768f;
                return result;
            }
        }

        private static string ReadId(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
    }
}
