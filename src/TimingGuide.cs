using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;

namespace MagPang
{
    /// <summary>
    /// Plays the guide cues of one attempt. The Magnum, Double Fang and final (charge release,
    /// jump) deadlines are fixed when a charge is first seen, from its start time and the options
    /// of that moment; cues due at the same time are mixed into one sound. All members may be
    /// called from any thread.
    /// </summary>
    public sealed class TimingGuide : IDisposable
    {
        /// <summary>
        /// A cue found later than this past its deadline is dropped rather than played late.
        /// </summary>
        private const long LatenessAllowanceMs = 100;
        /// <summary>
        /// The longest single timer wait; a later deadline is waited for again when it fires.
        /// </summary>
        private const long MaximumTimerWaitMs = int.MaxValue;

        private readonly object gate = new object();
        private readonly Func<long> clock;
        private readonly Action<GuideCueTarget> play;
        private readonly Action stop;
        private readonly Action disposeSound;
        private readonly Func<bool> canPlay;
        private readonly Timer timer;
        /// <summary>
        /// Deadlines of the current attempt, earliest first, each with its mixed cue.
        /// </summary>
        private readonly SortedList<long, GuideCueTarget> pending = new SortedList<long, GuideCueTarget>();
        private long? attemptId;
        private bool disposed;
        private string lastError;

