/*
 * Holds the companion rules for the current world in static fields and keeps them in step between
 * host and clients. A Harmony postfix on ZNetScene.Awake resets every field to its default,
 * registers the other subsystems and the routed RPCs, and on the server loads the values from
 * configuration. Each call to RequestIfNeeded publishes the local follow preference and, on a
 * client that is not yet Ready, queries the server at most every three seconds. The server answers
 * either with Packet, which the ZSF_Rules3 handler and ReadInventoryRules decode in the same field
 * order, or with the shorter ZSF_Settings reply. When ConfigChanged is set, the server reloads its
 * configuration and pushes the new values to every peer.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class WorldRules
{
    /// <summary>
    /// StartWorld restores these initial values at each scene start. A client keeps any value that
    /// the server's packet does not carry.
    /// </summary>
    internal static int RecruitRations = 10;
    internal static bool SettlementProtocol, RationProtocol, Ready;
    internal static int ResettlementMinutes = 30, SettlementRadius = SettlementPopulation.DefaultRadius;
    internal static bool AllowPickup = true, AllowPersonalFollow = true;
    internal static int PackColumns = CompanionSlots.DefaultColumns, PackRows = CompanionSlots.DefaultRows;
    internal static bool DietProtocol, InventoryProtocol, MapProtocol, MapChangesProtocol;
    internal static float GroundAccuracy = 80f, FlyingAccuracy = 95f;
    internal static float GreetingDelay = 300f, IdleDelay, WarChance;
    internal static bool CampDanceProtocol;
    internal static int CampRestSeconds = 120, SongDancePercent;
    internal static float ToastDelay, ChantRadius = TankardSongs.DefaultRadius;
    internal static bool ChantProtocol, Beds, Boarding, TravelAdmin, PortalProtocol, FollowPortals, FreePortalCargo;
    /// <summary>
    /// Hire is the Meadows recruitment price. Both server replies carry only this single value, and
    /// the client applies it to every region through RecruitmentPrices.UseUniform; other regional
    /// prices travel separately through WriteAdditional.
    /// </summary>
    internal static int Hire => RecruitmentPrices.Meadows;
    internal static int Recall;
    internal static float Radius, Chance, NorthFrequency = 20f;
    internal static float OwnerProximity = 30f, Spacing = 60f, PlainsBorder = 48f;
    /// <summary>
    /// Flee and Recover hold fractions, because ReadHost divides the configured percentages by 100.
    /// </summary>
    internal static float Follow = 18f, Flee = CompanionRules.FleeAt, Recover = CompanionRules.RecoverAt, Melee = CombatTactics.DrawSteel, Ranged = CombatTactics.TakeAim;
    /// <summary>
    /// Server-side set of the peer ids that sent ZSF_Query3. Config pushes send these peers the
    /// full packet and every other peer only the four-value ZSF_Settings reply. The set is cleared
    /// at each world start.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<long> updatedPeers = new();
    /// <summary>
    /// RequestIfNeeded reads and clears this flag. It is declared volatile so that a write from
    /// another thread is seen there.
    /// </summary>
    internal static volatile bool ConfigChanged;
    /// <summary>
    /// True once the full rule packet has been applied, or on the server. It stops a late
    /// ZSF_Settings reply from overwriting the fuller values.
    /// </summary>
    private static bool extended;
    /// <summary>
    /// publishedPlayer, playerView and lastPreference record which player object and which follow
    /// preference were last written to the ZDO, so the write repeats only when one of them changes.
    /// A lastPreference of -1 marks that nothing has been published.
    /// </summary>
    private static Player publishedPlayer;
    private static ZNetView playerView;
    /// <summary>
    /// nextRequest is the unscaled time before which RequestIfNeeded sends no further queries.
    /// </summary>
    private static float lastPreference = -1f, nextRequest;
    /// <summary>
    /// Stable hash of the ZDO key that holds this player's preferred follow radius. The value
    /// written is 0 when personal follow cannot be chosen.
    /// </summary>
    internal static readonly int PreferenceKey = "zsf_preferredFollow".GetStableHashCode();
    /// <summary>
    /// True when the server rule allows personal follow, or when this instance is itself a
    /// non-dedicated server for which IsOpenServer is false. In that case the local choice applies
    /// whatever AllowPersonalFollow says.
    /// </summary>
    internal static bool CanChooseFollow => AllowPersonalFollow || ZNet.instance && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated() && !ZNet.IsOpenServer();
    /// <summary>
    /// Resets every static before registering handlers, so values from a previous world or server
    /// cannot leak into this one.
    /// </summary>
    [HarmonyPostfix]
    private static void StartWorld()
    {
        AccessoryProgression.Reset();
        NearbyCharacters.Reset();
        CampRules.Reset();
        CompanionNames.Register();
        SkyRemarks.Register();
        SettlementProtocol = false;
        ResettlementMinutes = 30;
        SettlementRadius = SettlementPopulation.DefaultRadius;
        CampDanceProtocol = false;
        CampRestSeconds = 120;
        SongDancePercent = 0;
        SeafarerRules.Bind();
        RecruitmentPrices.UseUniform(150);
        FlankCalls.Register();
        GuardianQuests.Register();
        Ready = InventoryProtocol = false;
        RecruitRations = 10;
        RationProtocol = false;
        PackColumns = CompanionSlots.DefaultColumns;
        PackRows = CompanionSlots.DefaultRows;
        AllowPickup = AllowPersonalFollow = true; MapProtocol = MapChangesProtocol = DietProtocol = false;
        GroundAccuracy = 80f;
        FlyingAccuracy = 95f;
        GreetingDelay = 300f;
        ChantProtocol = false;
        ChantRadius = TankardSongs.DefaultRadius;
        ToastDelay = IdleDelay = WarChance = 0f;
        // Clone gives each group its own copy of its defaults, so later changes to Rates cannot
        // alter Defaults.
        foreach (var group in RegionalKit.Groups) group.Rates = (int[])group.Defaults.Clone();
        extended = TravelAdmin = Boarding = Beds = FreePortalCargo = FollowPortals = PortalProtocol = false;
        updatedPeers.Clear();
        OwnerProximity = 30f;
        Spacing = 60f;
        PlainsBorder = 48f;
        NorthFrequency = 20f;
        Follow = 18f;
        Flee = CompanionRules.FleeAt;
        Recover = CompanionRules.RecoverAt;
        Melee = CombatTactics.DrawSteel;
        Ranged = CombatTactics.TakeAim;
        publishedPlayer = null;
        playerView = null;
        lastPreference = -1f;
        nextRequest = 0f;
        GroundPickupSettings.Register();
        ServerSettings.Register();
        CompanionSpawner.Register();
        CompanionBeds.Register();
        RecallPrices.Read(null);
        SpiritShrine.Register();
        CompanionTravel.Register();
        CampChest.Register();
        PlayerMeals.Register();
        CompanionMap.Register();
        TankardSongs.Register();
        PotionToast.Register();
        var rpc = ZRoutedRpc.instance;
        // Only the server answers. Recording the sender means later config pushes send that peer
        // the full packet instead of the four-value reply.
        rpc.Register("ZSF_Query3", new Action<long>(sender =>
        {
            if (!ZNet.instance.IsServer()) return;
            updatedPeers.Add(sender);
            rpc.InvokeRoutedRPC(sender, "ZSF_Rules3", Packet());
        }));
        rpc.Register<ZPackage>("ZSF_Rules3", (sender, packet) =>
        {
            // Accepted only on a client, and only when the sender is the server peer. The first
            // nine values are always read; ReadInt gives the Hire price.
            if (ZNet.instance.IsServer() || sender != ZNet.instance.GetServerPeer()?.m_uid) return;
            RecruitmentPrices.UseUniform(packet.ReadInt()); Recall = packet.ReadInt(); Radius = packet.ReadSingle(); Chance = packet.ReadSingle();
            Follow = packet.ReadSingle(); Flee = packet.ReadSingle(); Recover = packet.ReadSingle(); Melee = packet.ReadSingle(); Ranged = packet.ReadSingle();
            // Each later segment is read only if enough bytes remain (4 per float or int, 1 per
            // bool). A shorter packet therefore leaves the remaining fields at the defaults
            // StartWorld set.
            if (packet.Size()-packet.GetPos()>=8){OwnerProximity=packet.ReadSingle();Spacing=packet.ReadSingle();}
            if (packet.Size()-packet.GetPos()>=4)PlainsBorder=packet.ReadSingle();
            if (packet.Size()-packet.GetPos()>=2){Beds=packet.ReadBool();Boarding=packet.ReadBool();}
            if (packet.Size()-packet.GetPos()>=4)NorthFrequency=packet.ReadSingle();
            // The two accuracy values show that the sender writes the diet fields, so DietProtocol
            // is set together with them.
            if (packet.Size()-packet.GetPos()>=8){GroundAccuracy=packet.ReadSingle();FlyingAccuracy=packet.ReadSingle();DietProtocol=true;}
            // Packet writes a constant true here. Reading it sets MapProtocol, while an exhausted
            // packet yields false.
            MapProtocol=packet.Size()>packet.GetPos()&&packet.ReadBool();
            // Received values are clamped; for example, a greeting delay of 30 becomes 60 and one
            // of 5000 becomes 1800. Only clients apply these clamps, because the server uses its
            // config values directly.
            if (packet.Size()-packet.GetPos()>=4) GreetingDelay=Mathf.Clamp(packet.ReadSingle(),60f,1800f);
            if (packet.Size()-packet.GetPos()>=4) {ChantRadius=Mathf.Clamp(packet.ReadSingle(),0f,32f);ChantProtocol=true;}
            if (packet.Size()-packet.GetPos()>=4) ToastDelay=Mathf.Clamp(packet.ReadSingle(),10f,180f);
            if (packet.Size()-packet.GetPos()>=4) IdleDelay=Mathf.Clamp(packet.ReadSingle(),0f,600f);
            // Unlike the lines above, a missing war chance sets WarChance to 0 instead of keeping
            // its current value.
            WarChance=packet.Size()-packet.GetPos()>=4?Mathf.Clamp(packet.ReadSingle(),0f,100f):0f;
            foreach (var group in RegionalKit.Groups)
            {
                // Groups are read in RegionalKit.Groups order, which matches Packet. The loop
                // stops at the first group whose ints do not all fit, leaving that group and all
                // later ones unchanged. A group whose values fail Valid still consumes its bytes,
                // which keeps later groups aligned, but it keeps its current rates.
                if (packet.Size()-packet.GetPos()<group.Kits.Length*4)break;
                var values=new int[group.Kits.Length];for(int value=0;value<values.Length;value++)values[value]=packet.ReadInt();
                if(group.Valid(values))group.Rates=values;
            }
            // The constant true written by Packet marks GroundPickupSettings as supported. It must
            // be consumed before ReadInventoryRules runs.
            GroundPickupSettings.Supported=packet.Size()>packet.GetPos()&&packet.ReadBool();ReadInventoryRules(packet);
            // Ready stops RequestIfNeeded from querying again, and extended blocks the shorter
            // legacy reply.
            extended = Ready = true;
            ApplyChance();
        });
        // Tells the asking peer whether its host name is on the server's admin list. Clients
        // accept the answer only from the server peer.
        rpc.Register("ZVC_TravelAdminQuery",new Action<long>(sender=>{if(ZNet.instance.IsServer())rpc.InvokeRoutedRPC(sender,"ZVC_TravelAdmin",IsTravelAdmin(sender));}));
        rpc.Register<bool>("ZVC_TravelAdmin",(sender,allowed)=>{if(!ZNet.instance.IsServer()&&sender==ZNet.instance.GetServerPeer()?.m_uid)TravelAdmin=allowed;});
        // Runs only on the server, because IsTravelAdmin is false elsewhere. It expects a biome
        // int followed by exactly one int per kit in that biome's group; any other length, or an
        // unknown biome, is dropped before group.Save.
        rpc.Register<ZPackage>("ZVC_VariantRates29",(sender,payload)=>{if(!IsTravelAdmin(sender)||payload.Size()<4)return;var group=RegionalKit.Group((Heightmap.Biome)payload.ReadInt());if(group==null||payload.Size()-payload.GetPos()!=group.Kits.Length*4)return;var values=new int[group.Kits.Length];for(int value=0;value<values.Length;value++)values[value]=payload.ReadInt();group.Save(values);});
        // A travel change from an admin goes through SetTravelRules, which on the server writes
        // the config entries and reloads them.
        rpc.Register<bool,bool>("ZVC_TravelRules",(sender,beds,boarding)=>{if(IsTravelAdmin(sender))SetTravelRules(beds,boarding);});
        rpc.Register("ZSF_SettingsQuery", new Action<long>(sender =>
        {
            if (ZNet.instance.IsServer()) rpc.InvokeRoutedRPC(sender, "ZSF_Settings", Hire, Recall, Radius, Chance);
        }));
        // Short reply carrying only hire price, recall, radius and chance. It is ignored once
        // extended is set, so it can make a client Ready without a full reply but never overwrites
        // one.
        rpc.Register<int, int, float, float>("ZSF_Settings",
            (sender, hire, recall, radius, chance) =>
            {
                if (extended || ZNet.instance.IsServer() ||
                    sender != ZNet.instance.GetServerPeer()?.m_uid) return;
                RecruitmentPrices.UseUniform(hire);
                Recall = recall;
                Radius = radius;
                Chance = chance;
                Ready = true;
                ApplyChance();
            });
        // The server is its own authority: it loads config directly and sets every protocol flag
        // and Ready without sending any query.
        if (ZNet.instance.IsServer()) { ReadHost(); InventoryProtocol=ChantProtocol=MapProtocol=MapChangesProtocol=Ready=extended=true; }
    }
    /// <summary>
    /// Copies the server's configuration into the statics that Packet sends. It runs at world
    /// start, on each config change and after SetTravelRules.
    /// </summary>
    private static void ReadHost()
    {
        CampRules.ReadHost();
        SettlementProtocol=true;
        ResettlementMinutes=Plugin.ResettlementMinutes.Value;
        SettlementRadius=Plugin.SettlementRadius.Value;
        CompanionNames.Supported=true;
        CompanionNames.RepeatWeight=Plugin.RecentNameWeight.Value;
        CompanionNames.RecoveryDays=Plugin.NameRecoveryDays.Value;
        CampDanceProtocol=true;
        CampRestSeconds=Plugin.CampRestMinimum.Value;
        SongDancePercent=Plugin.SingingDanceChance.Value;
        RecruitmentPrices.ReadHost();
        RecallPrices.ReadHost();
        foreach(var group in RegionalKit.Groups)group.ReadConfig();
        RecruitRations=Plugin.RecruitRations.Value;
        RationProtocol=true;
        PackColumns=Plugin.PackColumns.Value;
        PackRows=Plugin.PackRows.Value;
        AllowPickup=Plugin.AllowPickup.Value;
        AllowPersonalFollow=Plugin.AllowPersonalFollow.Value;
        Beds=Plugin.BedRespawn.Value;
        Boarding=Plugin.BoatTravel.Value;
        TravelAdmin=PortalProtocol=true;
        FollowPortals=Plugin.FollowPortals.Value;
        FreePortalCargo=Plugin.FreePortalCargo.Value;
        OwnerProximity=Plugin.OwnerRange.Value;
        Spacing=Plugin.WildSpacing.Value;
        PlainsBorder=Plugin.PlainsBorderRange.Value;
        Recall=Plugin.Recall.Value;
        Radius=Plugin.GuardRadius.Value;
        Chance=Plugin.SpawnChance.Value;
        NorthFrequency=Plugin.NorthFrequency.Value;
        GreetingDelay=Plugin.GreetingInterval.Value;
        IdleDelay=Plugin.IdleGestureInterval.Value;
        WarChance=Plugin.BattleCryChance.Value;
        ChantRadius=Plugin.ChantRadius.Value;
        ToastDelay=Plugin.ToastInterval.Value;
        GroundAccuracy=Plugin.GroundAccuracy.Value;
        FlyingAccuracy=Plugin.FlyingAccuracy.Value;
        DietProtocol=true;
        Follow = EscortRules.Radius(Plugin.FollowLimit.Value, 0f);
        Flee = Plugin.FleePercent.Value / 100f;
        // Keeps Recover strictly above Flee. For example, FleePercent 30 and RecoverPercent 20
        // give Flee 0.3 and Recover max(0.2, 0.31) = 0.31.
        Recover = Mathf.Max(Plugin.RecoverPercent.Value / 100f, Flee + 0.01f);
        Melee = Plugin.MeleeDistance.Value;
        // Keeps Ranged at least one unit beyond Melee. For example, Melee 4 and Ranged 3 give
        // Ranged 5.
        Ranged = Mathf.Max(Plugin.RangedDistance.Value, Melee + 1f);
    }
    /// <summary>
    /// This field order is the wire format read by the ZSF_Rules3 handler and then by
    /// ReadInventoryRules. Any change must be made in the same place on both sides. Fields added at
    /// the end still let a reader that stops at a byte check parse the front of the packet.
    /// </summary>
    internal static ZPackage Packet()
    {
        var packet = new ZPackage();
        packet.Write(Hire);
        packet.Write(Recall);
        packet.Write(Radius);
        packet.Write(Chance);
        packet.Write(Follow);
        packet.Write(Flee);
        packet.Write(Recover);
        packet.Write(Melee);
        packet.Write(Ranged);
        packet.Write(OwnerProximity);
        packet.Write(Spacing);
        packet.Write(PlainsBorder);
        packet.Write(Beds);
        packet.Write(Boarding);
        packet.Write(NorthFrequency);
        packet.Write(GroundAccuracy);
        packet.Write(FlyingAccuracy);
        // Constant marker that the reader consumes as MapProtocol.
        packet.Write(true);
        packet.Write(GreetingDelay);
        packet.Write(ChantRadius);
        packet.Write(ToastDelay);
        packet.Write(IdleDelay);packet.Write(WarChance);
        // Writes one int per rate for every group, in Groups order.
        foreach (var group in RegionalKit.Groups) foreach (int rate in group.Rates)packet.Write(rate);
        // The first true is the ground-pickup marker, and the last true is read back as
        // MapChangesProtocol.
        packet.Write(true);packet.Write(PackColumns);packet.Write(PackRows);packet.Write(AllowPickup);packet.Write(AllowPersonalFollow);packet.Write(RecruitRations);packet.Write(true);
        CampRules.Write(packet);
        RecruitmentPrices.WriteAdditional(packet);
        packet.Write(CampRules.Villages);packet.Write(FollowPortals);packet.Write(FreePortalCargo);
        RecallPrices.Write(packet);packet.Write(CampRestSeconds);packet.Write(SongDancePercent);packet.Write(CompanionNames.RepeatWeight);packet.Write(CompanionNames.RecoveryDays);
        packet.Write(ResettlementMinutes);packet.Write(SettlementRadius);
        return packet;
    }
    /// <summary>
    /// Decodes the packet tail after the ground-pickup marker. Each step sets a protocol flag from
    /// the remaining byte count and falls back to a default when the bytes are absent, so the flags
    /// record which segments the host sent.
    /// </summary>
    internal static void ReadInventoryRules(ZPackage packet)
    {
        // Nine bytes cover the two ints and one bool that must all be present for the inventory
        // segment.
        InventoryProtocol = packet.Size() - packet.GetPos() >= 9;
        PackColumns = InventoryProtocol ? Mathf.Clamp(packet.ReadInt(), 1, CompanionSlots.MaxColumns) : CompanionSlots.DefaultColumns;
        PackRows = InventoryProtocol ? Mathf.Clamp(packet.ReadInt(), 1, CompanionSlots.MaxRows) : CompanionSlots.DefaultRows;
        AllowPickup = !InventoryProtocol || packet.ReadBool();
        // Personal follow is read only if a byte remains; otherwise it stays allowed.
        AllowPersonalFollow = !InventoryProtocol || packet.GetPos() >= packet.Size() || packet.ReadBool();
        RationProtocol = packet.Size() - packet.GetPos() >= 4;
        // Rations are clamped to 1–50, so a received 0 becomes 1.
        RecruitRations = RationProtocol ? Mathf.Clamp(packet.ReadInt(), 1, 50) : 10;
        MapChangesProtocol = packet.GetPos() < packet.Size() && packet.ReadBool();
        CampRules.Read(packet);
        // The additional regional prices are read only when CampRules found its own segment.
        // Reading them otherwise would misalign every later field.
        if (CampRules.Supported) RecruitmentPrices.ReadAdditional(packet);
        // Village and portal settings are read only when regional prices were read and bytes
        // remain. Each later segment depends on the previous ones through these flags.
        CampRules.VillageSetting = RecruitmentPrices.Regional && packet.GetPos() < packet.Size();
        CampRules.Villages = CampRules.VillageSetting && packet.ReadBool();
        PortalProtocol = CampRules.VillageSetting && packet.Size() - packet.GetPos() >= 2;
        FollowPortals = PortalProtocol && packet.ReadBool();
        FreePortalCargo = PortalProtocol && packet.ReadBool();
        RecallPrices.Read(packet);
        CampDanceProtocol = packet.Size() - packet.GetPos() >= 8;
        CampRestSeconds = CampDanceProtocol ? Mathf.Clamp(packet.ReadInt(), 30, 600) : 120;
        SongDancePercent = CampDanceProtocol ? Mathf.Clamp(packet.ReadInt(), 0, 100) : 0;
        CompanionNames.Supported = packet.Size() - packet.GetPos() >= 8;
        CompanionNames.RepeatWeight = CompanionNames.Supported ? Mathf.Clamp(packet.ReadInt(), 1, 100) : CompanionNames.DefaultWeight;
        CompanionNames.RecoveryDays = CompanionNames.Supported ? Mathf.Clamp(packet.ReadInt(), 1, 30) : CompanionNames.DefaultDays;
        SettlementProtocol = packet.Size() - packet.GetPos() >= 8;
        ResettlementMinutes = SettlementProtocol ? Mathf.Clamp(packet.ReadInt(), SettlementPopulation.MinimumMinutes, SettlementPopulation.MaximumMinutes) : 30;
        // The radius is clamped to 80–400, so a received 50 becomes 80.
        SettlementRadius = SettlementProtocol ? Mathf.Clamp(packet.ReadInt(), 80, 400) : SettlementPopulation.DefaultRadius;
    }
    /// <summary>
    /// Does upkeep on each call: publishes ground-pickup settings and the quest map, writes the
    /// local player's follow preference, applies config changes on the server, and on clients
    /// retries the rule queries.
    /// </summary>
    internal static void RequestIfNeeded()
    {
        if (!ZNetScene.instance || !ZNet.instance) return;
        GroundPickupSettings.Publish();
        QuestMap.Update();
        var player = Player.m_localPlayer;
        // Publishes 0 instead of the configured personal radius when personal follow is not
        // allowed.
        float preference = CanChooseFollow ? Plugin.PersonalRadius.Value : 0f;
        if (player && (publishedPlayer != player || !playerView || lastPreference != preference))
        {
            publishedPlayer = player;
            playerView = player.GetComponent<ZNetView>();
            // Only the owner of the player's ZNetView writes its ZDO. Otherwise lastPreference is
            // reset to -1 to mark the preference as unpublished.
            if (playerView && playerView.IsValid() && playerView.IsOwner())
            {
                lastPreference = preference;
                // The ZDO is written only when the stored value differs from the new one.
                if (playerView.GetZDO().GetFloat(PreferenceKey) != lastPreference)
                    playerView.GetZDO().Set(PreferenceKey, lastPreference);
            }
            else lastPreference = -1f;
        }
        if (ConfigChanged)
        {
            ConfigChanged = false;
            // Only a Ready server reloads. ConfigChanged has already been cleared, so a change
            // seen on a client or before Ready is not retried.
            if (Ready && ZNet.instance.IsServer())
            {
                ReadHost();
                ApplyChance();
                // Each peer gets the reply format it asked for: the full packet for peers in
                // updatedPeers and the four values for the rest.
                foreach (var peer in ZNet.instance.GetPeers())
                    if (updatedPeers.Contains(peer.m_uid)) ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ZSF_Rules3", Packet());
                    else ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ZSF_Settings", Hire, Recall, Radius, Chance);
            }
        }
        // Querying stops once Ready. The server sets Ready in StartWorld, so it never sends these
        // queries.
        if (Ready || !ZNetScene.instance || ZRoutedRpc.instance == null || !Player.m_localPlayer || Time.unscaledTime < nextRequest) return;
        // Allows at most one round of queries every 3 seconds of unscaled time, so a changed
        // timescale does not slow the retries.
        nextRequest = Time.unscaledTime + 3f;
        // No target peer is given, and only a server answers because each handler checks IsServer.
        // All three queries go out, so the server replies in whichever formats it handles.
        ZRoutedRpc.instance.InvokeRoutedRPC("ZSF_Query3");
        ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_TravelAdminQuery");
        ZRoutedRpc.instance.InvokeRoutedRPC("ZSF_SettingsQuery");
    }

    /// <summary>
    /// False on clients and for unknown senders. On the server it is true when the sender's socket
    /// host name is on the admin list.
    /// </summary>
    internal static bool IsTravelAdmin(long sender) => ZNet.instance.IsServer()&&ZNet.instance.GetPeer(sender) is {} peer&&ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
    /// <summary>
    /// On the server this writes the two config entries and reloads them. A client forwards the
    /// request only if the server reported it as a travel admin; otherwise the call does nothing.
    /// </summary>
    internal static void SetTravelRules(bool beds, bool boarding)
    {
        if(ZNet.instance.IsServer()){Plugin.BedRespawn.Value=beds;Plugin.BoatTravel.Value=boarding;ReadHost();return;}
        if(TravelAdmin)ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_TravelRules",beds,boarding);
    }
    /// <summary>
    /// Does nothing until the rules are Ready, the caller is a travel admin and Valid accepts the
    /// values. The server saves the values directly, while a client sends the biome and values in
    /// the layout ZVC_VariantRates29 expects.
    /// </summary>
    internal static void SetVariantRates(VariantGroup group,int[] values)
    {
        if(!Ready||!TravelAdmin||!group.Valid(values))return;
        if(ZNet.instance.IsServer()){group.Save(values);return;}
        var payload=new ZPackage();payload.Write((int)group.Biome);foreach(int value in values)payload.Write(value);
        ZRoutedRpc.instance.InvokeRoutedRPC("ZVC_VariantRates29",payload);
    }
    /// <summary>
    /// Sets Chance on every spawner entry whose prefab is Prefabs.Actor, across the SpawnSystem
    /// objects found at the time of the call. Systems created afterwards are not touched by this
    /// call.
    /// </summary>
    private static void ApplyChance()
    {
        foreach (var system in UnityEngine.Object.FindObjectsByType<SpawnSystem>(FindObjectsSortMode.None))
            foreach (var list in system.m_spawnLists)
                foreach (var data in list.m_spawners)
                    if (data.m_prefab == Prefabs.Actor) data.m_spawnChance = Chance;
    }
}
