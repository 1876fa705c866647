/*
 * Runs the client-side storm-warning atmosphere: a per-frame renderer fades tinted fog, camera
 * shake, world warp and glitch shader uniforms in and out over a fixed window, while holding the
 * current music track and suspending the music engine. OnWarning only records the request and pins
 * the music. OnRenderFrame starts the visuals on its next frame, ramps them, and on expiry tears
 * everything down and restores the track. TemporalCallRuntime.BlockMusic links this class to the
 * Harmony prefix that skips the music engine's per-second update.
 */
using System.Numerics;
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using TemporalCall.Config;

namespace TemporalCall
{
    public class ClientTemporalCallEffects : ModSystem, IRenderer, IDisposable
    {
        ICoreClientAPI capi;
        AmbientModifier fogMod;
        /// <summary>
        /// Warning type from the last packet; 1 selects the Imminent config values, any other value
        /// the Approaching ones.
        /// </summary>
        byte effectType;
        const float Duration = 28;
        const float FadeTime = 10;
        const float MusicFadeDuration = 5;
        MusicTrack heldTrack;
        /// <summary>
        /// Static, so the music-engine patch is applied at most once per process even if several
        /// instances start.
        /// </summary>
        static bool harmonyPatched = false;
        const float DuckTargetVolume = 0.10f;
        bool effectActive = false;
        float remainingSeconds = 0f;
        /// <summary>
        /// Priority the held track had before it was raised to 9999, put back when the effect ends.
        /// </summary>
        float heldTrackOldPriority = 1f;
        bool musicHeld = false;
        /// <summary>
        /// Set by OnWarning when no effect is running, so the next frame binds the fog modifier and
        /// starts the countdown.
        /// </summary>
        bool awaitingVisualStart = false;
        bool fogBound = false;
        float duckElapsed = 0f;
        bool levelDuckActive = false;

