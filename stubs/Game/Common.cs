// Stands in for the game's API assemblies, which can't be had here: Vintagestory.API.Common and the
// small namespaces beside it, with only the members that the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.API.Common
{
    /// <summary>
    /// The game's enum also has a Universal value, with Server and Client as flags; here only the
    /// two plain sides exist.
    /// </summary>
    public enum EnumAppSide { Server, Client }

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide side) => true;
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        Logger Logger { get; }
        ModLoader ModLoader { get; }
        string GetOrCreateDataPath(string foldername);
    }

    /// <summary>
    /// Entries go to one text writer, tagged with side and level, where the game writes them to its
    /// log files.
    /// </summary>
    public class Logger(string side, TextWriter output)
    {
        public void Notification(string message) => Log("Notification", message);
        public void Warning(string message) => Log("Warning", message);
        public void Error(string message) => Log("Error", message);
        void Log(string level, string message) => output.WriteLine($"[{side} {level}] {message}");
    }

    public class AssetLocation(string domain, string path)
    {
        public readonly string Domain = domain, Path = path;
        public override string ToString() => Domain + ":" + Path;
    }

    public class WeightedFloat(float value, float weight)
    {
        public float Value = value, Weight = weight;
    }

    public class WeightedFloatArray(float[] value, float weight)
    {
        public float[] Value = value;
        public float Weight = weight;
    }

    public class AmbientModifier
    {
        public WeightedFloatArray AmbientColor, FogColor;
        public WeightedFloat FogDensity;

        // fills what was left out with values of no weight
        public AmbientModifier EnsurePopulated()
        {
            AmbientColor ??= new WeightedFloatArray(new float[4], 0);
            FogColor ??= new WeightedFloatArray(new float[4], 0);
            FogDensity ??= new WeightedFloat(0, 0);
            return this;
        }
    }

    public class TextCommandResult
    {
        public string StatusMessage;
        public static TextCommandResult Success(string message) => new() { StatusMessage = message };
    }

    public class ChatCommand(ChatCommand parent = null)
    {
        public Func<Player, TextCommandResult> Handler;
        public readonly Dictionary<string, ChatCommand> SubCommands = new();

        // the one player holds every privilege, as in singleplayer, so none is checked
        public ChatCommand RequiresPrivilege(string privilege) => this;
        public ChatCommand BeginSubCommand(string name) => SubCommands[name] = new ChatCommand(this);
        public ChatCommand HandleWith(Func<Player, TextCommandResult> handler) { Handler = handler; return this; }
        public ChatCommand EndSubCommand() => parent;
    }

    public class ChatCommands : Dictionary<string, ChatCommand>
    {
        public ChatCommand Create(string name) => this[name] = new ChatCommand();

        // runs a typed "/name sub" as the caller, who holds every privilege, as in singleplayer
        public string Execute(Player caller, string line)
        {
            // Every word after the command's name is taken as a subcommand; unlike the game's
            // command parser, no arguments are read.
            var words = line.TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !TryGetValue(words[0], out var command)) return $"Error: no such command {line}";
            foreach (var word in words[1..])
                if (!command.SubCommands.TryGetValue(word, out command)) return $"Error: /{words[0]} has no subcommand {word}";
            return command.Handler == null ? $"Error: /{words[0]} needs a subcommand" : command.Handler(caller).StatusMessage;
        }
    }

    public enum EnumSoundType { Sound, Entity, AmbientGlitchunaffected }

    public class SoundParams
    {
        public AssetLocation Location;
        public bool RelativePosition, ShouldLoop, DisposeOnFinish;
        public float Volume = 1;
        public EnumSoundType SoundType;
    }

    public class Player
    {
        public EntityAgent Entity = new();
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public Vec3d XYZ => new(X, Y, Z);
    }

    public class Entity
    {
        public EntityPos Pos = new();
    }

    public class EntityAgent : Entity
    {
        public bool Alive = true;
        public EntityProperties Properties = new();
    }

    public class EntityProperties
    {
        public EntityServerProperties Server = new();
        public EntityTagArray Tags = EntityTagArray.Empty;
    }

    public class EntityServerProperties
    {
        public SpawnConditions SpawnConditions = new();
    }

    public class SpawnConditions
    {
        public RuntimeSpawnConditions Runtime = new();
    }

    public class RuntimeSpawnConditions
    {
        public string Group;
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec3d(double x, double y, double z)
    {
        public double X = x, Y = y, Z = z;
    }

    public static class GameMath
    {
        public static float Clamp(float val, float min, float max) => Math.Clamp(val, min, max);
    }
}

namespace Vintagestory.API.Datastructures
{
    // a bit for each tag, as the TagRegistry hands them out
    public class EntityTagArray(ulong bits)
    {
        public static readonly EntityTagArray Empty = new(0);
        public readonly ulong Bits = bits;
        public bool ContainsAll(EntityTagArray other) => (Bits & other.Bits) == other.Bits;
    }

    public class TagRegistry
    {
        readonly List<string> names = new();

        public EntityTagArray EntityTagsToTagArray(params string[] tags)
        {
            ulong bits = 0;
            foreach (var tag in tags)
            {
                if (!names.Contains(tag)) names.Add(tag);
                bits |= 1UL << names.IndexOf(tag);
            }
            return new EntityTagArray(bits);
        }
    }
}

namespace VSEssentialsMod.Entity.AI.Task
{
    public enum EnumCreatureHostility { Aggressive, Passive }
}
