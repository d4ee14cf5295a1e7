// Stand-in for Vampirizm's pieces: the vampire coffin (a bed carrying CoffinBed) and the blood altar,
// added to the Hammer's build table through Jötunn once the game's prefabs exist.
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Building
{
    internal static class VampirePieces
    {
        internal const string VampireCoffin = "VampirizmVampireCoffin";
        internal const string BloodAltar = "blood_altar";

        internal static void Add()
        {
            var coffin = new CustomPiece(VampireCoffin, "bed", new PieceConfig { PieceTable = "Hammer" });
            if (coffin.PiecePrefab != null) coffin.PiecePrefab.AddComponent<CoffinBed>();
            PieceManager.Instance.AddPiece(coffin);
            GameObject altar = PrefabManager.Instance.CreateEmptyPrefab(BloodAltar);
            altar.AddComponent<Piece>();
            PieceManager.Instance.AddPiece(new CustomPiece(altar, false, new PieceConfig { PieceTable = "Hammer" }));
        }
    }
}
