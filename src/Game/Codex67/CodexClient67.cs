/*
 * Adds a craftable codex book item and a non-removable lectern piece to the game, and shows a
 * client-side window of codex pages whose unlock and read state comes from the server. Install
 * waits for vanilla prefabs and then Register clones both prefabs from the first candidate source
 * that exists. Using the book or interacting with the lectern sends an open request to the server.
 * The server's state message reaches CodexWindow67.OnState, which builds or refreshes the window,
 * and selecting an unlocked page sends a page-read message back. The Harmony patches keep the book
 * from being sold or crafted twice, keep Menu.Update from running while the window holds Escape,
 * and free the cursor while the window is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZaltaVel.Game.Spawn60;
using ZaltaVel.Logic.Codex67;

namespace ZaltaVel.Game.Codex67
{
    internal static class CodexClient67
    {
        /// <summary>
        /// These $ tokens are handed to VgText.L or Localization for display. TokBook is also
        /// written as the item's shared name, which IsBook matches against.
        /// </summary>
        internal const string TokBook = "$vg_l67codex_book";
        internal const string TokBookDesc = "$vg_l67codex_book_desc";
        internal const string TokLectern = "$vg_l67codex_lectern";
        internal const string TokLecternDesc = "$vg_l67codex_lectern_desc";
        internal const string TokHoverRead = "$vg_l67codex_hover_read";
        internal const string TokHaveBook = "$vg_l67codex_have_book";
        internal const string TokGotBook = "$vg_l67codex_got_book";
        internal const string TokNoRoom = "$vg_l67codex_no_room";
        /// <summary>
        /// Guards Register so the prefabs are created at most once, even if the event is raised
        /// again.
        /// </summary>
        private static bool _registered = false;

        /// <summary>
        /// A new array is built on every read. It lists the six Harmony patch classes declared
        /// below.
        /// </summary>
        internal static Type[] Patches
        {
            get
            {
                return new Type[]
                {
                    typeof(CodexUseItemPatch67),
                    typeof(CodexSellPatch67),
                    typeof(CodexCraftPatch67),
                    typeof(CodexCraftRequirementsPatch67),
                    typeof(CodexWindowMenuPatch67),
                    typeof(CodexWindowCursorPatch67)
                };
            }
        }

        /// <summary>
        /// Registration is deferred until Jotunn reports vanilla prefabs as available, because both
        /// prefabs are cloned from vanilla sources.
        /// </summary>
        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>
        /// Returns the first name whose prefab PrefabManager can find, or null if none exists or
        /// the list is empty. For example, with candidates {"A", "B"} where only B exists, it
        /// returns "B".
        /// </summary>
        private static string FirstExisting(IEnumerable<string> names)
        {
            return names.FirstOrDefault(n => PrefabManager.Instance.GetPrefab(n) != null);
        }

        private static void Register()
        {
            // Unsubscribes first, so later raises of the event do not call back in; _registered
            // covers any call that is already in flight.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            if (_registered)
            {
                return;
            }
            _registered = true;
            // The book and the lectern are built in separate try blocks, so a failure in one is
            // logged and does not prevent the other.
            try
            {
                string src = FirstExisting(CodexLectern67.BookSourceCandidates);
                if (src == null)
                {
                    throw new Exception("none of " + string.Join(", ", CodexLectern67.BookSourceCandidates) + " found");
                }
                ItemConfig cfg = new ItemConfig();
                cfg.Name = TokBook;
                cfg.Description = TokBookDesc;
                cfg.CraftingStation = "piece_workbench";
                // If the config entry or its value is null, the fallback string is parsed instead,
                // so the book always gets a recipe.
                cfg.Requirements = VgItems.ParseRequirements(Config67Codex.BookRecipe?.Value ?? "LeatherScraps:2,Resin:2");
                CustomItem ci = new CustomItem("VG_CodexBook67", src, cfg);
                // The shared data is overwritten after cloning, so the source item's name, weight,
                // stack size, value and flags do not carry over.
                ItemDrop.ItemData.SharedData sh = ci.ItemDrop.m_itemData.m_shared;
                sh.m_name = TokBook;
                sh.m_description = TokBookDesc;
                sh.m_weight = 0.1f;
                // A stack size of 1, together with the HasBook checks in OnGiveBook and the craft
                // patches, keeps a player at one copy.
                sh.m_maxStackSize = 1;
                sh.m_value = 0;
                sh.m_questItem = true;
                sh.m_teleportable = true;
                sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                VgRegister.AddItem(ci, new string[] { src });
                Plugin.Log.LogInfo("P-VAMP-67 codex: VG_CodexBook67 registered (<- " + src + ").");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not create VG_CodexBook67: " + ex.Message);
            }
            try
            {
                string src2 = FirstExisting(CodexLectern67.SourceCandidates);
                if (src2 == null)
                {
                    throw new Exception("none of " + string.Join(", ", CodexLectern67.SourceCandidates) + " found");
                }
                // The lectern is cloned from the first existing candidate, and the Piece fields
                // below replace the source's text and build cost.
                GameObject go = PrefabManager.Instance.CreateClonedPrefab("VG_CodexLectern67", src2);
                Piece piece = go.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = TokLectern;
                    piece.m_description = TokLecternDesc;
                    piece.m_canBeRemoved = false;
                    // An empty requirement array gives the piece no build cost.
                    piece.m_resources = new Piece.Requirement[0];
                }
                // DestroyImmediate removes the components before AddPrefab registers the prefab,
                // so the registered lectern has no WearNTear and no Chair.
                WearNTear wnt = go.GetComponent<WearNTear>();
                if (wnt != null)
                {
                    UnityEngine.Object.DestroyImmediate(wnt);
                }
                // Passing true includes inactive children, so no sitting interaction is left
                // anywhere on the clone. CodexLecternUse67 then supplies the interaction.
                foreach (Chair c in go.GetComponentsInChildren<Chair>(true))
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }
                go.AddComponent<CodexLecternUse67>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                Plugin.Log.LogInfo("P-VAMP-67 codex: VG_CodexLectern67 registered (<- " + src2 + ").");
            }
            catch (Exception ex2)
            {
                Plugin.Log.LogError("Could not create VG_CodexLectern67: " + ex2.Message);
            }
        }

        /// <summary>
        /// Matches either the drop prefab name or the shared name token, so an item with no drop
        /// prefab still counts when its name is TokBook. A null item gives false.
        /// </summary>
        internal static bool IsBook(ItemDrop.ItemData item)
        {
            return item != null && ((item.m_dropPrefab != null && item.m_dropPrefab.name == "VG_CodexBook67") || (item.m_shared != null && item.m_shared.m_name == TokBook));
        }

        /// <summary>
        /// A null player or a missing inventory counts as not having the book.
        /// </summary>
        internal static bool HasBook(Player p)
        {
            Inventory inv = (p != null) ? p.GetInventory() : null;
            return inv != null && inv.GetAllItems().Any(IsBook);
        }

        /// <summary>
        /// Binds the three client-side handlers by message name, and these names must match what
        /// the server sends.
        /// </summary>
        internal static void RegisterRpcs(ZRoutedRpc rpc)
        {
            VgNet.Client(rpc, "VG_Codex67_State", OnState);
            VgNet.Client(rpc, "VG_Codex67_GiveBook", OnGiveBook);
            VgNet.Client(rpc, "VG_Codex67_Result", OnResult);
        }

        /// <summary>
        /// The state arrives as one string. If Codex67Server.ParseState rejects it, the raw text is
        /// logged and the window and stored lists stay as they were.
        /// </summary>
        private static void OnState(long sender, ZPackage pkg)
        {
            string data = pkg.ReadString();
            bool open;
            List<string> unlocked;
            List<string> read;
            if (!Codex67Server.ParseState(data, out open, out unlocked, out read))
            {
                Plugin.Log.LogWarning("Codex: the server's state could not be read: \"" + data + "\"");
                return;
            }
            CodexWindow67.OnState(open, unlocked, read);
        }

        /// <summary>
        /// The package contents are ignored. With no local player, or when the player already holds
        /// a book, nothing happens, so repeated give messages never add a second copy.
        /// </summary>
        private static void OnGiveBook(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null || HasBook(p))
            {
                return;
            }
            // The lookup is null when ObjectDB is not ready or when Register failed to create the
            // book.
            GameObject prefab = (ObjectDB.instance != null) ? ObjectDB.instance.GetItemPrefab("VG_CodexBook67") : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Codex: VG_CodexBook67 is not in this game.");
                return;
            }
            // An exception from AddItem leaves added false, so a full inventory and a failed add
            // both show TokNoRoom.
            bool added = false;
            try
            {
                added = p.GetInventory().AddItem(prefab, 1);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Codex: the book was not added: " + ex.Message);
            }
            VgClient.Show(VgText.L(added ? TokGotBook : TokNoRoom, new object[0]));
        }

        /// <summary>
        /// The server's message string goes through VgText.Resolve before it is shown.
        /// </summary>
        private static void OnResult(long sender, ZPackage pkg)
        {
            VgClient.Show(VgText.Resolve(pkg.ReadString()));
        }

        /// <summary>
        /// Sends an empty package, so the server decides from the sender alone whether the book
        /// window opens.
        /// </summary>
        internal static void AskBook()
        {
            VgNet.ToServer("VG_Codex67_OpenBook", new ZPackage());
        }

        /// <summary>
        /// Sends the lectern's ZDOID so the server can tell which lectern was used.
        /// </summary>
        internal static void AskLectern(ZDOID lectern)
        {
            VgNet.ToServer("VG_Codex67_OpenLectern", VgNet.Pkg(new object[] { lectern }));
        }

        /// <summary>
        /// A null page id is sent as an empty string.
        /// </summary>
        internal static void SendPageRead(string page)
        {
            VgNet.ToServer("VG_Codex67_PageRead", VgNet.Pkg(new object[] { (page != null) ? page : "" }));
        }
    }

    /// <summary>
    /// Added to the lectern prefab in Register. It gives hover text and sends an open request on
    /// interact, and it does no UI work itself.
    /// </summary>
    internal sealed class CodexLecternUse67 : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName()
        {
            return VgText.L(CodexClient67.TokLectern, new object[0]);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // Joins the lectern name with the localized read hint, so the hover shows the name
            // followed by the hint.
            return VgText.L(CodexClient67.TokLectern, new object[0]) + Localization.instance.Localize(VgText.L(CodexClient67.TokHoverRead, new object[0]));
        }

        /// <summary>
        /// Holds, other humanoids and remote players are ignored. The object needs a valid ZNetView
        /// to have a ZDOID to send. Returning true only means a request went out, because the
        /// window opens later when the server state arrives with open set.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null || user != Player.m_localPlayer)
            {
                return false;
            }
            ZNetView nview = GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            CodexClient67.AskLectern(nview.GetZDO().m_uid);
            return true;
        }

        /// <summary>
        /// Returning false means no item can be used on the lectern.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }

    /// <summary>
    /// When the local player uses the codex book, an open request is sent and the vanilla use is
    /// skipped. Any other caller, item or exception lets the original run.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class CodexUseItemPatch67
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || !CodexClient67.IsBook(item))
                {
                    return true;
                }
                CodexClient67.AskBook();
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Codex book use: " + ex.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(StoreGui), "GetSellableItem")]
    internal static class CodexSellPatch67
    {
        /// <summary>
        /// Priority 0 is the lowest, so this postfix runs after higher-priority postfixes and its
        /// null result is the one that stays. Exceptions are swallowed and leave the result
        /// unchanged.
        /// </summary>
        [HarmonyPriority(0)]
        private static void Postfix(ref ItemDrop.ItemData __result)
        {
            try
            {
                if (CodexClient67.IsBook(__result))
                {
                    // A null result means the store has no sellable item for the book.
                    __result = null;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Skips vanilla crafting and shows TokHaveBook only when the selected recipe makes
    /// VG_CodexBook67 and the player already has one. Every other case, including an exception,
    /// runs the original.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CodexCraftPatch67
    {
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            try
            {
                Recipe r = (__instance != null) ? __instance.m_craftRecipe : null;
                if (r == null || r.m_item == null || r.m_item.gameObject.name != "VG_CodexBook67" || !CodexClient67.HasBook(player))
                {
                    return true;
                }
                player.Message(MessageHud.MessageType.Center, VgText.L(CodexClient67.TokHaveBook, new object[0]), 0, null, false);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Codex craft: " + ex.Message);
                return true;
            }
        }
    }

    /// <summary>
    /// Only narrows a true result to false. Calls with discover set are left alone, so the recipe
    /// can still be discovered while the requirements check reports it as not craftable for a
    /// player who holds a book.
    /// </summary>
    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class CodexCraftRequirementsPatch67
    {
        private static void Postfix(Player __instance, Recipe recipe, bool discover, ref bool __result)
        {
            try
            {
                if (!__result || discover || recipe == null || recipe.m_item == null || recipe.m_item.gameObject.name != "VG_CodexBook67")
                {
                    return;
                }
                if (CodexClient67.HasBook(__instance))
                {
                    __result = false;
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Holds the single codex window and its data in static fields, so all calls share one window
    /// at most.
    /// </summary>
    internal static class CodexWindow67
    {
        internal const string TokTitle = "$vg_l67codex_window_title";
        internal const string TokLocked = "$vg_l67codex_locked";
        internal const string TokLockedText = "$vg_l67codex_locked_text";
        internal const string TokHint = "$vg_l67codex_hint";
        internal const string TokClose = "$vg_l67codex_close";
        internal const string TokNew = "$vg_l67codex_new";
        /// <summary>
        /// Page ids taken from the server's state. Select also adds to Read locally, so a page
        /// loses its new tag before the server replies.
        /// </summary>
        private static readonly List<string> Unlocked = new List<string>();
        private static readonly List<string> Read = new List<string>();
        private static GameObject _root;
        private static bool _blocked;
        /// <summary>
        /// The frame number of the last close, or -1 before any close. HoldsEscape reads it.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>
        /// An index into Codex67Pages.Defs, or -1 when nothing is selected.
        /// </summary>
        private static int _selected = -1;
        private static Text _body;
        /// <summary>
        /// These lists follow the order of Codex67Pages.Defs, so index i in each refers to the same
        /// page.
        /// </summary>
        private static readonly List<Text> PageLabels = new List<Text>();
        private static readonly List<Image> PageFrames = new List<Image>();
        private static ScrollRect _scroll;
        /// <summary>
        /// Parsed lazily from CodexKeys67.Names and kept in the same order, so _keys[j] belongs to
        /// Names[j].
        /// </summary>
        private static KeyCode[] _keys;

        internal static bool IsOpen
        {
            get
            {
                return _root != null;
            }
        }

        /// <summary>
        /// Stays true for the frame in which the window closed, so a key press that closed it from
        /// ClientUpdate is not seen again by Menu.Update in that same frame.
        /// </summary>
        internal static bool HoldsEscape
        {
            get
            {
                return _root != null || Time.frameCount == _closedFrame;
            }
        }

        /// <summary>
        /// Both lists are replaced on every message, and null counts as empty. A new window is
        /// built only when open is true and none exists. If ChoiceWindow60 is open or the GUI is
        /// not ready, the state is still stored but no window appears. A false open flag does not
        /// close an existing window; it only refreshes it.
        /// </summary>
        internal static void OnState(bool open, List<string> unlocked, List<string> read)
        {
            Unlocked.Clear();
            Unlocked.AddRange(unlocked ?? new List<string>());
            Read.Clear();
            Read.AddRange(read ?? new List<string>());
            if (open && _root == null)
            {
                if (ChoiceWindow60.IsOpen || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
                {
                    return;
                }
                Build();
                // CodexKeys67.FirstPage picks the starting page. An out-of-range index is ignored
                // by Select.
                Select(CodexKeys67.FirstPage(Unlocked, Read));
            }
            else
            {
                if (_root != null)
                {
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Does nothing when no window exists. The window closes if the player is gone or dead or
        /// ChoiceWindow60 opens. Otherwise at most one key is handled per call, the first one in
        /// Names order that went down this frame.
        /// </summary>
        internal static void ClientUpdate(Player p)
        {
            if (_root == null)
            {
                return;
            }
            if (p == null || p.IsDead() || ChoiceWindow60.IsOpen)
            {
                Destroy();
                return;
            }
            if (_keys == null)
            {
                _keys = new KeyCode[CodexKeys67.Names.Length];
                for (int i = 0; i < _keys.Length; i++)
                {
                    try
                    {
                        // Names that do not parse as KeyCode become None and are skipped in the
                        // loop below.
                        _keys[i] = (KeyCode)Enum.Parse(typeof(KeyCode), CodexKeys67.Names[i]);
                    }
                    catch
                    {
                        _keys[i] = KeyCode.None;
                    }
                }
            }
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            for (int j = 0; j < _keys.Length; j++)
            {
                if (!(_keys[j] != KeyCode.None) || !Input.GetKeyDown(_keys[j]))
                {
                    continue;
                }
                int page;
                // CodexKeys67.Of maps the key name and Shift state to an action and, for page
                // keys, a page number.
                CodexKeys67.Key67 k = CodexKeys67.Of(CodexKeys67.Names[j], shift, out page);
                if (k == CodexKeys67.Key67.Close)
                {
                    Destroy();
                    return;
                }
                // CodexKeys67.Apply works out the new index from the action, page, current
                // selection and page count. Select ignores any result that is out of range.
                Select(CodexKeys67.Apply(k, page, _selected, Codex67Pages.Defs.Length));
                return;
            }
        }

        /// <summary>
        /// Closes the window and clears both state lists, so a later window shows nothing until new
        /// state arrives.
        /// </summary>
        internal static void Reset()
        {
            Destroy();
            Unlocked.Clear();
            Read.Clear();
        }

        /// <summary>
        /// Safe to call more than once. _closedFrame is only set when a window actually existed.
        /// The input block is released only if this class set it, and _blocked is cleared even when
        /// the release throws.
        /// </summary>
        private static void Destroy()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
                _closedFrame = Time.frameCount;
            }
            if (_blocked)
            {
                try
                {
                    GUIManager.BlockInput(false);
                }
                catch
                {
                }
                _blocked = false;
            }
            // Cleared references make Refresh return early after a close. Resetting _selected to
            // -1 makes the first Select in the next window count as a change.
            PageLabels.Clear();
            PageFrames.Clear();
            _body = null;
            _scroll = null;
            _selected = -1;
        }

        /// <summary>
        /// Re-selecting the current page sends nothing. A newly selected unlocked page is reported
        /// to the server and marked read locally. Locked pages can be selected to show the locked
        /// text, but they are never reported.
        /// </summary>
        private static void Select(int index)
        {
            if (index < 0 || index >= Codex67Pages.Defs.Length)
            {
                return;
            }
            bool changed = index != _selected;
            _selected = index;
            string id = Codex67Pages.Defs[index].Id;
            if (changed && Unlocked.Contains(id))
            {
                CodexClient67.SendPageRead(id);
                if (!Read.Contains(id))
                {
                    Read.Add(id);
                }
            }
            Refresh();
        }

        /// <summary>
        /// Layout uses anchor fractions. A dim full-screen backdrop holds a wood panel spanning
        /// 12-88% of the width and 8-92% of the height. The page buttons fill a left column between
        /// 87% and 14% of the panel height, and the text scroll view fills the right side.
        /// </summary>
        private static void Build()
        {
            GUIManager g = GUIManager.Instance;
            _root = new GameObject("VG_CodexWindow67", new Type[]
            {
                typeof(RectTransform),
                typeof(Image)
            });
            _root.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            Fill(_root, 0f, 0f, 1f, 1f);
            _root.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            GameObject pan = g.CreateWoodpanel(_root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 400f, 300f, false);
            Fill(pan, 0.12f, 0.08f, 0.88f, 0.92f);
            Transform panel = pan.transform;
            Label(panel, VgText.L(TokTitle, new object[0]), 0.03f, 0.9f, 0.97f, 0.98f, 34, g.ValheimOrange, TextAnchor.MiddleCenter);
            int count = Codex67Pages.Defs.Length;
            float top = 0.87f;
            float bottom = 0.14f;
            float slot = 0.008f;
            // Splits the column evenly after gaps of size slot. With 5 pages, h = (0.87 - 0.14 -
            // 0.032) / 5 = 0.1396, so page 0 spans 0.7304-0.87 and page 4 ends exactly at 0.14.
            float h = (top - bottom - slot * (float)(count - 1)) / (float)count;
            for (int i = 0; i < count; i++)
            {
                float hi = top - (float)i * (h + slot);
                float lo = hi - h;
                GameObject frm = new GameObject("VG_CodexPageFrame67_" + Codex67Pages.Defs[i].Id, new Type[]
                {
                    typeof(RectTransform),
                    typeof(Image)
                });
                frm.transform.SetParent(panel, false);
                // The frame is created before its button and is slightly larger, so it is drawn
                // behind the button. It shows as an orange border only on the selected page.
                Fill(frm, 0.025f, lo - 0.004f, 0.335f, hi + 0.004f);
                Image frame = frm.GetComponent<Image>();
                frame.color = g.ValheimOrange;
                frame.enabled = false;
                PageFrames.Add(frame);
                GameObject button = g.CreateButton("", panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 100f, 40f);
                Fill(button, 0.03f, lo, 0.33f, hi);
                Button b = button.GetComponent<Button>();
                // Turning navigation off stops keyboard or controller navigation from moving
                // between the buttons.
                b.navigation = new Navigation
                {
                    mode = Navigation.Mode.None
                };
                // A for loop shares one variable across iterations, so each listener needs its own
                // copy to select its own page.
                int index = i;
                b.onClick.AddListener(delegate()
                {
                    Select(index);
                });
                Text bt = button.GetComponentInChildren<Text>();
                if (bt != null)
                {
                    bt.supportRichText = true;
                    bt.fontSize = 20;
                    bt.alignment = TextAnchor.MiddleLeft;
                    bt.horizontalOverflow = HorizontalWrapMode.Wrap;
                    bt.verticalOverflow = VerticalWrapMode.Overflow;
                    RectTransform t = bt.rectTransform;
                    t.offsetMin = new Vector2(12f, t.offsetMin.y);
                }
                // A null label is still added, which keeps the list aligned with Defs. Refresh
                // skips null labels.
                PageLabels.Add(bt);
            }
            GameObject sv = DefaultControls.CreateScrollView(default(DefaultControls.Resources));
            sv.name = "VG_CodexText67";
            sv.transform.SetParent(panel, false);
            Fill(sv, 0.36f, 0.14f, 0.975f, 0.87f);
            Image bg = sv.GetComponent<Image>();
            if (bg != null)
            {
                bg.color = new Color(0f, 0f, 0f, 0.35f);
            }
            _scroll = sv.GetComponent<ScrollRect>();
            // Scrolling is vertical only, and the horizontal scrollbar object is removed below.
            _scroll.horizontal = false;
            _scroll.scrollSensitivity = 30f;
            if (_scroll.horizontalScrollbar != null)
            {
                UnityEngine.Object.Destroy(_scroll.horizontalScrollbar.gameObject);
                _scroll.horizontalScrollbar = null;
            }
            // The content is anchored to the top edge with a top pivot, so it grows downward as
            // the text gets longer.
            RectTransform content = _scroll.content;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            GameObject txt = g.CreateText("", content, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, g.AveriaSerifBold, 21, g.ValheimBeige, true, Color.black, 0f, 0f, false);
            _body = txt.GetComponent<Text>();
            RectTransform tr = _body.rectTransform;
            tr.anchorMin = new Vector2(0f, 1f);
            tr.anchorMax = new Vector2(1f, 1f);
            tr.pivot = new Vector2(0.5f, 1f);
            tr.offsetMin = new Vector2(16f, 0f);
            tr.offsetMax = new Vector2(-26f, 0f);
            tr.anchoredPosition = new Vector2(-5f, -10f);
            _body.alignment = TextAnchor.UpperLeft;
            _body.supportRichText = true;
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            _body.verticalOverflow = VerticalWrapMode.Overflow;
            // The fitter makes the text rectangle's height follow its preferred height, so long
            // pages extend the scrollable content.
            ContentSizeFitter fit = txt.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Label(panel, VgText.L(TokHint, new object[0]), 0.03f, 0.03f, 0.74f, 0.11f, 18, g.ValheimBeige, TextAnchor.MiddleLeft);
            GameObject close = g.CreateButton(VgText.L(TokClose, new object[0]), panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 200f, 50f);
            Fill(close, 0.78f, 0.03f, 0.97f, 0.11f);
            Button cb = close.GetComponent<Button>();
            cb.navigation = new Navigation
            {
                mode = Navigation.Mode.None
            };
            cb.onClick.AddListener(Destroy);
            // Blocks game input while the window is open. If blocking throws, _blocked stays false
            // and Destroy will not try to unblock.
            if (!_blocked)
            {
                try
                {
                    GUIManager.BlockInput(true);
                    _blocked = true;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Codex window: input not blocked: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Rebuilds every page label and the body text from Unlocked, Read and _selected. Unlocked
        /// unread pages get a new tag, and locked pages are greyed with a locked line.
        /// </summary>
        private static void Refresh()
        {
            if (_root == null)
            {
                return;
            }
            GUIManager g = GUIManager.Instance;
            Color locked = new Color(0.55f, 0.55f, 0.55f, 1f);
            for (int i = 0; i < Codex67Pages.Defs.Length && i < PageLabels.Count; i++)
            {
                CodexPageDef67 d = Codex67Pages.Defs[i];
                bool shown = Unlocked.Contains(d.Id);
                if (PageFrames[i] != null)
                {
                    PageFrames[i].enabled = i == _selected;
                }
                Text lab = PageLabels[i];
                if (lab == null)
                {
                    continue;
                }
                // For the first page this gives "1.  " followed by the localized title.
                string title = ((i + 1).ToString() + ".  " + VgText.L(d.TitleToken, new object[0]));
                lab.text = (shown ? (title + ((!Read.Contains(d.Id)) ? ("  <size=15><color=#ffcb57>" + VgText.L(TokNew, new object[0]) + "</color></size>") : "")) : (title + "\n<size=15>" + VgText.L(TokLocked, new object[0]) + "</size>"));
                lab.color = (shown ? g.ValheimBeige : locked);
            }
            if (_body == null)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            if (_selected >= 0 && _selected < Codex67Pages.Defs.Length)
            {
                CodexPageDef67 d2 = Codex67Pages.Defs[_selected];
                bool shown2 = Unlocked.Contains(d2.Id);
                // The title is orange for an unlocked page and grey for a locked one. An unlocked
                // page's body tokens are joined with blank lines; a locked page shows the locked
                // texts instead.
                sb.Append(shown2 ? "<size=30><color=#ff9c2e>" : "<size=30><color=#8c8c8c>").Append(VgText.L(d2.TitleToken, new object[0])).Append("</color></size>\n\n");
                if (shown2)
                {
                    IList<string> tokens = d2.BodyTokens();
                    for (int i2 = 0; i2 < tokens.Count; i2++)
                    {
                        sb.Append((i2 > 0) ? "\n\n" : "").Append(VgText.L(tokens[i2], new object[0]));
                    }
                }
                else
                {
                    sb.Append("<color=#a0a0a0>").Append(VgText.L(TokLocked, new object[0])).Append("\n\n").Append(VgText.L(TokLockedText, new object[0])).Append("</color>");
                }
            }
            _body.text = sb.ToString();
            // The forced rebuild makes preferredHeight reflect the new text before the content
            // height is set to it plus 24. A zero position scrolls back to the top.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_body.rectTransform);
            RectTransform rect = (_scroll != null) ? _scroll.content : null;
            if (rect != null)
            {
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, _body.preferredHeight + 24f);
                rect.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// Stretches the object over the given fractions of its parent with zero offsets, so its
        /// size follows the parent.
        /// </summary>
        private static void Fill(GameObject go, float x0, float y0, float x1, float y1)
        {
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMin = new Vector2(x0, y0);
            r.anchorMax = new Vector2(x1, y1);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.offsetMin = (r.offsetMax = Vector2.zero);
        }

        /// <summary>
        /// Creates the text through GUIManager and then re-anchors it with Fill, so the 100x30 size
        /// given at creation is replaced.
        /// </summary>
        private static Text Label(Transform parent, string text, float x0, float y0, float x1, float y1, int size, Color color, TextAnchor anchor)
        {
            GameObject go = GUIManager.Instance.CreateText(text, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, 100f, 30f, false);
            Fill(go, x0, y0, x1, y1);
            Text t = go.GetComponent<Text>();
            t.alignment = anchor;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class CodexWindowMenuPatch67
    {
        /// <summary>
        /// Returning false skips Menu.Update entirely while the window is open and during the frame
        /// it closed.
        /// </summary>
        private static bool Prefix()
        {
            return !CodexWindow67.HoldsEscape;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class CodexWindowCursorPatch67
    {
        /// <summary>
        /// Runs after the game sets its mouse capture and overrides it while the window is open, so
        /// the cursor stays unlocked and visible.
        /// </summary>
        private static void Postfix()
        {
            if (!CodexWindow67.IsOpen)
            {
                return;
            }
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
