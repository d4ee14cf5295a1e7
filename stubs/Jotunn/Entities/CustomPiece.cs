// Stand-in for Jotunn's custom piece: a buildable prefab (a clone of a game piece under a new name,
// or a prefab given) with its Piece; the PieceConfig names the build table and category and, at
// registration, its crafting station and requirements.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            if (Piece != null) pieceConfig?.Apply(piecePrefab);
        }

        public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false, pieceConfig) { }
    }
}
