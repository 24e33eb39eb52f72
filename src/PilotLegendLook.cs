/*
 * Registers two on-player test suites with TestPilot. Each equips legendary weapons, steps them
 * through growth tiers and records how they look in hand. Suite saves four world settings, forces
 * Full effects with dormant starts, checks the effect level, then runs One for each picked legend;
 * the default suite adds the Stormgrinder Special, and the settings are restored at the end. One
 * logs Seen and Parts text and takes views at each tier. Seen, Parts and Loose only read the
 * scene, and they reach the held objects through the RightInstance and LeftInstance field refs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // On-player-only look tests. What a legendary reads like in hand, at the Full tier
    // and at the tiers that change how it reads, and how the Stormgrinder special
    // looks loosed.
    internal static class PilotLegendLook
    {
        /// <summary>
        /// Both keys run the same Suite. This one looks at the Touched set, or at
        /// MP_LEGENDLOOK_ONLY, and ends with the Stormgrinder special.
        /// </summary>
        private const string S = "legendlook";
        private const string Every = "legendall";
        /// <summary>
        /// Tier numbers that also index Shares. Tier 0 sets no growth, so the weapon reads as
        /// dormant; tier 3 sets 0.55 and tier 5 sets 1.
        /// </summary>
        private static readonly int[] Tiers = { 0, 3, 5 };
        /// <summary>
        /// Growth share for each tier index, from 0 to full.
        /// </summary>
        private static readonly float[] Shares = { 0f, 0.12f, 0.30f, 0.55f, 0.80f, 1f };

        // What to look at by default.
        private static readonly string[] Touched =
        {
            "aldrics_valgaldr", "gelgja", "mistilteinn", "bramsnidhoggr", "dainsleif",
            "tyrfing", "magic_gloves", "odins_stormgrinder", "angurvadall",
            "zero_bow", "odins_twinblades", "xiuhcoatl", "corvins_hrodvitnir",
            "laevateinn", "naegling", "telroria", "dalretor", "nornahjol",
            "vegtamr", "skofnung", "biflindi", "odins_thrymludr", "hlautvid",
            "naudfjotrar", "lantern_of_the_lost", "meykonungr_rodull", "meykonungr_solgeirr",
            "thrudhendr"
        };

        internal static void Register()
        {
            // The all flag picks every weapon, the la_ tag and the longer settle time over the
            // default set.
            TestPilot.Suites[S] = t => Suite(t, S, false);
            TestPilot.Suites[Every] = t => Suite(t, Every, true);
        }

        // The legends to look at: the ids in MP_LEGENDLOOK_ONLY, every weapon, or the
        // default set.
        private static List<Legend> Picked(bool all)
        {
            // A non-empty comma list here overrides both sets. Ids are compared exactly as split,
            // so an id that matches no legend is dropped without notice.
            string only = System.Environment.GetEnvironmentVariable("MP_LEGENDLOOK_ONLY");
            var ids = !string.IsNullOrEmpty(only) ? only.Split(',')
                : all ? Weapons() : Touched;
            var got = new List<Legend>();
            foreach (string id in ids)
            {
                // Takes the first legend with this id that has a prefab. A legend without one is
                // skipped, and an id listed twice is looked at twice.
                Legend l = SupporterLegendaries.All.FirstOrDefault(x => x != null && x.Id == id
                    && !string.IsNullOrEmpty(x.Prefab));
                if (l != null) got.Add(l);
            }
            return got;
        }

        /// <summary>
        /// Weapon ids for the all suite: no worn or gear legends, none without a prefab and none
        /// whose id ends in _test, with repeated ids collapsed by Distinct.
        /// </summary>
        private static string[] Weapons()
        {
            return SupporterLegendaries.All
                .Where(l => l != null && !l.Worn && !l.Gear && !string.IsNullOrEmpty(l.Prefab)
                    && !l.Id.EndsWith("_test"))
                .Select(l => l.Id).Distinct().ToArray();
        }

        private static IEnumerator Suite(TestPilot t, string suite, bool all)
        {
            // Daylight and a clear sky for the views this writes up.
            PilotDev5.Day();
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "Clear";
            // The four current values are read before being overwritten, so the end of Suite can
            // put them back.
            object looks = PilotKit.CfgGet("6 - World", "Heirloom looks");
            object dormant = PilotKit.CfgGet("6 - World", "Legendaries start dormant");
            object level = PilotKit.CfgGet("6 - World", "Legendary effects");
            object mine = PilotKit.CfgGet("6 - World", "My legendary effects");
            PilotKit.Cfg("6 - World", "Heirloom looks", true);
            PilotKit.Cfg("6 - World", "Legendaries start dormant", true);
            PilotKit.Cfg("6 - World", "Legendary effects", "Full");
            PilotKit.Cfg("6 - World", "My legendary effects", "Server");
            // Gives the forced settings half a second to take effect before the level check reads
            // LegendFx.Level.
            yield return new WaitForSeconds(0.5f);

            var picked = Picked(all);
            // Records the effect level and legend count first, and fails if the forced Full did
            // not take.
            yield return t.Run(suite, "legendary effects level", c =>
            {
                c.Put("level", LegendFx.Level.ToString());
                c.Put("count", picked.Count);
                Plugin.Log.LogInfo("[MPTEST] " + suite + " runs at Legendary effects " + LegendFx.Level
                    + " in daylight with " + picked.Count + " legend(s).");
                c.Expect(LegendFx.Level.ToString() == "Full",
                    "Legendary effects should be Full here, it is " + LegendFx.Level);
            });
            foreach (Legend legend in picked)
            {
                Legend one = legend;
                // Each legend runs as its own check. The la_ or ll_ tag prefixes every view name,
                // and settle is how long each tier waits before it is read.
                yield return t.Run(suite, one.Id + " look", c =>
                    One(c, one, all ? "la_" : "ll_", all ? 2.4f : 1.2f), 150f);
            }
            if (!all)
                yield return t.Run(suite, "stormgrinder special", Special, 120f);

            // Restores the saved settings, and falls back to fixed values for any that read back
            // as null.
            PilotKit.ClearBag();
            PilotDev5.Day();
            if (EnvMan.instance != null) EnvMan.instance.m_debugEnv = "";
            // m_debugEnv is set back to empty here, undoing the Clear forced at the start.
            PilotKit.Cfg("6 - World", "Heirloom looks", looks ?? false);
            PilotKit.Cfg("6 - World", "Legendaries start dormant", dormant ?? true);
            PilotKit.Cfg("6 - World", "Legendary effects", level ?? "Full");
            PilotKit.Cfg("6 - World", "My legendary effects", mine ?? "Server");
        }

        // One legend from dormant to its full look, a view of the held weapon and one
        // swing at each tier.
        private static IEnumerator One(TestPilot.Check c, Legend legend, string tag, float settle)
        {
            // Each legend starts from PilotDev5.OnLand and a fresh daylight and god-mode setup, so
            // a swing or effect from the last legend does not carry over.
            yield return PilotDev5.OnLand(c);
            // Each look is held in daylight.
            PilotDev5.Day();
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            // A clean read needs a clean backdrop.
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            // Enough max eitr for the swings, from food.
            if (p.GetMaxEitr() < 50f)
            {
                p.ClearFood();
                foreach (string food in new[] { "YggdrasilPorridge", "MagicallyStuffedShroom", "SeekerAspic" })
                {
                    ItemDrop.ItemData eaten = PilotKit.Make(food, 1);
                    if (eaten != null) p.EatFood(eaten);
                }
            }
            ItemDrop.ItemData it = PilotKit.Give(legend.Prefab, 1, 1);
            // Without the item the check fails and the rest of this legend is skipped.
            if (!c.Expect(it != null, "could not give " + legend.Prefab)) yield break;
            string id = legend.Id;
            c.Put("legend", id);
            p.EquipItem(it, true);
            PilotKit.Aim(Vector3.forward);
            // Tier 0 shows the dormant state that the forced start-dormant setting gives a newly
            // given legend.
            foreach (int tier in Tiers)
            {
                // Tier 3 sets Shares[3] = 0.55 and tier 5 sets Shares[5] = 1.
                if (tier > 0) LegendGrowth.Set(it, Shares[tier]);
                yield return new WaitForSeconds(settle);
                // Waiting to the end of the frame lets renderer visibility, which Seen and Parts
                // read, reflect the frame just drawn.
                yield return new WaitForEndOfFrame();
                string seen = Seen(p);
                c.Put("t" + tier, seen);
                Plugin.Log.LogInfo("[MPTEST] legendlook " + id + " t" + tier + " "
                    + LegendFx.Level + ": " + seen);
                // The part list is taken once at tier 0 and once more after the loop, so the
                // dormant and full hand can be compared.
                if (tier == 0)
                {
                    // Everything that is in the right hand while dormant.
                    string parts = Parts(p);
                    c.Put("parts", parts);
                    Plugin.Log.LogInfo("[MPTEST] legendlook " + id + " parts in hand: " + parts);
                }
                yield return PilotSoak.Vista(tag + id + "_t" + tier + "_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform);
                // The close first-person view, then the same in sunlight.
                yield return PilotWeaponShot.Close(tag + id + "_t" + tier + "_close", p, c);
                yield return PilotWeaponShot.Sun(tag + id + "_t" + tier + "_sun", p, c);
                // Stamina and eitr are refilled before every swing, so a tier's attack is not
                // refused for want of either.
                p.AddStamina(999f);
                p.AddEitr(999f);
                // An attack already running, or one StartAttack refuses, is recorded as no attack
                // started instead of a swing view.
                if (!p.InAttack() && p.StartAttack(null, false))
                {
                    // The swing view is taken 0.28 seconds into the attack.
                    yield return new WaitForSeconds(0.28f);
                    yield return PilotSoak.Vista(tag + id + "_t" + tier + "_swing", Vector3.zero, 35f, 3f, 0.4f, c, p.transform);
                    // Only the all-weapons suite takes the tier-5 cast view, logging the particle
                    // systems Loose finds 0.6 seconds later.
                    if (tier == 5 && tag == "la_")
                    {
                        yield return new WaitForSeconds(0.6f);
                        c.Put("t5_cast_fx", Loose(p));
                        yield return PilotSoak.Vista(tag + id + "_t5_cast", Vector3.zero, 35f, 4f, 0.5f, c, p.transform);
                    }
                    // Lets the swing finish before the next tier changes growth.
                    yield return new WaitForSeconds(1.2f);
                }
                else c.Put("t" + tier + "_swing", "no attack started");
            }
            yield return new WaitForSeconds(0.5f);
            // Growth is still at the tier-5 share here, so this view shows the full look.
            yield return PilotWeaponShot.SunHeld(tag + id + "_t5_sunheld", p, c);
            PilotHeirloomTiers.Looks(p, legend);
            c.Put("t5_parts", Parts(p));
            // Side and back views, by day and at dusk.
            if (System.Environment.GetEnvironmentVariable("MP_LEGENDLOOK_AROUND") == "1")
            {
                yield return PilotSoak.Vista(tag + id + "_t5_side", Vector3.zero, 90f, 1.8f, 0.2f, c, p.transform, 1.1f);
                yield return PilotSoak.Vista(tag + id + "_t5_back", Vector3.zero, 200f, 1.8f, 0.3f, c, p.transform);
                // The same two angles again at dusk.
                if (EnvMan.instance != null) EnvMan.instance.m_debugTime = 0.79f;
                // Gives the lighting two seconds to move to the dusk time before the dusk views.
                yield return new WaitForSeconds(2f);
                yield return PilotSoak.Vista(tag + id + "_t5_dusk_side", Vector3.zero, 90f, 1.8f, 0.2f, c, p.transform, 1.1f);
                yield return PilotSoak.Vista(tag + id + "_t5_dusk_back", Vector3.zero, 200f, 1.8f, 0.3f, c, p.transform);
                // Daylight is set back so the next legend starts in day.
                PilotDev5.Day();
                yield return new WaitForSeconds(1f);
            }
            // Unequips and empties the bag so the next legend's item is the only one held.
            p.UnequipItem(it, true);
            PilotKit.ClearBag();
            p.SetGodMode(false);
        }

        // Every renderer in the right hand but particles, trails and lines, with its
        // object name, mesh and visibility.
        private static string Parts(Player p)
        {
            // Includes inactive renderers, so parts hidden while dormant are still listed. Each is
            // marked off when disabled or inactive, on when enabled but not visible this frame,
            // and drawn when visible.
            var sb = new StringBuilder();
            VisEquipment visEq = p.GetVisEquipment();
            // Callers check the field ref for null before use; with no right-hand instance the
            // answer is a fixed phrase.
            GameObject right = visEq != null && RightInstance != null ? RightInstance(visEq) : null;
            if (right == null) return "nothing in the right hand";
            int visible = 0;
            foreach (Renderer r in right.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                SkinnedMeshRenderer sr = r as SkinnedMeshRenderer;
                // A skinned renderer carries its own mesh; any other renderer takes it from a
                // MeshFilter on the same object.
                Mesh mesh = sr != null ? sr.sharedMesh : mf != null ? mf.sharedMesh : null;
                bool enabled = r.enabled && r.gameObject.activeInHierarchy;
                bool drawn = enabled && r.isVisible;
                if (drawn) visible++;
                sb.Append(r.gameObject.name).Append("[")
                    .Append(mesh != null ? mesh.name : "no mesh")
                    .Append(", ").Append(mesh != null ? mesh.subMeshCount : 0)
                    .Append(" sub, ").Append(r.sharedMaterials.Length).Append(" mat, ")
                    .Append(enabled ? r.isVisible ? "drawn" : "on" : "off").Append("] ");
            }
            LODGroup lod = right.GetComponentInChildren<LODGroup>(true);
            // Reads like "2 drawn now; Blade[BladeMesh, 1 sub, 2 mat, drawn] ... no LODGroup".
            // Only the first LODGroup found is named.
            return visible + " drawn now; " + sb
                + (lod != null ? "LODGroup on " + lod.gameObject.name + " with " + lod.lodCount + " levels" : "no LODGroup");
        }

        // The Stormgrinder charged and held, then brightened, next to two plain maces,
        // and finally its special loosed.
        private static IEnumerator Special(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            PilotDev5.Day();
            Player p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            ItemDrop.ItemData it = PilotKit.Give("MP_Legend_Stormgrinder", 1, 1);
            // Of finds the legend from the item's shared data. A missing item leaves the legend
            // null, so one check covers both.
            Legend legend = it != null ? SupporterLegendaries.Of(it.m_shared) : null;
            if (!c.Expect(legend != null, "could not give the Stormgrinder")) yield break;
            p.EquipItem(it, true);
            // Charged before the view.
            LegendGrowth.Set(it, 1f);
            yield return new WaitForSeconds(4f);
            yield return PilotSoak.Vista("ll_stormcheck_main_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform);
            yield return PilotWeaponShot.Close("ll_stormcheck_main_close", p, c);
            VisEquipment visEq = p.GetVisEquipment();
            GameObject right = visEq != null && RightInstance != null ? RightInstance(visEq) : null;
            // Only active renderers are brightened, and none when the right hand holds no
            // instance.
            foreach (Renderer r in right != null ? right.GetComponentsInChildren<Renderer>(false) : new Renderer[0])
            {
                if (LegendLit.Skipped(r)) continue;
                // Renderer.materials gives this renderer its own material copies, so the
                // brightening stays on the held instance. Each colour channel, alpha included, is
                // multiplied by 1.6, so 0.5 becomes 0.8.
                foreach (Material m in r.materials)
                    if (m != null && m.HasProperty("_Color"))
                        m.SetColor("_Color", m.GetColor("_Color") * 1.6f);
            }
            yield return new WaitForSeconds(0.3f);
            yield return PilotWeaponShot.Close("ll_stormcheck_bright_close", p, c);
            // Two plain maces on the same held shot.
            foreach (string plain in new[] { "MaceIron", "MaceSilver" })
            {
                // A plain mace that cannot be given is skipped without failing the check.
                ItemDrop.ItemData mace = PilotKit.Give(plain, 1, 1);
                if (mace == null) continue;
                p.EquipItem(mace, true);
                yield return new WaitForSeconds(1.5f);
                yield return PilotSoak.Vista("ll_stormcheck_" + plain.ToLowerInvariant() + "_held", Vector3.zero, 25f, 2.4f, 0.2f, c, p.transform);
                yield return PilotWeaponShot.Close("ll_stormcheck_" + plain.ToLowerInvariant() + "_close", p, c);
                p.UnequipItem(mace, true);
            }
            p.EquipItem(it, true);
            yield return new WaitForSeconds(1.5f);
            // Both stored states are needed to loose the special; if either is missing the check
            // fails and the special views are skipped.
            StormCall call = LegendLibrary.StateOf<StormCall>(legend, "storm_call");
            ThunderWrath wrath = LegendLibrary.StateOf<ThunderWrath>(legend, "thunder_wrath");
            if (!c.Expect(call != null && wrath != null, "the Stormgrinder has no storm to call")) yield break;
            // Whether Loose reports success is recorded, and the views are taken either way.
            bool loosed = wrath.Loose(p, it, call);
            c.Put("loosed", loosed);
            Plugin.Log.LogInfo("[MPTEST] legendlook stormgrinder special at Legendary effects "
                + LegendFx.Level + ", loosed " + loosed + ".");
            yield return new WaitForSeconds(2.5f);
            yield return PilotSoak.Vista("ll_odins_stormgrinder_special_a", Vector3.zero, 25f, 7f, 0.5f, c, p.transform);
            yield return new WaitForSeconds(2.5f);
            yield return PilotSoak.Vista("ll_odins_stormgrinder_special_b", Vector3.zero, 205f, 7f, 0.5f, c, p.transform);
            // A long wait lets the loosed special play out before the weapon is unequipped.
            yield return new WaitForSeconds(9f);
            ((Humanoid)p).UnequipItem(it, true);
            p.SetGodMode(false);
        }

        // The lights near the player and what each hand holds, as one line.
        private static string Seen(Player p)
        {
            var sb = new StringBuilder();
            // One property block is created lazily and reused across calls; each read overwrites
            // it.
            MaterialPropertyBlock block = _block ?? (_block = new MaterialPropertyBlock());
            float sum = 0f, top = 0f, reach = 0f;
            int lamps = 0;
            // Every light in the scene within 7m of the player, not just the ones on
            // the held weapon, so a loose light cast by an effect shows up too.
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                // Disabled lights, near-zero lights and directional lights such as the sun are
                // left out.
                if (l == null || !l.enabled || l.intensity <= 0.001f) continue;
                if (l.type == LightType.Directional) continue;
                // Compares squared distances, so 7m becomes 49.
                if ((l.transform.position - p.GetCenterPoint()).sqrMagnitude > 7f * 7f) continue;
                lamps++;
                sum += l.intensity;
                top = Mathf.Max(top, l.intensity);
                reach = Mathf.Max(reach, l.range);
                // Each lamp reads "lamp name intensity/range". It is marked free when it has no
                // FxLamp and loose when it is not under the player's transform.
                sb.Append(" lamp ").Append(l.gameObject.name).Append(" ")
                    .Append(N(l.intensity)).Append("/").Append(N(l.range))
                    .Append(l.GetComponent<FxLamp>() != null ? "" : " free")
                    .Append(l.transform.IsChildOf(p.transform) ? "" : " loose");
            }
            VisEquipment visEq = p.GetVisEquipment();
            // Index 0 is the right hand and 1 the left; a hand holding nothing adds no text.
            var hands = new[] { visEq != null && RightInstance != null ? RightInstance(visEq) : null,
                visEq != null && LeftInstance != null ? LeftInstance(visEq) : null };
            for (int i = 0; i < hands.Length; i++)
            {
                GameObject held = hands[i];
                if (held == null) continue;
                Transform hand = visEq == null ? null : i == 0 ? visEq.m_rightHand : visEq.m_leftHand;
                // Every renderer the hand carries totals the hilt and blade together.
                // The sash and the rarity shells stay out of the size.
                bool meshed = false;
                Bounds bounds = default(Bounds);
                float emission = 0f;
                string emitter = "";
                foreach (Renderer r in held.GetComponentsInChildren<Renderer>(false))
                {
                    if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    Material[] ms = r.sharedMaterials;
                    for (int k = 0; k < ms.Length; k++)
                    {
                        // Only materials with the emission property take part.
                        if (ms[k] == null || !ms[k].HasProperty(LegendLit.Emission)) continue;
                        Color level = ms[k].GetColor(LegendLit.Emission);
                        // A material some effect has retinted holds its own colour on the
                        // renderer.
                        r.GetPropertyBlock(block, k);
                        if (block.isEmpty) r.GetPropertyBlock(block);
                        if (!block.isEmpty && block.HasColor(LegendLit.Emission))
                            level = block.GetColor(LegendLit.Emission);
                        // The brightest channel of the brightest material wins; emission (0.2,
                        // 1.5, 0.4) counts as 1.5.
                        if (level.maxColorComponent > emission)
                        {
                            emission = level.maxColorComponent;
                            emitter = r.gameObject.name + (FxCalm.Mapped(ms[k]) ? " mapped" : " flat");
                        }
                    }
                    // The sash and the shells still count toward emission above but are skipped
                    // for size.
                    if (r.gameObject.name == "sash" || r.gameObject.name.StartsWith("MP_RarityShell", System.StringComparison.Ordinal))
                        continue;
                    // The first sized renderer seeds the bounds, since encapsulating into default
                    // bounds would also take in the world origin.
                    if (!meshed) { bounds = r.bounds; meshed = true; }
                    else bounds.Encapsulate(r.bounds);
                }
                // Counts active particle systems, including ones with no live particles.
                int puffs = held.GetComponentsInChildren<ParticleSystem>(false).Length;
                sb.Append(" | ").Append(held.name).Append(" size ")
                    .Append(N(bounds.size.x)).Append("x").Append(N(bounds.size.y)).Append("x")
                    .Append(N(bounds.size.z)).Append(" emit ").Append(N(emission))
                    .Append(" ").Append(emitter).Append(" puffs ").Append(puffs).Append(" gap ")
                    .Append(meshed && hand != null ? N(Mathf.Sqrt(bounds.SqrDistance(hand.position))) : "-");
            }
            // The line opens with lamp totals, then each hand, then the particle summary from
            // Loose.
            return "lamps " + lamps + " sum " + N(sum) + " top " + N(top) + " reach " + N(reach)
                + sb + " | loose " + Loose(p);
        }

        // The live particle systems within 4m of the player, named by their root and
        // the object that draws them, with how many particles each.
        private static string Loose(Player p)
        {
            var counts = new Dictionary<string, int>();
            Vector3 at = p.GetCenterPoint();
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            {
                if (ps == null || ps.particleCount == 0) continue;
                // 16 is 4m squared, and systems with no live particles were already skipped.
                if ((ps.transform.position - at).sqrMagnitude > 16f) continue;
                Transform root = ps.transform;
                // Climbs until the parent is the player, the object has an ItemDrop, or it reaches
                // the scene root, so a dropped item's systems group under the item.
                while (root.parent != null && root.parent != p.transform && root.GetComponent<ItemDrop>() == null)
                    root = root.parent;
                string key = root.name + "/" + ps.gameObject.name;
                // Systems under the same root and object name are summed into one entry.
                counts[key] = (counts.TryGetValue(key, out int n) ? n : 0) + ps.particleCount;
            }
            // The eight largest entries, as "root/object:count" joined by commas; the result is
            // empty when nothing is near.
            return string.Join(",", counts.OrderByDescending(kv => kv.Value).Take(8)
                .Select(kv => kv.Key + ":" + kv.Value).ToArray());
        }

        /// <summary>
        /// Read the private right- and left-hand instance fields of VisEquipment. Every caller
        /// checks these refs for null before using them.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, UnityEngine.GameObject> RightInstance =
            SafeAccess.FieldRef<VisEquipment, UnityEngine.GameObject>("m_rightItemInstance");
        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, UnityEngine.GameObject> LeftInstance =
            SafeAccess.FieldRef<VisEquipment, UnityEngine.GameObject>("m_leftItemInstance");

        /// <summary>
        /// Shared by every Seen call.
        /// </summary>
        private static MaterialPropertyBlock _block;
        /// <summary>
        /// Two decimals in invariant culture, so 1.5 reads "1.50" whatever the machine's locale.
        /// </summary>
        private static string N(float value) => value.ToString("F2", CultureInfo.InvariantCulture);
    }
}
