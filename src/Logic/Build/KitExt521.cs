using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// A roof whose gables are stepped in the walls' own courses, used where the walls are in the
    /// stepped module family (stone, black marble) (RECIPES.md, Roofs). Each roof and wall set is
    /// derived once and reused.
    public static class KitExt521
    {
        static readonly Dictionary<string, KitRoofMaterial> Stepped = new Dictionary<string, KitRoofMaterial>(System.StringComparer.Ordinal);

        public static bool SteppedGables(KitMaterial m)
        {
            return m != null && (m.Name == KitMaterials.Stone.Name || m.Name == KitMaterials.BlackMarble.Name);
        }

        public static KitRoofMaterial GableFor(KitRoofMaterial roof, KitMaterial walls)
        {
            // Returned unchanged for no roof, for walls outside the stepped family, or for a roof
            // that already has steps.
            if (roof == null || !SteppedGables(walls) || roof.StepCourse != null)
                return roof;
            // The key uses the roof name and the wall pieces, not walls.Name, so materials with
            // the same courses share one derived roof.
            string key = roof.Name + "|" + string.Join(",", walls.Walls) + "|" + string.Join(",", walls.Narrow);
            // Lookup and insert share the lock, so each key is derived once.
            lock (Stepped)
            {
                KitRoofMaterial derived;
                if (Stepped.TryGetValue(key, out derived))
                    return derived;
                derived = new KitRoofMaterial
                {
                    Name = roof.Name + " (" + walls.Name + " steps)",
                    GableFill = roof.GableFill,
                    StepCourse = Enumerable.Concat(walls.Walls, walls.Narrow).ToArray(),
                };
                // Entries are copied one by one into the derived roof's own maps.
                foreach (var kv in roof.Slope)
                    derived.Slope[kv.Key] = kv.Value;
                foreach (var kv in roof.Ridge)
                    derived.Ridge[kv.Key] = kv.Value;
                foreach (var kv in roof.Corner)
                    derived.Corner[kv.Key] = kv.Value;
                Stepped[key] = derived;
                return derived;
            }
        }
    }
}
