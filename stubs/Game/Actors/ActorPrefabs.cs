// Plain stand-in for the game, written from this project's callers.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using T = ItemDrop.ItemData.ItemType;
using S = Skills.SkillType;

/// <summary>
/// Builds, on its first call, bare GameObjects that stand in for the game's item, ammo, projectile,
/// player, tombstone and creature prefabs, each with a ZNetView, and parents them all under one
/// inactive root kept across scene loads. Item rows come from the space- and pipe-separated tables
/// and from helpers that fill an ItemDrop's shared data. Once the cache is filled, a later call
/// returns a copy of it and builds nothing new. The prefabs have no meshes or art beyond one blank
/// 1×1 sprite. Their stats are set here, some worked out from name length, rather than taken from
/// the game's authored data.
/// </summary>
internal static class ActorPrefabs
{
    private static Transform s_root;
    private static Sprite s_icon;
    private static readonly List<GameObject> s_list = new List<GameObject>();

    // name, shared name, type, weight, stack, value
    private const string Materials =
        "Coins coins Material 0 999 1|BarleyFlour barleyflour Material 0.5 20 0|AncientSeed ancientseed Material 1 50 0|BellFragment bellfragment Material 2 20 0|" +
        "DvergrKeyFragment dvergrkeyfragment Material 0.1 20 0|WitheredBone witheredbone Material 1 50 0|MagicallyStuffedShroomUncooked magicallystuffedshroomuncooked Material 1 20 0|" +
        "BlackCore blackcore Material 1 20 0|BoneFragments bonefragments Material 0.5 50 0|DeerHide deerhide Material 1 50 0|DragonEgg dragonegg Material 200 1 0|" +
        "Feathers feathers Material 0.1 50 0|FreezeGland freezegland Material 0.3 20 0|GreydwarfEye greydwarfeye Material 0.2 50 0|LeatherScraps leatherscraps Material 0.5 50 0|" +
        "LoxPelt loxpelt Material 1 20 0|MooseHide moosehide Material 1 20 0|QueenBee queenbee Material 1 10 0|RoyalJelly royaljelly Material 0.1 50 0|" +
        "SealBlubber sealblubber Material 0.5 20 0|SurtlingCore surtlingcore Material 1 50 0|WolfPelt wolfpelt Material 1 50 0|NeckTail necktail Material 0.5 20 0|" +
        "Needle needle Material 0.1 50 0|Mandible mandible Material 1 20 0|Carapace carapace Material 1 50 0|Amber amber Material 0.1 50 0|Amethyst amethyst Material 0.1 50 0|" +
        "HareMeat haremeat Material 0.5 20 0|Fish5 fish5 Fish 1 1 0|Fish7 fish7 Fish 1 1 0|Fish9 fish9 Fish 1 1 0|Fish10 fish10 Fish 1 1 0|" +
        "TrophyBjorn trophy_bjorn Trophy 2 20 0|TrophyDeathsquito trophy_deathsquito Trophy 1 20 0|TrophyElaking trophy_elaking Trophy 2 20 0|TrophyFenring trophy_fenring Trophy 2 20 0|" +
        "TrophyGjall trophy_gjall Trophy 2 20 0|TrophyGreydwarfShaman trophy_greydwarf_shaman Trophy 1 20 0|TrophyNeck trophy_neck Trophy 1 20 0|TrophyWolf trophy_wolf Trophy 1 20 0";

