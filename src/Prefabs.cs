/*
 * Builds the companion prefab at scene start: it clones the game's Player prefab, strips its
 * player behaviours, and attaches Companion and a CompanionAI tuned from the Dvergr. The clone
 * sits under an inactive holder while it is edited, and is activated and appended to ZNetScene's
 * prefab list only at the end. Spawns then adds a world spawner for that prefab, and adds nothing
 * while Actor is unset.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class Prefabs
{
    public const string Name = "Ellavex_SagaCompanion";
    internal static GameObject? Actor;
    internal static Player? PlayerTemplate;
    private static GameObject? holder;

    /// <summary>
    /// Keeps only non-null entries whose prefab name lacks the Dvergr voice prefix. A null source
    /// gives an empty list.
    /// </summary>
    private static EffectList WithoutDvergrVoice(EffectList source) => new()
    { m_effectPrefabs = source?.m_effectPrefabs?.Where(e => e != null && e.m_prefab && !e.m_prefab.name.StartsWith("sfx_dverger_vo_", StringComparison.OrdinalIgnoreCase)).ToArray() ?? Array.Empty<EffectList.EffectData>() };

    /// <summary>
    /// Copies public, writable, serialized instance fields of the given type, skipping delegates.
    /// With copySceneReferences false, fields of component type are left untouched.
    /// </summary>
    private static void CopyFields(Type type, Component from, Component to, bool copySceneReferences = true)
    {
        foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (field.IsInitOnly || field.IsNotSerialized || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
            if (!copySceneReferences && typeof(Component).IsAssignableFrom(field.FieldType)) continue;
            field.SetValue(to, field.GetValue(from));
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class Register
    {
        /// <summary>
        /// Runs before ZNetScene.Awake, so the added prefab is already in m_prefabs when the scene
        /// reads it.
        /// </summary>
        private static void Prefix(ZNetScene __instance)
        {
            // A previous holder is destroyed and Actor reset, so a reloaded scene builds a fresh
            // template.
            if (holder) UnityEngine.Object.Destroy(holder);
            Actor = null;
            QuestParcel.Register(__instance);
            CompanionGrave.Prefab = null;
            GameObject player = __instance.m_prefabs.FirstOrDefault(p => p && p.name == "Player");
            if (!player && Game.instance) player = Game.instance.m_playerPrefab;
            GameObject dverger = __instance.m_prefabs.FirstOrDefault(p => p && p.name == "Dverger");
            // Without both templates, nothing is registered and Actor stays null.
            if (!player || !dverger) { Plugin.Error("Cannot register companions: Player or Dverger prefab missing."); return; }
            PlayerTemplate = player.GetComponent<Player>();
            // Because the holder is inactive, the clone does not run Awake until it is activated
            // at the end.
            holder = new GameObject("VikingCompanions templates"); holder.transform.SetParent(__instance.transform, false); holder.SetActive(false);
            GameObject actor = UnityEngine.Object.Instantiate(player, holder.transform, false); actor.name = Name;
            Player source = actor.GetComponent<Player>();
            CompanionGrave.Register(__instance, holder.transform, source.m_tombstone);
            Companion companion = actor.AddComponent<Companion>();
            // Carries the player's public Humanoid settings over to the new Companion.
            CopyFields(typeof(Humanoid), source, companion);
            VisEquipment vis = actor.GetComponent<VisEquipment>(); vis.m_playerComponent = null; vis.m_isPlayer = true; vis.m_randomModelIndex = false;
            // Keeps networking, equipment visuals, animation and transform sync, and footsteps.
            // Every other root behaviour is removed, and then any child behaviour whose type name
            // starts with "Player".
            foreach (MonoBehaviour b in actor.GetComponents<MonoBehaviour>())
                if (b && b != companion && b is not ZNetView && b is not VisEquipment && b is not ZSyncAnimation && b is not ZSyncTransform && b is not FootStep) UnityEngine.Object.DestroyImmediate(b);
            foreach (MonoBehaviour b in actor.GetComponentsInChildren<MonoBehaviour>(true))
                if (b && b.GetType().Name.StartsWith("Player", StringComparison.Ordinal)) UnityEngine.Object.DestroyImmediate(b);
            // Component references are skipped because they would point into the Dvergr prefab.
            CompanionAI ai = actor.AddComponent<CompanionAI>(); CopyFields(typeof(MonsterAI), dverger.GetComponent<MonsterAI>(), ai, false);
            ai.m_idleSound = WithoutDvergrVoice(ai.m_idleSound); ai.m_alertedEffects = WithoutDvergrVoice(ai.m_alertedEffects);
            ai.m_wakeupEffects = WithoutDvergrVoice(ai.m_wakeupEffects); ai.m_sleepEffects = WithoutDvergrVoice(ai.m_sleepEffects);
            // With no idle sounds left, the idle chance is zeroed.
            if (ai.m_idleSound.m_effectPrefabs.Length == 0) ai.m_idleSoundChance = 0f;
            ai.m_aggravatable = true; ai.m_attackPlayerObjects = false; ai.m_enableHuntPlayer = false; ai.m_sleeping = false;
            ai.m_randomMoveRange = 5f; ai.m_maxChaseDistance = 45f; ai.m_fleeRange = 12f; ai.m_fleeInterval = 1.5f; ai.m_consumeItems = new List<ItemDrop>();
            companion.m_name = Plugin.Text("Compagnon viking", "Viking companion");
            // Full regeneration takes 600 s, or the Dvergr's time if that is longer.
            companion.m_faction = Character.Faction.Dverger; companion.m_health = 85f; companion.m_canSwim = true; companion.m_regenAllHPTime = Mathf.Max(600f, dverger.GetComponent<Humanoid>().m_regenAllHPTime); companion.m_deathAnimation = false;
            // Empty loadouts, so no random gear is given.
            companion.m_randomWeapon = companion.m_defaultItems = companion.m_randomArmor = companion.m_randomShield = Array.Empty<GameObject>(); companion.m_randomSets = Array.Empty<Humanoid.ItemSet>(); companion.m_randomItems = Array.Empty<Humanoid.RandomItem>();
            // Persistent, so the object is saved with the world.
            ZNetView view = actor.GetComponent<ZNetView>(); view.m_persistent = true; view.m_distant = false; view.m_type = ZDO.ObjectType.Default;
            actor.SetActive(true); Actor = actor; __instance.m_prefabs.Add(actor); Plugin.LogInfo("Registered player-rig companion prefab.");
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    internal static class Spawns
    {
        private static void Postfix(SpawnSystem __instance)
        {
            // Does nothing without a prefab or when a list already spawns it, so repeated Awake
            // calls add no duplicates.
            if (!Actor || __instance.m_spawnLists.Any(l => l && l.m_spawners.Any(s => s.m_prefab == Actor))) return;
            SpawnSystemList list = __instance.gameObject.AddComponent<SpawnSystemList>();
            // The chance is read once here and is 0 until WorldRules is ready. This allows at most
            // one companion at a time, tried every 90 s at 32–96 m.
            list.m_spawners = new() { new SpawnSystem.SpawnData { m_name = Name, m_prefab = Actor, m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands, m_maxSpawned = 1, m_spawnInterval = 90f, m_spawnChance = WorldRules.Ready ? WorldRules.Chance : 0f, m_spawnDistance = 0f, m_spawnRadiusMin = 32f, m_spawnRadiusMax = 96f, m_groundOffset = 0f, m_minAltitude = .15f, m_maxTilt = 32f } };
            __instance.m_spawnLists.Add(list);
        }
    }
}
