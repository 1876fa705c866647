/*
 * Loads tuning values for fog, shake, glitch, waviness and world warp, plus feature toggles, from
 * a JSON file under the ModConfig data path, and exposes them as static properties. On first run
 * the file is created from ConfigData defaults. When the file lacks any expected key, it is
 * rewritten in full with the values already read, so new settings show up for editing. The
 * properties hold their defaults until LoadOrCreate copies the loaded values in.
 */
using System;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;

namespace TemporalCall.Config;

public static class TemporalCallConfig
{
    /// <summary>
    /// These defaults match those in ConfigData, so readers see the same values before LoadOrCreate
    /// runs or if loading fails before the copy. The private setters leave LoadOrCreate as the only
    /// writer.
    /// </summary>
    public static float FogDensityApproaching { get; private set; } = 0.0025f;
    public static float FogDensityImminent { get; private set; } = 0.01f;

    public static float ShakeStrengthApproaching { get; private set; } = 0.075f;
    public static float ShakeStrengthImminent { get; private set; } = 0.15f;

    public static float GlitchStrengthApproaching { get; private set; } = 0.2f;
    public static float GlitchStrengthImminent { get; private set; } = 0.4f;

    public static float GlitchWavinessApproaching { get; private set; } = 0.2f;
    public static float GlitchWavinessImminent { get; private set; } = 0.4f;

    public static float WorldWarpApproaching { get; private set; } = 0.2f;
    public static float WorldWarpImminent { get; private set; } = 0.6f;

    public static bool ChatSilencerEnabled { get; private set; } = true;
    public static bool BellWarnings { get; private set; } = false;
    public static bool FunnyModeEnabled { get; private set; } = false;
    public static bool TemporalStormMusic { get; private set; } = false;
    public static double DetectRadius { get; private set; } = 12.0;

    /// <summary>
    /// ConfigData is the on-disk shape, and its property names are the JSON keys. The string
    /// properties ending in Comment are serialized as ordinary keys and act as notes inside the
    /// file.
    /// </summary>
    private class ConfigData
    {
        public string Comment { get; set; } = "Tweak fog (fog effect), shake (earthquake effect), glitch (screen filter and audio wack at values above 0.5), waviness (terrain rounding), warping (terrain tremble), and various feature toggles.";

        public float FogDensityApproaching { get; set; } = 0.0025f;
        public float FogDensityImminent { get; set; } = 0.01f;

        public float ShakeStrengthApproaching { get; set; } = 0.075f;
        public float ShakeStrengthImminent { get; set; } = 0.15f;

        public float GlitchStrengthApproaching { get; set; } = 0.2f;
        public float GlitchStrengthImminent { get; set; } = 0.4f;

        public float GlitchWavinessApproaching { get; set; } = 0.2f;
        public float GlitchWavinessImminent { get; set; } = 0.4f;

        public float WorldWarpApproaching { get; set; } = 0.2f;
        public float WorldWarpImminent { get; set; } = 0.6f;

        public bool ChatSilencerEnabled { get; set; } = true;

        public string BellsComment { get; set; } = "Toggles the toll of a distant church bell for approaching warnings.";
        public bool BellWarnings { get; set; } = false;

        public string FunnyModeComment { get; set; } = "When enabled, exaggerates glitch and shake effects.";
        public bool FunnyModeEnabled { get; set; } = false;

        public string TemporalStormMusicComment { get; set; } = "Play music during temporal storms that changes based on enemy proximity.";
        public bool TemporalStormMusic { get; set; } = false;

        public string DetectRadiusComment { get; set; } = "Distance (in blocks) from enemies to trigger combat music transition.";
        public double DetectRadius { get; set; } = 12.0;
    }

