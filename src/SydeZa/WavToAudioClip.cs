using System.IO;
using System.Text;
using UnityEngine;

namespace SydeZa
{
    public static class WavToAudioClip
    {
        /// <summary>
        /// Reads a PCM WAV file (8, 16, 24 or 32 bits, any channel count) into an AudioClip.
        /// </summary>
        public static AudioClip ReadAudioClip(Stream s)
        {
            // Not disposed, so s stays open for the caller.
            BinaryReader r = new BinaryReader(s);
            // The RIFF header is skipped without checking.
            r.ReadBytes(12); // "RIFF", size, "WAVE"
            int channels = 1, frequency = 44100, bits = 16;
            // A stream without a data chunk ends with EndOfStreamException from ReadInt32.
            while (true)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    r.ReadInt16();
                    channels = r.ReadInt16();
                    frequency = r.ReadInt32();
                    r.ReadBytes(6);
                    bits = r.ReadInt16();
                    // The 16 bytes read above (format, channels, rate, six skipped, bits) are the
                    // basic fmt fields. The rest, and the pad byte of an odd-sized chunk, are
                    // skipped.
                    r.ReadBytes(size - 16 + (size & 1));
                }
                else if (id == "data")
                {
                    int bytes = bits / 8;
                    byte[] raw = r.ReadBytes(size);
                    float[] data = new float[raw.Length / bytes];
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (bytes == 1)
                        {
                            // 8-bit samples are unsigned, with 128 as silence.
                            data[i] = (raw[i] - 128) / 128f;
                            continue;
                        }
                        int v = 0;
                        for (int b = 0; b < bytes; b++)
                        {
                            // Bytes go to the top of an int so the sign comes from the top byte.
                            // 16-bit 0x8000 becomes 0x80000000, giving -1.0.
                            v |= raw[i * bytes + b] << (8 * b + 32 - bits);
                        }
                        data[i] = v / 2147483648f;
                    }
                    // Samples are interleaved, so the length is frames per channel.
                    AudioClip clip = AudioClip.Create("WavFile", data.Length / channels, channels, frequency, false, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                else
                {
                    r.ReadBytes(size + (size & 1));
                }
            }
        }
    }
}
