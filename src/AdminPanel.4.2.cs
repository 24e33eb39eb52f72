/*
 * Runs the admin panel's creature spawner tab, the tamer desk window and one world-setting switch.
 * The spawner builds a cached index of every ZNetScene prefab with its category, faction, origin
 * and icon. It filters and sorts that index by the panel's search, category, origin, faction and
 * sort state, then draws up to 150 clickable rows whose pick Spawn uses. The tamer window is
 * opened at a desk; TamesTick then asks TamerSteward for a listing every three seconds, and
 * TamesArrived stores the answer so FillTames and FillKinds can redraw rows and breeding switches.
 * Minimap marks live in Marks keyed by ZDOID, and MarksTick drops them as the player arrives.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    /// <summary>The admin panel.</summary>
    internal static partial class AdminPanel
    {
        // =====================================================================
        //  Spawner (spawns and spawners)
        // =====================================================================

        /// <summary>Fill the spawner list from ZNetScene.</summary>
        private static void FillSpawnerList()
        {
            // Draws only when the panel content exists and the Creatures tab is current; Spawn
            // relies on this guard when it calls back here to refresh the recent list.
            if (_content == null || _tab != Tab.Creatures)
            {
                return;
            }
            Clear(_content);
            // CreatureRows maps each prefab name to its row button so a click can move the
            // highlight without a rebuild; it is emptied because its buttons belonged to the list
            // just cleared.
            CreatureRows.Clear();
            List<SpawnInfo> all = SpawnIndex();
            // A null search counts as empty, and an empty needle matches every entry; otherwise
            // the trimmed text may appear anywhere in either the shown name or the prefab name,
            // ignoring case.
            string needle = (_search ?? "").Trim();
            // An entry is shown only when all four filters hold: category, origin (AllOrigins
            // passes any), faction (AllFactions passes any) and the search text.
            List<SpawnInfo> shown = all.Where(e => InCategory(e)
                && (_spawnOrigin == AllOrigins || e.Origin == _spawnOrigin)
                && (_faction == AllFactions || e.Faction == _faction)
                && (needle.Length == 0
                    || e.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                    || e.Prefab.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // Sort 0, or any unknown value, keeps the index's name order; 1 orders by prefab name;
            // 2 keeps only recently spawned prefabs.
            switch (_spawnSort)
            {
                case 1:
                    shown = shown.OrderBy(e => e.Prefab, StringComparer.OrdinalIgnoreCase).ToList(); break;
                case 2:
                {
                    // Each entry's position in this copy becomes its sort key, so the order
                    // follows RecentlySpawned: with recent [B, A], B's row comes before A's.
                    List<string> recent = AdminTools.RecentlySpawned.ToList();
                    shown = shown.Where(e => recent.Contains(e.Prefab))
                        .OrderBy(e => recent.IndexOf(e.Prefab)).ToList(); break;
                }
            }
            if (shown.Count == 0)
            {
                // The empty note says why nothing is listed: the recent sort with nothing recent,
                // no prefabs indexed at all, or filters that exclude everything.
                Note(_content, Loc.T(_spawnSort == 2 ? "admin_recent_none"
                    : all.Count == 0 ? "panel_list_empty" : "panel_creatures_nomatch"));
                return;
            }
            // Only the first 150 matches get rows; the note gives the full count against that
            // limit so the user knows to narrow the search.
            if (shown.Count > 150)
            {
                Note(_content, Loc.Plural("panel_too_many", shown.Count, 150));
            }
            foreach (SpawnInfo info in shown.Take(150))
            {
                // Copied into locals so each row's click closure keeps its own prefab and label.
                string prefab = info.Prefab;
                string label = info.Name;
                // The row is drawn highlighted when it is the current pick; rows are 180 wide on
                // narrow layouts, else 220.
                UnityEngine.UI.Button row = IconRow(_content, label, prefab, info.Icon, prefab == _picked,
                    () =>
                    {
                        _picked = prefab;
                        _pickedLabel = label + " (" + prefab + ")";
                        // Only the highlight changes, so update the rows and the readout
                        // instead of rebuilding the whole list.
                        if (_pickedText != null)
                        {
                            _pickedText.text = Picked();
                        }
                        foreach (KeyValuePair<string, UnityEngine.UI.Button> pair in CreatureRows)
                        {
                            if (pair.Value != null)
                            {
                                // Turns on only the clicked row and turns every other row off,
                                // skipping buttons Unity has already destroyed.
                                SetActive(pair.Value, pair.Key == prefab);
                            }
                        }
                    }, Narrow ? 180f : 220f);
                // Keyed by prefab, so a second entry with the same prefab name replaces the first
                // one's button here.
                CreatureRows[prefab] = row;
            }
        }

        /// <summary>Forget the icon lists so the next open picks up new icons.</summary>
        internal static void ForgetIcons()
        {
            // With both caches null, Items() and SpawnIndex rebuild from scratch the next time
            // they are used.
            _items = null;
            _spawnIndex = null;
        }

        /// <summary>True when an entry belongs under the chosen category.</summary>
        private static bool InCategory(SpawnInfo entry)
        {
            // CatAll lets everything through; CatCreatures also takes bosses, because Describe
            // files bosses under their own category; any other category must match exactly.
            if (_category == CatAll)
            {
                return true;
            }
            if (_category == CatCreatures)
            {
                return entry.Category == CatCreatures || entry.Category == CatBosses;
            }
            return entry.Category == _category;
        }

        // All ZNetScene prefabs as spawn entries, sorted by name.
        private static List<SpawnInfo> SpawnIndex()
        {
            // Until the scene, its prefab list and localization exist, an empty list is returned
            // and nothing is cached, because Describe needs localization for names.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || Localization.instance == null || scene.m_prefabs == null)
            {
                return new List<SpawnInfo>();
            }
            // The cache is reused only for the same ZNetScene instance with the same prefab count;
            // prefab changes that keep the count equal reuse the old index until ForgetIcons
            // clears it.
            if (_spawnIndex != null && _spawnFrom == scene && _spawnCount == scene.m_prefabs.Count)
            {
                return _spawnIndex;
            }
            // Item origins come from the item list first, so the spawner and the item list agree
            // about where an item came from; keys are matched with exact case.
            Dictionary<string, string> itemOrigins = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ItemInfo item in Items())
            {
                itemOrigins[item.Prefab] = item.Origin;
            }
            List<SpawnInfo> index = new List<SpawnInfo>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                // A creature's own attack, billed as an item, is not something the spawner may place.
                if (MissingIcons.IsCreatureWeapon(prefab))
                {
                    continue;
                }
                // A prefab that throws while being described is reported through Skip and left
                // out, so the rest of the index still builds.
                try
                {
                    index.Add(Describe(prefab, itemOrigins));
                }
                catch (Exception ex)
                {
                    Skip("spawner entry " + prefab.name, ex.Message);
                }
            }
            // Sorted by shown name ignoring case; this is the order FillSpawnerList keeps when its
            // sort is 0.
            _spawnIndex = index.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _spawnFrom = scene;
            _spawnCount = scene.m_prefabs.Count;
            return _spawnIndex;
        }

        /// <summary>Work out what one prefab is and which mod it came from.</summary>
        private static SpawnInfo Describe(GameObject prefab, Dictionary<string, string> itemOrigins)
        {
            // Until a component says otherwise, an entry shows its prefab name, falls under
            // CatOther and has no icon.
            string name = prefab.name;
            SpawnInfo info = new SpawnInfo { Prefab = name, Name = name, Item = prefab, Category = CatOther };
            Character character = prefab.GetComponent<Character>();
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            Piece piece = prefab.GetComponent<Piece>();
            // The checks run in order: a non-player Character wins over ItemDrop, which wins over
            // Piece, which wins over the effect prefixes; a prefab with several of these
            // components takes the first match.
            if (character != null && prefab.GetComponent<Player>() == null)
            {
                // The faction is stored as the enum's name, so the faction filter compares plain
                // strings.
                info.Category = character.m_boss ? CatBosses : CatCreatures;
                info.Faction = character.m_faction.ToString();
                string shown = Localization.instance.Localize(character.m_name ?? "");
                // The prefab name is kept when localization yields nothing or leaves a token that
                // still starts with $, meaning no translation was found.
                if (!string.IsNullOrEmpty(shown) && !shown.StartsWith("$", StringComparison.Ordinal))
                {
                    info.Name = shown;
                }
                // Creatures have no icon of their own here; TrophyIcon supplies one from the
                // prefab.
                info.Icon = TrophyIcon(prefab);
            }
            else if (drop != null && drop.m_itemData?.m_shared != null)
            {
                info.Category = CatItems;
                string shown = Localization.instance.Localize(drop.m_itemData.m_shared.m_name ?? "");
                if (!string.IsNullOrEmpty(shown) && !shown.StartsWith("$", StringComparison.Ordinal))
                {
                    info.Name = shown;
                }
                Sprite[] icons = drop.m_itemData.m_shared.m_icons;
                // Takes the item's first icon, or no icon when the array is missing or empty.
                info.Icon = icons != null && icons.Length > 0 ? icons[0] : null;
            }
            else if (piece != null)
            {
                info.Category = CatPieces;
                string shown = Localization.instance.Localize(piece.m_name ?? "");
                if (!string.IsNullOrEmpty(shown) && !shown.StartsWith("$", StringComparison.Ordinal))
                {
                    info.Name = shown;
                }
                info.Icon = piece.m_icon;
            }
            else if (name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase))
            {
                info.Category = CatEffects;
            }
            string origin;
            // Origin is decided in order: the item list's origin, then an MP_ prefix
            // (case-sensitive) for CysaRa, then membership in VanillaPrefabs; when that set is
            // empty, every remaining prefab counts as Vanilla.
            if (itemOrigins.TryGetValue(name, out origin))
            {
                info.Origin = origin;
            }
            else if (name.StartsWith("MP_", StringComparison.Ordinal))
            {
                info.Origin = "CysaRa";
            }
            else if (VanillaPrefabs.Count == 0 || VanillaPrefabs.Contains(name))
            {
                info.Origin = "Vanilla";
            }
            else
            {
                info.Origin = OtherMods;
            }
            // Any other origin taken from the item list collapses into OtherMods, so the origin
            // filter only ever sees these three values.
            if (info.Origin != "Vanilla" && info.Origin != "CysaRa" && info.Origin != OtherMods)
            {
                info.Origin = OtherMods;
            }
            return info;
        }

        /// <summary>Spawn the picked creature amount times at the player.</summary>
        private static void Spawn()
        {
            // Checked before permission, so an empty pick always asks the user to pick first.
            if (string.IsNullOrEmpty(_picked))
            {
                Say(Loc.T("panel_pick_first"));
                return;
            }
            // Lacking permission or being off the Creatures tab ends the spawn silently.
            if (!Allowed() || _tab != Tab.Creatures)
            {
                return;
            }
            // The pick is looked up again by prefab name, since the scene may not have it any
            // more.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(_picked) : null;
            if (prefab == null)
            {
                Say(Loc.T("admin_no_prefab", _picked));
                return;
            }
            // Unparsable text falls back to 1; amount is then held to 1..1000 and level to 1..100,
            // so "0" becomes 1 and "5000" becomes 1000.
            int amount = Mathf.Clamp(ParseInt(_amount != null ? _amount.text : "1", 1), 1, 1000);
            int level = Mathf.Clamp(ParseInt(_level != null ? _level.text : "1", 1), 1, 100);
            // The trait goes through only while Affixes is on; made is the count AdminTools
            // reports, which the message uses instead of the requested amount.
            int made = AdminTools.Spawn(prefab, amount, level, _tamed, Affixes.On ? _trait : 0, 0);
            // Level 1 means no stars, so the message is given level − 1: level 3 reads as two
            // stars.
            string message = Loc.T("admin_spawned", made, _picked, level - 1);
            // The record mirrors the inputs, for example "spawn X 5 3 tamed"; the trait part is
            // added only for a positive trait with Affixes on.
            AdminTools.Record("spawn " + _picked + " " + amount + " " + level + (_tamed ? " tamed" : "")
                + (_trait > 0 && Affixes.On ? " trait " + _trait : ""), message);
            Say(message);
            // Under the recent sort, the prefab just spawned may join or move within the list, so
            // the list is redrawn.
            if (_spawnSort == 2)
            {
                FillSpawnerList();
            }
        }

        // =====================================================================
        //  Tamer desk
        // =====================================================================

        internal static bool TamesOpen { get { return _tames != null; } }

        // At the tamer's desk. Asks, gets the listing, draws it; rebuilds in place after
        // that so its own clock ticking does not cost a frame.
        internal static void OpenTames(TamerDesk desk)
        {
            // Does nothing without a standing desk, on a headless instance, or before Jotunn's
            // custom GUI front exists.
            if (desk == null || !desk.Standing || GUIManager.IsHeadless() || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            // Closing the other windows first keeps only one of these desk windows open at a time.
            CloseLoadout(false);
            CloseBarracks();
            CloseTames();
            _tamesDesk = desk;
            // Null data makes FillTames show the counting line until the first listing arrives; a
            // null kinds shape forces FillKinds to draw the kinds again.
            _tamesData = null;
            _tamesKindsShown = null;
            Text title;
            RectTransform rect = Shell("CysaRaTames", 900f, _barrPosition, false, out title);
            _tames = rect.gameObject;
            title.text = Loc.T("tamer_title");
            _tamesHead = Label(rect, Loc.T("tamer_counting"), 15, TextColor, TextAnchor.MiddleLeft);
            Sized(_tamesHead, -1f, 24f, 1f);

            // Column headings; TameRow lays out its cells to sit under them, with the last column
            // stretching.
            RectTransform head = Row(rect, TameReach);
            BarrColumn(head, Loc.T("barr_col_name"), 180f);
            BarrColumn(head, Loc.T("tamer_col_kind"), 140f);
            BarrColumn(head, Loc.T("tamer_col_stars"), AreaListReach);
            BarrColumn(head, Loc.T("barr_col_health"), 96f);
            BarrColumn(head, Loc.T("barr_col_where"), -1f);
            _tamesList = MakeScroll(rect, out _tamesScroller);
            Sized(_tamesScroller.transform as RectTransform, -1f, 300f, 1f);
            _tamesKinds = Column(rect, -1f);
            RectTransform foot = Row(rect, 36f);
            Sized(Label(foot, (WorkAreas.On ? Loc.T("tamer_foot_note_pen") : Loc.T("tamer_foot_note")), 13, Muted, TextAnchor.MiddleLeft), -1f, -1f, 1f);
            SmallButton(foot, Loc.T("tamer_mark_far"), 150f, false, MarkFar);
            SmallButton(foot, Loc.T("tamer_unmark"), 120f, false, delegate
            {
                ClearMarks();
                Tell(Loc.T("tamer_unmarked"));
            });
            SmallButton(foot, Loc.T("barr_refresh"), 100f, false, delegate
            {
                // A next-ask time of zero makes the next TamesTick ask at once.
                _tamesAskAt = 0f;
            });
            SmallButton(foot, Loc.T("barr_close"), 100f, false, CloseTames);
            // The first fill has no data, so it shows the counting line; the zeroed ask time below
            // makes the first tick fetch a listing right away.
            FillTames();
            Hold();
            _tamesAskAt = 0f;
            ControllerUi.Focus(_tames);
        }

        // Shut it, mark included.
        internal static void CloseTames()
        {
            if (_tames == null)
            {
                return;
            }
            // Destroying the root removes the whole window; the references are nulled so TamesOpen
            // and every fill method treat the window as closed.
            UnityEngine.Object.Destroy(_tames);
            _tames = null;
            _tamesHead = null;
            _tamesList = null;
            _tamesKinds = null;
            _tamesScroller = null;
            _tamesDesk = null;
            Hold();
        }

        // The listing came back; fill in the counting line and the rows.
        internal static void TamesArrived(TamerSteward.Listing listing)
        {
            // A listing that arrives after the window has closed is dropped.
            if (_tames == null || listing == null)
            {
                return;
            }
            _tamesData = listing;
            FillTames();
        }

        /// <summary>
        /// Redraws the head line, the rows and the kinds from _tamesData: null means still waiting
        /// and a listing that is not Ready means the steward is off, and both empty the list and
        /// kinds.
        /// </summary>
        private static void FillTames()
        {
            if (_tames == null)
            {
                return;
            }
            if (_tamesData == null)
            {
                _tamesHead.text = Loc.T("tamer_counting");
                Clear(_tamesList);
                Clear(_tamesKinds);
                // Forgetting the shown shape makes FillKinds redraw once real data comes back.
                _tamesKindsShown = null;
                return;
            }
            if (!_tamesData.Ready)
            {
                _tamesHead.text = Loc.T("tamer_off");
                Clear(_tamesList);
                Clear(_tamesKinds);
                _tamesKindsShown = null;
                return;
            }
            Player player = Player.m_localPlayer;
            // With no local player, distances are measured from the world origin.
            Vector3 here = player != null ? player.transform.position : Vector3.zero;
            // Split at 100 m into near and far.
            int far = _tamesData.Rows.Count(r => Utils.DistanceXZ(r.At, here) > 100f);
            _tamesHead.text = _tamesData.Rows.Count == 0 ? Loc.T("tamer_head_none")
                : Loc.T("tamer_head", _tamesData.Rows.Count, _tamesData.Rows.Count - far, far);
            // Read before the rebuild and put back after.
            float slide = _tamesScroller != null ? _tamesScroller.verticalNormalizedPosition : 1f;
            Clear(_tamesList);
            if (_tamesData.Rows.Count == 0)
            {
                Note(_tamesList, Loc.T("tamer_none"));
            }
            // One card per tamed creature.
            foreach (TamerSteward.Row row in _tamesData.Rows)
            {
                TameRow(row, here);
            }
            if (_tamesScroller != null)
            {
                // The layout is rebuilt first so the restored position applies to the new content
                // height and not the old one.
                Canvas.ForceUpdateCanvases();
                _tamesScroller.verticalNormalizedPosition = slide;
            }
            FillKinds();
        }

        // A prefab's printable name, the same one the spawner shows.
        private static string KindName(int prefab)
        {
            // Characters use their shown name, other prefabs their prefab name, and a prefab id
            // the scene does not know gives "?".
            GameObject kind = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character ch = kind != null ? kind.GetComponent<Character>() : null;
            return ch != null ? Shown(ch.m_name) : (kind != null ? kind.name : "?");
        }

        // The name it was tamed under, which is what the player knows it by.
        private static string TameName(TamerSteward.Row row)
        {
            // A blank or whitespace-only tamed name falls back to the kind's name.
            string named = (row.Name ?? "").Trim();
            return named.Length > 0 ? named : KindName(row.Prefab);
        }

        // Where one is, as the gatherer words it: by the player, "follows X", or "42 m N".
        private static string WhereTame(TamerSteward.Row row, Vector3 here)
        {
            Player me = Player.m_localPlayer;
            // An empty Follow never matches, so an untargeted creature falls through to distance
            // and direction.
            if (me != null && row.Follow.Length > 0 && row.Follow == me.GetPlayerName())
            {
                return Loc.T("tamer_following_you");
            }
            Vector3 off = row.At - here;
            // Height is dropped so the distance is measured on the ground plane.
            off.y = 0f;
            int metres = Mathf.RoundToInt(off.magnitude);
            // Under 10 m after rounding, it is simply close by and no direction is given.
            if (metres < 10)
            {
                return Loc.T("tamer_close_by");
            }
            // The bearing is atan2(x, z) in degrees, turned into 0..360, split into 45° sectors
            // and rounded; % 8 folds 360 back to 0. An offset of (10, 0, 10) gives 45° and sector
            // 1, while about 354° rounds to 8 and becomes sector 0.
            int eighth = Mathf.RoundToInt((Mathf.Atan2(off.x, off.z) * 57.29578f + 360f) % 360f / 45f) % 8;
            return Loc.T("tamer_where", metres, Loc.T(Ways[eighth]));
        }

        /// <summary>
        /// Builds one card into _tamesList; FillTames clears the list and calls this once for each
        /// row.
        /// </summary>
        private static void TameRow(TamerSteward.Row row, Vector3 here)
        {
            // Each row is one card: name, kind, stars, health and where it is, then the buttons.
            RectTransform cell = CardRow(_tamesList, 38f);
            // The name it was tamed under first, then its kind.
            Text name = Label(cell, TameName(row), 16, Gold);
            name.verticalOverflow = VerticalWrapMode.Truncate;
            Sized(name, 164f, -1f, 0f);
            Text kind = Label(cell, KindName(row.Prefab), 14, TextColor);
            kind.verticalOverflow = VerticalWrapMode.Truncate;
            Sized(kind, 140f, -1f, 0f);

            // Stars are level minus one, never below zero: level 2 uses the single-star text,
            // level 3 the plural with 2, and level 1 leaves the cell blank.
            int stars = Mathf.Max(0, row.Level - 1);
            Sized(Label(cell, stars > 0 ? Loc.T(stars == 1 ? "tamewin_star" : "tamewin_stars", stars) : "", 14, Gold), AreaListReach, -1f, 0f);
            Sized(Label(cell, TameHealth(row), 14, TextColor), 96f, -1f, 0f);
            string state = WhereTame(row, here);
            if (row.Pregnant)
            {
                state += ", " + Loc.T("tamer_pregnant");
            }
            Text place = Label(cell, state, 14, TextColor);
            place.verticalOverflow = VerticalWrapMode.Truncate;
            Sized(place, -1f, -1f, 1f);
            // Copied so each card's button closures keep their own row.
            TamerSteward.Row shown = row;
            // The button shows as active while this creature is marked. Marking shows the map,
            // which closes the window so the following FillTames returns at once; if the marks are
            // full, the window stays open and is refreshed.
            SmallButton(cell, Loc.T("tamer_mark"), 86f, Marks.ContainsKey(row.Id), delegate
            {
                Mark(shown, true);
                FillTames();
            });
            // Offer to send it to the nearest pen when work areas are on.
            if (WorkAreas.On)
            {
                SmallButton(cell, Loc.T("tamer_to_pen"), 96f, false, delegate
                {
                    SendToPen(shown);
                });
            }
        }

        // Ask for the row to be carried to the nearest pen of the player's. Where it lands, or
        // that it could not, is said when the server answers.
        private static void SendToPen(TamerSteward.Row row)
        {
            Player player = Player.m_localPlayer;
            if (player == null || row == null)
            {
                return;
            }
            // The player's own work areas within 300 m; the first one returned is taken as the
            // nearest pen.
            List<WorkMarker> areas = WorkAreas.Mine(player, player.transform.position, 300f, true);
            if (areas.Count == 0)
            {
                Tell(Loc.T("tamer_pen_none"));
                return;
            }
            // Nearest first; give it a moment before the listing is put on the screen again.
            TamerSteward.AskPen(row.Id, areas[0].View.GetZDO().m_uid);
            // Pushes the next ask 1.5 s out, as the breeding switch also does.
            _tamesAskAt = Time.unscaledTime + 1.5f;
        }

        private static string TameHealth(TamerSteward.Row row)
        {
            // A negative health means it is not known, and the cell is left blank.
            if (row.Health < 0f)
            {
                return "";
            }
            // Current health is rounded up so a nearly dead creature never reads 0, and max is
            // rounded: 12.3 of 40 shows as 13 of 40; with a max of zero or less, only the current
            // value is shown.
            int hp = Mathf.CeilToInt(row.Health);
            int full = Mathf.RoundToInt(row.Max);
            return full > 0 ? Loc.T("barr_health", hp, full) : Loc.T("barr_health_only", hp);
        }

        // The breeding kinds they know of, each with the switch.
        private static void FillKinds()
        {
            if (_tamesKinds == null || _tamesData == null)
            {
                return;
            }
            // Groups the rows by prefab, keeping only kinds whose prefab has a Procreation
            // component.
            Dictionary<int, List<TamerSteward.Row>> kinds = new Dictionary<int, List<TamerSteward.Row>>();
            foreach (TamerSteward.Row row in _tamesData.Rows)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(row.Prefab) : null;
                if (prefab == null || prefab.GetComponent<Procreation>() == null)
                {
                    continue;
                }
                List<TamerSteward.Row> group;
                if (!kinds.TryGetValue(row.Prefab, out group))
                {
                    group = new List<TamerSteward.Row>();
                    kinds[row.Prefab] = group;
                }
                group.Add(row);
            }
            // Kinds are listed by shown name, ignoring case.
            List<int> order = kinds.Keys.OrderBy(k => KindName(k), StringComparer.OrdinalIgnoreCase).ToList();
            // Every row carries whether that kind breeds, so the line carries the same, or a
            // switched kind would never redraw.
            string shape = string.Join(";", order.Select(k => k + ":" + kinds[k].Count + ":"
                + kinds[k].Count(r => r.NoBreed)));
            // The shape lists kind, row count and not-breeding count, such as "123:4:1"; an
            // unchanged shape means nothing visible changed, so the rebuild is skipped.
            if (shape == _tamesKindsShown)
            {
                return;
            }
            _tamesKindsShown = shape;
            Clear(_tamesKinds);
            if (order.Count == 0)
            {
                return;
            }
            SubHeader(_tamesKinds, Loc.T("tamer_breeding"));
            foreach (int k in order)
            {
                List<TamerSteward.Row> group = kinds[k];
                // A kind counts as switched off only when every one of its rows has NoBreed; a mix
                // counts as on.
                bool off = group.All(r => r.NoBreed);
                // The world's own ration, beside the switch, so a missing litter is not a bug.
                int cap = TamerSteward.CapForKind(k);
                string line = cap == 0 ? Loc.T("tamer_kind_world_off", KindName(k), group.Count)
                    : off ? Loc.T("tamer_kind_off", KindName(k), group.Count) : Loc.T("tamer_kind_on", KindName(k), group.Count);
                if (cap > 0)
                {
                    line += " " + Loc.T("tamer_kind_cap", cap);
                }
                RectTransform cell = CardRow(_tamesKinds, 34f);
                Text kindText = Label(cell, line, 14, TextColor);
                kindText.verticalOverflow = VerticalWrapMode.Truncate;
                Sized(kindText, -1f, -1f, 1f);
                if (cap != 0)
                {
                    // Copied for the closure; want is the new NoBreed value, true when breeding is
                    // being switched off.
                    int kind = k;
                    bool want = !off;
                    SmallButton(cell, Loc.T(off ? "tamer_breed_on" : "tamer_breed_off"), 200f, off, delegate
                    {
                        TamerSteward.AskBreed(kind, want);
                        // The local rows are updated at once, which changes the shape so the
                        // FillKinds call below redraws the switch before the server answers.
                        if (_tamesData != null)
                        {
                            foreach (TamerSteward.Row r in _tamesData.Rows)
                            {
                                if (r.Prefab == kind)
                                {
                                    r.NoBreed = want;
                                }
                            }
                        }
                        Tell(Loc.T(want ? "tamer_told_off" : "tamer_told_on", KindName(kind)));
                        _tamesAskAt = Time.unscaledTime + 1.5f;
                        FillKinds();
                    });
                }
            }
        }

        // Put one on the minimap, and show it on the map if asked, so he can go to that animal.
        private static void Mark(TamerSteward.Row row, bool show)
        {
            Minimap map = Minimap.instance;
            if (map == null || row == null)
            {
                return;
            }
            Minimap.PinData old;
            // Any earlier pin for the same creature is removed first, so marking it again moves
            // the pin instead of doubling it.
            if (Marks.TryGetValue(row.Id, out old) && old != null)
            {
                map.RemovePin(old);
            }
            Marks.Remove(row.Id);
            // The limit is checked after that removal, so re-marking a creature that is already
            // marked succeeds even when the marks are full.
            if (Marks.Count >= MostMarks)
            {
                Tell(Loc.T("tamer_marks_full", MostMarks));
                return;
            }
            Minimap.PinData pin = map.AddPin(row.At, Minimap.PinType.Icon3, TameName(row), false, false);
            if (pin == null)
            {
                return;
            }
            Marks[row.Id] = pin;
            // Showing closes the tamer window and centres the large map on the creature.
            if (show)
            {
                CloseTames();
                map.ShowPointOnMap(row.At);
            }
        }

        // Mark every far one on the minimap, so he can tell what to go after.
        private static void MarkFar()
        {
            if (_tamesData == null || !_tamesData.Ready)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            Vector3 here = player != null ? player.transform.position : Vector3.zero;
            int marked = 0;
            foreach (TamerSteward.Row row in _tamesData.Rows)
            {
                // Stops adding pins once MostMarks is reached; far creatures that are already
                // marked are pinned again and counted.
                if (Utils.DistanceXZ(row.At, here) > 100f && Marks.Count < MostMarks)
                {
                    Mark(row, false);
                    marked++;
                }
            }
            Tell(marked > 0 ? Loc.T("tamer_marked_far", marked) : Loc.T("tamer_none_far"));
            FillTames();
        }

        /// <summary>
        /// Removes every pin and, if the window is open, redraws it so no button still shows as
        /// marked.
        /// </summary>
        private static void ClearMarks()
        {
            Minimap map = Minimap.instance;
            foreach (Minimap.PinData pin in Marks.Values)
            {
                if (map != null && pin != null)
                {
                    map.RemovePin(pin);
                }
            }
            Marks.Clear();
            if (_tames != null)
            {
                FillTames();
            }
        }

        // Once a second, from Player.Update, so the pins clear as he gets there.
        internal static void MarksTick(Player player)
        {
            // Uses Time.time, so the once-a-second check follows game time, while the tamer asks
            // use unscaled time.
            if (Marks.Count == 0 || Time.time < _marksAt)
            {
                return;
            }
            _marksAt = Time.time + 1f;
            Minimap map = Minimap.instance;
            if (map == null || player == null)
            {
                // With no minimap or player, the entries are forgotten without removing any pins.
                Marks.Clear();
                return;
            }
            // Matches are gathered first and removed afterwards, because Marks cannot change while
            // it is being enumerated.
            List<ZDOID> found = null;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> pair in Marks)
            {
                // A pin is dropped when it is null or when the player is within FoundWithin of it,
                // measured flat.
                if (pair.Value == null || Utils.DistanceXZ(pair.Value.m_pos, player.transform.position) < FoundWithin)
                {
                    (found ?? (found = new List<ZDOID>())).Add(pair.Key);
                }
            }
            if (found == null)
            {
                return;
            }
            foreach (ZDOID id in found)
            {
                Minimap.PinData pin;
                if (Marks.TryGetValue(id, out pin) && pin != null)
                {
                    map.RemovePin(pin);
                }
                Marks.Remove(id);
            }
        }

        // From Player.Update: ask again every few seconds, and watch that he has not walked off
        // from the desk, died, or put the mod away.
        internal static void TamesTick()
        {
            if (_tames == null)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Closes on death, on a missing or fallen desk, when the steward is off, or at more
            // than 7 m from the desk measured in full 3D.
            if (player == null || player.IsDead() || _tamesDesk == null || !_tamesDesk.Standing || !TamerSteward.On
                || Vector3.Distance(player.transform.position, _tamesDesk.transform.position) > 7f)
            {
                CloseTames();
                return;
            }
            // Cancel closes the window unless a text field is being typed in.
            if (ControllerUi.CancelPressed() && !Typing())
            {
                CloseTames();
                return;
            }
            // Asks every three seconds of unscaled time; SendToPen and the breeding switch set
            // this time to 1.5 s ahead instead.
            if (Time.unscaledTime >= _tamesAskAt)
            {
                _tamesAskAt = Time.unscaledTime + 3f;
                TamerSteward.Ask();
            }
        }

        // =====================================================================
        //  Server tools
        // =====================================================================

        internal static bool TreeSwitchAllowed
        {
            get
            {
                // Any exception from the admin checks is treated as not allowed.
                try
                {
                    return PanelAdmin() && AdminLock.LocalAllowed();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        // Change a world setting: set it here on the server, or ask the server for it.
        internal static string SwitchTreeSetting(string key, string value)
        {
            // Returns a message for the user; an empty string means the request went to the server
            // and the answer comes later.
            if (!TreeSwitchAllowed)
            {
                return Loc.T("t21_msg_not_admin");
            }
            // On the server itself, the value is written straight into the "6 - World" section.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                return SetHere("6 - World", key, value);
            }
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null || ZRoutedRpc.instance == null)
            {
                return Loc.T("panel_no_server");
            }
            // Written in the order OursWord, section, key, value, with a null value sent as empty;
            // the receiver must read the fields in that order.
            ZPackage package = new ZPackage();
            package.Write(OursWord);
            package.Write("6 - World");
            package.Write(key);
            package.Write(value ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SetRpc, package);
            return "";
        }
    }
}
