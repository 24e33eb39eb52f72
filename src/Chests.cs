using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class LabelStation
    {
        // The block's internal prefab name, fixed and unique so no other mod can collide with it. It is not
        // what players see — they see the name below, set on the cloned piece.
        internal const string PrefabName = "MP_LabelStation";
        // What players see, from the localisation table.
        internal static string Name { get => Loc.Token("lbl_piece_name"); }

        // Each station has 20 drawers.
        internal const int Count = 20;
        // How long a drawer's name and each of its entries may be, and how many entries it keeps.
        internal const int NameLongest = 16;
        internal const int EntriesMost = 12;
        internal const int EntryLongest = 24;
        internal const int ListLongest = 240;
        // How far from a chest the station serving it may stand.
        internal const float Reach = 50f;
        // Bit n set means drawer n's contents have been written; everything else is off.
        internal const string EditedKey = "MP_LabelEdited";
        // On a pinned chest: which station pinned it, and that station's spot in the world when it was set.
        internal const string FromKey = "MP_LabelFrom";
        internal const string FromAtKey = "MP_LabelFromAt";

        // A pinned chest keeps no reference to the station that names it: a reference does not survive being
        // saved and loaded. It keeps one number instead — which drawer it is pinned to, drawer n's number
        // being n + 1 so that zero can mean unpinned.
        internal const string SlotKey = "MP_LabelSlot";
        // What the chest is named and holds, already an answer: written when the chest is pinned and cleared
        // with it, so that even if the station's drawer cannot be followed the label stays on the chest.
        internal const string ChestNameKey = "MP_LabelName";
        internal const string ChestListKey = "MP_LabelList";

        internal static Synced<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;

        // The piece is registered once per session.
        private static bool _registered;
        private static readonly string[] Bases = { "piece_table", "piece_tablesquare", "piece_table_oak" };
        /// <summary>
        /// The first sixteen drawers take these kinds as default name and list, in this order;
        /// drawers 16 to 19 have no default and start empty.
        /// </summary>
        private static readonly string[] Defaults = { "weapons", "armour", "ammo", "tools", "food", "meat", "seeds", "meads", "ore", "metal", "wood", "stone", "hides", "trophies", "valuables", "materials" };
        private static readonly char[] Separators = { ',', ';', '/', '\n', '\r', '|', '+', '&' };

        /// <summary>
        /// Cached chest labels, keyed by the chest's Unity instance id, which holds only for this
        /// session; cleared whenever any drawer is written or the setting changes.
        /// </summary>
        private static readonly Dictionary<int, Cached> Chests = new Dictionary<int, Cached>();
        // The stations currently loaded in this session.
        private static readonly List<LabelStationPiece> Stations = new List<LabelStationPiece>();
        private static readonly List<Piece> Pieces = new List<Piece>();

        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current = SafeAccess.FieldRef<InventoryGui, Container>("m_currentContainer");
        // Container.CheckAccess, reached by name, taking the asking player's id.
        private static readonly Func<Container, long, bool> ChestAllows = SafeAccess.Call<Func<Container, long, bool>>(
            typeof(Container), "CheckAccess", new[] { typeof(long) });

        internal static bool On { get => Enabled != null && Enabled.Value; }

        // Clones a table into the label station and adds it to the hammer, stripped of the table's own
        // interaction so that only the station's remains.
        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            try
            {
                GameObject prefab = null;
                string from = null;
                foreach (string baseName in Bases)
                {
                    if (PrefabManager.Instance.GetPrefab(baseName) == null) continue;
                    prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, baseName);
                    if (prefab != null) { from = baseName; break; }
                }

                if (prefab == null || prefab.GetComponent<Piece>() == null)
                {
                    Plugin.Log.LogWarning("Could not clone a table for the label station, so it is unavailable this session.");
                    return;
                }

                foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
                    if (component is Hoverable || component is Interactable || component is CraftingStation)
                        UnityEngine.Object.DestroyImmediate(component, true);
                prefab.AddComponent<LabelStationPiece>();

                PieceConfig config = new PieceConfig
                {
                    Name = Name,
                    Description = Loc.Token("lbl_piece_desc"),
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Furniture,
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                        new RequirementConfig { Item = "Coal", Amount = 2, Recover = true },
                        new RequirementConfig { Item = "Resin", Amount = 2, Recover = true }
                    }
                };
                CustomPiece custom = new CustomPiece(prefab, false, config);
                if (custom.Piece != null) Pieces.Add(custom.Piece);
                if (PieceManager.Instance.AddPiece(custom))
                    Plugin.Log.LogInfo("Registered the label station, built from '" + from + "'.");

                ConfigSync.Changed += Apply;
                PieceManager.OnPiecesRegistered += Apply;
                Apply();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not make the label station, so it is unavailable this session. " + e.Message);
            }
        }

        // The piece is buildable only while the feature is on.
        internal static void Apply()
        {
            bool on = On;
            foreach (Piece piece in Pieces)
                if (piece != null) piece.m_enabled = on;
            Chests.Clear();
        }

        /// <summary>
        /// Drawer n's name and list are stored on the station under their own keys, e.g. drawer 3
        /// as "MP_Label3N" and "MP_Label3L".
        /// </summary>
        private static string NameField(int slot) { return "MP_Label" + slot + "N"; }
        private static string ListField(int slot) { return "MP_Label" + slot + "L"; }

        private static bool Edited(ZDO zdo, int slot)
        {
            // Drawer numbers run 0 to 19, so every edited bit fits in the one int; drawer 3 edited
            // sets bit 8.
            return zdo != null && (zdo.GetInt(EditedKey, 0) & (1 << slot)) != 0;
        }

        // What a drawer names itself and holds until a player says otherwise.
        internal static string DefaultName(int slot)
        {
            if (slot < 0 || slot >= Defaults.Length) return "";
            return Loc.T("lbl_def_" + Defaults[slot]);
        }
        internal static string DefaultList(int slot)
        {
            if (slot < 0 || slot >= Defaults.Length) return "";
            return Defaults[slot];
        }

        // The drawer's own words and contents, falling back to the drawer's defaults until a player has
        // written some.
        internal static string LabelName(ZDO zdo, int slot)
        {
            if (zdo == null || slot < 0 || slot >= Count) return "";
            return Edited(zdo, slot) ? zdo.GetString(NameField(slot), "") : DefaultName(slot);
        }
        internal static string LabelList(ZDO zdo, int slot)
        {
            if (zdo == null || slot < 0 || slot >= Count) return "";
            return Edited(zdo, slot) ? zdo.GetString(ListField(slot), "") : DefaultList(slot);
        }

        // A label is read up to sixteen characters only: cut back to that, with rich-text brackets stripped
        // so nothing written in there can break the names of the chests it is pinned to.
        internal static string CleanName(string text)
        {
            // Rich-text brackets are dropped before the length cut, so the sixteen characters
            // count only what is shown.
            text = (text ?? "").Replace("<", "").Replace(">", "").Replace("\n", " ").Replace("\r", " ").Trim();
            return text.Length <= NameLongest ? text : text.Substring(0, NameLongest).Trim();
        }

        // The contents of a drawer as entries: split on any of the separators, trimmed, empties and
        // repeats dropped, each entry and their number cut back to the limits above.
        internal static string[] Entries(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new string[0];
            // Brackets become spaces rather than vanishing, so "a<b" splits into nothing joined;
            // repeats compare ignoring case, keeping the first spelling seen.
            return text.Replace("<", " ").Replace(">", " ").Split(Separators)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Select(p => p.Length > EntryLongest ? p.Substring(0, EntryLongest).Trim() : p)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(EntriesMost)
                .ToArray();
        }

        internal static string CleanList(string text)
        {
            // Joined one clean way, and cut back to what a drawer keeps.
            string joined = string.Join(", ", Entries(text));
            // Twelve entries of twenty-four characters plus separators can reach 310 characters,
            // so the joined text is cut at 240, possibly through an entry.
            return joined.Length <= ListLongest ? joined : joined.Substring(0, ListLongest);
        }

        // What a drawer holds, in the words the game uses for it.
        internal static string Shown(string list)
        {
            string[] entries = Entries(list);
            if (entries.Length == 0) return Loc.T("lbl_list_empty");
            return string.Join(", ", entries.Select(Pretty).ToArray());
        }

        // A default kind is shown by the first of its localised words, capitalised; anything else as written.
        private static string Pretty(string entry)
        {
            string key = entry.ToLowerInvariant();
            // "misc" is shown through the word table too, although it is no drawer's default.
            if (Array.IndexOf(Defaults, key) >= 0 || key == "misc")
            {
                string word = (Loc.T("stor_words_" + key) ?? "").Split(',')[0].Trim();
                // An untranslated key is not a word to be shown.
                if (word.Length > 0 && !word.StartsWith("stor_words_", StringComparison.Ordinal)) return char.ToUpper(word[0]) + word.Substring(1);
            }
            return entry;
        }

        // Writes a drawer's name and list on the station, marking the drawer as edited. A null name or list
        // keeps what the drawer shows now.
        internal static void WriteLabel(ZNetView view, int slot, string name, string list)
        {
            if (!On || view == null || !view.IsValid() || slot < 0 || slot >= Count) return;
            // Only the owner of the station's ZDO may write to it; when ownership cannot be taken,
            // nothing is written.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return;

            ZDO zdo = view.GetZDO();
            // What the drawer shows now, kept for whichever of the two was not given.
            string written = LabelName(zdo, slot);
            string sent = LabelList(zdo, slot);
            // The current values are read before either is written, so a null argument keeps the
            // drawer's shown text, defaults included, now stored as edited.
            zdo.Set(NameField(slot), name != null ? CleanName(name) : written);
            zdo.Set(ListField(slot), list != null ? CleanList(list) : sent);
            zdo.Set(EditedKey, zdo.GetInt(EditedKey, 0) | (1 << slot));

            // Every cached chest label may be stale now.
            Chests.Clear();
        }

        private static ZNetView ViewOf(Container chest)
        {
            ZNetView view = chest != null ? chest.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view : null;
        }

        // A chest's label, asked per tooltip, so kept for two seconds rather than read every frame.
        private sealed class Cached { public float Until; public string Name; public string[] Parts; }

        private static Cached Read(Container chest)
        {
            if (!On || chest == null) return null;

            int key = chest.GetInstanceID();
            Cached cached;
            // A cache entry is trusted only while Until lies ahead; after two seconds the ZDO is
            // read again.
            if (Chests.TryGetValue(key, out cached) && cached.Until > Time.time) return cached;

            Cached found = null;
            ZNetView view = ViewOf(chest);
            ZDO zdo = view != null ? view.GetZDO() : null;
            // The stored number is drawer + 1, so a missing key gives -1 and leaves the chest
            // unlabelled.
            int number = zdo != null ? zdo.GetInt(SlotKey, 0) - 1 : -1;
            if (zdo != null && number >= 0 && number < Count)
            {
                // The name and contents written on the chest stand unless its station's drawer can be followed.
                string name = zdo.GetString(ChestNameKey, "");
                string list = zdo.GetString(ChestListKey, "");
                // The station's drawer, when it can be found, overrides the copy on the chest, so
                // later edits reach every pinned chest.
                ZDO station = StationOf(zdo, chest.transform.position);
                if (station != null && station.IsValid())
                {
                    name = LabelName(station, number);
                    list = LabelList(station, number);
                }

                if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(list))
                    found = new Cached
                    {
                        Name = string.IsNullOrWhiteSpace(name) ? null : name,
                        // Lower case, so entries are matched regardless of how they were written.
                        Parts = Entries(list).Select(e => e.ToLowerInvariant()).ToArray()
                    };
            }

            // An unlabelled chest is cached too, so it is not read again for two seconds.
            if (found == null) found = new Cached { Name = null, Parts = new string[0] };
            found.Until = Time.time + 2f;
            Chests[key] = found;
            // Above 512 entries only expired ones are dropped; if all are fresh, the map keeps
            // growing until the next clear.
            if (Chests.Count > 512)
                foreach (int stale in Chests.Where(kv => kv.Value.Until < Time.time).Select(kv => kv.Key).ToList())
                    Chests.Remove(stale);
            return found;
        }

        // The station a chest has been pinned from: that object by its id, or a loaded station nearby —
        // provided it stands where the pinning station stood.
        private static ZDO StationOf(ZDO chest, Vector3 chestAt)
        {
            Vector3 stood = chest.GetVec3(FromAtKey, Vector3.zero);
            // A zero position means no place was recorded, so the position check is skipped and
            // any station found counts.
            bool witness = stood != Vector3.zero;
            // Found by its id whenever it is loaded.
            ZDOID id = chest.GetZDOID(FromKey);
            ZDO object_ = id != ZDOID.None && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // The id alone is not enough: the object must still be a label station standing within
            // half a unit (0.25 squared) of where it was pinned from.
            if (object_ != null && object_.IsValid() && object_.GetPrefab() == StationHash &&
                (!witness || (object_.GetPosition() - stood).sqrMagnitude < 0.25f))
                return object_;

            // Otherwise only a loaded station at that spot counts, which keeps a leftover pin on a chest from
            // following a station that is no longer there.
            LabelStationPiece nearby = Nearest(witness ? stood : chestAt);
            // Without a recorded place, the nearest station to the chest itself within reach
            // serves instead.
            if (nearby == null || !nearby.Placed || (witness && (nearby.transform.position - stood).sqrMagnitude > 0.25f)) return null;
            return nearby.View.GetZDO();
        }

        internal static string NameOf(Container chest)
        {
            return Read(chest)?.Name;
        }

        internal static string[] PartsOf(Container chest)
        {
            Cached cached = Read(chest);
            return cached != null ? cached.Parts : new string[0];
        }

        internal static bool Has(Container chest)
        {
            Cached cached = Read(chest);
            return cached != null && cached.Parts.Length > 0;
        }

        // Pin a drawer to a chest, or take it off: a letter naming which station that drawer is, or none.
        internal static void Pin(Container chest, LabelStationPiece station, int slot)
        {
            ZNetView view = ViewOf(chest);
            Player player = Player.m_localPlayer;
            if (!On || view == null) return;
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return;

            ZDO zdo = view.GetZDO();
            ZDO ldo = station != null && station.View != null && station.View.IsValid() ? station.View.GetZDO() : null;
            // No station or an out-of-range drawer unpins the chest, clearing every key written
            // when it was pinned.
            if (ldo == null || slot < 0 || slot >= Count)
            {
                zdo.Set(SlotKey, 0);
                zdo.Set(ChestNameKey, "");
                zdo.Set(ChestListKey, "");
                zdo.Set(FromKey, ZDOID.None);
                zdo.Set(FromAtKey, Vector3.zero);
                Chests.Remove(chest.GetInstanceID());
                if (player != null) player.Message(MessageHud.MessageType.Center, Loc.T("lbl_chest_cleared"));
                return;
            }

            string name = LabelName(ldo, slot);
            // Stored one higher so that zero stays the unpinned value.
            zdo.Set(SlotKey, slot + 1);
            zdo.Set(ChestNameKey, name);
            zdo.Set(ChestListKey, LabelList(ldo, slot));
            zdo.Set(FromKey, ldo.m_uid);
            // The station's position is kept so a different station later given the same spot can
            // be told apart by id, and a moved one is refused.
            zdo.Set(FromAtKey, station.transform.position);

            Chests.Remove(chest.GetInstanceID());
            if (player != null) player.Message(MessageHud.MessageType.Center, Loc.T("lbl_chest_set", name));
        }

        // Stations add themselves while enabled; adding one already known is a no-op.
        internal static void Add(LabelStationPiece station)
        {
            if (station != null && !Stations.Contains(station)) Stations.Add(station);
        }
        internal static void Remove(LabelStationPiece station) { Stations.Remove(station); }

        // The live station nearest a point, within reach, whichever one that is.
        internal static LabelStationPiece Nearest(Vector3 position)
        {
            LabelStationPiece best = null;
            // Starting at Reach means a station more than 50 units away is never returned.
            float bestDistance = Reach;
            // Walked backwards so that destroyed stations can be removed during the loop.
            for (int i = Stations.Count - 1; i >= 0; i--)
            {
                LabelStationPiece station = Stations[i];
                if (station == null) { Stations.RemoveAt(i); continue; }
                if (!station.Placed) continue;
                float d = Vector3.Distance(station.transform.position, position);
                if (d <= bestDistance) { best = station; bestDistance = d; }
            }
            return best;
        }

        internal static bool MayLabel(Player player, Container chest, bool tell)
        {
            ZNetView view = ViewOf(chest);
            // The Piece may sit on a parent object of the Container.
            Piece piece = chest != null ? (chest.GetComponent<Piece>() ?? chest.GetComponentInParent<Piece>()) : null;
            // Only a chest a player built: never a creature's inventory or a tombstone.
            if (view == null || piece == null || !piece.IsPlacedByPlayer() ||
                chest.GetComponent<Character>() != null || chest.GetComponent<TombStone>() != null) return false;

            // The chest's own access check, and its guard stone's, must both allow the player.
            if (ChestAllows != null && !ChestAllows(chest, player.GetPlayerID()))
            {
                if (tell) player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                return false;
            }

            // Only chests that ask for a guard-stone check get one.
            if (chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, tell, false))
            {
                if (tell) player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                return false;
            }

            // A chest in use is refused unless it is the one this player has open.
            if (chest.IsInUse() && (InventoryGui.instance == null || Current == null || Current.Invoke(InventoryGui.instance) != chest))
            {
                if (tell) player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Must match PrefabName, since it identifies the station by prefab hash.
        /// </summary>
        private static readonly int StationHash = "MP_LabelStation".GetStableHashCode();
        private static readonly KeyHint Hint = new KeyHint("lbl_chest_hint");

        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Player), "Update")]
        private static void LabelKey(Player __instance)
        {
            if (!On || Key == null || __instance != Player.m_localPlayer || Key.Value.MainKey == KeyCode.None || !Shortcuts.Down(Key.Value)) return;
            // Never while something else is driving Q or Escape: a menu that owns the screen, the picker we
            // opened ourselves, or a text field left open from anywhere.
            if (Ui.Busy() || LabelPanels.IsOpen || (TextInput.instance != null && TextInput.IsVisible())) return;

            GameObject hovered = __instance.GetHoverObject();
            Container chest = hovered != null ? hovered.GetComponentInParent<Container>() : null;
            if (chest == null || !MayLabel(__instance, chest, true)) return;
            LabelStationPiece station = Nearest(chest.transform.position);
            if (station == null) { __instance.Message(MessageHud.MessageType.Center, Loc.T("lbl_no_station", Mathf.RoundToInt(Reach))); return; }

            LabelPanels.OpenPicker(chest, station);
        }

        // A station's label names the chest unless the chest already has a name of its own.
        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
        private static void HoverName(Container __instance, ref string __result)
        {
            // A name given through ChestNames takes precedence over the label.
            if (!On || ChestNames.NameOf(__instance) != null) return;
            string name = NameOf(__instance);
            if (name != null) __result = name;
        }

        // The label goes under what the chest is called, followed by the hint for the labelling key on a
        // chest a player built.
        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static void HoverText(Container __instance, ref string __result)
        {
            if (!On || string.IsNullOrEmpty(__result)) return;
            string name = NameOf(__instance);
            if (name != null) __result += "\n" + Loc.T("lbl_chest_hover", name);

            if (Key != null && Key.Value.MainKey != KeyCode.None)
            {
                // The Piece lookup runs only when the hovered chest changes, as hover text is
                // asked for every frame.
                if (__instance != _hintChest)
                {
                    _hintChest = __instance;
                    _hintPiece = __instance.GetComponent<TombStone>() == null ? (__instance.GetComponent<Piece>() ?? __instance.GetComponentInParent<Piece>()) : null;
                }
                // Unity's own null check, so a destroyed Piece counts as absent.
                Piece hintPiece = _hintPiece != null ? _hintPiece : null;
                if (hintPiece != null && hintPiece.IsPlacedByPlayer()) __result += "\n" + Hint.For(Key);
            }
        }
        private static Container _hintChest;
        private static Piece _hintPiece;

        // The container window's heading is filled every frame, so the heading of a labelled chest is put
        // back once it has been filled in.
        [HarmonyPostfix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static void PanelTitle(InventoryGui __instance)
        {
            if (!On || Current == null || __instance.m_containerName == null) return;
            Container chest = Current.Invoke(__instance);
            // A name from ChestNames keeps the heading as that code set it.
            if (chest == null || ChestNames.NameOf(chest) != null) return;
            string name = NameOf(chest);
            if (name != null)
            {
                // In the chest's own colour.
                string painted = ChestNames.Paint(name, ChestNames.ColourOf(chest));
                // Written only on change, to avoid resetting the text each frame.
                if (__instance.m_containerName.text != painted) __instance.m_containerName.text = painted;
            }
        }
    }

    // The station as placed in the world: it registers itself while enabled and opens its drawers on use.
    internal sealed class LabelStationPiece : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _view;
        internal ZNetView View { get { return _view; } }
        internal bool Placed { get { return _view != null && _view.IsValid(); } }

        private void Awake() { _view = GetComponent<ZNetView>(); }
        private void OnEnable() { LabelStation.Add(this); }
        private void OnDisable() { LabelStation.Remove(this); }

        public string GetHoverText()
        {
            string text = LabelStation.Name;
            // $KEY_Use is filled in with the player's bound key when the text is localised below.
            if (LabelStation.On) text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.Token("lbl_piece_use");
            else text += "\n" + Loc.Token("lbl_off");
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        public string GetHoverName()
        {
            return Localization.instance != null ? Localization.instance.Localize(LabelStation.Name) : LabelStation.Name;
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-to-use and other players' interactions are ignored; only the local player opens
            // the panels.
            if (hold || user == null || user != Player.m_localPlayer || !Placed) return false;
            Player player = Player.m_localPlayer;
            if (!LabelStation.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lbl_off"));
                return false;
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                return false;
            }
            LabelPanels.OpenStation(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

}
