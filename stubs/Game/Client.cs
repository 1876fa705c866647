// Stands in for the game's client API (Vintagestory.API.Client) and its music engine, with only the
// members that the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.Common;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        NetworkAPI<ClientNetworkChannel> Network { get; }
        GameEvents Event { get; }
        GameWorld World { get; }
        AmbientManager Ambient { get; }
        RenderAPI Render { get; }
        IMusicTrack CurrentMusicTrack { get; }
        TagRegistry TagRegistry { get; }
    }

    /// <summary>
    /// The game's enum has many render stages and calls each renderer at the one it registered for;
    /// this stub has only Before, and every renderer is called once a step.
    /// </summary>
    public enum EnumRenderStage { Before }

    public interface IRenderer
    {
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface ILoadedSound
    {
        bool IsPlaying { get; }
        bool IsDisposed { get; }
        void Start();
        void Stop();
        void Dispose();
        void SetVolume(float val);
        void SetLooping(bool on);
        void FadeOut(float seconds, Action<ILoadedSound> onFadedOut);
        void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded);
    }

    public interface IMusicTrack
    {
        void FadeOut(float seconds, Action onFadedOut);
    }

    // a game track: it plays until it is faded out, which ends it
    public class MusicTrack(GameWorld world, string name) : LoadedSound(world, "music " + name, new SoundParams(), 0), IMusicTrack
    {
        public float Priority = 1;
        public bool ForceActive;

        void IMusicTrack.FadeOut(float seconds, Action onFadedOut) => FadeOut(seconds, _ =>
        {
            Stop();
            Dispose();
            Print("ended");
            onFadedOut?.Invoke();
        });
    }

    public class AmbientManager
    {
        public readonly Dictionary<string, AmbientModifier> CurrentModifiers = new();
    }

    public class ShaderUniforms
    {
        public float GlobalWorldWarp, GlitchStrength, GlitchWaviness;
    }

    public class RenderAPI
    {
        public readonly ShaderUniforms ShaderUniforms = new();
    }
}

namespace Vintagestory.Client.NoObf
{
    public class SystemMusicEngine : ModSystem
    {
        ClientSide capi;
        int tracks;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = (ClientSide)api;
            api.Event.RegisterGameTickListener(OnEverySecond, 1000);
        }

        // starts a game track when none plays
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEverySecond(float dt)
        {
            if (capi.CurrentMusicTrack is MusicTrack { IsPlaying: true }) return;
            var track = new MusicTrack(capi.World, "track " + ++tracks);
            capi.CurrentMusicTrack = track;
            track.Start();
        }
    }
}
