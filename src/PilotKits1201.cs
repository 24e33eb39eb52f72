/*
 * Runs a test suite that dresses the local player in each creator kit beside the vanilla set it is
 * built on, then checks and photographs it. Suite walks the Kits table and hands each selected kit
 * to One through TestPilot.Run, then runs Restore as a final check. One calls the staging,
 * measuring and photo coroutines in a fixed order, and each writes readings with Put and
 * assertions with Expect on the same check. Shared static fields record the player's hair, grass
 * amount, white-winter setting and event settings on first change, using null or -1 to mean "not
 * yet recorded". They also hold the spawned stand and horse, and Restore puts all of it back and
 * resets the markers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>
  /// Each creator kit is worn beside the vanilla set it is built on. The suite checks the parts
  /// on their bones, the hair, the cape and the glow, and photographs them by day, at night and
  /// on the move. Set MP_KITS1201 to a comma-separated list of kit tags to run only those.
  /// </summary>
  internal static class PilotKits1201
  {
    /// <summary>
    /// Key under which Register files the suite, and the suite name each TestPilot.Run call is
    /// reported under.
    /// </summary>
    private const string S = "kits1201";
    /// <summary>
    /// Largest distance in metres that a part's combined renderer box centre may sit from its bone
    /// before Parts fails the part.
    /// </summary>
    private const float Floats = 0.5f;
    /// <summary>
    /// Values written to EnvMan.m_debugTime as a fraction of the day. Ready uses Dusk for kits
    /// without Noon set, and Hours moves between all three.
    /// </summary>
    private const float Dusk = 0.695f;
    private const float Noon = 0.5f;
    private const float Midnight = 0.02f;

    /// <summary>
    /// One extra model a kit puts on the body. Bone is a bone name looked up under the player,
    /// "Helmet" for the helmet joint, or "skin" for a skinned part measured by OnSkin. Side is
    /// "left", "right" or empty, and Parts only checks it for Hips and Spine bones.
    /// </summary>
    private sealed class Part { internal string Model; internal string Bone; internal string Side = ""; }
    private sealed class Kit
    {
      /// <summary>
      /// Lower-case tag matched against MP_KITS1201. It must prefix every kit gear Id, and it
      /// starts every reported key and photo name for the kit.
      /// </summary>
      internal string Tag;
      internal string Creator;
      /// <summary>
      /// Kit items given and equipped together; if any one cannot be given, One stops the kit after
      /// the vanilla pictures.
      /// </summary>
      internal string[] Wear;
      /// <summary>
      /// Vanilla item names equipped first for comparison, and later dressed onto the armour stand
      /// in Pair.
      /// </summary>
      internal string[] Vanilla;
      internal string Weapon;
      /// <summary>
      /// Legend Id that the given Weapon item must report through SupporterLegendaries.Of.
      /// </summary>
      internal string WeaponId;
      internal string VanillaWeapon;
      /// <summary>
      /// "bow" switches Draw to the bow branch, keeps the weapon off the stand, and skips the
      /// weapon and hero shots in Pair and Hours. Any other value takes the melee path.
      /// </summary>
      internal string Draw = "swing";
      /// <summary>
      /// When true the kit is staged at noon on levelled meadow and gets the pair, night and dusk,
      /// near, steel and facing work. Otherwise it is photographed at dusk near SunSpot.
      /// </summary>
      internal bool Noon;
      internal Part[] Parts;
    }
    /// <summary>
    /// Shorthand used by the Kits table and FromZero to build a Part.
    /// </summary>
    private static Part P(string model, string bone, string side = "") =>
      new Part { Model = model, Bone = bone, Side = side };

    /// <summary>
    /// Run order of the suite. FromZero also copies the daldaza entry from here by tag.
    /// </summary>
    private static readonly Kit[] Kits =
    {
      new Kit { Tag = "zendarex", Creator = "ZendaRex",
        Wear = new[] { "MP_Vault_Helm15", "MP_Vault_Chest15", "MP_Vault_Legs15", "MP_Vault_Cape15" },
        Vanilla = new[] { "HelmetRootCrown", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeWolf" },
        Weapon = "MP_Legend_Slot15", WeaponId = "zendarex_drekahrid", VanillaWeapon = "MaceIron",
        Noon = true,
        Parts = new[] { P("MP_LegendModel_Zendarex_GlassesHelm", "Helmet"),
                        P("MP_LegendModel_Zendarex_Lion", "Spine2"),
                        P("MP_LegendModel_Zendarex_PauldronL", "LeftArm", "left"),
                        P("MP_LegendModel_Zendarex_PauldronR", "RightArm", "right"),
                        P("MP_LegendModel_Zendarex_KneeL", "LeftLeg", "left"),
                        P("MP_LegendModel_Zendarex_KneeR", "RightLeg", "right") } },
      new Kit { Tag = "talsatec", Creator = "talsatec",
        Wear = new[] { "MP_Vault_Helm14", "MP_Vault_Chest14", "MP_Vault_Legs14", "MP_Vault_Cape14" },
        Vanilla = new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh" },
        Weapon = "MP_Legend_Slot14", WeaponId = "talsatec_vardeldr", VanillaWeapon = "SpearWolfFang",
        Parts = new[] { P("MP_LegendModel_Talsatec_CrestHelm", "Helmet"),
                        P("MP_LegendModel_Talsatec_Cage", "Spine2"),
                        P("MP_LegendModel_Talsatec_PauldronL", "LeftArm", "left"),
                        P("MP_LegendModel_Talsatec_PauldronR", "RightArm", "right"),
                        P("MP_LegendModel_Talsatec_KneeL", "LeftLeg", "left"),
                        P("MP_LegendModel_Talsatec_KneeR", "RightLeg", "right") } },
      new Kit { Tag = "daldaza", Creator = "Daldaza",
        Wear = new[] { "MP_Vault_Helm11", "MP_Vault_Chest11", "MP_Vault_Legs11", "MP_Vault_Cape11" },
        Vanilla = new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "CapeAsh" },
        Weapon = "MP_Legend_Slot04", WeaponId = "daldaza_beinskeyti", VanillaWeapon = "BowFineWood", Draw = "bow",
        Parts = new[] { P("MP_LegendModel_Daldaza_HoodHelm", "Helmet"),
                        P("MP_LegendModel_Daldaza_Straps", "Spine2"),
                        P("MP_LegendModel_Daldaza_Quiver", "Spine2"),
                        P("MP_LegendModel_Daldaza_Clasp", "Spine2"),
                        P("MP_LegendModel_Daldaza_ShoulderL", "LeftArm", "left"),
                        P("MP_LegendModel_Daldaza_ShoulderR", "RightArm", "right"),
                        P("MP_LegendModel_Daldaza_ArmGuardL", "LeftForeArm", "left"),
                        P("MP_LegendModel_Daldaza_BracerR", "RightForeArm", "right"),
                        P("MP_LegendModel_Daldaza_PouchR", "RightForeArm", "right"),
                        P("MP_LegendModel_Daldaza_ShinL", "LeftLeg", "left"),
                        P("MP_LegendModel_Daldaza_ShinR", "RightLeg", "right"),
                        P("MP_LegendModel_Daldaza_Belt", "Hips"),
                        P("MP_LegendModel_Daldaza_Knife", "Hips"),
                        P("MP_LegendModel_Daldaza_PouchL", "Hips", "left"),
                        P("MP_LegendModel_Daldaza_PocketL", "LeftUpLeg", "left"),
                        P("MP_LegendModel_Daldaza_PocketR", "RightUpLeg", "right") } },
    };

    /// <summary>
    /// World point used as the dusk stage and as the centre of the meadow search that Open and
    /// Picks run for noon kits.
    /// </summary>
    private static readonly Vector3 SunSpot = new Vector3(420f, 39f, 303f);
    // Reflection into Valheim's own members, resolved once.
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Hair =
      SafeAccess.FieldRef<VisEquipment, GameObject>("m_hairItemInstance");
    /// <summary>
    /// Each of these reflection handles may be null, so every reader tests it before calling it.
    /// </summary>
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Beard =
      SafeAccess.FieldRef<VisEquipment, GameObject>("m_beardItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Helm =
      SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
    private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> Cape =
      SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
    /// <summary>
    /// Horse spawned by Ride. It is kept here so that Restore can remove one left behind when a
    /// ride is cut short.
    /// </summary>
    private static GameObject _horse;
    /// <summary>
    /// Set to true after the clutter amount changes so that the grass is built again with the new
    /// amount.
    /// </summary>
    private static readonly AccessTools.FieldRef<ClutterSystem, bool> Rebuild =
      SafeAccess.FieldRef<ClutterSystem, bool>("m_forceRebuild");
    /// <summary>
    /// The player's own hair and beard, read on the first Groom. Null means nothing has been
    /// recorded yet.
    /// </summary>
    private static string _hair, _beard;
    /// <summary>
    /// Clutter amount before NoGrass first zeroed it. A negative value means not recorded, so later
    /// calls keep the first value.
    /// </summary>
    private static float _grass = -1f;
    /// <summary>
    /// White-winter setting before Green first forced it off: -1 not recorded, 0 off, 1 on.
    /// </summary>
    private static int _winter = -1;
    /// <summary>
    /// Armour stand from Pair. One removes it after Hours, and Restore removes any that is left.
    /// </summary>
    private static GameObject _stand;
    /// <summary>
    /// Centre of the ground Open levelled. Home returns noon kits here after walking and running,
    /// and a zero vector means no stage, so Home does nothing.
    /// </summary>
    private static Vector3 _stage;

    // No background event may enter a test place. Changes are recorded once and put back
    // when the run ends.
    private static readonly string[][] Quiet =
    {
      new[] { "0 - Features", "Hallow Hunt" },
      new[] { "0 - Features", "Hallow night" },
      new[] { "6 - World", "Hallow night always" },
    };
    /// <summary>
    /// Maps "section|name" to the setting's value before the first Hush. Only the first value per
    /// key is kept, so the Hush repeated in Hours cannot store the forced false as the original.
    /// </summary>
    private static Dictionary<string, object> _quiet;
    /// <summary>
    /// Renderers the stand had before it was dressed. Paired leaves these out so that only the
    /// vanilla items are metered.
    /// </summary>
    private static readonly HashSet<Renderer> _bare = new HashSet<Renderer>();
    /// <summary>
    /// Stand prefabs tried in order. Pair keeps the first one PilotKit.Spawn returns.
    /// </summary>
    private static readonly string[] Stands = { "ArmorStand_Male", "ArmorStand", "ArmorStand_Female" };

    internal static void Register()
    {
      // Suite is stored, not run; TestPilot starts it later under the key S.
      TestPilot.Suites[S] = Suite;
    }

    /// <summary>
    /// Runs each selected kit as its own check, then one Restore check. The grass is cleared and
    /// the world given three seconds before the first kit.
    /// </summary>
    private static IEnumerator Suite(TestPilot t)
    {
      // Detailed logging is switched on for the whole run.
      if (Plugin.DetailedLog != null) Plugin.DetailedLog.Value = true;
      string wanted = Environment.GetEnvironmentVariable("MP_KITS1201") ?? "";
      // Tags are trimmed and lower-cased before matching. Kit tags are all lower case, so
      // "ZendaRex" also selects zendarex. An empty or unset variable runs every kit.
      var only = new HashSet<string>(wanted.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(x => x.Trim().ToLowerInvariant()));
      NoGrass();
      yield return new WaitForSeconds(3f);
      foreach (var one in Kits)
      {
        // With a non-empty filter, a kit whose tag is not listed is skipped. Restore still runs
        // even when every kit was filtered out.
        if (only.Count > 0 && !only.Contains(one.Tag)) continue;
        yield return t.Run(S, one.Creator + "'s kit worn beside the vanilla set it is built on: parts on their bones, hair, cape, pictures at golden hour",
          c => One(c, one), 420f);
      }
      yield return t.Run(S, "put the character back", c => Restore(c), 30f);
    }

    /// <summary>
    /// On land, god mode, empty hands and bag, clear weather, noon or dusk, a quiet and
    /// tidy place, and the same hair for every character.
    /// </summary>
    private static IEnumerator Ready(TestPilot.Check c, bool noon = false)
    {
      // Landing comes first so that the later clearing and grooming act at the player's final
      // place.
      yield return PilotDev5.OnLand(c);
      Player p = PilotKit.Me;
      p.SetGodMode(true);
      // Hands and bag are emptied so that only the items each step gives are worn.
      p.UnequipAllItems();
      PilotKit.ClearBag();
      if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
      PilotSoak.Golden();
      // Noon kits get the Noon time and dusk kits the Dusk time; the forced Clear environment
      // keeps weather out of the photographs.
      if (EnvMan.instance != null) EnvMan.instance.m_debugTime = noon ? Noon : Dusk;
      if (noon)
      {
        // Noon kits turn white winters off and search for open meadow, while dusk kits are only
        // moved next to SunSpot.
        Green();
        yield return Open(c, p);
      }
      else
      {
        yield return PilotDev5.TeleportNear(SunSpot, c);
      }
      // The event settings are quieted and the surroundings tidied after the move, because they
      // act around the new position: graves and objects within 30 m, growth within 20 m.
      Hush(c);
      Graves(c, p.transform.position, 30f);
      PilotDev5.ClearAround(p.transform.position, 30f, p);
      PilotDev5.ClearGrowth(p.transform.position, 20f);
      // Called again after the move. The recorded grass amount stays the first one, because _grass
      // is only written while it is negative.
      NoGrass();
      Groom(p);
      yield return new WaitForSeconds(1.5f);
      // The time is printed with invariant culture to three decimals, for example "0.695", or "?"
      // when there is no EnvMan.
      c.Put("time_of_day", EnvMan.instance != null
        ? EnvMan.instance.m_debugTime.ToString("0.000", CultureInfo.InvariantCulture) : "?");
      c.Put("stand_at", p.transform.position.ToString("F1"));
      c.Put("stand_biome", Heightmap.FindBiome(p.transform.position).ToString());
      c.Put("white_winter", WhiteWinter.Active);
    }

    /// <summary>
    /// Turns the Hallow events off, records what they were, and stops any event already running.
    /// </summary>
    private static void Hush(TestPilot.Check c)
    {
      var settings = Plugin.Settings;
      var turned = new List<string>();
      foreach (var def in Quiet)
      {
        // Settings are looked up by section and name, which are the first and second strings of
        // each Quiet row.
        var key = new BepInEx.Configuration.ConfigDefinition(def[0], def[1]);
        // Rows missing from the settings are skipped and do not appear in the "hush" report.
        if (settings != null && settings.ContainsKey(key))
        {
          if (_quiet == null) _quiet = new Dictionary<string, object>();
          // The original value is stored only the first time, under "section|name", for example "0
          // - Features|Hallow Hunt".
          if (!_quiet.ContainsKey(def[0] + "|" + def[1])) _quiet[def[0] + "|" + def[1]] = settings[key].BoxedValue;
          PilotKit.Cfg(def[0], def[1], false);
          turned.Add(def[1] + "=off");
        }
      }
      // An event already running does not stop with a config change.
      var timed = RandEventSystem.instance != null && RandEventSystem.instance.GetCurrentRandomEvent() != null;
      if (RandEventSystem.instance != null) RandEventSystem.instance.ResetRandomEvent();
      c.Put("hush", string.Join(", ", turned.ToArray()) + (timed ? ", event stopped" : ", no event"));
    }

    /// <summary>
    /// Writes each recorded setting back through PilotKit.Cfg and clears the record, so a later
    /// Hush records fresh. It does nothing when Hush never recorded anything.
    /// </summary>
    private static void Loud()
    {
      if (_quiet == null) return;
      foreach (var kv in _quiet)
      {
        var parts = kv.Key.Split('|');
        PilotKit.Cfg(parts[0], parts[1], kv.Value);
      }
      _quiet = null;
    }

    // The valley is forced back to green for every kit and the setting restored when the run
    // ends, so players keep the option and the test is read on the ground.
    private static void Green()
    {
      // Records the setting only on the first call: 0 when WhiteWinter.Enabled is missing or
      // false, 1 when it is true.
      if (_winter < 0) _winter = WhiteWinter.Enabled == null || !WhiteWinter.Enabled.Value ? 0 : 1;
      // The config value, the Force flag and the tint are all turned off, so the valley is green
      // in the pictures.
      PilotKit.Cfg("6 - World", "White winters", false);
      WhiteWinter.Force = false;
      WhiteWinter.Tint(false);
    }

    /// <summary>
    /// Sets grass clutter to zero and asks for a rebuild. It returns quietly when there is no
    /// ClutterSystem, and then nothing is recorded.
    /// </summary>
    private static void NoGrass()
    {
      var cs = ClutterSystem.instance;
      if (cs == null) return;
      if (_grass < 0f) _grass = cs.m_amountScale;
      cs.m_amountScale = 0f;
      if (Rebuild != null) Rebuild(cs) = true;
    }

    /// <summary>
    /// The same hair and beard for every character; the player's own are set back afterwards.
    /// </summary>
    private static void Groom(Player p)
    {
      // The hair and beard names are private fields, so they are read through Traverse.
      var pv = Traverse.Create(p);
      if (_hair == null)
      {
        // A missing name becomes an empty string, so _hair is non-null after the first call and
        // the originals are never overwritten.
        _hair = pv.Field("m_hairItem").GetValue<string>() ?? "";
        _beard = pv.Field("m_beardItem").GetValue<string>() ?? "";
      }
      // Every kit is photographed with the same Hair11 and Beard9, so hair differences come only
      // from what the helmet hides.
      p.SetHair("Hair11");
      p.SetBeard("Beard9");
    }

    /// <summary>
    /// The level direction of the sun, or the player's own facing when there is none.
    /// </summary>
    private static Vector3 Sun(Player p)
    {
      Vector3 s = PilotKitMeter.SunWay();
      s.y = 0f;
      // A level vector with squared length below 0.001 (shorter than about 0.03) counts as no sun
      // direction. For example, a sun way of (0.1, -0.99, 0) flattens to (0.1, 0, 0), whose
      // squared length 0.01 passes, so the result is (1, 0, 0).
      return s.sqrMagnitude > 0.001f ? s.normalized : p.transform.forward;
    }

    /// <summary>
    /// Puts the wearer a pace off the saddle, on the ground, facing the seat.
    /// </summary>
    private static void Beside(Player p, Sadle saddle)
    {
      Transform at = saddle != null ? saddle.m_attachPoint : null;
      // Without a saddle or attach point the player is left where they are.
      if (at == null) return;
      // The horse's right side is taken from the root and flattened; it falls back to world right
      // when the root is tilted straight up.
      Vector3 side = saddle.transform.root.right;
      side.y = 0f;
      side = side.sqrMagnitude > 0.001f ? side.normalized : Vector3.right;
      // 0.9 m off the attach point toward the horse's left, then dropped onto solid ground when
      // ZoneSystem finds a height.
      Vector3 at2 = at.position - side * 0.9f;
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at2, out var g, 1000)) at2.y = g;
      p.transform.position = at2;
      var rb = p.GetComponent<Rigidbody>();
      // The rigidbody is moved as well and its velocity cleared, so the new position holds on the
      // next physics step.
      if (rb != null) { rb.position = at2; rb.velocity = Vector3.zero; }
      // The player faces the seat from the new spot before Ride asks to mount.
      Face(p, at.position - at2);
    }

    /// <summary>
    /// Pieces that hide their wisp show it for two shots, then hide it again.
    /// </summary>
    private static IEnumerator WithWisp(TestPilot.Check c, Kit kit, Player p, string when)
    {
      c.Put(kit.Tag + "_" + when + "_wisp_before", Wisping(p) ? "wisp on" : "no wisp");
      var legends = new List<Legend>();
      var gears = new List<Gear>();
      foreach (var item in p.GetInventory().GetEquippedItems())
      {
        var l = SupporterLegendaries.Of(item);
        if (l != null && l.NoWisp) { l.NoWisp = false; legends.Add(l); }
        var g = VaultGear.GearOf(item);
        if (g != null && g.NoWisp) { g.NoWisp = false; gears.Add(g); }
      }
      c.Put(kit.Tag + "_" + when + "_wisp_quiet_pieces", (legends.Count + gears.Count).ToString(CultureInfo.InvariantCulture));
      // The worn aura is worked out again after the flags change, and again after they are
      // restored.
      RarityAura.Worn(p, p.GetComponent<VisEquipment>());
      yield return new WaitForSeconds(1.5f);
      c.Put(kit.Tag + "_" + when + "_wisp_with", Wisping(p) ? "wisp on" : "no wisp");
      yield return Shot(c, kit.Tag + "_" + when + "_three_wisp", p, 35f, 2.6f, 0.2f, 1f);
      yield return Shot(c, kit.Tag + "_" + when + "_high_wisp", p, 35f, 3.2f, 1.6f, 0.8f);
      // Only pieces that had NoWisp set get it back, so pieces that already showed a wisp are left
      // alone.
      foreach (var l in legends) l.NoWisp = true;
      foreach (var g in gears) g.NoWisp = true;
      RarityAura.Worn(p, p.GetComponent<VisEquipment>());
      yield return new WaitForSeconds(0.5f);
      c.Put(kit.Tag + "_" + when + "_wisp_after", Wisping(p) ? "wisp on" : "no wisp");
    }

    /// <summary>
    /// True when a transform named MP_RarityWornWisp directly under the player exists and is active
    /// in the hierarchy.
    /// </summary>
    private static bool Wisping(Player p)
    {
      var t = p.transform.Find("MP_RarityWornWisp");
      return t != null && t.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Tombstones near the test place are reported and removed before the photographs.
    /// </summary>
    private static void Graves(TestPilot.Check c, Vector3 at, float reach)
    {
      var removed = new List<string>();
      foreach (var g in UnityEngine.Object.FindObjectsOfType<TombStone>())
      {
        // Only graves within reach metres of the given point are handled; destroyed ones are
        // skipped.
        if (g == null || Vector3.Distance(g.transform.position, at) > reach) continue;
        var v = g.GetComponent<ZNetView>();
        var z = v != null && v.IsValid() ? v.GetZDO() : null;
        // The time of death is read from the ZDO. A missing view, an invalid view or a zero value
        // give "time unknown".
        var died = z != null ? z.GetLong(ZDOVars.s_timeOfDeath, 0L) : 0L;
        var when = died > 0 && ZNet.instance != null
          ? TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - died).TotalHours.ToString("0.0", CultureInfo.InvariantCulture) + " world hours ago"
          : "time unknown";
        removed.Add(g.GetOwnerName() + " at " + g.transform.position.ToString("F0") + ", died " + when);
        // The grave is described before it is removed, so the report keeps its owner and position.
        PilotKit.Remove(g.gameObject);
      }
      c.Put("graves_removed", removed.Count > 0 ? string.Join(" | ", removed.ToArray()) : "none");
    }

    /// <summary>
    /// Finds open, flat meadow near the sun spot. When no spot is fully open, the best one
    /// found is levelled.
    /// </summary>
    private static IEnumerator Open(TestPilot.Check c, Player p)
    {
      // Up to six candidate spots near SunSpot, tried in order of flatness.
      var picks = Picks(SunSpot, 6);
      c.Put("ground_candidates", picks.Count.ToString(CultureInfo.InvariantCulture));
      Vector3 best = SunSpot;
      float bestScore = float.MaxValue;
      string bestSaid = "none";
      for (int i = 0; i < picks.Count; i++)
      {
        yield return PilotDev5.TeleportNear(picks[i], c);
        yield return new WaitForSeconds(1.5f);
        var at = p.transform.position;
        // Flatness is the height spread over 12 samples on each ring at 3, 6, 9 and 12 m. The drop
        // is the largest height difference from the centre over 24 samples on each ring at 15, 20
        // and 25 m. Both are measured on the built terrain.
        float flat = Ring(at, new[] { 3f, 6f, 9f, 12f }, 12, out _, true);
        Ring(at, new[] { 15f, 20f, 25f }, 24, out float drop, true);
        string why = "at " + at.ToString("F0")
          + ": flat " + flat.ToString("0.00", CultureInfo.InvariantCulture) + " m over 12 m, steepest drop "
          + drop.ToString("0.00", CultureInfo.InvariantCulture) + " m within 25 m";
        c.Put("ground_try_" + i, why);
        // Score used to rank the tries: a spot with 0.5 m spread and a 3 m drop scores 0.5 + 0.6 =
        // 1.1, and lower is better.
        float score = flat + drop * 0.2f;
        if (score < bestScore) { bestScore = score; best = at; bestSaid = why; }
        // The first spot with no more than 0.3 m spread and 2 m drop is used as it is. Open
        // returns there and levels nothing.
        if (flat <= 0.3f && drop <= 2f) { c.Put("ground", "open: " + why); yield break; }
      }
      // No fully open spot anywhere near, so the best one found is levelled.
      if (Vector3.Distance(p.transform.position, best) > 1f)
      {
        yield return PilotDev5.TeleportNear(best, c);
        yield return new WaitForSeconds(1.5f);
      }
      c.Put("ground", "best found, not fully open: " + bestSaid);
      c.Note("no spot met flat 0.3 m over 12 m with no drop over 2 m within 25 m; used the best one");
      var stage = p.transform.position;
      _stage = stage;
      // Ground within 14 m of the stage is levelled to the player's own height, and the number of
      // terrain operations is reported.
      int changed = PilotKit.LevelGround(stage, 14f, stage.y);
      // The flatness has to be measured after the ground is rebuilt.
      yield return PilotKit.GroundRebuilt();
      PilotDev5.ClearGrowth(stage, 20f);
      yield return new WaitForSeconds(1f);
      // The flatness is measured again around the player on the rebuilt ground, so the report
      // shows whether levelling worked.
      float after = Ring(p.transform.position, new[] { 3f, 6f, 9f, 12f }, 12, out _, true);
      c.Put("ground_levelled", changed.ToString() + " terrain op(s) over 28 m at " + stage.ToString("F0")
        + ", flat " + after.ToString("0.00", CultureInfo.InvariantCulture) + " m over 12 m after");
    }

    /// <summary>
    /// Candidate stages drawn from the world generator: meadows above the shore, ranked by
    /// flatness and kept at least 60 m apart.
    /// </summary>
    private static List<Vector3> Picks(Vector3 near, int most)
    {
      var keep = new List<KeyValuePair<float, Vector3>>();
      var gen = WorldGenerator.instance;
      // Without a world generator there is nothing to sample, so the only candidate is the given
      // point.
      if (gen == null) return new List<Vector3> { near };
      // The water level falls back to 30 when there is no ZoneSystem.
      float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
      // The search widens from 300 m to 1200 m to 3000 m, with 1500 random samples at each reach,
      // until enough spots are kept.
      foreach (float reach in new[] { 300f, 1200f, 3000f })
      {
        for (int i = 0; i < 1500; i++)
        {
          // Each sample lies on a random bearing, 30 m to reach metres from the centre.
          var at = near + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
            * Vector3.forward * UnityEngine.Random.Range(30f, reach);
          if (gen.GetBiome(at) != Heightmap.Biome.Meadows) continue;
          at.y = gen.GetHeight(at.x, at.z);
          if (at.y < sea + 3f) continue; // shallows
          // A cheap check on 8 samples at 6 and 12 m throws out spots with more than 1 m spread
          // before the full rings are measured.
          if (Ring(at, new[] { 6f, 12f }, 8, out _, false) > 1f) continue;
          float flat = Ring(at, new[] { 3f, 6f, 9f, 12f }, 12, out _, false);
          Ring(at, new[] { 15f, 20f, 25f }, 24, out float drop, false);
          // Spots with a drop over 3 m are not kept. The ranking key is the same
          // flat-plus-fifth-of-drop score that Open uses.
          if (drop <= 3f) keep.Add(new KeyValuePair<float, Vector3>(flat + drop * 0.2f, at));
        }
        // When at least twice the wanted count has been kept, no wider reach is sampled.
        if (keep.Count >= most * 2) break;
      }
      keep.Sort((a, b) => a.Key.CompareTo(b.Key));
      var made = new List<Vector3>();
      foreach (var one in keep)
      {
        if (made.Count >= most) break;
        // Spots are taken best first, and one is skipped if it lies within 60 m of a spot already
        // taken, so the tries are spread out.
        if (made.All(q => Vector3.Distance(q, one.Value) > 60f)) made.Add(one.Value);
      }
      // When nothing qualifies, PilotDev5.FlatLand supplies one spot, so the list is never empty.
      if (made.Count == 0) made.Add(PilotDev5.FlatLand(near));
      return made;
    }

    /// <summary>
    /// Height spread over the sample rings, with the steepest drop from the centre.
    /// </summary>
    private static float Ring(Vector3 centre, float[] radii, int steps, out float drop, bool real)
    {
      // Measured on the built terrain when asked for, otherwise on the world generator's heights.
      float at0 = Height(centre, real, centre.y);
      // The centre's own height seeds the low and high, so it counts toward the spread.
      float lo = at0, hi = at0; drop = 0f;
      foreach (float r in radii)
        for (int i = 0; i < steps; i++)
        {
          // Samples go round each radius at even angles; with 8 steps they fall every 45 degrees.
          // Built-terrain samples without a height fall back to 50 m below the centre, which makes
          // the spot look steep.
          float y = Height(centre + Quaternion.Euler(0f, 360f * i / steps, 0f) * Vector3.forward * r,
            real, at0 - 50f);
          lo = Mathf.Min(lo, y); hi = Mathf.Max(hi, y); drop = Mathf.Max(drop, Mathf.Abs(y - at0));
        }
      // Returns the highest minus the lowest height seen, while drop carries the largest
      // difference from the centre.
      return hi - lo;
    }

    /// <summary>
    /// With real set, reads the built heightmap and uses fallback where none is found; otherwise it
    /// asks the world generator, which ignores fallback.
    /// </summary>
    private static float Height(Vector3 at, bool real, float fallback)
    {
      if (real) return Heightmap.GetHeight(at, out float h) ? h : fallback;
      return WorldGenerator.instance.GetHeight(at.x, at.z);
    }

    // Every coal renderer is reported: its materials, emission and property block, and the
    // lantern motes' material and size.
    private static void Coals(TestPilot.Check c, Kit kit, Player p)
    {
      // One property block is reused for each renderer read below.
      var mpb = new MaterialPropertyBlock();
      int i = 0;
      foreach (var r in p.GetComponentsInChildren<Renderer>(true))
      {
        string obj = r.gameObject.name;
        string par = r.transform.parent != null ? r.transform.parent.name : "";
        // A renderer counts as a coal renderer when its own name or its parent's name contains
        // Pauldron, Lion or Knee. Inactive renderers are included.
        if (!(obj + "|" + par).Contains("Pauldron") && !(obj + "|" + par).Contains("Lion")
            && !(obj + "|" + par).Contains("Knee")) continue;
        var detail = new StringBuilder();
        detail.Append(par).Append('/').Append(obj).Append(" on ").Append(r.enabled)
          .Append(" act ").Append(r.gameObject.activeInHierarchy).Append(" layer ").Append(r.gameObject.layer);
        foreach (var m in r.sharedMaterials)
        {
          // Empty material slots are written as "null", so slot positions stay readable in the
          // line.
          if (m == null) { detail.Append(" | null"); continue; }
          var map = m.HasProperty("_EmissionMap") ? m.GetTexture("_EmissionMap") : null;
          detail.Append(" | ").Append(m.name)
            .Append(" shader ").Append(m.shader != null ? m.shader.name : "none")
            .Append(" keys ").Append(string.Join(",", m.shaderKeywords))
            .Append(" emit ").Append(m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor").ToString("F2") : "none")
            .Append(" map ").Append(map != null ? map.name + " " + map.width + "x" + map.height : "none")
            .Append(" gi ").Append(m.globalIlluminationFlags);
        }
        detail.Append(" | block ").Append(r.HasPropertyBlock());
        // The per-renderer block is reported apart from the material, since it can override the
        // emission colour or map.
        if (r.HasPropertyBlock())
        {
          r.GetPropertyBlock(mpb);
          detail.Append(" emit ")
            .Append(mpb.HasColor("_EmissionColor") ? mpb.GetColor("_EmissionColor").ToString("F2") : "unset")
            .Append(" map ").Append(mpb.HasTexture("_EmissionMap") ? "set" : "unset");
        }
        c.Put(kit.Tag + "_coal_" + i, detail.ToString());
        i++;
      }
      c.Put(kit.Tag + "_coal_renderers", i.ToString(CultureInfo.InvariantCulture));
      int w = 0;
      foreach (var pr in p.GetComponentsInChildren<ParticleSystemRenderer>(true))
      {
        // At most three emitters named MP_LanternPuffs are reported, numbered from 0.
        if (pr.gameObject.name != "MP_LanternPuffs" || w >= 3) continue;
        var mat = pr.sharedMaterial;
        var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
        c.Put(kit.Tag + "_mote_" + w,
          (pr.transform.parent != null ? pr.transform.parent.name : "") + " | " + (mat != null ? mat.name : "none")
          + " shader " + (mat != null && mat.shader != null ? mat.shader.name : "none")
          + " tex " + (tex != null ? tex.name + " " + tex.width : "none")
          + " size " + pr.GetComponent<ParticleSystem>().main.startSize.constantMax.ToString("F3", CultureInfo.InvariantCulture));
        w++;
      }
    }

    /// <summary>
    /// Turns the player toward way, points the aim the same way and stops any slide. Callers then
    /// wait briefly before taking shots.
    /// </summary>
    private static void Face(Player p, Vector3 way)
    {
      PilotDev5.Face(p, p.transform.position + way);
      PilotKit.Aim(way);
      var rigid = p.GetComponent<Rigidbody>();
      if (rigid != null) rigid.velocity = Vector3.zero;
    }

    /// <summary>
    /// Prefixes every photo name with "k1201_" and passes a fresh Taken along with far, up and lift
    /// to PilotKitMeter.Shot.
    /// </summary>
    private static IEnumerator Shot(TestPilot.Check c, string name, Player p,
      float turn, float far = 2.6f, float up = 0.2f, float lift = 1f)
    {
      yield return PilotKitMeter.Shot(c, "k1201_" + name, p, turn, new PilotKitMeter.Taken(), far, up, lift, true);
    }

    /// <summary>
    /// Five angles: three-quarter, front and side with the player facing the sun, then back and
    /// three-quarter back with the player facing away. The player ends facing the sun again.
    /// </summary>
    private static IEnumerator Views(TestPilot.Check c, Kit kit, Player p, string who)
    {
      Vector3 way = Sun(p);
      Face(p, way);
      yield return new WaitForSeconds(0.5f);
      yield return Shot(c, kit.Tag + "_" + who + "_three", p, 35f);
      yield return Shot(c, kit.Tag + "_" + who + "_front", p, 0f);
      yield return Shot(c, kit.Tag + "_" + who + "_side", p, 90f);
      // The player turns round for the back shots instead of only moving the camera, so the back
      // is in the same light as the front.
      Face(p, -way);
      yield return new WaitForSeconds(0.5f);
      yield return Shot(c, kit.Tag + "_" + who + "_back", p, 180f);
      yield return Shot(c, kit.Tag + "_" + who + "_three_back", p, 145f);
      Face(p, way);
      yield return new WaitForSeconds(0.3f);
    }

    /// <summary>
    /// Close shots of head, chest, arms, hands, hips, legs and cape, about a metre off.
    /// </summary>
    private static IEnumerator Close(TestPilot.Check c, Kit kit, Player p)
    {
      // Noon kits first get the near-distance and eye-point head shots.
      if (kit.Noon) yield return Near(c, kit, p);
      yield return Shot(c, kit.Tag + "_close_head", p, 25f, 0.9f, 0.1f, 1.62f);
      yield return Shot(c, kit.Tag + "_close_head_side", p, 80f, 0.9f, 0.1f, 1.62f);
      yield return Shot(c, kit.Tag + "_close_chest", p, 20f, 1.1f, 0.1f, 1.3f);
      yield return Shot(c, kit.Tag + "_close_right_arm", p, -70f, 1f, 0.05f, 1.15f);
      yield return Shot(c, kit.Tag + "_close_left_arm", p, 70f, 1f, 0.05f, 1.15f);
      yield return Shot(c, kit.Tag + "_close_hands", p, 0f, 1.2f, 0f, 1f);
      yield return Shot(c, kit.Tag + "_close_hips_right", p, 100f, 1.1f, 0.05f, 0.95f);
      yield return Shot(c, kit.Tag + "_close_hips_back", p, 180f, 1.1f, 0.05f, 0.95f);
      yield return Shot(c, kit.Tag + "_close_hips_left", p, -100f, 1.1f, 0.05f, 0.95f);
      yield return Shot(c, kit.Tag + "_close_legs", p, 30f, 1.3f, -0.1f, 0.5f);
      yield return Shot(c, kit.Tag + "_close_cape", p, 160f, 1.6f, 0f, 0.9f);
      // Noon kits end with the pauldron steel probe.
      if (kit.Noon) yield return Steel(c, kit, p);
    }

    /// <summary>
    /// The pauldron is photographed as it is, and again with its game materials set to vanilla
    /// steel values. The cull, cape and shadow settings are reported.
    /// </summary>
    private static IEnumerator Steel(TestPilot.Check c, Kit kit, Player p)
    {
      yield return Shot(c, kit.Tag + "_close_pauldron", p, -70f, 1.1f, 0.1f, 1.45f);
      var report = new List<string>();
      // Every renderer material whose name ends in "_Game" is listed with its _Cull value, or
      // "none"; a name and material pair is listed once.
      foreach (var r in p.GetComponentsInChildren<Renderer>())
        foreach (var m in r.sharedMaterials)
          if (m != null && m.name.EndsWith("_Game", StringComparison.Ordinal))
          {
            var line = r.name + ":" + m.name + " _Cull=" + (m.HasProperty("_Cull") ? m.GetFloat("_Cull").ToString("0", CultureInfo.InvariantCulture) : "none");
            if (!report.Contains(line)) report.Add(line);
          }
      c.Put(kit.Tag + "_game_cull", string.Join(" | ", report.ToArray()));
      var capeMats = new List<string>();
      foreach (var m in PilotKitMeter.CapeMaterials(p))
        if (m != null) capeMats.Add(m.name + " shader=" + (m.shader != null ? m.shader.name : "-")
          + " _Cull=" + (m.HasProperty("_Cull") ? m.GetFloat("_Cull").ToString("0", CultureInfo.InvariantCulture) : "none"));
      c.Put(kit.Tag + "_cape_cull", string.Join(" | ", capeMats.ToArray()));
      // The sun light's shadow settings and the quality shadow settings are written on one line,
      // or "no sun light".
      var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
      c.Put(kit.Tag + "_shadow_settings", sun != null
        ? "sun shadowBias " + sun.shadowBias.ToString("0.000", CultureInfo.InvariantCulture)
          + ", shadowNormalBias " + sun.shadowNormalBias.ToString("0.000", CultureInfo.InvariantCulture)
          + ", shadowNearPlane " + sun.shadowNearPlane.ToString("0.00", CultureInfo.InvariantCulture)
          + ", shadows " + sun.shadows
          + ", light resolution " + sun.shadowResolution + ", custom resolution " + sun.shadowCustomResolution
          + ", quality resolution " + QualitySettings.shadowResolution
          + ", shadowDistance " + QualitySettings.shadowDistance.ToString("0", CultureInfo.InvariantCulture)
          + ", shadowCascades " + QualitySettings.shadowCascades
          + ", shadowProjection " + QualitySettings.shadowProjection
        : "no sun light");
      // Old values are stored by index next to each material, and each material is taken once, so
      // the restore loop matches them up.
      var mats = new List<Material>();
      var old = new List<Vector2>();
      foreach (var r in p.GetComponentsInChildren<Renderer>())
        foreach (var m in r.sharedMaterials)
          if (m != null && !mats.Contains(m) && m.name.EndsWith("_Game", StringComparison.Ordinal)
            && m.HasProperty("_Metallic") && m.HasProperty("_MetalGloss"))
          {
            mats.Add(m);
            old.Add(new Vector2(m.GetFloat("_Metallic"), m.GetFloat("_MetalGloss")));
            // These are shared materials, so the change reaches every renderer using them until
            // the values are put back after the metal shot.
            m.SetFloat("_Metallic", 1f);     // helmet_iron_mat
            m.SetFloat("_MetalGloss", 0.6f);
          }
      c.Put(kit.Tag + "_steel_probe", mats.Count + " game material(s) set to _Metallic 1, _MetalGloss 0.6 like helmet_iron_mat: "
        + string.Join(", ", mats.Select(m => m.name).ToArray()));
      yield return new WaitForSeconds(0.3f);
      yield return Shot(c, kit.Tag + "_close_pauldron_metal", p, -70f, 1.1f, 0.1f, 1.45f);
      // The stored _Metallic and _MetalGloss values go back in the same order they were read.
      for (int i = 0; i < mats.Count; i++)
      {
        mats[i].SetFloat("_Metallic", old[i].x);
        mats[i].SetFloat("_MetalGloss", old[i].y);
      }
    }

    /// <summary>
    /// The vanilla set comes first, then the kit with its parts and weapon, followed by every
    /// photograph.
    /// </summary>
    private static IEnumerator One(TestPilot.Check c, Kit kit)
    {
      // Ready runs inside the kit's own check, so every kit is staged again from an empty
      // inventory.
      yield return Ready(c, kit.Noon);
      Player p = PilotKit.Me;
      var vanilla = new List<ItemDrop.ItemData>();
      foreach (var id in kit.Vanilla)
      {
        var it = PilotKit.Give(id);
        // A vanilla item that cannot be given fails that line and is skipped; the remaining items
        // are still worn.
        if (!c.Expect(it != null, kit.Tag + ": no vanilla " + id)) continue;
        p.EquipItem(it);
        vanilla.Add(it);
      }
      // The vanilla weapon is optional and is not asserted.
      var weapon = PilotKit.Give(kit.VanillaWeapon);
      if (weapon != null) p.EquipItem(weapon);
      yield return new WaitForSeconds(1.5f);
      Hairs(c, kit, p, "vanilla");
      if (kit.Noon)
      {
        PilotKitLook.Dump(kit.Tag + "_vanilla", p);
        Facing(c, kit.Tag + "_vanilla", p);
      }
      yield return Views(c, kit, p, "vanilla");
      // The vanilla set is removed and the bag emptied before the kit, so the checks below see
      // only kit pieces.
      p.UnequipAllItems();
      PilotKit.ClearBag();
      yield return new WaitForSeconds(0.8f);
      var worn = new List<ItemDrop.ItemData>();
      foreach (var id in kit.Wear)
      {
        var g = PilotKit.Give(id);
        if (!c.Expect(g != null, kit.Tag + ": could not give " + id + " (run with the kits pack in MP_VAULT_PACK)")) continue;
        // Growth is set to full and the piece woken before it is equipped.
        LegendGrowth.Set(g, 1f);
        LegendWaking.Wake(p, g);
        p.EquipItem(g);
        worn.Add(g);
      }
      // When any kit piece is missing, the kit stops here after the vanilla pictures, without part
      // checks or kit photographs.
      if (worn.Count < kit.Wear.Length) yield break;
      yield return new WaitForSeconds(2f);
      // The parts are checked two seconds after the pieces are equipped and before the weapon is
      // given.
      Parts(c, kit, p);
      var weapon2 = PilotKit.Give(kit.Weapon);
      if (c.Expect(weapon2 != null, kit.Tag + ": could not give " + kit.Weapon))
      {
        LegendGrowth.Set(weapon2, 1f);
        LegendWaking.Wake(p, weapon2);
        var leg = SupporterLegendaries.Of(weapon2);
        c.Put(kit.Tag + "_weapon_is", leg != null ? leg.Id : "no legend");
        // The weapon must be a legend whose Id equals the kit's WeaponId; the Id found is always
        // reported first.
        c.Expect(leg != null && leg.Id == kit.WeaponId, kit.Tag + ": " + kit.Weapon + " is not " + kit.WeaponId);
        p.EquipItem(weapon2);
      }
      yield return new WaitForSeconds(2f);
      foreach (var it in worn)
      {
        var g = VaultGear.GearOf(it);
        // Each worn piece's gear Id must start with the kit tag, for example "zendarex…".
        c.Expect(g != null && g.Id.StartsWith(kit.Tag, StringComparison.Ordinal),
          kit.Tag + ": " + it.m_shared.m_name + " is not this kit's gear");
      }
      Hairs(c, kit, p, "kit");
      PilotKitLook.Dump(kit.Tag, p);
      if (kit.Noon) Facing(c, kit.Tag + "_kit", p);
      yield return Views(c, kit, p, "kit");
      // Noon kits get the low shot, the stray renderer list, the pair with the vanilla stand, and
      // the night and dusk hours. The stand is removed once these are done.
      if (kit.Noon)
      {
        yield return Shot(c, kit.Tag + "_kit_low_left", p, -35f, 2.4f, -0.4f, 0.9f);
        Stray(c, kit.Tag + "_worn", p);
        yield return Pair(c, kit, p);
        yield return Hours(c, kit, p);
        if (_stand != null) { PilotKit.Remove(_stand); _stand = null; }
      }
      yield return Close(c, kit, p);
      // Only the daldaza kit has the rune glow, so only it is hit and measured.
      if (kit.Tag == "daldaza")
      {
        yield return Runes(c, p);
      }
      // Walk and Run each carry the player away, so Home brings noon kits back to the stage after
      // each. Draw then returns home itself for melee kits.
      yield return Walk(c, kit, p);
      yield return Home(kit, p);
      yield return Run(c, kit, p);
      yield return Home(kit, p);
      yield return Draw(c, kit, p);
      yield return Ride(c, kit, p);
      // Kit gear and the bag are cleared, so the next kit starts empty.
      p.UnequipAllItems();
      PilotKit.ClearBag();
      yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// A hit must make the runes clearly brighter than at rest. It must also be counted on the
    /// player's ZDO so that other players see it, and the runes must fade within five seconds.
    /// </summary>
    private static IEnumerator Runes(TestPilot.Check c, Player p)
    {
      // The hit counter lives on the player's ZDO under the stable hash of "mp_rune_hit".
      int hitKey = "mp_rune_hit".GetStableHashCode();
      var nview = p.GetComponent<ZNetView>();
      var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
      // -1 marks a missing ZDO. Then before and after are both -1, and the "shared with other
      // players" check fails.
      int before = zdo != null ? zdo.GetInt(hitKey) : -1;
      c.Put("runes_armed", RuneGlow.Armed);
      c.Put("runes_resting", RuneGlow.Resting(p).ToString("0.00", CultureInfo.InvariantCulture));
      // The runes must already glow above 0.05 at rest, and at least one rune material must be
      // armed.
      c.Expect(RuneGlow.Resting(p) > 0.05f, "daldaza: the runes do not glow at rest");
      c.Expect(RuneGlow.Armed > 0, "daldaza: no rune materials armed for hurt_glow");
      yield return Shot(c, "daldaza_runes_before", p, 20f, 1.4f, 0.1f, 1.2f);
      RuneGlow.Hit(p);
      yield return new WaitForSeconds(0.2f);
      c.Put("runes_lighting", RuneGlow.Lighting);
      c.Put("runes_lit_level", RuneGlow.Shown(p).ToString("0.00", CultureInfo.InvariantCulture));
      float rest = RuneGlow.Resting(p), lit = RuneGlow.Shown(p);
      // The lit level must be at least 1.9 times the rest level and at least 1 higher. At rest 1.2
      // it must reach 2.28; at rest 0.5 it must reach 1.5.
      c.Expect(lit >= rest * 1.9f && lit - rest >= 1f,
        "daldaza: the hit did not make the runes clearly brighter than at rest ("
        + rest.ToString("0.00", CultureInfo.InvariantCulture) + " to " + lit.ToString("0.00", CultureInfo.InvariantCulture) + ")");
      c.Expect(RuneGlow.Lighting > 0, "daldaza: a hit did not light the runes");
      int after = zdo != null ? zdo.GetInt(hitKey) : -1;
      c.Put("rune_hit_counter", before + " to " + after);
      // One hit must raise the counter by exactly one.
      c.Expect(after == before + 1, "daldaza: the hit was not shared with other players");
      yield return new WaitForSeconds(0.3f);
      yield return Shot(c, "daldaza_runes_lit", p, 20f, 1.4f, 0.1f, 1.2f);
      // After five more seconds nothing may still be lighting.
      yield return new WaitForSeconds(5f);
      c.Put("runes_lighting_after_5s", RuneGlow.Lighting);
      Plugin.Log.LogInfo("[MPTEST] runes armed " + RuneGlow.Armed + ", rest "
        + RuneGlow.Resting(p).ToString("0.00", CultureInfo.InvariantCulture) + ", counter "
        + before + " to " + after + ", still lit after 5 s " + RuneGlow.Lighting);
      c.Expect(RuneGlow.Lighting == 0, "daldaza: the runes were still lit 5 s after the hit");
      yield return Shot(c, "daldaza_runes_faded", p, 20f, 1.4f, 0.1f, 1.2f);
    }

    /// <summary>
    /// Reports which hair and beard are shown, what the helmet hides, and the helmet and cape
    /// materials.
    /// </summary>
    private static void Hairs(TestPilot.Check c, Kit kit, Player p, string who)
    {
      // Without VisEquipment nothing is reported.
      var vis = p.GetVisEquipment();
      if (vis == null) return;
      var hair = Hair != null ? Hair(vis) : null;
      var beard = Beard != null ? Beard(vis) : null;
      var helm = Helm != null ? Helm(vis) : null;
      // Hair and beard report the instance name only when it is active, otherwise "none", so
      // hiding by the helmet shows up here.
      c.Put(kit.Tag + "_" + who + "_hair", hair != null && hair.activeInHierarchy ? hair.name : "none");
      c.Put(kit.Tag + "_" + who + "_beard", beard != null && beard.activeInHierarchy ? beard.name : "none");
      // The hide flags come from the first equipped helmet; with no helmet these two lines are not
      // written.
      var helmet = p.GetInventory().GetEquippedItems()
        .FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet);
      if (helmet != null)
      {
        c.Put(kit.Tag + "_" + who + "_helm_hides_hair", helmet.m_shared.m_helmetHideHair.ToString());
        c.Put(kit.Tag + "_" + who + "_helm_hides_beard", helmet.m_shared.m_helmetHideBeard.ToString());
      }
      if (helm != null)
      {
        var rows = new List<string>();
        foreach (var r in helm.GetComponentsInChildren<Renderer>(true))
        {
          // Renderers under a BoneSeat and LOD renderers are skipped, so only the helmet's own
          // mesh is listed.
          if (r.GetComponentInParent<BoneSeat>() != null || r.name.Contains("_LOD")) continue;
          foreach (var m in r.sharedMaterials)
          {
            if (m == null) continue;
            var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
            // Each row is renderer, shader, main texture or "no map", cutoff if the shader has
            // one, and whether the renderer is on.
            rows.Add(r.name + ":" + m.shader.name + ":" + (tex != null ? tex.name : "no map")
              + (m.HasProperty("_Cutoff") ? ":cutoff " + m.GetFloat("_Cutoff").ToString("0.00", CultureInfo.InvariantCulture) : ":no cutoff")
              + ":" + (r.enabled ? "shown" : "off"));
          }
        }
        c.Put(kit.Tag + "_" + who + "_helm_materials", string.Join(" | ", rows.ToArray()));
      }
      var capes = Cape != null ? Cape(vis) : null;
      if (capes != null)
      {
        var rows = new List<string>();
        foreach (var go in capes)
        {
          if (go == null) continue;
          foreach (var r in go.GetComponentsInChildren<Renderer>(true))
          {
            // As with the helmet, renderers seated on bones are left out of the cape list.
            if (r.GetComponentInParent<BoneSeat>() != null) continue;
            foreach (var m in r.sharedMaterials)
            {
              if (m == null) continue;
              var tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
              rows.Add(r.name + ":" + m.shader.name + ":" + (tex != null ? tex.name : "no map")
                + (m.HasProperty("_Cutoff") ? ":cutoff " + m.GetFloat("_Cutoff").ToString("0.00", CultureInfo.InvariantCulture) : ":no cutoff")
                + ":bottom " + r.bounds.min.y.ToString("0.00", CultureInfo.InvariantCulture)
                + " of foot " + p.transform.position.y.ToString("0.00", CultureInfo.InvariantCulture));
            }
          }
        }
        c.Put(kit.Tag + "_" + who + "_cape_materials", string.Join(" | ", rows.ToArray()));
      }
    }

    /// <summary>
    /// Each part must hang under its bone's attach point, sit on the pivot, stay near the bone
    /// and keep its side. Left and right pairs must mirror each other in their bone frames.
    /// </summary>
    private static void Parts(TestPilot.Check c, Kit kit, Player p)
    {
      // The hips give the body midline for the left-right tests; without them the player's origin
      // is used.
      var hips = VaultGear.Find(p.transform, "Hips");
      // All transforms, inactive ones included, so that a part that exists but is off fails as
      // "not on the body" instead of vanishing.
      var all = p.GetComponentsInChildren<Transform>(true);
      var vis = p.GetVisEquipment();
      var frames = new Dictionary<string, Vector3>();
      int on = 0;
      foreach (var part in kit.Parts)
      {
        // The first transform whose name equals the model name is taken.
        var model = all.FirstOrDefault(t => t.name == part.Model);
        if (!c.Expect(model != null && model.gameObject.activeInHierarchy, kit.Tag + ": " + part.Model + " is not on the body")) continue;
        on++;
        var rends = model.GetComponentsInChildren<Renderer>();
        // The part's box is the union of its active child renderers' bounds, seeded by the first
        // one.
        var box = default(Bounds);
        bool any = false;
        foreach (var r in rends)
        {
          if (!any) { box = r.bounds; any = true; }
          else box.Encapsulate(r.bounds);
        }
        c.Expect(any && rends.All(r => r.enabled), kit.Tag + ": " + part.Model + " has no visible renderer");
        bool helmet = part.Bone == "Helmet";
        string holder = model.parent != null ? model.parent.name : "";
        if (part.Bone == "skin")
        {
          OnSkin(c, kit, p, part, model, holder);
          continue;
        }
        // Helmet parts measure against the helmet joint from VisEquipment; the others use the
        // named bone found under the player.
        var bone = helmet ? (vis != null ? vis.m_helmet : null) : VaultGear.Find(p.transform, part.Bone);
        if (helmet)
          c.Expect(holder.EndsWith("Crest", StringComparison.Ordinal) && model.parent.parent == bone,
            kit.Tag + ": " + part.Model + " hangs under " + holder + ", not a crest on the helmet joint");
        else
          c.Expect(holder == "attach_" + part.Bone || holder == "attach_" + part.Bone + "(Clone)",
            kit.Tag + ": " + part.Model + " hangs under " + holder + ", not attach_" + part.Bone);
        // Without a bone or any renderer, nothing is measured beyond the placement check.
        if (bone == null || !any) continue;
        float centre = Vector3.Distance(box.center, bone.position);
        // The seat is the model pivot's distance from the bone, and it must stay under 2 cm. The
        // centre is the box centre's distance, and it must stay under Floats.
        float seat = Vector3.Distance(model.position, bone.position);
        var local = p.transform.InverseTransformPoint(box.center);
        var mid = hips != null ? p.transform.InverseTransformPoint(hips.position) : Vector3.zero;
        // Side is the box centre's offset along the player's right from the hips, so a positive
        // value is right of the midline.
        float side = local.x - mid.x;
        float boneSide = p.transform.InverseTransformPoint(bone.position).x - mid.x;
        // The centre offset in the bone's own rotation frame. It is what the mirror check
        // compares.
        var inBone = Quaternion.Inverse(bone.rotation) * (box.center - bone.position);
        // The short name is the last underscore segment, for example "PauldronL" from
        // MP_LegendModel_Zendarex_PauldronL. Two parts with the same short name and bone share one
        // slot.
        string shortName = part.Model.Split('_').Last();
        frames[shortName + "|" + part.Bone] = inBone;
        c.Put(kit.Tag + "_part_" + shortName, "bone " + part.Bone
          + ", seat " + seat.ToString("0.000", CultureInfo.InvariantCulture) + " m from the bone, centre "
          + centre.ToString("0.00", CultureInfo.InvariantCulture) + " m from the bone, size " + box.size.ToString("F2")
          + ", side " + side.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m (right is +), bone side "
          + boneSide.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m, centre in the bone frame " + inBone.ToString("F3")
          + ", height " + (box.center.y - p.transform.position.y).ToString("0.00", CultureInfo.InvariantCulture) + " m over the feet");
        c.Expect(seat < 0.02f, kit.Tag + ": " + part.Model + " sits " + seat.ToString("0.000", CultureInfo.InvariantCulture) + " m off its bone pivot");
        c.Expect(centre < Floats, kit.Tag + ": " + part.Model + " floats " + centre.ToString("0.00", CultureInfo.InvariantCulture) + " m from " + part.Bone);
        // Only parts on Hips or a Spine bone have their side checked, needing more than 2 cm to
        // the named side. Limb parts rely on their bone for side.
        bool trunk = part.Bone == "Hips" || part.Bone.StartsWith("Spine", StringComparison.Ordinal);
        if (trunk && part.Side == "right")
          c.Expect(side > 0.02f, kit.Tag + ": " + part.Model + " should be on the right, its centre is "
            + side.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m and its bone "
            + boneSide.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m");
        else if (trunk && part.Side == "left")
          c.Expect(side < -0.02f, kit.Tag + ": " + part.Model + " should be on the left, its centre is "
            + side.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m and its bone "
            + boneSide.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " m");
        // For the knife, the box corners in player space give its span across the back (x) and
        // front to back (z).
        if (part.Model.EndsWith("Knife"))
        {
          var lo = p.transform.InverseTransformPoint(box.min);
          var hi = p.transform.InverseTransformPoint(box.max);
          c.Put(kit.Tag + "_knife_span", "x " + Mathf.Min(lo.x, hi.x).ToString("+0.00;-0.00", CultureInfo.InvariantCulture)
            + " to " + Mathf.Max(lo.x, hi.x).ToString("+0.00;-0.00", CultureInfo.InvariantCulture)
            + " m across the back (right is +), z " + Mathf.Min(lo.z, hi.z).ToString("+0.00;-0.00", CultureInfo.InvariantCulture)
            + " to " + Mathf.Max(lo.z, hi.z).ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " (forward is +)");
        }
      }
      foreach (var kv in frames)
      {
        var key = kv.Key.Split('|');
        // Pairs start from an entry whose short name ends in L and whose bone starts with "Left",
        // for example "PauldronL|LeftArm".
        if (!key[0].EndsWith("L", StringComparison.Ordinal) || !key[1].StartsWith("Left", StringComparison.Ordinal)) continue;
        string stem = key[0].Substring(0, key[0].Length - 1);
        // The matching right key swaps both, for example "PauldronR|RightArm". Pairs with
        // different stems, such as ArmGuardL and BracerR, or a pair on a shared bone such as
        // PouchL on Hips, are not compared.
        if (!frames.TryGetValue(stem + "R|Right" + key[1].Substring(4), out var right)) continue;
        float length = Mathf.Abs(kv.Value.magnitude - right.magnitude);
        // The worst axis gap compares absolute components, so mirrored signs do not count. Left
        // (0.10, 0.05, -0.02) against right (-0.09, 0.05, 0.01) gives gaps of 0.01, 0 and 0.01,
        // and a length gap of about 0.010, which passes both limits.
        float axis = Mathf.Max(Mathf.Abs(Mathf.Abs(kv.Value.x) - Mathf.Abs(right.x)),
          Mathf.Max(Mathf.Abs(Mathf.Abs(kv.Value.y) - Mathf.Abs(right.y)), Mathf.Abs(Mathf.Abs(kv.Value.z) - Mathf.Abs(right.z))));
        c.Put(kit.Tag + "_mirror_" + stem, "left " + kv.Value.ToString("F3") + ", right " + right.ToString("F3")
          + " in their bone frames, length gap " + length.ToString("0.000", CultureInfo.InvariantCulture)
          + " m, worst axis gap " + axis.ToString("0.000", CultureInfo.InvariantCulture) + " m");
        c.Expect(length < 0.03f && axis < 0.04f, kit.Tag + ": " + stem + "L and " + stem + "R do not mirror on their bones ("
          + axis.ToString("0.000", CultureInfo.InvariantCulture) + " m worst axis gap)");
      }
      // Counts parts found active on the body, against the number the kit lists.
      c.Put(kit.Tag + "_parts_on_body", on + " of " + kit.Parts.Length);
      // Counts every BoneSeat under the player, inactive ones included.
      c.Put(kit.Tag + "_bone_seats", p.GetComponentsInChildren<BoneSeat>(true).Length);
    }

    /// <summary>
    /// A skinned part is measured in its posed shape against the body's skeleton.
    /// </summary>
    private static void OnSkin(TestPilot.Check c, Kit kit, Player p, Part part, Transform model, string holder)
    {
      var vis = p.GetVisEquipment();
      var body = vis != null ? vis.m_bodyModel : null;
      var bodyParent = body != null ? body.transform.parent : null;
      // A skinned part must hang under an attach_skin holder that shares a parent with the body
      // model.
      c.Expect(holder.StartsWith("attach_skin", StringComparison.Ordinal) && model.parent != null && model.parent.parent == bodyParent,
        kit.Tag + ": " + part.Model + " hangs under " + holder + ", not an attach_skin beside the body");
      var skin = model.GetComponentInChildren<SkinnedMeshRenderer>();
      if (!c.Expect(skin != null && body != null, kit.Tag + ": " + part.Model + " has no skinned mesh to measure")) return;
      // The part's vertices are posed on the CPU. An unreadable mesh or a missing bone fails the
      // part.
      if (!Posed(skin, out var points, out _))
      {
        c.Expect(false, kit.Tag + ": " + part.Model + " could not be posed to measure (mesh not readable or bones missing)");
        return;
      }
      var skeleton = Skeleton(body);
      var box = Box(points);
      var middle = Vector3.zero;
      foreach (var v in points) middle += v;
      // The mean of the posed vertices; dividing by at least 1 keeps an empty array from dividing
      // by zero.
      middle /= Mathf.Max(1, points.Length);
      // SqrDistance is zero inside the skeleton box, so a part centred on the body has an off of
      // 0.
      float off = Mathf.Sqrt(skeleton.SqrDistance(middle));
      float reach = 0f;
      // Reach is the furthest any single vertex lies outside the skeleton box.
      foreach (var v in points) reach = Mathf.Max(reach, Mathf.Sqrt(skeleton.SqrDistance(v)));
      var shown = skin.bounds;
      // The renderer's own bounds must contain both corners of the posed box, otherwise it may be
      // culled while still on screen.
      bool holds = shown.Contains(box.min) && shown.Contains(box.max);
      c.Put(kit.Tag + "_part_" + part.Model.Split('_').Last(), "skinned, middle "
        + off.ToString("0.000", CultureInfo.InvariantCulture) + " m outside the skeleton box, furthest vertex "
        + reach.ToString("0.00", CultureInfo.InvariantCulture) + " m out, size " + box.size.ToString("F2")
        + ", skeleton box " + skeleton.size.ToString("F2") + ", height "
        + (middle.y - p.transform.position.y).ToString("0.00", CultureInfo.InvariantCulture)
        + " m over the feet, render box centre " + (shown.center - middle).ToString("F2") + " from the mesh, size "
        + shown.size.ToString("F2") + ", holds the mesh " + holds);
      c.Expect(off < 0.02f, kit.Tag + ": " + part.Model + " floats " + off.ToString("0.00", CultureInfo.InvariantCulture) + " m off the body");
      c.Expect(reach < 0.5f, kit.Tag + ": " + part.Model + " reaches " + reach.ToString("0.00", CultureInfo.InvariantCulture) + " m away from the body");
      c.Expect(holds, kit.Tag + ": " + part.Model + " render bounds do not hold the posed mesh, so it can vanish at the screen edge");
    }

    /// <summary>
    /// A box around the root bone, or the renderer when there is none, and every bone position,
    /// then grown by 0.3 m in size, which is 0.15 m on each side.
    /// </summary>
    private static Bounds Skeleton(SkinnedMeshRenderer body)
    {
      var box = new Bounds(body.rootBone != null ? body.rootBone.position : body.transform.position, Vector3.zero);
      foreach (var bone in body.bones)
        if (bone != null) box.Encapsulate(bone.position);
      box.Expand(0.3f);
      return box;
    }

    /// <summary>
    /// The vertices and normals of a skinned mesh in its current pose, in world space.
    /// </summary>
    internal static bool Posed(SkinnedMeshRenderer smr, out Vector3[] points, out Vector3[] normals)
    {
      points = null;
      normals = null;
      var mesh = smr != null ? smr.sharedMesh : null;
      if (mesh == null || !mesh.isReadable || smr.bones == null) return false;
      var verts = mesh.vertices;
      var norms = mesh.normals;
      var weights = mesh.boneWeights;
      var binds = mesh.bindposes;
      var bones = smr.bones;
      if (verts.Length == 0 || weights.Length != verts.Length || binds.Length != bones.Length) return false;
      var skin = new Matrix4x4[bones.Length];
      for (int i = 0; i < bones.Length; i++)
      {
        if (bones[i] == null) return false;
        // Each skin matrix takes a bind-pose vertex into world space through that bone's current
        // pose.
        skin[i] = bones[i].localToWorldMatrix * binds[i];
      }
      points = new Vector3[verts.Length];
      normals = new Vector3[verts.Length];
      for (int i = 0; i < verts.Length; i++)
      {
        var w = weights[i];
        // The vertex is the weighted sum of its four bone transforms; with weights 0.7 and 0.3 it
        // lies 70% of the way toward bone 0's result.
        var at = skin[w.boneIndex0].MultiplyPoint3x4(verts[i]) * w.weight0
          + skin[w.boneIndex1].MultiplyPoint3x4(verts[i]) * w.weight1
          + skin[w.boneIndex2].MultiplyPoint3x4(verts[i]) * w.weight2
          + skin[w.boneIndex3].MultiplyPoint3x4(verts[i]) * w.weight3;
        // A mesh with fewer normals than vertices gets zero normals for the rest, and these
        // normalise to zero.
        var n = i < norms.Length ? norms[i] : Vector3.zero;
        var nn = skin[w.boneIndex0].MultiplyVector(n) * w.weight0
          + skin[w.boneIndex1].MultiplyVector(n) * w.weight1
          + skin[w.boneIndex2].MultiplyVector(n) * w.weight2
          + skin[w.boneIndex3].MultiplyVector(n) * w.weight3;
        points[i] = at;
        normals[i] = nn.normalized;
      }
      return true;
    }

    /// <summary>
    /// Expects at least one point; Posed never succeeds with an empty mesh, so OnSkin meets this.
    /// </summary>
    private static Bounds Box(Vector3[] points)
    {
      var box = new Bounds(points[0], Vector3.zero);
      for (int i = 1; i < points.Length; i++) box.Encapsulate(points[i]);
      return box;
    }

    /// <summary>
    /// For each shown skinned mesh, the share of its posed normals that face away from the hips.
    /// </summary>
    internal static void Facing(TestPilot.Check c, string key, Player p)
    {
      var vis = p.GetVisEquipment();
      if (vis == null) return;
      var hips = VaultGear.Find(p.transform, "Hips");
      // Directions are measured from the hips, or from the player's origin when there are no hips.
      var pelvis = hips != null ? hips.position : p.transform.position;
      var rows = new List<string>();
      foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(false))
      {
        if (r == null || !r.enabled) continue;
        var label = (r.transform.parent != null ? r.transform.parent.name : "") + "/" + r.name + " ("
          + (r.sharedMaterial != null ? r.sharedMaterial.name : "none") + ")";
        if (!Posed(r, out var v, out var n)) { rows.Add(label + " mesh not readable"); continue; }
        int outward = 0, counted = 0;
        for (int i = 0; i < v.Length; i++)
        {
          // Only the level parts of the direction and the normal are compared, so up and down
          // facing does not count.
          var radial = v[i] - pelvis; radial.y = 0f;
          var facing = n[i]; facing.y = 0f;
          // Vertices within 5 cm of the vertical through the pelvis, and normals whose level part
          // is under 0.3, are left out of the count.
          if (radial.magnitude < 0.05f || facing.magnitude < 0.3f) continue;
          counted++;
          // A vertex 0.2 m right of the pelvis whose normal points right counts as outward.
          if (Vector3.Dot(radial, facing) > 0f) outward++;
        }
        rows.Add(label + " normals facing out " + (counted > 0 ? ((float)outward / counted).ToString("0.00", CultureInfo.InvariantCulture) : "?")
          + " of " + counted);
      }
      c.Put(key + "_normals", string.Join(" | ", rows.ToArray()));
    }

    /// <summary>
    /// Names from t up to, but not including, top, joined with "/". With top null it runs to the
    /// scene root.
    /// </summary>
    private static string Path(Transform t, Transform top)
    {
      string s = t.name;
      for (var p = t.parent; p != null && p != top; p = p.parent) s = p.name + "/" + s;
      return s;
    }

    /// <summary>
    /// Green must pass 0.25, be over 1.3 times red and over 1.1 times blue. (0.2, 0.5, 0.3) passes;
    /// (0.4, 0.5, 0.3) fails because 0.5 is not over 0.52.
    /// </summary>
    private static bool Greenish(Color k) => k.g > 0.25f && k.g > k.r * 1.3f && k.g > k.b * 1.1f;

    /// <summary>
    /// Logs every switched-on renderer on the character with its path, mesh, materials and box.
    /// Reports green particle emitters and names small renderers close by that are not worn.
    /// </summary>
    internal static void Stray(TestPilot.Check c, string key, Player p)
    {
      var found = new List<string>();
      int seen = 0;
      // Only active renderers that are switched on are logged and counted.
      foreach (var r in p.GetComponentsInChildren<Renderer>(false))
      {
        if (r == null || !r.enabled) continue;
        seen++;
        var sb = new StringBuilder(256);
        sb.Append("[MPSTRAY] ").Append(key).Append(' ').Append(r.GetType().Name).Append(' ')
          .Append(Path(r.transform, p.transform));
        bool green = false;
        var ps = r.GetComponent<ParticleSystem>();
        if (ps != null)
        {
          var main = ps.main;
          var start = main.startColor.color;
          sb.Append(" particles alive=").Append(ps.particleCount)
            .Append(" playing=").Append(ps.isPlaying)
            .Append(" space=").Append(main.simulationSpace)
            .Append(" size=").Append(main.startSize.constant.ToString("0.000", CultureInfo.InvariantCulture))
            .Append(" rate=").Append(ps.emission.rateOverTime.constant.ToString("0.0", CultureInfo.InvariantCulture))
            .Append(" start=").Append(start.ToString("F2"));
          // A particle start colour only counts as green while particles are alive.
          green |= Greenish(start) && ps.particleCount > 0;
        }
        else if (r is SkinnedMeshRenderer s) sb.Append(" mesh=").Append(s.sharedMesh != null ? s.sharedMesh.name : "none");
        else
        {
          var mf = r.GetComponent<MeshFilter>();
          sb.Append(" mesh=").Append(mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "none");
        }
        foreach (var mat in r.sharedMaterials)
        {
          if (mat == null) continue;
          var tex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
          sb.Append(" | ").Append(mat.name).Append(' ')
            .Append(mat.shader != null ? mat.shader.name : "-").Append(" tex=")
            .Append(tex != null ? tex.name : "none");
          if (mat.HasProperty("_EmissionColor"))
          {
            var e = mat.GetColor("_EmissionColor");
            sb.Append(" emit=").Append(e.ToString("F2"));
            // Material colours only mark green on renderers that carry a ParticleSystem, so green
            // armour meshes are not reported.
            green |= ps != null && Greenish(e);
          }
          if (mat.HasProperty("_Color"))
          {
            var col = mat.GetColor("_Color");
            sb.Append(" color=").Append(col.ToString("F2"));
            green |= ps != null && Greenish(col);
          }
          if (mat.HasProperty("_TintColor"))
          {
            var tint = mat.GetColor("_TintColor");
            sb.Append(" tint=").Append(tint.ToString("F2"));
            green |= ps != null && Greenish(tint);
          }
        }
        sb.Append(" box=").Append(r.bounds.center.ToString("F2")).Append(' ')
          .Append(r.bounds.size.ToString("F2"));
        // Each renderer gets one "[MPSTRAY]" log line; only the summary goes to the check.
        Plugin.Log.LogInfo(sb.ToString());
        // Green is reported as found rather than failed: its cause has to be decided from this list.
        if (green) found.Add(Path(r.transform, p.transform)
          + " (" + (ps != null ? ps.particleCount + " alive" : "mesh") + ")");
      }
      c.Put(key + "_renderers", seen);
      // The weapon line reads "none in hand" when there is no current weapon or its name is empty.
      c.Put(key + "_weapon_state", p.GetCurrentWeapon() != null && p.GetCurrentWeapon().m_shared.m_name.Length > 0
        ? "in hand " + p.GetCurrentWeapon().m_shared.m_name : "none in hand");
      c.Put(key + "_green_emitters", found.Count > 0 ? string.Join(" | ", found.ToArray()) : "none");
      // What is near the player but is not theirs at all is named, with its root, path and material.
      var nearby = new List<string>();
      foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
      {
        // Nearby renderers must be active and switched on, not under the player, not skinned, not
        // terrain, under 6 m across, and centred within 2.5 m of the player.
        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
        if (r.transform.IsChildOf(p.transform)) continue;
        if (r is SkinnedMeshRenderer) continue;
        if (r.GetComponentInParent<Heightmap>() != null) continue;
        if (r.bounds.size.magnitude > 6f) continue;
        if (Vector3.Distance(r.bounds.center, p.transform.position) > 2.5f) continue;
        var mat = r.sharedMaterial;
        var ps = r.GetComponent<ParticleSystem>();
        var root = r.transform.root;
        nearby.Add(root.name + "/" + Path(r.transform, root) + " " + r.GetType().Name
          + (ps != null ? " alive=" + ps.particleCount : "")
          + " " + (mat != null ? mat.name + " " + (mat.shader != null ? mat.shader.name : "-") : "no material")
          + " at " + r.bounds.center.ToString("F2"));
      }
      c.Put(key + "_near_not_worn", nearby.Count > 0 ? string.Join(" | ", nearby.ToArray()) : "none");
    }

    /// <summary>
    /// An armour stand is dressed in the vanilla set beside the wearer and photographed with
    /// the kit. The cape is then turned to the sun, and the weapon sets get their hero shots.
    /// </summary>
    private static IEnumerator Pair(TestPilot.Check c, Kit kit, Player p)
    {
      GameObject made = null;
      foreach (var name in Stands)
      {
        // The stand goes 1.3 m to the player's right, on solid ground when a height is found, and
        // faces the same way as the player.
        var at = p.transform.position + p.transform.right * 1.3f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out var g, 1000)) at.y = g;
        made = PilotKit.Spawn(name, at);
        if (made != null) { made.transform.rotation = p.transform.rotation; c.Put(kit.Tag + "_pair_stand", name); break; }
      }
      _stand = made;
      var stand = made != null ? made.GetComponentInChildren<ArmorStand>() : null;
      // Without a stand this kit's pair work stops here; Hours and the rest of One still run.
      if (!c.Expect(stand != null, kit.Tag + ": no armour stand to wear the vanilla set beside the kit")) yield break;
      yield return new WaitForSeconds(1f);
      // Every renderer on the stand before it is dressed is the stand's own.
      _bare.Clear();
      foreach (var r in made.GetComponentsInChildren<Renderer>(true)) _bare.Add(r);
      var zn = made.GetComponent<ZNetView>();
      int dressed = 0;
      // A bow set is dressed without its weapon.
      var things = kit.Draw == "bow" || string.IsNullOrEmpty(kit.VanillaWeapon)
        ? kit.Vanilla : kit.Vanilla.Concat(new[] { kit.VanillaWeapon }).ToArray();
      foreach (var id in things)
      {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) continue;
        var type = drop.m_itemData.m_shared.m_itemType;
        // Each item goes into the first slot that supports its type and shows nothing yet. Items
        // with no prefab or no free slot are not counted.
        for (int i = 0; i < stand.m_slots.Count; i++)
          if (stand.m_slots[i].m_supportedTypes.Contains(type) && stand.m_slots[i].m_visualHash == 0)
          {
            int hash = id.GetStableHashCode();
            if (zn != null && zn.IsValid())
            {
              // The item hash and variant are written to the stand's ZDO under the "<slot>_item"
              // and "<slot>_variant" keys, and the visual RPC is sent to everybody.
              zn.GetZDO().Set((i + "_item").GetStableHashCode(), hash);
              zn.GetZDO().Set((i + "_variant").GetStableHashCode(), 0);
              zn.InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", i, hash, 0);
            }
            dressed++;
            break;
          }
      }
      c.Put(kit.Tag + "_pair_dressed", dressed + " of " + things.Length);
      yield return new WaitForSeconds(2f);
      yield return Shot(c, kit.Tag + "_pair_front", p, 0f, 3.6f);
      yield return Shot(c, kit.Tag + "_pair_three", p, 30f, 3.6f);
      yield return Shot(c, kit.Tag + "_pair_side", p, -90f, 3.6f);
      yield return Shot(c, kit.Tag + "_pair_three_back", p, 150f, 3.6f);
      yield return Shot(c, kit.Tag + "_pair_back", p, 180f, 3.6f);
      if (kit.Draw != "bow") yield return Shot(c, kit.Tag + "_pair_weapons", p, 0f, 2.6f, 0f, 0.9f);
      yield return Shot(c, kit.Tag + "_noon_feet", p, 25f, 1.4f, 0f, 0.25f);
      // Four ways of standing are tried and the one that puts the most sun on the cape back is kept.
      var toSun = PilotKitMeter.SunWay();
      float best = -1f;
      Vector3 pick = -toSun;
      // Facing away from the sun, toward it, and the two sideways directions, in that order.
      foreach (var way in new[] { -toSun, toSun, Vector3.Cross(Vector3.up, toSun), -Vector3.Cross(Vector3.up, toSun) })
      {
        Face(p, way);
        yield return new WaitForSeconds(0.8f);
        var probe = new PilotKitMeter.Taken();
        yield return PilotKitMeter.Shot(c, "k1201_" + kit.Tag + "_cape_sun_probe", p, 180f, probe, 1.6f, 0f, 1f, false, true, false);
        if (probe.Sun > best) { best = probe.Sun; pick = way; }
        // The search stops at the first way that gives a sun reading of 0.30 or more; otherwise
        // the highest reading wins.
        if (best >= 0.30f) break;
      }
      c.Put(kit.Tag + "_cape_sun", best.ToString("0.00", CultureInfo.InvariantCulture));
      c.Expect(best > 0f, "no way of standing put the noon sun on the cape back");
      Face(p, pick);
      yield return new WaitForSeconds(0.8f);
      yield return Shot(c, kit.Tag + "_noon_cape_lit", p, 180f, 1.6f, 0f, 1f);
      yield return Shot(c, kit.Tag + "_noon_cape_lit_far", p, 180f, 6f, 0.3f, 1f);
      if (kit.Draw != "bow")
      {
        // The stand is hidden for the hero shots, and hidden again at the end for every kit.
        Show(false);
        yield return Shot(c, kit.Tag + "_hero_back", p, 180f, 2.6f, 0.1f, 1f);
        Face(p, toSun);
        yield return new WaitForSeconds(0.8f);
        yield return Shot(c, kit.Tag + "_hero_front", p, 0f, 2.6f, 0.1f, 1f);
        yield return Shot(c, kit.Tag + "_hero_three", p, 35f, 2.6f, 0.1f, 1f);
        yield return Shot(c, kit.Tag + "_hero_side", p, 90f, 2.6f, 0.1f, 1f);
        yield return Hero(c, kit, p);
      }
      Show(false);
    }

    /// <summary>
    /// The held weapon is photographed close up, and then frame by frame through a slam and
    /// a swing.
    /// </summary>
    private static IEnumerator Hero(TestPilot.Check c, Kit kit, Player p)
    {
      var wep = p.GetCurrentWeapon();
      var leg = wep != null ? SupporterLegendaries.Of(wep) : null;
      c.Put(kit.Tag + "_hero_weapon", leg != null ? leg.Id : "none");
      // The box is the right-hand instance's renderers without its particles.
      var held = HarmonyLib.Traverse.Create(p.GetVisEquipment()).Field("m_rightItemInstance").GetValue<GameObject>();
      if (held != null)
      {
        // The box starts at the held item's position and grows over its non-particle renderers.
        var wb = new Bounds(held.transform.position, Vector3.zero);
        foreach (var mr in held.GetComponentsInChildren<Renderer>())
          if (mr != null && !(mr is ParticleSystemRenderer)) wb.Encapsulate(mr.bounds);
        var shot = System.IO.Path.Combine(PilotDev5.ShotDir(), "k1201_" + kit.Tag + "_hero_head_" + TestPilot.Instance.Tag + ".png");
        yield return PilotSoak.Vista("k1201_" + kit.Tag + "_hero_head", wb.center, p.transform.eulerAngles.y + 40f, 1.1f, 0.15f, c, null, 1f, shot);
      }
      // The slam runs first, then the plain swing, each after healing and a second's rest.
      foreach (var slam in new[] { true, false })
      {
        string what = slam ? "slam" : "swing";
        PilotKit.Heal(p);
        yield return new WaitForSeconds(1f);
        bool started = p.StartAttack(null, slam);
        c.Put(kit.Tag + "_hero_" + what + "_started", started);
        int shot = 0;
        try
        {
        // Up to 24 frames. From the seventh frame on, the loop stops as soon as the player is no
        // longer attacking.
        for (shot = 0; shot < 24; shot++)
        {
          // The game is frozen while each frame is taken.
          Time.timeScale = 0f;
          string name = System.IO.Path.Combine(PilotDev5.ShotDir(),
            "k1201_" + kit.Tag + "_hero_" + what + "_" + shot.ToString("00", CultureInfo.InvariantCulture)) + "_" + TestPilot.Instance.Tag + ".png";
          yield return PilotSoak.Vista("k1201_" + kit.Tag + "_hero_" + what + "_" + shot, Vector3.zero, 40f, 2.4f, -0.45f, c, p.transform, 1.1f, name);
          Time.timeScale = 1f;
          yield return new WaitForSeconds(0.1f);
          if (shot >= 6 && !p.InAttack()) break;
        }
        }
        finally { Time.timeScale = 1f; } // a thrown capture must not leave the game frozen for the next kit
        // The count is the last frame index plus one; a stop at index 6 reports 7 frames.
        c.Put(kit.Tag + "_hero_" + what + "_frames", shot + 1);
      }
    }

    /// <summary>
    /// Shows or hides the armour stand.
    /// </summary>
    private static void Show(bool on)
    {
      // Only the renderers are toggled; the stand object and its colliders stay.
      if (_stand == null) return;
      foreach (var r in _stand.GetComponentsInChildren<Renderer>(true)) if (r != null) r.enabled = on;
    }

    /// <summary>
    /// The wearer and the dressed stand are photographed together. The kit's reading and the
    /// vanilla set's reading are taken from the same frame.
    /// </summary>
    private static IEnumerator Paired(TestPilot.Check c, Kit kit, Player p, string name, float turn)
    {
      if (_stand == null) yield break;
      Show(true);
      // The player faces the stand's forward, so both stand the same way in the frame.
      Face(p, _stand.transform.forward);
      yield return new WaitForSeconds(0.8f);
      var took = new PilotKitMeter.Taken();
      // The kit reading comes back in took from this shot; the vanilla reading is metered on the
      // same camera and frame just after.
      yield return PilotKitMeter.Shot(c, "k1201_" + name, p, turn, took, 3.6f, 0.2f, 1f, true);
      var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
      if (cam == null) { Show(false); yield break; }
      var vanilla = new List<Renderer>();
      // Only renderers added after the stand was spawned, that is the dressed vanilla items, are
      // metered.
      foreach (var r in _stand.GetComponentsInChildren<Renderer>())
        if (r != null && r.gameObject.activeInHierarchy && !_bare.Contains(r)) vanilla.Add(r);
      var v = PilotKitMeter.Meter(cam, vanilla);
      c.Put("vanilla_" + name, v.Line);
      c.Put("pair_" + name, "kit " + took.Kit.Line + " || vanilla " + v.Line + " || stand renderers " + vanilla.Count);
      // The stand is hidden again and the player turned back to the sun for the next shots.
      Show(false);
      Face(p, Sun(p));
      yield return new WaitForSeconds(0.3f);
    }

    /// <summary>
    /// The head is photographed at three near distances. A final shot is taken from the
    /// wearer's own eyepoint, just in front of the head bone.
    /// </summary>
    private static IEnumerator Near(TestPilot.Check c, Kit kit, Player p)
    {
      var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
      var head = VaultGear.Find(p.transform, "Head");
      foreach (float far in new[] { 0.9f, 0.6f, 0.35f })
      {
        // Each distance becomes part of the tag in centimetres, so 0.35 gives "_near_35".
        string tag = kit.Tag + "_near_" + Mathf.RoundToInt(far * 100f);
        yield return Shot(c, tag, p, 25f, far, 0.05f, 1.62f);
        Seen(c, tag, p, cam);
      }
      if (head != null && cam != null)
      {
        bool was = GameCamera.instance != null && GameCamera.instance.enabled;
        if (GameCamera.instance != null) GameCamera.instance.enabled = false; // it follows the player every frame
        for (int i = 0; i < 4; i++)
        {
          // The camera sits 12 cm in front of the head bone and 5 cm up, looking forward and
          // slightly down.
          cam.transform.position = head.position + p.transform.forward * 0.12f + Vector3.up * 0.05f;
          cam.transform.rotation = Quaternion.LookRotation(p.transform.forward + Vector3.down * 0.25f);
          // The pose is written for four frames so that the camera stays put before the capture.
          yield return null;
        }
        // The capture waits for the end of the frame so that the rendered image is complete.
        yield return new WaitForEndOfFrame();
        string file = System.IO.Path.Combine(PilotDev5.ShotDir(),
          "k1201_" + kit.Tag + "_near_eyes_" + TestPilot.Instance.Tag + ".png");
        PilotKitMeter.Save(cam, file);
        c.Put("shot_k1201_" + kit.Tag + "_near_eyes", file);
        Seen(c, kit.Tag + "_near_eyes", p, cam);
        // The game camera is switched back to the state it had before.
        if (GameCamera.instance != null) GameCamera.instance.enabled = was;
      }
    }

    /// <summary>
    /// For each kit part, hood and body mesh: whether it is on, visible and inside the camera's
    /// frustum, and how far it is from the camera.
    /// </summary>
    private static void Seen(TestPilot.Check c, string tag, Player p, Camera cam)
    {
      if (cam == null) return;
      var planes = GeometryUtility.CalculateFrustumPlanes(cam);
      var rows = new List<string>();
      foreach (var m in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
      {
        if (m == null) continue;
        string part = m.transform.parent != null ? m.transform.parent.name : m.name;
        // Only skinned renderers whose parent name starts with MP_LegendModel, and renderers named
        // "hood" or "body", are listed.
        if (!part.StartsWith("MP_LegendModel", StringComparison.Ordinal) && m.name != "hood" && m.name != "body") continue;
        var mat = m.sharedMaterial;
        rows.Add(part + "/" + m.name + " on=" + (m.enabled && m.gameObject.activeInHierarchy)
          + " visible=" + m.isVisible
          + " inFrustum=" + GeometryUtility.TestPlanesAABB(planes, m.bounds)
          + " camDist=" + Vector3.Distance(cam.transform.position, m.bounds.ClosestPoint(cam.transform.position)).ToString("0.00", CultureInfo.InvariantCulture)
          + " shader=" + (mat != null && mat.shader != null ? mat.shader.name : "-"));
      }
      c.Put(tag + "_parts_seen", string.Join(" | ", rows.ToArray()));
    }

    /// <summary>
    /// Night and dusk photographs, with the pair and the wisps. The time of day is set back to
    /// noon afterwards.
    /// </summary>
    private static IEnumerator Hours(TestPilot.Check c, Kit kit, Player p)
    {
      if (EnvMan.instance == null) yield break;
      // Quieted again before night. The original settings stay the ones recorded first.
      Hush(c);
      EnvMan.instance.m_debugTime = Midnight;
      yield return new WaitForSeconds(3f);
      // The rune rest level at night is reported for every kit, not only daldaza.
      c.Put(kit.Tag + "_night_runes_resting", RuneGlow.Resting(p).ToString("0.00", CultureInfo.InvariantCulture));
      yield return Views(c, kit, p, "night");
      if (kit.Draw != "bow")
      {
        yield return Shot(c, kit.Tag + "_night_weapon_head", p, -55f, 1f, 0.05f, 1f);
        yield return Shot(c, kit.Tag + "_night_weapon_head_front", p, -15f, 1f, 0.05f, 1f);
      }
      yield return Shot(c, kit.Tag + "_night_high", p, 35f, 3.2f, 1.6f, 0.8f);
      // Each Paired call shows the stand, takes the shot and hides the stand again.
      yield return Paired(c, kit, p, kit.Tag + "_pair_night_three", 30f);
      yield return Paired(c, kit, p, kit.Tag + "_pair_night_front", 0f);
      yield return Shot(c, kit.Tag + "_night_chest", p, 20f, 1.5f, 0.1f, 1.3f);
      Coals(c, kit, p);
      yield return Shot(c, kit.Tag + "_night_feet", p, 25f, 1.4f, 0f, 0.25f);
      yield return WithWisp(c, kit, p, "night");
      EnvMan.instance.m_debugTime = Dusk;
      yield return new WaitForSeconds(3f);
      yield return Views(c, kit, p, "dusk");
      yield return Shot(c, kit.Tag + "_dusk_high", p, 35f, 3.2f, 1.6f, 0.8f);
      yield return Paired(c, kit, p, kit.Tag + "_pair_dusk_front", 0f);
      yield return Paired(c, kit, p, kit.Tag + "_pair_dusk_three", 30f);
      if (_stand != null)
      {
        // The stand is turned half round for one dusk shot and then turned back. It is checked
        // again because Paired yields in between.
        _stand.transform.Rotate(0f, 180f, 0f, Space.World);
        yield return Paired(c, kit, p, kit.Tag + "_pair_dusk_three_away", 30f);
        if (_stand != null) _stand.transform.Rotate(0f, 180f, 0f, Space.World);
      }
      yield return WithWisp(c, kit, p, "dusk");
      // The time goes back to Noon so that the close shots after Hours are taken in noon light.
      EnvMan.instance.m_debugTime = Noon;
      yield return new WaitForSeconds(3f);
    }

    /// <summary>
    /// The wearer walks away from the sun and is photographed while moving.
    /// </summary>
    private static IEnumerator Walk(TestPilot.Check c, Kit kit, Player p)
    {
      Vector3 way = Sun(p);
      Vector3 start = p.transform.position;
      Face(p, way);
      // The player controller is switched off so that its input does not override the controls set
      // below.
      Hand(p, false);
      // The player is driven forward for about 1.1 s before the first shot, so the walk is under
      // way in the pictures.
      for (float t = 0f; t < 1.1f; t += Time.deltaTime)
      {
        p.SetLookDir(way, 0f);
        p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, false, false, false);
        yield return null;
      }
      // Keep runs beside the shots on TestPilot.Instance, holding the walk for two more seconds
      // and switching the controller back on at its end.
      TestPilot.Instance.StartCoroutine(Keep(p, way, 2f));
      yield return Shot(c, kit.Tag + "_walk_three", p, 35f, 2.8f);
      yield return Shot(c, kit.Tag + "_walk_side", p, 90f, 2.8f);
      yield return Shot(c, kit.Tag + "_walk_back", p, 180f, 2.8f);
      // Distance covered from the start of the walk until after the three shots, in metres.
      c.Put(kit.Tag + "_walked_m", Vector3.Distance(start, p.transform.position).ToString("0.0", CultureInfo.InvariantCulture));
      yield return new WaitForSeconds(0.5f);
      Face(p, way);
      yield return new WaitForSeconds(0.5f);
    }

    private static IEnumerator Run(TestPilot.Check c, Kit kit, Player p)
    {
      Vector3 way = Sun(p);
      Vector3 start = p.transform.position;
      Face(p, way);
      Hand(p, false);
      for (float t = 0f; t < 1.2f; t += Time.deltaTime)
      {
        p.SetLookDir(way, 0f);
        // The same controls as Walk but with the run flag that Keep passes when run is true.
        p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, true, false, false);
        yield return null;
      }
      // Each of the two shots gets its own 1.5 s Keep, so the player is still running when each is
      // taken.
      TestPilot.Instance.StartCoroutine(Keep(p, way, 1.5f, true));
      yield return Shot(c, kit.Tag + "_run_three", p, 35f, 3.2f);
      TestPilot.Instance.StartCoroutine(Keep(p, way, 1.5f, true));
      yield return Shot(c, kit.Tag + "_run_back", p, 180f, 3.2f);
      // Any particle system close to the player during the run.
      var moving = new List<string>();
      foreach (var ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
      {
        // Particle systems with live particles within 4 m, marked "on player:" when their root is
        // the player.
        if (ps == null || ps.particleCount <= 0 || Vector3.Distance(ps.transform.position, p.transform.position) >= 4f) continue;
        var root = ps.transform.root;
        moving.Add((root == p.transform ? "on player: " : "") + root.name + "/" + ps.name + " x" + ps.particleCount);
      }
      c.Put(kit.Tag + "_run_particles", string.Join(" | ", moving.ToArray()));
      c.Put(kit.Tag + "_ran_m", Vector3.Distance(start, p.transform.position).ToString("0.0", CultureInfo.InvariantCulture));
      yield return new WaitForSeconds(1.2f);
      Face(p, Sun(p));
      yield return new WaitForSeconds(0.5f);
    }

    private static IEnumerator Home(Kit kit, Player p)
    {
      // Only noon kits with a levelled stage are moved; the others stay where they ended.
      if (!kit.Noon || _stage == Vector3.zero) yield break;
      var at = _stage;
      if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out var g, 1000)) at.y = g;
      // Placed 5 cm above the ground, with the rigidbody moved to match and stopped.
      p.transform.position = at + Vector3.up * 0.05f;
      var rb = p.GetComponent<Rigidbody>();
      if (rb != null) { rb.position = p.transform.position; rb.velocity = Vector3.zero; }
      yield return new WaitForSeconds(1f);
      Face(p, Sun(p));
      yield return new WaitForSeconds(0.3f);
    }

    /// <summary>
    /// Holds the player moving forward along a heading for the given time, with the player's
    /// own controller off.
    /// </summary>
    private static IEnumerator Keep(Player p, Vector3 way, float seconds, bool run = false)
    {
      Hand(p, false);
      float t = 0f;
      while (t < seconds)
      {
        p.SetLookDir(way, 0f);
        p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, run, false, false);
        yield return null;
        // Time is added after each frame, so the first frame always drives the player even when
        // seconds is zero.
        t += Time.deltaTime;
      }
      // The controls are cleared before the controller is switched back on, so the player stops.
      p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
      Hand(p, true);
    }

    /// <summary>
    /// Switches only the player's own input controller, which Keep, Hold, Walk and Run turn off
    /// while they drive the player.
    /// </summary>
    private static void Hand(Player p, bool on)
    {
      var pc = p.GetComponent<PlayerController>();
      if (pc != null) pc.enabled = on;
    }

    /// <summary>
    /// A bow set draws the kit's bow and then a vanilla bow. A melee set shows the weapon head
    /// and two swings. Both end with the weapon carried on the back.
    /// </summary>
    private static IEnumerator Draw(TestPilot.Check c, Kit kit, Player p)
    {
      Vector3 way = Sun(p);
      Face(p, way);
      // Stamina is topped up so that drawing and swinging are not refused.
      p.AddStamina(999f);
      if (kit.Draw == "bow")
      {
        // Fifty wood arrows are given and equipped so the bow can be drawn.
        var arrows = PilotKit.Give("ArrowWood", 50);
        if (arrows != null) p.EquipItem(arrows);
        yield return new WaitForSeconds(0.5f);
        // Hold runs beside the shots, drawing for 4.5 s; the drawn state is read after one second.
        TestPilot.Instance.StartCoroutine(Hold(p, way, 4.5f));
        yield return new WaitForSeconds(1f);
        c.Put(kit.Tag + "_drawn", p.InAttack() || p.IsDrawingBow() ? "drawing" : "not drawing");
        if (kit.Noon) Stray(c, kit.Tag + "_drawing", p);
        yield return Shot(c, kit.Tag + "_draw_three", p, 35f, 2.4f);
        yield return BowShots(c, kit.Tag + "_draw", p, way);
        yield return new WaitForSeconds(1f);
        // The vanilla bow is the kit's vanilla weapon, or BowFineWood when that cannot be given.
        var plain = PilotKit.Give(kit.VanillaWeapon) ?? PilotKit.Give("BowFineWood");
        // The kit bow is remembered so it can be equipped again after the vanilla bow's shots.
        var mine = p.GetCurrentWeapon();
        if (plain != null)
        {
          p.EquipItem(plain);
          yield return new WaitForSeconds(1.2f);
          Face(p, way);
          p.AddStamina(999f);
          c.Put(kit.Tag + "_vanilla_bow", plain.m_dropPrefab != null ? plain.m_dropPrefab.name : plain.m_shared.m_name);
          TestPilot.Instance.StartCoroutine(Hold(p, way, 4.5f));
          yield return new WaitForSeconds(1f);
          yield return Shot(c, kit.Tag + "_vbow_three", p, 35f, 2.4f);
          yield return BowShots(c, kit.Tag + "_vbow", p, way);
          yield return new WaitForSeconds(1f);
          if (mine != null) { p.EquipItem(mine); yield return new WaitForSeconds(1f); }
        }
        // Both branches end by hiding the hand items and photographing the weapon carried on the
        // back.
        p.HideHandItems();
        yield return new WaitForSeconds(1.5f);
        Face(p, way);
        yield return Shot(c, kit.Tag + "_bow_back", p, 180f);
        yield return Shot(c, kit.Tag + "_bow_back_three", p, 145f);
        yield break;
      }
      yield return Shot(c, kit.Tag + "_weapon_head", p, -55f, 1f, 0.05f, 1f);
      yield return Shot(c, kit.Tag + "_weapon_head_front", p, -15f, 1f, 0.05f, 1f);
      // The first swing's start result is reported; the second swing is started without a report.
      bool swung = p.StartAttack(null, false);
      c.Put(kit.Tag + "_swung", swung);
      yield return new WaitForSeconds(0.2f);
      yield return Shot(c, kit.Tag + "_swing_three", p, 35f, 2.4f);
      yield return new WaitForSeconds(1f);
      p.AddStamina(999f);
      p.StartAttack(null, false);
      yield return new WaitForSeconds(0.25f);
      yield return Shot(c, kit.Tag + "_swing_close", p, 60f, 1.4f, 0.1f, 1.2f);
      yield return new WaitForSeconds(1f);
      // The player is taken home before the carried shots, since swinging may have moved them.
      yield return Home(kit, p);
      p.HideHandItems();
      yield return new WaitForSeconds(1.5f);
      Face(p, way);
      yield return Shot(c, kit.Tag + "_carried_back", p, 180f, 2.2f, 0.1f, 1f);
      yield return Shot(c, kit.Tag + "_carried_right", p, -90f, 2.2f, 0.1f, 1f);
      yield return Shot(c, kit.Tag + "_carried_left", p, 90f, 2.2f, 0.1f, 1f);
      yield return Shot(c, kit.Tag + "_carried_three_back", p, 145f, 2.2f, 0.1f, 1f);
    }

    /// <summary>
    /// Three shots at 1.9 m around the drawing player: left, right and front.
    /// </summary>
    private static IEnumerator BowShots(TestPilot.Check c, string name, Player p, Vector3 way)
    {
      yield return Shot(c, name + "_left", p, -80f, 1.9f, 0.05f, 1.35f);
      yield return Shot(c, name + "_right", p, 80f, 1.9f, 0.05f, 1.35f);
      yield return Shot(c, name + "_front", p, 0f, 1.9f, 0.05f, 1.35f);
    }

    private static IEnumerator Hold(Player p, Vector3 way, float seconds)
    {
      Hand(p, false);
      float t = 0f;
      while (t < seconds)
      {
        p.SetLookDir(way, 0f);
        // The attack input is given only in the first 0.1 s while the hold input stays on, so one
        // draw starts and is held.
        p.SetControls(Vector3.zero, t < 0.1f, true, false, false, false, false, false, false, false, false, false); // queued first, then held
        yield return null;
        t += Time.deltaTime;
      }
      p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
      Hand(p, true);
    }

    /// <summary>
    /// A horse is spawned, tamed and saddled, and the wearer gets on from beside the saddle
    /// and rides a short way for the photographs.
    /// </summary>
    private static IEnumerator Ride(TestPilot.Check c, Kit kit, Player p)
    {
      // Horses and mounts are switched on and applied before spawning.
      PilotKit.Cfg("0 - Features", "Horses", true);
      PilotKit.Cfg("0 - Features", "Mounts", true);
      Mounts.Apply();
      Vector3 way = Sun(p);
      // The horse is spawned 4 m toward the sun from the player.
      var host = p.transform.position + way * 4f;
      _horse = PilotKit.Spawn("MP_Horse", host);
      if (!c.Expect(_horse != null, kit.Tag + ": no horse to ride")) yield break;
      yield return new WaitForSeconds(1.5f);
      var tame = _horse.GetComponent<Tameable>();
      // A horse that cannot be tamed is removed at once and the ride fails.
      if (tame == null) { PilotKit.Remove(_horse); _horse = null; c.Expect(false, kit.Tag + ": the horse is not tameable"); yield break; }
      // Tame is called through Traverse by name.
      Traverse.Create(tame).Method("Tame").GetValue();
      yield return new WaitForSeconds(1f);
      var saddle = PilotKit.Give("MP_SaddleHorse");
      Face(p, _horse.transform.position - p.transform.position);
      // The horse is made the player's hovered object before UseItem is called with the saddle.
      Traverse.Create(p).Field("m_hovering").SetValue(_horse);
      p.UseItem(p.GetInventory(), saddle, false);
      yield return new WaitForSeconds(1.5f);
      bool saddled = tame.m_saddle != null;
      c.Put(kit.Tag + "_saddled", saddled);
      if (saddled)
      {
        string why = null;
        // Up to two attempts: each puts the player beside the saddle, reports the distance to the
        // seat against the saddle's range, asks to ride, and waits up to three seconds.
        for (int attempt = 0; attempt < 2 && !p.IsAttached(); attempt++)
        {
          Beside(p, tame.m_saddle);
          yield return new WaitForSeconds(0.5f);
          var at = tame.m_saddle.m_attachPoint;
          float reach = at != null ? Vector3.Distance(p.transform.position, at.position) : -1f;
          c.Put(kit.Tag + "_seat_reach_" + attempt, reach.ToString("0.00", CultureInfo.InvariantCulture)
            + " of " + tame.m_saddle.m_maxUseRange.ToString("0.00", CultureInfo.InvariantCulture));
          bool asked = Mounts.TryRide(p, tame, out why);
          float t = 0f;
          while (t < 3f && !p.IsAttached()) { yield return null; t += Time.deltaTime; }
          // A refused request with no reason is reported as "ride refused".
          if (!asked && string.IsNullOrEmpty(why)) why = "ride refused";
        }
        c.Put(kit.Tag + "_mounted", p.IsAttached() ? "on the horse" : "not on the horse: " + why);
      }
      c.Expect(p.IsAttached(), kit.Tag + ": did not get on the horse");
      if (p.IsAttached())
      {
        // Forward input is held for 1.2 s along the horse's level facing before the ride shots.
        Vector3 mountWay = _horse.transform.forward;
        mountWay.y = 0f;
        float t = 0f;
        while (t < 1.2f)
        {
          p.SetLookDir(mountWay, 0f);
          p.SetControls(new Vector3(0f, 0f, 1f), false, false, false, false, false, false, false, false, false, false, false);
          yield return null;
          t += Time.deltaTime;
        }
        yield return Shot(c, kit.Tag + "_ride_three", p, 35f, 4.2f, 0.4f, 1.2f);
        yield return Shot(c, kit.Tag + "_ride_side", p, 90f, 4.2f, 0.4f, 1.2f);
        yield return Shot(c, kit.Tag + "_ride_close", p, 50f, 1.8f, 0.2f, 1.6f);
        // The player gets off before the horse is removed.
        p.StopDoodadControl();
        p.AttachStop();
        yield return new WaitForSeconds(1f);
      }
      PilotKit.Remove(_horse);
      _horse = null;
      // Everything in the bag except equipped items is cleared, which drops the leftover saddle.
      PilotKit.ClearBagBut(i => i.m_equipped);
      yield return new WaitForSeconds(0.5f);
    }

    /// <summary>
    /// The daldaza kit is run at noon with only the given parts. Each part is written as
    /// "model:bone", and the side comes from the bone's name.
    /// </summary>
    internal static IEnumerator FromZero(TestPilot.Check c, string[] parts)
    {
      var source = Kits.First(k => k.Tag == "daldaza");
      var list = new List<Part>();
      foreach (var one in parts)
      {
        // The last colon splits the model from the bone, for example
        // "MP_LegendModel_Daldaza_ShinL:LeftLeg" gives bone LeftLeg and side left. Entries with no
        // colon, or one at the start, are skipped.
        int cut = one.LastIndexOf(':');
        if (cut <= 0) continue;
        string bone = one.Substring(cut + 1);
        string side = bone.StartsWith("Left", StringComparison.Ordinal) ? "left"
          : bone.StartsWith("Right", StringComparison.Ordinal) ? "right" : "";
        list.Add(P(one.Substring(0, cut), bone, side));
      }
      // Every field but Parts comes from the daldaza entry, and Noon is forced on.
      var kit = new Kit { Tag = source.Tag, Creator = source.Creator, Wear = source.Wear,
        Vanilla = source.Vanilla, Weapon = source.Weapon, WeaponId = source.WeaponId,
        VanillaWeapon = source.VanillaWeapon, Draw = source.Draw, Noon = true, Parts = list.ToArray() };
      c.Put("fz_expected_parts", list.Count.ToString(CultureInfo.InvariantCulture));
      NoGrass();
      yield return One(c, kit);
      yield return Restore(c);
    }

    private static IEnumerator Restore(TestPilot.Check c)
    {
      Player p = PilotKit.Me;
      // A player still riding is taken off before the horse is removed.
      if (p.IsAttached()) { p.StopDoodadControl(); p.AttachStop(); }
      if (_horse != null) { PilotKit.Remove(_horse); _horse = null; }
      if (_stand != null) { PilotKit.Remove(_stand); _stand = null; }
      // Event settings, white winters, hair and beard, and grass are each put back only when
      // recorded, and their markers are reset, so the next run records afresh.
      Loud();
      if (_winter >= 0) { PilotKit.Cfg("6 - World", "White winters", _winter == 1); _winter = -1; }
      p.UnequipAllItems();
      PilotKit.ClearBag();
      Hand(p, true);
      // Back to the player's own hair and beard.
      if (_hair != null) { p.SetHair(_hair); p.SetBeard(_beard); _hair = null; _beard = null; }
      if (_grass >= 0f && ClutterSystem.instance != null)
      {
        ClutterSystem.instance.m_amountScale = _grass;
        if (Rebuild != null) Rebuild(ClutterSystem.instance) = true;
        _grass = -1f;
      }
      p.SetGodMode(false);
      // The debug time of day is switched off and the forced environment cleared, returning time
      // and weather to the game.
      if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = false; EnvMan.instance.SetForceEnvironment(""); }
      yield return null;
    }
  }
}
