/*
 * Draws the revival effect around a companion and lets travel admins change shared settings from a
 * running game. RevivalRibbons.Create builds a wisp or aurora effect under a root transform, and
 * Draw rebuilds its shapes from the seconds since the start inside a five-second fade.
 * ServerSettings.Register maps setting fields to config entries and registers two routed calls.
 * Submit packs edits that the server checks in Apply and either commits as one batch or answers
 * with a refusal.
 */
using BepInEx;
using BepInEx.Configuration;

using HarmonyLib;
using UnityEngine;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using TMPro;
using Splatform;

namespace Ellavex.SagaCompanions;

internal abstract class RevivalRibbons
{
  protected readonly float phase;

  internal abstract void Draw(float seconds);

  /// <summary>
  /// The seed's low 16 bits times 9.58738E-05, which is 2π / 65536, give a start angle in [0, 2π),
  /// so different seeds begin on different sides.
  /// </summary>
  protected RevivalRibbons(uint seed) => phase = seed % 65536U * 9.58738E-05F;

  internal static RevivalRibbons Create(
    Transform root,
    RevivalStyle style,
    Color tint,
    uint seed)
  {
    return style == RevivalStyle.Wisps
      ? (RevivalRibbons) new Wisps(root, tint, seed)
      : new Aurora(root, tint, seed);
  }

  internal virtual void Dispose()
  {
  }

  /// <summary>
  /// Example: age 0.17 gives 0.5 × 1 = 0.5, age 4.375 gives 1 × 0.5 = 0.5, and from age 5 on the
  /// result is 0.
  /// </summary>
  private static float Fade(float age) => Mathf.SmoothStep(0.0F, 1F, age / 0.34F) * Mathf.SmoothStep(0.0F, 1F, (5F - age) / 1.25F);

  /// <summary>A few soft motes circling at waist height. Each has its own
  /// longitude and its own height, so the three never bunch up on one side.</summary>
  private sealed class Wisps : RevivalRibbons
  {
    /// <summary>
    /// Three trails of 16 points with two motes each, so motes holds 3 × 2 = 6 particles.
    /// </summary>
    private const int Count = 3;
    private readonly LineRenderer[] trails = new LineRenderer[Count];
    private readonly ParticleSystem lights;
    private readonly Vector3[] points = new Vector3[16];
    private readonly ParticleSystem.Particle[] motes = new ParticleSystem.Particle[6];

    internal Wisps(Transform root, Color tint, uint seed) : base(seed)
    {
      AnimationCurve thinning = new AnimationCurve(
        new Keyframe(0F, 0.015F),
        new Keyframe(0.6F, 0.2F),
        new Keyframe(1F, 0.64F));
      for (int w = 0; w < Count; w++)
      {
        GameObject stroke = new GameObject("Orbiting wisp");
        stroke.transform.SetParent(root, false);
        LineRenderer line = stroke.AddComponent<LineRenderer>();
        line.useWorldSpace = false;           // follows the saga, whichever way it turns
        line.positionCount = points.Length;
        line.alignment = LineAlignment.View;  // a ribbon of light, no seam when it passes behind
        RevivalArt.Paint(line, RevivalTexture.Trail, tint);
        line.widthCurve = thinning;
        line.widthMultiplier = 0.115F;
        line.numCapVertices = 2;
        line.numCornerVertices = 1;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        trails[w] = line;
      }
      GameObject lightsObject = new GameObject("Wisp lights");
      lightsObject.transform.SetParent(root, false);
      lights = lightsObject.AddComponent<ParticleSystem>();
      // Emission is off and Draw places every particle with SetParticles, so maxParticles must
      // cover all six motes.
      ParticleSystem.MainModule main = lights.main;
      main.playOnAwake = false;
      main.loop = false;
      main.startColor = new ParticleSystem.MinMaxGradient(Color.white);
      // The system never moves particles so their orbit stays mathematical; it exists
      // only to carry the texture and the glow.
      main.startSpeed = new ParticleSystem.MinMaxCurve(0F);
      main.duration = 5F;
      main.maxParticles = motes.Length;
      ParticleSystem.EmissionModule emission = lights.emission;
      emission.enabled = false;
      RevivalArt.Paint(lightsObject.GetComponent<ParticleSystemRenderer>(), RevivalTexture.Spark, tint);
    }

