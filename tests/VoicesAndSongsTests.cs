using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ellavex.SagaCompanions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace VikingCompanions.Tests;

/// <summary>
/// Voices and subtitles, songs and toasts: clips recorded by AudioSource.Played, subtitles
/// by Chat's NPC texts. Each test works in its own patch of meadow at z = -650.
/// </summary>
[Collection("World")]
public sealed class VoicesAndSongsTests
{
    private static Player P => World.Player;

    private static void MoveTo(float x)
    {
        var at = new Vector3(x, 0f, -650f);
        ZoneSystem.instance.GetGroundHeight(at, out at.y);
        foreach (Companion old in Companion.All.Where(o => o && Vector3.Distance(o.transform.position, at) < 80f).ToList())
            ZNetScene.instance.Destroy(old.gameObject);
        P.transform.position = at;
        P.transform.rotation = Quaternion.identity;
        P.SetLookDir(Vector3.forward);
        // Longer than the 3.5 s throttle every Viking shares for greetings.
        Engine.Run(4f);
    }

    // The settings menu takes one spawn request at a time (4 s).
    private static Companion Spawn(bool recruited)
    {
        Companion c = Vikings.Spawn(recruited);
        Engine.Run(4f);
        return c;
    }

    private static void Remove(params Component[] things)
    {
        foreach (Component c in things) if (c) ZNetScene.instance.Destroy(c.gameObject);
        Engine.Frame();
    }

    // The player steps into the Viking's view, 5 m in front of it, until it speaks (at most 3 s).
    private static List<string> Approach(Companion v, int from)
    {
        for (int i = 0; i < 90 && Heard(v, from).Count == 0; i++)
        {
            P.transform.position = v.transform.position + v.transform.forward * 5f;
            P.SetLookDir(-v.transform.forward);
            Engine.Frame();
        }
        return Heard(v, from);
    }

    // The clips this Viking played (named style_Line_take, or style_song for songs) since the given mark.
    private static List<string> Heard(Companion v, int from) => AudioSource.Played.Skip(from)
        .Where(x => x.source && x.source.GetComponentInParent<Companion>() == v).Select(x => x.clip.name).ToList();

    private static string Caption(Companion v) => Chat.instance.m_npcTexts.FirstOrDefault(t => t.m_go == v.gameObject)?.m_text;

    private static (Line line, int take) Parse(string clip)
    {
        string[] parts = clip.Split('_');
        return (Enum.Parse<Line>(parts[1]), int.Parse(parts[2]));
    }

    // Passing most of a day takes too many frames: the clock is set forward.
    private static void SetClock(double seconds) => Traverse.Create(ZNet.instance).Field("m_netTime").SetValue(seconds);

    private static void Give(string item, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = amount;
        P.GetInventory().AddItem(data);
    }

    private static void Take(string item)
    {
        foreach (ItemDrop.ItemData data in P.GetInventory().GetAllItems().Where(i => i.m_dropPrefab && i.m_dropPrefab.name == item).ToList())
            P.GetInventory().RemoveItem(data);
    }

    // Opens the inventory (Tab), right-clicks the item's cell (use), closes the inventory.
    private static void UseFromInventory(string item)
    {
        ItemDrop.ItemData data = P.GetInventory().GetAllItems().First(i => i.m_dropPrefab && i.m_dropPrefab.name == item);
        Input.Tap(KeyCode.Tab);
        Engine.Run(0.1f);
        InventoryElement cell = InventoryGui.instance.m_playerGrid.m_elements.First(e => e.m_pos.x == data.m_gridPos.x && e.m_pos.y == data.m_gridPos.y);
        UnityEngine.EventSystems.UIPointer.Click((RectTransform)cell.transform, 1);
        Engine.Run(0.1f);
        Input.Tap(KeyCode.Tab);
        Engine.Run(0.1f);
    }

