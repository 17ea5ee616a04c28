// Stand-in for the Unity engine: AudioClip. Its length comes from the data: PCM WAV headers, Ogg
// Vorbis through NVorbis, or the samples given to Create/SetData. A clip from a WWW is ready to
// play once the download is done. Nothing is heard.
using System;
using System.IO;
using System.Text;
using NVorbis;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        WWW source;
        bool loaded;
        int sampleCount;
        int channelCount;
        int rate;
        float[] data;

        internal AudioClip(WWW source)
        {
            this.source = source;
        }

        AudioClip()
        {
            loaded = true;
        }

        /// <summary>
        /// The _3D and stream arguments are ignored here, while Unity uses them to make a 3D clip
        /// and a streamed one.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.sampleCount = lengthSamples;
            clip.channelCount = channels;
            clip.rate = frequency;
            clip.data = new float[lengthSamples * channels];
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channelCount, Math.Min(data.Length, this.data.Length - offsetSamples * channelCount));
            return true;
        }

        public bool isReadyToPlay
        {
            get { return Load(); }
        }

        public float length
        {
            get { return Load() && rate > 0 ? (float)sampleCount / rate : 0f; }
        }

        public int samples
        {
            get { Load(); return sampleCount; }
        }

        public int channels
        {
            get { Load(); return channelCount; }
        }

        public int frequency
        {
            get { Load(); return rate; }
        }

        /// A clip read from WAV or Ogg bytes, or null when the bytes are neither.
        internal static AudioClip FromBytes(string name, byte[] bytes)
        {
            AudioClip clip = new AudioClip();
            clip.name = name;
            return clip.Read(bytes) ? clip : null;
        }

        /// Reads the downloaded data on first use after the download is done; true once ready.
        bool Load()
        {
            if (!loaded && source != null && source.isDone)
            {
                loaded = true;
                if (!string.IsNullOrEmpty(source.error))
                {
                    Debug.LogError("AudioClip " + name + ": " + source.error);
                }
                else if (!Read(source.bytes))
                {
                    Debug.LogError("AudioClip " + name + ": neither WAV nor Ogg Vorbis data");
                }
                source = null;
            }
            return loaded;
        }

        bool Read(byte[] bytes)
        {
            if (bytes.Length >= 12 && Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" && Encoding.ASCII.GetString(bytes, 8, 4) == "WAVE")
            {
                ReadWav(bytes);
                return true;
            }
            if (bytes.Length >= 4 && Encoding.ASCII.GetString(bytes, 0, 4) == "OggS")
            {
                // Only the Ogg header is read, giving channels, rate and sample count; no samples
                // are decoded, so data stays null for such a clip, while Unity decodes the audio.
                using (VorbisReader reader = new VorbisReader(new MemoryStream(bytes), true))
                {
                    channelCount = reader.Channels;
                    rate = reader.SampleRate;
                    sampleCount = (int)reader.TotalSamples;
                }
                return true;
            }
            return false;
        }

        void ReadWav(byte[] bytes)
        {
            int blockAlign = 1;
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                if (id == "fmt ")
                {
                    channelCount = BitConverter.ToInt16(bytes, pos + 10);
                    rate = BitConverter.ToInt32(bytes, pos + 12);
                    blockAlign = BitConverter.ToInt16(bytes, pos + 20);
                }
                else if (id == "data")
                {
                    sampleCount = Math.Min(size, bytes.Length - pos - 8) / blockAlign;
                    return;
                }
                pos += 8 + size + (size & 1);
            }
        }
    }
}
