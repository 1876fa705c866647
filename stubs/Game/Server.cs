// Stands in for the game's server API (Vintagestory.API.Server) and its temporal stability system,
// with only the members that the mod calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        NetworkAPI<IServerNetworkChannel> Network { get; }
        GameEvents Event { get; }
        GameWorld World { get; }
        ChatCommands ChatCommands { get; }
    }

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType<T>();
        void BroadcastPacket<T>(T message);
    }

    public static class Privilege
    {
        public const string controlserver = "controlserver";
    }
}

namespace Vintagestory.GameContent
{
    public enum EnumTempStormStrength { Light, Medium, Heavy }

    public class TemporalStormRunTimeData
    {
        public int stormDayNotify = 1;
        public double nextStormTotalDays = SystemTemporalStability.DaysBetweenStorms, stormActiveTotalDays;
        public EnumTempStormStrength nextStormStrength;
        public bool nowStormActive;
    }

    public class SystemTemporalStability : ModSystem
    {
        /// <summary>
        /// Spans are fixed here: the next storm comes five days after one ends and lasts a tenth of
        /// a day, while the game varies both from storm to storm.
        /// </summary>
        public const double DaysBetweenStorms = 5, StormDays = 0.1;
        GameWorld world;
        public TemporalStormRunTimeData StormData;

        // both sides share the world's one storm record
        public override void Start(ICoreAPI api)
        {
            world = ((GameSide)api).World;
            StormData = world.StormData;
        }

        public override void StartServerSide(ICoreServerAPI api) => api.Event.RegisterGameTickListener(onTempStormTick, 1000);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void onTempStormTick(float dt)
        {
            var data = StormData;
            double now = world.Calendar.TotalDays;
            if (data.nowStormActive && now >= data.stormActiveTotalDays)
            {
                data.nowStormActive = false;
                data.nextStormTotalDays = now + DaysBetweenStorms;
                data.stormDayNotify = 1;
            }
            else if (!data.nowStormActive && now >= data.nextStormTotalDays)
            {
                data.nowStormActive = true;
                data.stormActiveTotalDays = now + StormDays;
            }

            if (data.stormDayNotify >= 0 && !data.nowStormActive && data.nextStormTotalDays - now < 1)
            {
                world.SendChat("A temporal storm is approaching");
                data.stormDayNotify = -1;
            }
        }
    }
}