    [Fact]
    public void AVikingGreetsAComerOnceWithASubtitleAndSilentlyWithSubtitlesOff()
    {
        MoveTo(150f);
        int from = AudioSource.Played.Count;
        Companion v = Vikings.Spawn(false);
        List<string> said = Approach(v, from);
        int take = (int)(v.Data.GetLong(SocialMemory.Key(P.GetPlayerID(), false)) % 8);
        Assert.Equal(new[] { $"{v.VoiceStyle}_Meet_{take}" }, said);
        Assert.Equal(Voices.Subtitle(Line.Meet, take), Caption(v));
        // Away past the 13 m ring and back: within the greeting interval, no second greeting.
        Engine.Run(4f);
        P.transform.position += Vector3.forward * 20f;
        Engine.Run(2f);
        Assert.Empty(Approach(v, AudioSource.Played.Count));
        Remove(v);

        Plugin.Subtitles.Value = false;
        try
        {
            from = AudioSource.Played.Count;
            Companion quiet = Vikings.Spawn(false);
            Assert.Single(Approach(quiet, from));
            Assert.Null(Caption(quiet));
            Remove(quiet);
        }
        finally { Plugin.Subtitles.Value = true; }
    }

    [Fact]
    public void OpeningATalkPlaysTheOpeningLineShownOnTheCard()
    {
        MoveTo(250f);
        Companion v = Vikings.Spawn(true);
        Engine.Run(1.5f);
        int from = AudioSource.Played.Count;
        P.transform.position = v.transform.position + Vector3.back * 2f;
        P.SetLookDir(v.GetCenterPoint() - P.GetEyePoint());
        Engine.Frame();
        Input.Tap(KeyCode.E);
        Engine.Run(1.5f);
        (Line line, int take) = Assert.Single(Heard(v, from).Select(Parse), x => Voices.Conversation(x.line));
        Assert.Equal(Line.FirstTalk, line);
        Assert.NotNull(DrawnControls.Find(Voices.Subtitle(Line.FirstTalk, take)));
        // The card shows the words; no overlapping subtitle above the head.
        Assert.Null(Caption(v));
        Input.Tap(KeyCode.Escape);
        Engine.Run(0.2f);
        Assert.False(Dialogue.MenuOpen);
        Remove(v);
    }

