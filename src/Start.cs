/*
 * Connects server storm timing to client effects over one network channel. The server polls the
 * storm calendar every second, turns it into approaching, imminent and waning WarningPackets, and
 * broadcasts them. The client routes each packet to the warning sounds, the bells and the visual
 * renderer. Admin commands can send test warnings.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Vintagestory.Common;
using ProtoBuf;
using TemporalCall.Config;

namespace TemporalCall
{
    [ProtoContract]
    public class WarningPacket
    {
        /// <summary>
        /// 0 means approaching, 1 imminent and 2 waning, as sent by the server tick.
        /// </summary>
        [ProtoMember(1)] public byte Type;
        [ProtoMember(2)] public byte Strength;
    }

    public class TemporalCallModSystem : ModSystem
    {
        IServerNetworkChannel warnChan;
        ICoreServerAPI sapi;
        public ClientWarningEffects clientFx;
        TemporalStormSoundtracks soundtracks;
        public override bool ShouldLoad(EnumAppSide side) => true;

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            sapi = api;
            warnChan = api.Network
                  .RegisterChannel("temporalsymphony")
                  .RegisterMessageType<WarningPacket>();
            var stab = api.ModLoader.GetModSystem<SystemTemporalStability>(true);
            api.Event.SaveGameLoaded += () => stab.StormData.stormDayNotify = -1;
            api.Event.GameWorldSave += () => stab.StormData.stormDayNotify = 99;

            // State kept by the tick closure below: lastPhase makes each phase send only on entry,
            // and waningSent limits the waning packet to one per storm.
            byte lastPhase = 255;
            bool waningSent = false;
            double prevTleftActive = double.NaN;

            api.Event.RegisterGameTickListener(dt =>
            {
                var td = stab.StormData;
                double tnext = td.nextStormTotalDays - api.World.Calendar.TotalDays;
                // Days until the next storm map to phases: above 0.03 and below 0.35 is phase 1,
                // from 0.01 to 0.02 is phase 0, and anything else is 255. For example, tnext
                // falling from 0.36 to 0.34 enters phase 1 and sends an approaching warning.
                byte phase =
                    (tnext is > 0.03 and < 0.35) ? (byte)1 :
                    (tnext is <= 0.02 and >= 0.01) ? (byte)0 :
                    (byte)255;

                // Moving to 255 sends nothing but still updates lastPhase, so re-entering a phase
                // warns again. Phase 1 sends packet type 0 and phase 0 sends type 1.
                if (phase != lastPhase)
                {
                    var str = (byte)td.nextStormStrength;
                    if (phase == 1) TriggerWarning(0, str);
                    if (phase == 0) TriggerWarning(1, str);
                    lastPhase = phase;
                }

                double tleftActive = td.stormActiveTotalDays - api.World.Calendar.TotalDays;

                // During an active storm, the waning packet goes out on the first tick with under
                // 0.02 days left. It is re-armed once the storm is no longer active.
                if (td.nowStormActive)
                {
                    bool crossedInto = !double.IsNaN(prevTleftActive) &&
                                       prevTleftActive >= 0.02 &&
                                       tleftActive < 0.02;

                    if (!waningSent && ((tleftActive < 0.02) || crossedInto))
                    {
                        TriggerWarning(2, (byte)td.nextStormStrength);
                        waningSent = true;
                    }
                }
                else
                {
                    waningSent = false;
                    prevTleftActive = double.NaN;
                }

                prevTleftActive = tleftActive;
            }, 1000);

            api.ChatCommands
                .Create("tempcall")
                .RequiresPrivilege(Privilege.controlserver)
                .BeginSubCommand("approaching")
                .HandleWith(_ =>
                {
                    // Strength is read when the command runs; the broadcast follows 5 s later.
                    var strength = (byte)stab.StormData.nextStormStrength;
                    api.Event.RegisterCallback(dt => TriggerWarning(0, strength), 5000);
                    return TextCommandResult.Success("Approaching warning scheduled in 5 seconds.");
                })
                .EndSubCommand()
                .BeginSubCommand("imminent")
                .HandleWith(_ =>
                {
                    var strength = (byte)stab.StormData.nextStormStrength;
                    api.Event.RegisterCallback(dt => TriggerWarning(1, strength), 5000);
                    return TextCommandResult.Success("Imminent warning scheduled in 5 seconds.");
                })
                .EndSubCommand();
        }

        void TriggerWarning(byte type, byte strength) =>
            warnChan.BroadcastPacket(new WarningPacket { Type = type, Strength = strength });

        public override void StartClientSide(ICoreClientAPI api)
        {
            base.StartClientSide(api);
            clientFx = null;
            // The packet handler below calls this instance's OnWarning.
            var visuals = new ClientTemporalCallEffects();
            visuals.StartClientSide(api);

            soundtracks = new TemporalStormSoundtracks();
            soundtracks.Start(api);

            var chan = api.Network
                  .RegisterChannel("temporalsymphony")
                  .RegisterMessageType<WarningPacket>();
            // The handler is installed now if a player already exists, otherwise once the level
            // finalizes.
            if (api.World?.Player != null)
            {
                Init();
            }
            else
            {
                api.Event.LevelFinalize += () => Init();
            }
            void Init()
            {
                chan.SetMessageHandler<WarningPacket>(pkt =>
                {
                    // Waning packets only ring the waning bell. Other types play the warning
                    // sound, ring strength bells for type 0 only, and start the visuals. clientFx
                    // is created on first use and is also read by the renderer to stop the bass.
                    if (pkt.Type == 2)
                    {
                        if (clientFx == null) clientFx = new ClientWarningEffects(api);
                        clientFx.TriggerWaningBell();
                        return;
                    }

                    if (clientFx == null) clientFx = new ClientWarningEffects(api);
                    clientFx.TriggerSound(pkt.Type);

                    if (pkt.Type == 0) clientFx.TriggerBell(pkt.Strength);

                    visuals.OnWarning(pkt);
                });
            }
        }
        public override void Dispose() => soundtracks?.Stop();
    }
}
