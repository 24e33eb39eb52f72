using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content
{
    internal static partial class AdminPanel
    {
        // The loadout of the companion the panel is standing by, rebuilt from scratch each time.
        private static void FillLoadout()
        {
            if (_lout == null || _loutContent == null) return;

            GameObject focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // The focused control's name is remembered before the content is cleared, so
            // GearRefocus can find its rebuilt twin by name. Names starting with "Button" are
            // skipped, which leaves only the named gear controls as targets.
            if (focus != null && focus.transform.IsChildOf(_lout.transform)
                && !focus.name.StartsWith("Button", StringComparison.Ordinal)) _gearFocus = focus.name;
            // The sign is taken before rebuilding. Every handler below sets _loutSign to null
            // after acting, and that is what asks for the next rebuild.
            _loutSign = LoadoutSign();
            // The typed set name is read before Clear destroys the input field. Otherwise a
            // half-typed name would be lost on every redraw, and the box is rebuilt with this text
            // in GearSets.
            _gearSetName = _gearSetInput != null ? _gearSetInput.text : _gearSetName;
            Clear(_loutContent);
            // The old field is gone after Clear, so the reference is dropped. The set-save handler
            // then falls back to _gearSetName until GearSets makes a new one.
            _gearSetInput = null;

            Humanoid humanoid = _loutBody as Humanoid;
            CompanionBehaviour cb = _loutBody != null ? _loutBody.GetComponent<CompanionBehaviour>() : null;
            ZNetView view = _loutBody != null ? _loutBody.GetComponent<ZNetView>() : null;
            Container bag = _loutBody != null ? _loutBody.GetComponent<Container>() : null;
            string who = _loutBody != null ? _loutBody.GetHoverName() : string.Empty;
            Role role = CompanionRole.Read(view);
            if (_loutTitle != null) _loutTitle.text = Loc.T("cai_gear_title", who, Loc.T("compb_role_" + role));

            // When any of these is missing, or the companion is not InCharge, the method returns
            // before the rest is built. z and the slot rows are only used past this point, so view
            // is not null there.
            if (humanoid == null || cb == null || view == null || !cb.InCharge)
            {
                // Nothing to gear yet. Saying so beats an empty sheet, because a sheet with nothing
                // on it reads as a companion that has nothing.
                Note(_loutContent, Loc.T("lout_taking_charge", who));
                return;
            }

            ZDO z = view.GetZDO();
            bool given = CompanionLoadout.Manual(humanoid);
            bool noWeapons = CompanionLoadout.NoWeapons(humanoid);

            // Two switches on one line: how the gear is chosen, and whether it carries weapons at all.
            RectTransform line = Row(_loutContent, 34f);
            Sized(Label(line, Loc.T("lout_gear"), 14, Muted, TextAnchor.MiddleLeft), 70);
            GearButton(line, "gear:auto", Loc.T("lout_mode_auto"), 130f, !given,
                () => { CompanionLoadout.SetMode(view, 0); Tell(Loc.T("lout_now_auto", who)); _loutSign = null; });
            GearButton(line, "gear:given", Loc.T("lout_mode_given"), 130f, given,
                () => { CompanionLoadout.SetMode(view, 1); Tell(Loc.T("lout_now_given", who)); _loutSign = null; });
            Spacer(line);
            Sized(Label(line, Loc.T("lout_weapons"), 14, Muted, TextAnchor.MiddleLeft), 84);
            GearButton(line, "gear:armed", Loc.T("lout_weapons_on"), 150f, !noWeapons,
                () =>
                {
                    // This re-checks the live state instead of the captured noWeapons, so a press
                    // on the button already lit does nothing.
                    if (!CompanionLoadout.NoWeapons(humanoid)) return;
                    CompanionLoadout.SetWeapons(view, bag, humanoid, unarmed: false);
                    Tell(Loc.T(CompanionLoadout.Manual(humanoid) ? "lout_armed_given" : "lout_armed", who));
                    _loutSign = null;
                });
            GearButton(line, "gear:unarmed", Loc.T("lout_weapons_off_button"), 150f, noWeapons,
                () =>
                {
                    if (CompanionLoadout.NoWeapons(humanoid)) return;
                    CompanionLoadout.SetWeapons(view, bag, humanoid, unarmed: true);
                    Tell(Loc.T("lout_unarmed", who));
                    _loutSign = null;
                });

            // The stance, only when the tames switch is on at all.
            if (HouseholdControl.TamesOn)
            {
                int stance = HouseholdControl.StanceOf(z);
                RectTransform styleLine = Row(_loutContent, 34f);
                Sized(Label(styleLine, Loc.T("cai_gear_style"), 14, Muted, TextAnchor.MiddleLeft), 110);
                foreach (int s in new[] { 0, 1, 2 })
                {
                    // Copied into a local so each button's callback keeps its own stance.
                    int picked = s;
                    GearButton(styleLine, "gear:stance:" + s, HouseholdControl.StanceName(s), 190, stance == s,
                        () =>
                        {
                            // Compares against the ZDO's current stance so a repeat press sends no
                            // change. The delay pushes the next check 0.8 s past the press, giving
                            // the stance change time to show.
                            if (HouseholdControl.StanceOf(z) != picked)
                            {
                                HouseholdControl.SetStance(_loutBody, picked);
                                _loutCheckAt = Time.unscaledTime + 0.8f;
                            }
                        });
                }
                Spacer(styleLine);
            }

            // Caring for their kit: pick the best once, and the two care switches, refill and mend.
            RectTransform careLine = Row(_loutContent, 34f);
            bool tend = CompanionArmoury.Cares(z, 1);
            bool mending = CompanionArmoury.Cares(z, 2);
            GearButton(careLine, "gear:best", Loc.T("cai_gear_best", Loc.T("compb_role_" + role)), 250, true,
                () =>
                {
                    int fitted = CompanionArmoury.Best(Player.m_localPlayer, humanoid, role, GearGuarding(humanoid), LoadoutChests());
                    Tell(fitted > 0 ? Loc.T("cai_gear_best_done", who, fitted) : Loc.T("cai_gear_best_none", who));
                    _loutSign = null;
                });
            GearButton(careLine, "gear:refill", Loc.T(tend ? "cai_gear_refill_on" : "cai_gear_refill_off"), 230, tend,
                () => { CompanionArmoury.SetCare(view, 1, !CompanionArmoury.Cares(view.GetZDO(), 1)); _loutSign = null; });
            GearButton(careLine, "gear:mend", Loc.T(mending ? "cai_gear_mend_on" : "cai_gear_mend_off"), 230, mending,
                () => { CompanionArmoury.SetCare(view, 2, !CompanionArmoury.Cares(view.GetZDO(), 2)); _loutSign = null; });
            Spacer(careLine);

            GearSets(humanoid, who);

            // Picks one of four explanation keys. The "_none" suffix is added only when weapons
            // are off, so for example given gear with no weapons gives "lout_explain_given_none".
            string explain = noWeapons
                ? (given ? "lout_explain_given" : "lout_explain_auto") + "_none"
                : given ? "lout_explain_given" : "lout_explain_auto";
            Note(_loutContent, Loc.T(explain, who)
                + (CompanionPrefs.OnlyGiven != null && CompanionPrefs.OnlyGiven.Value
                    ? " " + Loc.T("cai_gear_pref_off") : string.Empty));

            RectTransform cols = Side(_loutContent);

            RectTransform worn = Column(cols, 560);
            SubHeader(worn, Loc.T("lout_wears", who));
            foreach (CompanionLoadout.Slot slot in CompanionLoadout.Slots)
                GearSlotRow(worn, humanoid, bag, z, slot, noWeapons);

            RectTransform bagSide = Column(cols, -1);
            // BagSide marks this column as the drop target that takes worn gear off. GearDropped
            // ignores bag cards dropped here.
            bagSide.gameObject.AddComponent<GearDrop>().BagSide = true;

            // The panel's own background, so dropping a card onto the open space of this side takes it
            // back off the body as well - not only dropping it ON a card.
            bagSide.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);

            RectTransform header = Row(bagSide, 26);
            bool built = _loutHouse != null && CompanionSteward.Is((UnityEngine.Component)_loutHouse);

            // The title names the chests as well as the bag, and the slot being filtered on.
            string bagTitle = Loc.T(built ? "stew_bag_and_chests" : "cai_gear_bag_and_chests");
            if (_gearFilter != CompanionLoadout.Slot.None) bagTitle += ": " + CompanionLoadout.SlotName(_gearFilter);
            Text bagHeader = Label(header, bagTitle, 14, Muted, TextAnchor.LowerLeft);
            bagHeader.fontStyle = FontStyle.Bold;
            Sized(bagHeader, -1, -1, 1);
            // A filter already on: the way back to the whole bag, on the row that named the choice.
            if (_gearFilter != CompanionLoadout.Slot.None)
                GearButton(header, "gear:all", Loc.T("cai_gear_show_all"), 110f, false,
                    () => { _gearFilter = CompanionLoadout.Slot.None; _loutPage = 0; _loutSign = null; });

            // One page of eight candidates at a time. The choices are gathered once, because the
            // pages and the count have to be THE SAME LIST.
            List<KeyValuePair<ItemDrop.ItemData, Container>> choices = GearChoices();
            // Eight candidates to a page, and never fewer than one page, so an empty list still
            // clamps the page to 0. For example, 17 choices give ceil(17 / 8) = 3 pages, and 0
            // choices give 1.
            int pages = Mathf.Max(1, Mathf.CeilToInt(choices.Count / 8f));
            // The page is clamped here rather than where it moves. The next-page button and the
            // right shoulder only ever add one, so a page past the end, or one left over after the
            // list shrank, is pulled back on this redraw.
            _loutPage = Mathf.Clamp(_loutPage, 0, pages - 1);
            if (choices.Count == 0)
                Note(bagSide, Loc.T(_gearFilter != CompanionLoadout.Slot.None ? "cai_gear_none_fits" : built ? "stew_bag_empty" : "cai_gear_bag_empty"));

            // Only the page asked for: drawing all of them is a list too long to use.
            foreach (KeyValuePair<ItemDrop.ItemData, Container> e in choices.Skip(_loutPage * 8).Take(8))
                GearBagRow(bagSide, humanoid, bag, e.Key, noWeapons, e.Value);
            if (pages > 1)
            {
                RectTransform turn = Row(bagSide, 30f);
                Spacer(turn);
                GearButton(turn, "gear:prev", "<", 44, false,
                    () => { _loutPage--; _loutSign = null; });
                Sized(Label(turn, Loc.T("lout_page", _loutPage + 1, pages), 14, TextColor, TextAnchor.MiddleCenter), 90);
                GearButton(turn, "gear:next", ">", 44, false,
                    () => { _loutPage++; _loutSign = null; });
                Spacer(turn);
            }
            Note(bagSide, Loc.T("cai_gear_drag_hint"));
            GearRefocus();
        }

        // Re-aim the controller at the control the press was ON, after the redraw it caused: the
        // loadout is rebuilt on every press, and without this the cursor would fall back to the close
        // button every time.
        private static void GearRefocus()
        {
            if (_lout == null || string.IsNullOrEmpty(_gearFocus) || !ControllerUi.Active()) return;

            // The first child with the remembered name wins. Only active children are searched,
            // and if nothing matches, Focus is passed null.
            Transform keep = null;
            foreach (Transform t in _lout.GetComponentsInChildren<Transform>(false))
                if (t.name == _gearFocus) { keep = t; break; }
            ControllerUi.Focus(_lout, keep != null ? keep.gameObject : null);
        }

        // The set row: a name box plus SAVE puts the wielded gear away under that name; every saved
        // set below it is one button that puts it on, and a small X that forgets it.
        private static void GearSets(Humanoid humanoid, string who)
        {
            Player player = Player.m_localPlayer;

            RectTransform line = Row(_loutContent, 34f);
            Sized(Label(line, Loc.T("cai_sets"), 14, Muted, TextAnchor.MiddleLeft), 110);

            _gearSetInput = CreateInputField(line, Loc.T("cai_set_hint"), InputField.ContentType.Standard, _gearSetName);
            _gearSetInput.characterLimit = 24;
            _gearSetInput.gameObject.name = "gear:setname";
            Sized(_gearSetInput, 220);

            GearButton(line, "gear:setsave", Loc.T("cai_set_save"), 140, false,
                () =>
                {
                    // The text is read at press time, not captured when the button was built, so
                    // the name that was typed is the one saved.
                    string name = _gearSetInput != null ? _gearSetInput.text : _gearSetName;
                    string full = CompanionArmoury.SaveSet(player, humanoid, name);
                    Tell(full == null ? Loc.T("cai_set_saved", CompanionArmoury.Clean(name)) : Loc.T(full, who));
                    // A null result means it saved. Only then is the box emptied; on failure the
                    // typed name stays so it can be corrected.
                    if (full == null)
                    {
                        _gearSetName = string.Empty;
                        if (_gearSetInput != null) { _gearSetInput.text = string.Empty; _gearSetInput.DeactivateInputField(); }
                    }
                    _loutSign = null;
                });
            Spacer(line);

            List<CompanionArmoury.GearSet> sets = CompanionArmoury.Sets(player);
            if (sets.Count == 0) return;

            RectTransform shelf = null;
            for (int i = 0; i < sets.Count; i++)
            {
                // Four sets to a shelf. A new row starts at indices 0, 4, 8 and so on, with a
                // blank 110-wide label lining it up under the name box.
                if (i % 4 == 0)
                {
                    shelf = Row(_loutContent, 32);
                    Sized(Label(shelf, string.Empty, 14, Muted, TextAnchor.MiddleLeft), 110);
                }
                // Copied per iteration so each wear or delete button keeps its own set.
                CompanionArmoury.GearSet set = sets[i];
                GearButton(shelf, "gear:set:" + i, Loc.T("cai_set_wear", set.Name), 150, false,
                    () =>
                    {
                        CompanionArmoury.WearSet(player, humanoid, set, LoadoutChests(), out int changed);
                        Tell(changed > 0 ? Loc.T("cai_set_worn_short", who, set.Name, changed) : Loc.T("cai_set_worn", who, set.Name));
                        _loutSign = null;
                    });
                GearButton(shelf, "gear:setdel:" + i, "x", 34, false,
                    () =>
                    {
                        CompanionArmoury.DeleteSet(player, set.Name);
                        Tell(Loc.T("cai_set_deleted", set.Name));
                        _loutSign = null;
                    });
                // The shelf is closed after its fourth set, or after the last set when the final
                // shelf is short.
                if (i % 4 == 3 || i == sets.Count - 1) Spacer(shelf);
            }
        }

        // One slot of the worn loadout, with its lock: the lock is per slot, not per row of the bag,
        // so it lives here.
        private static void GearSlotRow(Transform parent, Humanoid humanoid, Container bag, ZDO zdo, CompanionLoadout.Slot slot, bool none)
        {
            ItemDrop.ItemData worn = CompanionLoadout.Worn(humanoid, slot);
            // The companion's own item is looked up only when nothing is worn in the slot, so
            // shown prefers the worn item.
            ItemDrop.ItemData own = worn == null ? CompanionLoadout.Own(humanoid, slot) : null;
            ItemDrop.ItemData shown = worn ?? own;
            bool locked = CompanionArmoury.Locked(zdo, slot);

            RectTransform line = CardRow(parent, 46f);

            // The filter also reads back here, on the row it is filtering.
            if (slot == _gearFilter)
            {
                Image lit = line.GetComponent<Image>();
                if (lit != null) lit.color = CardLit;
            }

            // Any row is a place to drop onto: a bag card asks to be put on, an equipped one to come off.
            line.gameObject.AddComponent<GearDrop>().Slot = slot;
            // Only a worn item can be dragged off this row. Drag.Worn is what GearDropped uses to
            // tell taking off from giving.
            if (worn != null) { GearDrag d = line.gameObject.AddComponent<GearDrag>(); d.Item = worn; d.Worn = slot; }
            ItemIcon(line, shown, 32f);
            RectTransform text = Column(line, -1);
            text.GetComponent<VerticalLayoutGroup>().spacing = 0;
            string head = CompanionLoadout.SlotName(slot) + (locked ? " " + Loc.T("cai_locked_mark") : string.Empty);
            Sized(Label(text, head, FoundShown, locked ? Gold : Muted, TextAnchor.LowerLeft), -1, LoutReach, 1);

            string line2 = worn != null
                ? ItemName(worn)
                : own != null ? Loc.T("lout_its_own_item", ItemName(own))
                : none && CompanionLoadout.IsHand(slot) ? Loc.T("lout_slot_none") : Loc.T("lout_slot_free");
            List<string> tags = new List<string>();
            if (shown != null)
            {
                tags.Add(CompanionArmoury.Stats(shown, slot));
                string dur = CompanionArmoury.Durability(shown);
                if (dur.Length > 0) tags.Add(dur);
            }

            // The ammo, where it has to come out of some container: the companion tells you when it is
            // out, and otherwise you watch the bow and ask the question in your head.
            if (slot == CompanionLoadout.Slot.Ranged)
            {
                string ammo = CompanionArmoury.AmmoType(humanoid, bag);
                if (ammo != null)
                {
                    int left = CompanionArmoury.AmmoCount(bag, ammo);
                    // An ammo count of zero is shown in red instead of as "0".
                    tags.Add(left > 0 ? Loc.T("cai_ammo_count", left) : "<color=#E07060>" + Loc.T("cai_ammo_none") + "</color>");
                }
            }
            Text sub = Label(text, line2 + (tags.Count > 0 ? "  <size=12><color=#B8AFC0>" + string.Join(", ", tags.ToArray()) + "</color></size>" : string.Empty), 15,
                worn != null ? TextColor : Muted, TextAnchor.UpperLeft);
            sub.verticalOverflow = VerticalWrapMode.Truncate;
            Sized(sub, -1, TameReach, 1);

            string key = slot.ToString();
            GearButton(line, "gear:pick:" + key, Loc.T("cai_choose"), 76f, slot == _gearFilter,
                () => { _gearFilter = _gearFilter == slot ? CompanionLoadout.Slot.None : slot; _loutPage = 0; _loutSign = null; });
            GearButton(line, "gear:lock:" + key, Loc.T(locked ? "cai_unlock" : "cai_lock"), 76f, locked,
                () =>
                {
                    // The lock is flipped against the state read now from the ZDO, not the locked
                    // value captured when the row was drawn.
                    CompanionArmoury.SetLock(humanoid.GetComponent<ZNetView>(), slot, !CompanionArmoury.Locked(CompanionArmoury.ZdoOf(humanoid), slot));
                    Tell(Loc.T(CompanionArmoury.Locked(CompanionArmoury.ZdoOf(humanoid), slot) ? "cai_locked" : "cai_unlocked", CompanionLoadout.SlotName(slot), humanoid.GetHoverName()));
                    _loutSign = null;
                });
            if (worn != null)
                GearButton(line, "gear:take:" + key, Loc.T("lout_take"), 96f, false,
                    () => GearTake(humanoid, slot));
        }

        // One card of the carried gear, in the companion's bag or in a chest.
        private static void GearBagRow(Transform parent, Humanoid humanoid, Container bag, ItemDrop.ItemData item, bool none, Container from)
        {
            RectTransform line = CardRow(parent, 42f);

            GearDrag drag = line.gameObject.AddComponent<GearDrag>();
            drag.Item = item;
            drag.From = from;
            ItemIcon(line, item, 30f);

            RectTransform text = Column(line, -1);
            text.GetComponent<VerticalLayoutGroup>().spacing = 0;
            bool ammoCard = CompanionArmoury.IsAmmo(item);
            // Ammo is treated as belonging to the Ranged slot. It is compared, filtered and
            // dropped as Ranged gear.
            CompanionLoadout.Slot fits = ammoCard ? CompanionLoadout.Slot.Ranged : CompanionLoadout.SlotOf(item);

            // Whose bag it sits in, when it is not the companion's own - else it reads as the
            // companion's loadout the moment it is given.
            string inBag = from != null ? ", " + Loc.T("stew_in_chest", Shown(from.m_name))
                : item.m_equipped ? ", " + Loc.T("lout_you_wear") : string.Empty;
            string fitKind = ammoCard ? Loc.T("cai_ammo") : CompanionLoadout.SlotName(fits);
            Sized(Label(text, fitKind + inBag, FoundShown, Muted, TextAnchor.LowerLeft), -1, 13, 1);
            // What wearing it would leave them with - the kind of comparison a shop has always shown,
            // and the whole reason a person can tell apart two of a thing. Not for ammo.
            string delta = ammoCard ? string.Empty
                : "  <size=12>" + CompanionArmoury.Compare(item, CompanionArmoury.Wearing(humanoid, fits), fits) + "</size>";
            Text sub = Label(text, ItemName(item) + (item.m_stack > 1 ? " x" + item.m_stack.ToString(CultureInfo.InvariantCulture) : string.Empty) + delta, 15,
                TextColor, TextAnchor.UpperLeft);
            sub.verticalOverflow = VerticalWrapMode.Truncate;
            Sized(sub, -1, 18, 1);

            // The name, quality, chest instance and grid position together give each card a
            // distinct control name, so focus can come back to the same card after a redraw. The
            // instance is 0 for the companion's own bag.
            string give = "gear:give:" + (item.m_shared.m_name ?? string.Empty) + ":" + item.m_quality + ":"
                + (from != null ? from.GetInstanceID() : 0) + ":" + item.m_gridPos.x + ":" + item.m_gridPos.y;
            if (ammoCard)
            {
                GearButton(line, give, Loc.T("cai_ammo_give"), 130f, true,
                    () => GearGive(humanoid, bag, item, from));
                return;
            }

            // A give is marked unavailable when hands are off and the item goes in a hand, or when
            // its slot is locked. GearGive still checks the lock itself.
            bool full = none && CompanionLoadout.IsHand(fits) || CompanionArmoury.Locked(humanoid, fits);
            GearButton(line, give, Loc.T("lout_give"), 104f, !full,
                () => GearGive(humanoid, bag, item, from));
        }

        private static void GearGive(Humanoid humanoid, Container bag, ItemDrop.ItemData item, Container from)
        {
            Player me = Player.m_localPlayer;
            if (humanoid == null || item == null || me == null) return;
            string what = ItemName(item);

            string full;
            if (CompanionArmoury.IsAmmo(item))
            {
                full = CompanionArmoury.GiveAmmo(me, bag, item, from);
                Tell(full == null ? Loc.T("cai_ammo_given", what, humanoid.GetHoverName()) : Loc.T(full, humanoid.GetHoverName()));
                _loutSign = null;
                return;
            }
            CompanionLoadout.Slot slot = CompanionLoadout.SlotOf(item);
            // The lock is checked here as well, because a drop reaches this method without passing
            // the button state.
            if (CompanionArmoury.Locked(humanoid, slot))
            {
                Tell(Loc.T("cai_slot_locked", CompanionLoadout.SlotName(slot)));
                return;
            }
            full = CompanionLoadout.Give(me, humanoid, item, from);

            // Handing over a ranged weapon also brings it ammo.
            if (full == null && slot == CompanionLoadout.Slot.Ranged) CompanionArmoury.AmmoUp(me, humanoid, LoadoutChests());
            Tell(full == null ? Loc.T("lout_gave", what, humanoid.GetHoverName()) : Loc.T(full, humanoid.GetHoverName()));
            _loutSign = null;
        }

        private static void GearTake(Humanoid humanoid, CompanionLoadout.Slot slot)
        {
            Player me = Player.m_localPlayer;
            // The name is read before Take, while the item is still worn.
            string what = ItemName(CompanionLoadout.Worn(humanoid, slot));
            string full = CompanionLoadout.Take(me, humanoid, slot);
            Tell(full == null ? Loc.T("lout_took", what, humanoid.GetHoverName()) : Loc.T(full, humanoid.GetHoverName()));
            _loutSign = null;
        }

        // A card dropped on a slot row or on the bag side.
        private static void GearDropped(GearDrag drag, CompanionLoadout.Slot slot, bool bagSide)
        {
            Humanoid humanoid = _loutBody as Humanoid;
            Container bag = _loutBody != null ? _loutBody.GetComponent<Container>() : null;
            if (drag == null || humanoid == null || _lout == null) return;

            // A worn card dropped on the bag takes it off; anywhere else does not.
            if (drag.Worn != CompanionLoadout.Slot.None)
            {
                if (bagSide) GearTake(humanoid, drag.Worn);
                return;
            }
            // A bag card dropped on the bag side goes nowhere.
            if (bagSide || drag.Item == null) return;

            CompanionLoadout.Slot fits = CompanionArmoury.IsAmmo(drag.Item) ? CompanionLoadout.Slot.Ranged : CompanionLoadout.SlotOf(drag.Item);
            // Slot None means the drop landed somewhere not tied to a slot, which is taken as any
            // slot. A named slot must match what the item fits.
            if (slot != CompanionLoadout.Slot.None && fits != slot)
            {
                Tell(Loc.T("cai_wrong_slot", ItemName(drag.Item), CompanionLoadout.SlotName(slot)));
                return;
            }
            GearGive(humanoid, bag, drag.Item, drag.From);
        }

        // Pages of the carried gear on the shoulders - the way a controller moves through a list.
        // Typing in a fill-in block takes the presses.
        private static void GearPages()
        {
            if (_lout == null || Typing()) return;
            // The left shoulder clamps at page 0 here. The right shoulder is left unclamped, and
            // FillLoadout clamps it on the next redraw.
            if (ControllerUi.LeftShoulderPressed()) { _loutPage = Mathf.Max(0, _loutPage - 1); _loutSign = null; }
            else if (ControllerUi.RightShoulderPressed()) { _loutPage++; _loutSign = null; }
        }
    }
}
