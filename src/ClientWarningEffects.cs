/*
 * Plays the warning sounds on the client: a one-shot cue per warning, a spaced series of bells
 * scaled by storm strength, a single waning bell, and, for imminent warnings, a bass pair repeated
 * on timers. Each delayed sound is queued as a game-event callback. bassRecurring and the bassSeq
 * counter let later calls cancel bass callbacks that are already queued.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Util;
using TemporalCall.Config;

namespace TemporalCall
{
    public class ClientWarningEffects
    {
        readonly ICoreClientAPI capi;
        const int BassStartDelayMs = 6500;
        const int BassIntervalMs = 7000;
        const int BassEarlyStopMs = 1000;
        const int VisualDurationMs = 30000;
        const int BellAdvanceMs = 5000;
        bool bassRecurring = false;
        int bassSeq = 0;
        public ClientWarningEffects(ICoreClientAPI capi) => this.capi = capi;
        /// <summary>
        /// For type 1, this queues bass plays at 6500 ms and then every 7000 ms while under 29000
        /// ms, which gives 6500, 13500, 20500 and 27500. It also queues a stop at 29000 ms. Each
        /// callback captures mySeq, so a later type 1 call turns the older callbacks into no-ops.
        /// </summary>
        public void TriggerSound(byte type)
        {
            StopLoopingBass();
            if (type == 1)
            {
                bassRecurring = true;
                int mySeq = ++bassSeq;
                capi.Event.RegisterCallback(_ => { if (mySeq == bassSeq) StopLoopingBass(); }, VisualDurationMs - BassEarlyStopMs);
                int maxDelay = VisualDurationMs - BassEarlyStopMs;
                for (int i = 0; ; i++)
                {
                    int delay = BassStartDelayMs + i * BassIntervalMs;
                    if (delay >= maxDelay) break;
                    capi.Event.RegisterCallback(_ => { if (mySeq == bassSeq) PlayBassOnce(); }, delay);
                }
            }
            string soundFile = type == 0 ? "tempwarning1.ogg" : "tempwarning2.ogg";
            capi.World.LoadSound(new SoundParams
            {
                Location = new AssetLocation("temporalsymphony", $"sounds/{soundFile}"),
                RelativePosition = true,
                DisposeOnFinish = true,
                Volume = 1f,
                SoundType = EnumSoundType.Sound
            }).Start();
        }
        /// <summary>
        /// Spreads strength + 1 bells evenly over a 20 s span, offset by 5 s. For example, strength
        /// 2 gives 3 bells spaced 20000 / 4 = 5000 ms apart, ringing at 10000, 15000 and 20000 ms.
        /// </summary>
        public void TriggerBell(byte strength)
        {
            if (!TemporalCallConfig.BellWarnings) return;
            int totalBells = strength + 1;
            if (totalBells <= 0) return;
            float bellSpanMs = 20000;
            float spacingMs = bellSpanMs / (totalBells + 1);
            for (int k = 1; k <= totalBells; k++)
            {
                int delay = BellAdvanceMs + (int)(spacingMs * k);
                capi.Event.RegisterCallback(_ =>
                {
                    capi.World.LoadSound(new SoundParams
                    {
                        Location = new AssetLocation("temporalsymphony", "sounds/tempwarningbell.ogg"),
                        RelativePosition = true,
                        DisposeOnFinish = true,
                        Volume = 1f,
                        SoundType = EnumSoundType.Sound
                    }).Start();
                }, delay);
            }
        }

        public void TriggerWaningBell()
        {
            if (!TemporalCallConfig.BellWarnings) return;

            capi.World.LoadSound(new SoundParams
            {
                Location = new AssetLocation("temporalsymphony", "sounds/tempwarningbell-waning.ogg"),
                RelativePosition = true,
                DisposeOnFinish = true,
                Volume = 1f,
                SoundType = EnumSoundType.Entity
            }).Start();
        }

        /// <summary>
        /// Checks bassRecurring when the callback fires, so StopLoopingBass also silences plays
        /// that are already queued. Both bass layers start together.
        /// </summary>
        void PlayBassOnce()
        {
            if (!bassRecurring) return;
            capi.World.LoadSound(new SoundParams
            {
                Location = new AssetLocation("temporalsymphony", "sounds/bass1.ogg"),
                DisposeOnFinish = true,
                Volume = 1f,
                SoundType = EnumSoundType.Sound
            }).Start();
            capi.World.LoadSound(new SoundParams
            {
                Location = new AssetLocation("temporalsymphony", "sounds/bass2.ogg"),
                DisposeOnFinish = true,
                Volume = 1f,
                SoundType = EnumSoundType.Sound
            }).Start();
        }
        public void StopLoopingBass() => bassRecurring = false;
    }
}
