/*
 * Brightens and fades the emission of armour materials when a character is hit, and names rune
 * items on their tooltips. The Arm methods must run first: they set each material's resting
 * emission and record its peak, duration and rest, and until one succeeds Hit and Tick return at
 * once. Hit lights the local character straight away and raises a counter on the owned ZDO. Tick,
 * called repeatedly, compares that counter on other characters to light them too, advances each
 * flash in Fade, and holds night materials up as it gets dark. RuneGuide appends a line to
 * matching item tooltips and gives a one-time Hugin tip once a pumpkin is carried.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace CysaRa.Content
{
    // The glow that runs down the runes when a rune armour is hit.
    //
    // When the character is struck the runes brighten and then run back down, and the next hit does
    // it again.
    //
    // The emission is set in a MaterialPropertyBlock, which writes per renderer and slot rather than
    // editing the shared material. So the hit glows the character it was dealt to and nobody else.
    internal static class RuneGlow
    {
        // Out fast and down slowly is what made it read as a hit.
        internal const float Rise = 0.08f;
        /// <summary>
        /// The share of a glow's lifetime spent at full level; with a lifetime of 1 second it stays
        /// full until 0.45 s and fades after that.
        /// </summary>
        internal const float Hold = 0.45f;

        /// <summary>
        /// One character's running flash; Shown, Slot, Peak and Rest are parallel lists, so entry i
        /// of each belongs to the same renderer and slot.
        /// </summary>
        private sealed class Lit
        {
            /// <summary>
            /// The time the flash started; Fade and Shown take the age as the current time minus
            /// this.
            /// </summary>
            internal float Since;
            internal readonly List<Renderer> Shown = new List<Renderer>();

            // -1 when the renderer has one material.
            internal readonly List<int> Slot = new List<int>();
            internal readonly List<float> Peak = new List<float>();
            internal readonly List<float> Rest = new List<float>();
            /// <summary>
            /// Starts at 0.5 and is raised by Light to the longest lifetime among the runes found,
            /// so every rune on a character fades together.
            /// </summary>
            internal float Lasts = 0.5f;
        }

        /// <summary>
        /// Keyed by the shared material; the vector packs peak in x, lifetime in y and resting
        /// level in z.
        /// </summary>
        private static readonly Dictionary<Material, Vector3> Runes = new Dictionary<Material, Vector3>();
        /// <summary>
        /// The last hit counter read from each other character's ZDO, so Look lights them only when
        /// it changes.
        /// </summary>
        private static readonly Dictionary<Player, int> Seen = new Dictionary<Player, int>();
        /// <summary>
        /// Characters mid-flash; an entry is removed by Fade once its lifetime ends or the
        /// character is destroyed.
        /// </summary>
        private static readonly Dictionary<Player, Lit> Glowing = new Dictionary<Player, Lit>();
        /// <summary>
        /// Scratch list, because a dictionary cannot have keys removed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Player> Gone = new List<Player>();
        /// <summary>
        /// Scratch list reused for renderer lookups; every user clears it before and after.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>();
        /// <summary>
        /// The ZDO key holding a character's hit count.
        /// </summary>
        private static readonly int HitKey = StringExtensionMethods.GetStableHashCode("mp_rune_hit");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Created on first use by Fade or Night and shared, so each renderer's block is read into
        /// it before being written back.
        /// </summary>
        private static MaterialPropertyBlock _block;
        /// <summary>
        /// Next time Look may run; it is polled at most every 0.2 s.
        /// </summary>
        private static float _lookAt;
        /// <summary>
        /// Set by the first failure so the warning is logged only once.
        /// </summary>
        private static bool _failed;

        // What night holds each rune material to, by material name.
        private static readonly Dictionary<string, float> Nights =
            new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Per character, the renderer and slot pairs that carry a night material; Night clears it
        /// every 4 s so changed gear is picked up.
        /// </summary>
        private static readonly Dictionary<Player, List<KeyValuePair<Renderer, int>>> NightParts =
            new Dictionary<Player, List<KeyValuePair<Renderer, int>>>();
        /// <summary>
        /// Next time Night runs, every 0.5 s.
        /// </summary>
        private static float _nightAt;
        /// <summary>
        /// Next time the NightParts cache is emptied.
        /// </summary>
        private static float _nightLook;

        // How many rune materials are armed, and how many characters are glowing.
        internal static int Armed { get { return Runes.Count; } }
        internal static int Lighting { get { return Glowing.Count; } }

        /// <summary>
        /// Strips the suffix added to instanced copies so they match the names stored in Nights.
        /// </summary>
        private static string Plain(Material material)
        {
            return material.name.Replace(" (Instance)", "");
        }

        /// <summary>
        /// Zero around midday and one towards night: at day fraction 0.3 the distance from 0.5 is
        /// 0.2, minus 0.16 gives 0.04, over 0.1 gives 0.4; from 0.26 away onward it clamps to 1.
        /// </summary>
        internal static float Dark()
        {
            if (EnvMan.instance == null) return 0f;
            return Mathf.Clamp01((Mathf.Abs(EnvMan.instance.GetDayFraction() - 0.5f) - 0.16f) / 0.1f);
        }

        // Returns false for a material that cannot be made to glow, which is the usual answer rather
        // than an error: a plain texture, or one with no emission map.
        internal static bool Arm(Material material, float peak, float lasts, float rest)
        {
            // A zero or negative peak would leave nothing to flash.
            if (material == null || peak <= 0f) return false;
            if (!material.HasProperty(EmissionId) || !material.HasProperty("_EmissionMap")) return false;
            if (material.GetTexture("_EmissionMap") == null) return false;

            // The resting level cannot exceed the peak; a rest of 3 with a peak of 2 becomes 2.
            rest = Mathf.Clamp(rest, 0f, peak);
            // Writes the shared material, so every renderer using it rests at this level; Fade's
            // final pass returns to the same value through its property block.
            material.SetColor(EmissionId, Color.white * rest);
            material.EnableKeyword("_EMISSION");
            material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            // Arming again overwrites the earlier entry; lifetimes below 0.5 s are raised to 0.5.
            Runes[material] = new Vector3(peak, Mathf.Max(0.5f, lasts), rest);
            return true;
        }

        // As above, and the runes are joined against the nights list.
        internal static int ArmParts(GameObject prefab, float peak, float lasts, float rest, string skip, float night)
        {
            int armed = ArmParts(prefab, peak, lasts, rest, skip);
            // Only materials present in Runes get a night level, including ones armed by an
            // earlier call, and the level is stored under the plain name.
            if (night > 0f && prefab != null)
            {
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m != null && Runes.ContainsKey(m)) Nights[Plain(m)] = night;
                    }
                }
            }
            return armed;
        }

        // Walks the prefab's renderers and arms every material whose name does not end in skip.
        // Returns how many it armed.
        internal static int ArmParts(GameObject prefab, float peak, float lasts, float rest, string skip)
        {
            int armed = 0;
            // Nothing is armed when the prefab is missing or the peak is zero or less.
            if (prefab == null || peak <= 0f) return 0;

            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                // Particles, trails and lines are left alone.
                if (r is ParticleSystemRenderer) continue;
                if (r is TrailRenderer || r is LineRenderer) continue;

                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || m.name.EndsWith(skip, StringComparison.Ordinal)) continue;
                    // A material shared by several renderers is armed and counted once, with the
                    // values of the first pass that reached it.
                    if (Runes.ContainsKey(m)) continue; // the same material on another renderer
                    if (Arm(m, peak, lasts, rest)) armed++;
                }
            }
            return armed;
        }

        // Lights the player's runes and, on the owner, counts the hit so others light them too.
        internal static void Hit(Player player)
        {
            // Blind turns the flash off entirely, and no counter is raised.
            if (Runes.Count == 0 || player == null || LegendFx.Blind) return;
            try
            {
                // When no rune renderer was found nothing was lit, and the counter is left
                // unchanged.
                if (!Light(player)) return;

                ZNetView view = player.GetComponent<ZNetView>();
                // Only the owner writes the counter; other clients see the change in Look.
                ZDO zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
                if (zdo != null) zdo.Set(HitKey, zdo.GetInt(HitKey, 0) + 1);
            }
            catch (Exception ex) { Fail(ex); }
        }

        internal static void Tick()
        {
            if (Runes.Count == 0) return;
            try
            {
                float now = Time.time;
                // Checking ZDOs every frame is not needed, so Look is throttled to five times a
                // second.
                if (now >= _lookAt)
                {
                    _lookAt = now + 0.2f;
                    Look();
                }
                // Fade runs every Tick so the flash is smooth.
                if (Glowing.Count > 0) Fade(now);
                if (Nights.Count > 0 && now >= _nightAt)
                {
                    _nightAt = now + 0.5f;
                    Night(now);
                }
            }
            catch (Exception ex) { Fail(ex); }
        }

        private static void Look()
        {
            Player local = Player.m_localPlayer;
            Gone.Clear();
            // Destroyed characters compare equal to null under Unity's equality, so their entries
            // are gathered and removed here.
            foreach (Player p in Seen.Keys)
            {
                if (p == null) Gone.Add(p);
            }
            foreach (Player p in Gone) Seen.Remove(p);
            Gone.Clear();

            foreach (Player p in Player.GetAllPlayers())
            {
                // The local character is skipped because Hit has already lit it directly.
                if (p == null || p == local) continue;
                ZNetView view = p.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null) continue;

                int count = zdo.GetInt(HitKey, 0);
                int was;
                // The first sighting only records a baseline, so hits dealt before the character
                // came into view do not flash.
                if (!Seen.TryGetValue(p, out was))
                {
                    Seen[p] = count;
                    continue;
                }
                // Any change lights the character once, however many hits it covers.
                if (count == was) continue;
                Seen[p] = count;
                Light(p);
            }
        }

        // True if the character is glowing after this, which needs a renderer carrying a rune.
        private static bool Light(Player player)
        {
            Lit existing;
            if (Glowing.TryGetValue(player, out existing))
            {
                // Already lit, so a second hit goes straight back to full rather than stacking.
                existing.Since = Time.time - Rise;
                return true;
            }

            Lit lit = new Lit();
            Found.Clear();
            // Inactive renderers are left out.
            player.GetComponentsInChildren(false, Found);
            foreach (Renderer r in Found)
            {
                if (r == null) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Vector3 rune;
                    if (mats[i] != null && Runes.TryGetValue(mats[i], out rune))
                    {
                        lit.Shown.Add(r);
                        // A single-material renderer gets -1 so the property block is set for the
                        // whole renderer rather than one slot.
                        lit.Slot.Add(mats.Length == 1 ? -1 : i);
                        lit.Peak.Add(rune.x);
                        lit.Rest.Add(rune.z);
                        lit.Lasts = Mathf.Max(lit.Lasts, rune.y);
                    }
                }
            }
            Found.Clear();

            // Nothing is stored when the character wears no armed material.
            if (lit.Shown.Count == 0) return false;

            lit.Since = Time.time;
            Glowing[player] = lit;
            return true;
        }

        // Holds the night materials up to their night level as it gets dark, on characters that are
        // not glowing from a hit.
        private static void Night(float now)
        {
            _block = _block ?? new MaterialPropertyBlock();
            // Blind turns the night level off.
            float dark = LegendFx.Blind ? 0f : Dark();

            // Every 4 s the cached parts are dropped so they are rebuilt from the current
            // renderers.
            if (now >= _nightLook)
            {
                _nightLook = now + 4f;
                NightParts.Clear();
            }

            foreach (Player player in Player.GetAllPlayers())
            {
                // Characters mid-flash are skipped so Night and Fade do not both write the same
                // property block.
                if (player == null || Glowing.ContainsKey(player)) continue;

                List<KeyValuePair<Renderer, int>> shown;
                if (!NightParts.TryGetValue(player, out shown))
                {
                    shown = new List<KeyValuePair<Renderer, int>>();
                    Found.Clear();
                    player.GetComponentsInChildren(false, Found);
                    foreach (Renderer r in Found)
                    {
                        if (r == null) continue;
                        Material[] mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                        {
                            if (mats[i] != null && Nights.ContainsKey(Plain(mats[i])))
                            {
                                shown.Add(new KeyValuePair<Renderer, int>(r, mats.Length == 1 ? -1 : i));
                            }
                        }
                    }
                    Found.Clear();
                    NightParts[player] = shown;
                }

                foreach (KeyValuePair<Renderer, int> item in shown)
                {
                    Renderer r = item.Key;
                    if (r == null) continue;
                    // The material is read again from the slot, so a material no longer named in
                    // Nights is passed over.
                    Material m = item.Value < 0 ? r.sharedMaterial : r.sharedMaterials[item.Value];
                    if (m == null) continue;

                    float level;
                    if (!Nights.TryGetValue(Plain(m), out level)) continue;

                    Color shade = m.GetColor(EmissionId);
                    // The glow never drops below the material's own emission: with emission 0.2,
                    // night level 1.5 and dark 0.4 it is held at 0.6.
                    Color held = Color.white * Mathf.Max(shade.maxColorComponent, level * dark);

                    if (item.Value < 0)
                    {
                        r.GetPropertyBlock(_block);
                        _block.SetColor(EmissionId, held);
                        r.SetPropertyBlock(_block);
                    }
                    else
                    {
                        r.GetPropertyBlock(_block, item.Value);
                        _block.SetColor(EmissionId, held);
                        r.SetPropertyBlock(_block, item.Value);
                    }
                }
            }
        }

        // Up fast, held, then down slowly. Zero outside the glow's lifetime.
        internal static float Level(float age, float lasts)
        {
            // Outside the lifetime the level is zero.
            if (age < 0f || age >= lasts) return 0f;
            // The rise is linear: with Rise 0.08, an age of 0.04 gives 0.5.
            if (age < Rise) return age / Rise;
            float eased = lasts * Hold;
            if (age < eased) return 1f;
            // Squared ease out: with lifetime 1, full ends at 0.45, and age 0.725 gives left 0.5
            // and level 0.25; the 0.01 floor avoids a division by zero.
            float left = (age - eased) / Mathf.Max(0.01f, lasts - eased);
            return (1f - left) * (1f - left);
        }

        private static void Fade(float now)
        {
            _block = _block ?? new MaterialPropertyBlock();
            Gone.Clear();

            foreach (KeyValuePair<Player, Lit> item in Glowing)
            {
                Lit lit = item.Value;
                float age = now - lit.Since;
                // A finished or destroyed entry still gets this last pass at level zero, so
                // renderers are written back to their resting level before the entry is removed.
                bool done = item.Key == null || age >= lit.Lasts;
                // Ease out, so it settles to the glow the armour had before instead of jumping off it.
                float level = done ? 0f : Level(age, lit.Lasts);

                for (int i = 0; i < lit.Shown.Count; i++)
                {
                    Renderer r = lit.Shown[i];
                    if (r == null) continue;
                    int slot = lit.Slot[i];
                    if (slot < 0) r.GetPropertyBlock(_block);
                    else r.GetPropertyBlock(_block, slot);

                    // Level 0 gives the resting level and 1 the peak, per rune.
                    _block.SetColor(EmissionId, Color.white * Mathf.Lerp(lit.Rest[i], lit.Peak[i], level));

                    if (slot < 0) r.SetPropertyBlock(_block);
                    else r.SetPropertyBlock(_block, slot);
                }
                if (done) Gone.Add(item.Key);
            }

            // Removed after the loop, since Glowing cannot change while it is enumerated.
            foreach (Player p in Gone) Glowing.Remove(p);
            Gone.Clear();
        }

        // The highest resting glow among the runes the character wears.
        internal static float Resting(Player player)
        {
            float rest = 0f;
            // No character means no rest.
            if (player == null) return 0f;
            Found.Clear();
            player.GetComponentsInChildren(false, Found);
            foreach (Renderer r in Found)
            {
                if (r == null) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    Vector3 rune;
                    if (m != null && Runes.TryGetValue(m, out rune)) rest = Mathf.Max(rest, rune.z);
                }
            }
            Found.Clear();
            return rest;
        }

        // Where the glow is now: mid-flash when lit, otherwise Resting.
        internal static float Shown(Player player)
        {
            Lit lit;
            // When the character is not mid-flash this falls back to the resting level.
            if (player == null || !Glowing.TryGetValue(player, out lit)) return Resting(player);

            float level = Level(Time.time - lit.Since, lit.Lasts);
            float shown = 0f;
            // Reports the brightest rune, matching Resting's use of the highest rest.
            for (int i = 0; i < lit.Peak.Count; i++)
            {
                shown = Mathf.Max(shown, Mathf.Lerp(lit.Rest[i], lit.Peak[i], level));
            }
            return shown;
        }

        // Drops everything kept about characters.
        internal static void Forget()
        {
            // Armed materials and night levels are kept; only per-character state is dropped.
            Glowing.Clear();
            Seen.Clear();
            NightParts.Clear();
        }

        private static void Fail(Exception ex)
        {
            // Later failures are silent; the Hit and Tick calls that fail stop at that point.
            if (_failed) return;
            _failed = true;
            Plugin.Log.LogWarning("Rune armour could not light its runes after a hit, so they stay dark. This is only logged once. " + ex);
        }
    }

    // Names what the rune pieces and devices are, on the item tooltip.
    [HarmonyLib.HarmonyPatch]
    internal static class RuneGuide
    {
        /// <summary>
        /// The topic key handed to BossHugin.Show for the Hallow pieces tip.
        /// </summary>
        internal const string HuginName = "mp_hallow_pieces";

        // Every device the guide names.
        internal static readonly string[] Devices =
        {
            "battery", "post", "eldflaug", "leapshield", "leapstone", "vindbelgr", "loftbelgr",
            "eldkoll", "vatnsmunnr", "runaljos", "stikill", "sled", "hvel", "valshamr",
            "leidarsteinn", "svifsteinn", "jafnsteinn", "fylgivagn", "eldmunnr", "hrimmunnr",
            "gneistmunnr", "ljosgeisli", "spegill", "skotbelgr", "smidshofud", "vogga", "vaengr",
            "gneistasteinn",
        };

        // What the prefab is, as the guide names it.
        private static readonly Dictionary<string, string> Prefabs = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["MP_DeviceBattery"] = "battery",
            ["MP_DeviceBatteryBig"] = "battery",
            ["MP_BatteryPost"] = "post",

            ["MP_Rune_Eldflaug"] = "eldflaug",
            ["MP_Part_Eldflaug"] = "eldflaug",
            ["MP_RuneLeapShield"] = "leapshield",
            ["MP_LeapStone"] = "leapstone",
            ["MP_Rune_Vindbelgr"] = "vindbelgr",
            ["MP_Part_Vindbelgr"] = "vindbelgr",
            ["MP_Rune_Loftbelgr"] = "loftbelgr",
            ["MP_Part_Loftbelgr"] = "loftbelgr",
            ["MP_Rune_Eldkoll"] = "eldkoll",
            ["MP_Part_Eldkoll"] = "eldkoll",
            ["MP_Rune_Vatnsmunnr"] = "vatnsmunnr",
            ["MP_Part_Vatnsmunnr"] = "vatnsmunnr",
            ["MP_Rune_Runaljos"] = "runaljos",
            ["MP_Rune_Stikill"] = "stikill",
            ["MP_RuneSled"] = "sled",
            ["MP_Rune_Hvel"] = "hvel",
            ["MP_Part_Hvel"] = "hvel",
            ["MP_Rune_Valshamr"] = "valshamr",
            ["MP_Rune_Leidarsteinn"] = "leidarsteinn",
            ["MP_Rune_Svifsteinn"] = "svifsteinn",
            ["MP_Rune_Jafnsteinn"] = "jafnsteinn",
            ["MP_Rune_Fylgivagn"] = "fylgivagn",
            ["MP_Rune_Eldmunnr"] = "eldmunnr",
            ["MP_Part_Eldmunnr"] = "eldmunnr",
            ["MP_Rune_Hrimmunnr"] = "hrimmunnr",
            ["MP_Part_Hrimmunnr"] = "hrimmunnr",
            ["MP_Rune_Gneistmunnr"] = "gneistmunnr",
            ["MP_Part_Gneistmunnr"] = "gneistmunnr",
            ["MP_Rune_Ljosgeisli"] = "ljosgeisli",
            ["MP_Part_Ljosgeisli"] = "ljosgeisli",
            ["MP_Rune_Spegill"] = "spegill",
            ["MP_Part_Spegill"] = "spegill",
            ["MP_Rune_Skotbelgr"] = "skotbelgr",
            ["MP_Part_Skotbelgr"] = "skotbelgr",
            ["MP_Part_Smidshofud"] = "smidshofud",
            ["MP_Part_Vogga"] = "vogga",
            ["MP_Part_Vaengr"] = "vaengr",
            ["MP_Part_Gneistasteinn"] = "gneistasteinn",
        };

        /// <summary>
        /// Next time Listen checks the bag, every 2 s.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Static, so the tip is offered once per run, whatever Show returns.
        /// </summary>
        private static bool _told;
        /// <summary>
        /// How many times the tip was shown successfully.
        /// </summary>
        internal static int Said;

        // Nothing to register.
        internal static void Register()
        {
        }

        // What a prefab's tooltip ends with, or null.
        internal static string Line(string prefab)
        {
            string key;
            // Null unless devices are on and the prefab is in Prefabs, and the key is the guide
            // name, so a rune and its part share a line.
            if (string.IsNullOrEmpty(prefab) || !RuneDevices.On || !Prefabs.TryGetValue(prefab, out key)) return null;
            return Loc.T("rune_guide_" + key);
        }

        internal static string Body()
        {
            StringBuilder text = new StringBuilder();
            text.Append(Loc.T("rune_guide_intro"));
            // The intro followed by one line per device, in the order of Devices.
            foreach (string key in Devices) text.Append('\n').Append(Loc.T("rune_guide_" + key));
            return text.ToString();
        }

        // Appends the guide line to the tooltip of a rune item.
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(global::ItemDrop.ItemData), nameof(global::ItemDrop.ItemData.GetTooltip), new Type[] { typeof(global::ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void Tooltip(global::ItemDrop.ItemData item, ref string __result)
        {
            // Items with no drop prefab have no name to look up.
            if (__result == null || item == null || item.m_dropPrefab == null) return;
            string line = Line(item.m_dropPrefab.name);
            // The guide line goes after a blank line at the end of the tooltip.
            if (line != null) __result = __result + "\n\n" + line;
        }

        // Whether the bag holds the Hallow pumpkin.
        internal static bool HasPumpkin(Inventory bag)
        {
            // The bag must not be null; Listen checks it before calling.
            foreach (global::ItemDrop.ItemData it in bag.GetAllItems())
            {
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == "MP_HallowPumpkin") return true;
            }
            return false;
        }

        // Once a pumpkin is in the local player's bag, Hugin gives the Hallow pieces tip, once.
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(global::Player), "Update")]
        private static void Listen(global::Player __instance)
        {
            // Only the local character is checked, and the throttle is tested before any inventory
            // work.
            if (__instance != global::Player.m_localPlayer || _told || Time.time < _next) return;
            _next = Time.time + 2;
            if (!HallowHunt.On || global::Player.m_localPlayer.IsDead() || global::Player.m_localPlayer.GetInventory() == null) return;
            if (!HasPumpkin(global::Player.m_localPlayer.GetInventory())) return;
            // Marked as told before Show, so a failure or a refusal is not retried.
            _told = true;
            try
            {
                if (BossHugin.Show(global::Player.m_localPlayer, HuginName, Loc.T("hallow_pieces_hugin_body"), Loc.T("hallow_pieces_hugin_label"), Loc.T("hallow_pieces_hugin_topic")))
                {
                    // Counted only when Show reports it was given.
                    Said++;
                    Plugin.Log.LogInfo("Hugin was given the Hallow pieces tip, now that a pumpkin is in the bag.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Hugin could not be given the Hallow pieces tip, so nothing is said. " + ex.Message);
            }
        }
    }
}
