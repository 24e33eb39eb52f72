/*
 * Runs an in-game check suite for weapon stances through TestPilot. Register files Suite under S,
 * and Suite runs five checks in order. Apart from the defaults check, each one starts from Ready,
 * which stands the player on land, turns the switch on, sets both grip damages on the server and
 * binds a test key. It then uses Arm to give and equip gear and Press to feed the key through
 * Shortcuts.TestDown. Damage is read through Total and grip and pose through Says and Pose, and
 * results go to the check log with Put and Expect. The key binding is restored in a finally block,
 * and the four settings read at the start are put back after the checks.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Weapon stances: a one hander with a shield goes into both hands on the key, and back into one hand with the
/// shield when the key is pressed again or the shield is equipped. Settings 4 - Combat -> Weapon stances,
/// Weapon stance key and Two hand grip damage, default off, no key and 1.5.
/// </summary>
internal static class PilotStance1125
{
    /// <summary>
    /// Suite name under which Register files the checks, and the first argument of every t.Run
    /// call.
    /// </summary>
    private const string S = "stance1125";
    /// <summary>
    /// Section and setting names used both to look settings up in Plugin.Settings and to set them
    /// on the server through PilotKit.
    /// </summary>
    private const string Combat = "4 - Combat";
    private const string SwitchKey = "Weapon stances";
    private const string TwoKey = "Two hand grip damage";
    private const string OneKey = "One hand grip damage";
    private const string KeyName = "Weapon stance key";
    private const string TwoInOneKey = "Two handed weapons in one hand";
    /// <summary>
    /// Ready binds this key as the stance key and Press fakes it through Shortcuts.TestDown, so the
    /// player's own binding is never pressed.
    /// </summary>
    private const KeyCode TestKey = KeyCode.Keypad5;

    /// <summary>
    /// Files Suite in TestPilot.Suites under S so the pilot can start it by that name.
    /// </summary>
    internal static void Register()
    {
        TestPilot.Suites[S] = Suite;
    }

    private static IEnumerator Suite(TestPilot t)
    {
        // These values are read before any check changes them. A null read here means Put later
        // leaves that setting alone.
        object switchWas = PilotKit.CfgGet(Combat, SwitchKey);
        object twoWas = PilotKit.CfgGet(Combat, TwoKey);
        object oneWas = PilotKit.CfgGet(Combat, OneKey);
        object twoInOneWas = PilotKit.CfgGet(Combat, TwoInOneKey);
        // When WeaponStances.Key is null, KeyboardShortcut.Empty is kept, but the finally block
        // writes it back only when Key is set.
        KeyboardShortcut keyWas = WeaponStances.Key != null ? WeaponStances.Key.Value : KeyboardShortcut.Empty;
        // Clearing the faked press and restoring the binding sit in finally so they run even when
        // the try block is left early. The server settings after it are restored only when the
        // suite reaches them.
        try
        {
            yield return t.Run(S, "the stance settings are there, off and unbound by default, with 1.5 and 0.75 as the grip damage", c => Defaults(c));
            // The runs after Defaults pass 90f as an extra argument. Each starts from Ready, so
            // none relies on the switch or damage values the one before left.
            yield return t.Run(S, "a sword goes into both hands on the key: greatsword moves, shield on the back, damage times the two hand setting, and back again with the shield on", c => Sword(c), 90f);
            yield return t.Run(S, "an axe goes into both hands on the key with the battleaxe moves and back into one hand", c => Axe(c), 90f);
            yield return t.Run(S, "with Two handed weapons in one hand on, a battleaxe in one hand hits for the one hand setting and the key takes it back into both hands at full damage", c => TwoHander(c), 90f);
            // Off runs last and leaves Weapon stances switched off, and the Put calls below then
            // set it back to the value read at the start.
            yield return t.Run(S, "with Weapon stances off nothing changes: the sword stays in one hand, the key does nothing and the damage is the weapon's own", c => Off(c), 90f);
        }
        finally
        {
            Shortcuts.TestDown = KeyCode.None;
            if (WeaponStances.Key != null)
            {
                WeaponStances.Key.Value = keyWas;
            }
        }
        // Each restore is awaited in turn, with the one hand option and both damages first and the
        // stance switch last.
        yield return Put(TwoInOneKey, twoInOneWas);
        yield return Put(TwoKey, twoWas);
        yield return Put(OneKey, oneWas);
        yield return Put(SwitchKey, switchWas);
    }

    /// <summary>
    /// Restores one Combat setting on the server and skips it when the value read at the start was
    /// null. Its condition is always true, so unlike the other ServerCfg calls it does not wait for
    /// the value to show on this client.
    /// </summary>
    private static IEnumerator Put(string key, object was)
    {
        if (was != null)
        {
            yield return PilotKit.ServerCfg(Combat, key, was, () => true);
        }
    }

    /// <summary>
    /// Checks that the four stance settings exist. Only when every one is there does it read their
    /// defaults, log them and compare them: switch off, two hand 1.5, one hand 0.75, key unbound,
    /// and two hand limited to 0.5 to 2.
    /// </summary>
    private static void Defaults(TestPilot.Check c)
    {
        System.Collections.Generic.IDictionary<ConfigDefinition, ConfigEntryBase> all = Plugin.Settings;
        // pinned guards the indexer lookups below, which need every key to be present, while the
        // loop still reports each absent setting on its own.
        bool pinned = all != null && all.ContainsKey(new ConfigDefinition(Combat, SwitchKey))
                      && all.ContainsKey(new ConfigDefinition(Combat, TwoKey))
                      && all.ContainsKey(new ConfigDefinition(Combat, OneKey))
                      && all.ContainsKey(new ConfigDefinition(Combat, KeyName));
        foreach (string key in new[] { SwitchKey, TwoKey, OneKey, KeyName })
        {
            c.Expect(all != null && all.ContainsKey(new ConfigDefinition(Combat, key)), "no " + key + " setting");
        }
        if (!pinned)
        {
            return;
        }
        object switchDefault = all[new ConfigDefinition(Combat, SwitchKey)].DefaultValue;
        object twoDefault = all[new ConfigDefinition(Combat, TwoKey)].DefaultValue;
        object oneDefault = all[new ConfigDefinition(Combat, OneKey)].DefaultValue;
        object key0 = all[new ConfigDefinition(Combat, KeyName)].DefaultValue;
        c.Put("switch_default", switchDefault);
        c.Put("two_default", twoDefault);
        c.Put("one_default", oneDefault);
        c.Put("key_default", key0);
        // The type tests fail the check when a default has some other type as well as when its
        // value differs.
        c.Expect(switchDefault is bool && !(bool)switchDefault, "Weapon stances is not off by default");
        c.Expect(twoDefault is float && Mathf.Approximately((float)twoDefault, 1.5f), "Two hand grip damage does not default to 1.5");
        c.Expect(oneDefault is float && Mathf.Approximately((float)oneDefault, 0.75f), "One hand grip damage does not default to 0.75");
        // An unbound shortcut is one whose MainKey is KeyCode.None.
        c.Expect(key0 is KeyboardShortcut && ((KeyboardShortcut)key0).MainKey == KeyCode.None, "Weapon stance key is bound by default");
        // The range comes from the acceptable values in the two hand setting's description. A null
        // description or a different kind of limit gives null and fails the check.
        AcceptableValueRange<float> range = all[new ConfigDefinition(Combat, TwoKey)].Description?.AcceptableValues as AcceptableValueRange<float>;
        c.Expect(range != null && Mathf.Approximately(range.MinValue, 0.5f) && Mathf.Approximately(range.MaxValue, 2f), "Two hand grip damage is not a 0.5 to 2 slider");
    }

    /// <summary>Turn the switch on or off on the server and wait until it has settled for this client.</summary>
    private static IEnumerator Switch(bool on, TestPilot.Check c)
    {
        yield return PilotKit.ServerCfg(Combat, SwitchKey, on, () => WeaponStances.On == on, c);
    }

    // Stand on land, switch stances on, bind the test key and set both damages, the settings on the server.
    private static IEnumerator Ready(TestPilot.Check c, float two = 1.5f, float one = 0.75f)
    {
        // Each ServerCfg step waits until the factor reads back on this client, so later damage
        // checks compare against the values just set.
        yield return PilotDev5.OnLand(c);
        yield return Switch(true, c);
        yield return PilotKit.ServerCfg(Combat, TwoKey, two, () => Mathf.Approximately(WeaponStances.TwoHandFactor, two), c);
        yield return PilotKit.ServerCfg(Combat, OneKey, one, () => Mathf.Approximately(WeaponStances.OneHandFactor, one), c);
        // The binding is set directly on this client, not through the server. With no Key entry it
        // is left as it is.
        if (WeaponStances.Key != null)
        {
            WeaponStances.Key.Value = new KeyboardShortcut(TestKey);
        }
    }

    /// <summary>Press the stance key the way a player would and wait until Shortcuts has read it.</summary>
    private static IEnumerator Press()
    {
        // Shortcuts clears TestDown once it has read the press. The loop waits up to ten frames
        // for that and then clears it anyway, so an unread press does not stay held.
        Shortcuts.TestDown = TestKey;
        for (int i = 0; i < 10 && Shortcuts.TestDown == TestKey; i++)
        {
            yield return null;
        }
        Shortcuts.TestDown = KeyCode.None;
        // The 0.6 second wait lets the grip change finish before the caller reads the weapon.
        yield return new WaitForSeconds(0.6f);
    }

    /// <summary>Clear the bag, give a weapon (and a shield) and put them in hand.</summary>
    private static IEnumerator Arm(TestPilot.Check c, string weapon, string shield)
    {
        // Each give is followed by a frame so the cleared and refilled bag has settled before
        // equipping.
        Player p = PilotKit.Me;
        PilotKit.ClearBag();
        yield return null;
        ItemDrop.ItemData held = PilotKit.Give(weapon, 1, 1);
        ItemDrop.ItemData guard = shield != null ? PilotKit.Give(shield, 1, 1) : null;
        yield return null;
        // When either item could not be given the check fails and nothing is equipped, so the
        // caller's own in-hand check fails too.
        if (!c.Expect(held != null && (shield == null || guard != null), "could not give " + weapon + (shield != null ? " and " + shield : "")))
        {
            yield break;
        }
        p.EquipItem(held);
        if (guard != null)
        {
            p.EquipItem(guard);
        }
        // One second lets both equips take effect before the caller reads RightItem and LeftItem.
        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Builds a blank HitData, adds the item's damage and sums it, so whatever the grip does to
    /// GetDamage shows in this one number that the checks compare.
    /// </summary>
    private static float Total(ItemDrop.ItemData item)
    {
        HitData hit = new HitData();
        hit.m_damage.Add(item.GetDamage());
        return hit.GetTotalDamage();
    }

    /// <summary>
    /// Gives item type, animation state and attack animation as one string for the log, or
    /// "nothing" when the item or its shared data is null.
    /// </summary>
    private static string Says(ItemDrop.ItemData item)
    {
        return item?.m_shared == null
            ? "nothing"
            : item.m_shared.m_itemType + " " + item.m_shared.m_animationState + " " + item.m_shared.m_attack?.m_attackAnimation;
    }

    /// <summary>
    /// Reads the left back item value from the player's ZDO, which is the networked object data. It
    /// gives 0 when the player has no view or the view is not valid.
    /// </summary>
    private static int BackShield(Player p)
    {
        ZNetView view = p != null ? p.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_leftBackItem, 0) : 0;
    }

    /// <summary>The Animator's statef value, the pose the body is drawn in.</summary>
    private static float Pose(Player p)
    {
        // m_animator is read through Traverse by reflection, and -1 stands for no animator.
        Animator animator = Traverse.Create(p).Field("m_animator").GetValue<Animator>();
        return animator != null ? animator.GetFloat("statef") : -1f;
    }

    // Swing the held weapon the way LMB does and report the attack it started ("none" when there is none).
    // Stamina is refilled first and the spend put in the log.
    private static IEnumerator Swing(TestPilot.Check c, string label)
    {
        // Refilling stamina first keeps a low bar from stopping the swing, and the value read
        // right after is the base for the logged spend.
        Player p = PilotKit.Me;
        p.AddStamina(p.GetMaxStamina());
        float stamina = p.GetStamina();
        bool started = p.StartAttack(null, false);
        // The started attack is read from m_currentAttack by reflection so its animation name can
        // go in the log.
        Attack attack = Traverse.Create(p).Field("m_currentAttack").GetValue<Attack>();
        c.Put(label + "_swing", attack != null ? attack.m_attackAnimation : "none");
        c.Put(label + "_stamina", PilotKit.F(stamina - p.GetStamina()));
        c.Expect(started, label + ": the swing did not start");
        // Two seconds lets the swing play out before the next step.
        yield return new WaitForSeconds(2f);
    }

    /// <summary>
    /// Walks a sword and buckler through one press into both hands, a slider change, a press back,
    /// and a second press undone by equipping the buckler.
    /// </summary>
    private static IEnumerator Sword(TestPilot.Check c)
    {
        yield return Ready(c);
        yield return Arm(c, "SwordIron", "ShieldBronzeBuckler");
        Player p = PilotKit.Me;
        ItemDrop.ItemData sword = p?.RightItem;
        ItemDrop.ItemData shield = p?.LeftItem;
        if (!c.Expect(sword != null && shield != null, "the sword and the buckler are not both in hand"))
        {
            yield break;
        }
        // plain is the one hand total before the key, and every later damage check is a multiple
        // of it. For example, 20 becomes 30 at the 1.5 setting and 40 at 2.
        float plain = Total(sword);
        c.Put("one_hand", Says(sword));
        c.Put("one_hand_damage", PilotKit.F(plain));
        // A factor of exactly 1 means no grip multiplier is applied yet.
        c.Expect(sword.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && plain > 0f && WeaponStances.Factor(sword) == 1f, "the sword is not a plain one hander before the key");

        yield return Swing(c, "one_hand");
        // The first press should take the sword into both hands and put the buckler away.
        yield return Press();
        c.Put("two_hands", Says(sword));
        c.Put("pose", PilotKit.F(Pose(p)));
        c.Put("back_shield", BackShield(p));
        c.Put("two_hand_damage", PilotKit.F(Total(sword)));
        c.Put("tooltip", PilotKit.Plain(PilotKit.Tooltip(sword)));

        c.Expect(WeaponStances.WantsBoth(sword), "the key did not mark the sword for both hands");
        c.Expect(sword.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon && sword.IsTwoHanded(), "the sword is not held in both hands");
        c.Expect(sword.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.Greatsword, "the sword does not take the greatsword pose");
        // The player body holds the weapon's own pose, so other players see both hands on it too.
        c.Expect(Mathf.Approximately(Pose(p), (float)ItemDrop.ItemData.AnimationState.Greatsword), "the body is not in the greatsword pose, so others would not see it");
        // The buckler must leave the hand and be unequipped while staying in the inventory.
        c.Expect(p.LeftItem == null && !shield.m_equipped && p.GetInventory().ContainsItem(shield), "the buckler is still in the off hand or left the bag");
        // The back slot holds the stable hash of the buckler's drop prefab name, and that hash is
        // what is compared here.
        c.Expect(BackShield(p) == StringExtensionMethods.GetStableHashCode(shield.m_dropPrefab.name), "the buckler is not on the back where other players can see it");
        // The 0.05 tolerance allows for float rounding in the summed damage.
        c.Expect(Mathf.Abs(Total(sword) - plain * 1.5f) < 0.05f, "a hit with the sword in both hands carries " + PilotKit.F(Total(sword)) + " damage, not 1.5 times " + PilotKit.F(plain));
        c.Expect(PilotKit.Tooltip(sword).Contains(Loc.T("stance_both")), "the hover does not show the two hand grip");

        // And the sword swings in both hands.
        yield return Swing(c, "two_hands");

        // Move the slider to 2 on the server, check the hit, and put it back to 1.5.
        yield return PilotKit.ServerCfg(Combat, TwoKey, 2f, () => Mathf.Approximately(WeaponStances.TwoHandFactor, 2f), c);
        // At 2 the total should be twice plain, so a 20 plain hit reads 40.
        c.Put("two_hand_damage_at_2", PilotKit.F(Total(sword)));
        c.Expect(Mathf.Abs(Total(sword) - plain * 2f) < 0.05f, "the slider at 2 does not double the hit");
        // Putting 1.5 back restores the factor Ready set, for the rest of this check.
        yield return PilotKit.ServerCfg(Combat, TwoKey, 1.5f, () => Mathf.Approximately(WeaponStances.TwoHandFactor, 1.5f), c);

        // The second press should undo everything the first did: type, pose, buckler in hand, back
        // slot cleared and damage equal to plain.
        yield return Press();
        c.Put("back_to_one", Says(sword));
        c.Expect(!WeaponStances.WantsBoth(sword) && sword.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && sword.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.OneHanded, "the sword did not go back into one hand");
        c.Expect(p.LeftItem == shield && shield.m_equipped, "the buckler did not come back to the off hand");
        c.Expect(BackShield(p) == 0, "the buckler is still drawn on the back");
        c.Expect(Mathf.Abs(Total(sword) - plain) < 0.01f, "the sword in one hand still hits harder");

        yield return Press();    // into both hands again, then the buckler brings it back
        // Equipping the buckler while in both hands must itself end the two hand grip, with no key
        // press.
        p.EquipItem(shield);
        yield return new WaitForSeconds(0.6f);
        c.Expect(p.LeftItem == shield && p.RightItem == sword && !WeaponStances.WantsBoth(sword) && !sword.IsTwoHanded(), "equipping the buckler did not put the sword back into one hand beside it");
    }

    /// <summary>
    /// Follows the same path as Sword with an iron axe and a wooden shield. In both hands the axe
    /// should take the TwoHandedAxe pose and 1.5 times its one hand damage.
    /// </summary>
    private static IEnumerator Axe(TestPilot.Check c)
    {
        yield return Ready(c);
        yield return Arm(c, "AxeIron", "ShieldWood");
        Player p = PilotKit.Me;
        ItemDrop.ItemData axe = p?.RightItem;
        if (!c.Expect(axe != null && p.LeftItem != null, "the axe and the shield are not both in hand"))
        {
            yield break;
        }
        // plain is the one hand total, and the two hand total must be 1.5 times it.
        float plain = Total(axe);

        yield return Press();
        c.Put("two_hands", Says(axe));
        c.Put("damage", PilotKit.F(Total(axe)));
        c.Expect(axe.IsTwoHanded() && axe.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedAxe, "the axe does not take the battleaxe grip");
        c.Expect(p.LeftItem == null, "the shield stayed in the off hand");
        c.Expect(Mathf.Abs(Total(axe) - plain * 1.5f) < 0.05f, "the axe in both hands does not hit 1.5 times as hard");

        // The axe swings in both hands.
        yield return Swing(c, "two_hands");

        yield return Press();
        c.Put("one_hand", Says(axe));
        c.Expect(!axe.IsTwoHanded() && axe.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.OneHanded, "the axe did not go back into one hand");
        // After the second press any off hand item counts as the shield coming back.
        c.Expect(p.LeftItem != null, "the shield did not come back");
    }

    /// <summary>
    /// Two handed weapons in one hand on: the battleaxe is held in one hand at the one hand grip damage, the key
    /// brings it back into both hands at full damage and back again, and with the setting off the battleaxe is
    /// a plain two hander again.
    /// </summary>
    private static IEnumerator TwoHander(TestPilot.Check c)
    {
        yield return Ready(c);
        // Waits until TwoHandsAsOne.Enabled reads true on this client, and the half second after
        // gives the change time to reach held items.
        yield return PilotKit.ServerCfg(Combat, TwoInOneKey, true, () => TwoHandsAsOne.Enabled != null && TwoHandsAsOne.Enabled.Value, c);
        yield return new WaitForSeconds(0.5f);
        // Homed is read before arming so the log shows how much it rose during this check.
        int homed = TwoHandsAsOne.Homed;
        yield return Arm(c, "Battleaxe", null);
        Player p = PilotKit.Me;
        ItemDrop.ItemData big = p?.RightItem;
        if (!c.Expect(big != null, "the battleaxe is not in hand"))
        {
            yield break;
        }
        // origin is the shared data on the battleaxe's prefab, and the log records whether
        // WeaponStances.OriginOf maps the held item's shared data back to it.
        ItemDrop.ItemData.SharedData origin = big.m_dropPrefab != null ? big.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        c.Put("shares_prefab_data", (origin != null && WeaponStances.OriginOf(big.m_shared) == origin) + ", brought home " + (TwoHandsAsOne.Homed - homed));
        float one = Total(big);
        c.Put("one_hand", Says(big));
        c.Put("one_hand_damage", PilotKit.F(one));
        c.Put("one_hand_factor", PilotKit.F(WeaponStances.Factor(big)));
        // MadeForBoth must stay true for a two hander held in one hand, which tells it apart from
        // a real one hander.
        c.Expect(!big.IsTwoHanded() && WeaponStances.MadeForBoth(big), "Two handed weapons in one hand did not put the battleaxe in one hand");
        c.Expect(Mathf.Approximately(WeaponStances.Factor(big), 0.75f), "the battleaxe in one hand does not take the one hand grip damage");

        // Back into both hands with the key.
        yield return Press();
        // plain is now the full two hand total, so the earlier one hand figure must be 0.75 of it.
        // For example, 60 full gives 45.
        float plain = Total(big);
        c.Put("two_hands", Says(big));
        c.Put("two_hands_damage", PilotKit.F(plain));
        c.Expect(big.IsTwoHanded() && big.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedAxe, "the key did not take the battleaxe back into both hands with its own moves");
        c.Expect(WeaponStances.Factor(big) == 1f && Mathf.Abs(one - plain * 0.75f) < 0.05f, "the battleaxe in one hand hit for " + PilotKit.F(one) + ", not 0.75 times its full " + PilotKit.F(plain));

        // The battleaxe swings in both hands.
        yield return Swing(c, "two_hands");
        yield return Press();    // back into one hand
        c.Expect(!big.IsTwoHanded(), "the battleaxe did not go back into one hand");
        // Turning the option off must make the battleaxe a plain two hander at full damage, even
        // though the last press left it in one hand.
        yield return PilotKit.ServerCfg(Combat, TwoInOneKey, false, () => TwoHandsAsOne.Enabled == null || !TwoHandsAsOne.Enabled.Value, c);
        yield return new WaitForSeconds(0.5f);
        c.Put("after_setting_off", Says(big));
        c.Expect(big.IsTwoHanded() && Mathf.Abs(Total(big) - plain) < 0.05f, "with Two handed weapons in one hand off again the battleaxe is not a plain two hander");
    }

    /// <summary>
    /// Weapon stances off: nothing the mod did to the player shows. The key takes nothing away and gives
    /// nothing back, the sword keeps the off hand and the damage it was forged with.
    /// </summary>
    private static IEnumerator Off(TestPilot.Check c)
    {
        yield return Ready(c);
        yield return Arm(c, "SwordIron", "ShieldBronzeBuckler");
        Player p = PilotKit.Me;
        ItemDrop.ItemData sword = p?.RightItem;
        ItemDrop.ItemData shield = p?.LeftItem;
        if (!c.Expect(sword != null && shield != null, "the sword and the buckler are not both in hand"))
        {
            yield break;
        }
        float plain = Total(sword);
        yield return Press();    // on while stances are on, takes the shield along
        c.Expect(sword.IsTwoHanded(), "the key did not take the sword into both hands while the switch was on");

        // Switch waits until WeaponStances.On reads false on this client.
        yield return Switch(false, c);
        yield return new WaitForSeconds(0.5f);
        c.Put("switched_off", Says(sword));
        // Turning the switch off must by itself undo the grip the press made and give the buckler
        // back.
        c.Expect(!sword.IsTwoHanded() && sword.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.OneHanded, "turning the switch off left the sword in both hands");
        c.Expect(p.LeftItem == shield, "turning the switch off did not give the buckler back");
        c.Expect(Mathf.Abs(Total(sword) - plain) < 0.01f, "with the switch off the sword still hits for the grip damage");

        yield return Press();    // the key does nothing now
        c.Put("after_key", Says(sword));
        c.Expect(!sword.IsTwoHanded() && p.LeftItem == shield, "the key still changes the grip with the switch off");
        // Neither grip label may show in the hover while the switch is off.
        c.Expect(!PilotKit.Tooltip(sword).Contains(Loc.T("stance_both")) && !PilotKit.Tooltip(sword).Contains(Loc.T("stance_one")), "the hover shows a stance with the switch off");

        // A fresh battleaxe must get no grip factor at all while the switch is off.
        yield return Arm(c, "Battleaxe", null);
        ItemDrop.ItemData big = p.RightItem;
        c.Expect(big != null && WeaponStances.Factor(big) == 1f, "a battleaxe hits for a grip damage with the switch off");
    }
}
