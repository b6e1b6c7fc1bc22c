/*
 * Derives a companion's look from an integer seed. The seed's low bit picks the model, and a
 * Random seeded with the same value picks the hair, an optional beard, and skin and tint colours
 * between fixed endpoints. ValidColor accepts a vector only if every component lies in 0 to 1
 * inclusive.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    internal struct Appearance
    {
        internal int Model;
        internal string Hair;
        internal string Beard;
        internal Vector3 Skin;
        internal Vector3 Tint;

        /// <summary>
        ///     One companion's look, drawn from a seed.
        /// </summary>
        internal static Appearance FromSeed(int seed)
        {
            System.Random roll = new System.Random(seed);
            // Only even seeds can get a beard, and three in four of those do; otherwise Beard is
            // empty. Because the beard roll happens only for even seeds, the later colour draws
            // shift with parity, so reordering these draws changes the look of every existing
            // seed.
            return new Appearance
            {
                Model = seed & 1,
                Hair = "Hair" + roll.Next(1, 15),
                Beard = (seed & 1) == 0 && roll.Next(4) != 0 ? "Beard" + roll.Next(1, 10) : "",
                Skin = Vector3.Lerp(new Vector3(0.43f, 0.29f, 0.23f), new Vector3(1f, 0.89f, 0.78f),
                    (float)roll.NextDouble()),
                Tint = Vector3.Lerp(new Vector3(0.14f, 0.09f, 0.06f), new Vector3(0.79f, 0.65f, 0.4f),
                    (float)roll.NextDouble())
            };
        }

        internal static bool ValidColor(Vector3 v)
        {
            return v.x >= 0 && v.x <= 1 && v.y >= 0 && v.y <= 1 && v.z >= 0 && v.z <= 1;
        }
    }
}