    /// <summary>
    /// Point p samples the orbit at t = seconds − (1 − f) × 0.53, so the first point lags about
    /// half a second and the last, f = 1, is the present head. The wisps are 2π/3 apart in
    /// longitude and 0.24 m apart in base height, and all climb 0.16 m per second.
    /// </summary>
    internal override void Draw(float seconds)
    {
      float fade = Fade(seconds);
      for (int w = 0; w < trails.Length; w++)
      {
        Color root = Color.white;
        Color head = Color.white;
        root.a = fade * 0.08F;
        head.a = fade * 0.85F;
        LineRenderer line = trails[w];
        line.startColor = root;
        line.endColor = head;
        for (int p = 0; p < points.Length; p++)
        {
          float f = (float) p / (float) (points.Length - 1);
          float t = seconds - (1F - f) * 0.53F;
          // Its own longitude, and a height of its own.
          float lead = phase + w * 2F * Mathf.PI / Count + t * 2.95F;
          float radius = 0.77F + 0.14F * Mathf.Sin(2F * t + w);
          points[p] = new Vector3(
            radius * Mathf.Cos(lead),
            0.59F + 0.24F * w + 0.16F * seconds + 0.23F * Mathf.Sin(1.9F * t + w),
            radius * Mathf.Sin(lead));
        }
        line.SetPositions(points);
        Vector3 crest = points[points.Length - 1];
        // A small bright head with a faint glow around it.
        for (int m = 0; m < 2; m++)
        {
          // Mote w × 2 is the faint 0.34 halo and w × 2 + 1 the bright 0.15 core, covering indices
          // 0 to 5.
          int id = w * 2 + m;
          Color c = Color.white;
          c.a = fade * (m == 0 ? 0.33F : 1F);
          motes[id].position = crest;
          motes[id].startColor = c;
          motes[id].startSize = m == 0 ? 0.34F : 0.15F;
          motes[id].startLifetime = 1F;
          motes[id].remainingLifetime = 1F;
        }
      }
      lights.SetParticles(motes, motes.Length);
    }
  }

  /// <summary>Two curtains standing around the spot, turning slowly while their
  /// waves run along them. They are one mesh drawn with the veil texture.</summary>
  private sealed class Aurora : RevivalRibbons
  {
    private const int Curtains = 2;
    private const int Steps = 32;
    /// <summary>
    /// 2 curtains × 32 steps × 2 = 128 vertices, stored curtain by curtain with feet at even
    /// indices and tops at odd ones.
    /// </summary>
    private const int Vertices = Curtains * Steps * 2;

    private readonly Mesh mesh;
    private readonly Vector3[] vertices = new Vector3[Vertices];
    private readonly Color32[] colours = new Color32[Vertices];

    internal Aurora(Transform root, Color tint, uint seed) : base(seed)
    {
      GameObject surface = new GameObject("Aurora curtains");
      surface.transform.SetParent(root, false);
      mesh = new Mesh
      {
        name = "Revival aurora",
        hideFlags = HideFlags.HideAndDontSave
      };
      mesh.MarkDynamic();
      Vector2[] uvs = new Vector2[Vertices];
      // Each curtain has 31 quads of two triangles, 2 × 31 × 6 = 372 indices.
      int[] triangles = new int[Curtains * (Steps - 1) * 6];
      int next = 0;
      for (int w = 0; w < Curtains; w++)
      {
        for (int s = 0; s < Steps; s++)
        {
          int id = w * Steps + s;
          int low = id * 2;
          // Along the curtain in u, from foot to top in v.
          float across = s / (float) (Steps - 1);
          uvs[low] = new Vector2(across, 0F);
          uvs[low + 1] = new Vector2(across, 1F);
          // Each curtain is an open strip; the last step starts no quad.
          if (s + 1 < Steps)
          {
            triangles[next++] = low;
            triangles[next++] = low + 1;
            triangles[next++] = low + 2;
            triangles[next++] = low + 2;
            triangles[next++] = low + 1;
            triangles[next++] = low + 3;
          }
        }
      }
      mesh.vertices = vertices;
      mesh.uv = uvs;
      mesh.triangles = triangles;
      // The shape changes every frame, so cull against one fixed box that holds
      // the whole motion.
      mesh.bounds = new Bounds(Vector3.up * 1.55F, new Vector3(3.5F, 3.1F, 3.5F));
      surface.AddComponent<MeshFilter>().sharedMesh = mesh;
      MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
      RevivalArt.Paint(renderer, RevivalTexture.Veil, tint);
      renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      renderer.receiveShadows = false;
    }

