/*
 * Holds the companion's combat advice as a table of notes. Each note is tied to an enemy name
 * token or to a biome, and carries a tactic and lazily built two-language text. A name index is
 * built once when the type loads, and For uses it to map a live Character to its note, falling
 * back to a shared boss note or an unknown note. Known, InvulnerablePhase and Protection answer
 * questions about the same enemy. NextTopic walks the table as a ring to pick the next tip that
 * fits the current or home biome, so callers keep an index and pass back the one last used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.SagaCompanions;

internal static class FieldGuide
{
    /// <summary>
    /// Unknown and OtherBoss have identical content, so only their references tell them apart. For
    /// returns OtherBoss for an unlisted boss, and Known compares against Unknown with
    /// ReferenceEquals, so any boss counts as known even without text of its own. Merging the two
    /// fields would make unlisted bosses read as unknown.
    /// </summary>
    static readonly FieldNote Unknown = new("", Heightmap.Biome.None, VolleyTactic.Neutral, null);
    static readonly FieldNote OtherBoss = new("", Heightmap.Biome.None, VolleyTactic.Neutral, null);

    /// <summary>
    /// Named entries come first and are found by the enemy's m_name token. The trailing entries
    /// carry only a biome and text, and are reached by index through NextTopic. Each text is a
    /// delegate, so Plugin.Text chooses between its two strings every time the text is read, not
    /// once at load, and {0} is left for the caller to fill. Inserting or reordering entries shifts
    /// the indices that NextTopic returns and that callers keep.
    /// </summary>
    internal static readonly FieldNote[] Topics =
    {
        new("$enemy_eikthyr", Heightmap.Biome.Meadows, VolleyTactic.Spread, () => Plugin.Text(
            "{0} baisse les bois avant de charger. Garde du souffle pour sortir de son éclair, puis frappe de côté.",
            "{0} lowers his antlers before a charge. Save some stamina to clear the lightning, then hit from the side.")),
        new("$enemy_gdking", Heightmap.Biome.BlackForest, VolleyTactic.Cover, () => Plugin.Text(
            "Tu sais ce qui fait mal à {0} ? Le feu. Quand les lianes fusent, mets un pilier entre vous. Si des racines poussent à tes pieds, change de pilier.",
            "Know what hurts {0}? Fire. Put a pillar between you when the vines fly. If roots sprout at your feet, find another pillar.")),
        new("$enemy_bonemass", Heightmap.Biome.Swamp, VolleyTactic.Spread, () => Plugin.Text(
            "{0} craint les masses. Bois ton hydromel antipoison avant de t’approcher et sors du nuage dès qu’il le crache.",
            "{0} is vulnerable to maces. Drink poison resistance mead before closing in, and leave the cloud as soon as it appears.")),
        new("$enemy_dragon", Heightmap.Biome.Mountain, VolleyTactic.Spread, () => Plugin.Text(
            "Quand {0} prend son envol, cours de côté sous la volée de glace. Garde tes flèches de feu pour le moment où elle plane.",
            "When {0} takes flight, run across the ice volley. Save fire arrows for when she hovers.")),
        new("$enemy_goblinking", Heightmap.Biome.Plains, VolleyTactic.Spread, () => Plugin.Text(
            "Contre {0}, je garde du vin d’orge contre le feu. Sous les météores, continue de courir et souviens-toi que les flèches ordinaires lui font peu de mal.",
            "I bring fire resistance barley wine for {0}. Keep moving under the meteors. Ordinary arrows barely hurt him.")),
        new("$enemy_seekerqueen", Heightmap.Biome.Mistlands, VolleyTactic.Spread, () => Plugin.Text(
            "{0} peut surgir de la brume. Garde une sortie derrière toi et frappe après sa ruée. Sa carapace résiste aux pointes.",
            "{0} can burst out of the mist. Keep an exit behind you and strike after her rush. Her shell resists piercing weapons.")),
        new("$enemy_fader", Heightmap.Biome.AshLands, VolleyTactic.Spread, () => Plugin.Text(
            "{0} ne craint pas le feu. Je prends une lame et je garde assez de souffle pour quitter le sol quand il s’embrase.",
            "Fire cannot hurt {0}. I bring a blade and save enough stamina to get off burning ground.")),
        new("$enemy_frozenking", Heightmap.Biome.DeepNorth, VolleyTactic.Spread, () => Plugin.Text(
            "{0} peut enchaîner deux coups de chaîne. Attends le second avant de riposter. Quand tes coups passent à travers lui, garde tes munitions.",
            "{0} can swing his chains twice. Wait for the second blow before committing. When your blows pass through him, save your ammunition.")),
        new("$enemy_skeletonfire", Heightmap.Biome.BlackForest, VolleyTactic.Spread, () => Plugin.Text(
            "Contre {0}, prends une masse et sors de portée quand les flammes s’étendent autour du squelette.",
            "Take a mace for {0} and step back when the flames spread around the skeleton.")),
        new("$enemy_fenringcultist_hildir", Heightmap.Biome.Mountain, VolleyTactic.Spread, () => Plugin.Text(
            "Contre {0}, garde le feu pour l’offensive. Ses griffes sont rapides et la glace peut jaillir tout autour de lui.",
            "Bring fire against {0}. Watch the quick claws and clear the ice bursting out around him.")),
        new("$enemy_goblinbrute_hildircombined", Heightmap.Biome.Plains, VolleyTactic.Cover, () => Plugin.Text(
            "Contre {0}, surveille aussi le chaman en hauteur. Un angle de mur coupe son tir pendant que la brute arrive.",
            "Against {0}, watch the shaman up high. A wall corner breaks his shot while the brute closes in.")),
        new("$enemy_troll", Heightmap.Biome.BlackForest, VolleyTactic.Cover, () => Plugin.Text(
            "{0} ? Je prends une lance ou un arc. Quand sa massue se lève, garde ta roulade pour la descente.",
            "{0}? I take a spear or bow. When the club rises, save your roll for the downswing.")),
        new("$enemy_drake", Heightmap.Biome.Mountain, VolleyTactic.Spread, () => Plugin.Text(
            "{0} marque une pause avant de cracher. Décale-toi pendant la salve et vise avec une flèche de feu quand il se stabilise.",
            "{0} pauses before spitting. Move sideways through the volley, then use a fire arrow when it steadies.")),
        new("$enemy_deathsquito", Heightmap.Biome.Plains, VolleyTactic.Neutral, () => Plugin.Text(
            "Au bourdonnement de {0}, tourne-toi vers lui. Tire pendant qu’il tourne ou garde ton coup pour sa charge en ligne droite.",
            "Hear {0} buzzing? Turn to face it. Shoot while it circles, or time one swing for its straight dive.")),
        new("$enemy_stonegolem", Heightmap.Biome.Mountain, VolleyTactic.Neutral, () => Plugin.Text(
            "{0} supporte le feu et le givre. Je préfère une masse et je frappe après le passage de son bras.",
            "{0} shrugs off fire and frost. I take a mace and wait for its arm to swing past.")),
        new("$enemy_gjall", Heightmap.Biome.Mistlands, VolleyTactic.Spread, () => Plugin.Text(
            "{0} lance des projectiles enflammés. Écarte-toi du point d’impact. Quand son ventre passe au-dessus de toi, bande ton arc.",
            "{0} fires burning projectiles. Get clear of the impact. When its belly passes overhead, draw your bow.")),
        new("$enemy_seekerbrute", Heightmap.Biome.Mistlands, VolleyTactic.Neutral, () => Plugin.Text(
            "{0} charge droit devant. Laisse passer sa tête et vise l’arrière quand il se retourne.",
            "{0} charges straight ahead. Let its head pass and go for the rear as it turns.")),
        new("$enemy_abomination", Heightmap.Biome.Swamp, VolleyTactic.Neutral, () => Plugin.Text(
            "{0} a beau être gorgée d’eau, son bois craint le feu. Évite de rester sous son tronc quand il se soulève.",
            "Waterlogged as it looks, {0} is weak to fire. Move clear when it lifts its trunk.")),
        new("$enemy_blobtar", Heightmap.Biome.Plains, VolleyTactic.Spread, () => Plugin.Text(
            "{0} crache du goudron. Bouge de côté pendant la salve, puis approche avec une masse quand il reprend son souffle.",
            "{0} spits tar. Move sideways through the volley, then close with a mace during the pause.")),
        new("$enemy_fallenvalkyrie", Heightmap.Biome.AshLands, VolleyTactic.Spread, () => Plugin.Text(
            "{0} peut cracher de loin, puis tournoyer au contact. Garde quelques pas libres pour sortir de ses ailes.",
            "{0} can spit from afar and spin up close. Leave room to get clear of its wings.")),
        new("$enemy_morgen", Heightmap.Biome.AshLands, VolleyTactic.Neutral, () => Plugin.Text(
            "{0} adore rouler avant de revenir frapper. Sors de sa trajectoire et garde le givre pour sa prochaine ouverture.",
            "{0} likes to roll before striking again. Clear its path and save your frost attack for the next opening.")),
        new("$enemy_serpent", Heightmap.Biome.Ocean, VolleyTactic.Neutral, () => Plugin.Text(
            "{0} craint le givre. Depuis le bateau, attends qu’il remonte avant de lâcher ta flèche.",
            "{0} is vulnerable to frost. From the boat, wait for it to surface before loosing your arrow.")),
        new("$enemy_charred_melee_Dyrnwyn", Heightmap.Biome.AshLands, VolleyTactic.Neutral, () => Plugin.Text(
            "Pour {0}, je préfère une lame à des flèches de feu. Frappe quand sa garde s’ouvre et garde du souffle pour reculer.",
            "For {0}, I favour a blade over fire arrows. Strike when his guard opens and save stamina to step away.")),
        new("$enemy_trollfrost", Heightmap.Biome.DeepNorth, VolleyTactic.Cover, () => Plugin.Text(
            "{0} sait lancer de loin et frapper le sol de près. Un rocher solide peut arrêter son tir, mais laisse un peu de place pour sortir de sa portée.",
            "{0} can throw from afar and slam the ground up close. A solid rock can stop the throw. Leave room to get away from the slam.")),
        new("$enemy_jotun_witch", Heightmap.Biome.DeepNorth, VolleyTactic.Cover, () => Plugin.Text(
            "{0} sait esquiver et lancer la foudre. Profite de la fin de son déplacement pour tirer. Le feu la blesse.",
            "{0} can dodge and cast lightning. Aim as she finishes moving. Fire hurts her.")),
        new("$enemy_wolf", Heightmap.Biome.Mountain, VolleyTactic.Neutral, () => Plugin.Text(
            "{0} est surtout dangereux en meute. Tiens un flanc à l’abri, garde ton bouclier prêt et concentre tes coups sur celui qui mord déjà.",
            "{0} is especially dangerous in a pack. Keep one flank covered, hold your shield ready and focus on the one already biting.")),
        new("$enemy_goblinbrute", Heightmap.Biome.Plains, VolleyTactic.Neutral, () => Plugin.Text(
            "Quand {0} lève sa massue pour frapper plusieurs fois, laisse finir la série avant de revenir au contact.",
            "When {0} raises his club for a flurry, let the series finish before closing in again.")),
        new(Heightmap.Biome.Meadows, () => Plugin.Text(
            "Ces chaumières te semblent vides ? Si tu entends un draugr derrière les planches, marque le village sur ta carte. On y reviendra mieux équipés.",
            "Those huts look empty? If you hear a draugr behind the boards, mark the village on your map. We can come back better equipped.")),
        new(Heightmap.Biome.BlackForest, () => Plugin.Text(
            "Quand un ours donne un coup de patte, j’attends la seconde griffe avant de revenir. Une flèche de feu lui fait bien plus mal qu’une flèche ordinaire.",
            "When a bear swipes, I wait for the next paw before stepping back in. A fire arrow hurts it more than a plain one.")),
        new(Heightmap.Biome.BlackForest, () => Plugin.Text(
            "Si un troll ramasse un rocher, garde les yeux sur sa main. Je pars de côté au lancer et je profite de sa pause pour bander mon arc.",
            "If a troll picks up a rock, watch its hand. I step sideways as it throws and draw my bow while it recovers.")),
        new(Heightmap.Biome.BlackForest, () => Plugin.Text(
            "Dans une chambre funéraire, ouvre une porte à la fois. Si les squelettes arrivent à plusieurs, recule dans l’encadrement avec ta massue.",
            "In a burial chamber, open one door at a time. If several skeletons come at once, fall back to the doorway with your club.")),
        new(Heightmap.Biome.Swamp, () => Plugin.Text(
            "Tu vois les torches vertes autour de cette porte en fer ? Pour entrer dans la crypte engloutie, il nous faut la clé que laisse l’Aîné.",
            "See the green torches by that iron gate? To get into the sunken crypt, we’ll need the key the Elder drops.")),
        new(Heightmap.Biome.Swamp, () => Plugin.Text(
            "Dans les cryptes, je ne pioche qu’un côté du tas de ferraille pour commencer. Par l’ouverture, on voit déjà qui nous attend dans la salle.",
            "In a crypt, I start by mining just one side of the muddy scrap pile. A small opening lets us see what’s waiting in the next room.")),
        new(Heightmap.Biome.Swamp, () => Plugin.Text(
            "Encore un draugr au même endroit ? Cherche un tas de cadavres. Je surveille les archers pendant que tu le détruis, ou on y passera la nuit.",
            "Another draugr in the same spot? Look for a body pile. I’ll watch for archers while you break it, or we’ll be here all night.")),
        new(Heightmap.Biome.Swamp, () => Plugin.Text(
            "La nuit, regarde aussi au-dessus des arbres. Si un spectre descend sur nous, gagne la terre ferme et prépare du feu. Le poison le laisse de marbre.",
            "At night, look above the trees too. If a wraith drifts down on us, get to dry ground and ready some fire. Poison won’t touch it.")),
        new(Heightmap.Biome.Mountain, () => Plugin.Text(
            "Un Fenring qui hurle la nuit peut bondir d’un coup. Laisse-lui de la place, esquive sur le côté au départ du saut et frappe à la retombée.",
            "A Fenring howling in the night can spring at you. Give it room, dodge sideways as it leaps, then strike when it lands.")),
        new(Heightmap.Biome.Mountain, () => Plugin.Text(
            "Dans les grottes de givre, les wargs mordent vite. Attire le premier dans le passage. Je garde mes flèches de feu pour les Fenrings dehors.",
            "Ulvs bite fast in frost caves. Draw the first one into the passage. I save my fire arrows for the Fenrings outside.")),
        new(Heightmap.Biome.Plains, () => Plugin.Text(
            "Devant un village fuling, j’attire d’abord la sentinelle la plus éloignée des huttes. Si un chaman lève son bâton, garde-le à l’œil et laisse-nous une retraite.",
            "At a Fuling village, I lure out the sentry farthest from the huts first. If a shaman raises its staff, keep an eye on it and leave us a way out.")),
        new(Heightmap.Biome.Plains, () => Plugin.Text(
            "Avant d’accoster dans les Plaines, écoute ce bourdonnement. J’aime mieux abattre le morstique depuis le pont que le découvrir en sautant à l’eau.",
            "Before landing in the Plains, listen for buzzing. I’d rather shoot the deathsquito from the deck than meet it when I jump into the water.")),
        new(Heightmap.Biome.Plains, () => Plugin.Text(
            "Cet ours maudit rôde la nuit. Ses flancs encaissent même les bonnes lames. J’emporte des flèches de feu et je laisse passer toute sa série de griffes.",
            "The Vile prowls at night. Even a good blade struggles against its hide. I bring fire arrows and wait out the whole flurry of claws."))
    };

    /// <summary>
    /// Static initialisers run in textual order, so this field must stay below Topics. Register
    /// reads Topics, which would still be null if this field came first.
    /// </summary>
    static readonly Dictionary<string, FieldNote> byName = Register();

    static Dictionary<string, FieldNote> Register()
    {
        // Ordinal comparison matches tokens exactly, case included. Add throws on a duplicate key,
        // so two Topics entries with the same name, or an alias that repeats a listed token, would
        // make the static initialiser fail and leave the whole class unusable.
        var notes = new Dictionary<string, FieldNote>(StringComparer.Ordinal);
        // Notes with a null Name are skipped, so For can only return a named note or one of the
        // two fallbacks.
        foreach (var note in Topics)
            if (note.Name != null) notes.Add(note.Name, note);
        // Each alias points at the same note instance under another token, so
        // $enemy_frozenking_p3, $enemy_goblinbrute_hildir and $enemy_goblin_hildir get the advice
        // stored for the token they copy. These lines must follow the loop, because the indexer
        // throws KeyNotFoundException if the source token has not been added yet.
        notes.Add("$enemy_frozenking_p3", notes["$enemy_frozenking"]);
        notes.Add("$enemy_goblinbrute_hildir", notes["$enemy_goblinbrute_hildircombined"]);
        notes.Add("$enemy_goblin_hildir", notes["$enemy_goblinbrute_hildircombined"]);
        // The dictionary is never changed after this point; lookups only read it.
        return notes;
    }

    internal static FieldNote For(Character enemy)
    {
        // The Unity bool conversion also treats a destroyed Character as false. Traces: m_name
        // "$enemy_troll" returns the troll note; an unlisted name with m_boss set returns
        // OtherBoss; a null enemy, an empty name or an unlisted non-boss returns Unknown. enemy is
        // tested again in the fallback because the first condition also fails when enemy itself is
        // null.
        return enemy && !string.IsNullOrEmpty(enemy.m_name) && byName.TryGetValue(enemy.m_name, out FieldNote note)
            ? note
            : enemy && enemy.m_boss ? OtherBoss : Unknown;
    }

    /// <summary>
    /// True for every listed token or alias and for any boss at all; false only when For falls back
    /// to Unknown, which includes a null enemy.
    /// </summary>
    internal static bool Known(Character enemy) => !ReferenceEquals(For(enemy), Unknown);

    internal static bool InvulnerablePhase(Character enemy)
    {
        // Non-bosses and null enemies never count, whatever their modifiers.
        if (!enemy || !enemy.m_boss) return false;
        HitData.DamageModifiers m = enemy.m_damageModifiers;
        // Only immunity to all eight damage types counts. A boss immune to seven types but not to
        // spirit, for instance, returns false.
        return m.m_blunt == HitData.DamageModifier.Immune
            && m.m_slash == HitData.DamageModifier.Immune
            && m.m_pierce == HitData.DamageModifier.Immune
            && m.m_fire == HitData.DamageModifier.Immune
            && m.m_frost == HitData.DamageModifier.Immune
            && m.m_poison == HitData.DamageModifier.Immune
            && m.m_lightning == HitData.DamageModifier.Immune
            && m.m_spirit == HitData.DamageModifier.Immune;
    }

    internal static int Protection(Character enemy)
    {
        // Gives the ResistanceMeads.ElementBit value of the element assigned to this enemy, or 0
        // for any other name or a null enemy. Names are matched here directly, not through byName,
        // so aliases need their own case. For example, $enemy_goblin_hildir is listed, while
        // $enemy_goblinbrute_hildir and $enemy_frozenking_p3 give 0.
        return enemy ? enemy.m_name switch
        {
            "$enemy_bonemass" or "$enemy_seekerqueen" or "$enemy_blobtar" => ResistanceMeads.ElementBit(HitData.DamageType.Poison),
            "$enemy_dragon" or "$enemy_drake" or "$enemy_fenringcultist_hildir" => ResistanceMeads.ElementBit(HitData.DamageType.Frost),
            "$enemy_fader" or "$enemy_gjall" or "$enemy_goblinking" or "$enemy_fallenvalkyrie" or
            "$enemy_skeletonfire" or "$enemy_goblinbrute_hildircombined" or "$enemy_goblin_hildir"
                => ResistanceMeads.ElementBit(HitData.DamageType.Fire),
            "$enemy_jotun_witch" or "$enemy_eikthyr" => ResistanceMeads.ElementBit(HitData.DamageType.Lightning),
            _ => 0
        } : 0;
    }

    /// <summary>
    /// Scans Topics as a ring starting at start and returns the first index whose biome equals here
    /// or home and that is not previous. Passing -1 as previous skips nothing. Returns -1 when
    /// nothing fits, including when the only fitting tip is previous. start must not be negative,
    /// since C# % keeps the sign of a negative operand and the index would fall outside the array.
    /// </summary>
    internal static int NextTopic(Heightmap.Biome here, Heightmap.Biome home, int start, int previous)
    {
        // At most one full lap of Topics.Length steps, so the loop always ends, and each index is
        // checked once.
        for (int step = 0; step < Topics.Length; step++)
        {
            // Example with the 40 topics: start 39, previous 39, here Plains, home Meadows. Step 0
            // lands on 39, but it is previous. Step 1 wraps to 0, the Eikthyr note, whose Meadows
            // biome matches home, so 0 is returned.
            int index = (start + step) % Topics.Length;
            if (index != previous && (Topics[index].Biome == here || Topics[index].Biome == home)) return index;
        }
        return -1;
    }
}
