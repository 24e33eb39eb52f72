/*
 * Registers two test suites that equip legendary weapons one at a time and record how each looks
 * as it grows. Suite saves four world settings and forces heirloom looks, a dormant start, Full
 * effects and Server. It then runs one check per chosen weapon through One, adds the Stormgrinder
 * check in Special for legendlook only, and writes the saved settings back. One steps the weapon
 * through tiers 0, 3 and 5. At each tier it logs a line from Seen, and from Parts at tier 0,
 * before capturing held, close and swing shots. Seen and Loose read lights, hand renderers and
 * nearby particles, taking the hand instances from VisEquipment's private fields through the two
 * field refs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The legendaries seen through their own tiers: each weapon held, close, and in a swing,
    /// read out in the log and captured at every tier.</summary>
    internal static class PilotLegendLook
    {
        // legendlook captures the touched weapons and the Stormgrinder special, legendall every named weapon.
        private const string S = "legendlook";
        private const string Every = "legendall";

        /// <summary>
        /// Created on first use in Seen and reused for every later reading, so each call overwrites
        /// what the last one read.
        /// </summary>
        private static MaterialPropertyBlock _block;

        // The growth tiers captured, and the experience share each tier is set to.
        private static readonly int[] Tiers = { 0, 3, 5 };
        /// <summary>
        /// Indexed by the tier number itself, not by its position in Tiers: tier 3 reads Shares[3]
        /// = 0.55 and tier 5 reads Shares[5] = 1. Tier 0 is never set, so it shows the weapon as
        /// given, which is dormant under the forced setting.
        /// </summary>
        private static readonly float[] Shares = { 0f, 0.12f, 0.30f, 0.55f, 0.80f, 1f };

        // The weapons legendlook captures, in the order a run takes them. MP_LEGENDLOOK_ONLY names the
        // odd weapon to check instead.
        private static readonly string[] Touched = {
            "draririo_valgaldr", "gelgja", "mistilteinn", "orvensnidhoggr", "dainsleif", "tyrfing",
            "magic_gloves", "odins_stormgrinder", "angurvadall", "zero_bow", "odins_twinblades",
            "xiuhcoatl", "allarix_hrodvitnir", "laevateinn", "naegling", "telroria", "dalretor",
            "nornahjol", "vegtamr", "skofnung", "biflindi", "odins_thrymludr", "hlautvid", "naudfjotrar",
        };

        /// <summary>
        /// Must run before TestPilot looks up suites by name; writing through the indexer replaces
        /// any suite already stored under the same key.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = t => Suite(t, S, false);
            TestPilot.Suites[Every] = t => Suite(t, Every, true);
        }

        private static List<Legend> Picked(bool all)
        {
            // When this variable is set it wins over both lists, so the same weapons run under
            // legendlook and legendall alike.
            string only = Environment.GetEnvironmentVariable("MP_LEGENDLOOK_ONLY");
            // The split does not trim, so "gelgja, tyrfing" looks up " tyrfing" with its space,
            // finds nothing, and drops it.
            string[] ids = !string.IsNullOrEmpty(only) ? only.Split(',') : (all ? Weapons() : Touched);
            List<Legend> picked = new List<Legend>();
            foreach (string id in ids)
            {
                // The first legend with this id and a prefab is used; unknown ids are skipped
                // silently, and an id listed twice runs twice.
                Legend l = SupporterLegendaries.All.FirstOrDefault(x => x != null && x.Id == id && !string.IsNullOrEmpty(x.Prefab));
                if (l != null) picked.Add(l);
            }
            return picked;
        }

        private static string[] Weapons()
        {
            // Worn items, gear, entries without a prefab and ids ending in _test are left out, and
            // Distinct keeps each id once.
            return SupporterLegendaries.All.Where(l => l != null && !l.Worn && !l.Gear && !string.IsNullOrEmpty(l.Prefab)
                && !l.Id.EndsWith("_test", StringComparison.Ordinal)).Select(l => l.Id).Distinct().ToArray();
        }

        /// <summary>
        /// The four settings are read before anything is changed. The restore at the end passes a
        /// default wherever a read came back null.
        /// </summary>
        private static IEnumerator Suite(TestPilot t, string suite, bool all)
        {
            // Daylight and a clear debug environment keep the lighting the same for every capture
            // in the run.
            PilotDev5.Day();
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "Clear";
            object looks = PilotKit.CfgGet("6 - World", "Heirloom looks");
            object dormant = PilotKit.CfgGet("6 - World", "Legendaries start dormant");
            object level = PilotKit.CfgGet("6 - World", "Legendary effects");
            object mine = PilotKit.CfgGet("6 - World", "My legendary effects");
            PilotKit.Cfg("6 - World", "Heirloom looks", true);
            PilotKit.Cfg("6 - World", "Legendaries start dormant", true);
            PilotKit.Cfg("6 - World", "Legendary effects", "Full");
            PilotKit.Cfg("6 - World", "My legendary effects", "Server");
            // Gives the changed settings half a second to apply before LegendFx.Level is read.
            yield return new WaitForSeconds(0.5f);

            List<Legend> picked = Picked(all);
            yield return t.Run(suite, "legendary effects level", c =>
            {
                c.Put("level", LegendFx.Level.ToString());
                c.Put("count", picked.Count);
                Plugin.Log.LogInfo("[MPTEST] " + suite + " runs at Legendary effects " + LegendFx.Level + " in daylight with "
                    + picked.Count + " legend(s).");
                // Compares the string form of the level against the Full set above; the count and
                // level are logged before this check either way.
                c.Expect(LegendFx.Level.ToString() == "Full", "Legendary effects should be Full here, it is " + LegendFx.Level);
            });

            foreach (Legend legend in picked)
            {
                // Each lambda captures its own copy of the legend for the check it starts.
                Legend one = legend;
                // legendall uses the la_ prefix and a 2.4 s settle per tier, where legendlook uses
                // ll_ and 1.2 s. Only la_ runs also take the extra tier-5 cast capture in One.
                yield return t.Run(suite, one.Id + " look", c => One(c, one, all ? "la_" : "ll_", all ? 2.4f : 1.2f), 150f);
            }

            // The Stormgrinder special runs only under legendlook, after every weapon check.
            if (!all) yield return t.Run(suite, "stormgrinder special", c => Special(c), 120f);

            PilotKit.ClearBag();
            PilotDev5.Day();
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "";
            // Clearing the bag and restoring day come first, then the settings go back. A null
            // read becomes false, true, Full and Server in turn.
            PilotKit.Cfg("6 - World", "Heirloom looks", looks ?? false);
            PilotKit.Cfg("6 - World", "Legendaries start dormant", dormant ?? true);
            PilotKit.Cfg("6 - World", "Legendary effects", level ?? "Full");
            PilotKit.Cfg("6 - World", "My legendary effects", mine ?? "Server");
        }

        // This weapon held in hand at every tier: read out, then captured held, close, and in a swing.
        private static IEnumerator One(TestPilot.Check c, Legend legend, string tag, float settle)
        {
            // Each weapon starts on land in daylight, in god mode, with an empty bag and nothing
            // within 30 m, so one capture does not inherit the last.
            yield return PilotDev5.OnLand(c);
            PilotDev5.Day();
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            // Food is replaced only when maximum eitr is under 50. Any of the three foods that
            // PilotKit.Make cannot create is skipped.
            if (p.GetMaxEitr() < 50f)
            {
                p.ClearFood();
                // Weapons that cast need eitr, which only food gives.
                foreach (string food in new[] { "YggdrasilPorridge", "MagicallyStuffedShroom", "SeekerAspic" })
                {
                    ItemDrop.ItemData f = PilotKit.Make(food, 1);
                    if (f != null) p.EatFood(f);
                }
            }

            ItemDrop.ItemData it = PilotKit.Give(legend.Prefab, 1, 1);
            // A weapon that cannot be given fails its check and ends here, before any tier is
            // captured.
            if (!c.Expect(it != null, "could not give " + legend.Prefab)) yield break;
            string id = legend.Id;
            c.Put("legend", id);
            p.EquipItem(it, true);
            // Every capture faces the same way, so shots of different weapons compare directly.
            PilotKit.Aim(Vector3.forward);

            // Growth only rises across the loop: tier 0 leaves it untouched, then 0.55 and 1 are
            // set, each followed by the settle wait and a frame end before the reading.
            foreach (int tier in Tiers)
            {
                if (tier > 0) LegendGrowth.Set(it, Shares[tier]);
                yield return new WaitForSeconds(settle);
                yield return new WaitForEndOfFrame();
                // Stored under the tier as t0, t3 or t5 and logged with the current effects level.
                string seen = Seen(p);
                c.Put("t" + tier, seen);
                Plugin.Log.LogInfo("[MPTEST] legendlook " + id + " t" + tier + " " + LegendFx.Level + ": " + seen);
                // The parts in the hand, once, at the first tier.
                if (tier == 0)
                {
                    string parts = Parts(p);
                    c.Put("parts", parts);
                    Plugin.Log.LogInfo("[MPTEST] legendlook " + id + " parts in hand: " + parts);
                }
                // The held and swing shots pass Vector3.zero with the player's transform. The
                // close shot passes the weapon's position from WeaponAt and no transform.
                yield return PilotSoak.Vista(tag + id + "_t" + tier + "_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform, 1.2f);
                yield return PilotSoak.Vista(tag + id + "_t" + tier + "_close", LegendHeirloomLook.WeaponAt(p), 25f, 1.1f, 0.15f, c, null, 1.25f);
                // Both pools are filled before each swing, so an earlier tier's swing cannot leave
                // too little to start another.
                p.AddStamina(999f);
                p.AddEitr(999f); // the swing draws stamina, and casting weapons draw eitr
                // A swing is tried only when none is running and StartAttack accepts it. Otherwise
                // the tier records "no attack started" and takes no swing shot.
                if (!p.InAttack() && p.StartAttack(null, false))
                {
                    // Waits 0.28 s so the shot falls inside the swing rather than at its start.
                    yield return new WaitForSeconds(0.28f);
                    yield return PilotSoak.Vista(tag + id + "_t" + tier + "_swing", Vector3.zero, 35f, 3f, 0.4f, c, p.transform, 1.2f);
                    // Only tier 5 of a legendall run adds the cast capture: 0.6 s later the nearby
                    // live particles are stored as t5_cast_fx, then a wider shot is taken.
                    if (tier == 5 && tag == "la_")
                    {
                        yield return new WaitForSeconds(0.6f);
                        c.Put("t5_cast_fx", Loose(p));
                        yield return PilotSoak.Vista(tag + id + "_t5_cast", Vector3.zero, 35f, 4f, 0.5f, c, p.transform, 1.2f);
                    }
                    // Waits 1.2 s so the swing ends before the next tier raises growth.
                    yield return new WaitForSeconds(1.2f);
                }
                else c.Put("t" + tier + "_swing", "no attack started");
            }
            // Side and back views of the top tier, by day and at dusk, when MP_LEGENDLOOK_AROUND is 1.
            if (Environment.GetEnvironmentVariable("MP_LEGENDLOOK_AROUND") == "1")
            {
                yield return PilotSoak.Vista(tag + id + "_t5_side", Vector3.zero, 90f, 1.8f, 0.2f, c, p.transform, 1.1f);
                yield return PilotSoak.Vista(tag + id + "_t5_back", Vector3.zero, 200f, 1.8f, 0.3f, c, p.transform, 1.2f);
                // Sets the debug time and waits 2 s for the light to change. PilotDev5.Day returns
                // the scene to daylight afterwards.
                if (EnvMan.instance != null) EnvMan.instance.m_debugTime = 0.79f;
                yield return new WaitForSeconds(2f);
                yield return PilotSoak.Vista(tag + id + "_t5_dusk_side", Vector3.zero, 90f, 1.8f, 0.2f, c, p.transform, 1.1f);
                yield return PilotSoak.Vista(tag + id + "_t5_dusk_back", Vector3.zero, 200f, 1.8f, 0.3f, c, p.transform, 1.2f);
                PilotDev5.Day();
                yield return new WaitForSeconds(1f);
            }

            // The weapon is unequipped and the bag emptied before god mode goes off, leaving the
            // player as the next check expects.
            p.UnequipItem(it, true);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        // The placed parts of what is drawn, read in one line: each named, its mesh, its sub-meshes and
        // materials, whether drawn, and the LODGroup that decides which model holds in the frame.
        private static string Parts(Player p)
        {
            // Builds one entry per renderer as name[mesh, n sub, m mat, state], e.g.
            // "blade[BladeMesh, 2 sub, 2 mat, drawn] ".
            StringBuilder sb = new StringBuilder();
            VisEquipment ve = p.GetVisEquipment();
            // Both the VisEquipment and the field ref are tested for null before the ref is
            // invoked.
            GameObject hand = ve != null && RightInstance != null ? RightInstance(ve) : null;
            if (hand == null) return "nothing in the right hand";
            int drawn = 0;
            foreach (Renderer r in hand.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers are effects rather than the model, so they
                // are left out. Inactive children are still listed, because the search includes
                // them.
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : mf != null ? mf.sharedMesh : null;
                // "off" means disabled or inactive. "on" means switched on but not seen by any
                // camera this frame. "drawn" means on and visible, and only those raise the count.
                bool on = r.enabled && r.gameObject.activeInHierarchy;
                if (on && r.isVisible) drawn++;
                sb.Append(r.gameObject.name).Append('[').Append(mesh != null ? mesh.name : "no mesh")
                  .Append(", ").Append(mesh != null ? mesh.subMeshCount : 0).Append(" sub, ")
                  .Append(r.sharedMaterials.Length).Append(" mat, ")
                  .Append(on ? (r.isVisible ? "drawn" : "on") : "off").Append("] ");
            }
            // Only the first LODGroup found under the hand item is reported.
            LODGroup lod = hand.GetComponentInChildren<LODGroup>(true);
            return drawn + " drawn now; " + sb + (lod != null ? "LODGroup on " + lod.gameObject.name + " with " + lod.lodCount + " levels" : "no LODGroup");
        }

        // The Stormgrinder at full growth: held and close, brightened, beside two plain maces, then its
        // Thunder wrath loosed with its Stormcall and captured from two sides.
        private static IEnumerator Special(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            PilotDev5.Day();
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();

            // Legend is looked up from the given item's shared data; a failed give leaves it null
            // and ends the check at the next line.
            ItemDrop.ItemData it = PilotKit.Give("MP_Legend_Stormgrinder", 1, 1);
            Legend legend = it != null ? SupporterLegendaries.Of(it.m_shared) : null;
            if (!c.Expect(legend != null, "could not give the Stormgrinder")) yield break;
            p.EquipItem(it, true);
            // Growth is set straight to full, then 4 s pass before the first capture.
            LegendGrowth.Set(it, 1f);
            yield return new WaitForSeconds(4f);
            yield return PilotSoak.Vista("ll_stormcheck_main_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform, 1.2f);
            yield return PilotSoak.Vista("ll_stormcheck_main_close", LegendHeirloomLook.WeaponAt(p), 25f, 1.1f, 0.15f, c, null, 1.25f);
            // The same hand with its base colour driven harder.
            VisEquipment ve = p.GetVisEquipment();
            GameObject hand = ve != null && RightInstance != null ? RightInstance(ve) : null;
            // Takes active renderers only. With no hand item the loop runs over an empty array.
            foreach (Renderer r in hand != null ? hand.GetComponentsInChildren<Renderer>() : new Renderer[0])
            {
                if (LegendLit.Skipped(r)) continue;
                // Renderer.materials gives this renderer its own material instances, so the
                // brighter colour stays on this held weapon.
                foreach (Material m in r.materials)
                {
                    // Each channel of _Color is scaled by 1.6, so 0.5 becomes 0.8; materials
                    // without _Color are left alone.
                    if (m != null && m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * 1.6f);
                }
            }
            yield return new WaitForSeconds(0.3f);
            yield return PilotSoak.Vista("ll_stormcheck_bright_close", LegendHeirloomLook.WeaponAt(p), 25f, 1.1f, 0.15f, c, null, 1.25f);

            // Plain maces in the same hand, for comparison.
            foreach (string name in new[] { "MaceIron", "MaceSilver" })
            {
                // A mace the game cannot give is skipped. Each one given is equipped, captured
                // held and close, and unequipped again.
                ItemDrop.ItemData metal = PilotKit.Give(name, 1, 1);
                if (metal != null)
                {
                    p.EquipItem(metal, true);
                    yield return new WaitForSeconds(1.5f);
                    yield return PilotSoak.Vista("ll_stormcheck_" + name.ToLowerInvariant() + "_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform, 1.2f);
                    yield return PilotSoak.Vista("ll_stormcheck_" + name.ToLowerInvariant() + "_close", LegendHeirloomLook.WeaponAt(p), 25f, 1.1f, 0.15f, c, null, 1.25f);
                    p.UnequipItem(metal, true);
                }
            }
            // The Stormgrinder is equipped again and given 1.5 s before its states are read.
            p.EquipItem(it, true);
            yield return new WaitForSeconds(1.5f);

            // Both states are fetched from the legend under these keys, and the check ends if
            // either is missing.
            StormCall call = LegendLibrary.StateOf<StormCall>(legend, "storm_call");
            ThunderWrath wrath = LegendLibrary.StateOf<ThunderWrath>(legend, "thunder_wrath");
            if (!c.Expect(call != null && wrath != null, "the Stormgrinder has no storm to call")) yield break;
            // The result is stored as loosed and logged with the effects level. The shots are
            // taken whether or not it returned true.
            bool loosed = wrath.Loose(p, it, call);
            c.Put("loosed", loosed);
            Plugin.Log.LogInfo("[MPTEST] legendlook stormgrinder special at Legendary effects " + LegendFx.Level + ", loosed " + loosed + ".");
            yield return new WaitForSeconds(2.5f);
            // The two shots come 2.5 s apart from opposite sides, at 25° and 205°, and 9 s follow
            // before the weapon is unequipped.
            yield return PilotSoak.Vista("ll_odins_stormgrinder_special_a", Vector3.zero, 25f, 7f, 0.5f, c, p.transform, 1.2f);
            yield return new WaitForSeconds(2.5f);
            yield return PilotSoak.Vista("ll_odins_stormgrinder_special_b", Vector3.zero, 205f, 7f, 0.5f, c, p.transform, 1.2f);
            yield return new WaitForSeconds(9f);
            p.UnequipItem(it, true);
            p.SetGodMode(false);
        }

        // What this Legendary shows right now, said in a line: the lights near the player, and for each
        // hand item its size, strongest emission and its carrier, particle systems, and gap to the hand.
        private static string Seen(Player p)
        {
            StringBuilder sb = new StringBuilder();

            // The shared block is created once here and filled fresh for every material read
            // below.
            _block = _block ?? new MaterialPropertyBlock();
            float sum = 0f, top = 0f, far = 0f;
            int count = 0;
            Light[] lamps = UnityEngine.Object.FindObjectsOfType<Light>();
            foreach (Light l in lamps)
            {
                // Counts enabled point, spot and other non-directional lights with intensity above
                // 0.001. Directional lights are skipped.
                if (l == null || !l.enabled || l.intensity <= 0.001f || l.type == LightType.Directional) continue;
                // 49 is 7 squared, so only lights within 7 m of the player's centre count. Each is
                // tagged "free" without an FxLamp and "loose" when not under the player.
                if ((l.transform.position - p.GetCenterPoint()).sqrMagnitude > 49f) continue;
                count++;
                sum += l.intensity;
                top = Mathf.Max(top, l.intensity);
                far = Mathf.Max(far, l.range);
                sb.Append(" lamp ").Append(l.gameObject.name).Append(' ').Append(N(l.intensity)).Append('/').Append(N(l.range))
                  .Append(l.GetComponent<FxLamp>() != null ? "" : " free")
                  .Append(l.transform.IsChildOf(p.transform) ? "" : " loose");
            }

            VisEquipment ve = p.GetVisEquipment();
            // Index 0 is the right hand and index 1 the left; the anchor below follows the same
            // order.
            GameObject[] hands = { ve != null && RightInstance != null ? RightInstance(ve) : null,
                                   ve != null && LeftInstance != null ? LeftInstance(ve) : null };
            for (int hand = 0; hand < 2; hand++)
            {
                GameObject item = hands[hand];
                if (item == null) continue;
                Transform anchor = ve == null ? null : hand == 0 ? ve.m_rightHand : ve.m_leftHand;
                bool any = false;
                Bounds b = default(Bounds);
                float emit = 0f;
                string carrier = "";
                foreach (Renderer r in item.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        // Materials without the emission property add nothing to emit or carrier.
                        if (mats[i] == null || !mats[i].HasProperty(LegendLit.Emission)) continue;
                        Color c = mats[i].GetColor(LegendLit.Emission);
                        // The per-material block is read first. When that is empty, the
                        // renderer-wide block is read instead.
                        r.GetPropertyBlock(_block, i);
                        if (_block.isEmpty) r.GetPropertyBlock(_block);
                        // A colour in a property block overrides the material's own. Only the
                        // largest channel counts: (0.2, 1.4, 0.3) gives 1.4.
                        if (!_block.isEmpty && _block.HasColor(LegendLit.Emission)) c = _block.GetColor(LegendLit.Emission);
                        if (c.maxColorComponent > emit)
                        {
                            emit = c.maxColorComponent;
                            carrier = r.gameObject.name + (FxCalm.Mapped(mats[i]) ? " mapped" : " flat");
                        }
                    }
                    // The sash and the rarity shells stay out of the size.
                    if (r.gameObject.name == "sash" || r.gameObject.name.StartsWith("MP_RarityShell", StringComparison.Ordinal)) continue;
                    // Bounds start from the first kept renderer and grow to take in each later
                    // one. The sash and shells still count toward emission above.
                    if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
                }
                // With no kept renderer, the size shows 0.00x0.00x0.00 from the default bounds and
                // the gap shows "-". SqrDistance is 0 when the anchor lies inside the bounds.
                sb.Append(" | ").Append(item.name).Append(" size ").Append(N(b.size.x)).Append('x').Append(N(b.size.y)).Append('x').Append(N(b.size.z))
                  .Append(" emit ").Append(N(emit)).Append(' ').Append(carrier)
                  .Append(" puffs ").Append(item.GetComponentsInChildren<ParticleSystem>(false).Length)
                  .Append(" gap ").Append(any && anchor != null ? N(Mathf.Sqrt(b.SqrDistance(anchor.position))) : "-");
            }
            // Light totals come first, then one segment per hand item, then the nearby particles
            // from Loose.
            return "lamps " + count + " sum " + N(sum) + " top " + N(top) + " reach " + N(far) + sb + " | loose " + Loose(p);
        }

        // Live particle systems within four metres of the player, as prefab/emitter → particles, most first.
        private static string Loose(Player p)
        {
            // Keys are root/emitter names, and systems that share a key add their counts together.
            Dictionary<string, int> found = new Dictionary<string, int>();
            Vector3 center = p.GetCenterPoint();
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                // Only systems with live particles within 4 m count; 16 is 4 squared.
                if (ps == null || ps.particleCount == 0 || (ps.transform.position - center).sqrMagnitude > 16f) continue;
                // Named after the nearest root below the player or the item drop that holds it.
                Transform root = ps.transform;
                while (root.parent != null && root.parent != p.transform && root.GetComponent<ItemDrop>() == null) root = root.parent;
                string key = root.name + "/" + ps.gameObject.name;
                // Two emitters under the same key with 30 and 12 particles give one entry of 42.
                found[key] = (found.TryGetValue(key, out int n) ? n : 0) + ps.particleCount;
            }
            // At most eight entries, largest first, joined as "key:count,key:count". Nothing
            // nearby gives an empty string.
            return string.Join(",", found.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + ":" + kv.Value).ToArray());
        }

        /// <summary>
        /// Two decimals in the invariant culture, so 1.5 reads "1.50" on any machine locale.
        /// </summary>
        private static string N(float value) { return value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture); }

        // The hand item instances VisEquipment keeps to itself.
        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        /// <summary>
        /// Every caller checks these refs for null before invoking them and treats a null ref as an
        /// empty hand.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");
    }
}