        /// <summary>
        /// Finds the ILoadedSound behind the current music track by reflection. It tries a property
        /// named Sound, then a field named Sound or sound, of a compatible type. Returns null when
        /// there is no track or nothing matches.
        /// </summary>
        ILoadedSound GetCurrentMusicSound()
        {
            IMusicTrack t = capi?.CurrentMusicTrack;
            if (t == null) return null;
            Type type = t.GetType();
            PropertyInfo pi = type.GetProperty("Sound", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (pi != null && typeof(ILoadedSound).IsAssignableFrom(pi.PropertyType))
                return (ILoadedSound)pi.GetValue(t);
            FieldInfo fi = type.GetField("Sound", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                           ?? type.GetField("sound", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi != null && typeof(ILoadedSound).IsAssignableFrom(fi.FieldType))
                return (ILoadedSound)fi.GetValue(t);
            return null;
        }

        public double RenderOrder => 1.0;
        public int RenderRange => 99;

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            capi = api;
            TemporalCallConfig.LoadOrCreate(api);

            // Fog and tint start at weight 0, so they show nothing until OnRenderFrame raises the
            // weights.
            fogMod = new AmbientModifier
            {
                    AmbientColor = new WeightedFloatArray(new float[] { 0.6f, 0.45f, 0.30f, 1.0f }, 0),
                    FogColor = new WeightedFloatArray(new float[] { 0.6f, 0.45f, 0.30f, 1.0f }, 0),
                    FogDensity = new WeightedFloat(TemporalCallConfig.FogDensityApproaching, 0)
                }.EnsurePopulated();

            api.Event.RegisterRenderer(this, EnumRenderStage.Before, "temporalcalleffects");

            if (!harmonyPatched)
            {
                new Harmony("examplemodder.temporalcall.musicblock").CreateClassProcessor(typeof(SystemMusicEngine_OnEverySecond_Patch)).Patch();
                harmonyPatched = true;
            }
        }

        /// <summary>
        /// Resetting remainingSeconds to Duration also restarts a running effect: elapsed drops to
        /// 0, so the fade-in ramps up again from zero.
        /// </summary>
        public void OnWarning(WarningPacket pkt)
        {
            effectType = pkt.Type;
            // Only flags a start when nothing is running; an active effect keeps its existing fog
            // binding.
            awaitingVisualStart = !effectActive;
            remainingSeconds = Duration;

            IMusicTrack current = capi?.CurrentMusicTrack;
            levelDuckActive = false;
            duckElapsed = 0f;
            current?.FadeOut(MusicFadeDuration, null);

            if (current is MusicTrack track)
            {
                // Saving the priority only for a different track stops a second warning on the
                // same track from recording 9999 as the original.
                if (heldTrack != track) heldTrackOldPriority = track.Priority;
                heldTrack = track;
                // The faded-out track is pinned with ForceActive and a very high priority, and
                // kept in heldTrack so it can be released at the end.
                track.ForceActive = true;
                track.Priority = 9999f;
                musicHeld = true;
            }
            else
            {
                musicHeld = false;
                heldTrack = null;
            }

            // Makes the Harmony prefix skip the music engine's per-second update until the effect
            // ends.
            TemporalCallRuntime.BlockMusic = true;
        }

        public void OnRenderFrame(float dt, EnumRenderStage stage)
        {
            if (capi == null) return;

            if (!effectActive && awaitingVisualStart)
            {
                effectActive = true;
                remainingSeconds = Duration;
                awaitingVisualStart = false;

                // fogBound keeps the modifier from being added twice.
                if (!fogBound && fogMod != null)
                {
                    capi.Ambient.CurrentModifiers["temporalcalleffects"] = fogMod;
                    fogBound = true;
                }
            }

            if (effectActive)
            {
                remainingSeconds -= dt;
                if (levelDuckActive)
                {
                    duckElapsed += dt;
                    float u = GameMath.Clamp(duckElapsed / MusicFadeDuration, 0f, 1f);
                    float eased = u * u * (3 - 2 * u);
                    float vol = 1f + (DuckTargetVolume - 1f) * eased;

                    // late binding: fetch the *current* music sound every frame
                    var s = GetCurrentMusicSound();
                    if (s != null && !s.IsDisposed)
                        s.SetVolume(vol);
                }

                // Teardown when the countdown runs out. It removes the fog, zeroes every shader
                // uniform this class drives and damps the shake. It stops the recurring bass in
                // the warning-sound helper and gives the held track back its priority, falling
                // back to 1 when the saved priority is zero or less.
                if (remainingSeconds <= 0)
                {
                effectActive = false;
                capi.Ambient.CurrentModifiers.Remove("temporalcalleffects");
                fogBound = false;

                capi.Render.ShaderUniforms.GlobalWorldWarp = 0f;
                capi.Render.ShaderUniforms.GlitchStrength = 0f;
                capi.Render.ShaderUniforms.GlitchWaviness = 0f;
                capi.World.ReduceCameraShake(1f);

                capi.ModLoader.GetModSystem<TemporalCallModSystem>(true).clientFx?.StopLoopingBass();

                if (musicHeld && heldTrack != null)
                {
                    heldTrack.ForceActive = false;
                    heldTrack.Priority = (heldTrackOldPriority <= 0) ? 1f : heldTrackOldPriority;
                }
                heldTrack = null;
                musicHeld = false;
                heldTrackOldPriority = 1f;

                if (levelDuckActive)
                {
                    // restore music gently using the *current* player
                    var s = GetCurrentMusicSound();
                    if (s != null && !s.IsDisposed)
                    {
                        try { s.FadeTo(1.0, MusicFadeDuration, _ => { }); }
                        catch { s.SetVolume(1f); }
                    }
                    levelDuckActive = false;
                }

                TemporalCallRuntime.BlockMusic = false;
                }
                else
                {
                // t is the smaller of the fade-in and fade-out ramps, capped at 1. With Duration
                // 28 and FadeTime 10, t is 0.5 after 5 s, 1 from 10 s to 18 s, and 0.3 with 3 s
                // left.
                float elapsed = Duration - remainingSeconds;
                float fadeIn = Math.Min(1f, elapsed / FadeTime);
                float fadeOut = Math.Min(1f, remainingSeconds / FadeTime);
                float t = Math.Min(fadeIn, fadeOut);

                float shakeBase = effectType == 1
                                    ? TemporalCallConfig.ShakeStrengthImminent
                                    : TemporalCallConfig.ShakeStrengthApproaching;
                float fogBase = effectType == 1 ? TemporalCallConfig.FogDensityImminent : TemporalCallConfig.FogDensityApproaching;
                float warpBase = effectType == 1 ? TemporalCallConfig.WorldWarpImminent : TemporalCallConfig.WorldWarpApproaching;
                float glitchStrBase = effectType == 1 ? TemporalCallConfig.GlitchStrengthImminent : TemporalCallConfig.GlitchStrengthApproaching;
                float glitchWavBase = effectType == 1 ? TemporalCallConfig.GlitchWavinessImminent : TemporalCallConfig.GlitchWavinessApproaching;

                // Funny mode multiplies waviness and shake by 16 and 6 for type 0, and by 32 and
                // 12 otherwise.
                if(TemporalCallConfig.FunnyModeEnabled)
                {
                    if (effectType == 0)
                    {
                        glitchWavBase *= 16f;
                        shakeBase *= 6f;
                    }
                    else
                    {
                        glitchWavBase *= 32f;
                        shakeBase *= 12f;
                    }
                }

                // Density is set to the full target; it fades in and out through its weight,
                // together with both colours.
                if (fogMod != null)
                {
                    fogMod.FogDensity.Value = fogBase;
                    fogMod.AmbientColor.Weight = t;
                    fogMod.FogColor.Weight = t;
                    fogMod.FogDensity.Weight = t;
                }

                // Every intensity is scaled by the same t, so all effects rise and fall together.
                capi.World.SetCameraShake(t * shakeBase);
                capi.Render.ShaderUniforms.GlobalWorldWarp = t * warpBase;
                capi.Render.ShaderUniforms.GlitchStrength = t * glitchStrBase;
                capi.Render.ShaderUniforms.GlitchWaviness = t * glitchWavBase;
                }
            }
        }
    }
}
