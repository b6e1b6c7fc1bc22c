using System.Collections.Generic;
using UnityEngine;

namespace Ellavex.SagaCompanions;

// Team selection must stay bounded when the world is crowded. Valheim
// exposes one global ledger, so index it per frame into 16 m spatial
// cells. Every caller still runs the original visibility, team, health,
// distance, and prefab checks on the smaller candidate list.
internal static class NearbyCharacters {
    private const float Cell = 16f;
    private static int frame = -1;
    private static readonly Dictionary<Vector2Int, List<Character>> sectors = new Dictionary<Vector2Int, List<Character>>();
    private static readonly Stack<List<Character>> pool = new Stack<List<Character>>();

    private static int CellAt(float coordinate) => Mathf.FloorToInt(coordinate / Cell);

    internal static void Collect(Vector3 origin, float range, List<Character> result) {
        result.Clear();
        List<Character> all = Character.GetAllCharacters();
        // Few characters, or a range that is non-positive or over 128 m, returns everyone. Callers
        // filter anyway.
        if (all.Count <= 16 || range <= 0f || range > 128f) {
            result.AddRange(all);
            return;
        }
        // The index is built once per frame and shared by all callers that frame. Cell lists go
        // back to the pool to avoid allocations.
        if (frame != Time.frameCount) {
            frame = Time.frameCount;
            foreach (List<Character> old in sectors.Values) {
                old.Clear();
                pool.Push(old);
            }
            sectors.Clear();
            foreach (Character character in all) {
                // Destroyed characters are left out of the index.
                if (!character) continue;
                Vector3 position = character.transform.position;
                Vector2Int sector = new Vector2Int(CellAt(position.x), CellAt(position.z));
                if (!sectors.TryGetValue(sector, out List<Character> list)) {
                    sectors.Add(sector, list = pool.Count > 0 ? pool.Pop() : new List<Character>());
                }
                list.Add(character);
            }
        }
        // Covers the square of cells around the range, so the result is a superset. For example, x
        // = 20 with range 10 covers cells 0 to 1.
        int first = CellAt(origin.x - range), last = CellAt(origin.x + range);
        int firstZ = CellAt(origin.z - range), lastZ = CellAt(origin.z + range);
        for (int x = first; x <= last; x++)
        for (int z = firstZ; z <= lastZ; z++)
            if (sectors.TryGetValue(new Vector2Int(x, z), out List<Character> list))
                result.AddRange(list);
    }

    internal static void Reset() {
        // A frame of −1 forces a rebuild on the next Collect.
        frame = -1;
        sectors.Clear();
        pool.Clear();
    }
}
