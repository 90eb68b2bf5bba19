/*
 * Builds two short mono 16-bit PCM clips when constructed, wraps each in a WAV header and pins the
 * byte arrays so their addresses stay fixed. The clips are then played asynchronously from memory
 * through winmm PlaySound. Play calls do nothing while disabled or after disposal. Turning the
 * service off, or disposing it, passes a null sound to PlaySound, which stops whatever is playing.
 * Dispose unpins the buffers, and that is why the play methods check _disposed first.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TelleRex.Setup
{
    [SupportedOSPlatform("windows")]
    internal sealed class SetupAudioService : IDisposable
    {
        /// <summary>
        /// PlaySound flags: return at once instead of blocking, play no fallback sound if this one
        /// can't be played, and read the pointer as an in-memory WAV image.
        /// </summary>
        private const uint SndAsync = 0x0001;
        private const uint SndNoDefault = 0x0002;
        private const uint SndMemory = 0x0004;
        /// <summary>
        /// Shared by the generators and the WAV header, so the clips and their headers always agree
        /// on rate.
        /// </summary>
        private const int SampleRate = 22050;

        private readonly byte[] _clickWav;
        private readonly byte[] _completeWav;
        private GCHandle _clickHandle;
        private GCHandle _completeHandle;
        private bool _enabled;
        private bool _disposed;

        [DllImport("winmm.dll")]
        private static extern bool PlaySound(IntPtr pszSound, IntPtr hmod, uint fdwSound);

        public SetupAudioService(bool enabled)
        {
            _enabled = enabled;

            _clickWav = BuildClickWav();
            _completeWav = BuildCompleteWav();

            // Pinned because asynchronous playback keeps reading the buffer after PlaySound
            // returns, so the garbage collector must not move it.
            _clickHandle = GCHandle.Alloc(_clickWav, GCHandleType.Pinned);
            _completeHandle = GCHandle.Alloc(_completeWav, GCHandleType.Pinned);
        }

        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (!_enabled)
                {
                    StopInternal();
                }
            }
        }

        public void PlayClick()
        {
            if (_disposed || !_enabled)
            {
                return;
            }

            try
            {
                // The address of the first array byte is where the RIFF header starts, which is
                // what SND_MEMORY expects.
                PlaySound(_clickHandle.AddrOfPinnedObject(), IntPtr.Zero, SndAsync | SndNoDefault | SndMemory);
            }
            catch
            {
            }
        }

        public void PlayComplete()
        {
            if (_disposed || !_enabled)
            {
                return;
            }

            try
            {
                PlaySound(_completeHandle.AddrOfPinnedObject(), IntPtr.Zero, SndAsync | SndNoDefault | SndMemory);
            }
            catch
            {
            }
        }

        private static void StopInternal()
        {
            try
            {
                // A null sound pointer stops the sound that is currently playing.
                PlaySound(IntPtr.Zero, IntPtr.Zero, SndNoDefault);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            StopInternal();

            // Playback is stopped first, so the buffers are not unpinned while they may still be
            // playing.
            if (_clickHandle.IsAllocated) _clickHandle.Free();
            if (_completeHandle.IsAllocated) _completeHandle.Free();
        }

        private static byte[] BuildClickWav()
        {
            // 0.09 s at 22050 Hz is 1984.5 samples, truncated to 1984.
            var totalSamples = (int)(0.09 * SampleRate);
            var pcm = new short[totalSamples];

            for (var i = 0; i < totalSamples; i++)
            {
                var t = (double)i / SampleRate;
                // A linear fade-in over the first 20 samples (about 0.9 ms) avoids a hard start.
                // The decay falls to about 0.017 by the end.
                var attack = Math.Min(1.0, i / 20.0);
                var envelope = attack * Math.Exp(-t * 45.0);
                // A 240 Hz body plus an 880 Hz overtone that dies away faster.
                var body = 0.55 * Math.Sin(2.0 * Math.PI * 240.0 * t) + 0.45 * Math.Sin(2.0 * Math.PI * 880.0 * t) * Math.Exp(-t * 35.0);
                var sample = body * envelope * 0.24;
                // Clamped to ±0.95 and then scaled to 16-bit; for example, 0.5 becomes 16383.
                pcm[i] = (short)(Math.Clamp(sample, -0.95, 0.95) * short.MaxValue);
            }

            return EncodeWav(pcm);
        }

        private static byte[] BuildCompleteWav()
        {
            var totalSamples = (int)(0.36 * SampleRate);
            var pcm = new short[totalSamples];

            for (var i = 0; i < totalSamples; i++)
            {
                var t = (double)i / SampleRate;
                // A 587.33 Hz tone with a 40-sample fade-in that decays over the whole 7938-sample
                // clip.
                var lowTone = Math.Sin(2.0 * Math.PI * 587.33 * t) * Math.Exp(-t * 11.0) * Math.Min(1.0, i / 40.0);

                // The 880 Hz tone enters 80 ms in (sample 1764). It is timed from its own entry,
                // so its fade-in and decay start there.
                var highToneTime = Math.Max(0.0, t - 0.08);
                var highTone = t >= 0.08
                    ? Math.Sin(2.0 * Math.PI * 880.0 * highToneTime) * Math.Exp(-highToneTime * 9.0) * Math.Min(1.0, highToneTime * SampleRate / 40.0)
                    : 0.0;

                var sample = (0.5 * lowTone + 0.65 * highTone) * 0.26;
                pcm[i] = (short)(Math.Clamp(sample, -0.95, 0.95) * short.MaxValue);
            }

            return EncodeWav(pcm);
        }

        private static byte[] EncodeWav(short[] pcm)
        {
            // Two bytes per mono sample, after a fixed 44-byte header.
            var dataSize = pcm.Length * sizeof(short);
            using var stream = new System.IO.MemoryStream(44 + dataSize);
            using var writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);

            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: the 36 remaining header bytes plus
            // the data.
            writer.Write(36 + dataSize);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            // Format 1 is uncompressed PCM, and the next value is one channel.
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(SampleRate);
            // Byte rate and block align assume mono 16-bit: 2 bytes per frame.
            writer.Write(SampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);

            foreach (var sample in pcm)
            {
                writer.Write(sample);
            }

            writer.Flush();
            return stream.ToArray();
        }
    }
}