    /// <summary>
    /// Across a curtain, f from 0 to 1 spans 3.1 radians, just under half a circle. The curtains
    /// are π apart, drift 0.24 radians per second and climb 0.105 m per second, with the second
    /// curtain 0.3 m higher.
    /// </summary>
    internal override void Draw(float seconds)
    {
      float fade = Fade(seconds);
      for (int w = 0; w < Curtains; w++)
      {
        for (int s = 0; s < Steps; s++)
        {
          float f = s / (float) (Steps - 1);
          // Each curtain half a turn from the other, with a wave phase of its own.
          float lead = phase + w * Mathf.PI + (f - 0.5F) * 3.1F + seconds * 0.24F;
          float wave = Mathf.Sin(5.8F * f - 0.88F * seconds + w);
          float radius = 0.94F + 0.21F * wave + 0.1F * Mathf.Sin(12F * f + seconds * 0.7F);
          Vector3 outward = new Vector3(Mathf.Cos(lead), 0F, Mathf.Sin(lead));
          float rise = 0.94F + 0.3F * w + 0.105F * seconds + 0.26F * wave;
          int low = (w * Steps + s) * 2;
          vertices[low] = outward * radius + Vector3.up * rise;
          vertices[low + 1] = outward * (radius + 0.09F * wave) + Vector3.up * (rise + 0.67F + 0.14F * Mathf.Sin(9F * f + seconds * 0.6F));
          // Curtains die out where they start and finish.
          float feather = Mathf.SmoothStep(0F, 1F, Mathf.Min(f, 1F - f) / 0.19F);
          Color color = Color.white;
          // The feather reaches 1 once f is 0.19 from either end, and at full fade the foot is
          // 0.87 opaque and the top 0.36, so each curtain thins upward.
          color.a = fade * feather * 0.87F;
          colours[low] = color;
          color.a = fade * feather * 0.36F;
          colours[low + 1] = color;
        }
      }
      mesh.vertices = vertices;
      mesh.colors32 = colours;
    }

    /// <summary>
    /// The mesh is created in code with HideAndDontSave, so it is destroyed here, while Wisps keep
    /// the empty base Dispose.
    /// </summary>
    internal override void Dispose()
    {
      if (mesh)
        UnityEngine.Object.Destroy(mesh);
    }
  }
}

internal static class ServerSettings
{
  private const string Edit = "ZVC_WorldEdits35";
  private const string Rejected = "ZVC_WorldEditRefused35";
  /// <summary>
  /// Apply resolves field numbers and bounds the package size through this map, so Register must
  /// run before any edit arrives.
  /// </summary>
  private static Dictionary<Field, ConfigEntryBase> settings;

