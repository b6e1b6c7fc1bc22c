/*
 * Loads a tab-separated embedded table of animation names and durations once, when the type is
 * first used. FirstHit scales the stored duration of an attack's animation by attack speed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Ellavex.SagaCompanions
{
    internal static class SwingTiming
    {
        private static readonly Dictionary<string, float> Durations = ReadEvents();

        /// <summary>
        /// Each line is name, tab, number, parsed with the invariant culture. A duplicate name
        /// makes Add throw.
        /// </summary>
        private static Dictionary<string, float> ReadEvents()
        {
            var table = new Dictionary<string, float>(StringComparer.Ordinal);
            using (Stream input = typeof(SwingTiming).Assembly.GetManifestResourceStream("Saga.MeleeTiming"))
            using (var events = new StreamReader(input))
            {
                string line;
                while ((line = events.ReadLine()) != null)
                {
                    string[] parts = line.Split('\t');
                    table.Add(parts[0], float.Parse(parts[1], CultureInfo.InvariantCulture));
                }
                return table;
            }
        }

        /// <summary>
        /// Chained attacks look up the animation name with "0" appended. Non-positive speed, two or
        /// more random animations, or an unknown name give 0. Duration 0.6 at speed 1.5 gives 0.4.
        /// </summary>
        internal static float FirstHit(Attack attack, float speed)
        {
            if (speed <= 0f || attack.m_attackRandomAnimations >= 2) return 0f;
            string animation = attack.m_attackChainLevels > 1 ? attack.m_attackAnimation + "0" : attack.m_attackAnimation;
            return !Durations.TryGetValue(animation, out float duration) ? 0f : duration / speed;
        }
    }
}
