/*
 * Lets a player raise the chosen name in light by holding a key, and shows that display to
 * everyone. Tick runs each frame and finds a name_in_lights rule on the held weapon, or else on a
 * worn item. It counts how long the rule's key is held and, past rule.Hold and off cooldown, calls
 * Light. Light packs the settings into a ZPackage and sends it to every peer, or hands it straight
 * to Heard if sending fails. Heard, registered at Game.Start by Listen, reads the fields back in
 * the same order, clamps them, may grant the witness blessing, and runs Show, which builds the
 * column, ring and name and destroys them after the chosen time.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Holding the bound key with a legendary that carries the name-in-lights
    /// power raises a column, a rune ring and the chosen name in light for
    /// everyone to see. When awakened and allowed, it also strikes nearby foes
    /// and gives players in range a short witness blessing.
    /// </summary>
    [HarmonyPatch]
    internal static class OdinsGungnirName
    {
        /// <summary>
        /// The default shortcut, used when the rule's Key is neither tordafen nor lanteno; if the
        /// matching entry is null, Down reports the key as up.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> NameKey;
        internal static ConfigEntry<KeyboardShortcut> TordafenKey;
        internal const string GungnirKey = "gungnir";
        internal const string TordafenKeyName = "tordafen";
        internal static ConfigEntry<KeyboardShortcut> LantenoKey;
        internal const string LantenoKeyName = "lanteno";

        /// <summary>
        /// Routed RPC name; Listen registers it and Light invokes it, so both must use this same
        /// string.
        /// </summary>
        private const string Call = "MP_OdinsGungnir_Name";
        /// <summary>
        /// Used as the status effect's name and hashed into WitnessHash, so the Damage prefix can
        /// find the effect on the player.
        /// </summary>
        private const string WitnessName = "MP_AllfathersWitness";
        /// <summary>
        /// Passed to FireLetters.Shapes for each name line, where each single ring rune passes 40
        /// instead.
        /// </summary>
        private const int MostShapes = 240;
        /// <summary>
        /// Passed to Shapes in place of 0 to build the halo outlines drawn behind the gold letters.
        /// </summary>
        private const float RimWidth = 0.34f;
        /// <summary>
        /// Ring radius in metres around the feet; RingTall is the rune height and also scales the
        /// second line of the name.
        /// </summary>
        private const float RingRadius = 3.2f;
        private const float RingTall = 0.55f;
        /// <summary>
        /// Height of the column, its light's range, and the top of the band where sparks appear.
        /// </summary>
        private const float ColumnTall = 14f;
        /// <summary>
        /// Seconds the key has been held in the current press.
        /// </summary>
        private static float _pressed;
        /// <summary>
        /// Set once a hold completes, so one press makes at most one attempt until the key is
        /// released.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Time.time at which the next lighting is allowed.
        /// </summary>
        private static float _ready;

        /// <summary>
        /// Expects to be called every frame, because the hold is summed from Time.deltaTime. For
        /// example, a Hold of 1.5 s at 60 fps completes after about 90 frames of holding.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                // A missing or dead player clears only the count; _tried stays as it was.
                _pressed = 0f;
                return;
            }
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // The held weapon wins; worn items are searched only when it has no rule, and then
            // weapon becomes that worn item, which Light uses for the awakening check.
            GungnirName rule = LegendLibrary.StateOf<GungnirName>(
                weapon == null ? null : SupporterLegendaries.Of(weapon), "name_in_lights");
            if (rule == null)
            {
                weapon = Worn(player, out rule);
            }
            if (rule == null)
            {
                _pressed = 0f;
                _tried = false;
                return;
            }
            // Releasing the key, or being busy, cancels the hold and re-arms the next press.
            if (!Down(rule) || LegendKit.Busy(player))
            {
                _pressed = 0f;
                _tried = false;
                return;
            }
            if (_tried)
            {
                return;
            }
            _pressed += Time.deltaTime;
            if (_pressed < rule.Hold)
            {
                return;
            }
            // Marked before the cooldown check, so a press during cooldown shows the rest message
            // once rather than every frame.
            _tried = true;
            if (Time.time < _ready)
            {
                // Rounds the wait up: 3.2 s left is shown as 4.
                LegendKit.Say(player, rule.Say + "_rest", Mathf.CeilToInt(_ready - Time.time));
                return;
            }
            // The cooldown starts before Light runs, so a throw inside Light still uses it up.
            _ready = Time.time + rule.Cooldown;
            try
            {
                Light(player, weapon, rule);
            }
            catch (System.Exception e)
            {
                LegendKit.Warn("Gungnir could not write the name", e);
            }
        }

        /// <summary>
        /// Returns the first worn item, in WornCached order, whose legend carries the rule; with
        /// none, both the item and rule are null.
        /// </summary>
        private static ItemDrop.ItemData Worn(Player player, out GungnirName rule)
        {
            rule = null;
            foreach (ItemDrop.ItemData item in LegendGrowth.WornCached(player))
            {
                GungnirName found = LegendLibrary.StateOf<GungnirName>(SupporterLegendaries.Of(item),
                    "name_in_lights");
                if (found != null)
                {
                    rule = found;
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses the shortcut by rule.Key; any other value, null included, falls through to
        /// NameKey.
        /// </summary>
        private static bool Down(GungnirName rule)
        {
            if (rule.Key == TordafenKeyName)
            {
                return TordafenKey != null && Shortcuts.Held(TordafenKey.Value);
            }
            if (rule.Key == LantenoKeyName)
            {
                return LantenoKey != null && Shortcuts.Held(LantenoKey.Value);
            }
            return NameKey != null && Shortcuts.Held(NameKey.Value);
        }

        private static void Light(Player player, ItemDrop.ItemData held, GungnirName rule)
        {
            // Striking needs both the awakening check at 5 and the rule's Bless flag.
            bool strike = LegendWaking.Opens(held, 5);
            strike &= rule.Bless;
            Vector3 ahead = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            Vector3 feet = player.transform.position;
            // With Ahead 6 and Lift 4, the name stands 6 m in front of the feet, on the flattened
            // facing, and 4 m up.
            Vector3 center = feet + ahead * rule.Ahead + Vector3.up * rule.Lift;
            // The write order must match the read order in Heard field by field. strike arrives
            // there as witness, and rule.Witness arrives as the blessing's ttl.
            ZPackage package = new ZPackage();
            package.Write(player.GetPlayerID());
            package.Write(feet);
            package.Write(center);
            package.Write(ahead);
            package.Write(rule.Scale);
            package.Write(rule.Lasts);
            package.Write(rule.Text);
            package.Write(rule.Second);
            package.Write(strike);
            package.Write(rule.Radius);
            package.Write(rule.Witness);
            package.Write(rule.Speed);
            package.Write(rule.Damage);
            package.Write(rule.Look);
            package.Write(rule.Sound);
            package.Write(new Vector3(rule.Tint.r, rule.Tint.g, rule.Tint.b));
            package.Write(new Vector3(rule.Rim.r, rule.Rim.g, rule.Rim.b));
            // Only a send that did not throw counts; otherwise the caster still has to see the
            // display.
            bool sent = false;
            if (ZRoutedRpc.instance != null)
            {
                try
                {
                    // Target 0L addresses every peer.
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, Call, package);
                    sent = true;
                }
                catch (System.Exception e)
                {
                    LegendKit.Warn("the name did not reach everyone", e);
                }
            }
            if (!sent)
            {
                package.SetPos(0);
                // Rewinds the package so Heard reads it from the start, then shows the display
                // locally only.
                Heard(0L, package);
            }
            if (strike)
            {
                // The hits run only on the caster's client; other players receive only the
                // blessing, through Heard.
                Thunder(player, feet, rule);
                LegendKit.Shout(player, "legend_odins_gungnir_name_witness");
            }
            else
            {
                LegendKit.Say(player, rule.Say + "_loosed");
            }
            Plugin.Detail("Supporter legendaries: Gungnir wrote " + rule.Text + " in light" +
                (strike ? ", and the Allfather witnessed it." : "."));
        }

        /// <summary>
        /// Hits each live character other than the caster within rule.Radius of the feet, measured
        /// in 3D. Players are hit only if PowerApi.CanHit allows it, and others only if
        /// LegendPowers.Foe says so. Each hit is a fixed 5 lightning that cannot be blocked or
        /// dodged. Push is halved on players, and stagger is 100x on non-boss creatures but 1x on
        /// players and bosses.
        /// </summary>
        private static void Thunder(Player player, Vector3 feet, GungnirName rule)
        {
            foreach (Character target in Character.GetAllCharacters())
            {
                if (target == null || target == player || target.IsDead())
                {
                    continue;
                }
                if (Vector3.Distance(target.transform.position, feet) > rule.Radius)
                {
                    continue;
                }
                bool person = target.IsPlayer();
                if (person ? !PowerApi.CanHit(player, target, true) : !LegendPowers.Foe(player, target))
                {
                    continue;
                }
                Vector3 outward = target.transform.position - feet;
                outward.y = 0f;
                HitData hit = new HitData();
                hit.m_damage.m_lightning = 5f;
                hit.m_pushForce = rule.Push * (person ? 0.5f : 1f);
                hit.m_staggerMultiplier = person || target.IsBoss() ? 1f : 100f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = target.GetCenterPoint();
                // Pushes horizontally away from the feet, but uses the caster's forward when the
                // target stands within 0.1 m of them, where the outward vector has no usable
                // direction.
                hit.m_dir = outward.sqrMagnitude < 0.01f ? player.transform.forward : outward.normalized;
                hit.SetAttacker(player);
                target.Damage(hit);
            }
        }

        /// <summary>
        /// Runs on each receiving client. Every number is clamped to a fixed range, so a scale of 2
        /// becomes 1, and lasts of 30 becomes 20. Colors are clamped to 0..1 with full alpha. A
        /// failed read logs a warning and shows nothing.
        /// </summary>
        private static void Heard(long sender, ZPackage pkg)
        {
            if (pkg == null)
            {
                return;
            }
            try
            {
                long caster = pkg.ReadLong();
                Vector3 feet = pkg.ReadVector3();
                Vector3 center = pkg.ReadVector3();
                Vector3 look = pkg.ReadVector3();
                float scale = Mathf.Clamp(pkg.ReadSingle(), 0.05f, 1f);
                float lasts = Mathf.Clamp(pkg.ReadSingle(), 1f, 20f);
                string text = pkg.ReadString();
                string second = pkg.ReadString();
                bool witness = pkg.ReadBool();
                float radius = Mathf.Clamp(pkg.ReadSingle(), 2f, 40f);
                float ttl = Mathf.Clamp(pkg.ReadSingle(), 1f, 300f);
                float speed = Mathf.Clamp(pkg.ReadSingle(), 0f, 0.5f);
                float damage = Mathf.Clamp(pkg.ReadSingle(), 0f, 0.5f);
                string fx = pkg.ReadString();
                string sound = pkg.ReadString();
                Vector3 tinted = pkg.ReadVector3();
                Vector3 rimmed = pkg.ReadVector3();
                Color tint = new Color(Mathf.Clamp01(tinted.x), Mathf.Clamp01(tinted.y), Mathf.Clamp01(tinted.z), 1f);
                Color rim = new Color(Mathf.Clamp01(rimmed.x), Mathf.Clamp01(rimmed.y), Mathf.Clamp01(rimmed.z), 1f);
                // A near-zero direction cannot give a LookRotation, so forward stands in.
                if (look.sqrMagnitude < 0.0001f)
                {
                    look = Vector3.forward;
                }
                look.Normalize();
                if (witness)
                {
                    Bless(caster, feet, radius, ttl, speed, damage);
                }
                // With effects switched off the blessing still lands; only the show is skipped.
                if (!LegendFx.Blind)
                {
                    Supporters.Run(Show(feet, center, look, scale, lasts, text, second, fx, sound, tint, rim));
                }
            }
            catch (System.Exception e)
            {
                LegendKit.Warn("the name in lights could not be read", e);
            }
        }

        /// <summary>
        /// One SE_Stats instance is shared by every blessing; Witness overwrites its ttl and speed
        /// each time.
        /// </summary>
        private static SE_Stats _witness;
        // Read as attacker damage multiplier 1 + this, set with the witness.
        private static float _damage = 0.1f;

        /// <summary>
        /// Only the local player, within radius of the caster's feet in 3D, can be blessed. The
        /// caster, party members and guild members always qualify; anyone else qualifies only with
        /// PvP switched off.
        /// </summary>
        private static void Bless(long caster, Vector3 feet, float radius, float lasts, float speed, float damage)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || Vector3.Distance(player.transform.position, feet) > radius)
            {
                return;
            }
            long id = player.GetPlayerID();
            if (id != caster && !Parties.SameParty(id, caster) && !Guilds.SameGuild(id, caster)
                && player.IsPVPEnabled())
            {
                return;
            }
            SE_Stats effect = Witness(lasts, speed, damage);
            if (effect != null)
            {
                player.GetSEMan().AddStatusEffect(effect, true);
            }
        }

        /// <summary>
        /// Builds the effect lazily on first use, with the name, tooltip, icon and lightning
        /// resistance. Later calls only update ttl, speed and the shared damage bonus.
        /// </summary>
        private static SE_Stats Witness(float lasts, float speed, float damage)
        {
            if (_witness == null)
            {
                _witness = ScriptableObject.CreateInstance<SE_Stats>();
                _witness.name = WitnessName;
                _witness.m_name = Loc.Token("legend_odins_gungnir_witness_name");
                _witness.m_tooltip = Loc.Token("legend_odins_gungnir_witness_tooltip");
                _witness.m_icon = SupporterLegendaries.SpriteOf("cysara_legendaries", "MP_LegendIcon_OdinsGungnir");
                _witness.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
                {
                    new HitData.DamageModPair { m_type = HitData.DamageType.Lightning,
                        m_modifier = HitData.DamageModifier.Resistant }
                };
            }
            _witness.m_ttl = lasts;
            _witness.m_speedModifier = speed;
            _damage = damage;
            return _witness;
        }

        /// <summary>
        /// While the witness lasts, the local player's hits on others are raised
        /// by its share.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Witnessed(Character __instance, HitData hit)
        {
            // Runs before every Character.Damage but acts only on hits that GameAccess.ByLocal
            // attributes to the local player and that land on someone else. A damage of 0.25
            // scales the hit by 1.25; Heard's clamp keeps this at most 1.5x.
            Player player = Player.m_localPlayer;
            if (__instance == null || hit == null || player == null || __instance == player
                || !GameAccess.ByLocal(hit, player))
            {
                return;
            }
            SEMan see = player.GetSEMan();
            if (see != null && see.HaveStatusEffect(WitnessHash))
            {
                hit.m_damage.Modify(1f + _damage);
            }
        }

        /// <summary>
        /// Must be built from the same string as _witness.name, or HaveStatusEffect never finds the
        /// blessing.
        /// </summary>
        private static readonly int WitnessHash = WitnessName.GetStableHashCode();

        /// <summary>
        /// Coroutine that builds the column and ring, plays the burst and the two sounds, and then
        /// rises sparks 0.08 s apart. There are 2 sparks at effect level 0 and 5 otherwise. Only
        /// after the sparks does the name appear; it stays for lasts seconds, with a spark every
        /// 1.2 s unless the level is 0, and then all three objects are destroyed.
        /// </summary>
        private static IEnumerator Show(Vector3 feet, Vector3 center, Vector3 look,
            float scale, float lasts, string text, string second, string fx, string sound,
            Color tint, Color rim)
        {
            GameObject column = Column(feet, tint);
            GameObject ring = Ring(feet, text, tint);
            GameObject burst = LegendFx.Show(fx, feet, Quaternion.identity, 1.6f, 2f, FxNear.Ground);
            if (burst != null)
            {
                LegendKit.Drench(burst, tint, 3f);
            }
            OdinsTwinBlades.Show(sound, feet);
            OdinsTwinBlades.Show("fx_eikthyr_stomp", feet);
            // Spark i sits 1.5 + 2.5·i m up, so five sparks climb from 1.5 m to 11.5 m along the
            // column.
            int sparks = (int)LegendFx.Level == 0 ? 2 : 5;
            for (int i = 0; i < sparks; i++)
            {
                GameObject spark = LegendFx.Show("fx_chainlightning_spread",
                    feet + Vector3.up * (1.5f + 2.5f * i), Quaternion.identity, 1.2f, 1.5f, FxNear.Push);
                if (spark != null)
                {
                    LegendKit.Drench(spark, tint, 3f);
                }
                yield return new WaitForSeconds(0.08f);
            }
            GameObject name = Write(center, look, scale, text, second, tint, rim);
            float until = Time.time + lasts;
            float next = Time.time + 1.2f;
            while (Time.time < until)
            {
                if (Time.time >= next && LegendFx.Level != 0)
                {
                    next = Time.time + 1.2f;
                    GameObject s = LegendFx.Show("fx_chainlightning_spread",
                        feet + Vector3.up * Random.Range(1f, ColumnTall - 2.8f), Quaternion.identity,
                        1f, 1.2f, FxNear.Push);
                    if (s != null)
                    {
                        LegendKit.Drench(s, tint, 3f);
                    }
                }
                yield return null;
            }
            Gone(name);
            Gone(column);
            Gone(ring);
        }

        /// <summary>
        /// Destroying a GameObject does not destroy the meshes assigned through sharedMesh, so the
        /// generated meshes are destroyed here. The MP_Gungnir prefix skips the built-in cylinder
        /// mesh, which other objects share.
        /// </summary>
        private static void Gone(GameObject made)
        {
            if (made == null)
            {
                return;
            }
            foreach (MeshFilter filter in made.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("MP_Gungnir", System.StringComparison.Ordinal))
                {
                    Object.Destroy(filter.sharedMesh);
                }
            }
            Object.Destroy(made);
        }

        /// <summary>
        /// Material caches keyed by color that outlive each display; Gone never destroys materials,
        /// and an entry is rebuilt if its material was destroyed.
        /// </summary>
        private static readonly Dictionary<Color, Material> Golds = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> Reds = new Dictionary<Color, Material>();

        private static Material Gold(Color tint)
        {
            Material made;
            if (!Golds.TryGetValue(tint, out made) || made == null)
            {
                made = LegendKit.Energy(tint);
                made.name = "MP_Gungnir_Gold";
                // Queue 3001 draws the gold after the red halos at 2995; _Cull 0 turns culling
                // off, so the faces show from both sides.
                made.renderQueue = 3001;
                if (made.HasProperty("_Cull"))
                {
                    made.SetInt("_Cull", 0);
                }
                Golds[tint] = made;
            }
            return made;
        }

        private static Material Red(Color rim)
        {
            Material made;
            if (!Reds.TryGetValue(rim, out made) || made == null)
            {
                made = LegendKit.Energy(rim);
                made.name = "MP_Gungnir_Red";
                made.renderQueue = 2995;
                if (made.HasProperty("_Cull"))
                {
                    made.SetInt("_Cull", 0);
                }
                Reds[rim] = made;
            }
            return made;
        }

        /// <summary>
        /// The primitive cylinder is 2 units tall, so a y scale of ColumnTall·0.5 gives 14 m, and
        /// centring it 7 m up puts its base at the feet. The collider is removed so nothing
        /// collides with the column.
        /// </summary>
        private static GameObject Column(Vector3 feet, Color tint)
        {
            GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            b.name = "MP_Gungnir_Column";
            Collider c = b.GetComponent<Collider>();
            if (c != null)
            {
                Object.Destroy(c);
            }
            b.transform.position = feet + Vector3.up * (ColumnTall * 0.5f);
            b.transform.localScale = new Vector3(0.7f, ColumnTall * 0.5f, 0.7f);
            MeshRenderer renderer = b.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = Gold(tint);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Light light = FxCalm.Calm(b.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = tint;
            light.range = ColumnTall;
            light.intensity = 3f;
            light.shadows = LightShadows.None;
            LegendFx.Dim(b);
            return b;
        }

        // The name's runes laid flat in a turning ring around the feet.
        private static GameObject Ring(Vector3 feet, string text, Color tint)
        {
            // Whitespace is dropped so the runes are spaced evenly. With nothing left, an empty
            // root without spin is returned.
            string line = FireLetters.Runes(text);
            GameObject root = new GameObject("MP_Gungnir_Ring");
            root.transform.position = feet + Vector3.up * 0.06f;
            List<char> letters = new List<char>();
            foreach (char letter in line)
            {
                if (!char.IsWhiteSpace(letter))
                {
                    letters.Add(letter);
                }
            }
            if (letters.Count == 0)
            {
                return root;
            }
            // Scales font units so each rune is RingTall high.
            float unit = RingTall / FireLetters.Height;
            for (int i = 0; i < letters.Count; i++)
            {
                string one = letters[i].ToString();
                List<Vector2[]> shapes = FireLetters.Shapes(one, 0f, 40);
                if (shapes.Count == 0)
                {
                    continue;
                }
                // Spaces runes evenly: six runes sit 60° apart. A rune with no shapes is skipped
                // but keeps its slot.
                float angle = 360f * i / letters.Count;
                Quaternion out_ = Quaternion.Euler(0f, angle, 0f);
                GameObject part = new GameObject("MP_Gungnir_Rune");
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = out_ * Vector3.forward * RingRadius;
                // Tilting 90° about X lays the rune flat on the ground, facing up around the ring.
                part.transform.localRotation = out_ * Quaternion.Euler(90f, 180f, 0f);
                Vector2 middle = new Vector2(FireLetters.Width(one), FireLetters.Height) * 0.5f;
                part.AddComponent<MeshFilter>().sharedMesh = Flat(shapes, middle, unit, 0.03f);
                MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Gold(tint);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            root.AddComponent<GungnirSpin>();
            return root;
        }

        // The name at the point ahead, turned where the hand pointed, with an
        // optional smaller second line under it.
        private static GameObject Write(Vector3 center, Vector3 look, float scale, string text, string second,
            Color tint, Color rim)
        {
            // Main letters are scale·9 high. The second line, built at scale·RingTall, is 0.55 of
            // that and sits scale·11.25 lower. At scale 0.5 this gives 4.5 m letters, a 2.475 m
            // second line and a 5.625 m drop. GungnirFacing then keeps the whole group turned
            // toward the camera.
            GameObject root = new GameObject("MP_Gungnir_Name");
            root.transform.position = center;
            root.transform.rotation = Quaternion.LookRotation(look);
            Line(root, text, scale, 0f, tint, rim);
            if (!string.IsNullOrEmpty(second))
            {
                float reads = scale * 9f * 1.25f;
                Line(root, second, scale * RingTall, -reads, tint, rim);
            }
            Light light = FxCalm.Calm(root.AddComponent<Light>());
            light.type = LightType.Point;
            light.color = tint;
            light.range = Mathf.Max(6f, FireLetters.Width(text) * scale * 0.8f);
            light.intensity = 2.5f;
            light.shadows = LightShadows.None;
            root.AddComponent<GungnirFacing>();
            LegendFx.Dim(root);
            return root;
        }

        private static void Line(GameObject root, string text, float scale, float down, Color tint,
            Color rim)
        {
            // An empty shape list adds nothing to the group, and the halos are not built either.
            List<Vector2[]> shapes = FireLetters.Shapes(text, 0f, MostShapes);
            if (shapes.Count == 0)
            {
                return;
            }
            List<Vector2[]> halos = FireLetters.Shapes(text, RimWidth, MostShapes);
            // Makes the letter height scale·9 world units; at scale 1 the letters are 9 m tall.
            float unit = scale * 9f / FireLetters.Height;
            Vector2 middle = new Vector2(FireLetters.Width(text), FireLetters.Height) * 0.5f;
            GameObject part = new GameObject("MP_Gungnir_Line");
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = new Vector3(0f, down, 0f);
            // The halo slab sits behind the gold letters and is half as thick, so the gold stands
            // out in front of a red edge.
            Part(part, Flat(halos, middle, unit, 0.06f * unit * 4f), Red(rim),
                0.05f * unit * 4f);
            Part(part, Flat(shapes, middle, unit, 0.12f * unit * 4f), Gold(tint), 0f);
        }

        /// <summary>
        /// Adds one mesh as a child offset back along local z, with shadows off.
        /// </summary>
        private static void Part(GameObject parent, Mesh mesh, Material look, float back)
        {
            GameObject part = new GameObject("MP_Gungnir_Part");
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = new Vector3(0f, 0f, back);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = look;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Extrudes each outline into a slab of the given depth: a fan for the
        /// back and front faces and a quad along every edge for the sides.
        /// </summary>
        private static Mesh Flat(List<Vector2[]> shapes, Vector2 middle, float unit, float depth)
        {
            // Each loop point adds two vertices, back then front, so point i's back is first+2i
            // and its front is one past it. The caps fan out from point 0, with the back winding
            // reversed from the front. Each edge gets two side triangles. For example, a
            // four-point loop gives 8 vertices, 2 triangles per cap and 8 side triangles.
            List<Vector3> vertices = new List<Vector3>(shapes.Count * 16);
            List<int> triangles = new List<int>(shapes.Count * 60);
            float back = -depth * 0.5f;
            float front = depth * 0.5f;
            foreach (Vector2[] loop in shapes)
            {
                int count = loop.Length;
                int first = vertices.Count;
                for (int i = 0; i < count; i++)
                {
                    Vector2 point = (loop[i] - middle) * unit;
                    vertices.Add(new Vector3(point.x, point.y, back));
                    vertices.Add(new Vector3(point.x, point.y, front));
                }
                for (int k = 1; k < count - 1; k++)
                {
                    triangles.Add(first);
                    triangles.Add(first + (k + 1) * 2);
                    triangles.Add(first + k * 2);
                    triangles.Add(first + 1);
                    triangles.Add(first + k * 2 + 1);
                    triangles.Add(first + (k + 1) * 2 + 1);
                }
                for (int i = 0; i < count; i++)
                {
                    int a = first + i * 2;
                    int c = first + ((i + 1) % count) * 2;
                    triangles.Add(a);
                    triangles.Add(c);
                    triangles.Add(c + 1);
                    triangles.Add(a);
                    triangles.Add(c + 1);
                    triangles.Add(a + 1);
                }
            }
            Mesh mesh = new Mesh { name = "MP_Gungnir_Letters" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Registers Heard after each Game.Start; if no router exists yet, nothing is registered
        /// and errors are only logged at debug level.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(Call, Heard);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("Supporter legendaries: Gungnir could not listen for its name: " + e.Message);
            }
        }

        /// <summary>
        /// Resets the key and cooldown state when the local player goes away.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            // Only the local player's teardown clears the press and cooldown, so the next
            // character starts ready.
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                _pressed = 0f;
                _tried = false;
                _ready = 0f;
            }
        }
    }
}
