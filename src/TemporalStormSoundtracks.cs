/*
 * Plays two looping music tracks on the client during temporal storms. A 50 ms tick listener polls
 * the temporal stability system's storm flag, loads both tracks muted when a storm begins, and
 * fades in the calm track or crosses to the battle track depending on whether an aggressive
 * creature is within the configured radius. While the storm lasts, each tick re-checks nearby
 * creatures and swaps tracks through one shared fade state that StepFade advances, with a cooldown
 * between swaps. When the storm ends or Stop is called, both tracks fade out and are disposed.
 * Start must run first, and ticks do nothing until OnLevelFinalize has marked the level ready.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.API.Datastructures;
using VSEssentialsMod.Entity.AI.Task;
using TemporalCall.Config;

namespace TemporalCall
{
    internal sealed class TemporalStormSoundtracks
    {
        private ICoreClientAPI capi;
        private bool levelReady;
        /// <summary>
        /// Null until OnLevelFinalize or a tick records the storm flag; while null, the tick only
        /// stores the flag and does not treat it as a storm start or end.
        /// </summary>
        private bool? lastStormActive;

        /// <summary>
        /// Built in OnLevelFinalize; until tagMasksReady is set, AggressiveNearby reports no threat
        /// at all.
        /// </summary>
        private EntityTagArray mechMask = EntityTagArray.Empty;
        private EntityTagArray rustMask = EntityTagArray.Empty;

        private bool inCombat;

        /// <summary>
        /// Zero means no tick listener is registered; Start checks it to avoid registering twice
        /// and Stop clears it.
        /// </summary>
        private long tickId;

        private ILoadedSound idle;
        private ILoadedSound battle;

        private const float CrossfadeSeconds = 0.7f;
        private const float IdleIntroSeconds = 5f;
        private int swapSeq = 0;
        /// <summary>
        /// Seconds left before another swap is allowed. Example: set to 4 at a swap, it reaches
        /// zero after about 80 ticks of 50 ms.
        /// </summary>
        private float swapCooldownS = 0f;

        private static double DetectRadius => TemporalCallConfig.DetectRadius;
        private static float SwapCooldownSeconds = 4f;

        private bool tagMasksReady;

        /// <summary>
        /// Skips the Start call on a track that is already playing or has been disposed.
        /// </summary>
        private static void EnsureStarted(ILoadedSound s)
        {
            if (s.IsDisposed) return;
            if (!s.IsPlaying) s.Start();
        }

        /// <summary>
        /// If the player already exists, the level has finished loading, so OnLevelFinalize runs at
        /// once rather than waiting for an event that has already fired. With storm music off in
        /// the config, nothing is registered.
        /// </summary>
        public void Start(ICoreClientAPI api)
        {
            if (tickId != 0) return;
            capi = api;

            if (!TemporalCallConfig.TemporalStormMusic) return;
            
            if (api.World?.Player != null)
                OnLevelFinalize();

            api.Event.LevelFinalize += OnLevelFinalize;
            tickId = api.Event.RegisterGameTickListener(OnTick, 50);
        }

        /// <summary>
        /// Unregisters the tick, fades out both tracks and returns every tracked field to its
        /// initial value, so a later Start begins from scratch.
        /// </summary>
        public void Stop()
        {
            if (capi != null && tickId != 0)
            {
                capi.Event.UnregisterGameTickListener(tickId);
                capi.Event.LevelFinalize -= OnLevelFinalize;
                tickId = 0;
            }

            FadeOutAndDisposeTracks();

            capi = null;
            levelReady = false;
            lastStormActive = null;
            inCombat = false;
            swapCooldownS = 0;
            mechMask = EntityTagArray.Empty;
            rustMask = EntityTagArray.Empty;
            tagMasksReady = false;

            fadeActive = false;
            fadeFrom = fadeTo = null;
        }

        /// <summary>
        /// A storm already running here is never seen as a start by the tick, because
        /// lastStormActive is already true. So the tracks load now, and an almost instant
        /// battle-to-calm crossfade of 0.01 s brings the calm track to full volume.
        /// </summary>
        private void OnLevelFinalize()
        {
            levelReady = true;

            mechMask = capi.TagRegistry.EntityTagsToTagArray("mechanical");
            rustMask = capi.TagRegistry.EntityTagsToTagArray("rust-creature");
            tagMasksReady = true;

            var tsSys = capi.ModLoader.GetModSystem<SystemTemporalStability>(true);
            lastStormActive = tsSys?.StormData?.nowStormActive ?? false;

            if (lastStormActive == true)
            {
                EnsureTracks();
                SetCombat(false, immediate: true);
            }
        }

        private void OnTick(float dt)
        {
            if (capi == null || !levelReady) return;
            if (!TemporalCallConfig.TemporalStormMusic) return;
            
            // The fade advances before the storm checks, so a fade started later in this tick
            // first moves on the next one.
            StepFade(dt);

            var ts = capi.ModLoader.GetModSystem<SystemTemporalStability>(true);
            if (ts == null) return;

            swapCooldownS = Math.Max(0f, swapCooldownS - dt);

            var data = ts.StormData;
            bool stormActive = data?.nowStormActive ?? false;

            if (lastStormActive == null)
            {
                lastStormActive = stormActive;
                return;
            }

            // Storm start. With no threat, the calm track fades in over 5 s while the battle track
            // keeps playing at zero volume, ready for a later crossfade. Otherwise it crosses
            // straight to battle.
            if (!lastStormActive.Value && stormActive)
            {
                EnsureTracks();

                bool hostileNow = AggressiveNearby(DetectRadius);

                if (!hostileNow && idle != null && !idle.IsDisposed)
                {
                    EnsureStarted(idle);
                    if (battle != null && !battle.IsDisposed)
                    {
                        EnsureStarted(battle);
                        battle.SetVolume(0f);
                    }
                    StartFadeIn(idle, IdleIntroSeconds);
                    inCombat = false;
                }
                else
                {
                    SetCombat(true);
                }

                // The cooldown set here also blocks the swap check below from undoing this choice
                // during the same tick.
                swapCooldownS =  SwapCooldownSeconds;
            }

            // Storm end: the tracks fade out, and the cooldown is cleared so the next storm's
            // first swap is not delayed.
            if (lastStormActive.Value && !stormActive)
            {
                FadeOutAndDisposeTracks();
                swapCooldownS = 0f;
            }

            // A swap happens only when the threat result differs from the current mode and the
            // cooldown is over. Example: a hostile arrives 1 s after a swap and the music changes
            // about 3 s later.
            if (stormActive)
            {
                bool nowCombat = AggressiveNearby(DetectRadius);

                if (nowCombat != inCombat && swapCooldownS <= 0f)
                {
                    SetCombat(nowCombat);
                    swapCooldownS =  SwapCooldownSeconds;
                }
            }

            lastStormActive = stormActive;
        }

        /// <summary>
        /// Loads any missing or disposed track as a looping sound and starts it at volume 0. Fades
        /// then only change the volume of sounds that are already playing.
        /// </summary>
        private void EnsureTracks()
        {
            if (capi == null || capi.World == null) return;

            if (idle == null || idle.IsDisposed)
            {
                idle = capi.World.LoadSound(new SoundParams()
                {
                    Location = new AssetLocation("temporalsymphony", "sounds/music/stormmusic1.ogg"),
                    RelativePosition = true,
                    ShouldLoop = true,
                    DisposeOnFinish = false,
                    SoundType = EnumSoundType.AmbientGlitchunaffected,
                    Volume = 0f
                });
                if (idle != null && !idle.IsDisposed)
                {
                    idle.SetLooping(true);
                    idle.Start();
                    idle.SetVolume(0f);
                }
            }

            if (battle == null || battle.IsDisposed)
            {
                battle = capi.World.LoadSound(new SoundParams()
                {
                    Location = new AssetLocation("temporalsymphony", "sounds/music/stormmusic2.ogg"),
                    RelativePosition = true,
                    ShouldLoop = true,
                    DisposeOnFinish = false,
                    SoundType = EnumSoundType.AmbientGlitchunaffected,
                    Volume = 0f
                });
                if (battle != null && !battle.IsDisposed)
                {
                    battle.SetLooping(true);
                    battle.Start();
                    battle.SetVolume(0f);
                }
            }
        }

        /// <summary>
        /// The shared fade stops first so StepFade no longer sets volumes on sounds the engine is
        /// fading out. The fields are cleared so the next storm loads fresh tracks.
        /// </summary>
        private void FadeOutAndDisposeTracks()
        {
            fadeActive = false;
            fadeFrom = fadeTo = null;

            FadeAndDispose(idle);
            FadeAndDispose(battle);

            idle = null;
            battle = null;
            inCombat = false;
        }

        /// <summary>
        /// combat true fades the calm track out and the battle track in, and false does the
        /// reverse; immediate shortens the crossfade to 0.01 s.
        /// </summary>
        private void SetCombat(bool combat, bool immediate = false)
        {
            inCombat = combat;

            EnsureTracks();
            if (idle == null || idle.IsDisposed || battle == null || battle.IsDisposed)
                return;

            int mySeq = ++swapSeq;
            var from = combat ? idle : battle;
            var to   = combat ? battle : idle;

            EnsureStarted(to);
            EnsureStarted(from);

            float duration = immediate ? 0.01f : CrossfadeSeconds;

            if (mySeq != swapSeq) return;

            StartCrossfade(from, to, duration);
        }

        /// <summary>
        /// Searches around the player's position with r used as both ranges of GetNearestEntity.
        /// The predicate skips the player, non-agents and dead agents.
        /// </summary>
        private bool AggressiveNearby(double radius)
        {
            if (!tagMasksReady) return false;
            var me = capi?.World?.Player?.Entity;
            if (me == null) return false;

            var center = me.Pos.XYZ;
            float r = (float)radius;

            bool PredHostile(Entity e)
            {
                if (e == me) return false;
                if (e is not EntityAgent agent || !agent.Alive) return false;
                return HostilityOf(agent) == EnumCreatureHostility.Aggressive;
            }

            Entity any = capi.World.GetNearestEntity(center, r, r, PredHostile);
            return any != null;
        }

        /// <summary>
        /// Counts as aggressive if the runtime spawn group is "hostile" in any letter case, or if
        /// the tags contain every tag of the mechanical mask or of the rust-creature mask.
        /// Everything else is passive.
        /// </summary>
        private EnumCreatureHostility HostilityOf(EntityAgent ag)
        {
            string group = ag.Properties?.Server?.SpawnConditions?.Runtime?.Group;

            if (!string.IsNullOrEmpty(group) && string.Equals(group, "hostile", StringComparison.OrdinalIgnoreCase))
                return EnumCreatureHostility.Aggressive;
            
            var tags = ag.Properties?.Tags ?? EntityTagArray.Empty;
            
            if (tags.ContainsAll(mechMask) || tags.ContainsAll(rustMask))
                return EnumCreatureHostility.Aggressive;

            return EnumCreatureHostility.Passive;
        }

        /// <summary>
        /// Only one fade runs at a time. Starting a new one replaces the old, and the old fade's
        /// sounds keep whatever volume they had reached.
        /// </summary>
        private bool fadeActive;
        private float fadeElapsed;
        private float fadeDuration;
        private ILoadedSound fadeFrom;
        private ILoadedSound fadeTo;
        private float fadeFromStart, fadeFromEnd;
        private float fadeToStart, fadeToEnd;

        /// <summary>
        /// The volumes jump to 1 and 0 at once, then StepFade interpolates them. The 0.001 floor
        /// keeps the division in StepFade finite. Example: 0.7 s at 50 ms per tick takes 14 ticks,
        /// and the first step gives t ≈ 0.071.
        /// </summary>
        private void StartCrossfade(ILoadedSound from, ILoadedSound to, float duration)
        {
            if (from.IsDisposed || to.IsDisposed) return;

            fadeFrom = from;
            fadeTo   = to;

            fadeFromStart = 1f; fadeFromEnd = 0f;
            fadeToStart   = 0f; fadeToEnd   = 1f;

            from.SetVolume(fadeFromStart);
            to.SetVolume(fadeToStart);

            fadeDuration = Math.Max(0.001f, duration);
            fadeElapsed  = 0f;
            fadeActive   = true;
        }

        /// <summary>
        /// fadeFrom is null, so StepFade changes only the target; the fadeFrom start and end values
        /// are not read.
        /// </summary>
        private void StartFadeIn(ILoadedSound to, float duration)
        {
            if (to.IsDisposed) return;

            fadeFrom = null;
            fadeTo   = to;

            fadeToStart = 0f; fadeToEnd = 1f;

            to.SetVolume(fadeToStart);

            fadeDuration = Math.Max(0.001f, duration);
            fadeElapsed  = 0f;
            fadeActive   = true;
        }


        /// <summary>
        /// The fade stops without a final volume if either sound was disposed. t is clamped to 1.
        /// Example: with a duration of 5 and 2.5 elapsed, t is 0.5 and the calm track sits at 0.5.
        /// </summary>
        private void StepFade(float dt)
        {
            if (!fadeActive) return;

            if ((fadeFrom != null && fadeFrom.IsDisposed) ||
                (fadeTo   != null && fadeTo.IsDisposed))
            {
                fadeActive = false;
                return;
            }

            fadeElapsed += dt;
            float t = Math.Min(1f, fadeElapsed / fadeDuration);

            if (fadeFrom != null) fadeFrom.SetVolume(Lerp(fadeFromStart, fadeFromEnd, t));
            if (fadeTo   != null) fadeTo.SetVolume(Lerp(fadeToStart, fadeToEnd, t));

            if (t >= 1f)
            {
                fadeActive = false;
            }
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// The engine fades the sound over 0.7 s, and its callback then stops and disposes it. If
        /// FadeOut throws, the sound is stopped and disposed at once. Each call has its own try, so
        /// a failing Stop does not skip Dispose.
        /// </summary>
        internal static void FadeAndDispose(ILoadedSound s)
        {
            if (s == null || s.IsDisposed) return;
            try
            {
                s.FadeOut(CrossfadeSeconds, _ =>
                {
                    try { s.Stop(); } catch { }
                    try { s.Dispose(); } catch { }
                });
            }
            catch
            {
                try { s.Stop(); } catch { }
                try { s.Dispose(); } catch { }
            }
        }
    }
}
