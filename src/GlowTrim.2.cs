namespace CysaRa.Content;

using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;


// Brings the mod's own glow values, base colours and lights under the effect caps once the player is in the world.
[HarmonyPatch]
internal static class GlowTrim {
  // Share of the global glow cap the mod's own emission may reach.
  internal const float Under = 0.95f;


  // Glow cap for worn set pieces.
  internal const float GearPeak = 0.35f;


  // Every material the game's own prefabs use; these are copied rather than changed in place.
  private static HashSet<Material> _game;


  /// <summary>
  /// Running totals over every pass; they are never reset between passes.
  /// </summary>
  internal static int Trimmed;
  internal static int Dimmed;


  // Once the local player spawns, and again whenever the effects level drops below the one last trimmed at.
  [HarmonyPostfix]
  [HarmonyPriority(Priority.Last)]
  [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
  private static void Ready(Player __instance) {
    if (__instance == null || __instance != Player.m_localPlayer || LegendFx.Blind) {
      return;
    }

    int level = (int)LegendFx.Level;
    // A level at or above the last trimmed one is skipped; only a drop re-runs the trim, because
    // each pass only lowers values and never restores them.
    if (_step >= 0 && level >= _step) {
      return;
    }

    // Stored before trimming, so a pass that throws is not retried at the same level.
    _step = level;

    try {
      var watch = Stopwatch.StartNew();
      Trim();
      Plugin.Detail($"Glow trim: {Trimmed} glow value(s) and {Dimmed} light(s) brought under the caps in {watch.ElapsedMilliseconds} ms.");
    } catch (System.Exception ex) {
      Plugin.Detail($"Glow trim could not finish: {ex.Message}");
    }
  }


  // Our own: any name bearing one of the mod's two prefixes.
  internal static bool Mine(string name) {
    if (string.IsNullOrEmpty(name)) {
      return false;
    }

    for (int i = 0; i < Ours.Length; i++) {
      if (name.StartsWith(Ours[i], System.StringComparison.Ordinal)) {
        return true;
      }
    }

    return false;
  }


  // The first matching prefix wins, so a variant listed before its parent keeps its own cap; the result never passes the given cap.
  private static float Pick(KeyValuePair<string, float>[] list, string name, float cap) {
    for (int i = 0; i < list.Length; i++) {
      if (name.StartsWith(list[i].Key, System.StringComparison.Ordinal)) {
        return Mathf.Min(list[i].Value, cap);
      }
    }

    return cap;
  }


  // Fittings whose lights are left as authored.
  internal static bool RoomLight(string name) {
    if (string.IsNullOrEmpty(name)) {
      return false;
    }

    for (int i = 0; i < RoomLights.Length; i++) {
      if (name.StartsWith(RoomLights[i], System.StringComparison.Ordinal)) {
        return true;
      }
    }

    return false;
  }


  // A worn set piece - helmet, chest, legs or shoulder - from a legend or the vault gets the gear cap.
  internal static bool Gear(GameObject prefab) {
    ItemDrop drop = prefab.GetComponent<ItemDrop>();
    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) {
      return false;
    }

    ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
    bool worn =
      type == ItemData.ItemType.Shoulder
      || type == ItemData.ItemType.Chest
      || type == ItemData.ItemType.Legs
      || type == ItemData.ItemType.Helmet;
    return worn
      && (prefab.name.StartsWith("MP_Legend_", System.StringComparison.Ordinal)
        || prefab.name.StartsWith("MP_Vault_", System.StringComparison.Ordinal));
  }


  internal static void Trim() {
    // The mod's own glow stays a little under the global cap; with a cap of 2, for example, most
    // is 1.9.
    float most = FxCalm.GlowCap * Under;
    float ember = FxCalm.LampCap;
    float reach = FxCalm.ReachCap;

    // A prefab listed in both the scene and the item database is trimmed only once.
    HashSet<GameObject> seen = [];
    List<GameObject> roots = new(1024);

    if (ZNetScene.instance != null) {
      foreach (GameObject root in ZNetScene.instance.m_prefabs) {
        if (root != null && Mine(root.name) && seen.Add(root)) {
          roots.Add(root);
        }
      }
    }

    if (ObjectDB.instance != null) {
      foreach (GameObject root in ObjectDB.instance.m_items) {
        if (root != null && Mine(root.name) && seen.Add(root)) {
          roots.Add(root);
        }
      }
    }

    foreach (GameObject root in roots) {
      // Worn set pieces take the lower of GearPeak and most; every other prefab takes its prefix
      // cap from Own, clamped to most.
      Glow(root, Gear(root) ? Mathf.Min(GearPeak, most) : Pick(Own, root.name, most));

      // A factor of 1 or more means no darkening, so only prefixes listed in Pale are shaded.
      float fade = Pick(Pale, root.name, 1f);
      if (fade < 1f) {
        Shade(root, fade);
      }

      // MP_UW_ prefabs and room fittings keep their lights exactly as authored.
      if (!root.name.StartsWith("MP_UW_", System.StringComparison.Ordinal) && !RoomLight(root.name)) {
        Lamp(root, Pick(OwnLamp, root.name, ember), reach);
      }
    }
  }