        /// <summary>
        /// useTimer false leaves every CheckDue to the caller; canPlay is asked before scheduling
        /// and before playing.
        /// </summary>
        public TimingGuide(Func<long> clock, Action<GuideCueTarget> play, Action stop, Action disposeSound, bool useTimer, Func<bool> canPlay)
        {
            this.clock = clock;
            this.play = play;
            this.stop = stop;
            this.disposeSound = disposeSound;
            this.canPlay = canPlay;
            if (useTimer) timer = new Timer(delegate { CheckDue(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// The real guide: SoundPlayer plays the cue waves on the hook clock, and a worker timer
        /// plays each cue at its deadline without a UI tick.
        /// </summary>
        public static TimingGuide CreateDefault(Func<bool> canPlay)
        {
            SoundPlayer player = new SoundPlayer();
            return new TimingGuide(
                delegate { return (long)KeyboardHook.GetTickCount64(); },
                delegate(GuideCueTarget target)
                {
                    player.Stream = new MemoryStream(GuideTonePlayer.CreateWave(target), false);
                    player.Play();
                },
                player.Stop, player.Dispose, true, canPlay);
        }

        /// <summary>
        /// For preview forms: schedules as the real guide does but plays nothing and starts no
        /// timer. Its clock stays at 0, so the made-up input times of a preview are never stale.
        /// </summary>
        public static TimingGuide CreateSilent()
        {
            return new TimingGuide(delegate { return 0L; }, delegate { }, delegate { }, delegate { }, false, delegate { return true; });
        }

        public long? PendingDueAt
        {
            get { lock (gate) return pending.Count == 0 ? (long?)null : pending.Keys[0]; }
        }

        /// <summary>
        /// The message of the last failed playback, or null once a cue plays again.
        /// </summary>
        public string LastError
        {
            get { lock (gate) return lastError; }
        }

        /// <summary>
        /// A new attempt replaces the cues of the previous one. The same attempt seen again changes
        /// nothing, so actual inputs and later option edits never move or replay its cues. No
        /// attempt, a pause, the master switch off or a closed playback gate cancel everything.
        /// </summary>
        public void Observe(CycleProgress progress, TrainingOptions options, bool measuring)
        {
            lock (gate)
            {
                if (disposed) return;
                if (progress == null || !measuring || !options.GuideSoundEnabled || !canPlay())
                {
                    Cancel();
                    return;
                }
                if (attemptId == progress.AttemptId) return;
                attemptId = progress.AttemptId;
                pending.Clear();
                long now = clock();
                long magnumAt = SaturatedAdd(progress.StartTime, options.ChargeToMagnumMinMs);
                // One shared attack press sends both attacks, so both cues sound at the Magnum
                // deadline.
                long doubleAt = progress.SharedAttackKey ? magnumAt : SaturatedAdd(magnumAt, options.MagnumToDoubleMinMs);
                long finalAt = SaturatedAdd(progress.StartTime, options.TargetCycleMs);
                bool chargeCue = progress.ChargeSkill == Skill.Sway ? options.GuideSwaySoundEnabled : options.GuideDuckingSoundEnabled;
                Add(magnumAt, GuideCueTarget.Magnum, options.GuideMagnumSoundEnabled, now);
                Add(doubleAt, GuideCueTarget.DoubleFang, options.GuideDoubleFangSoundEnabled, now);
                Add(finalAt, GuideCueTarget.ChargeRelease, chargeCue, now);
                Add(finalAt, GuideCueTarget.Jump, options.GuideJumpSoundEnabled, now);
                Arm(now);
            }
        }

        /// <summary>
        /// Plays the newest due cue and drops older due ones, so a late call never plays a burst.
        /// A playback error is kept in LastError and its cue is not tried again.
        /// </summary>
        public void CheckDue()
        {
            lock (gate)
            {
                if (disposed || pending.Count == 0) return;
                if (!canPlay())
                {
                    Cancel();
                    return;
                }
                long now = clock();
                int due = 0;
                while (due < pending.Count && pending.Keys[due] <= now) due++;
                if (due > 0)
                {
                    long dueAt = pending.Keys[due - 1];
                    GuideCueTarget cue = pending.Values[due - 1];
                    for (int i = 0; i < due; i++) pending.RemoveAt(0);
                    if (now - dueAt <= LatenessAllowanceMs)
                    {
                        try
                        {
                            play(cue);
                            lastError = null;
                        }
                        catch (Exception ex)
                        {
                            lastError = "안내음을 재생하지 못했습니다: " + ex.Message;
                        }
                    }
                }
                Arm(now);
            }
        }

        /// <summary>
        /// Clears every pending cue and stops the sound. The attempt stays known, so observing it
        /// again does not schedule it anew.
        /// </summary>
        public void Cancel()
        {
            lock (gate)
            {
                if (disposed) return;
                pending.Clear();
                if (timer != null) timer.Change(Timeout.Infinite, Timeout.Infinite);
                stop();
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                Cancel();
                disposed = true;
                if (timer != null) timer.Dispose();
                disposeSound();
            }
        }

        /// <summary>
        /// A deadline already past when the charge is first seen is skipped; one due right now
        /// still plays.
        /// </summary>
        private void Add(long dueAt, GuideCueTarget cue, bool enabled, long now)
        {
            if (!enabled || dueAt < now) return;
            GuideCueTarget mixed;
            pending.TryGetValue(dueAt, out mixed);
            pending[dueAt] = mixed | cue;
        }

        private void Arm(long now)
        {
            if (timer == null) return;
            if (pending.Count == 0) timer.Change(Timeout.Infinite, Timeout.Infinite);
            else timer.Change(Math.Min(Math.Max(0L, pending.Keys[0] - now), MaximumTimerWaitMs), Timeout.Infinite);
        }

        private static long SaturatedAdd(long start, long offset)
        {
            return offset > long.MaxValue - start ? long.MaxValue : start + offset;
        }
    }

    /// <summary>
    /// Synthesizes the cue sounds: one short tone per cue bit, mixed together.
    /// </summary>
    public static class GuideTonePlayer
    {
        private const int SampleRate = 22050;
        private const int DurationMs = 90;
        private const int FadeSamples = SampleRate / 200;
        /// <summary>
        /// Tone frequencies in Hz, by cue bit: Jump, ChargeRelease, Magnum, DoubleFang.
        /// </summary>
        private static readonly double[] Tones = { 1320, 990, 660, 880 };

        /// <summary>
        /// A mono 16-bit PCM WAV with the 44-byte header. The empty cue and bits above DoubleFang
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public static byte[] CreateWave(GuideCueTarget target)
        {
            int mask = (int)target;
            if (mask <= 0 || mask >= (int)GuideCueTarget.DoubleFang << 1) throw new ArgumentOutOfRangeException("target");
            int samples = SampleRate * DurationMs / 1000, tones = 0;
            for (int bit = 0; bit < Tones.Length; bit++) if ((mask & (1 << bit)) != 0) tones++;
            using (MemoryStream stream = new MemoryStream(44 + samples * 2))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + samples * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples * 2);
                for (int i = 0; i < samples; i++)
                {
                    double value = 0;
                    for (int bit = 0; bit < Tones.Length; bit++)
                        if ((mask & (1 << bit)) != 0) value += Math.Sin(2 * Math.PI * Tones[bit] * i / SampleRate);
                    // Short fades at both ends keep the tone from clicking; mixing divides by the
                    // tone count so the sum never clips.
                    double envelope = Math.Min(1.0, Math.Min(i, samples - 1 - i) / (double)FadeSamples);
                    writer.Write((short)Math.Round(value / tones * envelope * short.MaxValue * 0.6));
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
