// Stand-in for Jotunn's piece manager: keeps the custom pieces added and hands them back by name.
// Host hook: RaisePiecesRegistered() after items are registered at world start gives each piece its
// crafting station and requirements, puts it into the build table its config names (the table of
// the tool item that carries it in ObjectDB) and raises OnPiecesRegistered; a piece added after
// that is completed and put into its table as it is added.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance { get { return _instance ?? (_instance = new PieceManager()); } }

        public static event Action OnPiecesRegistered;

        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();
        private static bool _registered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null)
            {
                Main.Log.LogWarning("Custom piece has no prefab or Piece, not added");
                return false;
            }
            string name = customPiece.PiecePrefab.name;
            if (_pieces.ContainsKey(name))
            {
                Main.Log.LogWarning("Custom piece " + name + " already added");
                return false;
            }
            _pieces.Add(name, customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, false), Main.ModGuidOf(Assembly.GetCallingAssembly()));
            if (_registered) Complete(customPiece);
            return true;
        }

        public CustomPiece GetPiece(string pieceName)
        {
            return pieceName != null && _pieces.TryGetValue(pieceName, out CustomPiece piece) ? piece : null;
        }

        /// <summary>The build table of that name, or of the tool item of that name (e.g. Hammer), among ObjectDB's tool items, or null.</summary>
        private static PieceTable FindPieceTable(string tableName)
        {
            if (string.IsNullOrEmpty(tableName) || ObjectDB.instance == null) return null;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table != null && (table.name == tableName || item.name == tableName)) return table;
            }
            return null;
        }

        /// <summary>Host hook: completes each added piece and puts it into its build table, then raises OnPiecesRegistered.</summary>
        public static void RaisePiecesRegistered()
        {
            _registered = true;
            foreach (CustomPiece custom in Instance._pieces.Values) Complete(custom);
            Main.SafeInvoke(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }

        /// <summary>Gives the piece its crafting station and requirements and puts it into the build table its config names.</summary>
        private static void Complete(CustomPiece custom)
        {
            Configs.PieceConfig config = custom.Config;
            if (config == null) return;
            if (!string.IsNullOrEmpty(config.CraftingStation)) custom.Piece.m_craftingStation = PrefabManager.FindCraftingStation(config.CraftingStation);
            if (config.Requirements != null && config.Requirements.Length > 0)
                custom.Piece.m_resources = Configs.RequirementConfig.GetRequirements(config.Requirements);
            PieceTable table = FindPieceTable(config.PieceTable);
            if (table == null)
            {
                if (!string.IsNullOrEmpty(config.PieceTable)) Main.Log.LogWarning("Piece table " + config.PieceTable + " of " + custom.PiecePrefab.name + " not found");
                return;
            }
            if (!table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
        }
    }
}