  // Every material whose strongest emission channel passes the cap is scaled down to it, all channels by one factor so the hue survives. The
  // game's own materials are copied first; the mod's own are changed in place. Particle, trail, line and billboard renderers and rarity shells
  // are skipped.
  internal static void Glow(GameObject prefab, float most) {
    prefab.GetComponentsInChildren<Renderer>(true, Shown);
    for (int i = 0; i < Shown.Count; i++) {
      Renderer renderer = Shown[i];
      if (
        renderer == null
        || renderer is ParticleSystemRenderer
        || renderer is TrailRenderer
        || renderer is LineRenderer
        || renderer is BillboardRenderer
        || renderer.gameObject.name.StartsWith("MP_RarityShell", System.StringComparison.Ordinal)
      ) {
        continue;
      }

      Material[] mats = renderer.sharedMaterials;
      bool changed = false;

      for (int m = 0; m < mats.Length; m++) {
        Material mat = mats[m];
        if (mat == null || Peak(mat) <= most) {
          continue;
        }

        // A material shared with the game's own prefabs is swapped for a copy, so the game's
        // objects keep their original glow.
        if (Game(mat)) {
          mats[m] = Copy(mat, most);
          changed = true;
        } else {
          Lower(mat, most);
        }

        // This counts every material over the cap, whether it was copied or lowered in place.
        Trimmed++;
      }

      // sharedMaterials hands back a copy, so replaced slots are written back.
      if (changed) {
        renderer.sharedMaterials = mats;
      }
    }

    Shown.Clear();
  }


  // Darkens the base colour of every material on the prefab, on a copy marked so it is never darkened twice.
  private static void Shade(GameObject prefab, float by) {
    prefab.GetComponentsInChildren<Renderer>(true, Shown);
    for (int i = 0; i < Shown.Count; i++) {
      Renderer renderer = Shown[i];
      if (
        renderer == null
        || renderer is ParticleSystemRenderer
        || renderer is TrailRenderer
        || renderer is LineRenderer
      ) {
        continue;
      }

      Material[] mats = renderer.sharedMaterials;
      bool changed = false;

      for (int m = 0; m < mats.Length; m++) {
        Material mat = mats[m];
        // The suffix check stops a second pass, after the effects level drops, from darkening an
        // already darkened copy again.
        if (mat == null || !mat.HasProperty("_Color") || mat.name.EndsWith("_MPPale", System.StringComparison.Ordinal)) {
          continue;
        }

        // Each renderer gets its own copy here, with no cache, so the source material is never
        // changed.
        Material pale = new Material(mat);
        pale.name = mat.name + "_MPPale";
        Color c = pale.GetColor("_Color");
        pale.SetColor("_Color", new Color(c.r * by, c.g * by, c.b * by, c.a));
        mats[m] = pale;
        changed = true;
      }

      if (changed) {
        renderer.sharedMaterials = mats;
      }
    }

    Shown.Clear();
  }


  // Lights past the lamp cap are dimmed and ranges past the reach cap shortened; directional lights and FxLamp lights are left as authored.
  private static void Lamp(GameObject prefab, float most, float reach) {
    prefab.GetComponentsInChildren<Light>(true, Lamps);
    for (int i = 0; i < Lamps.Count; i++) {
      Light light = Lamps[i];
      if (
        light == null
        || light.type == LightType.Directional
        || light.GetComponent<FxLamp>() != null
      ) {
        continue;
      }

      // Intensity and range are each counted in Dimmed, so one light can add two.
      if (light.intensity > most) {
        light.intensity = most;
        Dimmed++;
      }

      if (light.range > reach) {
        light.range = reach;
        Dimmed++;
      }
    }

    Lamps.Clear();
  }


