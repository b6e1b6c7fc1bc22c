/*
 * Immutable value pairing an item id string with a count, both fixed by the constructor.
 */
using UnityEngine;

namespace Ellavex.SagaCompanions
{
    internal readonly struct CommissionGood
    {
        internal readonly string Id;
        internal readonly int Count;

        internal CommissionGood(string id, int count)
        {
            Id = id;
            Count = count;
        }
    }
}
