/*
 * Lets the local player hold a bound key while wielding, or else wearing, a legendary item that
 * carries a name-in-lights rule. Holding the key long enough sends a package describing a glowing
 * name to every peer. Each receiver clamps the values, drops repeats from the same caster, may
 * grant a timed blessing to friendly players nearby, and runs a coroutine that builds a light
 * column, a spinning rune ring and extruded letter meshes, then destroys them. Light writes the
 * package fields in a fixed order that Heard must read back in the same order. The hold and
 * cooldown fields are shared across frames and reset when the local player is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class OdinsGungnirName
    {
        /// <summary>
        /// Bound shortcuts for the rule keys. Entry and Down map a rule's Key to one of these, and
        /// any unrecognised key falls back to NameKey.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> NameKey;
        internal static ConfigEntry<KeyboardShortcut> TordafenKey;
        internal const string GungnirKey = "gungnir";
        internal const string TordafenKeyName = "tordafen";
        internal static ConfigEntry<KeyboardShortcut> LantenoKey;
        internal const string LantenoKeyName = "lanteno";
        internal static ConfigEntry<KeyboardShortcut> CreatorKey;
        internal const string CreatorKeyName = "creator";
        /// <summary>
        /// CreatorLongest caps parsed creator text, HeardLongest caps each received string, and
        /// HeardGap is the minimum number of seconds between accepted packages from one caster.
        /// </summary>
        internal const int CreatorLongest = 16;
        internal const int HeardLongest = 32;
        internal const float HeardGap = 1f;

        /// <summary>
        /// The routed RPC name. Listen registers under it and Light sends under it, so both must
        /// stay identical.
        /// </summary>
        const string Call = "MP_OdinsGungnir_Name";
        const string WitnessName = "MP_AllfathersWitness";

        /// <summary>
        /// Ids of legends whose dropped or cut text has already been logged, so each legend is
        /// reported once per process.
        /// </summary>
        static readonly HashSet<string> Told = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a caster id to the Time.time of that caster's last accepted package. Entries are
        /// never removed.
        /// </summary>
        static readonly Dictionary<long, float> HeardLast = new Dictionary<long, float>();
        /// <summary>
        /// Hashed from the same string as WitnessName, so Witnessed can find the blessing status
        /// effect on the local player.
        /// </summary>
        static readonly int WitnessHash = "MP_AllfathersWitness".GetStableHashCode();
        /// <summary>
        /// ColumnTall is passed to Column as the light's range, not as the column's height. The
        /// height comes from ColumnTop.
        /// </summary>
        const int MostShapes = 240;
        const float RimWidth = 0.34f;
        const float RingRadius = 3.2f;
        const float RingTall = 0.55f;
        const float ColumnTall = 14f;
        internal const float ColumnWide = 0.7f;
        internal const float CalmWide = 0.25f;
        internal const float CalmShade = 0.6f;
        internal const float CalmLamp = 1.2f;
        internal const float ClearUnder = 0.35f;
        internal const float LowestColumn = 0.5f;        // metres, the floor of the column's top

        /// <summary>
        /// _pressed counts the seconds the key has been held, _tried marks that this press has
        /// already attempted a cast, and _ready is the Time.time at which the cooldown ends.
        /// </summary>
        static float _pressed;
        static bool _tried;
        static float _ready;
        /// <summary>
        /// One shared status-effect asset, created lazily and rewritten by every Witness call.
        /// </summary>
        static SE_Stats _witness;

        /// <summary>
        /// Materials cached by exact colour and never evicted. A destroyed entry is detected and
        /// rebuilt.
        /// </summary>
        static readonly Dictionary<Color, Material> Golds = new Dictionary<Color, Material>();
        static readonly Dictionary<Color, Material> Reds = new Dictionary<Color, Material>();

        /// <summary>
        /// Fraction of bonus damage applied by Witnessed. It is global and holds whatever the most
        /// recent blessing sent.
        /// </summary>
        static float _damage = 0.1f;

        /// <summary>
        /// Called once per frame, since it accumulates Time.deltaTime. The rule is looked up first
        /// on the held weapon's "name_in_lights" state, then on the legend's creator NameLights,
        /// then on worn pieces.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) { _pressed = 0f; return; }

            ItemDrop.ItemData held = player.GetCurrentWeapon();
            Legend legend = held == null ? null : SupporterLegendaries.Of(held);
            GungnirName rule = LegendLibrary.StateOf<GungnirName>(legend, "name_in_lights");
            if (rule == null && legend != null && legend.NameLights != null)
            {
                rule = legend.NameLights;
            }
            if (rule == null)
            {
                // Worn replaces held with the worn piece that supplied the rule, so Light later
                // checks that piece's waking level. If no piece has a rule, both come back null.
                held = Worn(player, out rule);
            }
            // Releasing the key, or being busy, clears both the timer and _tried, so the next
            // press starts from zero.
            if (rule == null || !Down(rule) || LegendKit.Busy(player))
            {
                _pressed = 0f;
                _tried = false;
                return;
            }
            // Once a press has attempted a cast, nothing more happens until the key is released.
            if (_tried) return;

            _pressed += Time.deltaTime;
            if (_pressed < rule.Hold) return;

            _tried = true;
            // A press during cooldown still uses up the attempt. The wait is rounded up, so 2.3 s
            // remaining is reported as 3, and _ready is left unchanged.
            if (Time.time < _ready)
            {
                LegendKit.Say(player, rule.Say + "_rest", Mathf.CeilToInt(_ready - Time.time));
                return;
            }

            // The cooldown is set before Light runs, so a cast that throws still starts the
            // cooldown.
            _ready = Time.time + rule.Cooldown;
            try { Light(player, held, rule); }
            catch (Exception e) { LegendKit.Warn("Gungnir could not write the name", e); }
        }

        /// <summary>
        /// Returns the first worn piece, in WornCached order, whose legend has a name_in_lights
        /// state.
        /// </summary>
        static ItemDrop.ItemData Worn(Player player, out GungnirName rule)
        {
            rule = null;
            foreach (ItemDrop.ItemData piece in LegendGrowth.WornCached(player))
            {
                GungnirName found = LegendLibrary.StateOf<GungnirName>(SupporterLegendaries.Of(piece), "name_in_lights");
                if (found != null) { rule = found; return piece; }
            }
            return null;
        }

        internal static ConfigEntry<KeyboardShortcut> Entry(string key)
        {
            if (key == TordafenKeyName) return TordafenKey;
            if (key == LantenoKeyName) return LantenoKey;
            if (key == CreatorKeyName) return CreatorKey;
            return NameKey;
        }

        static bool Down(GungnirName rule)
        {
            if (rule.Key == TordafenKeyName)
            {
                return TordafenKey != null && Shortcuts.Held(TordafenKey.Value);
            }
            if (rule.Key == LantenoKeyName)
            {
                return LantenoKey != null && Shortcuts.Held(LantenoKey.Value);
            }
            if (rule.Key == CreatorKeyName)
            {
                return CreatorKey != null && Shortcuts.Held(CreatorKey.Value);
            }
            return NameKey != null && Shortcuts.Held(NameKey.Value);
        }

        /// CREATOR's reading — one pass over the letters: a rune the light cannot write
        /// is dropped, once, and said to the log once whatever was dropped or cut.
        internal static GungnirName Creator(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // Null input returns null without recording a problem. Gear and worn legends are
            // rejected because this rule applies only to held weapons.
            if (p == null || legend == null) return null;
            if (legend.Gear || legend.Worn)
            {
                problems.Add("legend " + legend.Id + " name_lights works only on a held weapon, so it is left out");
                return null;
            }

            string raw = LegendDefinitions.Str(p, "text", "");
            StringBuilder kept = new StringBuilder(raw.Length);
            List<char> dropped = new List<char>();
            // Each distinct unknown character is recorded once. For example, "Odin!!" keeps "Odin"
            // and drops "!" a single time.
            foreach (char c in raw)
            {
                if (FireLetters.Knows(c)) kept.Append(c);
                else if (!dropped.Contains(c)) dropped.Add(c);
            }
            string text = FireLetters.Letters(kept.ToString());
            bool cut = text.Length > CreatorLongest;
            // The text is cut to 16 characters after FireLetters.Letters runs, and TrimEnd then
            // removes any spaces left at the cut.
            if (cut) text = text.Substring(0, CreatorLongest).TrimEnd();
            if ((dropped.Count > 0 || cut) && Told.Add(legend.Id))
            {
                Plugin.Log.LogInfo("Supporter legendaries: " + legend.Id + " name_lights writes "
                    + text + (dropped.Count > 0 ? ", the light cannot write " + new string(dropped.ToArray()) : "")
                    + (cut ? ", cut to " + CreatorLongest + " letters" : ""));
            }
            if (text.Length == 0)
            {
                problems.Add("legend " + legend.Id + " name_lights has no letters the light can write, so it is left out");
                return null;
            }

            Color tint = LegendEcho.Tone(legend);
            object colour = LegendDefinitions.Obj(p, "colour");
            // A colour list with at least three entries replaces the legend's own tone. Any alpha
            // entry is ignored.
            if (colour is List<object> rgb && rgb.Count >= 3)
            {
                tint = new Color(LegendDefinitions.F(rgb[0]), LegendDefinitions.F(rgb[1]), LegendDefinitions.F(rgb[2]), 1f);
            }
            tint = new Color(Mathf.Clamp01(tint.r), Mathf.Clamp01(tint.g), Mathf.Clamp01(tint.b), 1f);
            // The rim is 60% of the way toward black. A tint of (1, 0.5, 0) gives a rim of (0.4,
            // 0.2, 0).
            Color rim = Color.Lerp(tint, Color.black, CalmShade);
            rim.a = 1f;

            // An empty Second makes receivers draw the calm version, and Bless false means this
            // rule never grants the blessing.
            return new GungnirName { Text = text, Second = "", Tint = tint, Rim = rim, Key = CreatorKeyName, Bless = false, Say = "legend_fire_name" };
        }

        /// The lamp's own line in the legend's inspection panel — empty for any legend
        /// without the creator beam or without a bound key.
        internal static string CreatorLine(Legend legend)
        {
            // Returns empty when the legend has no creator rule or LegendUse.Keys yields no key
            // text.
            if (legend == null || legend.NameLights == null) return "";
            string keys = LegendUse.Keys(CreatorKey);
            return keys.Length == 0 ? "" : Loc.T("legend_power_name_lights", keys, legend.NameLights.Text);
        }

        // === Casting ==============================================================

        static void Light(Player player, ItemDrop.ItemData held, GungnirName rule)
        {
            // The blessing needs both the rule's Bless flag and LegendWaking.Opens(held, 5).
            bool witness = LegendWaking.Opens(held, 5) && rule.Bless;
            Vector3 look = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            Vector3 feet = player.transform.position;
            // The name's center sits Ahead metres along the look direction and Lift metres above
            // the caster's feet.
            Vector3 center = feet + look * rule.Ahead + Vector3.up * rule.Lift;

            // The write order here must match the read order in Heard exactly. Colours travel as
            // Vector3, so their alpha is dropped.
            ZPackage pkg = new ZPackage();
            pkg.Write(player.GetPlayerID());
            pkg.Write(feet);
            pkg.Write(center);
            pkg.Write(look);
            pkg.Write(rule.Scale);
            pkg.Write(rule.Lasts);
            pkg.Write(rule.Text);
            pkg.Write(rule.Second);
            pkg.Write(witness);
            pkg.Write(rule.Radius);
            pkg.Write(rule.Witness);
            pkg.Write(rule.Speed);
            pkg.Write(rule.Damage);
            pkg.Write(rule.Look);
            pkg.Write(rule.Sound);
            pkg.Write(new Vector3(rule.Tint.r, rule.Tint.g, rule.Tint.b));
            pkg.Write(new Vector3(rule.Rim.r, rule.Rim.g, rule.Rim.b));

            bool sent = false;
            // Target 0L addresses every peer. If there is no RPC instance, or the call throws, the
            // package is rewound to position 0 and read locally, so the caster still sees the
            // name.
            if (ZRoutedRpc.instance != null)
            {
                try { ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, pkg); sent = true; }
                catch (Exception e) { LegendKit.Warn("the name did not reach everyone", e); }
            }
            if (!sent)
            {
                pkg.SetPos(0);
                Heard(0L, pkg);
            }

            // Thunder runs only on the caster's machine. The blessing itself reaches others
            // through the witness flag in the package.
            if (witness)
            {
                Thunder(player, feet, rule);
                LegendKit.Shout(player, "legend_odins_gungnir_name_witness");
            }
            else
            {
                LegendKit.Say(player, rule.Say + "_loosed");
            }
            Plugin.Detail("Supporter legendaries: Gungnir wrote " + rule.Text + " in light"
                + (witness ? ", and the Allfather witnessed it." : "."));
        }

        /// <summary>
        /// Hits living characters within rule.Radius of the caster's cast position. Players must
        /// pass PowerApi.CanHit, and other characters must pass LegendPowers.Foe.
        /// </summary>
        static void Thunder(Player player, Vector3 feet, GungnirName rule)
        {
            foreach (Character victim in Character.GetAllCharacters())
            {
                if (victim == null || victim == player || victim.IsDead()) continue;
                if (Vector3.Distance(victim.transform.position, feet) > rule.Radius) continue;
                bool person = victim.IsPlayer();
                if (person ? !PowerApi.CanHit(player, victim, true) : !LegendPowers.Foe(player, victim)) continue;
                Vector3 away = victim.transform.position - feet;
                away.y = 0f;
                HitData hit = new HitData();
                hit.m_damage.m_lightning = 5f;
                // Players receive half the push. Non-boss creatures get a 100x stagger multiplier,
                // and players and bosses get 1x.
                hit.m_pushForce = rule.Push * (person ? 0.5f : 1f);
                hit.m_staggerMultiplier = person || victim.IsBoss() ? 1f : 100f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = victim.GetCenterPoint();
                // The push is horizontal, away from the cast point. A target within 0.1 m
                // horizontally (sqrMagnitude below 0.01) is pushed along the caster's facing
                // instead.
                hit.m_dir = away.sqrMagnitude < 0.01f ? player.transform.forward : away.normalized;
                hit.SetAttacker(player);
                victim.Damage(hit);
            }
        }

        // === Receiving ============================================================

        static void Heard(long sender, ZPackage pkg)
        {
            // Any read failure, such as a short package, lands in the catch and is logged.
            if (pkg == null) return;
            try
            {
                long caster = pkg.ReadLong();
                Vector3 feet = pkg.ReadVector3();
                Vector3 center = pkg.ReadVector3();
                Vector3 look = pkg.ReadVector3();
                // Every numeric field is clamped, so an out-of-range sender cannot produce huge or
                // endless displays.
                float scale = Mathf.Clamp(pkg.ReadSingle(), 0.05f, 1f);
                float lasts = Mathf.Clamp(pkg.ReadSingle(), 1f, 20f);
                string text = Clip(pkg.ReadString(), HeardLongest);
                string second = Clip(pkg.ReadString(), HeardLongest);
                bool witness = pkg.ReadBool();
                float radius = Mathf.Clamp(pkg.ReadSingle(), 2f, 40f);
                float lasting = Mathf.Clamp(pkg.ReadSingle(), 1f, 300f);
                float speed = Mathf.Clamp(pkg.ReadSingle(), 0f, 0.5f);
                float damage = Mathf.Clamp(pkg.ReadSingle(), 0f, 0.5f);
                // Effect and sound names are replaced with "" unless OnlyEffect accepts them.
                string fx = OnlyEffect(pkg.ReadString());
                string sound = OnlyEffect(pkg.ReadString());
                // The rate limit is keyed by the caster id inside the package. The same caster
                // sending again within one second is dropped here, after the effect names are read
                // and before the colours.
                if (TooSoon(caster)) return;
                Vector3 tint3 = pkg.ReadVector3();
                Vector3 rim3 = pkg.ReadVector3();
                Color tint = new Color(Mathf.Clamp01(tint3.x), Mathf.Clamp01(tint3.y), Mathf.Clamp01(tint3.z), 1f);
                Color rim = new Color(Mathf.Clamp01(rim3.x), Mathf.Clamp01(rim3.y), Mathf.Clamp01(rim3.z), 1f);
                // A near-zero look vector falls back to forward, so LookRotation in Write always
                // gets a usable direction.
                if (look.sqrMagnitude < 0.0001f) look = Vector3.forward;
                look.Normalize();

                // The blessing is applied even when LegendFx.Blind suppresses the visuals.
                if (witness) Bless(caster, feet, radius, lasting, speed, damage);
                if (!LegendFx.Blind) Supporters.Run(Show(feet, center, look, scale, lasts, text, second, fx, sound, tint, rim));
            }
            catch (Exception e) { LegendKit.Warn("the name in lights could not be read", e); }
        }

        // The wire's string reads and their bounds: an effect name must be a known prefab
        // that is not a persistent object, creature, item or building piece.
        internal static string Clip(string text, int longest)
        {
            // Null and empty both become "". Longer text is cut to the first `longest` characters.
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= longest ? text : text.Substring(0, longest);
        }

        internal static string OnlyEffect(string name)
        {
            // Rejects names over 64 characters, unknown prefabs, and prefabs that are persistent
            // networked objects, characters, items or pieces, so a received name cannot spawn any
            // of those.
            if (string.IsNullOrEmpty(name) || name.Length > 64) return "";
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return "";
            ZNetView net = prefab.GetComponent<ZNetView>();
            return (net != null && net.m_persistent)
                || prefab.GetComponent<Character>() != null
                || prefab.GetComponent<ItemDrop>() != null
                || prefab.GetComponent<Piece>() != null
                ? "" : name;
        }

        static bool TooSoon(long caster)
        {
            float now = Time.time;
            // For example, a package accepted at 10.0 causes one at 10.6 to be dropped without
            // updating the time, while one at 11.0 is accepted because 1.0 is not less than
            // HeardGap.
            if (HeardLast.TryGetValue(caster, out float last) && now - last < HeardGap) return true;
            HeardLast[caster] = now;
            return false;
        }

        static void Bless(long caster, Vector3 feet, float radius, float lasts, float speed, float damage)
        {
            Player player = Player.m_localPlayer;
            // Only a living local player within the received radius of the cast point can be
            // blessed.
            if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, feet) > radius) return;
            long me = player.GetPlayerID();
            // A player counts as a friend if they are the caster, share a party or guild with the
            // caster, or have PvP switched off.
            bool friend = me == caster || Parties.SameParty(me, caster) || Guilds.SameGuild(me, caster) || !player.IsPVPEnabled();
            if (!friend) return;
            SE_Stats effect = Witness(lasts, speed, damage);
            if (effect != null)
            {
                player.GetSEMan().AddStatusEffect(effect, true, 0, 0f, -1);
            }
        }

        /// <summary>
        /// The asset is built once with a lightning-resistant damage modifier. Each call overwrites
        /// its duration and speed, and replaces the global _damage bonus.
        /// </summary>
        static SE_Stats Witness(float lasts, float speed, float damage)
        {
            if (_witness == null)
            {
                _witness = ScriptableObject.CreateInstance<SE_Stats>();
                _witness.name = WitnessName;
                _witness.m_name = Loc.Token("legend_odins_gungnir_witness_name");
                _witness.m_tooltip = Loc.Token("legend_odins_gungnir_witness_tooltip");
                _witness.m_icon = SupporterLegendaries.SpriteOf("cysara_legendaries", "MP_LegendIcon_OdinsGungnir");
                _witness.m_mods = new List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Lightning, m_modifier = HitData.DamageModifier.Resistant }
                };
            }
            _witness.m_ttl = lasts;
            _witness.m_speedModifier = speed;
            _damage = damage;
            return _witness;
        }

        /// <summary>
        /// A prefix on Character.Damage that raises hits made by the local player, as judged by
        /// GameAccess.ByLocal, on anyone else while the blessing is active. With _damage at 0.25, a
        /// 100-damage hit becomes 125.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        static void Witnessed(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance == player || !GameAccess.ByLocal(hit, player)) return;
            SEMan effects = player.GetSEMan();
            if (effects != null && effects.HaveStatusEffect(WitnessHash))
            {
                hit.m_damage.Modify(1f + _damage);
            }
        }

        // === Showing ==============================================================

        static IEnumerator Show(Vector3 feet, Vector3 center, Vector3 look, float scale, float lasts, string text, string second, string fx, string sound, Color tint, Color rim)
        {
            // An empty second line selects the calm version: a thinner, shaded, dimmer column with
            // no burst, stomp or sparks.
            bool calm = Calm(second);
            float top = ColumnTop(center.y - feet.y, scale);
            GameObject column = calm
                ? Column(feet, Shade(tint), top, CalmWide, CalmLamp, 6f)
                : Column(feet, tint, top, ColumnWide, 3f, ColumnTall);
            GameObject ring = Ring(feet, text, tint);
            GameObject burst = calm ? null : LegendFx.Show(fx, feet, Quaternion.identity, 1.6f, 2f, FxNear.Ground);
            if (burst != null) LegendKit.Drench(burst, tint, 3f, false);
            OdinsTwinBlades.Show(sound, feet);
            if (!calm) OdinsTwinBlades.Show("fx_eikthyr_stomp", feet);

            // The opening sparks rise in 2.5 m steps from 1.5 m (1.5, 4, 6.5, 9, 11.5 for five)
            // and are 0.08 s apart, so the name appears after them.
            int sparks = calm ? 0 : LegendFx.Level == 0 ? 2 : 5;
            for (int i = 0; i < sparks; i++)
            {
                GameObject spark = LegendFx.Show("fx_chainlightning_spread", feet + Vector3.up * (1.5f + 2.5f * i), Quaternion.identity, 1.2f, 1.5f, FxNear.Push);
                if (spark != null) LegendKit.Drench(spark, tint, 3f, false);
                yield return new WaitForSeconds(0.08f);
            }

            GameObject name = Write(center, look, scale, text, second, tint, rim);
            // The display time counts from when the name is written, not from when the column
            // appears.
            float until = Time.time + lasts;
            float next = Time.time + 1.2f;
            while (Time.time < until)
            {
                // Repeating sparks fire every 1.2 s, only in the non-calm version and only when
                // LegendFx.Level is not 0.
                if (!calm && Time.time >= next && LegendFx.Level != 0)
                {
                    next = Time.time + 1.2f;
                    GameObject spark = LegendFx.Show("fx_chainlightning_spread", feet + Vector3.up * UnityEngine.Random.Range(1f, 11.2f), Quaternion.identity, 1f, 1.2f, FxNear.Push);
                    if (spark != null) LegendKit.Drench(spark, tint, 3f, false);
                }
                yield return null;
            }
            Gone(name);
            Gone(column);
            Gone(ring);
        }

        /// <summary>
        /// Also destroys the per-show letter meshes, whose names begin with "MP_Gungnir". The
        /// column's built-in cylinder mesh does not match and is kept. Cached materials are not
        /// destroyed.
        /// </summary>
        static void Gone(GameObject made)
        {
            if (made == null) return;
            foreach (MeshFilter filter in made.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("MP_Gungnir", StringComparison.Ordinal))
                {
                    UnityEngine.Object.Destroy(filter.sharedMesh);
                }
            }
            UnityEngine.Object.Destroy(made);
        }

        static Material Gold(Color tint)
        {
            if (!Golds.TryGetValue(tint, out Material gold) || gold == null)
            {
                gold = LegendKit.Energy(tint);
                gold.name = "MP_Gungnir_Gold";
                // Gold draws at queue 3001 and the red rim at 2995, so the letters render after
                // their outline. _Cull 0 turns off face culling, so both sides are drawn.
                gold.renderQueue = 3001;
                if (gold.HasProperty("_Cull")) gold.SetInt("_Cull", 0);
                Golds[tint] = gold;
            }
            return gold;
        }

        static Material Red(Color rim)
        {
            if (!Reds.TryGetValue(rim, out Material red) || red == null)
            {
                red = LegendKit.Energy(rim);
                red.name = "MP_Gungnir_Red";
                red.renderQueue = 2995;
                if (red.HasProperty("_Cull")) red.SetInt("_Cull", 0);
                Reds[rim] = red;
            }
            return red;
        }

        internal static bool Calm(string second)
        {
            return string.IsNullOrEmpty(second);
        }

        /// <summary>
        /// The letter height is scale * 9 m, so the column stops half a letter plus ClearUnder
        /// below the center. A lift of 6 and a scale of 0.5 give 6 - 2.25 - 0.35 = 3.4. A lift of 2
        /// and a scale of 1 go negative and are raised to 0.5.
        /// </summary>
        internal static float ColumnTop(float lift, float scale)
        {
            return Mathf.Max(LowestColumn, lift - scale * 9f * 0.5f - ClearUnder);
        }

        static Color Shade(Color tint)
        {
            return new Color(tint.r * CalmShade, tint.g * CalmShade, tint.b * CalmShade, 1f);
        }

        static GameObject Column(Vector3 feet, Color tint, float tall, float wide, float lamp, float reach)
        {
            GameObject column = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            column.name = "MP_Gungnir_Column";
            Collider collider = column.GetComponent<Collider>();
            // The collider is removed so the column blocks nothing. Unity's cylinder is 2 units
            // tall, so a y-scale of tall * 0.5 centred at tall * 0.5 spans from the feet up to
            // `tall`.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            column.transform.position = feet + Vector3.up * (tall * 0.5f);
            column.transform.localScale = new Vector3(wide, tall * 0.5f, wide);
            MeshRenderer renderer = column.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = Gold(tint);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Light glow = FxCalm.Calm(column.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = tint;
            glow.range = reach;
            glow.intensity = lamp;
            glow.shadows = LightShadows.None;
            LegendFx.Dim(column);
            return column;
        }

        static GameObject Ring(Vector3 feet, string text, Color tint)
        {
            // Runes are spaced evenly by angle, 360 * i / count, so four marks sit at 0, 90, 180
            // and 270 degrees. A mark with no shapes still takes up its slot.
            string runes = FireLetters.Runes(text);
            GameObject ring = new GameObject("MP_Gungnir_Ring");
            ring.transform.position = feet + Vector3.up * 0.06f;
            List<char> marks = new List<char>();
            foreach (char c in runes)
            {
                if (!char.IsWhiteSpace(c)) marks.Add(c);
            }
            // Text with no visible runes yields an empty ring without the spin component.
            if (marks.Count == 0) return ring;

            // unit scales a glyph so its FireLetters.Height maps to RingTall metres. The 90 degree
            // X turn lays each glyph flat on the ground.
            float unit = RingTall / FireLetters.Height;
            for (int i = 0; i < marks.Count; i++)
            {
                string mark = marks[i].ToString();
                List<Vector2[]> shapes = FireLetters.Shapes(mark, 0f, 40);
                if (shapes.Count == 0) continue;
                Quaternion turn = Quaternion.Euler(0f, 360f * i / marks.Count, 0f);
                GameObject rune = new GameObject("MP_Gungnir_Rune");
                rune.transform.SetParent(ring.transform, false);
                rune.transform.localPosition = turn * Vector3.forward * RingRadius;
                rune.transform.localRotation = turn * Quaternion.Euler(90f, 180f, 0f);
                Vector2 middle = new Vector2(FireLetters.Width(mark), FireLetters.Height) * 0.5f;
                rune.AddComponent<MeshFilter>().sharedMesh = Flat(shapes, middle, unit, 0.03f);
                MeshRenderer renderer = rune.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Gold(tint);
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            ring.AddComponent<GungnirSpin>();
            return ring;
        }

        static GameObject Write(Vector3 center, Vector3 look, float scale, string text, string second, Color tint, Color rim)
        {
            GameObject root = new GameObject("MP_Gungnir_Name");
            root.transform.position = center;
            root.transform.rotation = Quaternion.LookRotation(look);
            Line(root, text, scale, 0f, tint, rim);
            if (!string.IsNullOrEmpty(second))
            {
                // The second line is drawn at 55% scale, 1.25 full letter-heights below the first.
                float down = scale * 9f * 1.25f;
                Line(root, second, scale * 0.55f, -down, tint, rim);
            }
            Light glow = FxCalm.Calm(root.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = tint;
            // The light range grows with the line's width and never falls below 6 m.
            glow.range = Mathf.Max(6f, FireLetters.Width(text) * scale * 0.8f);
            glow.intensity = 2.5f;
            glow.shadows = LightShadows.None;
            root.AddComponent<GungnirFacing>();
            LegendFx.Dim(root);
            return root;
        }

        static void Line(GameObject root, string text, float scale, float down, Color tint, Color rim)
        {
            List<Vector2[]> shapes = FireLetters.Shapes(text, 0f, MostShapes);
            if (shapes.Count == 0) return;
            List<Vector2[]> outline = FireLetters.Shapes(text, RimWidth, MostShapes);
            // unit makes a glyph's FireLetters.Height equal scale * 9 m, the same height that
            // ColumnTop and Write assume.
            float unit = scale * 9f / FireLetters.Height;
            Vector2 middle = new Vector2(FireLetters.Width(text), FireLetters.Height) * 0.5f;
            GameObject line = new GameObject("MP_Gungnir_Line");
            line.transform.SetParent(root.transform, false);
            line.transform.localPosition = new Vector3(0f, down, 0f);
            // The outline is thinner and offset along local z from the gold letters.
            Part(line, Flat(outline, middle, unit, 0.06f * unit * 4f), Red(rim), 0.05f * unit * 4f);
            Part(line, Flat(shapes, middle, unit, 0.12f * unit * 4f), Gold(tint), 0f);
        }

        static void Part(GameObject parent, Mesh mesh, Material look, float back)
        {
            GameObject part = new GameObject("MP_Gungnir_Part");
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = new Vector3(0f, 0f, back);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = look;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Each point becomes an interleaved pair of vertices, front at even offsets and back at
        /// odd ones. Caps are fans from the first point, wound in opposite directions, and side
        /// quads join each point to the next with wrap-around. A triangle of 3 points gives 6
        /// vertices, 2 cap triangles and 6 side triangles.
        /// </summary>
        static Mesh Flat(List<Vector2[]> shapes, Vector2 middle, float unit, float depth)
        {
            List<Vector3> points = new List<Vector3>(shapes.Count * 16);
            List<int> triangles = new List<int>(shapes.Count * 60);
            float front = -depth * 0.5f;
            float backFace = depth * 0.5f;
            foreach (Vector2[] shape in shapes)
            {
                int count = shape.Length;
                int start = points.Count;
                for (int i = 0; i < count; i++)
                {
                    Vector2 at = (shape[i] - middle) * unit;
                    points.Add(new Vector3(at.x, at.y, front));
                    points.Add(new Vector3(at.x, at.y, backFace));
                }
                for (int i = 1; i < count - 1; i++)
                {
                    triangles.Add(start);
                    triangles.Add(start + (i + 1) * 2);
                    triangles.Add(start + i * 2);
                    triangles.Add(start + 1);
                    triangles.Add(start + i * 2 + 1);
                    triangles.Add(start + (i + 1) * 2 + 1);
                }
                for (int i = 0; i < count; i++)
                {
                    int here = start + i * 2;
                    int there = start + (i + 1) % count * 2;
                    triangles.Add(here);
                    triangles.Add(there);
                    triangles.Add(there + 1);
                    triangles.Add(here);
                    triangles.Add(there + 1);
                    triangles.Add(here + 1);
                }
            }
            Mesh mesh = new Mesh { name = "MP_Gungnir_Letters" };
            mesh.SetVertices(points);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // === Hooks ================================================================

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        static void Listen()
        {
            // Registers the receiver at each Game.Start. A failed registration is logged only at
            // debug level.
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(Call, Heard);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Supporter legendaries: Gungnir could not listen for its name: " + e.Message);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        static void Leaving(Player __instance)
        {
            // A new local character starts with no hold progress and no cooldown. HeardLast and
            // the material caches are kept.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                _pressed = 0f;
                _tried = false;
                _ready = 0f;
            }
        }
    }
}