    // name, health, stamina, eitr, regen, burn seconds
    private const string Foods =
        "Raspberry 7 20 0 1 600|Blueberries 8 25 0 1 600|Cloudberry 13 40 0 1 900|Honey 8 35 0 1 900|CookedMeat 30 10 0 2 1200|CookedDeerMeat 35 12 0 2 1200|" +
        "CookedWolfMeat 45 15 0 3 1200|CookedBjornMeat 60 20 0 4 1200|CarrotSoup 15 45 0 2 1500|DeerStew 45 15 0 3 1500|Bread 23 70 0 2 1500|OnionSoup 20 60 0 1 1200|" +
        "Eyescream 21 65 0 1 1500|WolfMeatSkewer 65 21 0 3 1500|BloodPudding 25 75 0 2 1800|FishWraps 70 23 0 4 1800|LoxPie 75 24 0 4 1800|FishAndBread 30 90 0 3 1800|" +
        "MeatPlatter 80 26 0 5 1800|MisthareSupreme 85 28 0 5 1800|Salad 26 80 0 3 1800|MushroomOmelette 28 85 0 3 1800|MagicallyStuffedShroom 25 12 60 3 1800|" +
        "SeekerAspic 28 85 0 3 1800|MooseKebab 50 16 0 3 1500|PiquantPie 80 26 0 5 1800|Pancakes 25 75 0 2 1800|OatmealLingonberryJam 34 105 0 3 2400|" +
        "SealSoup 75 25 0 4 2400|BakedPoteitr 40 30 70 4 2400|SparklingShroomshake 30 30 80 3 2400";

