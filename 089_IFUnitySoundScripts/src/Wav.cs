/*
 * Converts between Unity audio clips and PCM WAV bytes: WavEncoder writes a clip as 16-bit WAV,
 * and WavUtility walks a WAV file's chunks to build a clip.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace IF.Unity.Sound.Scripts.Wav
{
    /// <summary>Writes a clip as a 16-bit PCM RIFF/WAV file.</summary>
    public static class WavEncoder
    {
        public static byte[] EncodeToWAV(AudioClip clip)
        {
            // GetData fills interleaved samples: clip.samples per channel times the channel count.
            var samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            using var stream = new MemoryStream(44 + samples.Length * 2);
            using var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after its own 8 bytes, the 36 remaining header bytes
            // plus the data. One second of 16000 Hz mono gives 16000 samples, 32000 data bytes and
            // a size of 32036.
            writer.Write(36 + samples.Length * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)clip.channels);
            writer.Write(clip.frequency);
            // Byte rate and block align assume 2 bytes per sample: 16000 Hz stereo gives 64000
            // bytes per second and 4 bytes per frame.
            writer.Write(clip.frequency * clip.channels * 2);
            writer.Write((short)(clip.channels * 2));
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Length * 2);
            foreach (var sample in samples)
                writer.Write((short)Mathf.RoundToInt(Mathf.Clamp(sample, -1f, 1f) * short.MaxValue));
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>Reads a PCM RIFF/WAV file (8, 16 or 32 bit) into a clip.</summary>
    public static class WavUtility
    {
        public static AudioClip ToAudioClip(byte[] wav, string name = "wav")
        {
            // Only the RIFF and WAVE markers are checked up front; chunks start at byte 12.
            if (wav == null || wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                throw new ArgumentException("Not a RIFF/WAV file.", nameof(wav));
            // These defaults apply if the data chunk comes before any fmt chunk: mono, 16 bits and
            // frequency 0.
            int channels = 1, frequency = 0, bits = 16, offset = 12;
            while (offset + 8 <= wav.Length)
            {
                var id = Encoding.ASCII.GetString(wav, offset, 4);
                var size = BitConverter.ToInt32(wav, offset + 4);
                var body = offset + 8;
                if (id == "fmt ")
                {
                    // Inside the fmt body, channels sit at offset 2, the sample rate at 4 and bits
                    // per sample at 14.
                    channels = BitConverter.ToInt16(wav, body + 2);
                    frequency = BitConverter.ToInt32(wav, body + 4);
                    bits = BitConverter.ToInt16(wav, body + 14);
                }
                else if (id == "data")
                {
                    // A declared size that runs past the end of the array is cut to the bytes
                    // present.
                    size = Math.Min(size, wav.Length - body);
                    var bytesPerSample = bits / 8;
                    var samples = new float[size / bytesPerSample];
                    for (var i = 0; i < samples.Length; i++)
                    {
                        var at = body + i * bytesPerSample;
                        // 8-bit samples are unsigned and centred on 128, 32-bit ones are read as
                        // integers, and any other width is read as 16-bit.
                        samples[i] = bits switch
                        {
                            8 => (wav[at] - 128) / 128f,
                            32 => BitConverter.ToInt32(wav, at) / (float)int.MaxValue,
                            _ => BitConverter.ToInt16(wav, at) / (float)short.MaxValue
                        };
                    }
                    // The clip length is per channel: 1000 interleaved stereo samples give 500
                    // frames.
                    var clip = AudioClip.Create(name, samples.Length / Math.Max(1, channels), channels, frequency, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                // Chunks are padded to an even length, so a 7-byte chunk moves the offset 8 bytes
                // past its body.
                offset = body + size + (size & 1);
            }
            throw new ArgumentException("The WAV file has no data chunk.", nameof(wav));
        }
    }
}
