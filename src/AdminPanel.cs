/*
 * Builds and rebuilds the loadout window for one companion (`_loutBody`): a row of mode, weapon,
 * stance and care toggles, the saved gear sets, one card per body slot on the left, and a paged
 * list of items that could be handed over on the right. `FillLoadout` clears the content and
 * builds everything again each time. Every button handler ends by setting `_loutSign` to null,
 * which drops the signature taken at the last build. Focus survives a rebuild because each control
 * gets a stable "gear:..." name that `GearRefocus` looks up afterwards. Items move either through
 * Give/Take buttons or by dragging a `GearDrag` card onto a `GearDrop` target, which ends in
 * `GearDropped`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CysaRa.Content;

internal static partial class AdminPanel
{
    // ---- the loadout window ------------------------------------------------

    private static void FillLoadout()
    {
        // Nothing is built unless both the window and its content container exist.
        if (_lout == null || _loutContent == null)
            return;
        // What the gamepad was resting on, before the rebuild throws the card away.
        GameObject was = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // Only children of this window are remembered, and names starting with "Button" are
        // skipped, so only controls given their own "gear:..." name carry focus into the next
        // build.
        if (was != null && was.transform.IsChildOf(_lout.transform) && !was.name.StartsWith("Button", StringComparison.Ordinal))
            _gearFocus = was.name;
        // The signature is recorded before building, so it matches the state the new controls are
        // built from.
        _loutSign = LoadoutSign();
        // The typed set name is copied out of the old input field before `Clear` destroys it;
        // `GearSets` seeds the new field with it.
        _gearSetName = _gearSetInput != null ? _gearSetInput.text : _gearSetName;
        Clear(_loutContent);
        // The destroyed field must not be reached by the set-save handler, which falls back to
        // `_gearSetName` while this is null.
        _gearSetInput = null;

        Humanoid humanoid = _loutBody as Humanoid;
        CompanionBehaviour behaviour = _loutBody != null ? _loutBody.GetComponent<CompanionBehaviour>() : null;
        ZNetView view = _loutBody != null ? _loutBody.GetComponent<ZNetView>() : null;
        Container bag = _loutBody != null ? _loutBody.GetComponent<Container>() : null;

        string who = _loutBody != null ? _loutBody.GetHoverName() : string.Empty;
        Role role = CompanionRole.Read(view);
        if (_loutTitle != null)
            _loutTitle.text = Loc.T("cai_gear_title", who, Loc.T("compb_role_" + role));

        // Without a `Humanoid` body, its `CompanionBehaviour` and `ZNetView`, or while the
        // behaviour is not `InCharge`, the window shows only a waiting note.
        if (humanoid == null || behaviour == null || view == null || !behaviour.InCharge)
        {
            Note(_loutContent, Loc.T("lout_taking_charge", who));
            return;
        }

        ZDO zdo = view.GetZDO();

        // Both flags are read once per build, so the highlighted buttons show the state at build
        // time, not at tap time.
        bool given = CompanionLoadout.Manual(humanoid);
        bool bare = CompanionLoadout.NoWeapons(humanoid);

        // How it dresses itself.
        RectTransform mode = Row(_loutContent);
        Sized(Label(mode, Loc.T("lout_gear"), 14, Muted), 70f);
        GearButton(mode, "gear:auto", Loc.T("lout_mode_auto"), 130f, !given, () =>
        {
            CompanionLoadout.SetMode(view, CompanionLoadout.Auto);
            Tell(Loc.T("lout_now_auto", who));
            _loutSign = null;
        });
        GearButton(mode, "gear:given", Loc.T("lout_mode_given"), 130f, given, () =>
        {
            CompanionLoadout.SetMode(view, CompanionLoadout.AsGiven);
            Tell(Loc.T("lout_now_given", who));
            _loutSign = null;
        });
        Spacer(mode);

        // And whether it dresses for a fight at all.
        Sized(Label(mode, Loc.T("lout_weapons"), 14, Muted), 84f);
        GearButton(mode, "gear:armed", Loc.T("lout_weapons_on"), 150f, !bare, () =>
        {
            // The handler rereads the current state at the tap, so pressing "armed" when already
            // armed does nothing; `SetWeapons` with false turns weapons back on.
            if (!CompanionLoadout.NoWeapons(humanoid))
                return;
            CompanionLoadout.SetWeapons(view, bag, humanoid, false);
            // The message is chosen after arming, using whether the loadout is in given-only mode
            // at that moment.
            Tell(Loc.T(CompanionLoadout.Manual(humanoid) ? "lout_armed_given" : "lout_armed", who));
            _loutSign = null;
        });
        GearButton(mode, "gear:unarmed", Loc.T("lout_weapons_off_button"), 150f, bare, () =>
        {
            if (CompanionLoadout.NoWeapons(humanoid))
                return;
            CompanionLoadout.SetWeapons(view, bag, humanoid, true);
            Tell(Loc.T("lout_unarmed", who));
            _loutSign = null;
        });
        // How it takes on what it meets.
        if (HouseholdControl.TamesOn)
        {
            // Stance is one of 0, 1 or 2, read from the `ZDO`; the matching button is shown
            // highlighted.
            int stance = HouseholdControl.StanceOf(zdo);
            RectTransform fight = Row(_loutContent);
            Sized(Label(fight, Loc.T("cai_gear_style"), 14, Muted), 110f);
            foreach (int option in new[] { 0, 1, 2 })
            {
                // Each handler uses its own `picked` value, so the three buttons set three
                // different stances.
                int picked = option;
                GearButton(fight, "gear:stance:" + option, HouseholdControl.StanceName(option), 190f, stance == option, () =>
                {
                    // Only an actual change is sent; `_loutCheckAt` is put 0.8 seconds ahead on
                    // unscaled time, which keeps running when the game's time scale is changed.
                    if (HouseholdControl.StanceOf(zdo) != picked)
                    {
                        HouseholdControl.SetStance(_loutBody, picked);
                        _loutCheckAt = Time.unscaledTime + 0.8f;
                    }
                });
            }
            Spacer(fight);
        }

        // And the three things it will look after for itself.
        RectTransform care = Row(_loutContent);
        // Care flag 1 is refilling and 2 is mending, matching the label keys used for their
        // buttons below.
        bool refill = CompanionArmoury.Cares(zdo, 1);
        bool mend = CompanionArmoury.Cares(zdo, 2);
        GearButton(care, "gear:best", Loc.T("cai_gear_best", Loc.T("compb_role_" + role)), 250f, true, () =>
        {
            // `Best` returns how many items it changed, and the message depends on whether that
            // count is above zero.
            int n = CompanionArmoury.Best(Player.m_localPlayer, humanoid, role, GearGuarding(humanoid), LoadoutChests());
            Tell(n > 0 ? Loc.T("cai_gear_best_done", who, n) : Loc.T("cai_gear_best_none", who));
            _loutSign = null;
        });
        GearButton(care, "gear:refill", Loc.T(refill ? "cai_gear_refill_on" : "cai_gear_refill_off"), 230f, refill, () =>
        {
            // The toggle reads the flag from the current `ZDO` at the tap rather than using the
            // build-time value, so two quick taps flip it back.
            CompanionArmoury.SetCare(view, 1,
                !CompanionArmoury.Cares(view.GetZDO(), 1));
            _loutSign = null;
        });
        GearButton(care, "gear:mend", Loc.T(mend ? "cai_gear_mend_on" : "cai_gear_mend_off"), 230f, mend, () =>
        {
            CompanionArmoury.SetCare(view, 2,
                !CompanionArmoury.Cares(view.GetZDO(), 2));
            _loutSign = null;
        });
        Spacer(care);

        GearSets(humanoid, who);

        // The key is built from two flags: for example, bare and given gives
        // "lout_explain_given_none", and armed and automatic gives "lout_explain_auto". A pref
        // note is appended only when `OnlyGiven` exists and is true.
        Note(_loutContent, Loc.T(bare ? (given ? "lout_explain_given" : "lout_explain_auto") + "_none"
            : (given ? "lout_explain_given" : "lout_explain_auto"), who)
            + (CompanionPrefs.OnlyGiven != null && CompanionPrefs.OnlyGiven.Value
                ? " " + Loc.T("cai_gear_pref_off") : string.Empty));

        // What it wears, and what there is to wear it with.
        RectTransform panes = Side(_loutContent);
        // The worn column is fixed at 560 wide; the list column takes the rest.
        RectTransform worn = Column(panes, 560f);
        RectTransform pick = Column(panes);

        SubHeader(worn, Loc.T("lout_wears", who));
        foreach (CompanionLoadout.Slot slot in CompanionLoadout.Slots)
            GearSlotRow(worn, humanoid, bag, zdo, slot, bare);

        // The right-hand list is a drop zone too: anywhere on it sends the dragged line back.
        pick.gameObject.AddComponent<GearDrop>().BagSide = true;
        // A fully transparent `Image` gives the column a raycast target, so a drop on empty space
        // between cards still reaches `GearDrop`, without anything being drawn.
        pick.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

        RectTransform bar = Row(pick, 26f);
        // A household with a steward gets the steward's wording for the list heading and its empty
        // note.
        bool forge = _loutHouse != null && CompanionSteward.Is(_loutHouse);
        string what = Loc.T(forge ? "stew_bag_and_chests" : "cai_gear_bag_and_chests");
        if (_gearFilter != CompanionLoadout.Slot.None)
            what += ": " + CompanionLoadout.SlotName(_gearFilter);
        Text heading = Label(bar, what, 14, Muted, TextAnchor.LowerLeft);
        heading.fontStyle = FontStyle.Bold;
        Sized(heading, -1f, -1f, 1f);
        if (_gearFilter != CompanionLoadout.Slot.None)
            GearButton(bar, "gear:all", Loc.T("cai_gear_show_all"), 110f, false, () =>
            {
                _gearFilter = CompanionLoadout.Slot.None;
                _loutPage = 0;
                _loutSign = null;
            });

        // What could go into a slot — recomputed, so a weapon handed over is gone next build.
        List<KeyValuePair<ItemDrop.ItemData, Container>> available = GearChoices();
        // Eight items per page, with at least one page: 17 items gives ceil(2.125) = 3 pages, and
        // 0 items gives 1. The clamp pulls back a page index pushed past either end by the paging
        // buttons or shoulder buttons.
        int pages = Mathf.Max(1, Mathf.CeilToInt(available.Count / 8f));
        _loutPage = Mathf.Clamp(_loutPage, 0, pages - 1);

        if (available.Count == 0)
            Note(pick, Loc.T(_gearFilter != CompanionLoadout.Slot.None ? "cai_gear_none_fits"
                : forge ? "stew_bag_empty" : "cai_gear_bag_empty"));

        // Page index 2 skips 16 items and shows at most 8 from the seventeenth on.
        foreach (KeyValuePair<ItemDrop.ItemData, Container> cell in available.Skip(_loutPage * 8).Take(8))
            GearBagRow(pick, humanoid, bag, cell.Key, bare, cell.Value);

        if (pages > 1)
        {
            RectTransform paging = Row(pick, 30f);
            Spacer(paging);
            // Neither button checks bounds itself; the clamp on the next build does, so pressing
            // "<" on page 0 stays on page 0.
            GearButton(paging, "gear:prev", "<", 44f, false, () => { _loutPage--; _loutSign = null; });
            Sized(Label(paging, Loc.T("lout_page", _loutPage + 1, pages), 14, TextColor, TextAnchor.MiddleCenter), 90f);
            GearButton(paging, "gear:next", ">", 44f, false, () => { _loutPage++; _loutSign = null; });
            Spacer(paging);
        }

        Note(pick, Loc.T("cai_gear_drag_hint"));
        // Focus is restored last, once every control that might carry the remembered name exists.
        GearRefocus();
    }

    /// <summary>
    /// Whatever was focused has just been rebuilt away. Its successor inherits the name,
    /// and the gamepad is put back on it.
    /// </summary>
    private static void GearRefocus()
    {
        // Nothing was remembered, or the window is gone.
        if (_lout == null || string.IsNullOrEmpty(_gearFocus))
            return;
        // Focus is only moved while the controller interface is active; mouse users keep the
        // default.
        if (!ControllerUi.Active())
            return;
        Transform target = null;
        // Only active objects are searched, including the window itself, and the first name match
        // in hierarchy order wins.
        foreach (Transform child in _lout.GetComponentsInChildren<Transform>(false))
            if (child.name == _gearFocus) { target = child; break; }

        // When nothing with that name survived the rebuild, null is passed on to
        // `ControllerUi.Focus`.
        ControllerUi.Focus(_lout, target != null ? target.gameObject : null);
    }

    // ---- GEAR SETS ----------------------------------------------------------

    private static void GearSets(Humanoid humanoid, string who)
    {
        Player player = Player.m_localPlayer;
        RectTransform rowEl = Row(_loutContent);
        Sized(Label(rowEl, Loc.T("cai_sets"), 14, Muted), 110f);
        // The field starts with whatever name was being typed before the rebuild.
        _gearSetInput = CreateInputField(rowEl, Loc.T("cai_set_hint"),
            InputField.ContentType.Standard, _gearSetName);
        // Set names are capped at 24 characters by the field.
        _gearSetInput.characterLimit = 24;
        // The next build's lookup finds this by name — see GearRefocus.
        _gearSetInput.gameObject.name = "gear:setname";
        Sized(_gearSetInput, 220f);
        GearButton(rowEl, "gear:setsave", Loc.T("cai_set_save"), 140f, false, () =>
        {
            // Read at the tap, not captured at build: the player may have typed since, and
            // the text object is still there to be asked.
            string name = _gearSetInput != null ? _gearSetInput.text : _gearSetName;
            // `SaveSet` returns null on success or a localisation key describing the failure,
            // which is shown with the companion's name.
            string failed = CompanionArmoury.SaveSet(player, humanoid, name);
            // The confirmation shows the name as `CompanionArmoury.Clean` returns it, which is the
            // form the set is stored under.
            Tell(failed == null ? Loc.T("cai_set_saved", CompanionArmoury.Clean(name)) : Loc.T(failed, who));
            // Cleared only on success, so a failed save can be corrected in place.
            if (failed == null)
            {
                _gearSetName = string.Empty;
                if (_gearSetInput != null)
                {
                    _gearSetInput.text = string.Empty;
                    _gearSetInput.DeactivateInputField();
                }
            }
            _loutSign = null;
        });
        Spacer(rowEl);

        // With no saved sets only the input row is shown.
        List<CompanionArmoury.GearSet> sets = CompanionArmoury.Sets(player);
        if (sets.Count == 0)
            return;
        RectTransform line = null;
        for (int i = 0; i < sets.Count; i++)
        {
            // Every fourth set starts a new row, led by a blank 110-wide label so the buttons line
            // up under the input. With 6 sets, row one holds indices 0–3 and row two holds 4–5.
            if (i % 4 == 0)
            {
                line = Row(_loutContent, 32f);
                Sized(Label(line, string.Empty, 14, Muted), 110f);
            }
            // `set` is declared inside the loop, so each pair of handlers keeps its own set. The
            // control names use the index, so after a deletion focus lands on whichever set now
            // sits at that position.
            CompanionArmoury.GearSet set = sets[i];
            GearButton(line, "gear:set:" + i, Loc.T("cai_set_wear", set.Name), 150f, false, () =>
            {
                // `WearSet` reports a count through `n`, and the shorter message is used when it
                // is above zero.
                CompanionArmoury.WearSet(player, humanoid, set, LoadoutChests(), out int n);
                Tell(n > 0 ? Loc.T("cai_set_worn_short", who, set.Name, n) : Loc.T("cai_set_worn", who, set.Name));
                _loutSign = null;
            });
            GearButton(line, "gear:setdel:" + i, "x", 34f, false, () =>
            {
                CompanionArmoury.DeleteSet(player, set.Name);
                Tell(Loc.T("cai_set_deleted", set.Name));
                _loutSign = null;
            });
            // Rows of four, each closed off with a spacer.
            if (i % 4 == 3 || i == sets.Count - 1)
                Spacer(line);
        }
    }

    /// <summary>One slot of the body: what wears it, what's spare, and what can be done.</summary>
    private static void GearSlotRow(Transform parent, Humanoid humanoid, Container bag, ZDO zdo,
        CompanionLoadout.Slot slot, bool none)
    {
        // The companion's own item is looked up only when nothing is worn in the slot, so `shown`
        // is the worn item, else its own, else null.
        ItemDrop.ItemData worn = CompanionLoadout.Worn(humanoid, slot);
        ItemDrop.ItemData own = worn == null ? CompanionLoadout.Own(humanoid, slot) : null;
        ItemDrop.ItemData shown = worn ?? own;
        bool locked = CompanionArmoury.Locked(zdo, slot);

        RectTransform card = CardRow(parent, 46f);
        // The slot currently filtering the list is lit.
        if (slot == _gearFilter)
        {
            Image lit = card.GetComponent<Image>();
            if (lit != null)
                lit.color = CardLit;
        }
        // A line dropped here goes into this slot — or is refused, and is said.
        card.gameObject.AddComponent<GearDrop>().Slot = slot;
        // Only a worn item can be dragged off the card; the companion's own item cannot.
        if (worn != null)
        {
            // Picking the line up off the body: the same gesture as taking it off the button.
            GearDrag drag = card.gameObject.AddComponent<GearDrag>();
            drag.Item = worn;
            drag.Worn = slot;
        }

        ItemIcon(card, shown);
        RectTransform trio = Column(card);
        trio.GetComponent<VerticalLayoutGroup>().spacing = 0f;

        string tag = CompanionLoadout.SlotName(slot) + (locked ? " " + Loc.T("cai_locked_mark") : string.Empty);
        Sized(Label(trio, tag, 12, locked ? Gold : Muted, TextAnchor.LowerLeft), -1f, 14f, 1f);

        string first;
        if (worn != null)
            first = ItemName(worn);
        else if (own != null)
            first = Loc.T("lout_its_own_item", ItemName(own));
        else
            first = none && CompanionLoadout.IsHand(slot) ? Loc.T("lout_slot_none") : Loc.T("lout_slot_free");

        var facts = new List<string>();
        if (shown != null)
        {
            facts.Add(CompanionArmoury.Stats(shown, slot));
            string wear = CompanionArmoury.Durability(shown);
            // Items with no durability text add nothing.
            if (wear.Length > 0)
                facts.Add(wear);
        }
        // The ranged slot also shows ammunition. No ammunition type means no line, and a count of
        // zero is shown in red.
        if (slot == CompanionLoadout.Slot.Ranged)
        {
            string kind = CompanionArmoury.AmmoType(humanoid, bag);
            if (kind != null)
            {
                int have = CompanionArmoury.AmmoCount(bag, kind);
                facts.Add(have > 0 ? Loc.T("cai_ammo_count", have)
                    : "<color=#E07060>" + Loc.T("cai_ammo_none") + "</color>");
            }
        }
        // Stats, durability and ammunition are joined with commas in smaller tinted text, and the
        // line is truncated to a 20-high row.
        Text head = Label(trio, first + (facts.Count > 0
            ? "  <size=12><color=#B8AFC0>" + string.Join(", ", facts) + "</color></size>" : string.Empty),
            15, worn != null ? TextColor : Muted, TextAnchor.UpperLeft);
        head.verticalOverflow = VerticalWrapMode.Truncate;
        Sized(head, -1f, 20f, 1f);

        string key = slot.ToString();
        // "Choose" toggles the list filter to this slot, or off again if this slot already filters
        // it, and always goes back to page 0.
        GearButton(card, "gear:pick:" + key, Loc.T("cai_choose"), 76f, slot == _gearFilter, () =>
        {
            _gearFilter = _gearFilter == slot ? CompanionLoadout.Slot.None : slot;
            _loutPage = 0;
            _loutSign = null;
        });
        GearButton(card, "gear:lock:" + key, Loc.T(locked ? "cai_unlock" : "cai_lock"), 76f, locked, () =>
        {
            // The lock toggles from the current `ZDO` state at the tap. The message then reads the
            // lock again, so it reports the state after the change.
            CompanionArmoury.SetLock(humanoid.GetComponent<ZNetView>(), slot,
                !CompanionArmoury.Locked(CompanionArmoury.ZdoOf(humanoid), slot));
            Tell(Loc.T(CompanionArmoury.Locked(CompanionArmoury.ZdoOf(humanoid), slot) ? "cai_locked" : "cai_unlocked",
                CompanionLoadout.SlotName(slot), humanoid.GetHoverName()));
            _loutSign = null;
        });
        // Take is offered only for a worn item.
        if (worn != null)
            GearButton(card, "gear:take:" + key, Loc.T("lout_take"), 96f, false, () =>
                GearTake(humanoid, slot));
    }

    /// <summary>One item of what the family is carrying, with what it would do.</summary>
    private static void GearBagRow(Transform parent, Humanoid humanoid, Container bag,
        ItemDrop.ItemData item, bool none, Container from)
    {
        RectTransform card = CardRow(parent, 42f);
        // The card can be picked up and dropped onto a slot.
        GearDrag drag = card.gameObject.AddComponent<GearDrag>();
        drag.Item = item;
        drag.From = from;
        ItemIcon(card, item, 30f);
        RectTransform trio = Column(card);
        trio.GetComponent<VerticalLayoutGroup>().spacing = 0f;

        bool ammo = CompanionArmoury.IsAmmo(item);
        // Ammunition counts as the ranged slot for drops and highlighting, though it is not
        // compared.
        CompanionLoadout.Slot slot = ammo ? CompanionLoadout.Slot.Ranged : CompanionLoadout.SlotOf(item);
        // The source is named as a chest when there is one; otherwise the item is marked as worn
        // by the player if it is equipped.
        string where = from != null ? ", " + Loc.T("stew_in_chest", Shown(from.m_name))
            : item.m_equipped ? ", " + Loc.T("lout_you_wear") : string.Empty;
        string tag = ammo ? Loc.T("cai_ammo") : CompanionLoadout.SlotName(slot);
        Sized(Label(trio, tag + where, 12, Muted, TextAnchor.LowerLeft), -1f, 13f, 1f);

        // Ammunition has no slot to compare with.
        string fit = ammo ? string.Empty
            : "  <size=12>" + CompanionArmoury.Compare(item, CompanionArmoury.Wearing(humanoid, slot), slot) + "</size>";
        Text headEl = Label(trio, ItemName(item) + (item.m_stack > 1 ? " x" + item.m_stack.ToString(CultureInfo.InvariantCulture) : string.Empty) + fit, 15, TextColor, TextAnchor.UpperLeft);
        headEl.verticalOverflow = VerticalWrapMode.Truncate;
        Sized(headEl, -1f, 18f, 1f);

        // The control name combines item name, quality, chest instance id (0 without a chest) and
        // grid position, so the same item keeps its name, and with it the focus, across rebuilds.
        string give = "gear:give:" + (item.m_shared.m_name ?? string.Empty) + ":" + item.m_quality +
                      ":" + (from != null ? from.GetInstanceID() : 0) + ":" + item.m_gridPos.x + ":" + item.m_gridPos.y;
        if (ammo)
        {
            GearButton(card, give, Loc.T("cai_ammo_give"), 130f, true, () => GearGive(humanoid, bag, item, from));
            return;
        }
        // The Give button is shown unhighlighted for a hand slot while weapons are off, or for a
        // locked slot. It still responds to a tap, and `GearGive` refuses locked slots itself.
        bool hand = (none && CompanionLoadout.IsHand(slot)) || CompanionArmoury.Locked(humanoid, slot);
        GearButton(card, give, Loc.T("lout_give"), 104f, !hand, () => GearGive(humanoid, bag, item, from));
    }

    private static void GearGive(Humanoid humanoid, Container bag, ItemDrop.ItemData item, Container from)
    {
        Player player = Player.m_localPlayer;
        // The give is silently dropped without a body, an item or a local player.
        if (humanoid == null || item == null || player == null)
            return;
        string name = ItemName(item);
        string failed;
        // Ammunition goes through its own path and skips the slot-lock check.
        if (CompanionArmoury.IsAmmo(item))
        {
            failed = CompanionArmoury.GiveAmmo(player, bag, item, from);
            Tell(failed == null ? Loc.T("cai_ammo_given", name, humanoid.GetHoverName())
                : Loc.T(failed, humanoid.GetHoverName()));
            _loutSign = null;
            return;
        }
        CompanionLoadout.Slot slot = CompanionLoadout.SlotOf(item);
        // A locked slot is refused with a message before anything is moved.
        if (CompanionArmoury.Locked(humanoid, slot))
        {
            Tell(Loc.T("cai_slot_locked", CompanionLoadout.SlotName(slot)));
            return;
        }
        failed = CompanionLoadout.Give(player, humanoid, item, from);
        // After a ranged weapon has been handed over, ammunition is topped up from the same chests
        // the list draws on.
        if (failed == null && slot == CompanionLoadout.Slot.Ranged)
            CompanionArmoury.AmmoUp(player, humanoid, LoadoutChests());
        Tell(failed == null ? Loc.T("lout_gave", name, humanoid.GetHoverName()) : Loc.T(failed, humanoid.GetHoverName()));
        _loutSign = null;
    }

    private static void GearTake(Humanoid humanoid, CompanionLoadout.Slot slot)
    {
        Player player = Player.m_localPlayer;
        // The name is taken before `Take` empties the slot, so the message can still name the
        // item.
        string name = ItemName(CompanionLoadout.Worn(humanoid, slot));
        string failed = CompanionLoadout.Take(player, humanoid, slot);
        Tell(failed == null ? Loc.T("lout_took", name, humanoid.GetHoverName()) : Loc.T(failed, humanoid.GetHoverName()));
        _loutSign = null;
    }

    /// <summary>
    /// Called once a line has been dropped, either on a slot of the body or back on the list.
    /// </summary>
    private static void GearDropped(GearDrag drag, CompanionLoadout.Slot slot, bool bagSide)
    {
        Humanoid humanoid = _loutBody as Humanoid;
        Container bag = _loutBody != null ? _loutBody.GetComponent<Container>() : null;
        // The body and bag are fetched first, but the drop is ignored without a drag, a humanoid
        // body or an open window.
        if (drag == null || humanoid == null || _lout == null)
            return;

        // Off the body: back where it came from, or nowhere.
        if (drag.Worn != CompanionLoadout.Slot.None)
        {
            // A worn item is only taken off when dropped back on the list; dropping it on any slot
            // card does nothing.
            if (bagSide)
                GearTake(humanoid, drag.Worn);
            return;
        }
        if (bagSide || drag.Item == null)
            return;

        CompanionLoadout.Slot fits = CompanionArmoury.IsAmmo(drag.Item)
            ? CompanionLoadout.Slot.Ranged : CompanionLoadout.SlotOf(drag.Item);
        // A drop target with no slot skips the fit check. Otherwise a mismatched slot is refused
        // and named, for example a shield dropped on the head slot.
        if (slot != CompanionLoadout.Slot.None && fits != slot)
        {
            Tell(Loc.T("cai_wrong_slot", ItemName(drag.Item), CompanionLoadout.SlotName(slot)));
            return;
        }
        GearGive(humanoid, bag, drag.Item, drag.From);
    }

    /// <summary>The shoulder buttons turn the shelf.</summary>
    private static void GearPages()
    {
        // Shoulder buttons are ignored while `Typing()` is true, which keeps typing in the
        // set-name field from turning pages.
        if (_lout == null || Typing())
            return;
        if (ControllerUi.LeftShoulderPressed())
        {
            // Left stops at page 0. Right has no upper bound here, and `FillLoadout` clamps it on
            // the next build.
            _loutPage = Mathf.Max(0, _loutPage - 1);
            _loutSign = null;
        }
        else if (ControllerUi.RightShoulderPressed())
        {
            _loutPage++;
            _loutSign = null;
        }
    }
}