  internal static void Register()
  {
    settings = new Dictionary<Field, ConfigEntryBase>
    {
      { Field.Recall, Plugin.Recall },
      { Field.Guard, Plugin.GuardRadius },
      { Field.Limit, Plugin.FollowLimit },
      { Field.Chance, Plugin.SpawnChance },
      { Field.Flee, Plugin.FleePercent },
      { Field.Recover, Plugin.RecoverPercent },
      { Field.Melee, Plugin.MeleeDistance },
      { Field.Ranged, Plugin.RangedDistance },
      { Field.FollowPortals, Plugin.FollowPortals },
      { Field.FreePortalCargo, Plugin.FreePortalCargo },
      { Field.Owner, Plugin.OwnerRange },
      { Field.Spacing, Plugin.WildSpacing },
      { Field.Border, Plugin.PlainsBorderRange },
      { Field.NorthFrequency, Plugin.NorthFrequency },
      { Field.GroundAim, Plugin.GroundAccuracy },
      { Field.FlyingAim, Plugin.FlyingAccuracy },
      { Field.Greeting, Plugin.GreetingInterval },
      { Field.IdleGesture, Plugin.IdleGestureInterval },
      { Field.WarChance, Plugin.BattleCryChance },
      { Field.ChantRadius, Plugin.ChantRadius },
      { Field.ToastDelay, Plugin.ToastInterval },
      { Field.PackColumns, Plugin.PackColumns },
      { Field.PackRows, Plugin.PackRows },
      { Field.Beds, Plugin.BedRespawn },
      { Field.Boarding, Plugin.BoatTravel },
      { Field.AllowPickup, Plugin.AllowPickup },
      { Field.AllowPersonalFollow, Plugin.AllowPersonalFollow },
      { Field.RecruitRations, Plugin.RecruitRations }
    };
    CampRules.RegisterFields(settings);
    settings.Add(Field.SeatedRest, Plugin.CampRestMinimum);
    settings.Add(Field.SongDance, Plugin.SingingDanceChance);
    settings.Add(Field.RecentNameWeight, Plugin.RecentNameWeight);
    settings.Add(Field.NameRecoveryDays, Plugin.NameRecoveryDays);
    settings.Add(Field.SettlementRadius, Plugin.SettlementRadius);
    settings.Add(Field.ResettlementMinutes, Plugin.ResettlementMinutes);
    RecruitmentPrices.RegisterFields(settings);
    RecallPrices.RegisterFields(settings);
    ZRoutedRpc rpc = ZRoutedRpc.instance;
    // On the server, an edit from a sender who is not a travel admin, or one that fails Apply,
    // earns the refusal call, while a successful edit gets no reply.
    rpc.Register<ZPackage>(Edit, delegate (long sender, ZPackage wire)
    {
      if (!ZNet.instance.IsServer())
        return;
      if (!WorldRules.IsTravelAdmin(sender) || !Apply(wire))
        rpc.InvokeRoutedRPC(sender, Rejected);
    });
    rpc.Register(Rejected, delegate (long sender)
    {
      // A client shows the refusal only when it comes from its server peer and a local player
      // exists.
      if (!ZNet.instance.IsServer() && sender == ZNet.instance.GetServerPeer()?.m_uid && Player.m_localPlayer)
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, Plugin.Text("Modification refusée par le serveur. Rouvre F8.", "The server declined the change. Reopen F8."));
    });
  }

  /// <summary>
  /// Each edit is an int field number and a float value, eight bytes per pair. Nothing is sent for
  /// an empty batch, before world rules are ready, or without admin rights and the inventory
  /// protocol.
  /// </summary>
  internal static void Submit(Dictionary<Field, float> edits)
  {
    if (edits.Count == 0 || !WorldRules.Ready || !WorldRules.TravelAdmin || !WorldRules.InventoryProtocol)
      return;
    ZPackage wire = new ZPackage();
    foreach (KeyValuePair<Field, float> edit in edits)
    {
      wire.Write((int)edit.Key);
      wire.Write(edit.Value);
    }
    if (ZNet.instance.IsServer())
    {
      wire.SetPos(0);
      Apply(wire);
    }
    else
      ZRoutedRpc.instance.InvokeRoutedRPC(Edit, wire);
  }

  /// <summary>
  /// Checks the whole batch before touching any setting, so it applies fully or not at all. The
  /// size must be a non-zero multiple of eight with at most one pair per registered field, and each
  /// pair must name a known field once with a finite value.
  /// </summary>
  private static bool Apply(ZPackage wire)
  {
    if (wire.Size() == 0
      || wire.Size() % 8 != 0
      || wire.Size() > settings.Count * 8)
      return false;
    Dictionary<ConfigEntryBase, object> changes = new Dictionary<ConfigEntryBase, object>();
    int Final(ConfigEntry<int> entry) => changes.TryGetValue(entry, out object pending) ? (int) pending : entry.Value;
    while (wire.GetPos() < wire.Size())
    {
      Field field = (Field)wire.ReadInt();
      float value = wire.ReadSingle();
      if (!settings.TryGetValue(field, out ConfigEntryBase entry)
        || changes.ContainsKey(entry)
        || float.IsNaN(value)
        || float.IsInfinity(value))
        return false;
      object boxed = value;
      if (entry.SettingType == typeof(bool))
      {
        // A bool must arrive as exactly 0 or 1, an int must be whole, and any non-bool value must
        // pass the entry's acceptable values.
        if (value != 0F && value != 1F) return false;
        boxed = value == 1F;
      }
      else
      {
        if (entry.SettingType == typeof(int))
        {
          if (value != Mathf.Round(value)) return false;
          boxed = (int)value;
        }
        if (!entry.Description.AcceptableValues.IsValid(boxed)) return false;
      }
      changes.Add(entry, boxed);
    }
    // Uses the values the settings would hold after the batch: raising flee to 30 while recover
    // stays 25 fails, since 25 ≤ 30, and ranged versus melee is checked the same way.
    if ((changes.ContainsKey(Plugin.FleePercent) || changes.ContainsKey(Plugin.RecoverPercent))
      && Final(Plugin.RecoverPercent) <= Final(Plugin.FleePercent))
      return false;
    if ((changes.ContainsKey(Plugin.MeleeDistance) || changes.ContainsKey(Plugin.RangedDistance))
      && Final(Plugin.RangedDistance) <= Final(Plugin.MeleeDistance))
      return false;
    ConfigFile file = Plugin.Instance.Config;
    // Saving on each set is turned off so the file is written once, and the finally block restores
    // the flag even if a setter throws.
    bool save = file.SaveOnConfigSet;
    file.SaveOnConfigSet = false;
    try
    {
      foreach (KeyValuePair<ConfigEntryBase, object> pending in changes)
        pending.Key.BoxedValue = pending.Value;
    }
    finally
    {
      file.SaveOnConfigSet = save;
    }
    if (save)
      file.Save();
    WorldRules.RequestIfNeeded();
    return true;
  }
}