    /// <summary>
    /// Reads or creates the file, then copies the values into the static properties, so callers
    /// should run it before reading them.
    /// </summary>
    public static void LoadOrCreate(ICoreAPI api)
    {
        string configDir = api.GetOrCreateDataPath("ModConfig");
        string configPath = Path.Combine(configDir, "TemporalSymphonyConfig.json");

        var options = new JsonSerializerOptions { WriteIndented = true };

        // Writing the defaults first means the read below always finds a complete file on first
        // run, so no rewrite follows. This step sits outside the try, so I/O errors here reach the
        // caller instead of being logged.
        if (!File.Exists(configPath))
        {
            var defaultConfig = new ConfigData();
            File.WriteAllText(configPath, JsonSerializer.Serialize(defaultConfig, options));
        }

        try
        {
            string jsonText = File.ReadAllText(configPath);
            bool needsRewrite = false;

            // This must name every ConfigData property. A property left out of the list would
            // never trigger a rewrite when its key is absent.
            string[] expectedKeys = new[]
            {
                "Comment",
                "FogDensityApproaching", "FogDensityImminent",
                "ShakeStrengthApproaching", "ShakeStrengthImminent",
                "GlitchStrengthApproaching", "GlitchWavinessApproaching",
                "GlitchStrengthImminent", "GlitchWavinessImminent",
                "WorldWarpApproaching", "WorldWarpImminent",
                "ChatSilencerEnabled",
                "BellsComment", "BellWarnings",
                "FunnyModeComment", "FunnyModeEnabled",
                "TemporalStormMusicComment", "TemporalStormMusic",
                "DetectRadius", "DetectRadiusComment"
            };

            foreach (var key in expectedKeys)
            {
                // Plain case-sensitive substring test on the quoted key. A quoted "DetectRadius"
                // is not matched by "DetectRadiusComment" because the closing quote must follow
                // directly.
                if (!jsonText.Contains("\"" + key + "\""))
                {
                    needsRewrite = true;
                    break;
                }
            }

            // Keys absent from the file keep their ConfigData initializer defaults, and unknown
            // keys are ignored. Default serializer options match names case-sensitively, so a
            // differently cased key also counts as absent. A JSON null yields null, which falls
            // back to all defaults.
            var json = JsonSerializer.Deserialize<ConfigData>(jsonText) ?? new ConfigData();

            // The properties are assigned before any rewrite, so loaded values take effect even if
            // writing the file fails afterwards.
            FogDensityApproaching = json.FogDensityApproaching;
            WorldWarpApproaching = json.WorldWarpApproaching;
            GlitchStrengthApproaching = json.GlitchStrengthApproaching;
            GlitchWavinessApproaching = json.GlitchWavinessApproaching;

            FogDensityImminent = json.FogDensityImminent;
            WorldWarpImminent = json.WorldWarpImminent;
            GlitchStrengthImminent = json.GlitchStrengthImminent;
            GlitchWavinessImminent = json.GlitchWavinessImminent;

            ShakeStrengthApproaching = json.ShakeStrengthApproaching;
            ShakeStrengthImminent = json.ShakeStrengthImminent;

            ChatSilencerEnabled = json.ChatSilencerEnabled;
            BellWarnings = json.BellWarnings;
            FunnyModeEnabled = json.FunnyModeEnabled;
            TemporalStormMusic = json.TemporalStormMusic;

            DetectRadius = json.DetectRadius;

            if (needsRewrite)
            {
                // Example: a file without "DetectRadius" deserializes with 12.0, and the rewrite
                // writes 12.0 back while keeping every other value. The comment strings are also
                // carried over from the file, so edited notes survive.
                var updatedConfig = new ConfigData
                {
                    FogDensityApproaching = json.FogDensityApproaching,
                    FogDensityImminent = json.FogDensityImminent,
                    ShakeStrengthApproaching = json.ShakeStrengthApproaching,
                    ShakeStrengthImminent = json.ShakeStrengthImminent,
                    GlitchStrengthApproaching = json.GlitchStrengthApproaching,
                    GlitchWavinessApproaching = json.GlitchWavinessApproaching,
                    GlitchStrengthImminent = json.GlitchStrengthImminent,
                    GlitchWavinessImminent = json.GlitchWavinessImminent,
                    WorldWarpApproaching = json.WorldWarpApproaching,
                    WorldWarpImminent = json.WorldWarpImminent,
                    ChatSilencerEnabled = json.ChatSilencerEnabled,
                    BellWarnings = json.BellWarnings,
                    FunnyModeEnabled = json.FunnyModeEnabled,
                    BellsComment = json.BellsComment,
                    FunnyModeComment = json.FunnyModeComment,
                    Comment = json.Comment,
                    TemporalStormMusic = json.TemporalStormMusic,
                    DetectRadius = json.DetectRadius,
                    DetectRadiusComment = json.DetectRadiusComment,
                    TemporalStormMusicComment = json.TemporalStormMusicComment
                };

                File.Delete(configPath);
                File.WriteAllText(configPath, JsonSerializer.Serialize(updatedConfig, options));

                api.Logger.Notification("[TemporalCallConfig] Rewrote config file: added missing keys.");
            }
        }
        catch (Exception ex)
        {
            // On failure, the properties keep their prior values (the defaults on first load),
            // unless the error came after the copy, for example during the rewrite.
            api.Logger.Error($"[TemporalCallConfig] Failed to load config: {ex}");
        }
    }
}
