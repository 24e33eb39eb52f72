using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>
  /// Legendary caches on a dedicated server: the switches go on at the server, no cache is laid for a
  /// legendary that waits for a boss while every boss stands, growth raises a legendary's damage, caches
  /// are laid far from the player once only the first boss fell, and world chest rolls give no legendary
  /// while caches are on.
  /// </summary>
  internal static class PilotCachesFar
  {
    private const string S = "cachesfar";

    internal static void Register()
    {
      // The suite is registered under its short name, which also prefixes every row it writes.
      TestPilot.Suites[S] = Run;
    }

    private static IEnumerator Run(TestPilot t)
    {
      // Away from a dedicated server, a single skipped row is written under the same name as the
      // first row on a server, so both reports open with the same row.
      if (!PilotKit.Remote)
      {
        yield return t.Run(S, "joined a dedicated server", c =>
        {
          c.Put("server", "local");
          c.Skip(
            "not on a dedicated server, so the whole suite is left out: it checks that the server lays caches far from every joined player, "
            + "and a single player world keeps caches laid in earlier runs in its save");
        });
        yield break;
      }

      yield return t.Run(S, "joined a dedicated server", c => c.Expect(PilotKit.Remote, "this suite must join a dedicated server"));
      yield return t.Run(S, "caches switched on at the server", c => SwitchOn(c), 60f);
      yield return t.Run(S, "no cache while the bosses stand", c => Gated(c), 90f);
      // Balance runs after Gated took every boss key away and before Laid sets the first one, so
      // its expected might for no boss down holds; moved after Laid, its 0.25 and 0.4 checks fail.
      yield return t.Run(S, "progression grows to full strength with use", c => Balance(c), 60f);
      yield return t.Run(S, "caches laid far from every player once only Eikthyr fell", c => Laid(c), 240f);
      yield return t.Run(S, "world chest rolls left out with caches on", c => ChestRolls(c), 30f);
    }

    // The global keys set when each boss falls, in order.
    private static readonly string[] Bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

    // Both switches turned on at the server, then up to thirty seconds for the server to send the
    // legend places.
    private static IEnumerator SwitchOn(TestPilot.Check c)
    {
      yield return PilotKit.ServerCfg("6 - World", "Supporter legendaries in loot", true, () => SupporterLegendaries.Loot, c);
      yield return PilotKit.ServerCfg("6 - World", "Legendary caches", true, () => LegendCaches.On, c);
      // Stops as soon as the legend places are known, and gives up after 60 waits of half a
      // second.
      for (float w = 0f; w < 30f && !LegendCaches.Known; w += 0.5f) yield return new WaitForSeconds(0.5f);
      c.Expect(SupporterLegendaries.Loot, "Supporter legendaries in loot is not on");
      c.Expect(LegendCaches.On, "Legendary caches is not on");
      c.Expect(LegendCaches.Known, "the server never sent the legend places");
    }

    private static Dictionary<string, long> Stamps(IDictionary caches)
    {
      // Id to stamp of every cache not yet taken, so a cache the server lays again shows a new stamp
      // and one that already stood keeps the stamp it had. Taken ones are left out.
      Dictionary<string, long> s = new Dictionary<string, long>();
      if (caches == null) return s;
      foreach (DictionaryEntry e in caches)
      {
        string id = e.Key as string;
        // Cache fields are read by name through Traverse. Entries with no string key or a null
        // value are skipped.
        if (id != null && e.Value != null && !Traverse.Create(e.Value).Field("Taken").GetValue<bool>()) s[id] = Traverse.Create(e.Value).Field("Stamp").GetValue<long>();
      }
      return s;
    }

    // Takes every boss key away and waits twenty seconds. A legendary that waits for a boss must get no
    // new cache, one that waits for none must have one; caches laid before the keys went are counted
    // apart.
    private static IEnumerator Gated(TestPilot.Check c)
    {
      // Snapshot taken before the keys go, so caches that already stood can be told apart from
      // caches laid with no boss down.
      Dictionary<string, long> kept = Stamps(PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Caches"));
      foreach (string k in Bosses)
        ZoneSystem.instance.RemoveGlobalKey(k);
      yield return new WaitForSeconds(20f);
      IDictionary caches = PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Caches");
      Dictionary<string, long> now = Stamps(caches);
      int gated = 0, homes = 0, leaked = 0, kept_on = 0, free = 0;
      foreach (Legend L in SupporterLegendaries.All)
      {
        // These are the same filters Laid uses to count homes, so both tests count the same
        // legendaries.
        if (L == null || L.Held || !LegendRumours.Decided(L) || LegendRumours.Home(L) == null) continue;
        homes++;
        bool waits = LegendRumours.TierOf(L) > 1;
        if (waits) gated++;
        if (now.TryGetValue(L.Id, out long s))
        {
          // A cache counts as new when its id had no entry before the keys went, or when its stamp
          // changed because the server laid it again.
          bool new_stamp = !kept.TryGetValue(L.Id, out long was) || was != s;
          if (!waits) free++;
          else if (new_stamp) leaked++;
          else kept_on++;
        }
      }
      c.Put("homes", homes);
      c.Put("gated", gated);
      c.Put("caches", caches != null ? Count(caches) : -1);
      c.Put("caches_before_the_keys_went", kept.Count);
      c.Put("gated_laid_while_no_boss_down", leaked);
      c.Put("gated_kept_from_before", kept_on);
      c.Put("open_with_a_cache", free);
      c.Expect(homes > 0, "no legendary has a home in this world");
      c.Expect(leaked == 0, "with no boss down the server laid " + leaked + " new caches for legendaries that wait for a boss");
      // Every legendary that waits for no boss must hold a cache. For example, 10 homes with 7
      // gated need exactly 3.
      c.Expect(free == homes - gated, free + " of " + (homes - gated) + " legendaries that wait for no boss have a cache");
      if (kept_on > 0)
        c.Note(kept_on + " caches were laid before the boss keys were taken away, in this session or an earlier one, and stay where they are, as they would after a boss fell for real");
    }

    // With only the first boss down, at least nine of ten legendaries with a home get a cache, and every
    // cache lies more than 300 m from the player, in a zone not loaded, above the water and on the land
    // of its home.
    private static IEnumerator Laid(TestPilot.Check c)
    {
      Player me = PilotKit.Me;
      ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
      int homes = 0;
      foreach (Legend L in SupporterLegendaries.All)
        if (L != null && !L.Held && LegendRumours.Decided(L) && LegendRumours.Home(L) != null)
          homes++;
      IDictionary caches = null;
      int count = 0;
      // Polls every 2 s for up to 180 s. The loop can only break once w passes 20, which is at
      // least 24 s after the key was set.
      for (float w = 0f; w < 180f; w += 2f)
      {
        yield return new WaitForSeconds(2f);
        caches = PilotDev5.Get<IDictionary>(typeof(LegendCaches), "Caches");
        count = caches != null ? Count(caches) : 0;
        if (count >= homes && w > 20f) break;   // every home had a cache under the only open key
      }
      c.Put("homes", homes);
      c.Put("caches", count);
      if (!c.Expect(caches != null && count > 0, "no cache was laid after every boss fell")) yield break;
      // Nine in ten kept in whole numbers: with 7 homes, 6 caches give 60 < 63 and fail, and 7
      // caches pass.
      c.Expect(count * 10 >= homes * 9, "only " + count + " of " + homes + " legendaries got a cache");
      // The player's position is read once, after the polling, and every distance is taken from
      // there.
      Vector3 mine = me.transform.position;
      float water = ZoneSystem.instance.m_waterLevel;
      int far = 0, unloaded = 0, dry = 0, right = 0;
      float nearest = float.MaxValue;
      foreach (object cache in caches.Values)
      {
        // Taken caches are skipped here as in Count, so far, unloaded, dry and right are compared
        // against the same total.
        if (cache == null || Traverse.Create(cache).Field("Taken").GetValue<bool>()) continue;
        string id = Traverse.Create(cache).Field("Id").GetValue<string>();
        Vector3 at = Traverse.Create(cache).Field("Spot").GetValue<Vector3>();
        Legend L = null;
        foreach (Legend have in SupporterLegendaries.All)
          if (have != null && have.Id == id) { L = have; break; }
        LegendHome rolled = L != null ? LegendRumours.Home(L) : null;
        // Only horizontal distance counts, so a cache on a hill or in a dip is measured the same.
        float d = Utils.DistanceXZ(mine, at);
        nearest = Mathf.Min(nearest, d);
        if (d > 300f) far++;
        if (!ZoneSystem.instance.IsZoneLoaded(at)) unloaded++;
        // The spot must stand at least 2 m above the water level, not merely at it.
        if (at.y >= water + 2f) dry++;
        // On the right land: the spot's biome is one of its home's and it lies within 260 m of the home.
        if (rolled != null && (WorldGenerator.instance.GetBiome(at) & rolled.Land) != 0
            && Utils.DistanceXZ(at, rolled.At) <= 260f) right++;
      }
      c.Put("nearest_m", Mathf.RoundToInt(nearest));
      c.Put("far", far);
      c.Put("unloaded", unloaded);
      c.Put("dry", dry);
      c.Put("right_land", right);
      c.Expect(far == count, (count - far) + " caches lie within 300 m of the player, so the test does not prove a far spot");
      c.Expect(unloaded == count, (count - unloaded) + " caches lie in a zone the player has loaded");
      c.Expect(dry == count, (count - dry) + " caches lie under water");
      c.Expect(right == count, (count - right) + " caches lie on the wrong land or too far from their home");
    }

    // Legendary balance set to Progression at the server, then a fresh copy of a growing legendary
    // weighed at no, half and full growth: the hit damage must climb, and with no boss down the might
    // is 0.25 fresh and 0.4 fully grown.
    private static IEnumerator Balance(TestPilot.Check c)
    {
      yield return PilotKit.ServerCfg("6 - World", "Legendary balance", "Progression", () => LegendGrowth.Balance != null && LegendGrowth.Balance.Value == "Progression", c);
      yield return new WaitForSeconds(2.5f);
      Legend who = null;
      foreach (Legend L in SupporterLegendaries.All)
        if (L != null && L.Grow != null && !L.Held && ObjectDB.instance.GetItemPrefab(L.Prefab) != null) { who = L; break; }
      if (!c.Expect(who != null, "no growing legendary to weigh")) yield break;
      GameObject prefab = ObjectDB.instance.GetItemPrefab(who.Prefab);
      // The damage is weighed on a copy, not on the prefab's own item data.
      ItemDrop.ItemData weapon = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
      // The copy starts with empty custom data, so any growth stored there comes only from the Set
      // calls below.
      weapon.m_customData = new Dictionary<string, string>();
      c.Put("legend", who.Prefab);
      c.Put("beaten", LegendGrowth.Beaten());
      LegendGrowth.Set(weapon, 0f);
      float fresh = LegendGrowth.Might(weapon);
      float hit_fresh = weapon.GetDamage().GetTotalDamage();
      LegendGrowth.Set(weapon, 0.5f);
      float hit_mid = weapon.GetDamage().GetTotalDamage();
      LegendGrowth.Set(weapon, 1f);
      float full = LegendGrowth.Might(weapon);
      float hit_full = weapon.GetDamage().GetTotalDamage();
      c.Put("hit_0", hit_fresh);
      c.Put("hit_50", hit_mid);
      c.Put("hit_100", hit_full);
      c.Expect(hit_fresh < hit_mid && hit_mid < hit_full,
        "hit damage does not climb with growth: " + hit_fresh + ", " + hit_mid + ", " + hit_full);
      c.Put("fresh", fresh);
      c.Put("grown", full);
      // The expected values below hold only while no boss is down.
      c.Expect(LegendGrowth.Beaten() == 0, "a boss is down, so the floor is not the first one");
      c.Expect(Mathf.Abs(fresh - 0.25f) < 0.001f, "a fresh legendary is at " + fresh + " with no boss down, expected 0.25");
      c.Expect(Mathf.Abs(full - 2f / 5f) < 0.001f, "a fully grown legendary is at " + full + " with no boss down, expected 0.4, one boss ahead");
    }

    // The first world chest source that carries a legendary roll is rolled forty times at the player's
    // feet; with caches on no legendary may drop.
    private static IEnumerator ChestRolls(TestPilot.Check c)
    {
      IDictionary index = PilotDev5.Get<IDictionary>(typeof(LegendFinds), "Index");
      string cash = null;
      if (index != null)
        foreach (object key in index.Keys)
        {
          string k = key as string;
          // Keys starting with "c|" name world chest sources, and the rest of the key is the
          // source. The first one in the index's enumeration order is used.
          if (k != null && k.StartsWith("c|")) { cash = k.Substring(2); break; }
        }
      c.Put("source", cash);
      if (cash == null) { c.Skip("no world chest carries a legendary roll"); yield break; }
      Vector3 here = PilotKit.Me.transform.position;
      HashSet<string> legends = new HashSet<string>();
      foreach (Legend L in SupporterLegendaries.All)
        if (L != null && !string.IsNullOrEmpty(L.Prefab)) legends.Add(L.Prefab);
      // A chest roll with no protection, dropped right here, for no particular character.
      for (int roll = 0; roll < 40; roll++)
        PilotDev5.Call(typeof(LegendFinds), "Ask", new object[] { cash, true, 0, here, ZDOID.None });
      yield return new WaitForSeconds(5f);   // past the drop delay of the last rolled slot
      int given = 0;
      // Colliders are counted, not items, so one drop can be counted more than once. Only zero is
      // checked.
      foreach (Collider hit in Physics.OverlapSphere(here, 8f))
      {
        ItemDrop drop = hit != null ? hit.GetComponentInParent<ItemDrop>() : null;
        // Drops are matched by prefab name against the Prefab names gathered above.
        if (drop != null && legends.Contains(Utils.GetPrefabName(drop.gameObject))) given++;
      }
      c.Put("given", given);
      c.Expect(given == 0, given + " legendaries came from world chest rolls with caches on");
    }

    // Caches that are not yet taken.
    private static int Count(IDictionary caches)
    {
      int n = 0;
      foreach (object cache in caches.Values) if (cache != null && !Traverse.Create(cache).Field("Taken").GetValue<bool>()) n++;
      return n;
    }
  }

  /// <summary>
  /// Screenshots of a reworked armour kit and of vanilla flametal, on both bodies, in golden sun, from
  /// a round of angles and while moving. The pieces come from the MP_KIT_WEAR and MP_KIT_VANILLA
  /// environment variables, by prefab name, with built-in defaults. Shots are named `cape_*`.
  /// </summary>
  internal static class PilotCapeKit
  {
    private const string S = "capekit";

    internal static void Register()
    {
      // The suite is registered under its short name, which also prefixes every row it writes.
      TestPilot.Suites[S] = Suite;
    }

    private static string[] List(string name, string fallback)
    {
      string raw = System.Environment.GetEnvironmentVariable(name);
      if (string.IsNullOrEmpty(raw)) raw = fallback;
      // Splits on commas, drops blank entries and trims spaces, so " A, ,B" gives A and B. An
      // unset or empty variable falls back to the default list.
      return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
    }

    private static IEnumerator Suite(TestPilot t)
    {
      if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;
      yield return t.Run(S, "a reworked kit and vanilla flametal on both bodies in direct golden sun, front, side, back in sun, backlit, head and moving", c => Shots(c), 900f);
      // Runs after the check ends: the last worn set is taken off, the bag emptied, and time of
      // day handed back to the normal cycle.
      PilotKit.Me?.UnequipAllItems();
      PilotKit.ClearBag();
      if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
    }

    // The horizontal direction toward the sun, taken from the directional light; forward when there
    // is none or it points straight down.
    private static Vector3 ToSun()
    {
      Light light = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
      Vector3 away = light != null ? -light.transform.forward : Vector3.forward;
      // The height is dropped so the facing stays level.
      away.y = 0f;
      // A light pointing nearly straight down leaves almost no horizontal part, so the code falls
      // back to forward instead of normalising near zero.
      return away.sqrMagnitude < 0.0001f ? Vector3.forward : away.normalized;
    }

    // Look direction and body rotation both set to `way`, then a moment for the animator to settle.
    private static IEnumerator Face(Player p, Vector3 way)
    {
      p.SetLookDir(way, 0f);
      // The body rotation is set together with the look direction, so both face the same way
      // before the shot.
      p.transform.rotation = Quaternion.LookRotation(way);
      yield return new WaitForSeconds(0.7f);
    }

    // A complete set from the bag, one piece each, all at full growth.
    private static IEnumerator Wear(TestPilot.Check c, Player p, string[] pieces)
    {
      // The previous set is taken off and the bag emptied, so the new set is worn alone.
      p.UnequipAllItems();
      PilotKit.ClearBag();
      foreach (string piece in pieces)
      {
        ItemDrop.ItemData item = PilotKit.Give(piece, 1, 1);
        if (!c.Expect(item != null, "could not give " + piece)) continue;
        LegendGrowth.Set(item, 1f);
        p.EquipItem(item);
      }
      yield return new WaitForSeconds(2.5f);
    }

    // Every mesh renderer on the player with its triangle count, its main, normal and metallic
    // textures with their widths and its emission, plus the LOD groups and the body armour.
    private static void Describe(TestPilot.Check c, Player p, string tag)
    {
      List<string> seen = new List<string>();
      Renderer[] renderers = p.GetComponentsInChildren<Renderer>();
      foreach (Renderer r in renderers)
      {
        if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
        Material m = r.sharedMaterial;
        if (m == null) continue;
        Texture main = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
        Texture bump = m.HasProperty("_BumpMap") ? m.GetTexture("_BumpMap") : null;
        Texture mg = m.HasProperty("_MetallicGlossMap") ? m.GetTexture("_MetallicGlossMap") : null;
        Color em = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black;
        SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
        // A MeshRenderer takes its mesh from a MeshFilter. With no filter, tris stays 0.
        Mesh mesh2 = skinned != null ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
        long tris = 0;
        if (mesh2 != null)
        {
          // Triangles are index counts over three, summed over every submesh. For example, 300 and
          // 600 indices give 300 triangles.
          for (int s = 0; s < mesh2.subMeshCount; s++) tris += mesh2.GetIndexCount(s) / 3;
        }
        seen.Add(r.name + " " + tris + "t "
          + (main != null ? main.name + " " + main.width : "-")
          + " n=" + (bump != null ? bump.name + " " + bump.width : "-")
          + " m=" + (mg != null ? mg.name + " " + mg.width : "-")
          + " e=" + em.maxColorComponent.ToString("F2"));
      }
      // At most fifty distinct renderer lines.
      c.Put(tag + "_renderers", string.Join("; ", seen.Distinct().Take(50).ToArray()));
      c.Put(tag + "_lod_groups", string.Join("; ", p.GetComponentsInChildren<LODGroup>().Select(g => g.name + ":" + g.lodCount).ToArray()));
      c.Put(tag + "_armour", p.GetBodyArmor());
    }

    // Nine shots: front, three quarter, head, feet and backlit while facing the sun, then side, back
    // and close on the back, and last one while walking forward.
    private static IEnumerator Turnaround(TestPilot.Check c, Player p, string tag)
    {
      Vector3 sun = ToSun();
      yield return Face(p, sun);
      yield return PilotSoak.Vista("cape_" + tag + "_front", Vector3.zero, 0f, 2.2f, raise: 0.15f, c: c, track: p.transform);
      yield return PilotSoak.Vista("cape_" + tag + "_three", Vector3.zero, 40f, 2.2f, raise: 0.15f, c: c, track: p.transform);
      yield return PilotSoak.Vista("cape_" + tag + "_head", Vector3.zero, 25f, 1f, 0.05f, c, p.transform, 1.6f);
      yield return PilotSoak.Vista("cape_" + tag + "_feet", Vector3.zero, 20f, 1.2f, 0.1f, c, p.transform, 0.35f);
      yield return PilotSoak.Vista("cape_" + tag + "_backlit", Vector3.zero, 180f, 2.2f, raise: 0.15f, c: c, track: p.transform);
      yield return Face(p, Quaternion.Euler(0, 90, 0) * sun);
      yield return PilotSoak.Vista("cape_" + tag + "_side", Vector3.zero, -90f, 2.2f, raise: 0.15f, c: c, track: p.transform);
      yield return Face(p, -sun);
      yield return PilotSoak.Vista("cape_" + tag + "_back", Vector3.zero, 180f, 2.2f, raise: 0.15f, c: c, track: p.transform);
      yield return PilotSoak.Vista("cape_" + tag + "_backclose", Vector3.zero, 165f, 1.3f, 0.1f, c, p.transform, 1.1f);
      yield return Face(p, Quaternion.Euler(0, 35, 0) * sun);
      // Walk forward for a moment so the cape swings, take the shot, then stop.
      float until = Time.time + 1.4f;
      while (Time.time < until)
      {
        p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
        yield return null;
      }
      yield return PilotSoak.Vista("cape_" + tag + "_moving", Vector3.zero, 150f, 2.6f, 0.3f, c, p.transform, 1.05f);
      // Zero input stops the walk.
      p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
      yield return new WaitForSeconds(0.8f);
    }

    private static IEnumerator Shots(TestPilot.Check c)
    {
      string[] kit = List("MP_KIT_WEAR", "MP_Vault_Helm09,MP_Vault_Chest09,MP_Vault_Legs09,MP_Vault_Cape09");
      string[] plain = List("MP_KIT_VANILLA", "HelmetFlametal,ArmorFlametalChest,ArmorFlametalLegs,CapeAsh");
      yield return PilotDev5.OnLand(c);
      Player p = PilotKit.Me;
      yield return PilotDev5.TeleportNear(PilotSoak.LandNear(3), c);
      c.Put("staged_at", p.transform.position.ToString("F0"));
      p.SetGodMode(true);
      PilotDev5.ClearAround(p.transform.position, 30f, p);
      PilotDev5.ClearGrowth(p.transform.position, 20f);
      if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
      PilotSoak.Golden();
      yield return new WaitForSeconds(3f);
      // The body worn now is kept so it can be put back at the end.
      int was = p.GetPlayerModel();
      // Reworked set on the current body.
      yield return Wear(c, p, kit);
      Describe(c, p, "new");
      yield return Turnaround(c, p, "new");
      // Vanilla set, same shots, so the two are read shot against shot.
      yield return Wear(c, p, plain);
      Describe(c, p, "vanilla");
      yield return Turnaround(c, p, "vanilla");
      // The other body, both sets, then the original body back.
      p.SetPlayerModel(1 - was);
      c.Put("other_body", 1 - was);
      yield return Wear(c, p, kit);
      Describe(c, p, "newother");
      yield return Turnaround(c, p, "newother");
      yield return Wear(c, p, plain);
      yield return Turnaround(c, p, "vanillaother");
      // The original body is put back so later suites start on the body they found.
      p.SetPlayerModel(was);
      yield return new WaitForSeconds(1f);
    }
  }
}
