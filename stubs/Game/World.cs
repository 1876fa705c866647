// Stands in for the game's runtime, which can't be had here: one world with a server side and a client
// side, as the game's singleplayer has, that loads a mod folder and is stepped on by typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace Vintagestory.Common
{
    public class ModLoader
    {
        public readonly List<ModSystem> Systems = new();

        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            (T)Systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
    }

    public abstract class GameSide(GameWorld world, EnumAppSide side) : ICoreAPI
    {
        public EnumAppSide Side => side;
        public GameWorld World => world;
        public Logger Logger { get; } = new(side.ToString(), world.Out);
        public ModLoader ModLoader { get; } = new();
        public GameEvents Event { get; } = new();

        public string GetOrCreateDataPath(string foldername) =>
            Directory.CreateDirectory(Path.Combine(GamePaths.DataPath, foldername)).FullName;
    }

    public class ServerSide : GameSide, ICoreServerAPI
    {
        public ServerSide(GameWorld world) : base(world, EnumAppSide.Server) =>
            Network = new(name => new ServerNetworkChannel(world, name));

        public NetworkAPI<IServerNetworkChannel> Network { get; }
        public ChatCommands ChatCommands { get; } = new();
    }

    public class ClientSide(GameWorld world) : GameSide(world, EnumAppSide.Client), ICoreClientAPI
    {
        public NetworkAPI<ClientNetworkChannel> Network { get; } = new(_ => new ClientNetworkChannel());
        public AmbientManager Ambient { get; } = new();
        public RenderAPI Render { get; } = new();
        public IMusicTrack CurrentMusicTrack { get; set; }
        public TagRegistry TagRegistry => World.TagRegistry;
    }

    public class NetworkAPI<TChannel>(Func<string, TChannel> open) : Dictionary<string, TChannel>
    {
        public TChannel RegisterChannel(string name) => this[name] = open(name);
    }

    // a message type's number on a channel is its place in the order of registering, on both sides
    public class ServerNetworkChannel(GameWorld world, string name) : IServerNetworkChannel
    {
        readonly List<Type> types = new();

        public IServerNetworkChannel RegisterMessageType<T>()
        {
            types.Add(typeof(T));
            return this;
        }

        public void BroadcastPacket<T>(T message)
        {
            // Delivery happens at once, within this call, and only to the world's one client, if
            // it opened a channel of that name; the game sends the packet over the network to
            // every connected player.
            if (world.Client.Network.TryGetValue(name, out var channel))
                channel.Receive(types.IndexOf(typeof(T)), SerializerUtil.Serialize(message));
        }
    }

    public class ClientNetworkChannel
    {
        readonly List<Type> types = new();
        readonly Dictionary<Type, Action<byte[]>> handlers = new();

        public ClientNetworkChannel RegisterMessageType<T>()
        {
            types.Add(typeof(T));
            return this;
        }

        public ClientNetworkChannel SetMessageHandler<T>(Action<T> handler)
        {
            handlers[typeof(T)] = data => handler(SerializerUtil.Deserialize<T>(data));
            return this;
        }

        internal void Receive(int id, byte[] data)
        {
            if (handlers.TryGetValue(types[id], out var handle)) handle(data);
        }
    }

    public class GameEvents
    {
        public Action SaveGameLoaded, GameWorldSave, LevelFinalize;

        class Timer
        {
            public Action<float> Handler;
            public long Interval, Last;
            public bool Once;
        }

        readonly SortedDictionary<long, Timer> timers = new();
        readonly List<(IRenderer, EnumRenderStage)> renderers = new();
        long nextId = 1, now;

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval) => Add(onGameTick, millisecondInterval, false);
        public long RegisterCallback(Action<float> onTimePassed, int millisecondDelay) => Add(onTimePassed, millisecondDelay, true);
        public void UnregisterGameTickListener(long listenerId) => timers.Remove(listenerId);
        /// <summary>
        /// The profiling name is ignored here; the game uses it to label the renderer in its frame
        /// profiler.
        /// </summary>
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage stage, string profilingName) => renderers.Add((renderer, stage));

        long Add(Action<float> handler, int interval, bool once)
        {
            timers[nextId] = new Timer { Handler = handler, Interval = interval, Last = now, Once = once };
            return nextId++;
        }

        // runs the listeners and callbacks that are due, each with the time since its last run, then a render frame
        internal void Step(long nowMs, float frameSeconds)
        {
            now = nowMs;
            foreach (var (id, timer) in timers.ToList())
            {
                if (now - timer.Last < timer.Interval || !timers.ContainsKey(id)) continue;
                if (timer.Once) timers.Remove(id);
                float dt = (now - timer.Last) / 1000f;
                timer.Last = now;
                timer.Handler(dt);
            }
            foreach (var (renderer, stage) in renderers.ToList()) renderer.OnRenderFrame(frameSeconds, stage);
        }
    }

    /// <summary>
    /// No audio plays: a sound only counts stepped time against its length and prints when it
    /// starts, where the game plays it through its audio engine.
    /// </summary>
    public class LoadedSound : ILoadedSound
    {
        readonly GameWorld world;
        readonly string label;
        readonly bool disposeOnFinish;
        readonly double length;
        double position;
        bool looping, fading;
        float volume, fadeFrom, fadeTo, fadeSeconds, fadeElapsed;
        Action<ILoadedSound> onFaded;

        // length 0: it plays until it is stopped
        public LoadedSound(GameWorld world, string label, SoundParams sound, double length)
        {
            (this.world, this.label, this.length) = (world, label, length);
            (volume, looping, disposeOnFinish) = (sound.Volume, sound.ShouldLoop, sound.DisposeOnFinish);
            world.Sounds.Add(this);
        }

        public bool IsPlaying { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Start()
        {
            IsPlaying = true;
            position = 0;
            Print("started");
        }

        public void Stop() => IsPlaying = false;

        public void Dispose()
        {
            IsPlaying = false;
            IsDisposed = true;
        }

        public void SetVolume(float val) => volume = val;
        public void SetLooping(bool on) => looping = on;
        public void FadeOut(float seconds, Action<ILoadedSound> onFadedOut) => FadeTo(0, seconds, onFadedOut);

        public void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded)
        {
            (fadeFrom, fadeTo, fadeSeconds, fadeElapsed) = (volume, (float)newVolume, duration, 0);
            (fading, this.onFaded) = (true, onFaded);
        }

        protected void Print(string what) => world.Out.WriteLine($"{label} {what}");

        internal void Step(float dt)
        {
            if (fading)
            {
                fadeElapsed += dt;
                volume = fadeFrom + (fadeTo - fadeFrom) * Math.Min(1, fadeElapsed / fadeSeconds);
                if (fadeElapsed >= fadeSeconds)
                {
                    fading = false;
                    onFaded?.Invoke(this);
                }
            }
            if (IsPlaying && !looping && length > 0 && (position += dt) >= length)
            {
                IsPlaying = false;
                if (disposeOnFinish) Dispose();
            }
        }

        public override string ToString() =>
            $"{label}: {(IsPlaying ? "playing" : "stopped")}, volume {volume:0.00}{(looping ? ", looping" : "")}{(fading ? ", fading" : "")}";
    }

    public class GameCalendar
    {
        public double TotalDays;
    }

    public class GameWorld(TextWriter output)
    {
        public const int StepMs = 50;
        const double SecondsPerDay = 48 * 60;
        public readonly TextWriter Out = output;
        public readonly GameCalendar Calendar = new();
        public readonly TemporalStormRunTimeData StormData = new();
        public readonly TagRegistry TagRegistry = new();
        public readonly List<LoadedSound> Sounds = new();
        readonly Dictionary<string, EntityAgent> creatures = new();
        string modFolder;
        long elapsedMs;
        float cameraShake;

        public ServerSide Server { get; private set; }
        public ClientSide Client { get; private set; }
        public Player Player { get; private set; }

        // loads every ModSystem of the mod's assemblies on each side where it should load, beside the game's own
        public void Load(string folder)
        {
            modFolder = folder;
            var modid = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "modinfo.json")))["modid"];
            var types = Directory.GetFiles(folder, "*.dll").SelectMany(dll => Assembly.LoadFrom(dll).GetTypes())
                .Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract).ToList();
            Server = new ServerSide(this);
            Client = new ClientSide(this);
            Server.Logger.Notification($"Loading mod {modid}");
            Start(Server, types, new SystemTemporalStability());
            Start(Client, types, new SystemTemporalStability(), new SystemMusicEngine());
            Server.Event.SaveGameLoaded?.Invoke();
            Player = new Player();
            Client.Event.LevelFinalize?.Invoke();
        }

        static void Start(GameSide api, List<Type> types, params ModSystem[] gameSystems)
        {
            var systems = api.ModLoader.Systems;
            // The game orders systems by their execute order and runs load phases beyond Start and
            // the side starts; here the game's own systems come first, then the mod's in the order
            // their types are listed.
            systems.AddRange(gameSystems.Concat(types.Select(t => (ModSystem)Activator.CreateInstance(t))).Where(s => s.ShouldLoad(api.Side)));
            foreach (var system in systems) system.Start(api);
            foreach (var system in systems)
                if (api is ServerSide sapi) system.StartServerSide(sapi);
                else system.StartClientSide((ClientSide)api);
            api.Logger.Notification("Started " + string.Join(", ", systems.Select(s => s.GetType().Name)));
        }

        public void SendChat(string message) => Out.WriteLine("[chat] " + message);

        /// <summary>
        /// Sounds are looked up only in the mod folder's assets, where the game searches the assets
        /// of the game and every loaded mod.
        /// </summary>
        public ILoadedSound LoadSound(SoundParams sound)
        {
            string path = Path.Combine(modFolder, "assets", sound.Location.Domain, sound.Location.Path);
            if (File.Exists(path)) return new LoadedSound(this, "sound " + sound.Location, sound, OggSeconds(File.ReadAllBytes(path)));
            Client.Logger.Warning($"No sound at {sound.Location}");
            return null;
        }

        // the last page's granule position over the sample rate of the Vorbis identification header
        static double OggSeconds(byte[] ogg) =>
            BitConverter.ToInt64(ogg, ogg.AsSpan().LastIndexOf("OggS"u8) + 6) / (double)BitConverter.ToInt32(ogg, 39 + ogg[26]);

        public void SetCameraShake(float strength) => cameraShake = strength;
        public void ReduceCameraShake(float amount) => cameraShake = Math.Max(0, cameraShake - amount);

        /// <summary>
        /// Only the player and the creatures added by the spawn command are searched, where the
        /// game looks through its loaded entities.
        /// </summary>
        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches)
        {
            double Away(Entity e) => Math.Sqrt(Math.Pow(e.Pos.X - position.X, 2) + Math.Pow(e.Pos.Z - position.Z, 2));
            return creatures.Values.Prepend(Player.Entity)
                .Where(e => Away(e) <= horRange && Math.Abs(e.Pos.Y - position.Y) <= vertRange && matches(e))
                .MinBy(Away);
        }

        void Step()
        {
            elapsedMs += StepMs;
            Calendar.TotalDays += StepMs / 1000.0 / SecondsPerDay;
            Client.Event.Step(elapsedMs, StepMs / 1000f);
            Server.Event.Step(elapsedMs, StepMs / 1000f);
            foreach (var sound in Sounds.ToList()) sound.Step(StepMs / 1000f);
            Sounds.RemoveAll(s => s.IsDisposed);
        }

        // runs one typed command; false when the game should quit
        public bool Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            if (line.StartsWith('/')) SendChat(Server.ChatCommands.Execute(Player, line));
            else switch (words[0])
            {
                case "wait":
                    for (double i = double.Parse(words[1]) * 1000 / StepMs; i > 0.5; i--) Step();
                    break;
                case "storm":
                    StormData.nextStormTotalDays = Calendar.TotalDays + double.Parse(words[1]);
                    if (words.Length > 2) StormData.nextStormStrength = Enum.Parse<EnumTempStormStrength>(words[2], true);
                    break;
                case "spawn":
                    bool hostile = words.Length > 3 && words[3] == "hostile";
                    var creature = new EntityAgent();
                    creature.Pos.X = Player.Entity.Pos.X + double.Parse(words[2]);
                    creature.Properties.Server.SpawnConditions.Runtime.Group = hostile ? "hostile" : null;
                    creature.Properties.Tags = TagRegistry.EntityTagsToTagArray(words[(hostile ? 4 : 3)..]);
                    creatures[words[1]] = creature;
                    break;
                case "despawn":
                    creatures.Remove(words[1]);
                    break;
                case "save":
                    Server.Event.GameWorldSave?.Invoke();
                    break;
                case "status":
                    Status();
                    break;
                case "quit":
                    return false;
                default:
                    Out.WriteLine($"Unknown command {words[0]}");
                    break;
            }
            return true;
        }

        void Status()
        {
            var storm = StormData;
            var uniforms = Client.Render.ShaderUniforms;
            Out.WriteLine($"day {Calendar.TotalDays:0.0000}; next storm day {storm.nextStormTotalDays:0.0000} {storm.nextStormStrength}, " +
                $"active {storm.nowStormActive} until day {storm.stormActiveTotalDays:0.0000}, notify {storm.stormDayNotify}");
            Out.WriteLine($"warp {uniforms.GlobalWorldWarp:0.0000}, glitch strength {uniforms.GlitchStrength:0.0000}, " +
                $"glitch waviness {uniforms.GlitchWaviness:0.0000}, camera shake {cameraShake:0.0000}");
            foreach (var (name, mod) in Client.Ambient.CurrentModifiers)
                Out.WriteLine($"ambient {name}: fog density {mod.FogDensity.Value:0.0000}, " +
                    $"weights {mod.AmbientColor.Weight:0.00} {mod.FogColor.Weight:0.00} {mod.FogDensity.Weight:0.00}");
            Out.WriteLine(Client.CurrentMusicTrack?.ToString() ?? "music none");
            foreach (var sound in Sounds.Where(s => s is not MusicTrack)) Out.WriteLine(sound);
        }

        // saves, then disposes every ModSystem
        public void Quit()
        {
            Server.Event.GameWorldSave?.Invoke();
            foreach (var system in Client.ModLoader.Systems.Concat(Server.ModLoader.Systems)) system.Dispose();
        }
    }
}

namespace Vintagestory.API.Config
{
    public static class GamePaths
    {
        public static string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VintagestoryData");
    }
}

namespace Vintagestory.API.Util
{
    public static class SerializerUtil
    {
        public static byte[] Serialize<T>(T value)
        {
            using var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, value);
            return stream.ToArray();
        }

        public static T Deserialize<T>(byte[] data) => ProtoBuf.Serializer.Deserialize<T>(new MemoryStream(data));
    }
}
