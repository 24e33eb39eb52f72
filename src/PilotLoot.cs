/*
 * Registers five in-game test suites (loot, runes, sets, gamble, awaken) with the test runner and
 * runs each one as a Unity coroutine against the live player and world. Each suite first switches
 * its world settings on, then yields a row of named checks through TestPilot.Run. Each check
 * records values with Put and judges them with Expect or Fail. The combat checks share one static
 * override: Force hooks a fixed set of mark amounts into LootMarks as an extra adder, and every
 * check that sets it clears it again with Force(null). Items rolled early in the loot suite are
 * kept in a list that later checks of the same run read, so the order of checks inside Loot
 * matters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace CysaRa.Content
{
  internal static class PilotLoot
  {
    /// <summary>
    /// Mark codes and amounts pushed into every summed total while set; null means nothing is
    /// forced. The field is static, so a value set by one check stays in force until some later
    /// code calls Force(null), which Loot also does at its end.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, float> _force;

    /// <summary>
    /// Suites are stored by indexer, so calling this twice replaces the five entries instead of
    /// throwing on duplicate keys.
    /// </summary>
    internal static void Register()
    {
      TestPilot.Suites["loot"]   = Loot;
      TestPilot.Suites["runes"]  = Runes;
      TestPilot.Suites["sets"]   = Sets;
      TestPilot.Suites["gamble"] = Gamble;
      TestPilot.Suites["awaken"] = Awaken;
      PilotLootBeside.Register();
    }

    /// <summary>
    /// Adder hooked into LootMarks while forcing is on. It adds each forced code and amount into
    /// the running sums through LootMarks.Give, whatever player is passed, and adds nothing when
    /// _force is null.
    /// </summary>
    private static void Forced(Player p, Dictionary<string, float> sums)
    {
      if (_force == null) return;
      foreach (KeyValuePair<string, float> kv in _force) LootMarks.Give(sums, kv.Key, kv.Value);
    }

    /// <summary>
    /// Sets or clears the forced marks and keeps the adder subscribed at most once.
    /// </summary>
    private static void Force(Dictionary<string, float> values)
    {
      _force = values;
      // Removing a delegate that was never added is a no-op in C#, so unsubscribing first and
      // subscribing only for a non-null value means repeated Force calls never stack Forced twice;
      // Force(null) leaves it detached.
      LootMarks.Adders -= Forced;
      if (values != null) LootMarks.Adders += Forced;
      // The same Forget step the checks run before reading a Total after gear changes, done here
      // so the next reading follows the new forced set.
      LootMarks.Forget(PilotKit.Me);
    }

    /// <summary>
    /// Turns on every loot feature the suites exercise and sets the curse chance to 0, so rolled
    /// pieces carry no random curses except in the Curses check, which raises it and puts it back.
    /// </summary>
    internal static void LootOn()
    {
      PilotKit.Cfg("6 - World", "Loot rarity", true);
      PilotKit.Cfg("6 - World", "Loot rarity more marks", true);
      PilotKit.Cfg("6 - World", "Weapon marks keep you warm", true);
      PilotKit.Cfg("6 - World", "Loot rarity names", true);
      PilotKit.Cfg("6 - World", "Rune sockets", true);
      PilotKit.Cfg("6 - World", "Enchanting breaks down gear", true);
      PilotKit.Cfg("6 - World", "Loot sets", true);
      PilotKit.Cfg("6 - World", "Haldor gambles", true);
      PilotKit.Cfg("6 - World", "Marks awaken", true);
      PilotKit.Cfg("6 - World", "Enchanting", true);
      PilotKit.Cfg("6 - World", "Loot rarity curse chance", 0);
    }

    /// <summary>
    /// Walks every item prefab in ObjectDB, builds one fresh item of each, and yields only those
    /// LootRarity.CanCarry accepts and that are not supporter legendaries. Null prefabs, prefabs
    /// without an ItemDrop, and prefabs Make returns null for are skipped. The iterator is lazy and
    /// builds items only as the caller pulls them.
    /// </summary>
    private static IEnumerable<ItemDrop.ItemData> AllCarriable()
    {
      foreach (GameObject prefab in ObjectDB.instance.m_items)
      {
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
        ItemDrop.ItemData item = PilotKit.Make(prefab.name, 1);
        if (item == null || !LootRarity.CanCarry(item) || SupporterLegendaries.Is(item)) continue;
        yield return item;
      }
    }

    /// <summary>
    /// Land names fed to LootRarity.GearFor. Their indexes also serve as land numbers in
    /// CreatureGear: 0 is Meadows, 1 BlackForest, 3 Mountain and 6 Ashlands.
    /// </summary>
    private static readonly string[] Lands = new string[]
      { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands" };

    /// <summary>
    /// Loot suite. After LootOn and a settle wait it runs the pure roll checks first and the world
    /// checks after them, then clears any forced marks and empties the bag.
    /// </summary>
    private static System.Collections.IEnumerator Loot(TestPilot t)
    {
      LootOn();
      yield return PilotKit.Settle(60f);
      // Confirms LootOn reached the flags the rest of the suite depends on, and records how many
      // affixes are registered.
      yield return t.Run("loot", "settings on", c =>
      {
        c.Expect(LootRarity.On, "LootRarity.On is false");
        c.Expect(LootMarks.Rolls, "LootMarks.Rolls is false");
        c.Expect(LootMarks.On, "LootMarks.On is false");
        c.Expect(Enchanting.On, "Enchanting.On is false");
        c.Put("affixes", LootMarks.Every.Count);
      });

      // Shared between checks: filled by the per-tier land roll check and with tier 4 pieces from
      // the every-mark check, then read by the tooltip and name checks.
      List<ItemDrop.ItemData> rolled = new List<ItemDrop.ItemData>();
      // For each land, each gear prefab is made fresh at tiers 1 to 4. A roll counts as made only
      // if Give returns true and TierOf reads back the tier asked for; anything else is one
      // failure.
      yield return t.Run("loot", "land gear rolls at every tier", c =>
      {
        int made = 0, failed = 0;
        List<string> problems = new List<string>();
        foreach (string land in Lands)
        {
          // A null gear list is treated as empty, so a land without gear adds 0 to gear_ count and
          // no failures.
          string[] gear = LootRarity.GearFor(land) ?? new string[0];
          c.Put("gear_" + land, gear.Length);
          foreach (string prefab in gear)
            for (int tier = 1; tier <= 4; tier++)
            {
              ItemDrop.ItemData item = PilotKit.Make(prefab, 1);
              // A missing prefab stops that prefab's tier loop, so it counts as one failure rather
              // than four.
              if (item == null) { failed++; problems.Add(prefab + " missing"); break; }
              if (LootRarity.Give(item, tier) && LootRarity.TierOf(item) == tier) { made++; rolled.Add(item); }
              else { failed++; problems.Add(prefab + " t" + tier); }
            }
        }
        c.Put("made", made);
        c.Put("failed", failed);
        // The failure text lists at most 30 distinct problems and is cut to 800 characters by
        // Short.
        if (failed > 0) c.Fail(failed + " gear rolls failed: " + TestPilot.Short(string.Join(", ", problems.Distinct().Take(30).ToArray()), 800));
      });

      // Rolls every carriable item at every tier 12 times over, e.g. 300 carriable items give 12 ×
      // 300 × 4 = 14400 rolls. possible gathers each code Fits allows on some piece and tier, seen
      // gathers each code a roll actually produced.
      yield return t.Run("loot", "every registered mark appears", c =>
      {
        HashSet<string> seen = new HashSet<string>();
        HashSet<string> possible = new HashSet<string>();
        // Materialised once so the 12 rounds reuse the same base items and clone them, instead of
        // rebuilding every prefab each round.
        List<ItemDrop.ItemData> carriable = AllCarriable().ToList();
        c.Put("carriable_items", carriable.Count);
        for (int round = 0; round < 12; round++)
          foreach (ItemDrop.ItemData basePiece in carriable)
            for (int tier = 1; tier <= 4; tier++)
            {
              // Fresh custom data each pass, so every roll starts with no marks at
              // all and reaches the full mark count for its tier.
              ItemDrop.ItemData piece = basePiece.Clone();
              piece.m_customData = new Dictionary<string, string>();
              foreach (LootMarks.Affix a in LootMarks.Every)
                if (LootMarks.Fits(a, piece, tier)) possible.Add(a.Code);
              // Extras are read only from pieces Give accepted; a refused roll adds nothing to
              // seen.
              if (LootRarity.Give(piece, tier))
              {
                LootRarity.EachExtra(piece, (code, amount) => seen.Add(code));
                // Round 0 tier 4 pieces join rolled, giving the tooltip and name checks one
                // top-tier piece per carriable item that rolled.
                if (round == 0 && tier == 4) rolled.Add(piece);
              }
            }
        // Wards count as off both when the setting is missing and when it is false.
        bool wardsOff = LootMarksWards.Enabled == null || !LootMarksWards.Enabled.Value;
        // With wards off, "hot" and every ward code drop out of the required list, so they are not
        // expected to roll.
        List<string> registered = LootMarks.Every.Select(a => a.Code)
          .Where(code => !wardsOff || (code != "hot" && !LootMarksWards.IsWard(code))).ToList();
        c.Put("protection_marks_on", !wardsOff);
        List<string> neverSeen = registered.Where(code => !seen.Contains(code)).ToList();
        List<string> noItem = registered.Where(code => !possible.Contains(code)).ToList();
        c.Put("registered", registered.Count);
        c.Put("seen", seen.Count);
        c.Put("never_seen", string.Join(",", neverSeen.ToArray()));
        c.Put("no_item_fits", string.Join(",", noItem.ToArray()));
        // never_seen names marks that did not roll; the appended no_item_fits list tells which of
        // those no item could carry at any tier.
        if (neverSeen.Count > 0) c.Fail(neverSeen.Count + " of " + registered.Count + " marks never rolled: " + string.Join(",", neverSeen.ToArray()) +
          (noItem.Count > 0 ? " (no item fits: " + string.Join(",", noItem.ToArray()) + ")" : ""));
      });

      // For every rolled piece, builds the tooltip, reduces it to plain text and checks that each
      // mark line's plain text appears in it as a substring.
      yield return t.Run("loot", "tooltips build and show every mark", c =>
      {
        int tips = 0, threw = 0, missing = 0;
        Dictionary<string, int> missingCodes = new Dictionary<string, int>();
        string example = null;
        foreach (ItemDrop.ItemData piece in rolled)
        {
          string tooltip;
          // A throwing tooltip is counted, only the first exception is noted, and that piece skips
          // the mark check.
          try { tooltip = PilotKit.Plain(PilotKit.Tooltip(piece)); tips++; }
          catch (Exception e) { threw++; if (threw == 1) c.Note("first tooltip exception: " + e); continue; }
          foreach (LootRarity.MarkLine mark in LootRarity.MarksOf(piece))
          {
            string text = PilotKit.Plain(mark.Text).Trim();
            // Blank mark lines are not checked. missingCodes counts misses per code, TryGetValue
            // leaving n at 0 for a code not yet seen; only the first miss is kept as the example.
            if (text.Length > 0 && !tooltip.Contains(text)) { missing++; missingCodes.TryGetValue(mark.Code, out int n); missingCodes[mark.Code] = n + 1; if (example == null) example = "item " + piece.m_dropPrefab?.name + " raw " + LootRarity.RawOf(piece) + " lacks '" + text + "'"; }
          }
        }
        c.Put("tooltips", tips);
        c.Put("threw", threw);
        c.Put("mark_lines_missing", missing);
        c.Put("missing_codes", string.Join(",", missingCodes.Keys.ToArray()));
        c.Expect(threw == 0, threw + " tooltips threw");
        if (missing > 0) c.Fail(missing + " mark lines are not in the tooltip, codes " +
          string.Join(",", missingCodes.Keys.Take(40).ToArray()) + "; e.g. " + example);
      });

      // For up to 200 rolled pieces, the decorated name of the piece must equal the name of a
      // clone that carries its own copy of the custom data.
      yield return t.Run("loot", "names are stable", c =>
      {
        int named = 0, changed = 0;
        foreach (ItemDrop.ItemData piece in rolled.Take(200))
        {
          int tier = LootRarity.TierOf(piece);
          string before = LootRarity.Named(piece, tier);
          // A copy of the custom data is the same piece as far as the stored marks
          // go. The decorated name has to come out the same.
          ItemDrop.ItemData copy = piece.Clone();
          copy.m_customData = new Dictionary<string, string>(piece.m_customData);
          string again = LootRarity.Named(copy, tier);
          // A piece with an empty or null name is not counted as named but still takes part in the
          // change count.
          if (!string.IsNullOrEmpty(before)) named++;
          if (before != again) changed++;
        }
        c.Put("named", named);
        c.Expect(named > 0, "no item got a name");
        c.Expect(changed == 0, changed + " names changed on a copy");
        // The example name is taken from the last rolled piece, guarded for an empty list.
        if (rolled.Count > 0)
        {
          ItemDrop.ItemData last = rolled[rolled.Count - 1];
          c.Put("example", PilotKit.Plain(LootRarity.Named(last, LootRarity.TierOf(last))));
        }
      });

      // From here each check hands Run a coroutine plus a float argument; EnchantPure returns void
      // and is passed without one.
      yield return t.Run("loot", "Total sums equipped marks", c => TotalSums(c), 120f);

      yield return t.Run("loot", "max health and carry weight hooks", c => BodyHooks(c), 120f);

      yield return t.Run("loot", "crit damage on a dummy", c => Crit(c), 120f);

      yield return t.Run("loot", "life steal heals", c => LifeSteal(c), 120f);

      yield return t.Run("loot", "avoid zeroes a hit", c => Avoid(c), 120f);

      yield return t.Run("loot", "thorns return damage", c => Thorns(c), 120f);

      yield return t.Run("loot", "enchanting operations on an item", c => EnchantPure(c));

      yield return t.Run("loot", "enchanting at the table pays runestones", c => EnchantTable(c), 120f);

      yield return t.Run("loot", "curses make heavier and brittle", c => Curses(c), 120f);

      yield return t.Run("loot", "last stand saves once", c => LastStand(c), 120f);

      // CreatureGear may poll up to 30 s after each of three boss kills, and is given 150 instead
      // of the 120 the others use.
      yield return t.Run("loot", "creatures with no gear drop marked land gear", c => CreatureGear(c), 150f);

      // Clears forced marks that a check left behind by leaving early, and empties the bag before
      // the next suite.
      Force(null);
      PilotKit.ClearBag();
    }

    /// <summary>
    /// First checks the pure chance and land functions with fixed inputs, then kills three Eikthyrs
    /// with creature gear turned on at chance 100 and sorts each carriable drop near the body into
    /// marked or plain.
    /// </summary>
    private static System.Collections.IEnumerator CreatureGear(TestPilot.Check c)
    {
      // Expected values: at chance 25 the result doubles with each star, 1, 2 and 4 for 0, 1 and 2
      // stars, a boss gives 100 and chance 0 gives 0 even for a four-star boss.
      c.Expect(LootRarity.CreatureGearChance(25, 0, false) == 1f, "no star chance at 25 is " + LootRarity.CreatureGearChance(25, 0, false) + ", want 1");
      c.Expect(LootRarity.CreatureGearChance(25, 1, false) == 2f, "one star chance at 25 is " + LootRarity.CreatureGearChance(25, 1, false) + ", want 2");
      c.Expect(LootRarity.CreatureGearChance(25, 2, false) == 4f, "two star chance at 25 is " + LootRarity.CreatureGearChance(25, 2, false) + ", want 4");
      c.Expect(LootRarity.CreatureGearChance(25, 0, true) == 100f, "boss chance at 25 is " + LootRarity.CreatureGearChance(25, 0, true) + ", want 100");
      c.Expect(LootRarity.CreatureGearChance(0, 4, true) == 0f, "chance 0 still adds creature gear");
      // Land numbers follow the Lands indexes: a level 3 kill where only levels up to 1 pass the
      // filter is expected to fall back to land 1, BlackForest, and level 7, past the end of
      // Lands, with every land allowed, to give Ashlands.
      c.Expect(LootRarity.CreatureGearLand(3, l => l <= 1) == "BlackForest", "a Mountain kill with only Eikthyr down gives " + LootRarity.CreatureGearLand(3, l => l <= 1) + ", want BlackForest");
      c.Expect(LootRarity.CreatureGearLand(7, l => true) == "Ashlands", "a Deep North kill gives " + LootRarity.CreatureGearLand(7, l => true) + ", want Ashlands");
      c.Expect(LootRarity.CreatureLand("Eikthyr", Vector3.zero) == 0
        && LootRarity.CreatureLand("Fader", Vector3.zero) == 6, "boss homes are wrong");

      // The old chance is saved and written back after the kills; if the getter returned null, the
      // forced 100 stays.
      object was = PilotKit.CfgGet("6 - World", "Loot rarity chance");
      PilotKit.Cfg("6 - World", "Loot rarity chance", 100);
      PilotKit.Cfg("6 - World", "Loot rarity adds gear to creature drops", true);
      yield return PilotKit.Frames(5);
      Player p = PilotKit.Me;

      int kills = 0, marked = 0, plain = 0, twice = 0;
      for (int use = 0; use < 3; use++)
      {
        // Side offsets of -4, 0 and 4 keep the three spawn points apart.
        Vector3 at = PilotKit.Ahead(8f, (use - 1) * 4f);
        // Drops already lying near the spawn point are cleared so they are not counted for this
        // kill.
        foreach (ItemDrop stale in PilotKit.Near<ItemDrop>(at, 10f)) PilotKit.Remove(stale.gameObject);
        GameObject go = PilotKit.Spawn("Eikthyr", at, 1);
        if (go == null) { c.Fail("no Eikthyr prefab"); break; }
        yield return PilotKit.Frames(10);
        Character boss = go.GetComponent<Character>();
        // The body position is taken before the killing hit, and drops are searched around it
        // afterwards.
        Vector3 p0 = boss.transform.position;
        boss.Damage(PilotKit.Hit(p, 100000f, 0f, HitData.HitType.PlayerHit));

        int found = 0;
        // Polls every 0.5 s for up to 30 s, removing each counted drop so it is counted once. The
        // loop leaves only once something was found and w has reached 12, about 12.5 s after the
        // hit, so a second drop arriving later is still seen; e.g. a drop at 3 s keeps polling
        // until then.
        for (float w = 0f; w < 30f; w += 0.5f)
        {
          yield return new WaitForSeconds(0.5f);
          foreach (ItemDrop d in PilotKit.Near<ItemDrop>(p0, 10f))
          {
            if (d.m_itemData == null || !LootRarity.CanCarry(d.m_itemData) || SupporterLegendaries.Is(d.m_itemData)) continue;
            found++;
            if (LootRarity.TierOf(d.m_itemData) > 0) marked++; else plain++;
            PilotKit.Remove(d.gameObject);
          }
          if (found > 0 && w >= 12f) break;
        }
        // A destroyed Unity object compares equal to null, so a boss already removed counts as a
        // kill.
        if (boss == null || boss.IsDead()) kills++;
        // More than one carriable drop from one kill counts toward twice, which must stay 0: a
        // kill should leave one marked piece, a set piece or land gear, but not both.
        if (found > 1) twice++;
      }

      PilotKit.Cfg("6 - World", "Loot rarity adds gear to creature drops", false);
      if (was != null) PilotKit.Cfg("6 - World", "Loot rarity chance", was);
      c.Put("kills", kills);
      c.Put("marked", marked);
      c.Put("plain", plain);
      c.Put("more_than_one", twice);
      c.Expect(kills == 3, "only " + kills + " of 3 Eikthyrs died");
      c.Expect(marked == kills, kills + " Eikthyr deaths left " + marked + " marked gear pieces, want one each (a set piece or a Meadows piece)");
      c.Expect(plain == 0, plain + " gear pieces dropped plain");
      c.Expect(twice == 0, twice + " Eikthyrs left both a set piece and creature gear");
    }

    /// <summary>
    /// Puts known parts on a tier 1 cape and helmet, wears both, and checks the summed hp and cw
    /// against the added amounts times StrengthScale.
    /// </summary>
    private static System.Collections.IEnumerator TotalSums(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      ItemDrop.ItemData cape = PilotKit.Carry(PilotKit.Make("CapeDeerHide", 1));
      ItemDrop.ItemData helm = PilotKit.Carry(PilotKit.Make("HelmetLeather", 1));
      c.Expect(cape != null && helm != null, "could not make a cape and a helmet");
      if (cape == null || helm == null) yield break;
      LootRarity.Give(cape, 1);
      LootRarity.Give(helm, 1);
      // Added parts total hp 10 + 5 = 15 and cw 20 + 0 = 20; with a StrengthScale of 1.2, for
      // instance, the check wants hp 18 and cw 24.
      LootRarity.AddPart(cape, "cw", 20);
      LootRarity.AddPart(cape, "hp", 10);
      LootRarity.AddPart(helm, "hp", 5);
      LootRarity.AddPart(helm, "cw", 0);
      p.EquipItem(cape, true);
      p.EquipItem(helm, true);
      // One frame passes after equipping before Forget and the reads.
      yield return null;

      LootMarks.Forget(p);
      float hp = LootMarks.Total(p, "hp");
      float cw = LootMarks.Total(p, "cw");
      c.Put("hp_total", hp);
      c.Put("cw_total", cw);
      c.Put("cape_raw", LootRarity.RawOf(cape));
      c.Put("helm_raw", LootRarity.RawOf(helm));
      float s = LootRarity.StrengthScale;
      c.Put("strength", s);
      c.Expect(Mathf.Abs(hp - 15f * s) < 0.01f, "hp total " + hp + ", want " + (15f * s));
      c.Expect(Mathf.Abs(cw - 20f * s) < 0.01f, "cw total " + cw + ", want " + (20f * s));

      // Taking off the helmet should leave only the cape's hp 10, e.g. 12 at a scale of 1.2.
      p.UnequipItem(helm, true);
      yield return null;
      LootMarks.Forget(p);
      float hp2 = LootMarks.Total(p, "hp");
      c.Expect(Mathf.Abs(hp2 - 10f * s) < 0.01f, "hp total after taking off the helmet " + hp2 + ", want " + (10f * s));
    }

    /// <summary>
    /// Reads food health and max carry weight before and after wearing a cape with hp 12 and cw 25,
    /// and wants each to grow by the amount times StrengthScale within 0.6.
    /// </summary>
    private static System.Collections.IEnumerator BodyHooks(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      yield return null;
      float hp0 = PilotKit.FoodHealth(p), cw0 = p.GetMaxCarryWeight();

      ItemDrop.ItemData cape = PilotKit.Carry(PilotKit.Make("CapeDeerHide", 1));
      LootRarity.Give(cape, 1);
      LootRarity.AddPart(cape, "hp", 12);
      LootRarity.AddPart(cape, "cw", 25);
      p.EquipItem(cape, true);
      yield return null;
      LootMarks.Forget(p);

      float hp1 = PilotKit.FoodHealth(p), cw1 = p.GetMaxCarryWeight();
      c.Put("food_hp_before", hp0);
      c.Put("food_hp_after",  hp1);
      c.Put("carry_before",   cw0);
      c.Put("carry_after",    cw1);
      float s = LootRarity.StrengthScale;
      c.Put("strength", s);
      c.Expect(Mathf.Abs(hp1 - hp0 - 12f * s) < 0.6f, "max health went from " + hp0 + " to " + hp1 + ", want +" + (12f * s));
      c.Expect(Mathf.Abs(cw1 - cw0 - 25f * s) < 0.6f, "carry weight went from " + cw0 + " to " + cw1 + ", want +" + (25f * s));

      // The shown max health is only recorded after a 1.5 s wait and is not judged.
      yield return new WaitForSeconds(1.5f);
      c.Put("max_health_shown", ((Character)p).GetMaxHealth());
    }

    // A target that holds still.
    internal static Character Dummy(string prefab = "Troll", float ahead = 4f)
    {
      // Spawns the prefab ahead of the player with its MonsterAI turned off if it has one, and
      // returns null when nothing spawned.
      GameObject go = PilotKit.Spawn(prefab, PilotKit.Ahead(ahead, 0f), 1);
      if (go == null) return null;
      Character c = go.GetComponent<Character>();
      MonsterAI ai = go.GetComponent<MonsterAI>();
      if (ai != null) ai.enabled = false;
      // When HandToServer reports true the hand-off is only logged; the creature is still
      // returned.
      if (PilotKit.HandToServer(go)) TestPilot.Log("handed " + prefab + " to the server so hits cross the network");
      return c;
    }

    /// <summary>
    /// Deals one player slash hit, waits three frames and appends the health lost, before minus
    /// after, to into. A hit that lands after those frames is not measured.
    /// </summary>
    private static System.Collections.IEnumerator Strike(Character target, float slash, List<float> into)
    {
      float before = target.GetHealth();
      target.Damage(PilotKit.Hit(PilotKit.Me, slash, 0f, HitData.HitType.PlayerHit));
      yield return PilotKit.Frames(3);
      into.Add(before - target.GetHealth());
    }

    /// <summary>
    /// Measures two plain hits, then two hits with crc 2 and crd 0.5 forced, and wants the average
    /// ratio to be 2.0 within 0.15, e.g. plain 20 and forced 40.
    /// </summary>
    private static System.Collections.IEnumerator Crit(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      Force(null);
      Character troll = Dummy();
      c.Expect(troll != null, "no Troll to hit");
      if (troll == null) yield break;
      yield return PilotKit.Frames(5);

      List<float> plain = new List<float>(), crit = new List<float>();
      troll.SetHealth(troll.GetMaxHealth() * 0.9f);
      List<float> warm = new List<float>();
      // The warm-up hit is recorded on its own and kept out of the plain average.
      yield return Strike(troll, 20f, warm);
      c.Put("warm_up_hit", warm[0]);

      yield return Strike(troll, 20f, plain);
      yield return Strike(troll, 20f, plain);

      Force(new Dictionary<string, float> { { "crc", 2f }, { "crd", 0.5f } });
      yield return Strike(troll, 20f, crit);
      yield return Strike(troll, 20f, crit);
      Force(null);

      float a = plain.Average(), b = crit.Average();
      c.Put("plain_dmg", a);
      c.Put("crit_dmg", b);
      c.Put("ratio", a > 0 ? b / a : 0f);
      c.Expect(a > 0, "the plain hits did no damage");
      // The a > 0 guard keeps b / a from dividing by zero when the plain hits did nothing.
      c.Expect(a > 0 && Mathf.Abs(b / a - 2f) < 0.15f, "crit at crd 0.5 gave ratio " + (a > 0 ? b / a : 0f) + ", want 2.0 (1.5 + 0.5)");
      PilotKit.Remove(troll.gameObject);
    }

    /// <summary>
    /// Forces 50% life steal, drops the player to 30% health so there is room to heal, and has the
    /// player hit the troll for 30.
    /// </summary>
    private static System.Collections.IEnumerator LifeSteal(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      Character troll = Dummy();
      if (troll == null) { c.Fail("no Troll"); yield break; }
      yield return PilotKit.Frames(5);
      troll.SetHealth(troll.GetMaxHealth() * 0.9f);

      Force(new Dictionary<string, float> { { "ls", 0.5f } });
      p.SetHealth(p.GetMaxHealth() * 0.3f);
      float before = p.GetHealth(), tBefore = troll.GetHealth();
      troll.Damage(PilotKit.Hit(p, 30f, 0f, HitData.HitType.PlayerHit));
      yield return PilotKit.Frames(6);
      float dealt = tBefore - troll.GetHealth(), healed = p.GetHealth() - before;
      Force(null);

      c.Put("dealt", dealt);
      c.Put("healed", healed);
      c.Expect(dealt > 0, "the hit dealt nothing");
      // Passes when the heal is over 40% of the nominal 50% steal; e.g. 30 dealt needs more than
      // 0.4 × 30 × 0.5 = 6 healed.
      c.Expect(healed > 0.4f * dealt * 0.5f, "healed " + healed + " for " + dealt + " dealt at 50% life steal");
      PilotKit.Heal(p);
      PilotKit.Remove(troll.gameObject);
    }

    /// <summary>
    /// Checks that a forced avd of 2 stops a 25 blunt hit from the troll, then repeats the hit with
    /// nothing forced as a control that must take health.
    /// </summary>
    private static System.Collections.IEnumerator Avoid(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      Character troll = Dummy();
      if (troll == null) { c.Fail("no Troll"); yield break; }
      yield return PilotKit.Frames(5);
      // Leaves early, removing the troll, when the grounded check does not pass.
      if (!PilotKit.Grounded(c)) { PilotKit.Remove(troll.gameObject); yield break; }
      // God mode is turned off only around the hits and turned back on before the results are
      // judged.
      p.SetGodMode(false);
      PilotKit.Heal(p);

      Force(new Dictionary<string, float> { { "avd", 2f } });
      float before = p.GetHealth();
      p.Damage(PilotKit.Hit(troll, 0f, 25f, HitData.HitType.EnemyHit));
      yield return PilotKit.Frames(6);
      float avoided = before - p.GetHealth();
      Force(null);

      PilotKit.Heal(p);
      before = p.GetHealth();
      p.Damage(PilotKit.Hit(troll, 0f, 25f, HitData.HitType.EnemyHit));
      yield return PilotKit.Frames(6);
      float lost = before - p.GetHealth();
      p.SetGodMode(true);
      PilotKit.Heal(p);

      c.Put("lost_with_avoid", avoided);
      c.Put("lost_without",    lost);
      c.Expect(avoided < 0.5f, "with avoid forced the hit still took " + avoided);
      c.Expect(lost > 0, "the control hit did nothing, so the test proves nothing");
      PilotKit.Remove(troll.gameObject);
    }

    /// <summary>
    /// Forces 50% thorns, lets the troll hit the player for 30, and compares the troll's loss with
    /// the player's.
    /// </summary>
    private static System.Collections.IEnumerator Thorns(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      Character troll = Dummy();
      if (troll == null) { c.Fail("no Troll"); yield break; }
      yield return PilotKit.Frames(5);
      troll.SetHealth(troll.GetMaxHealth() * 0.9f);
      if (!PilotKit.Grounded(c)) { PilotKit.Remove(troll.gameObject); yield break; }
      p.SetGodMode(false);
      PilotKit.Heal(p);

      Force(new Dictionary<string, float> { { "thn", 0.5f } });
      float tBefore = troll.GetHealth(), before = p.GetHealth();
      p.Damage(PilotKit.Hit(troll, 0f, 30f, HitData.HitType.EnemyHit));
      yield return PilotKit.Frames(8);
      float taken = before - p.GetHealth(), returned = tBefore - troll.GetHealth();
      Force(null);
      p.SetGodMode(true);
      PilotKit.Heal(p);

      c.Put("taken", taken);
      c.Put("returned", returned);
      c.Expect(taken > 0, "the player took nothing");
      // Passes when the troll lost more than 30% of the nominal return; e.g. 20 taken needs more
      // than 0.3 × 20 × 0.5 = 3 returned.
      c.Expect(returned > 0.3f * taken * 0.5f, "thorns returned " + returned + " of " + taken + " taken at 50%");
      PilotKit.Remove(troll.gameObject);
    }

    /// <summary>
    /// Forces lst 0.3, drops the player to 10 health and takes a 200 hit; the player must live with
    /// over 1 health and the cooldown must be running.
    /// </summary>
    private static System.Collections.IEnumerator LastStand(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      Character troll = Dummy();
      if (troll == null) { c.Fail("no Troll"); yield break; }
      yield return PilotKit.Frames(5);

      // The private static _standAt on LootMarksFightHooks is reset to 0 through reflection, so a
      // cooldown left by an earlier run does not block the save.
      AccessTools.Field(typeof(LootMarksFightHooks), "_standAt").SetValue(null, 0f);
      c.Put("dead_before", p.IsDead());
      c.Put("max_health", p.GetMaxHealth());
      if (!PilotKit.Grounded(c)) { PilotKit.Remove(troll.gameObject); yield break; }
      p.SetGodMode(false);

      Force(new Dictionary<string, float> { { "lst", 0.3f } });
      p.SetHealth(10f);
      p.Damage(PilotKit.Hit(troll, 0f, 200f, HitData.HitType.EnemyHit));
      yield return PilotKit.Frames(8);
      float hp = p.GetHealth();
      bool dead = p.IsDead();
      float standAt = (float)AccessTools.Field(typeof(LootMarksFightHooks), "_standAt").GetValue(null);
      Force(null);
      p.SetGodMode(true);
      PilotKit.Heal(p);

      c.Put("health_after", hp);
      c.Put("dead", dead);
      c.Put("cooldown_left", standAt - UnityEngine.Time.time);
      c.Expect(!dead && hp > 1f, "last stand did not save: health " + hp + ", dead " + dead);
      // The cooldown counts as started when _standAt lies more than 200 s past the current time.
      c.Expect(standAt - UnityEngine.Time.time > 200f, "last stand did not start its cooldown");
      PilotKit.Remove(troll.gameObject);
    }

    /// <summary>
    /// Runs reroll, raise, inscribe, strengthen and remove on a tier 2 iron sword straight through
    /// LootRarity, with no table and no waits.
    /// </summary>
    private static void EnchantPure(TestPilot.Check c)
    {
      ItemDrop.ItemData sword = PilotKit.Make("SwordIron", 1);
      c.Expect(LootRarity.Give(sword, 2), "Give tier 2 failed");
      string start = LootRarity.RawOf(sword);

      // The roll can come back on the same marks, and a reroll that changes nothing is
      // a reroll that did not happen, so several are drawn until one differs.
      bool turned = false;
      for (int i = 0; i < 6 && !turned; i++)
      {
        LootRarity.Redraw(sword, 2, null);
        turned = LootRarity.RawOf(sword) != start;
      }
      c.Expect(turned, "reroll never changed the marks");

      // Raising works through Redraw with the higher tier, and TierOf must then read 3.
      c.Expect(LootRarity.Redraw(sword, 3, null) && LootRarity.TierOf(sword) == 3, "raise to tier 3 failed, tier " + LootRarity.TierOf(sword));

      // There is no slot for a new mark on a full item unless a mark has been taken off.
      List<LootRarity.Option> after = LootRarity.Options(sword);
      c.Put("inscribe_options", after.Count);
      bool gotMore = false;
      if (LootRarity.FreeSlots(sword) <= 0)
      {
        LootRarity.MarkLine first = LootRarity.MarksOf(sword).FirstOrDefault(m => LootRarity.CanRemove(sword, m.Code));
        if (first != null) LootRarity.RemoveMark(sword, first.Code);
      }
      after = LootRarity.Options(sword);
      // Takes the first option whose code is a registered mark not yet on the sword, and checks
      // that inscribing it leaves an amount above zero.
      foreach (LootRarity.Option o in after)
        if (LootMarks.Find(o.Code) != null && LootRarity.AmountOn(sword, o.Code) == 0)
        {
          gotMore = LootRarity.Inscribe(sword, o.Key) && LootRarity.AmountOn(sword, o.Code) > 0;
          c.Put("inscribed", o.Key);
          break;
        }
      c.Expect(gotMore, "inscribe did not add a mark");

      string picked = null;
      foreach (LootRarity.MarkLine m in LootRarity.MarksOf(sword))
      {
        // Skips marks that StrengthOf rejects or that have no room to grow (toward not above
        // from), then strengthens the first one left and wants its new value above the old.
        if (!LootRarity.StrengthOf(sword, m.Code, out int from, out int toward, out int count) || toward <= from) continue;
        picked = m.Code;
        c.Expect(LootRarity.Strengthen(sword, m.Code), "strengthen " + m.Code + " returned false");
        LootRarity.StrengthOf(sword, m.Code, out int after2, out _, out _);
        c.Expect(after2 > from, "strengthen did not raise " + m.Code + " (" + from + " to " + after2 + ")");
        break;
      }
      c.Put("strengthened", picked ?? "none");
      c.Expect(picked != null, "no mark could be strengthened");

      // The final removal must succeed and shrink the mark list by exactly one.
      string removable = LootRarity.MarksOf(sword).Select(m => m.Code).FirstOrDefault(code => LootRarity.CanRemove(sword, code));
      if (removable != null)
      {
        int was = LootRarity.MarksOf(sword).Count;
        c.Expect(LootRarity.RemoveMark(sword, removable) && LootRarity.MarksOf(sword).Count == was - 1, "remove " + removable + " failed");
      }
      else c.Fail("no removable mark");
      c.Put("final_raw", LootRarity.RawOf(sword));
    }

    /// <summary>
    /// Repeats the enchant steps at a spawned table with costs on, paying from a stock of 200
    /// runestones and 20 of each other material.
    /// </summary>
    private static System.Collections.IEnumerator EnchantTable(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      GameObject table = PilotKit.Spawn("MP_EnchantTable", PilotKit.Ahead(2.5f, 0f), 1);
      c.Expect(table != null, "no MP_EnchantTable prefab");
      yield return PilotKit.Frames(10);

      ItemDrop.ItemData sword = PilotKit.Carry(PilotKit.Make("SwordIron", 1));
      LootRarity.Give(sword, 1);
      PilotKit.Give("MP_Runestone", 200, 1);
      PilotKit.Give("GreydwarfEye", 20, 1);
      PilotKit.Give("SurtlingCore", 20, 1);
      PilotKit.Give("Crystal", 20, 1);
      PilotKit.Give("BlackCore", 20, 1);
      yield return null;

      // NoCost(false) returns the previous value, which is handed back to NoCost at the end.
      bool was = PilotKit.NoCost(false);
      int start = Enchanting.Stones(p);
      c.Put("stones_start", start);
      c.Expect(Enchanting.TableNear(p) != null, "the table is not seen as near");

      // Step with false is the reroll and with true the raise; each must succeed and lower the
      // stone count, and the raise must take the sword from tier 1 to 2.
      bool rerolled = Enchanting.Step(p, sword, false);
      int afterReroll = Enchanting.Stones(p);
      bool raised = Enchanting.Step(p, sword, true);
      int afterRaise = Enchanting.Stones(p);
      c.Put("tier_after_raise", LootRarity.TierOf(sword));
      c.Expect(rerolled && afterReroll < start, "reroll at the table: " + rerolled + ", stones " + start + " to " + afterReroll);
      c.Expect(raised && afterRaise < afterReroll && LootRarity.TierOf(sword) == 2, "raise at the table: " + raised + ", stones " + afterReroll + " to " + afterRaise);

      // Strengthen, remove and inscribe are each judged only on success; stones_end is recorded
      // without a comparison.
      string strengthen = LootRarity.MarksOf(sword).Select(m => m.Code)
        .FirstOrDefault(k => LootRarity.StrengthOf(sword, k, out int f, out int t, out int n) && t > f);
      if (strengthen != null)
        c.Expect(Enchanting.StrengthenMark(p, sword, strengthen), "StrengthenMark " + strengthen + " failed");
      int afterStrengthen = Enchanting.Stones(p);

      if (LootRarity.FreeSlots(sword) <= 0)
      {
        string off = LootRarity.MarksOf(sword).Select(m => m.Code).FirstOrDefault(k => LootRarity.CanRemove(sword, k));
        c.Expect(off != null && Enchanting.RemoveMark(p, sword, off), "RemoveMark at the table failed");
      }
      LootRarity.Option inscribe = LootRarity.Options(sword).FirstOrDefault(o =>
        LootMarks.Find(o.Code) != null && LootRarity.AmountOn(sword, o.Code) == 0);
      if (inscribe != null)
        c.Expect(Enchanting.InscribeMark(p, sword, inscribe.Key), "InscribeMark " + inscribe.Key + " failed");
      else c.Note("no inscribe option");

      c.Put("stones_end", Enchanting.Stones(p));
      c.Put("raw", LootRarity.RawOf(sword));
      PilotKit.NoCost(was);
      PilotKit.Remove(table);
    }

    /// <summary>
    /// Gives curses to an iron chest and an iron sword and checks weight and durability ratios
    /// against the values added.
    /// </summary>
    private static System.Collections.IEnumerator Curses(TestPilot.Check c)
    {
      PilotKit.Cfg("6 - World", "Loot rarity curse chance", 50);

      yield return null;
      ItemDrop.ItemData armor = PilotKit.Make("ArmorIronChest", 1);
      ItemDrop.ItemData metal = PilotKit.Make("SwordIron", 1);
      float w0 = armor.GetWeight(-1), dur0 = metal.GetMaxDurability();
      LootRarity.Give(armor, 1);
      // Lift right after Give clears any curse the 50% chance rolled, so w1 and dur1 are baselines
      // without a curse.
      LootRarity.Lift(armor);
      LootRarity.Give(metal, 1);
      LootRarity.Lift(metal);
      float w1 = armor.GetWeight(-1), dur1 = metal.GetMaxDurability();
      LootRarity.AddPart(armor, "cwt", 30);
      LootRarity.AddPart(metal, "cdr", 50);
      float w2 = armor.GetWeight(-1), dur2 = metal.GetMaxDurability();
      c.Put("weight",     w0 + " / " + w1 + " / " + w2);
      c.Put("durability", dur0 + " / " + dur1 + " / " + dur2);
      c.Expect(LootRarity.Cursed(armor) && LootRarity.Cursed(metal), "Cursed() is false after adding a curse");
      // cwt 30 should make the piece 1.3 times heavier and cdr 50 halve durability, e.g. 28 to
      // 36.4 weight and 1000 to 500 durability, each within 0.03.
      c.Expect(Mathf.Abs(w2 / w1 - 1.3f) < 0.03f, "heavy curse weight ratio " + (w2 / w1) + ", want 1.3");
      c.Expect(Mathf.Abs(dur2 / dur1 - 0.5f) < 0.03f, "brittle curse durability ratio " + (dur2 / dur1) + ", want 0.5");

      string tip = PilotKit.Plain(PilotKit.Tooltip(armor));
      c.Put("tooltip_has_curse", tip.Length > 0);

      // Lift must return true and leave the piece uncursed; the chance then goes back to the 0
      // LootOn set.
      c.Expect(LootRarity.Lift(armor) && !LootRarity.Cursed(armor), "lifting the curse failed");

      PilotKit.Cfg("6 - World", "Loot rarity curse chance", 0);
    }

    /// <summary>
    /// Rune suite: prefab presence, sockets per tier, rune words, setting and taking out at a
    /// table, word powers and breaking down.
    /// </summary>
    private static System.Collections.IEnumerator Runes(TestPilot t)
    {
      LootOn();
      yield return PilotKit.Settle(60f);

      // Named, because a missing prefab is a missing drop and never an error.
      yield return t.Run("runes", "24 elder runes registered", c =>
      {
        List<string> missing = new List<string>();
        // A rune counts as missing if either the ObjectDB lookup or PilotKit.Prefab gives null for
        // its prefab.
        foreach (LootRunes.Rune r in LootRunes.All)
          if (ObjectDB.instance.GetItemPrefab(r.PrefabName) == null || PilotKit.Prefab(r.PrefabName) == null)
            missing.Add(r.PrefabName);
        c.Put("runes", LootRunes.All.Length);
        c.Expect(LootRunes.All.Length == 24, "rune count " + LootRunes.All.Length);
        c.Expect(missing.Count == 0, "missing prefabs: " + string.Join(",", missing.ToArray()));
      });

      yield return t.Run("runes", "sockets by tier", c =>
      {
        // Wanted socket counts indexed by tier: tiers 0 and 1 have none, tier 2 one, tier 3 two,
        // tier 4 three. Tier 0 checks only SocketsFor, since no item is made for it.
        int[] want = new int[] { 0, 0, 1, 2, 3 };
        for (int tier = 0; tier <= 4; tier++)
        {
          c.Expect(LootRunes.SocketsFor(tier) == want[tier], "tier " + tier + " gives " + LootRunes.SocketsFor(tier) + " sockets");
          if (tier > 0)
          {
            ItemDrop.ItemData sword = PilotKit.Make("SwordIron", 1);
            LootRarity.Give(sword, tier);
            c.Expect(LootRunes.Slots(sword).Length == want[tier], "a tier " + tier + " sword shows " + LootRunes.Slots(sword).Length + " slots");
          }
        }
      });

      yield return t.Run("runes", "rune words Victory and Hearth Ward", c => Words(c), 90f);
      yield return t.Run("runes", "set and take out at the table", c => SetTake(c), 120f);
      yield return t.Run("runes", "word powers fire", c => WordPowers(c), 90f);

      yield return t.Run("runes", "break down gives runestones", c => BreakDown(c), 120f);

      PilotKit.ClearBag();
    }

    /// <summary>
    /// Equips the item, waits two frames and tries EquipItem once more if it is still not worn,
    /// then records both results with the player state beside them for the report.
    /// </summary>
    private static System.Collections.IEnumerator Wear(Player p, ItemDrop.ItemData item, string tag, TestPilot.Check c)
    {
      bool ok = p.EquipItem(item, true);
      yield return PilotKit.Frames(2);
      bool again = false;
      if (!item.m_equipped) { again = p.EquipItem(item, true); yield return PilotKit.Frames(2); }
      Inventory bag = p.GetInventory();
      c.Put(tag + "_worn", "equip " + ok + (again ? ", again " + again : "") + ", worn " + item.m_equipped
        + ", in slot " + p.IsItemEquiped(item) + ", in bag " + (bag != null && bag.ContainsItem(item))
        + ", durability " + PilotKit.F(item.m_durability) + ", type " + item.m_shared.m_itemType
        + ", swimming " + p.IsSwimming() + ", on ground " + p.IsOnGround() + ", attacking " + p.InAttack());
    }

    // A tier 3 weapon and tier 4 chest, both with their full sockets and the runes in
    // order.
    private static System.Collections.IEnumerator Words(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      // OnLand runs first, and the checks go on after it.
      yield return PilotDev5.OnLand(c);
      PilotKit.ClearBag();
      ItemDrop.ItemData sword = PilotKit.Carry(PilotKit.Make("SwordIron", 1));
      LootRarity.Give(sword, 3);
      c.Expect(LootRunes.Put(sword, 0, "tiwaz") && LootRunes.Put(sword, 1, "sowilo"),
        "could not put tiwaz and sowilo");
      // Words are read from the item's own slots into a new empty list, so words from other pieces
      // do not mix in.
      List<LootRunes.Word> swordWords = LootRunes.WordsOn(sword, LootRunes.Slots(sword), new List<LootRunes.Word>());
      c.Put("sword_words", string.Join(",", swordWords.Select(w => w.Code).ToArray()));
      c.Expect(swordWords.Any(w => w.Code == "victory"), "victory not detected");

      ItemDrop.ItemData chest = PilotKit.Carry(PilotKit.Make("ArmorIronChest", 1));
      LootRarity.Give(chest, 4);
      c.Expect(LootRunes.Put(chest, 0, "algiz") && LootRunes.Put(chest, 1, "eihwaz") && LootRunes.Put(chest, 2, "othala"),
        "could not put algiz eihwaz othala");
      List<LootRunes.Word> chestWords = LootRunes.WordsOn(chest, LootRunes.Slots(chest), new List<LootRunes.Word>());
      c.Put("chest_words", string.Join(",", chestWords.Select(w => w.Code).ToArray()));
      c.Expect(chestWords.Any(w => w.Code == "hearthward"), "hearthward not detected");

      yield return Wear(p, sword, "sword", c);
      yield return Wear(p, chest, "chest", c);
      c.Expect(LootRunes.Speaks(p, "victory"), "player does not speak victory");
      c.Expect(LootRunes.Speaks(p, "hearthward"), "player does not speak hearthward");

      LootMarks.Forget(p);
      c.Put("crc_total", LootMarks.Total(p, "crc"));
      c.Put("hp_total", LootMarks.Total(p, "hp"));
      // With the chest worn, hearth ward must bring the hp Total to at least 30.
      c.Expect(LootMarks.Total(p, "hp") >= 30f, "hearth ward hp bonus missing from Total");
      string tip = PilotKit.Plain(PilotKit.Tooltip(sword));
      c.Put("tooltip_len", tip.Length);
    }

    /// <summary>
    /// Sets one Tiwaz rune into slot 0 at a table, which must use up one rune, then takes it out,
    /// which must give the rune back and cost runestones.
    /// </summary>
    private static System.Collections.IEnumerator SetTake(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      GameObject table = PilotKit.Spawn("MP_EnchantTable", PilotKit.Ahead(2.5f, 0f), 1);
      yield return PilotKit.Frames(10);
      ItemDrop.ItemData sword = PilotKit.Carry(PilotKit.Make("SwordIron", 1));
      LootRarity.Give(sword, 3);
      PilotKit.Give("MP_ElderRune_Tiwaz", 2, 1);
      PilotKit.Give("MP_Runestone", 50, 1);
      yield return null;

      int runes0 = PilotKit.CountOf("MP_ElderRune_Tiwaz");
      bool was = PilotKit.NoCost(false);
      // The player's crafting station is set to the spawned table for SetRune and TakeRune and
      // cleared to null at the end.
      p.SetCraftingStation(table.GetComponent<CraftingStation>());

      bool slotted = LootRunes.SetRune(p, sword, 0, "tiwaz");
      int runes1 = PilotKit.CountOf("MP_ElderRune_Tiwaz");
      c.Expect(slotted && LootRunes.Slots(sword)[0] == "tiwaz" && runes1 == runes0 - 1,
        "SetRune: " + slotted + ", slot '" + LootRunes.Slots(sword)[0] + "', runes " + runes0 + " to " + runes1);

      int stones0 = Enchanting.Stones(p);
      bool taken = LootRunes.TakeRune(p, sword, 0);
      c.Expect(taken && LootRunes.Slots(sword)[0] == "" && PilotKit.CountOf("MP_ElderRune_Tiwaz") == runes0 && Enchanting.Stones(p) < stones0,
        "TakeRune: " + taken + ", slot '" + LootRunes.Slots(sword)[0] + "', stones " + stones0 + " to " + Enchanting.Stones(p));

      p.SetCraftingStation(null);
      PilotKit.NoCost(was);
      PilotKit.Remove(table);
    }

    /// <summary>
    /// Wears the Victory sword and Hearth Ward chest, then checks the bolt on troll hits and the
    /// soak on a follow-up hit to the player.
    /// </summary>
    private static System.Collections.IEnumerator WordPowers(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      ItemDrop.ItemData sword = PilotKit.Carry(PilotKit.Make("SwordIron", 1));
      LootRarity.Give(sword, 3);
      LootRunes.Put(sword, 0, "tiwaz"); LootRunes.Put(sword, 1, "sowilo");
      ItemDrop.ItemData chest = PilotKit.Carry(PilotKit.Make("ArmorIronChest", 1));
      LootRarity.Give(chest, 4);
      LootRunes.Put(chest, 0, "algiz"); LootRunes.Put(chest, 1, "eihwaz"); LootRunes.Put(chest, 2, "othala");
      yield return Wear(p, sword, "sword", c);
      yield return Wear(p, chest, "chest", c);
      c.Put("speaks_hearthward", LootRunes.Speaks(p, "hearthward"));

      Character troll = Dummy();
      yield return PilotKit.Frames(5);
      troll.SetHealth(troll.GetMaxHealth());
      List<float> hits = new List<float>();
      // Twelve hits of 5, 0.1 s apart, then a 1 s wait so late bolt damage is included in the
      // troll's total loss.
      for (int i = 0; i < 12; i++) { yield return Strike(troll, 5f, hits); yield return new WaitForSeconds(0.1f); }
      yield return new WaitForSeconds(1f);
      c.Put("hits", string.Join(",", hits.Select(PilotKit.F).ToArray()));
      c.Put("biggest_hit", hits.Max());
      c.Put("troll_lost_total", troll.GetMaxHealth() - troll.GetHealth());
      // Passes if the troll lost over 0.1 more than the measured hits add up to, or one hit was
      // over 1.5 times the smallest; e.g. twelve hits of 5 but a loss of 70 passes.
      c.Expect(troll.GetMaxHealth() - troll.GetHealth() > hits.Sum() + 0.1f || hits.Max() > hits.Min() * 1.5f, "victory bolt never added damage");

      p.SetGodMode(false);
      PilotKit.Heal(p);
      float max = p.GetMaxHealth();
      // A hit of 60% of max health comes first; the next hit of 10% must lose under half its raw
      // amount, e.g. under 5 of 10 at max 100.
      p.Damage(PilotKit.Hit(troll, 0f, max * 0.6f, HitData.HitType.EnemyHit));
      yield return PilotKit.Frames(6);
      float afterBig = p.GetHealth();
      p.Damage(PilotKit.Hit(troll, 0f, max * 0.1f, HitData.HitType.EnemyHit));
      yield return PilotKit.Frames(6);
      float second = afterBig - p.GetHealth();
      p.SetGodMode(true);
      PilotKit.Heal(p);
      c.Put("second_hit_lost", second);
      c.Put("second_hit_raw", max * 0.1f);
      c.Expect(second < max * 0.1f * 0.5f, "hearth ward did not soak the follow up hit (lost " + second + " of " + (max * 0.1f) + ")");
      PilotKit.Remove(troll.gameObject);
    }

    /// <summary>
    /// Breaks down a tier 3 sword with a Fehu rune in slot 0 at a table: exactly 4 stones, the rune
    /// back and the sword gone from the bag. A supporter legendary must be refused and stay.
    /// </summary>
    private static System.Collections.IEnumerator BreakDown(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      GameObject table = PilotKit.Spawn("MP_EnchantTable", PilotKit.Ahead(2.5f, 0f), 1);
      yield return PilotKit.Frames(10);

      ItemDrop.ItemData sword = PilotKit.Carry(PilotKit.Make("SwordIron", 1));
      LootRarity.Give(sword, 3);
      LootRunes.Put(sword, 0, "fehu");
      yield return null;

      int stones0 = Enchanting.Stones(p), rune0 = PilotKit.CountOf("MP_ElderRune_Fehu");
      p.SetCraftingStation(table.GetComponent<CraftingStation>());
      bool done = LootRunes.BreakDown(p, sword);
      int gained = Enchanting.Stones(p) - stones0;
      c.Put("stones_gained", gained);
      c.Expect(done && gained == 4, "break down of a tier 3 piece: " + done + ", stones gained " + gained + ", want 4");
      c.Expect(PilotKit.CountOf("MP_ElderRune_Fehu") == rune0 + 1, "the socketed rune did not come back");
      c.Expect(!PilotKit.Bag.ContainsItem(sword), "the piece is still in the bag");

      ItemDrop.ItemData legend = PilotKit.Give("MP_Legend_WeltetiaWayfinder", 1, 1);
      if (legend == null) c.Fail("could not give MP_Legend_WeltetiaWayfinder");
      else
      {
        // The station is set again before the second break down.
        p.SetCraftingStation(table.GetComponent<CraftingStation>());
        bool refused = !LootRunes.BreakDown(p, legend);
        c.Expect(refused && PilotKit.Bag.ContainsItem(legend), "a supporter legendary was broken down");
        c.Put("legend_sockets", LootRunes.Slots(legend).Length);
      }

      p.SetCraftingStation(null);
      PilotKit.Remove(table);
    }

    /// <summary>
    /// Sets suite: one piece per registered set, bonuses by worn count, and set drops from boss
    /// kills.
    /// </summary>
    private static System.Collections.IEnumerator Sets(TestPilot t)
    {
      LootOn();
      yield return null;
      yield return t.Run("sets", "every boss has a set and a piece", c =>
      {
        List<string> missing = new List<string>();
        int n = 0;
        foreach (LootSets.Set s in LootSets.Every)
        {
          n++;
          ItemDrop.ItemData piece = LootSets.Piece(s);
          // A set counts as missing when Piece gives null, the piece reports another set id, or
          // its tier is below 2; good pieces have a tooltip built so a throw would surface in this
          // check.
          if (piece == null || LootSets.SetOf(piece) != s.Id || LootRarity.TierOf(piece) < 2) missing.Add(s.Id);
          else PilotKit.Tooltip(piece);
        }
        c.Put("sets", n);
        c.Expect(n == 15, "set count " + n + ", want 15 with Hraevengr's set");
        c.Expect(missing.Count == 0, "no good piece for: " + string.Join(",", missing.ToArray()));
      });

      yield return t.Run("sets", "bonuses at 2, 3 and 4 pieces", c => SetSteps(c), 120f);
      yield return t.Run("sets", "a boss death leaves set pieces", c => BossPieces(c), 120f);
      PilotKit.ClearBag();
    }

    /// <summary>
    /// Wears four tier 2 pieces tagged with the bonemass set one at a time and reads the hp and hrg
    /// totals after each.
    /// </summary>
    private static System.Collections.IEnumerator SetSteps(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      string[] wears = new string[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeTrollHide" };
      List<ItemDrop.ItemData> pieces = new List<ItemDrop.ItemData>();
      foreach (string prefab in wears)
      {
        ItemDrop.ItemData it = PilotKit.Carry(PilotKit.Make(prefab, 1));
        LootRarity.Give(it, 2);
        // The stat under test is taken out of the rolled marks first, or the
        // bonus adds on top of a random amount of it.
        foreach (LootRarity.MarkLine m in LootRarity.MarksOf(it).ToList())
          if (m.Code == "hp" || m.Code == "hrg") LootRarity.RemoveMark(it, m.Code);
        // Set membership is written straight into the MP_Set custom data key, whatever each prefab
        // is.
        it.m_customData["MP_Set"] = "bonemass";
        pieces.Add(it);
      }
      // Indexes by pieces worn: after n+1 pieces the totals go to slot n+1, and slot 0 stays 0.
      float[] hp = new float[5], hrg = new float[5];
      for (int n = 0; n < 4; n++)
      {
        p.EquipItem(pieces[n], true);
        yield return null;
        LootMarks.Forget(p);
        hp[n + 1] = LootMarks.Total(p, "hp");
        hrg[n + 1] = LootMarks.Total(p, "hrg");
      }
      c.Put("worn", LootSets.Worn(p, "bonemass"));
      c.Put("hp_by_pieces", string.Join(",", hp.Select(PilotKit.F).ToArray()));
      c.Put("hrg_by_pieces", string.Join(",", hrg.Select(PilotKit.F).ToArray()));
      // A single piece is not a set, so it is checked against zero rather than
      // against the bonus table.
      c.Expect(hp[1] < 0.01f, "one piece already gives hp " + hp[1]);
      // Wanted: hp 20 at two pieces, hrg 0.15 at three and hp 50 at four, and Complete true at
      // four.
      c.Expect(Mathf.Abs(hp[2] - 20f) < 0.5f, "two pieces give hp " + hp[2] + ", want 20");
      c.Expect(Mathf.Abs(hrg[3] - 0.15f) < 0.01f, "three pieces give hrg " + hrg[3] + ", want 0.15");
      c.Expect(Mathf.Abs(hp[4] - 50f) < 0.5f, "four pieces give hp " + hp[4] + ", want 50");
      c.Expect(LootSets.Complete(p, "bonemass"), "set not complete at 4");
      string tip = PilotKit.Plain(PilotKit.Tooltip(pieces[0]));
      // Keeps only the last 300 characters of the first piece's tooltip, where the set lines are
      // recorded.
      c.Put("tooltip_tail", TestPilot.Short(tip.Substring(Math.Max(0, tip.Length - 300)), 300));
    }

    /// <summary>
    /// Kills six Eikthyrs and counts nearby drops carrying an MP_Set key; at least one is wanted.
    /// </summary>
    private static System.Collections.IEnumerator BossPieces(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      int pieces = 0, kills = 0;
      for (int i = 0; i < 6; i++)
      {
        // Side offsets of (i − 3) × 3 run from -9 to 6, so the bosses stand apart.
        GameObject go = PilotKit.Spawn("Eikthyr", PilotKit.Ahead(8f, (i - 3) * 3f), 1);
        if (go == null) { c.Fail("no Eikthyr prefab"); yield break; }
        yield return PilotKit.Frames(10);
        Character c0 = go.GetComponent<Character>();
        Vector3 at = c0.transform.position;
        HitData h = PilotKit.Hit(p, 100000f, 0f, HitData.HitType.PlayerHit);
        c0.Damage(h);
        yield return new WaitForSeconds(2f);
        if (c0 == null || c0.IsDead()) kills++;
        foreach (ItemDrop d in PilotKit.Near<ItemDrop>(at, 6f))
        {
          if (d.m_itemData == null || d.m_itemData.m_customData == null || !d.m_itemData.m_customData.ContainsKey("MP_Set")) continue;
          pieces++;
          // Cleared per kill, so the next kill's count starts empty.
          PilotKit.Remove(d.gameObject);
        }
      }
      c.Put("kills", kills);
      c.Put("set_pieces", pieces);
      c.Expect(kills == 6, "only " + kills + " of 6 Eikthyrs died");
      // At the 50% the message names, all six kills leaving nothing would happen about 1 time in
      // 64.
      c.Expect(pieces >= 1, "6 Eikthyr deaths left no set piece (50% each)");
      // All drops within 40 of the player are cleared at the end.
      foreach (ItemDrop d in PilotKit.Near<ItemDrop>(p.transform.position, 40f))
        PilotKit.Remove(d.gameObject);
    }

    /// <summary>
    /// Gamble suite: both traders must list the sealed bundle, then three bundles are opened.
    /// </summary>
    private static System.Collections.IEnumerator Gamble(TestPilot t)
    {
      LootOn();
      yield return null;
      // Each foreach pass gets its own trader variable in C# 5 and later, so each lambda checks
      // the trader of its own pass.
      foreach (string trader in new string[] { "Haldor", "Hildir" })
        yield return t.Run("gamble", trader + " lists the sealed bundle", c => Lists(c, trader), 120f);
      yield return t.Run("gamble", "opening a bundle gives a marked piece", c => Open(c), 120f);
    }

    private static System.Collections.IEnumerator Lists(TestPilot.Check c, string trader)
    {
      GameObject go = PilotKit.Spawn(trader, PilotKit.Ahead(5f, 0f), 1);
      if (go == null) { c.Fail("no " + trader + " prefab"); yield break; }
      yield return PilotKit.Frames(10);
      // The Trader is looked up on the spawned object or its children, and its available items are
      // searched by prefab name.
      List<Trader.TradeItem> items = go.GetComponentInChildren<Trader>().GetAvailableItems();
      Trader.TradeItem bundle = items.FirstOrDefault(i => i.m_prefab != null && i.m_prefab.name == "MP_SealedBundle");
      c.Put("items", items.Count);
      c.Expect(bundle != null, trader + " does not list MP_SealedBundle");
      if (bundle != null) c.Put("price", bundle.m_price);
      PilotKit.Remove(go);
    }

    /// <summary>
    /// Gives three bundles and uses them one by one; each must add a new item with a tier above 0,
    /// and none may be left.
    /// </summary>
    private static System.Collections.IEnumerator Open(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      ItemDrop.ItemData bundle = PilotKit.Give("MP_SealedBundle", 3, 1);
      c.Expect(bundle != null, "could not give MP_SealedBundle");
      if (bundle == null) yield break;
      int opened = 0;
      List<string> got = new List<string>();
      for (int i = 0; i < 3; i++)
      {
        ItemDrop.ItemData b = PilotKit.Bag.GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == "MP_SealedBundle");
        if (b == null) break;
        // A snapshot of the bag taken before each use, so only items that appear afterwards are
        // counted.
        HashSet<ItemDrop.ItemData> before = new HashSet<ItemDrop.ItemData>(PilotKit.Bag.GetAllItems());
        p.UseItem(PilotKit.Bag, b, true);
        yield return PilotKit.Frames(3);
        foreach (ItemDrop.ItemData d in PilotKit.Bag.GetAllItems())
          if (!before.Contains(d) && LootRarity.TierOf(d) > 0) { opened++; got.Add(d.m_dropPrefab?.name + " t" + LootRarity.TierOf(d)); }
      }
      c.Put("got", string.Join(", ", got.ToArray()));
      c.Expect(opened == 3, "3 bundles gave " + opened + " marked pieces");
      c.Expect(PilotKit.CountOf("MP_SealedBundle") == 0, "bundles left in the bag: " + PilotKit.CountOf("MP_SealedBundle"));
    }

    /// <summary>
    /// Awaken suite: one check, rolling a sleeping mark and waking it through kills.
    /// </summary>
    private static System.Collections.IEnumerator Awaken(TestPilot t)
    {
      LootOn();
      yield return null;
      yield return t.Run("awaken", "sleeping mark, kills and waking", c => Wake(c), 120f);
    }

    /// <summary>
    /// Rolls tier 4 iron swords until one has a sleeping mark, sets it two kills from waking, wears
    /// it and kills three boars.
    /// </summary>
    private static System.Collections.IEnumerator Wake(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      PilotKit.ClearBag();
      // A sleeper is rolled, not granted: LootAwaken.SleepOf at tier 4, 40% each try.
      ItemDrop.ItemData sword = null;
      int tries = 0;
      for (; tries < 60; tries++)
      {
        ItemDrop.ItemData it = PilotKit.Make("SwordIron", 1);
        LootRarity.Give(it, 4);
        if (LootAwaken.SleepOf(it) != null) { sword = it; break; }
      }
      c.Put("tries_to_sleep", tries + 1);
      // Expect returns its result, so the check ends here when no sleeper was rolled in 60 tries.
      if (!c.Expect(sword != null, "60 tier 4 rolls gave no sleeping mark (40% each)")) yield break;
      LootAwaken.Sleep s = LootAwaken.SleepOf(sword);
      c.Put("sleep", s.Code + " " + s.Amount + " " + s.Done + "/" + s.Needed);
      string tip = PilotKit.Plain(PilotKit.Tooltip(sword));
      c.Put("tooltip_tail", TestPilot.Short(tip.Substring(Math.Max(0, tip.Length - 200)), 200));

      // Two kills left, so the count and the waking are both watched.
      sword.m_customData["MP_Asleep"] = s.Code + ":" + s.Amount + ":" + s.Needed + ":" + (s.Needed - 2);
      // The MP_Asleep value written above holds code, amount, needed and done, colon separated,
      // with done at needed minus 2; e.g. needed 50 starts at 48, so two of the three boar kills
      // should wake it.
      PilotKit.Carry(sword);
      p.EquipItem(sword, true);
      yield return null;
      // The starting count is read after equipping and only used in the failure message.
      int startDone = LootAwaken.SleepOf(sword).Done;

      int died = 0;
      List<string> counts = new List<string>();
      for (int i = 0; i < 3; i++)
      {
        Character boar = Dummy("Boar", 3f);
        yield return PilotKit.Frames(5);
        boar.Damage(PilotKit.Hit(p, 5000f, 0f, HitData.HitType.PlayerHit));
        // Waits 2 s per kill when Remote is true and 1 s otherwise before reading the count.
        yield return new WaitForSeconds(PilotKit.Remote ? 2f : 1f);
        if (boar == null || boar.IsDead()) died++;
        LootAwaken.Sleep now = LootAwaken.SleepOf(sword);
        // A null sleep after a kill is logged as "woke".
        counts.Add(now != null ? now.Done.ToString() : "woke");
      }
      c.Put("boars_died", died);
      c.Put("count_after_each", string.Join(",", counts.ToArray()));
      // WokeOf hands back the woken code through its out argument, which must match the sleeper's
      // code, and the amount on the sword must be at least the sleeping amount.
      bool woke = LootAwaken.WokeOf(sword, out string algo, out _);
      c.Put("woke", woke);
      c.Put("woke_code", algo);
      c.Put("amount_now", LootRarity.AmountOn(sword, s.Code));
      c.Expect(woke && algo == s.Code, "the mark did not wake after 3 kills from " + startDone + "/" + s.Needed +
        " (sleep now " + (LootAwaken.SleepOf(sword) != null ? LootAwaken.SleepOf(sword).Done.ToString() : "gone") + ")");
      c.Expect(LootRarity.AmountOn(sword, s.Code) >= s.Amount, "the woken mark is not on the item");

      // Drops within 20 of the player, such as boar loot, are cleared at the end.
      foreach (ItemDrop d in PilotKit.Near<ItemDrop>(p.transform.position, 20f)) PilotKit.Remove(d.gameObject);
    }
  }
}