  // The brightest channel over every emission property the material has; zero when it has none.
  internal static float Peak(Material mat) {
    float top = 0f;

    for (int i = 0; i < Glows.Length; i++) {
      if (mat.HasProperty(Glows[i])) {
        Color c = mat.GetColor(Glows[i]);
        top = Mathf.Max(top, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
      }
    }

    return top;
  }


  /// <summary>
  /// Each emission property is scaled on its own, by the same factor on every channel. For example,
  /// (2, 1, 0.5) with most 1 becomes (1, 0.5, 0.25).
  /// </summary>
  internal static void Lower(Material mat, float most) {
    for (int i = 0; i < Glows.Length; i++) {
      if (!mat.HasProperty(Glows[i])) {
        continue;
      }

      Color c = mat.GetColor(Glows[i]);
      float peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
      if (peak > most) {
        float scale = most / peak;
        mat.SetColor(Glows[i], new Color(c.r * scale, c.g * scale, c.b * scale, c.a));
      }
    }
  }


  // A game material is copied once per cap and the copy reused.
  private static Material Copy(Material mat, float most) {
    // The instance id, shifted left, is combined with the cap in thousandths, so one material
    // trimmed to two different caps gets two copies.
    long key = ((long)mat.GetInstanceID() << 16) ^ Mathf.RoundToInt(most * 1000f);
    // A cached copy Unity has destroyed compares equal to null, so it is rebuilt.
    if (Made.TryGetValue(key, out Material made) && made != null) {
      return made;
    }

    Material fresh = new Material(mat);
    fresh.name = mat.name + "_MPTrim";
    Lower(fresh, most);
    Made[key] = fresh;
    return fresh;
  }


  private static bool Game(Material mat) {
    // Built once from every non-mod prefab and then kept, so materials added to the game later are
    // never counted as game materials.
    if (_game == null) {
      _game = [];
      List<Renderer> scanned = new(32);

      if (ZNetScene.instance != null) {
        foreach (GameObject go in ZNetScene.instance.m_prefabs) {
          if (go == null || Mine(go.name)) {
            continue;
          }

          go.GetComponentsInChildren<Renderer>(true, scanned);
          for (int i = 0; i < scanned.Count; i++) {
            if (scanned[i] != null) {
              foreach (Material m in scanned[i].sharedMaterials) {
                if (m != null) {
                  _game.Add(m);
                }
              }
            }
          }
        }
      }

      if (ObjectDB.instance != null) {
        foreach (GameObject go in ObjectDB.instance.m_items) {
          if (go == null || Mine(go.name)) {
            continue;
          }

          go.GetComponentsInChildren<Renderer>(true, scanned);
          for (int i = 0; i < scanned.Count; i++) {
            if (scanned[i] != null) {
              foreach (Material m in scanned[i].sharedMaterials) {
                if (m != null) {
                  _game.Add(m);
                }
              }
            }
          }
        }
      }
    }

    return _game.Contains(mat);
  }


  private static readonly string[] Glows = [
    "_EmissionColor",
    "_EmissiveColor",
    "_GlowColor",
  ];

  private static readonly string[] Ours = ["MP_", "MPL_"];


  // Glow caps per name prefix; the first matching prefix wins.
  private static readonly System.Collections.Generic.KeyValuePair<string, float>[] Own = [
    new("MP_Part_Vaengr", 0.08f),
    new("MP_Gleipnir", 0.3f),
    new("MP_DrownedEmber", 0.8f),
    new("MP_LanternRing_", 0.6f),
    new("MP_Rune_Eldflaug", 1f),
    new("MP_Legend_AllarixHrodvitnir_Wolf", 0.45f),
    new("MP_Portal", 0.8f),
    new("MP_Fish_", 1f),
    new("MP_Rune", 1.2f),
    new("MP_WayStone", 1.2f),
    new("MP_TravelStone", 1.2f),
  ];


  // Light intensity caps per name prefix.
  private static readonly KeyValuePair<string, float>[] OwnLamp = [
    new("MP_Portal", 0.9f),
    new("MP_LanternRing_", 0.8f),
    new("MP_Legend_AllarixHrodvitnir_Wolf", 0.8f),
  ];


  private static readonly string[] RoomLights = [
    "MP_Rune_Runaljos",
    "MP_BrightLantern_",
    "MP_WispLantern_",
  ];


  // Prefixes whose base colour is darkened, by the given factor.
  private static readonly KeyValuePair<string, float>[] Pale = [
    new("MP_Part_Vaengr", 0.6f),
    new("MP_SeaPlatter", 0.7f),
  ];


  private static readonly Dictionary<long, Material> Made = new();
  private static readonly List<Renderer> Shown = new(32);
  private static readonly List<Light> Lamps = new(8);
  /// <summary>
  /// -1 means no trim has run yet, so the first spawn always trims.
  /// </summary>
  private static int _step = -1;
}
