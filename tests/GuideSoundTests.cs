using System;
using System.IO;
using System.Threading;
using Xunit;

namespace MagPang.Tests
{
    public class GuideSoundTests
    {
        /// <summary>
        /// Where stubs/asound.conf, the ALSA stand-in for the sound device, writes what is played.
        /// </summary>
        private const string PlayedSound = "/tmp/magpang-guide.raw";

        [Fact]
        public void DueCuePlaysThroughSoundPlayerOnItsOwnTimer()
        {
            File.Delete(PlayedSound);
            AppDomain sound = AppDomain.CreateDomain("guide", null, AppDomain.CurrentDomain.SetupInformation);
            sound.DoCallBack(PlayOneCue);
            // Mono writes a sound out when it closes the device, which happens only when the
            // player is finalized; unloading the domain finalizes it.
            AppDomain.Unload(sound);
            Assert.True(new FileInfo(PlayedSound).Length > 0, "nothing reached the sound device");
        }

        private static void PlayOneCue()
        {
            using (TimingGuide guide = TimingGuide.CreateDefault(() => true))
            {
                CycleProgress charge = new CycleProgress { AttemptId = 1, StartTime = (long)KeyboardHook.GetTickCount64(), ChargeSkill = Skill.Ducking };
                guide.Observe(charge, new TrainingOptions { TargetCycleMs = 300, GuideSoundEnabled = true, GuideMagnumSoundEnabled = false, GuideDoubleFangSoundEnabled = false }, true);
                if (guide.PendingDueAt != charge.StartTime + 300) throw new InvalidOperationException("the jump cue was not scheduled");
                for (int wait = 0; wait < 300 && !File.Exists(PlayedSound); wait++) Thread.Sleep(10);
                if (guide.PendingDueAt.HasValue || guide.LastError != null) throw new InvalidOperationException("the timer did not play the cue: " + guide.LastError);
                // The player writes the short cue on its own thread right after opening the device.
                Thread.Sleep(200);
            }
        }
    }
}
