/*
 * Pairs a biome and a volley tactic with advice text built on demand. When a name is given, the
 * advice is a format string that receives the localized name.
 */
using System;

namespace Ellavex.SagaCompanions;

internal sealed class FieldNote(string name, Heightmap.Biome biome, VolleyTactic missiles, Func<string> words)
{
    internal readonly string Name = name;
    internal readonly Heightmap.Biome Biome = biome;
    internal readonly VolleyTactic Missiles = missiles;
    private readonly Func<string> advice = words;
    internal FieldNote(Heightmap.Biome biome, Func<string> words) : this(null, biome, VolleyTactic.Neutral, words) { }
    internal string Caption() => Name is null ? advice() : string.Format(advice(), Localization.instance.Localize(Name));
}
