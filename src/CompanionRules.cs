/*
 * Holds companion decisions that need no game objects: when to retreat from a fight, a cutoff
 * value that falls as the facing dot product turns negative, and validation of a player-typed
 * name.
 */
using System;
using System.Text;
using System.Globalization;

namespace Ellavex.SagaCompanions;

/// Pure companion policy, kept free of game types so it can be tested directly.
internal static class CompanionRules
{
    internal const float FleeAt = 0.25f;
    internal const float RecoverAt = 0.5f;

    internal static bool ShouldRetreat(bool retreating, float healthFraction, bool hasEnemy)
    {
        // Without an enemy, a retreat never starts or continues.
        if (!hasEnemy) return false;
        // Hysteresis: a retreat starts at or below the flee threshold and lasts until health
        // reaches the recovery threshold, so it does not flicker around a single value.
        return retreating ? healthFraction < WorldRules.Recover : healthFraction <= WorldRules.Flee;
    }

    internal const int MaxNameLength = 24;

    internal static float RearCutoff(float facingDot)
    {
        // rear measures how far the facing points away, clamped to 0–1; any non-negative dot gives
        // 0.
        float rear = Math.Min(1f, Math.Max(0f, -facingDot));
        // Falls quadratically from 20000 at rear 0 to 7200 at rear 1; at rear 0.5 it is 20000 −
        // 12800 × 0.25 = 16800.
        return 20000f + (6400f - 19200f) * rear * rear;
    }

    internal static bool TryName(string input, out string name)
    {
        name = "";
        // Rejects blank input, and anything over 96 UTF-16 units, before any other work.
        if (string.IsNullOrWhiteSpace(input) || input.Length > 96) return false;
        string candidate;
        // Only spaces are trimmed; normalization throws on malformed text, and that counts as a
        // rejection.
        try { candidate = input.Trim(' ').Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { return false; }

        var builder = new StringBuilder(candidate.Length);
        bool hasName = false;
        bool previousSpace = false;
        for (int i = 0; i < candidate.Length; i += char.IsSurrogatePair(candidate, i) ? 2 : 1)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(candidate, i);
            int length = char.IsSurrogatePair(candidate, i) ? 2 : 1;
            char c = candidate[i];
            bool visibleName = char.IsLetterOrDigit(candidate, i);
            // A combining mark extends an already-valid visible name only.
            bool combiningMark = category == UnicodeCategory.NonSpacingMark ||
                category == UnicodeCategory.SpacingCombiningMark;
            // Allowed characters are letters, digits, spaces, hyphens, straight and curly
            // apostrophes, and combining marks that follow a letter or digit.
            if (!visibleName && !(combiningMark && hasName) && c != ' ' && c != '-' &&
                c != '\'' && c != '’') return false;
            // Runs of spaces collapse to one.
            if (c != ' ' || !previousSpace) builder.Append(candidate, i, length);
            hasName |= visibleName;
            previousSpace = c == ' ';
        }
        // Needs at least one letter or digit and at most 24 text elements, counted after the
        // spaces collapse.
        if (!hasName || new StringInfo(builder.ToString()).LengthInTextElements > MaxNameLength) return false;
        name = builder.ToString();
        return true;
    }
}