    internal static List<GameObject> Build()
    {
        if (s_list.Count > 0) return new List<GameObject>(s_list);
        GameObject root = new GameObject("ActorPrefabs");
        root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(root);
        s_root = root.transform;
        s_icon = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), Vector2.zero, 100f);

        foreach (string row in Materials.Split('|'))
        {
            string[] f = row.Split(' ');
            Item(f[0], "$item_" + f[1], Enum.Parse<T>(f[2]), Num(f[3]), (int)Num(f[4]), s => { s.m_value = (int)Num(f[5]); s.m_teleportable = f[0] != "DragonEgg"; });
        }
        foreach (string row in Foods.Split('|'))
        {
            string[] f = row.Split(' ');
            Item(f[0], "$item_" + f[0].ToLowerInvariant(), T.Consumable, 1f, 10, s =>
            { s.m_food = Num(f[1]); s.m_foodStamina = Num(f[2]); s.m_foodEitr = Num(f[3]); s.m_foodRegen = Num(f[4]); s.m_foodBurnTime = Num(f[5]); });
        }
        Mead("MeadHealthMinor", s => { s.m_healthOverTime = 50f; s.m_healthOverTimeDuration = 10f; s.m_healthOverTimeInterval = 1f; s.m_ttl = 120f; });
        Mead("MeadHealthMedium", s => { s.m_healthOverTime = 75f; s.m_healthOverTimeDuration = 10f; s.m_healthOverTimeInterval = 1f; s.m_ttl = 120f; });
        Mead("MeadStaminaMinor", s => { s.m_staminaOverTime = 80f; s.m_staminaOverTimeDuration = 2f; s.m_ttl = 120f; });
        Mead("MeadEitrMinor", s => { s.m_eitrUpFront = 125f; s.m_ttl = 120f; });
        Mead("MeadTasty", s => { s.m_staminaRegenMultiplier = 1.5f; s.m_ttl = 600f; });
        Mead("MeadFrostResist", s => { s.m_ttl = 600f; s.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }); });
        Mead("MeadPoisonResist", s => { s.m_ttl = 600f; s.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant }); });
        Mead("BarleyWine", s => { s.m_ttl = 600f; s.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant }); });

        GameObject arrow = Projectile("arrow_projectile", 0f, 5f), bolt = Projectile("bolt_projectile", 0f, 2f), magic = Projectile("staff_projectile", 2f, 0f);
        foreach (string name in new[] { "ArrowWood", "ArrowFlint", "ArrowBloodGold", "ArrowCarapace", "ArrowCharred", "ArrowNeedle", "ArrowObsidian" })
            Item(name, "$item_" + name.ToLowerInvariant(), T.Ammo, 0.1f, 100, s => { s.m_ammoType = "$ammo_arrows"; s.m_damages.m_pierce = 22f; s.m_attack.m_attackProjectile = arrow; s.m_skillType = S.Bows; });
        foreach (string name in new[] { "BoltWood", "BoltBone", "BoltCarapace", "BoltCharred" })
            Item(name, "$item_" + name.ToLowerInvariant(), T.Ammo, 0.1f, 100, s => { s.m_ammoType = "$ammo_bolts"; s.m_damages.m_pierce = 32f; s.m_attack.m_attackProjectile = bolt; s.m_skillType = S.Crossbows; });

        Melee("Club", T.OneHandedWeapon, S.Clubs, 12f, 0f, "swing_axe");
        Melee("AxeEarly", T.OneHandedWeapon, S.Axes, 0f, 14f, "swing_axe");
        Melee("AxeBronze", T.OneHandedWeapon, S.Axes, 0f, 40f, "swing_axe");
        Melee("AxeGold", T.OneHandedWeapon, S.Axes, 0f, 130f, "swing_axe");
        Melee("KnifeCopper", T.OneHandedWeapon, S.Knives, 0f, 16f, "knife_stab");
        Melee("MaceIron", T.OneHandedWeapon, S.Clubs, 55f, 0f, "mace_secondary");
        Melee("SwordBlackmetal", T.OneHandedWeapon, S.Swords, 0f, 75f, "swing_longsword");
        Melee("SwordGold", T.OneHandedWeapon, S.Swords, 0f, 120f, "swing_longsword");
        Melee("SwordMistwalker", T.OneHandedWeapon, S.Swords, 0f, 85f, "swing_longsword");
        Melee("SwordNiedhogg", T.OneHandedWeapon, S.Swords, 0f, 115f, "swing_longsword");
        Melee("SpearWolfFang", T.OneHandedWeapon, S.Spears, 0f, 45f, "spear_poke");
        Melee("SpearCarapace", T.OneHandedWeapon, S.Spears, 0f, 80f, "spear_poke");
        Melee("AtgeirHimminAfl", T.TwoHandedWeapon, S.Polearms, 0f, 110f, "atgeir_attack");
        Melee("FistBjornClaw", T.TwoHandedWeapon, S.Unarmed, 60f, 0f, "punch");
        Melee("Torch", T.Torch, S.Clubs, 4f, 0f, "swing_axe", s => s.m_damages.m_fire = 15f);
        Item("Tankard", "$item_tankard", T.OneHandedWeapon, 1f, 1, s => { s.m_ammoType = "mead"; s.m_attack.m_attackType = Attack.AttackType.None; s.m_attack.m_attackAnimation = "emote_drink"; s.m_attack.m_attackStamina = 0f; s.m_skillType = S.None; });
        foreach (string name in new[] { "Bow", "BowFineWood", "BowDraugrFang", "BowSpineSnap", "BowGold" })
            Ranged(name, T.Bow, S.Bows, "$ammo_arrows", arrow, a => { a.m_bowDraw = true; a.m_drawAnimationState = "bow_aim"; });
        foreach (string name in new[] { "CrossbowArbalest", "CrossbowGold" })
            Ranged(name, T.Bow, S.Crossbows, "$ammo_bolts", bolt, a => { a.m_requiresReload = true; a.m_reloadAnimation = "reload_crossbow"; a.m_reloadTime = 3.5f; });
        foreach (string name in new[] { "StaffFireball", "StaffIceShards", "StaffClusterbomb", "StaffOrbofAhri" })
            Ranged(name, T.TwoHandedWeapon, S.ElementalMagic, "", magic, a => { a.m_attackEitr = 20f; a.m_attackStamina = 0f; });

        // Block power here comes from the name length, and every shield weighs 4. For example,
        // ShieldWood gives 10 + 10 × 3 = 40. The game's shields carry their own authored values
        // instead.
        foreach (string name in new[] { "ShieldWood", "ShieldBronzeBuckler", "ShieldBanded", "ShieldSilver", "ShieldBlackmetal", "ShieldCarapace", "ShieldCarapaceBuckler", "ShieldFlametal", "ShieldGoldBuckler" })
            Item(name, "$item_" + name.ToLowerInvariant(), T.Shield, 4f, 1, s => { s.m_blockPower = 10f + name.Length * 3f; s.m_skillType = S.Blocking; s.m_useDurability = true; s.m_movementModifier = -0.05f; });
        foreach (string name in new[] { "HelmetLeather", "HelmetBronze", "HelmetIron", "HelmetDrake", "HelmetPadded", "HelmetCarapace", "HelmetFlametal", "HelmetMage",
            "HelmetTrollLeather", "HelmetBerserkerHood", "HelmetDNHeavy", "HelmetDNMage", "HelmetDNMediumHood", "HelmetLox" })
            Armor(name, T.Helmet);
        foreach (string tier in new[] { "Rags", "Leather", "Bronze", "Iron", "Wolf", "Lox", "Mage", "Carapace", "Flametal", "TrollLeather", "Berserker" })
        {
            Armor("Armor" + tier + "Chest", T.Chest);
            Armor("Armor" + tier + "Legs", T.Legs);
        }
        Armor("ArmorPaddedCuirass", T.Chest); Armor("ArmorPaddedGreaves", T.Legs);
        foreach (string tier in new[] { "Heavy", "Mage", "Medium" }) { Armor("ArmorDeepNorth" + tier + "Chest", T.Chest); Armor("ArmorDeepNorth" + tier + "legs", T.Legs); }
        foreach (string name in new[] { "CapeDeerHide", "CapeTrollHide", "CapeWolf", "CapeLox", "CapeFeather", "CapeDeepNorth", "CapeDeepNorthMage" }) Armor(name, T.Shoulder);
        Item("Demister", "$item_demister", T.Utility, 0.5f, 1, null);
        Item("HairNone", "$hair_none", T.Customization, 0f, 1, null);
        Item("BeardNone", "$beard_none", T.Customization, 0f, 1, null);
        for (int i = 1; i <= 14; i++) Item("Hair" + i, "$hair" + i, T.Customization, 0f, 1, null);
        for (int i = 1; i <= 9; i++) Item("Beard" + i, "$beard" + i, T.Customization, 0f, 1, null);
        GameObject unarmed = Melee("PlayerUnarmed", T.OneHandedWeapon, S.Unarmed, 8f, 0f, "punch", s =>
        {
            s.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "kick", m_attackRange = 1.6f, m_attackStamina = 15f, m_forceMultiplier = 3f };
            s.m_useDurability = false;
        });

        GameObject tombstone = Prefab("Player_tombstone");
        tombstone.AddComponent<TombStone>();
        tombstone.AddComponent<Container>();
        BuildPlayer(unarmed, tombstone);

        Creature("Troll", "$enemy_troll", Character.Faction.ForestMonsters, 600f, Melee("troll_groundslam", T.TwoHandedWeapon, S.Clubs, 70f, 0f, "attack", s => s.m_attack.m_attackType = Attack.AttackType.Area));
        Creature("StoneGolem", "$enemy_stonegolem", Character.Faction.MountainMonsters, 800f, Melee("stonegolem_attack", T.TwoHandedWeapon, S.Clubs, 90f, 0f, "attack"));
        Creature("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters, 40f, Melee("Greydwarf_attack", T.OneHandedWeapon, S.Clubs, 10f, 0f, "attack"));
        Creature("Wolf", "$enemy_wolf", Character.Faction.MountainMonsters, 80f, Melee("Wolf_Attack", T.OneHandedWeapon, S.Unarmed, 0f, 30f, "attack")).AddComponent<Tameable>();
        Creature("Deathsquito", "$enemy_deathsquito", Character.Faction.PlainsMonsters, 10f, Melee("Deathsquito_sting", T.OneHandedWeapon, S.Unarmed, 0f, 70f, "attack"));
        Creature("Neck", "$enemy_neck", Character.Faction.AnimalsVeg, 5f, Melee("Neck_BiteAttack", T.OneHandedWeapon, S.Unarmed, 0f, 6f, "attack"));
        GameObject dverger = Creature("Dverger", "$enemy_dverger", Character.Faction.Dverger, 200f, Melee("DvergerSword", T.OneHandedWeapon, S.Swords, 0f, 70f, "swing_longsword"));
        dverger.GetComponent<Humanoid>().m_regenAllHPTime = 3600f;
        MonsterAI dai = dverger.GetComponent<MonsterAI>();
        dai.m_aggravatable = true; dai.m_idleSoundChance = 0.3f; dai.m_fleeIfLowHealth = 0.2f;
        GameObject fallen = Creature("FallenWarrior", "$enemy_fallenvalkyrie", Character.Faction.Undead, 400f, Melee("FallenWarrior_Sword", T.OneHandedWeapon, S.Swords, 0f, 100f, "swing_longsword"));
        VisEquipment fallenVis = fallen.AddComponent<VisEquipment>();
        fallenVis.m_bodyModel = Child(fallen, "Body").gameObject.AddComponent<SkinnedMeshRenderer>();
        fallenVis.m_bodyModel.sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = "FallenWarrior" };
        fallenVis.m_bodyModel.sharedMaterial.SetColor("_TintColor", Color.white);
        return new List<GameObject>(s_list);
    }

    private static float Num(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    private static GameObject Prefab(string name, bool persistent = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_persistent = persistent;
        s_list.Add(go);
        return go;
    }

    private static Transform Child(GameObject parent, string name)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent.transform, false);
        return t;
    }

    private static GameObject Item(string name, string sharedName, T type, float weight, int stack, Action<ItemDrop.ItemData.SharedData> setup)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = sharedName; s.m_itemType = type; s.m_weight = weight; s.m_maxStackSize = stack;
        s.m_icons = new[] { s_icon };
        setup?.Invoke(s);
        // Its word: the prefab name spaced out, "CookedMeat" reads "Cooked meat".
        string words = Regex.Replace(name, "(?<=[a-z])(?=[A-Z0-9])", " ");
        Localization.Word(sharedName.Substring(1), words.Substring(0, 1) + words.Substring(1).ToLowerInvariant());
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
        return go;
    }

    private static void Mead(string name, Action<SE_Stats> setup)
    {
        SE_Stats effect = new SE_Stats { name = "Potion_" + name, m_category = "potion" };
        setup(effect);
        Item(name, "$item_" + name.ToLowerInvariant(), T.Consumable, 1f, 10, s => { s.m_consumeStatusEffect = effect; s.m_ammoType = "mead"; });
    }

    private static GameObject Projectile(string name, float aoe, float gravity)
    {
        GameObject go = Prefab(name, false);
        Projectile p = go.AddComponent<Projectile>();
        p.m_aoe = aoe; p.m_gravity = gravity; p.m_rayRadius = 0.1f;
        return go;
    }

    private static GameObject Melee(string name, T type, S skill, float blunt, float slash, string anim, Action<ItemDrop.ItemData.SharedData> extra = null) =>
        Item(name, "$item_" + name.ToLowerInvariant(), type, 2f, 1, s =>
        {
            s.m_skillType = skill; s.m_damages.m_blunt = blunt; s.m_damages.m_slash = slash; s.m_useDurability = true; s.m_blockPower = 10f;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = anim, m_attackRange = 2.2f, m_attackStamina = 8f };
            s.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.Vertical, m_attackAnimation = anim + "_secondary", m_attackRange = 2.2f, m_attackStamina = 16f, m_damageMultiplier = 1.5f };
            s.m_aiAttackRange = 2f; s.m_aiAttackInterval = 1.5f; s.m_aiAttackMaxAngle = 20f;
            extra?.Invoke(s);
        });

    private static void Ranged(string name, T type, S skill, string ammo, GameObject projectile, Action<Attack> setup) =>
        Item(name, "$item_" + name.ToLowerInvariant(), type, 1.5f, 1, s =>
        {
            s.m_skillType = skill; s.m_ammoType = ammo; s.m_useDurability = true; s.m_damages.m_pierce = 10f;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "bow_fire", m_attackProjectile = ammo.Length == 0 ? projectile : null, m_projectileVel = 40f, m_attackStamina = 2f, m_projectileAccuracy = 4f };
            s.m_secondaryAttack = new Attack { m_attackAnimation = "" };
            setup(s.m_attack);
            s.m_aiAttackRange = 30f; s.m_aiAttackInterval = 2f; s.m_aiAttackMaxAngle = 5f;
        });

    /// <summary>
    /// Armor is 4 plus the name length, so HelmetLeather gives 4 + 13 = 17. Only chests get the
    /// -0.02 movement modifier. The game sets armor per item rather than deriving it like this.
    /// </summary>
    private static void Armor(string name, T type) =>
        Item(name, "$item_" + name.ToLowerInvariant(), type, 5f, 1, s => { s.m_armor = 4f + name.Length; s.m_useDurability = true; s.m_movementModifier = type == T.Chest ? -0.02f : 0f; });

    private static void Body(GameObject go, float radius, float height)
    {
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        CapsuleCollider c = go.AddComponent<CapsuleCollider>();
        c.radius = radius; c.height = height;
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        Transform visual = Child(go, "Visual");
        visual.gameObject.AddComponent<Animator>();
        visual.gameObject.AddComponent<CharacterAnimEvent>();
    }

    private static void BuildPlayer(GameObject unarmed, GameObject tombstone)
    {
        GameObject go = Prefab("Player");
        Body(go, 0.4f, 1.8f);
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_faction = Character.Faction.Players;
        player.m_health = 25f;
        player.m_unarmedWeapon = unarmed.GetComponent<ItemDrop>();
        player.m_tombstone = tombstone;
        player.m_head = Child(go, "Head");
        player.m_head.localPosition = new Vector3(0f, 1.7f, 0f);
        go.AddComponent<PlayerController>();
        go.AddComponent<Skills>();
        go.AddComponent<FootStep>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_playerComponent = player;
        vis.m_models = new[] { new VisEquipment.PlayerModel(), new VisEquipment.PlayerModel() };
        vis.m_leftHand = Child(go, "LeftHand");
        vis.m_rightHand = Child(go, "RightHand");
        vis.m_bodyModel = Child(go, "Body").gameObject.AddComponent<SkinnedMeshRenderer>();
        vis.m_bodyModel.sharedMaterial = new Material(Shader.Find("Custom/Player")) { name = "PlayerBody" };
        player.m_visEquipment = vis;
        // A humanoid rig under the animator: chest, head, and each arm down to the hand.
        Transform chest = Child(go.transform.Find("Visual").gameObject, "Chest");
        chest.localPosition = new Vector3(0f, 1.4f, 0f);
        Child(chest.gameObject, "Head").localPosition = new Vector3(0f, 0.3f, 0f);
        foreach (float x in new[] { -0.2f, 0.2f })
        {
            string side = x < 0f ? "Left" : "Right";
            Transform upper = Child(chest.gameObject, side + "UpperArm"), lower = Child(upper.gameObject, side + "LowerArm");
            upper.localPosition = new Vector3(x, 0f, 0f);
            lower.localPosition = Child(lower.gameObject, side + "Hand").localPosition = new Vector3(0f, -0.3f, 0f);
        }
    }

    private static GameObject Creature(string name, string displayName, Character.Faction faction, float health, GameObject weapon)
    {
        GameObject go = Prefab(name);
        // Only the Dverger faction and FallenWarrior get a 1.8 capsule; every other creature gets
        // 2.5. The game's creatures each have their own collider sizes.
        Body(go, 0.6f, faction == Character.Faction.Dverger || name == "FallenWarrior" ? 1.8f : 2.5f);
        Humanoid h = go.AddComponent<Humanoid>();
        h.m_name = displayName; h.m_faction = faction; h.m_health = health;
        h.m_defaultItems = new[] { weapon };
        h.m_speed = 2f; h.m_runSpeed = 5f;
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_enableHuntPlayer = faction != Character.Faction.Dverger && faction != Character.Faction.AnimalsVeg;
        ai.m_maxChaseDistance = 60f; ai.m_minAttackInterval = 1f;
        return go;
    }
}
