// Plain stand-in for the game, written from this project's callers: the world's prefabs (pieces, effects, locations).
using System.Collections.Generic;
using UnityEngine;

internal class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 2f;
    void Start() => Destroy(gameObject, m_timeout);
}

// A creature that lives in a location: the zone system places it with the location, once.
internal class CreatureSpawner : MonoBehaviour
{
    /// <summary>
    /// Only the prefab is kept here, with no spawning of its own; the game's spawner also spawns
    /// the creature and respawns it after a delay.
    /// </summary>
    public GameObject m_creaturePrefab;
}

internal static class WorldPrefabs
{
    internal static List<ZoneSystem.ZoneLocation> Locations { get; } = new();

    static GameObject Make(Transform root, string name, bool persistent = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root, false);
        if (persistent) go.AddComponent<ZNetView>().m_persistent = true;
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 position, Vector3 box = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = position;
        if (box != default) go.AddComponent<BoxCollider>().size = box;
        go.layer = parent.layer;
        return go;
    }

    static GameObject Piece(Transform root, string name, string title, Vector3 box)
    {
        GameObject go = Make(root, name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<Piece>().m_name = title;
        go.AddComponent<BoxCollider>().size = box;
        return go;
    }

    static GameObject Effect(Transform root, string name, params string[] layers)
    {
        GameObject go = Make(root, name, false);
        go.AddComponent<TimedDestruction>();
        foreach (string layer in layers)
        {
            GameObject part = Child(go, layer, Vector3.zero);
            part.AddComponent<ParticleSystem>();
            part.AddComponent<ParticleSystemRenderer>();
        }
        return go;
    }

    internal static List<GameObject> Build(Transform root)
    {
        var list = new List<GameObject>();
        GameObject zone = Make(root, "_ZoneCtrl");
        zone.AddComponent<SpawnSystem>();
        list.Add(zone);
        GameObject proxy = Make(root, "LocationProxy");
        proxy.AddComponent<LocationProxy>();
        list.Add(proxy);

        GameObject bed = Piece(root, "bed", "$piece_bed", new Vector3(1.2f, 0.5f, 2.2f));
        bed.AddComponent<Bed>().m_spawnPoint = Child(bed, "spawnpoint", new Vector3(0f, 0.5f, 0f)).transform;
        list.Add(bed);
        GameObject chair = Piece(root, "piece_chair", "$piece_chair", new Vector3(0.6f, 0.5f, 0.6f));
        chair.AddComponent<Chair>().m_attachPoint = Child(chair, "attachpoint", new Vector3(0f, 0.5f, 0f)).transform;
        list.Add(chair);
        GameObject bench = Piece(root, "piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f));
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        list.Add(bench);
        GameObject chest = Piece(root, "piece_chest_wood", "$piece_chest", new Vector3(1.2f, 0.8f, 0.8f));
        chest.AddComponent<Container>();
        list.Add(chest);
        GameObject ward = Piece(root, "guard_stone", "$piece_guardstone", new Vector3(0.5f, 1.5f, 0.5f));
        ward.AddComponent<PrivateArea>();
        list.Add(ward);
        GameObject fire = Piece(root, "fire_pit", "$piece_firepit", new Vector3(1.5f, 0.3f, 1.5f));
        fire.AddComponent<Fireplace>();
        list.Add(fire);
        GameObject barber = Piece(root, "piece_barber", "$piece_barber", new Vector3(1f, 1.5f, 1f));
        barber.AddComponent<Barber>().m_attachPoint = Child(barber, "attachpoint", new Vector3(0f, 0.5f, 0.6f)).transform;
        list.Add(barber);
        GameObject portal = Piece(root, "portal_wood", "$piece_portal", new Vector3(2f, 3f, 0.4f));
        portal.AddComponent<TeleportWorld>().m_exitDistance = 1.5f;
        portal.GetComponent<BoxCollider>().isTrigger = true;
        list.Add(portal);

        GameObject ship = Make(root, "Karve");
        ship.layer = LayerMask.NameToLayer("vehicle");
        ship.AddComponent<ZSyncTransform>();
        Child(ship, "hull", new Vector3(0f, 0.4f, 0f), new Vector3(2.6f, 0.4f, 7.6f));
        GameObject deck = Child(ship, "floatcollider", new Vector3(0f, 0.5f, 0f), new Vector3(3f, 0.4f, 8f));
        ship.AddComponent<Ship>().m_floatCollider = deck.GetComponent<BoxCollider>();
        Child(ship, "rudder", new Vector3(0f, 0.8f, -3.2f)).AddComponent<ShipControlls>().m_attachPoint = Child(ship, "helm", new Vector3(0f, 1f, -3.5f)).transform;
        for (int i = 0; i < 2; i++)
            Child(ship, "sit" + i, new Vector3(i == 0 ? -0.9f : 0.9f, 0.8f, 0f)).AddComponent<Chair>().m_attachPoint = Child(ship, "seat" + i, new Vector3(i == 0 ? -0.9f : 0.9f, 1f, 0f)).transform;
        list.Add(ship);

        GameObject grave = Make(root, "Player_tombstone");
        grave.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1f, 0.3f);
        Container box = grave.AddComponent<Container>();
        box.m_name = "$piece_tombstone";
        box.m_width = 8;
        box.m_height = 4;
        grave.AddComponent<TombStone>();
        list.Add(grave);

        GameObject tamed = Effect(root, "fx_creature_tamed", "hearts");
        list.Add(tamed);
        list.Add(Effect(root, "fx_GP_Activation", "Particle System _expl", "trails _expl", "gloria"));
        list.Add(Effect(root, "fx_GP_Player", "Particle System _expl", "trails _expl", "gloria"));

        Locations.Clear();
        AddLocation(root, StartTemple(root), 20f);
        AddLocation(root, House(root), 12f);
        AddLocation(root, TrollCave(root), 12f);
        AddLocation(root, MountainCave(root), 12f);
        return list;
    }

    static void AddLocation(Transform root, GameObject go, float radius)
    {
        go.GetComponent<Location>().m_exteriorRadius = radius;
        Locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = go.name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(go), m_exteriorRadius = radius });
    }

    static GameObject StartTemple(Transform root)
    {
        GameObject go = Make(root, "StartTemple", false);
        go.layer = LayerMask.NameToLayer("static_solid");
        go.AddComponent<Location>();
        Child(go, "StartPlatform", new Vector3(0f, 0.25f, 0f), new Vector3(8f, 0.5f, 8f));
        for (int i = 0; i < 5; i++)
        {
            float a = i * Mathf.PI * 2f / 5f;
            Child(go, "stone" + i, new Vector3(Mathf.Cos(a) * 7f, 1.5f, Mathf.Sin(a) * 7f), new Vector3(0.8f, 3f, 0.8f));
        }
        return go;
    }

    static GameObject House(Transform root)
    {
        // An abandoned house: floor, four walls with a doorway in the front, and a roof.
        GameObject go = Make(root, "WoodHouse1", false);
        go.layer = LayerMask.NameToLayer("static_solid");
        go.AddComponent<Location>();
        Child(go, "wood_floor", new Vector3(0f, 0.1f, 0f), new Vector3(8f, 0.2f, 8f));
        Child(go, "wood_wall_back", new Vector3(0f, 1.6f, 4f), new Vector3(8f, 3f, 0.2f));
        Child(go, "wood_wall_left", new Vector3(-4f, 1.6f, 0f), new Vector3(0.2f, 3f, 8f));
        Child(go, "wood_wall_right", new Vector3(4f, 1.6f, 0f), new Vector3(0.2f, 3f, 8f));
        Child(go, "wood_wall_front", new Vector3(-1f, 1.6f, -4f), new Vector3(6f, 3f, 0.2f));
        Child(go, "wood_wall_front_end", new Vector3(3.6f, 1.6f, -4f), new Vector3(0.8f, 3f, 0.2f));
        Child(go, "wood_roof", new Vector3(0f, 3.2f, 0f), new Vector3(8.4f, 0.2f, 8.4f));
        return go;
    }

    static void Lair(GameObject parent, string creature, Vector3 position) =>
        Child(parent, "Spawner_" + creature, position).AddComponent<CreatureSpawner>().m_creaturePrefab = ActorPrefabs.Build().Find(p => p.name == creature);

    static GameObject TrollCave(Transform root)
    {
        // The door's teleport leads to the hall kept far above (as the game keeps its dungeon interiors), and back.
        GameObject go = Make(root, "TrollCave", false);
        go.layer = LayerMask.NameToLayer("static_solid");
        go.AddComponent<Location>();
        Teleport door = Child(go, "entrance", new Vector3(0f, 0.5f, 0f)).AddComponent<Teleport>();
        GameObject hall = Child(go, "Interior", new Vector3(0f, 5000f, 0f));
        Child(hall, "cave_floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        Teleport exit = Child(hall, "exit", new Vector3(0f, 0.5f, -16f)).AddComponent<Teleport>();
        door.m_targetPoint = exit;
        exit.m_targetPoint = door;
        Lair(hall, "Troll", Vector3.zero);
        return go;
    }

    static GameObject MountainCave(Transform root)
    {
        GameObject go = Make(root, "MountainCave", false);
        go.layer = LayerMask.NameToLayer("static_solid");
        go.AddComponent<Location>();
        Lair(go, "StoneGolem", new Vector3(12f, 0f, 0f));
        return go;
    }
}
