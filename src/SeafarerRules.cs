/*
 * Reads another plugin's swimming settings from its BepInEx config, turns them into stamina regen
 * and drain figures, and shares the local player's underwater depth through the player's ZDO. Bind
 * has to run first, because every other member falls back to built-in defaults while its entries
 * are null. PublishDepth writes DepthKey and FreshKey at most four times a second. LeaderDepth
 * reads the same two keys on any client and treats old data as depth zero.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    internal static class SeafarerRules
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos; the settings are only read when that plugin is
        /// loaded and has a live instance.
        /// </summary>
        internal const string Id = "Ellavex.VikingSeafarer";
        /// <summary>
        /// Stays null when the plugin or its entry is absent, which makes Enabled false.
        /// </summary>
        private static ConfigEntry<bool> diving;
        private static ConfigEntry<float> surfaceRegen, deepRegen, idleDrain, movingDrain, depthDrain;
        private static readonly int DepthKey = "zvc_swimmerDepth".GetStableHashCode();
        private static readonly int FreshKey = "zvc_swimmerTime".GetStableHashCode();
        /// <summary>
        /// Unscaled-time deadline that limits PublishDepth to one sample every 0.25.
        /// </summary>
        private static float nextSample;
        internal static bool Enabled { get { return diving?.Value ?? false; } }

        /// <summary>
        /// Clears diving first, so a missing plugin leaves diving off; every entry that TryGetEntry
        /// cannot find is handled through the ?? defaults below.
        /// </summary>
        internal static void Bind()
        {
            diving = null; nextSample = 0f;
            if (!Chainloader.PluginInfos.TryGetValue(Id, out PluginInfo info) || !info.Instance) return;
            ConfigFile file = info.Instance.Config;
            file.TryGetEntry("1 - General", "Diving", out diving);
            file.TryGetEntry("3 - Regen Rate", "Surface Stamina Regen Rate", out surfaceRegen);
            file.TryGetEntry("3 - Regen Rate", "Midwater Stamina Regen Rate", out deepRegen);
            file.TryGetEntry("4 - Stamina Drain", "Midwater Idle Stamina Drain Per Depth", out idleDrain);
            file.TryGetEntry("4 - Stamina Drain", "Swim Stamina Drain Base Multiplier", out movingDrain);
            file.TryGetEntry("4 - Stamina Drain", "Swim Stamina Drain Multiplier Per Depth", out depthDrain);
        }
        /// <summary>
        /// Underwater, regen is scaled by the clamped midwater rate and then reduced linearly by
        /// depth: baseRate 10, rate 0.5, depth 4, idle drain 0.02 gives 5 - 0.08 = 4.92. At the
        /// surface the rate defaults to 0.5, so 10 becomes 5.
        /// </summary>
        internal static float RestRate(bool submerged, float depth, float baseRate)
        {
            return submerged ? baseRate * Mathf.Clamp01(deepRegen?.Value ?? 0f) - depth * Mathf.Max(0f, idleDrain?.Value ?? .02f)
                             : baseRate * Mathf.Clamp01(surfaceRegen?.Value ?? .5f);
        }
        /// <summary>
        /// Starts from the template player's minimum-skill swim drain, scales it by the base
        /// multiplier, and adds one percent per depth unit per multiplier point: depth 10 with both
        /// multipliers at 1 gives drain × 1.1.
        /// </summary>
        internal static float SwimCost(float depth)
        {
            return Prefabs.PlayerTemplate.m_swimStaminaDrainMinSkill * Mathf.Max(0f, movingDrain?.Value ?? 1f)
                 * (1f + depth * Mathf.Max(0f, depthDrain?.Value ?? 1f) * .01f);
        }
        internal static void PublishDepth()
        {
            // The throttle is set before the ownership checks, so failed samples also wait 0.25.
            if (!Player.m_localPlayer || !ZNet.instance || Time.unscaledTime < nextSample) return;
            nextSample = Time.unscaledTime + .25f;
            Player p = Player.m_localPlayer; ZDO data = CompanionBeds.Data(p);
            // Only the owner of the player's ZDO writes to it.
            if (data == null || !data.IsOwner()) return;
            float depth = 0f;
            if (Enabled && Prefabs.PlayerTemplate && !p.IsDead() && !p.IsTeleporting() && !p.IsDebugFlying()
                && !p.IsAttached() && p.InWater())
            {
                float water = Floating.GetLiquidLevel(p.transform.position, 1f);
                // Counts as diving only when the water surface is more than 0.15 above the eyes
                // and the swim depth is past the template's by over 0.2. The depth is capped at
                // 256 and rounded to quarters: 3.37 × 4 = 13.48, which rounds to 13 and gives
                // 3.25.
                if (water > p.GetEyePoint().y + .15f && p.m_swimDepth > Prefabs.PlayerTemplate.m_swimDepth + .2f)
                    depth = Mathf.Round(Mathf.Min(256f, water - p.transform.position.y) * 4f) * .25f;
            }
            float previous = data.GetFloat(DepthKey, 0f);
            // Once the stored depth is already zero, a surfaced player stops writing, so FreshKey
            // goes stale.
            if (previous == 0f && depth == 0f) return;
            long tick = ZNet.instance.GetTime().Ticks;
            // Writes on change, or every 2 s (20,000,000 DateTime ticks) to keep FreshKey recent.
            if (previous != depth || tick - data.GetLong(FreshKey, 0) > 20000000L) { data.Set(DepthKey, depth); data.Set(FreshKey, tick); }
        }
        /// <summary>
        /// A timestamp older than 5 s (50,000,000 ticks), or diving being off, reads as depth zero.
        /// The stored value is clamped to the 0–256 range.
        /// </summary>
        internal static float LeaderDepth(Player player)
        {
            ZDO data = Enabled ? CompanionBeds.Data(player) : null;
            if (data == null || ZNet.instance.GetTime().Ticks - data.GetLong(FreshKey, 0) > 50000000L) return 0f;
            return Mathf.Clamp(data.GetFloat(DepthKey, 0f), 0f, 256f);
        }
    }
}
