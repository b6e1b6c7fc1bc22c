/*
 * Puts companion creatures on the game minimap. The host scans the world's companion objects in
 * sectors and keeps one marker per id in `records`. It answers clients either with a whole
 * snapshot or with sequenced change sets per subscriber. Clients replace or patch `records` from
 * those replies, overlay their own loaded companions with live positions, and then add, move or
 * remove minimap pins in place. `Register` must run first to reset state and register the RPC
 * handlers; `Update` then drives everything every quarter second, and the hover methods read the
 * same `pins` and `visible` maps.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;
using static Ellavex.SagaCompanions.Plugin;

namespace Ellavex.SagaCompanions;

/// <summary>
/// Shows each owned companion on the minimap with a portrait pin. Pins share one sprite per body
/// and are moved or repointed in place instead of being rebuilt.
/// </summary>
internal static class CompanionMap
{
    /// <summary>
    /// Stable hash of the prefab name, compared with each ZDO's prefab so that only companion
    /// objects pass `Alive` and the host's removal checks.
    /// </summary>
    private static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode("Ellavex_SagaCompanion");
    /// <summary>
    /// RPC names for the whole-snapshot exchange: a client sends `Query` with its world id and the
    /// host answers on `Snapshot`.
    /// </summary>
    private const string Query = "ZVC_MapQuery15", Snapshot = "ZVC_MapSnapshot15";

    /// <summary>
    /// Every companion id seen through sector scans or loaded companions. An id leaves only once
    /// its object is gone or is no longer this prefab, so dead companions stay listed for `Fallen`.
    /// </summary>
    private static readonly HashSet<ZDOID> known = new();
    private static readonly List<ZDO> scan = new();
    private static readonly List<ZDOID> remove = new();
    /// <summary>
    /// The marker ledger. The host rebuilds it from `known`, a client replaces it with a snapshot
    /// or patches it with change replies. It is not readonly because `Receive` swaps in a whole new
    /// dictionary.
    /// </summary>
    private static Dictionary<ZDOID, Marker> records = new();
    /// <summary>
    /// `visible` is the merged set that pins are drawn from. `local` keeps the markers built from
    /// this client's loaded companions and reuses them between updates.
    /// </summary>
    private static readonly Dictionary<ZDOID, Marker> visible = new(), local = new();
    private static readonly Dictionary<ZDOID, Minimap.PinData> pins = new();
    /// <summary>
    /// For each peer, the unscaled time before which further snapshot requests are ignored.
    /// </summary>
    private static readonly Dictionary<long, float> replies = new();
    private static readonly List<string> hovered = new();
    private static readonly Sprite[] portraits = new Sprite[2]; // male, female — shared by every pin
    private static Minimap map;
    /// <summary>
    /// Setting this minimap flag after moving or repointing a pin in place makes the minimap redraw
    /// its pins.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, bool> Dirty = AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
    private static GUIStyle tooltip;
    private static float nextRefresh, nextScan, nextQuery;
    private static int sector = 1;
    private static bool scanning;
    /// <summary>
    /// Host state for one client of the changes protocol. `Sent` holds the exact marker instances
    /// last sent for each id, and reference inequality against `records` marks an update.
    /// </summary>
    private sealed class Subscription { internal int Sequence; internal bool Wild; internal float Next; internal readonly Dictionary<ZDOID, Marker> Sent = new(); }
    private const string ChangesQuery = "ZVC_MapQuery41", ChangesReply = "ZVC_MapChanges41";
    private static readonly Dictionary<long, Subscription> subscribers = new();
    private static readonly List<long> disconnected = new();
    private static readonly List<KeyValuePair<ZDOID, Marker>> changed = new();
    private static readonly List<ZDOID> removed = new();
    private static Sprite wildPin;
    /// <summary>
    /// `generation` is bumped on each scope change, and replies from another generation are
    /// dropped. `applied` is the last reply sequence used; -1 forces a full reply.
    /// </summary>
    private static int generation, applied = -1;
    private static bool previousWild;

    internal sealed class Marker
    {
        internal Vector3 Position;
        internal bool Female, Wild;
        internal string Name;  // the companion's own name — what the ledger returns
        internal long NamedBy; // who put it there; that decides how the name is filtered

        /// <summary>
        /// A zero `NamedBy` means no custom name was given, so the stored name is shown unfiltered.
        /// </summary>
        internal string DisplayName => NamedBy == 0 ? Name : CensorShittyWords.FilterUGC(Name, UGCType.CharacterName, NamedBy);

        internal void Read(ZDO z)
        {
            // The name is read raw here and filtered only where it is displayed, in this client's own
            // language. Filtering it on the host and shipping the result would leave the host's
            // language hardcoded into the packet.
            Wild = z.GetLong("zsf_owner") == 0;
            Position = z.GetPosition();
            Female = Companion.BodyModel(z) == 1;
            Name = Companion.StoredName(z);
            // The namer is kept only when a custom call name is set, so default names are never
            // run through the filter.
            NamedBy = z.GetString("zsf_called").Length == 0 ? 0 : z.GetLong("zsf_namedBy");
        }
    }

    /// <summary>
    /// Owned companions that `Alive` accepts.
    /// </summary>
    internal static bool Eligible(ZDO z) => Alive(z) && z.GetLong("zsf_owner") != 0;

    /// <summary>
    /// A missing health value defaults to 1 and counts as alive; spirits and falling companions are
    /// excluded.
    /// </summary>
    private static bool Alive(ZDO z) => z != null && z.IsValid() && z.GetPrefab() == PrefabHash
        && !z.GetBool("zsf_spirit") && z.GetString("zsf_falling").Length == 0
        && z.GetFloat(ZDOVars.s_health, 1f) > 0f;

    internal static void Register()
    {
        RegisterChanges();
        // Pins are cleared before `map` is nulled, because `ClearPins` only removes pins from the
        // map while `map` is set.
        ClearPins();
        map = null;
        known.Clear();
        records.Clear();
        local.Clear();
        visible.Clear();
        scan.Clear();
        replies.Clear();
        nextRefresh = nextScan = nextQuery = 0f;
        sector = 1;
        scanning = false;
        ZRoutedRpc.instance.Register<long>(Query, Send);
        ZRoutedRpc.instance.Register<ZPackage>(Snapshot, Receive);
    }

    /// <summary>
    /// Host only. It starts a new sector pass at most every 18 seconds and advances it a step per
    /// call. It then refreshes `records` for every known id.
    /// </summary>
    private static void ReadHost(float now)
    {
        if (!scanning && now >= nextScan)
        {
            sector = 1;
            scanning = true;
        }

        if (scanning)
        {
            // Fills `scan` with this step's objects, advances `sector` by reference, and returns
            // true once the pass is finished.
            bool done = ZDOMan.instance.GetAllZDOsWithPrefabIterative("Ellavex_SagaCompanion", scan, ref sector);
            foreach (ZDO z in scan)
                if (z != null && z.IsValid())
                    known.Add(z.m_uid);
            scan.Clear();
            if (done)
            {
                scanning = false;
                nextScan = now + 18f;
                // Runs after each finished pass, so the state of departed peers is trimmed about
                // every 18 seconds.
                ForgetDisconnected();
            }
        }

        foreach (Companion c in Companion.All)
            if (c && c.Data != null)
                known.Add(c.Data.m_uid);

        remove.Clear();
        foreach (ZDOID id in known)
        {
            ZDO z = ZDOMan.instance.GetZDO(id);
            if (!Alive(z))
            {
                records.Remove(id);
                // Dead, spirit or falling companions whose object still exists stay in `known`, so
                // they are checked again and can reappear.
                if (z == null || !z.IsValid() || z.GetPrefab() != PrefabHash) remove.Add(id);
                continue;
            }

            // A fresh marker is built instead of editing `held`, so the instances already given to
            // subscribers stay as sent and the reference change signals an update.
            if (!records.TryGetValue(id, out Marker held) || Changed(held, z))
            {
                Marker m = new();
                m.Read(z);
                records[id] = m;
            }
        }
        // Removal is deferred because `known` cannot change while it is being enumerated.
        foreach (ZDOID id in remove)
            known.Remove(id);
    }

    private static void Send(long peer, long world)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || world != ZNet.instance.GetWorldUID()
            || ZNet.instance.GetPeer(peer) == null)
            return;

        // Each peer gets at most one snapshot per second.
        float now = Time.unscaledTime;
        if (replies.TryGetValue(peer, out float expires) && now < expires) return;
        replies[peer] = now + 1f;

        // Layout: world id, count, then for each owned companion its id, position, female flag,
        // name and namer. Wild markers are skipped, so the count is taken first.
        ZPackage package = new();
        int names = 0;
        foreach (Marker v in records.Values)
            if (!v.Wild) names++;
        package.Write(world);
        package.Write(names);
        foreach (KeyValuePair<ZDOID, Marker> kv in records)
        {
            Marker marker = kv.Value;
            if (marker.Wild) continue;
            package.Write(kv.Key);
            package.Write(marker.Position);
            package.Write(marker.Female);
            package.Write(marker.Name);
            package.Write(marker.NamedBy);
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(peer, Snapshot, package);
    }

    private static void Receive(long sender, ZPackage packet)
    {
        // Ignored while the changes protocol is active, on the host, or from anyone but the
        // server.
        if (WorldRules.MapChangesProtocol || !ZNet.instance || ZNet.instance.IsServer()
            || sender != ZNet.instance.GetServerPeer()?.m_uid) return;
        try
        {
            // A reply built for another world's ZDO identifiers describes creatures that may
            // not exist here at all.
            if (packet.ReadLong() != ZNet.instance.GetWorldUID()) return;
            int n = packet.ReadInt();
            // Each entry needs at least 34 bytes: id 12, position 12, bool 1, string length 1,
            // long 8. A count the remaining bytes cannot hold is rejected before allocation.
            if (n < 0 || n > (packet.Size() - packet.GetPos()) / 34) return;
            Dictionary<ZDOID, Marker> next = new(n);
            for (int i = 0; i < n; i++)
            {
                ZDOID id = packet.ReadZDOID();
                next[id] = new Marker
                {
                    Position = packet.ReadVector3(), Female = packet.ReadBool(),
                    Name = packet.ReadString(), NamedBy = packet.ReadLong()
                };
            }

            // Trailing bytes mean the layout did not match. The parsed data is only swapped in
            // after a full, exact read, so any failure leaves the old ledger untouched.
            if (packet.GetPos() != packet.Size()) return;
            records = next;
            // Makes the next `Update` redraw pins immediately.
            nextRefresh = 0f;
        }
        catch (System.Exception error) when (error is System.IO.IOException or System.FormatException or System.ArgumentException)
        {
            Error("Invalid companion map snapshot: " + error.Message);
        }
    }

    internal static void Update()
    {
        ZNet net = ZNet.instance;
        if (!net || !ZNetScene.instance || ZDOMan.instance == null || !WorldRules.Ready) return;

        float now = Time.unscaledTime;
        // Throttles all work to once every 0.25 unscaled seconds.
        if (now < nextRefresh) return;
        nextRefresh = now + 0.25f;
        if (net.IsServer()) ReadHost(now);

        Minimap current = Minimap.instance;
        // A new minimap instance makes the old pin handles useless.
        if (current != map) { ClearPins(); map = current; }
        if (!map || !Player.m_localPlayer) return;
        bool admin = AdminOverlay;
        UpdateMapScope(admin);

        // With portraits off and no admin overlay, pins are removed and no queries are sent.
        if (!MapPortraits.Value && !admin) { if (pins.Count > 0) ClearPins(); return; }
        if (!net.IsServer() && WorldRules.MapProtocol && now >= nextQuery)
        {
            ZNetPeer host = net.GetServerPeer();
            if (host != null)
            {
                // Requests go out at most every 3 seconds, through the changes protocol when the
                // world rules enable it, otherwise as a snapshot query.
                nextQuery = now + 3f;
                if (WorldRules.MapChangesProtocol) RequestChanges(host.m_uid, admin);
                else ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid, Query, net.GetWorldUID());
            }
        }

        // Merge the host's ledger with this client's own companions, which always win:
        // they are here, so they cannot be stale, and their position is the live one.
        visible.Clear();
        foreach (KeyValuePair<ZDOID, Marker> kv in records)
            if (!kv.Value.Wild || admin) visible.Add(kv.Key, kv.Value);
        foreach (Companion c in Companion.All)
        {
            if (!c || c.Data == null) continue;
            ZDO z = c.Data;
            // A loaded companion that fails the check is dropped even if the host's ledger still
            // lists it, since local data is current.
            if (!(admin ? Alive(z) : Eligible(z))) { visible.Remove(z.m_uid); continue; }

            if (!local.TryGetValue(z.m_uid, out Marker m)) local.Add(z.m_uid, m = new Marker());
            m.Read(z);
            // The transform position is the live one, rather than the last synced ZDO position.
            m.Position = c.transform.position;
            visible[z.m_uid] = m;
        }

        remove.Clear();
        // Local markers that no longer back a visible entry are discarded, for example after the
        // companion unloads.
        foreach (KeyValuePair<ZDOID, Marker> kv in local)
            if (!visible.ContainsKey(kv.Key) || !ReferenceEquals(visible[kv.Key], kv.Value)) remove.Add(kv.Key);
        foreach (ZDOID id in remove) local.Remove(id);

        remove.Clear();
        foreach (KeyValuePair<ZDOID, Minimap.PinData> kv in pins)
            if (!visible.ContainsKey(kv.Key)) remove.Add(kv.Key);
        foreach (ZDOID id in remove) { map.RemovePin(pins[id]); pins.Remove(id); }

        foreach (var (id, m) in visible)
        {
            if (!pins.TryGetValue(id, out Minimap.PinData pin))
                pins.Add(id, pin = map.AddPin(m.Position, Minimap.PinType.None, "", false, false));

            // Unrecruited companions get the rune pin, the others their portrait.
            Sprite icon = m.Wild ? WildPin() : Portrait(m.Female);
            // 0.0025 is 0.05 squared, so a move under 0.05 units with the same icon leaves the pin
            // alone and the map is not marked dirty.
            if (pin.m_icon == icon && (pin.m_pos - m.Position).sqrMagnitude <= 0.0025f) continue;
            pin.m_pos = m.Position;
            pin.m_icon = icon;
            // The icon element exists only once the minimap has drawn the pin; until then setting
            // `m_icon` is enough.
            if (pin.m_iconElement) pin.m_iconElement.sprite = icon;
            Dirty(map) = true;
        }
    }

    private static Sprite Portrait(bool female)
    {
        // Index 0 is male and 1 is female; each sprite is loaded once and then shared.
        int i = female ? 1 : 0;
        if (portraits[i]) return portraits[i];
        return portraits[i] = CompanionSprites.Load("Map", female ? "female" : "male");
    }

    private static void ClearPins()
    {
        if (map) foreach (Minimap.PinData p in pins.Values) map.RemovePin(p);
        pins.Clear();
        visible.Clear();
    }

    /// <summary>
    /// Null when the companion has no pin.
    /// </summary>
    internal static Minimap.PinData Pin(ZDOID id) => pins.TryGetValue(id, out Minimap.PinData pin) ? pin : null;

    internal static string HoverAt(Vector2 pointer)
    {
        // Returns the names under the pointer, sorted and joined by newlines, or an empty string
        // when the map is hidden or both features are off.
        if (!map || !Player.m_localPlayer || (!MapPortraits.Value && !AdminOverlay) || map.m_mode == Minimap.MapMode.None)
            return "";
        GameObject panel = map.m_mode == Minimap.MapMode.Large ? map.m_largeRoot : map.m_smallRoot;
        if (!panel.activeInHierarchy) return "";

        Canvas canvas = panel.GetComponentInParent<Canvas>();
        // A screen-space overlay canvas needs a null camera for the rectangle test.
        Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        hovered.Clear();
        foreach (KeyValuePair<ZDOID, Minimap.PinData> pin in pins)
        {
            RectTransform element = pin.Value.m_uiElement;
            if (element && element.gameObject.activeInHierarchy &&
                RectTransformUtility.RectangleContainsScreenPoint(element, pointer, camera) &&
                visible.TryGetValue(pin.Key, out Marker m))
                hovered.Add(m.Wild
                    ? string.Format(Text("{0} (non recruté)", "{0} (unrecruited)"), m.DisplayName)
                    : m.DisplayName);
        }

        // Sorting gives overlapping pins a steady order from frame to frame.
        hovered.Sort(System.StringComparer.CurrentCulture);
        return string.Join("\n", hovered);
    }

    /// <summary>
    /// Draws the names of the hovered companion pins in a box under the cursor.
    /// </summary>
    internal static void DrawHover()
    {
        // Drawn only on repaint, and on the small map only while the cursor is visible.
        if (Event.current.type != EventType.Repaint || pins.Count == 0 || !map ||
            map.m_mode != Minimap.MapMode.Large && !Cursor.visible) return;

        Vector2 pointer = ZInput.pointerPosition;
        string label = HoverAt(pointer);
        if (label.Length == 0) return;

        // Scales with screen height against 900 pixels: at 1080 the scale is 1.2 and the font 18.
        float scale = Mathf.Clamp(Screen.height / 900f, 0.8f, 2.4f);
        tooltip ??= new GUIStyle(GUI.skin.box) { richText = false, wordWrap = false, alignment = TextAnchor.MiddleLeft };
        tooltip.font = Words.InterfaceFont();
        tooltip.fontSize = Mathf.RoundToInt(15 * scale);
        tooltip.normal.textColor = Color.white;
        GUIContent content = new(label);
        Vector2 size = tooltip.CalcSize(content) + new Vector2(10, 4) * scale;
        float x = Mathf.Clamp(pointer.x + 12 * scale, 0, Mathf.Max(0, Screen.width - size.x));
        // GUI y runs down from the top while the pointer's runs up, hence the flip. Example:
        // pointer y 100 on a 1080 screen at scale 1.2 gives 996.8, then the box is clamped onto
        // the screen.
        float y = Mathf.Clamp(Screen.height - pointer.y + 14 * scale, 0, Mathf.Max(0, Screen.height - size.y));
        GUI.Box(new Rect(x, y, size.x, size.y), content, tooltip);
    }

    /// <summary>Admin-only overlay that also shows unrecruited companions.</summary>
    internal static bool AdminOverlay => WorldRules.MapChangesProtocol && WorldRules.TravelAdmin && AdminMap.Value;

    private static void RegisterChanges()
    {
        subscribers.Clear();
        previousWild = false;
        // Generation starts at 1, and `applied` at -1 so the first reply is a full one.
        generation = 1;
        applied = -1;
        ZRoutedRpc.instance.Register<ZPackage>(ChangesQuery, SendChanges);
        ZRoutedRpc.instance.Register<ZPackage>(ChangesReply, ReceiveChanges);
    }

    /// <summary>
    /// Toggling the overlay bumps the generation, so replies for the old scope are dropped, and
    /// asks at once for a full set. A client clears `records` because they were built for the other
    /// scope.
    /// </summary>
    private static void UpdateMapScope(bool wild)
    {
        if (previousWild == wild) return;
        previousWild = wild;
        generation++;
        applied = -1;
        nextQuery = 0f;
        if (!ZNet.instance.IsServer()) records.Clear();
    }

    /// <summary>
    /// Mirrors `Read`. Moves within 0.25 units (0.0625 squared) do not count, which keeps marker
    /// churn and change traffic down.
    /// </summary>
    private static bool Changed(Marker m, ZDO z) => (m.Position - z.GetPosition()).sqrMagnitude > 0.0625f
        || m.Wild != (z.GetLong("zsf_owner") == 0)
        || m.Female != (Companion.BodyModel(z) == 1)
        || m.Name != Companion.StoredName(z)
        || m.NamedBy != (z.GetString("zsf_called").Length == 0 ? 0 : z.GetLong("zsf_namedBy"));

    private static void RequestChanges(long peer, bool wild)
    {
        // Layout: world long 8, generation 4, applied 4, bool 1, which is the 17 bytes
        // `SendChanges` checks.
        ZPackage package = new();
        package.Write(ZNet.instance.GetWorldUID());
        package.Write(generation);
        package.Write(applied);
        package.Write(wild);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, ChangesQuery, package);
    }

    private static void ForgetDisconnected()
    {
        disconnected.Clear();
        foreach (long subscriber in subscribers.Keys)
            if (ZNet.instance.GetPeer(subscriber) == null) disconnected.Add(subscriber);
        foreach (long subscriber in disconnected)
        {
            subscribers.Remove(subscriber);
            replies.Remove(subscriber);
        }
    }

    private static void SendChanges(long sender, ZPackage request)
    {
        ZNet net = ZNet.instance;
        if (!net || !net.IsServer() || net.GetPeer(sender) == null || request.Size() != 17) return;
        long world = request.ReadLong();
        if (world != net.GetWorldUID()) return;
        int peerGeneration = request.ReadInt(), peerPrevious = request.ReadInt();
        bool admin = WorldRules.IsTravelAdmin(sender);
        // Unrecruited companions are sent only when the client asks for them and the host knows it
        // as a travel admin.
        bool wild = request.ReadBool() && admin;

        if (!subscribers.TryGetValue(sender, out Subscription subscription))
            subscribers.Add(sender, subscription = new Subscription());
        // At most one answer per second per client; extra requests are dropped and the client
        // retries on its 3-second timer.
        if (Time.unscaledTime < subscription.Next) return;
        subscription.Next = Time.unscaledTime + 1f;

        // `Sent` is updated as soon as a reply leaves, so a client whose applied sequence differs
        // gets everything again. Example: host at 5 and client at 4 after losing reply 5 gives a
        // full set.
        bool full = peerPrevious != subscription.Sequence || wild != subscription.Wild;
        changed.Clear();
        removed.Clear();
        foreach (KeyValuePair<ZDOID, Marker> kv in records)
        {
            if (kv.Value.Wild && !wild) continue;
            // A new reference means `ReadHost` replaced the marker since it was last sent.
            if (full || !subscription.Sent.TryGetValue(kv.Key, out Marker old) || !ReferenceEquals(old, kv.Value))
                changed.Add(kv);
        }
        if (!full) foreach (ZDOID id in subscription.Sent.Keys)
            if (!records.TryGetValue(id, out Marker m) || m.Wild && !wild) removed.Add(id);
        if (full) subscription.Sent.Clear();
        foreach (KeyValuePair<ZDOID, Marker> kv in changed) subscription.Sent[kv.Key] = kv.Value;
        foreach (ZDOID id in removed) subscription.Sent.Remove(id);
        subscription.Wild = wild;

        // The world, generation and previous sequence are echoed so the client can match the reply
        // to its state.
        ZPackage package = new();
        package.Write(world);
        package.Write(peerGeneration);
        package.Write(peerPrevious);
        package.Write(++subscription.Sequence);
        package.Write(admin);
        package.Write(full);
        package.Write(changed.Count);
        foreach (var kv in changed)
        {
            Marker m = kv.Value;
            package.Write(kv.Key);
            package.Write(m.Position);
            package.Write(m.Female);
            package.Write(m.Wild);
            package.Write(m.Name);
            package.Write(m.NamedBy);
        }
        package.Write(removed.Count);
        foreach (ZDOID id in removed) package.Write(id);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ChangesReply, package);
    }

    private static void ReceiveChanges(long sender, ZPackage packet)
    {
        ZNet net = ZNet.instance;
        if (!net || net.IsServer() || sender != net.GetServerPeer()?.m_uid || !WorldRules.MapChangesProtocol) return;
        try
        {
            // Replies for another world or an older scope generation are dropped.
            if (packet.ReadLong() != net.GetWorldUID() || packet.ReadInt() != generation) return;
            int previous = packet.ReadInt(), sequence = packet.ReadInt();
            bool admin = packet.ReadBool(), full = packet.ReadBool();
            // Only a reply built on what this client last applied is used. Otherwise the next
            // request still carries the old value and the host answers with a full set.
            if (previous != applied) return;
            int n = packet.ReadInt();
            // Same minimum as a snapshot entry plus the wild bool: 35 bytes.
            if (n < 0 || n > (packet.Size() - packet.GetPos()) / 35) return;
            changed.Clear();
            removed.Clear();
            for (int i = 0; i < n; i++)
            {
                ZDOID id = packet.ReadZDOID();
                Marker m = new() { Position = packet.ReadVector3(), Female = packet.ReadBool(), Wild = packet.ReadBool(),
                    Name = packet.ReadString(), NamedBy = packet.ReadLong() };
                // A wild entry the client did not opt into discards the whole packet.
                if (m.Wild && (!admin || !AdminOverlay)) return;
                changed.Add(new KeyValuePair<ZDOID, Marker>(id, m));
            }
            int r = packet.ReadInt();
            // Each removed id takes 12 bytes.
            if (r < 0 || r > (packet.Size() - packet.GetPos()) / 12) return;
            for (int i = 0; i < r; i++) removed.Add(packet.ReadZDOID());
            if (packet.GetPos() != packet.Size()) return;
            // The host's admin verdict is stored and feeds `AdminOverlay`.
            WorldRules.TravelAdmin = admin;
            if (full) records.Clear();
            foreach (KeyValuePair<ZDOID, Marker> kv in changed) records[kv.Key] = kv.Value;
            foreach (ZDOID id in removed) records.Remove(id);
            applied = sequence;
            nextRefresh = 0f;
        }
        catch (System.Exception error) when (error is System.IO.IOException or System.FormatException or System.ArgumentException)
        {
            Error("Invalid companion map update: " + error.Message);
        }
    }

    /// <summary>
    /// Builds the 64×64 rune sprite once. `radius` is the diamond distance from the centre: beyond
    /// 26 the border is dark, and alpha fades to 0 at 31.5. Example: pixel (31,31) has radius 1 and
    /// falls in the dark bar, fully opaque.
    /// </summary>
    private static Sprite WildPin()
    {
        if (wildPin) return wildPin;
        Texture2D texture = new(64, 64, TextureFormat.RGBA32, true) { name = "VikingCompanions.Wild", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        Color32[] pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float horizontal = Mathf.Abs(x - 31.5f), vertical = Mathf.Abs(y - 31.5f), radius = horizontal + vertical;
                bool rune = horizontal < 2.5f && vertical < 10f || Mathf.Abs(horizontal + vertical - 11f) < 2.1f && y > 31;
                Color color = radius > 26f || rune ? new Color(.19f, .10f, .025f) : new Color(1f, .77f, .19f);
                color.a = Mathf.Clamp01(31.5f - radius);
                pixels[y * 64 + x] = color;
            }
        // Uploads the pixels with mipmaps and drops the readable CPU copy.
        texture.SetPixels32(pixels); texture.Apply(true, true);
        wildPin = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100); wildPin.name = texture.name;
        return wildPin;
    }

    /// <summary>Known companions that are currently dead.</summary>
    internal static IEnumerable<ZDO> Fallen()
    {
        // Loaded companions are added first, so companions not yet reached by a scan are included
        // too.
        foreach (Companion c in Companion.All)
            if (c && c.Data != null)
                known.Add(c.Data.m_uid);
        foreach (ZDOID id in known)
        {
            ZDO z = ZDOMan.instance.GetZDO(id);
            // The spirit flag marks a fallen companion here; the result is produced lazily while
            // the caller enumerates.
            if (z != null && z.IsValid() && z.GetPrefab() == PrefabHash && z.GetBool("zsf_spirit"))
                yield return z;
        }
    }

    /// <summary>
    /// When the game clears its own pins, the held handles are dropped and the next update re-adds
    /// every pin.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "ClearPins")]
    private static class NativeReset
    {
        private static void Postfix(Minimap __instance)
        {
            if (__instance == map) { pins.Clear(); nextRefresh = 0f; }
        }
    }
}
