/*
 * Harmony patches that suspend the client music engine during warnings, and on the server keep the
 * game's storm-day notice counter from firing.
 */
using HarmonyLib;
using TemporalCall;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.Client.NoObf;
using TemporalCall.Config;

namespace TemporalCall
{
    [HarmonyPatch(typeof(SystemMusicEngine), "OnEverySecond")]
    internal static class SystemMusicEngine_OnEverySecond_Patch
    {
        /// <summary>
        /// Returning false skips the original OnEverySecond while BlockMusic is set.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix(float dt) => !TemporalCallRuntime.BlockMusic;
    }

    public class TemporalCallChatSilencer : ModSystem
    {
        private Harmony harmony;

        public override void Start(ICoreAPI api)
        {
            TemporalCallConfig.LoadOrCreate(api);
            // Patches only on the server and only when the config enables the silencer; PatchAll
            // applies every HarmonyPatch class in this assembly.
            if (api.Side != EnumAppSide.Server || !TemporalCallConfig.ChatSilencerEnabled) return;

            harmony = new Harmony("lansatia.temporalcall.chatsilencer");
            harmony.PatchAll();
        }

        public override void Dispose()
        {
            harmony?.UnpatchAll(harmony.Id);
        }
    }

    [HarmonyPatch(typeof(SystemTemporalStability), "onTempStormTick")]
    static class Patch_StopStormChat
    {
        /// <summary>
        /// Clears any non-negative stormDayNotify before each storm tick runs.
        /// </summary>
        static void Prefix(SystemTemporalStability __instance)
        {
            var td = __instance.StormData;
            if (td.stormDayNotify >= 0) td.stormDayNotify = -1;
        }
    }
}