    [Fact]
    public void AVikingCallsOutAnEnemyWithASubtitle()
    {
        MoveTo(350f);
        int from = AudioSource.Played.Count;
        Companion v = Vikings.Spawn(false);
        Approach(v, from);
        Engine.Run(6f);
        from = AudioSource.Played.Count;
        Character enemy = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"),
            v.transform.position + v.transform.forward * 14f, Quaternion.LookRotation(-v.transform.forward)).GetComponent<Character>();
        string call = null;
        for (int i = 0; i < 240 && call == null; i++)
        {
            Engine.Frame();
            call = Heard(v, from).FirstOrDefault();
        }
        Assert.NotNull(call);
        (Line line, int take) = Parse(call);
        Assert.Contains(line, new[] { Line.SightEnemy, Line.SelfThreat, Line.Engage, Line.Rally });
        Assert.Equal(Voices.Subtitle(line, take), Caption(v));
        Remove(enemy, v);
    }

    [Fact]
    public void AtDawnAndAtDuskOneNearbyVikingRemarks()
    {
        MoveTo(450f);
        Companion a = Spawn(true), b = Spawn(true);
        Engine.Run(7f);
        long day = EnvMan.instance.m_dayLengthSec;
        foreach (double point in new[] { 0.15, 0.85 })
        {
            double now = ZNet.instance.GetTimeSeconds();
            double at = (Math.Floor(now / day) + point) * day;
            SetClock(at > now ? at : at + day);
            int from = AudioSource.Played.Count;
            // A Viking that has just given a tip keeps quiet for 9 s, so the wait runs to 12 s.
            for (int i = 0; i < 360 && Remarks(a, from).Count + Remarks(b, from).Count == 0; i++) Engine.Frame();
            Line cue = point < 0.5 ? Line.Dawn : Line.Dusk;
            List<string> said = Remarks(a, from).Concat(Remarks(b, from)).ToList();
            int take = Parse(Assert.Single(said)).take;
            Assert.Equal(cue, Parse(said[0]).line);
            Companion speaker = Remarks(a, from).Count == 1 ? a : b;
            Assert.Equal(Voices.Subtitle(cue, take), Caption(speaker));
            // Nothing more in the same window.
            from = AudioSource.Played.Count;
            Engine.Run(3f);
            Assert.Empty(Remarks(a, from).Concat(Remarks(b, from)));
        }
        // Other lines (a tip at rest, supply calls) may come too.
        static List<string> Remarks(Companion v, int from) => Heard(v, from).Where(c => c.Contains("_Dawn_") || c.Contains("_Dusk_")).ToList();
        // On to the next morning, as others expect daylight.
        SetClock((Math.Floor(ZNet.instance.GetTimeSeconds() / day) + 1.3) * day);
        Remove(a, b);
    }

    [Fact]
    public void AtRestAHiredVikingGivesATipWithItsCaption()
    {
        MoveTo(550f);
        Companion v = Vikings.Spawn(true);
        Traverse.Create(typeof(Companion)).Field("nextHeardAdvice").SetValue(0f);
        int from = AudioSource.Played.Count;
        string tip = null;
        for (int i = 0; i < 60 && tip == null; i++)
        {
            Engine.Run(1f);
            tip = Heard(v, from).FirstOrDefault(c => c.Contains("_Talk_"));
        }
        Assert.NotNull(tip);
        int topic = v.Data.GetInt(Companion.AdviceTopic) - 1;
        Assert.Equal(FieldGuide.Topics[topic].Caption(), Caption(v));
        Remove(v);
    }

    [Fact]
    public void EnteringABiomeAHiredVikingGivesATipOnItInTheWindowsThatOfferOne()
    {
        // West along z = -380 the meadows end at x = -928, where the Black Forest begins.
        var start = new Vector3(-915f, 32f, -380f);
        foreach (Companion old in Companion.All.Where(o => o && Vector3.Distance(o.transform.position, start) < 80f).ToList())
            ZNetScene.instance.Destroy(old.gameObject);
        P.transform.position = start;
        P.transform.rotation = Quaternion.LookRotation(Vector3.left);
        P.SetLookDir(Vector3.left);
        Engine.Run(4f);
        Companion v = Spawn(true);
        long id = P.GetPlayerID(), day = EnvMan.instance.m_dayLengthSec;
        // The start of the next 480 s window, by day, that offers a forest tip or not, and no
        // meadow tip.
        double Window(bool tip) => Enumerable.Range(1, 200).Select(i => ((long)ZNet.instance.GetTimeSeconds() / 480L + i) * 480L)
            .First(at => at % day > day * 0.3 && at % day < day * 0.65 && !BiomePassage.OffersTip(id, Heightmap.Biome.Meadows, at)
                && BiomePassage.OffersTip(id, Heightmap.Biome.BlackForest, at) == tip) + 1;
        // The player walks west (or back east) past the border and waits there with the Viking
        // for a tip (the topic it gave, kept in its data: whether the player hears it depends on
        // when they last heard one from any Viking).
        bool Cross(Vector3 way)
        {
            P.transform.rotation = Quaternion.LookRotation(way);
            P.SetLookDir(way);
            Input.Press(KeyCode.W);
            Vikings.RunUntil(() => Mathf.Abs(P.transform.position.x + 928f) > 8f && (P.transform.position.x < -928f) == (way.x < 0f), 8f);
            Input.Release(KeyCode.W);
            return Vikings.RunUntil(() => v.Data.GetInt(Companion.AdviceTopic) != 0, 16f);
        }
        SetClock(Window(false));
        Assert.False(Cross(Vector3.left));
        Assert.False(Cross(Vector3.right));
        SetClock(Window(true));
        Assert.True(Cross(Vector3.left));
        Assert.Equal(Heightmap.Biome.BlackForest, FieldGuide.Topics[v.Data.GetInt(Companion.AdviceTopic) - 1].Biome);
        Remove(v);
    }

    [Fact]
    public void DrinkingFromATankardStartsASongTheHiredVikingsSingTogether()
    {
        MoveTo(650f);
        Companion a = Spawn(true), b = Spawn(true);
        Give("Tankard", 1);
        Give("MeadTasty", 2);
        Engine.Run(3f);
        UseFromInventory("Tankard");
        Assert.Equal("Tankard", P.GetCurrentWeapon()?.m_dropPrefab.name);
        int from = AudioSource.Played.Count;
        Input.ClickMouse(0);
        // The song starts 1.2 s after the drink; its caption once the toast is over.
        for (int i = 0; i < 150 && !new[] { Caption(a), Caption(b) }.Any(c => c?.StartsWith("♫") == true); i++) Engine.Frame();
        // Song clips are named style_song; voice lines have three parts.
        string sungA = Heard(a, from).Single(c => c.Split('_').Length == 2 && !c.StartsWith("band"));
        string sungB = Heard(b, from).Single(c => c.Split('_').Length == 2 && !c.StartsWith("band"));
        int song = int.Parse(sungA.Split('_')[1]);
        Assert.Equal($"{a.VoiceStyle}_{song}", sungA);
        Assert.Equal($"{b.VoiceStyle}_{song}", sungB);
        // The nearest singer leads with the band and the song's caption.
        Assert.Single(AudioSource.Played.Skip(from), x => x.clip.name == "band_" + song);
        Assert.Single(new[] { Caption(a), Caption(b) }, c => c == "♫ " + TankardSongs.Title(song));
        Assert.True(a.Singing && b.Singing);
        P.UnequipItem(P.GetCurrentWeapon(), false);
        Take("Tankard");
        Take("MeadTasty");
        Remove(a, b);
    }

    [Fact]
    public void DrinkingAPotionMakesNearbyCompanionsToastOnceWithinTheQuietTime()
    {
        MoveTo(750f);
        Companion a = Vikings.Spawn(true);
        Give("MeadHealthMinor", 1);
        Give("MeadStaminaMinor", 1);
        Engine.Run(3f);
        // A drink in another test may be less than the quiet time ago.
        ((IDictionary)AccessTools.Field(typeof(PotionToast), "lastDrink").GetValue(null)).Clear();
        int from = AudioSource.Played.Count;
        UseFromInventory("MeadHealthMinor");
        Engine.Run(0.5f);
        Assert.Single(Heard(a, from), c => c.Contains("_Skal_"));
        Assert.Equal("SKÅL!", Caption(a));
        // A second drink within the quiet time: no toast.
        from = AudioSource.Played.Count;
        UseFromInventory("MeadStaminaMinor");
        Engine.Run(0.5f);
        Assert.DoesNotContain(P.GetInventory().GetAllItems(), i => i.m_dropPrefab && i.m_dropPrefab.name == "MeadStaminaMinor");
        Assert.DoesNotContain(Heard(a, from), c => c.Contains("_Skal_"));
        Remove(a);
    }

    [Fact]
    public void CaptionTimesTakesAndSkyWindowsFollowTheirRules()
    {
        // A caption stays the line's minimum or the clip plus 0.6 s.
        Assert.Equal(3f, Voices.CaptionSeconds(Line.Meet, 2f, 0));
        Assert.Equal(4.6f, Voices.CaptionSeconds(Line.Meet, 4f, 0), 3);
        Assert.Equal(6f, Voices.CaptionSeconds(Line.Dawn, 1f, 0));
        Assert.Equal(12f, Voices.CaptionSeconds(Line.LastWords, 1f, 8));
        Assert.Equal(7.5f, Voices.CaptionSeconds(Line.LastWords, 1f, 3));
        // Takes rotate from the stored one; a sky remark never repeats the previous take.
        Assert.Equal(0, SocialMemory.Take(SocialMemory.Stamp(100, 3), 2, 4));
        Assert.Equal(2, SocialMemory.Take(0, 2, 4));
        Assert.Equal(new[] { 0, 1, 3 }, new[] { 0, 1, 2 }.Select(t => SkyRemarks.Take(4, 2, t)));
        Assert.Equal(2, SkyRemarks.Take(4, -1, 2));
        Assert.Equal("3_Engage_2", Voices.Recording(3, Line.Rally, 1));
        // Dawn at 0.14-0.19 of the day (odd stamps), dusk at 0.84-0.89 (even); heard up to 3 s late.
        Assert.Equal(7, SkyRemarks.Window(5700, 1800));
        Assert.Equal(8, SkyRemarks.Window(3 * 1800 + 0.85 * 1800, 1800));
        Assert.Equal(0, SkyRemarks.Window(3 * 1800 + 0.5 * 1800, 1800));
        Assert.Equal(0, SkyRemarks.Window(3 * 1800 + 0.19 * 1800, 1800));
        Assert.Equal(Line.Dawn, SkyRemarks.Cue(7));
        Assert.Equal(Line.Dusk, SkyRemarks.Cue(8));
        Assert.True(SkyRemarks.Timely(7, 3.14 * 1800 + 92, 1800));
        Assert.False(SkyRemarks.Timely(7, 3.14 * 1800 + 94, 1800));
        Assert.False(SkyRemarks.Timely(7, 3.14 * 1800 - 4, 1800));
    }
}
