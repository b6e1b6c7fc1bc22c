/*
 * Moves a dead companion's unbound items into a copy of the player grave prefab, and keeps that
 * grave locked until the copy has been checked. Deposit finds or creates the grave for the current
 * fall event and then runs GraveTransfer.Commit. Commit calls the steps in a fixed order and stops
 * at the first refusal, so a later call resumes where it stopped. The Ready flag on the grave ZDO
 * controls access, despawning and the memorial behaviour. A grave with nothing entrusted becomes a
 * memorial until a player visits it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx; using HarmonyLib; using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class GraveTransfer
{
    /// <summary>
    /// Steps in the order Commit calls them.
    /// </summary>
    internal enum Step { StoreContents, RecordCopy, ClearPack, AllowLoot }

    // A refused step returns false so the caller can retry; the pack is only
    // emptied after the contents and the receipt have been saved.
    internal static bool Commit(bool carriesItems, bool payloadSaved, bool receiptSaved, bool open,
        Func<Step, bool> write, bool intentionallyEmpty = false)
    {
        // Contents are stored only while the grave is closed and has no saved payload. An empty
        // pack is stored only when it is marked as intentionally empty.
        if (!open && !payloadSaved)
        {
            if (!carriesItems && !intentionallyEmpty) return false;
            if (!write(Step.StoreContents)) return false;
        }
        if (!receiptSaved && !write(Step.RecordCopy)) return false;
        if (carriesItems && !write(Step.ClearPack)) return false;
        // A grave that is already open counts as success without another AllowLoot step.
        return open || write(Step.AllowLoot);
    }
}

/// <summary>The player's own grave prefab reused for a lost companion.  The grave
/// stays closed until the transfer below has finished.</summary>
internal sealed class CompanionGrave : MonoBehaviour
{
    internal const string Name = "Ellavex_SagaGrave";
    internal const string Soul = "zsf_graveSoul";
    private const string Event = "zsf_graveEvent";
    private const string Ready = "zsf_graveReady";
    private const string Written = "zsf_graveWritten";
    internal static GameObject? Prefab;
    /// <summary>
    /// Reflected call to the container's private Load, used to reload its inventory from the ZDO
    /// and count it.
    /// </summary>
    private static readonly Func<Container, bool> ReadContents = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

    private ZNetView? view;
    private const string EmptyMemorial = "zsf_emptyMemorial";

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        if (view && view!.IsValid()) view.Register<ZDOID>("ZVC_VisitGrave", Visit);
    }

    /// <summary>
    /// A memorial is a ready grave whose empty-memorial flag is still set.
    /// </summary>
    private bool Memorial => Openable && view!.GetZDO().GetBool(EmptyMemorial);

    private void Visit(long sender, ZDOID visitor)
    {
        // Only the grave's owner handles a visit. The visitor must be a player ZDO owned by the
        // sender and within 6 m of the grave (36).
        if (!view!.IsOwner() || !Memorial) return;
        var player = ZDOMan.instance.GetZDO(visitor);
        if (player is null || player.GetOwner() != sender || player.GetLong(ZDOVars.s_playerID) is 0L) return;
        if ((player.GetPosition() - transform.position).sqrMagnitude > 36f) return;
        view.GetZDO().Set(EmptyMemorial, false);
    }

    internal static void Register(ZNetScene scene, Transform holder, GameObject playerGrave)
    {
        // Copies the player grave into a persistent variant with an 8-wide container, no loot
        // status effect and no auto-destroy when empty, then registers it with the scene.
        Prefab = Instantiate(playerGrave, holder, false);
        Prefab!.name = Name;
        Prefab.GetComponent<ZNetView>().m_persistent = true;
        Prefab.GetComponent<TombStone>().m_lootStatusEffect = null;
        var container = Prefab.GetComponent<Container>();
        container.m_width = 8;
        container.m_height = CompanionSlots.Height(container.m_width);
        container.m_autoDestroyEmpty = false;
        Prefab.AddComponent<CompanionGrave>();
        Prefab.SetActive(true);
        scene.m_prefabs.Add(Prefab);
    }

    private bool Openable => view && view!.IsValid() && view.GetZDO().GetBool(Ready);

    /// <summary>The ready grave of the companion's last death, found through the
    /// recorded grave id or among the objects near where it fell.</summary>
    internal static ZDO? FindFor(ZDO companion)
    {
        bool Owns(ZDO z)
        {
            return z is not null && z.GetPrefab() == Name.GetStableHashCode() && z.GetString(Soul) == companion.GetString("zsf_soulId") && z.GetString(Event) == companion.GetString("zvc_fall") && z.GetBool(Ready);
        }
        // Checks the grave id recorded on the companion first, then falls back to a sector search
        // around the zone where the companion fell.
        var direct = ZDOMan.instance.GetZDO(companion.GetZDOID("zvc_lastGrave50"));
        if (Owns(direct)) return direct;
        var zone = ZoneSystem.GetZone(companion.GetVec3("zsf_fallPos", companion.GetPosition()));
        var nearby = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, true), nearby, null);
        return nearby.Find(Owns);
    }

    /// <summary>Copies the companion's unbound items into its grave and opens the
    /// grave for looting only once that copy has been verified.</summary>
    internal static bool Deposit(Companion actor)
    {
        var source = actor.Data!;
        var inventory = actor.GetInventory();
        var entrusted = inventory.GetAllItems().Count(item => !Gear.Bound(item));
        var eventId = source.GetString("zsf_falling");
        // Only the companion's owner deposits, and only while a fall event id is set.
        if (!Prefab || !actor.Mine || eventId.Length is 0) return false;
        // True when this fall's receipt was already written by an earlier call.
        var recorded = source.GetString(Written) == eventId;
        var position = source.GetVec3("zsf_fallPos", actor.transform.position);
        var zone = ZoneSystem.GetZone(position);
        var nearby = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, true), nearby, null);
        var prefabHash = Name.GetStableHashCode();
        var grave = nearby.Find(z => z.GetPrefab() == prefabHash && z.GetString(Event) == eventId);
        // If no grave exists for this event but the receipt is recorded, the pack is emptied and
        // the call counts as done.
        if (grave is null && recorded) { actor.EmptyPackAfterDeath(); return true; }
        ZNetView? instance;
        if (grave is null)
        {
            // A new grave is raised 0.15 m above the fall point. It is flagged as a memorial when
            // nothing was entrusted, and credited to the current patron or, failing that, the last
            // one.
            instance = Instantiate(Prefab, position + Vector3.up * 0.15f, actor.transform.rotation).GetComponent<ZNetView>();
            grave = instance.GetZDO();
            grave.Set(Event, eventId);
            grave.Set(Soul, actor.SoulId);
            grave.Set(EmptyMemorial, entrusted is 0);
            instance.GetComponent<TombStone>().Setup(actor.SavedName, actor.Patron is not 0L ? actor.Patron : source.GetLong("zsf_lastPatron"));
        }
        else instance = ZNetScene.instance.FindInstance(grave);
        // Records the grave id so FindFor can reach it directly.
        source.Set("zvc_lastGrave50", grave.m_uid);
        if (!instance) return false;
        // Writing the grave requires ownership; if the claim is not granted yet, the call returns
        // false so it can be retried.
        if (!instance!.IsOwner())
        {
            instance.ClaimOwnership();
            if (!instance.IsOwner()) return false;
        }
        var container = instance.GetComponent<Container>();
        // A payload counts as saved only when both the flag and the item bytes are present.
        var payload = grave.GetBool("zsf_payload") && grave.GetByteArray(ZDOVars.s_items) is not null;
        // Marks the grave as a memorial when nothing is stored yet and the fall was recorded as an
        // empty-kit death for this same event.
        if (!payload && !recorded && entrusted is 0 && source.GetString("zvc_emptyKitDeath") == eventId)
            grave.Set(EmptyMemorial, true);
        var committed = GraveTransfer.Commit(entrusted > 0, payload, recorded, grave.GetBool(Ready), step =>
        {
            switch (step)
            {
            case GraveTransfer.Step.StoreContents:
                // Serialises the inventory, reloads the container and compares item counts; a
                // mismatch refuses the step before the payload flag is set.
                grave.Set(ZDOVars.s_items, Companion.GraveContents(inventory));
                ReadContents(container);
                if (container.GetInventory().NrOfItems() != entrusted) return false;
                grave.Set("zsf_slots", entrusted);
                grave.Set("zsf_payload", true);
                break;
            case GraveTransfer.Step.RecordCopy:
                source.Set(Written, eventId);
                break;
            case GraveTransfer.Step.ClearPack:
                actor.EmptyPackAfterDeath();
                break;
            case GraveTransfer.Step.AllowLoot:
                // Recount before opening, so the grave never opens on partial contents.
                ReadContents(container);
                if (container.GetInventory().NrOfItems() != grave.GetInt("zsf_slots")) return false;
                grave.Set(Ready, true);
                break;
            }
            return true;
        }, grave.GetBool(EmptyMemorial));
        // Forces the finished grave to be sent out to other peers.
        if (committed) ZDOMan.instance.ForceSendZDO(grave.m_uid);
        return committed;
    }

    // Nobody may loot (or even open) a grave whose payload has not been verified.
    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
    private static class Access
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            // Any grave that is not ready refuses access and skips the vanilla check.
            if (!__instance.TryGetComponent<CompanionGrave>(out var grave) || grave.Openable) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    private static class Despawn
    {
        /// <summary>
        /// Vanilla despawning runs only for open graves that are not memorials.
        /// </summary>
        private static bool Prefix(TombStone __instance) => !__instance.TryGetComponent<CompanionGrave>(out var grave) || (grave.Openable && !grave.Memorial);
    }

    // An empty memorial offers a visit instead of its inventory.
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.GetHoverText))]
    private static class MemorialText
    {
        private static void Postfix(TombStone __instance, ref string __result)
        {
            if (__instance.TryGetComponent<CompanionGrave>(out var grave) && grave.Memorial)
                __result = Localization.instance.Localize(__instance.GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Plugin.Text("Se recueillir", "Pay respects"));
        }
    }

    [HarmonyPatch(typeof(TombStone), nameof(TombStone.Interact))]
    private static class MemorialVisit
    {
        private static bool Prefix(TombStone __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (!__instance.TryGetComponent<CompanionGrave>(out var grave) || !grave.Memorial) return true;
            // Only a press by the local player, not a hold, counts as a visit; the grave's owner
            // then clears the memorial flag.
            __result = !hold && character == Player.m_localPlayer;
            if (__result) grave.view!.InvokeRPC("ZVC_VisitGrave", character.GetZDOID());
            return false;
        }
    }
}
