using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NAudio.Wave;

namespace GamersTranslate.Tests
{
    /// <summary>
    /// WAV files for the tests: speech spoken by espeak-ng in two voices, silence and a steady tone,
    /// each written to a new file (the speakers stand-in starts a file when it is first used).
    /// </summary>
    public static class TestAudio
    {
        public const string LowVoice = "en-us+m3";
        public const string HighVoice = "en-us+f4";
        public const string FirstLine = "Watch out, the enemy team is coming from the left side";
        public const string SecondLine = "Hold the bridge until our reinforcements arrive here";
        private const int SampleRate = 22050;

        /// <summary>
        /// The real espeak-ng, not a test's recording of it.
        /// </summary>
        private static readonly string ESpeak = Environment.GetEnvironmentVariable("PATH").Split(':')
            .Where(folder => !folder.Contains("gt-bin"))
            .Select(folder => Path.Combine(folder, "espeak-ng"))
            .First(File.Exists);

        public static float[] Speech(string voice, string text)
        {
            var file = NewFile();
            var pitch = voice == HighVoice ? "80" : "30";
            using (var espeak = Process.Start(ESpeak, new[] { "-v", voice, "-p", pitch, "-w", file, text }))
            {
                espeak.WaitForExit();
            }
            using var reader = new WaveFileReader(file);
            var samples = new float[reader.SampleCount];
            reader.ToSampleProvider().Read(samples, 0, samples.Length);
            return samples;
        }

        public static float[] Silence(double seconds) => new float[(int)(seconds * SampleRate)];

        public static float[] Tone(double seconds, double frequency = 1000)
        {
            var samples = new float[(int)(seconds * SampleRate)];
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = 0.3f * (float)Math.Sin(2 * Math.PI * frequency * i / SampleRate);
            }
            return samples;
        }

        /// <summary>
        /// Writes the parts one after another as a 22.05 kHz mono 16-bit WAV file.
        /// </summary>
        public static string Wav(params float[][] parts)
        {
            var file = NewFile();
            using var writer = new WaveFileWriter(file, new WaveFormat(SampleRate, 16, 1));
            foreach (var part in parts)
            {
                writer.WriteSamples(part, 0, part.Length);
            }
            return file;
        }

        /// <summary>
        /// The samples resampled to 16 kHz, as the capture hands them on.
        /// </summary>
        public static float[] At16k(float[] samples)
        {
            var result = new List<float>();
            for (double position = 0; position < samples.Length - 1; position += SampleRate / 16000.0)
            {
                result.Add(samples[(int)position]);
            }
            return result.ToArray();
        }

        private static string NewFile() => Path.Combine(Path.GetTempPath(), "gt-" + Guid.NewGuid().ToString("N") + ".wav");
    }
}
