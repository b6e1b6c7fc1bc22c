/*
 * Provides everything a companion needs to speak: one of ten voice styles, how many recorded takes
 * each line has, the subtitle for a take and how long it stays on screen. Audio comes from WAV
 * files embedded in the assembly. Load decodes each into a mono Unity clip on first request and
 * caches it by bank and name. Song picks one of two recordings by voice parity and passes voice /
 * 2 to ColourSolo, which filters the samples so that voices sharing a recording sound different.
 * Subtitles without take-specific text fall back to LegacySubtitle and its parallel French and
 * English tables.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ellavex.SagaCompanions;

static class Voices
{
    internal const int StyleCount = 10;
    /// <summary>
    /// The low bit comes from model and the rest from the seed shifted right without sign, so
    /// negative seeds stay in range; seed 7 with model 1 gives 2 * (3 % 5) + 1 = 7, and results
    /// span 0 to 9, matching StyleCount.
    /// </summary>
    internal static int Style(int seed, int model) => 2 * (int)((uint)(seed >>> 1) % 5u) + (model == 1 ? 1 : 0);

    internal static bool Greeting(Line line) => line == Line.Meet || line == Line.MeetAgain;
    internal static bool Conversation(Line line) => line == Line.FirstTalk || line == Line.Talk;

    /// <summary>
    /// Uses the longer of a per-line minimum and the clip length plus 0.6 seconds: a 4 second Dawn
    /// clip shows for 6 seconds, a 9 second one for 9.6. LastWords take 8, the longest text, gets
    /// 12 seconds.
    /// </summary>
    internal static float CaptionSeconds(Line line, float audioSeconds, int take) => Mathf.Max(
        line == Line.LastWords ? (take == 8 ? 12f : 7.5f) : line is Line.Dawn or Line.Dusk ? 6f : line == Line.BossOath ? 9f : 3f,
        audioSeconds + 0.6f);

    /// <summary>
    /// Counts match the take cases in Subtitle, e.g. 11 for LastWords takes 0 to 10; lines not
    /// listed, such as BossOath, LowAmmo and NoFood, get 2.
    /// </summary>
    internal static int Takes(Line line) => line == Line.LastWords ? 11 : line == Line.SelfThreat || line == Line.AllyThreat || line == Line.PatrolAlert ? 3 :
        line is Line.Dawn or Line.Dusk or Line.Meet or Line.MeetAgain or Line.SightEnemy or Line.Engage || Conversation(line) ? 4 : 2;

    /// <summary>
    /// Takes without their own case fall through to LegacySubtitle, so take 0 of Meet, Talk,
    /// SelfThreat and PatrolAlert uses the shared text. Plugin.Text receives French then English
    /// for every string except Skal, which is the same in both.
    /// </summary>
    internal static string Subtitle(Line line, int take = 0) => line switch
    {
        Line.Dawn => take switch
        {
            0 => Plugin.Text("Les corbeaux d’Odin nous ont devancés ce matin !", "Odin’s ravens beat us out of bed this morning!"),
            1 => Plugin.Text("Voilà l’aube. Mon père aurait déjà mis les rames à l’eau.", "Daybreak. My father would have his oars in the water by now."),
            2 => Plugin.Text("Un matin de plus en Midgard. Il me reste donc quelques histoires à vivre.", "Another morning in Midgard. I’ve a few more tales to live, then."),
            3 => Plugin.Text("Le jour se lève. Qui a le silex ? J’ai une marmite à mettre au feu.", "Day’s breaking. Who’s got the flint? I have a pot to put on."),
            _ => LegacySubtitle(line),
        },
        Line.Dusk => take switch
        {
            0 => Plugin.Text("Le soleil baisse. À qui le premier tour de garde ?", "The sun’s going down. Who’s taking first watch?"),
            1 => Plugin.Text("La nuit vient. C’est l’heure où mon clan se serrait autour du feu.", "Night’s coming. This is when my clan would gather round the fire."),
            2 => Plugin.Text("À cette heure-ci, chez nous, on sortait les dés en os.", "Back home we’d bring out the bone dice about now."),
            3 => Plugin.Text("Voilà le soir. J’échangerais bien ma part du butin contre une corne d’hydromel.", "Evening already. I’d trade my share of the spoils for a horn of mead."),
            _ => LegacySubtitle(line),
        },
        Line.BossOath => take switch
        {
            0 => Plugin.Text("N’aie pas peur de la mort. Si elle vient, accueille-la comme si tu t’allongeais près d’une belle femme.", "Don’t fear death. If it comes, welcome it as though you were lying down beside a beautiful woman."),
            1 => Plugin.Text("Comme les petits cochons vont grogner en entendant les souffrances du vieux sanglier !", "How the little pigs will grunt when they hear the old boar suffering!"),
            _ => LegacySubtitle(line),
        },
        Line.LastWords => take switch
        {
            0 => Plugin.Text("La mer est calme tout à coup. J’entends les rames de mon père.", "The sea has gone still. I can hear my father’s oars."),
            1 => Plugin.Text("Garde ma place près du feu. Je trouverai bien le chemin.", "Keep my place by the fire. I’ll find my way."),
            2 => Plugin.Text("Quand tu raconteras ma fin, n’oublie pas de leur dire que j’ai ri.", "When you tell them how I died, don’t forget to tell them I laughed."),
            3 => Plugin.Text("Au Valhalla, je choisirai le banc près de la porte. De là, je vous verrai arriver.", "In Valhalla I’ll take the bench by the door. From there I’ll see you all come in."),
            4 => Plugin.Text("Cela m’emplit de joie de savoir qu’Odin se prépare à un festin.", "It fills me with joy to know that Odin is getting ready for a feast."),
            5 => Plugin.Text("Bientôt, je boirai des cornes d’hydromel.", "Soon I’ll drink hornfuls of mead."),
            6 => Plugin.Text("Le héros qui entre au Valhalla ne se lamente pas sur sa mort.", "A hero entering Valhalla does not mourn their own death."),
            7 => Plugin.Text("Je n’entrerai pas en tremblant dans le palais d’Odin.", "I’ll walk into Odin’s hall without trembling."),
            8 => Plugin.Text("Et là-bas, j’attendrai que mes fils me rejoignent. Lorsqu’ils l’auront fait, je me délecterai du récit de leur triomphe.", "There I’ll wait for my sons to join me. When they do, I’ll take delight in hearing them tell of their triumph."),
            9 => Plugin.Text("Les Ases vont m’accueillir !", "The Aesir will welcome me!"),
            10 => Plugin.Text("Je me réjouis aussi que les Valkyries me mènent en ma demeure.", "It brings me joy, too, that the Valkyries are leading me home."),
            _ => LegacySubtitle(line),
        },
        Line.LowAmmo when take == 0 => Plugin.Text("Chef ! Je manque de munitions !", "Chief! I’m running short on ammunition!"),
        Line.LowAmmo => Plugin.Text("Chef, il me faudrait des munitions !", "Chief, I could use some ammunition!"),
        Line.NoFood when take == 0 => Plugin.Text("Chef ! Je n’ai plus rien à manger !", "Chief! I’ve got nothing left to eat!"),
        Line.NoFood => Plugin.Text("Tu as de quoi manger, chef ? Mon sac est vide !", "Any food to spare, chief? My pack is empty!"),
        Line.Meet => take switch { 1 => Plugin.Text("Tu viens de loin, toi ?", "Have you come far?"), 2 => Plugin.Text("Hé, belle journée pour marcher !", "Fine day for a walk!"), 3 => Plugin.Text("Une nouvelle tête par ici !", "A new face around here!"), _ => LegacySubtitle(line) },
        Line.MeetAgain => take switch { 0 => Plugin.Text("Tiens, te revoilà !", "There you are again!"), 1 => Plugin.Text("Alors, ce voyage ?", "How was the journey?"), 2 => Plugin.Text("Ça fait plaisir de te revoir.", "Good to see you again."), 3 => Plugin.Text("Le vent nous ramène au même endroit.", "The wind brings us back together."), _ => LegacySubtitle(line) },
        Line.FirstTalk => take switch { 0 => Plugin.Text("On ne s’est jamais parlé. D’où viens-tu ?", "We haven't spoken before. Where are you from?"), 1 => Plugin.Text("Approche ! Qu’est-ce qui t’amène par ici ?", "Come closer! What brings you here?"), 2 => Plugin.Text("Assieds-toi un instant. Raconte-moi ta route.", "Rest a moment. Tell me about your road."), 3 => Plugin.Text("Enfin quelqu’un à qui parler !", "At last, someone to talk to!"), _ => LegacySubtitle(line) },
        Line.Talk => take switch { 1 => Plugin.Text("Quoi de neuf depuis la dernière fois ?", "What's new since we last spoke?"), 2 => Plugin.Text("Tu avais quelque chose en tête ?", "Something on your mind?"), 3 => Plugin.Text("Alors, qu’est-ce qu’on fait ?", "So, what shall we do?"), _ => LegacySubtitle(line) },
        Line.SightEnemy => take switch { 0 => Plugin.Text("Doucement… Il y a du mouvement.", "Easy… something's moving."), 1 => Plugin.Text("Regarde, là-bas !", "Look, over there!"), 2 => Plugin.Text("Ouvre l’œil. Ça se rapproche.", "Keep watch. It's getting closer."), 3 => Plugin.Text("Tu as entendu ça ?", "Did you hear that?"), _ => LegacySubtitle(line) },
        Line.Engage => take switch { 0 => Plugin.Text("À l’assaut !", "Charge!"), 1 => Plugin.Text("Celui-là est pour moi !", "This one's mine!"), 2 => Plugin.Text("Pour le clan !", "For the clan!"), 3 => Plugin.Text("En avant !", "Forward!"), _ => LegacySubtitle(line) },
        Line.SelfThreat => take switch { 1 => Plugin.Text("Viens donc !", "Come on, then!"), 2 => Plugin.Text("Il fonce sur moi !", "It's coming for me!"), _ => LegacySubtitle(line) },
        Line.AllyThreat => take switch { 0 => Plugin.Text("Derrière toi !", "Behind you!"), 1 => Plugin.Text("Sur ta gauche !", "On your left!"), 2 => Plugin.Text("À ta droite !", "On your right!"), _ => LegacySubtitle(line) },
        Line.PatrolAlert => take switch { 1 => Plugin.Text("Aux armes ! On approche !", "To arms! Something's coming!"), 2 => Plugin.Text("Par ici ! J’en vois un !", "Over here! I see one!"), _ => LegacySubtitle(line) },
        Line.Skal => "SKÅL!",
        Line.HeavyPack => Plugin.Text("Attends-moi, mon sac est trop lourd !", "Wait for me, my pack is too heavy!"),
        Line.Rally => Plugin.Text("À l’attaaaaaque !!", "Chaaaarge!!"),
        _ => LegacySubtitle(line),
    };

    /// <summary>
    /// PatrolAlert, and Fallen while WorldRules.Beds is set, get fixed texts; every other line
    /// reads Fr and En at its enum value.
    /// </summary>
    static string LegacySubtitle(Line line) => line == Line.PatrolAlert ? Plugin.Text("Ennemi en vue !", "Enemy in sight!") :
        line == Line.Fallen && WorldRules.Beds ? Plugin.Text("Souviens-toi de moi…", "Remember me…") :
        Plugin.Text(Fr[(int)line], En[(int)line]);

    /// <summary>
    /// Rally has no recordings of its own and plays the even Engage takes: take 1 of voice 3 loads
    /// 3_Engage_2.
    /// </summary>
    internal static string Recording(int voice, Line line, int take) => line == Line.Rally ? $"{voice}_Engage_{take * 2}" : $"{voice}_{line}_{take}";

    /// <summary>
    /// The cache name keeps the line's own name, so Rally and Engage are cached under separate keys
    /// even when they come from one file.
    /// </summary>
    internal static AudioClip Clip(int voice, Line line, int take) => Load("Voices", $"{voice}_{line}_{take}", Recording(voice, line, take));
    /// <summary>
    /// For voice 7 this reads recording 1_song with tone 3, while the cache name stays 7_song.
    /// </summary>
    internal static AudioClip Song(int voice, int song) => Load("Chants", $"{voice}_{song}", $"{voice % 2}_{song}", voice / 2);
    internal static AudioClip Instruments(int song) => Load("Chants", $"band_{song}");

    /// <summary>
    /// Holds decoded clips by bank.name; a missing resource is logged and not cached, so each later
    /// request retries and logs again.
    /// </summary>
    static readonly Dictionary<string, AudioClip> Clips = new();

    static AudioClip Load(string bank, string name, string recording = null, int tone = -1)
    {
        // A cached clip is returned at once; otherwise the resource Saga.bank.name.wav is opened,
        // with recording in place of name when one is given.
        string key = bank + "." + name;
        if (Clips.TryGetValue(key, out AudioClip clip)) return clip;
        using Stream stream = typeof(Voices).Assembly.GetManifestResourceStream("Saga." + bank + "." + (recording ?? name) + ".wav");
        if (stream == null) { Plugin.Error("Missing audio " + key); return null; }
        using BinaryReader wav = new(stream);
        // Reads the fixed offsets of the canonical 44-byte WAV header: the sample rate at byte 24
        // and the data size in bytes at byte 40, halved into a count of 16-bit samples that are
        // then treated as one mono channel.
        stream.Position = 24L;
        int frequency = wav.ReadInt32();
        stream.Position = 40L;
        int count = wav.ReadInt32() / 2;
        byte[] raw = wav.ReadBytes(count * 2);
        float[] pcm = new float[count];
        // Joins little-endian byte pairs, casts them to short for the sign and scales by 1/32768,
        // so bytes 00 80 give -1 and ff 7f give just under 1.
        for (int i = 0; i < count; i++) pcm[i] = (short)(raw[2 * i] | raw[2 * i + 1] << 8) / 32768f;
        // Only songs pass a tone; voice and instrument clips keep the decoded samples.
        if (tone >= 0) ColourSolo(pcm, frequency, tone);
        clip = AudioClip.Create(name, count, 1, frequency, false);
        clip.SetData(pcm, 0);
        Clips.Add(key, clip);
        return clip;
    }

    internal static void ColourSolo(float[] samples, int frequency, int tone)
    {
        // Tone 2 is left unchanged; 0 adds low-end body and cuts air, 1 does the reverse, 3 raises
        // both and any other tone lowers both.
        if (tone == 2) return;
        float body = tone == 0 ? .22f : tone == 1 ? -.12f : tone == 3 ? .13f : -.2f;
        float air = tone == 0 ? -.18f : tone == 1 ? .17f : tone == 3 ? .15f : -.12f;
        // Each coefficient is 1 - exp(-constant / rate) for a one-pole smoother; at 44100 Hz
        // lowpass is about 0.046 and denoise about 0.29, so low follows only slow movement while
        // clean tracks most of the signal.
        float lowpass = 1f - Mathf.Exp(-2073.4512f / frequency);
        float denoise = 1f - Mathf.Exp(-15079.6455f / frequency);
        float low = 0f, clean = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float raw = samples[i];
            low += (raw - low) * lowpass;
            clean += (raw - clean) * denoise;
            // low carries the low band and raw - clean holds what the faster smoother misses, the
            // high band; the weighted sum is clamped to the clip range of -1 to 1.
            samples[i] = Mathf.Clamp(raw + body * low + air * (raw - clean), -1f, 1f);
        }
    }

    /// <summary>
    /// Entry i is the text for the Line whose value is i, so both tables must keep the same length
    /// and order.
    /// </summary>
    static readonly string[] Fr = { "Salut, voyageur !", "Je t'écoute.", "Marché conclu !", "Je te suis.", "Je veille ici.", "Vous remercie !", "À moi !", "Attention, on te vise !", "Que les vents te portent.", "Retrouve-moi aux stèles…", "Nos routes se rejoignent !", "Je me replie !" };
    static readonly string[] En = { "Greetings, traveller!", "I'm listening.", "A deal!", "Lead the way.", "I'll guard this place.", "Thank you!", "Come at me!", "Look out, you're their target!", "Fair winds.", "Find me at the stones…", "Together again!", "I'm falling back!" };
}
