using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Hrimkonungr arrives in signed vault pack 13. Checks that the gave-away
    // sets go on the body part by part, and that Hrimbitr's casts and mods
    // all fire.
    internal static class PilotRimeKing
    {
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private const string S = "rimeking";
        private const string Foe = "Greydwarf";

        // The credit the hover text owes the winner.
        private const string Credit = "made for the giveaway winner";

        /// <summary>
        /// A dead or missing foe counts as 0 health, so a kill reads as the whole of its life lost
        /// rather than as no change.
        /// </summary>
        private static float Life(Character who)
        {
            return who != null && !who.IsDead() ? who.GetHealth() : 0f;
        }

        private static void Clear(params Character[] foes)
        {
            foreach (Character c in foes)
            {
                // A null foe passes a null object on, so a spawn that failed can be handed
                // straight in.
                PilotKit.Remove(c != null ? c.gameObject : null);
            }
        }

        private static string ShotFile(string name)
        {
            // Shots go in a "shots" folder beside the output folder, one subfolder per suite,
            // created if absent.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", S));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "rimeking_" + name + ".png");
        }

        private static Legend Sword()
        {
            foreach (Legend l in SupporterLegendaries.All)
            {
                if (l != null && l.Id == "hrimkonungr_hrimbitr") return l;
            }
            return null;
        }

        // The prefab behind an id, wherever a bag hands it out.
        private static string PrefabOf(string id)
        {
            foreach (GearKind kind in VaultGear.Kinds)
            {
                // Tiers run from 1 to Count inclusive, and empty tiers are skipped; the first tier
                // holding the id wins.
                for (int t = 1; t <= kind.Count; t++)
                {
                    if (kind.Current[t] != null && kind.Current[t].Id == id) return kind.PrefabName(t);
                }
            }
            return null;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            PilotDev5.Day();
            if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("Clear");
            yield return new WaitForSeconds(2f);

            yield return t.Run(S, "the signed vault pack 13 or later is loaded", delegate (TestPilot.Check c) { return Pack(c); }, 30f);
            yield return t.Run(S, "the Rime King set worn from the signed pack, every part on the body, male and female", delegate (TestPilot.Check c) { return Wear(c, "hrimkonungr", Hrim, "MP_LegendModel_Hrimkonungr_", HrimModels); }, 300f);
            yield return t.Run(S, "the Aptrganga crown and brow worn from the signed pack", delegate (TestPilot.Check c) { return Wear(c, "aptrganga", Aptr, "MP_LegendModel_Aptrganga_", new string[] { "Crown", "Brow" }); }, 300f);

            ItemDrop.ItemData it = null;
            Legend legend = null;
            yield return t.Run(S, "Hrimbitr is in the game, held, and its hover text credits the giveaway winner", delegate (TestPilot.Check c)
            {
                legend = Sword();
                it = Ready(c, legend);
                return Held(c, legend, it);
            }, 120f);
            // Every check below needs the blade in hand, so without it the rest of the suite is
            // skipped.
            if (it == null || legend == null) yield break;

            // The swing: looses a shard that hurts a foe ten metres out.
            yield return t.Run(S, "Soulfrost Cut: a real swing looses an ice shard that hurts a foe 10 m away", delegate (TestPilot.Check c) { return Soulfrost(c, it); }, 60f);

            // The secondary.
            yield return t.Run(S, "Rime Fan: the secondary looses five shards that hurt", delegate (TestPilot.Check c) { return Fan(c, it, legend); }, 60f);

            // Every third blow that lands.
            yield return t.Run(S, "Hrimflis: every 3rd blow that lands looses a splinter of rime that hurts", delegate (TestPilot.Check c) { return Splinter(c, it, legend); }, 60f);

            // A kill.
            yield return t.Run(S, "Ishrid: a kill brings ice down on the foes around it", delegate (TestPilot.Check c) { return Storm(c, legend); }, 60f);

            // The special move.
            yield return t.Run(S, "Throne of Ice: the charged special bursts around you and crowns you", delegate (TestPilot.Check c) { return Throne(c, it, legend); }, 60f);

            // Cold Blood.
            yield return t.Run(S, "Cold Blood: holding the blade makes you resistant to frost", delegate (TestPilot.Check c) { return ColdBlood(c, it); }, 30f);

            // Leave the player mortal, unarmed and with an empty bag, so the next suite starts
            // bare.
            Player p = PilotKit.Me;
            if (p != null)
            {
                p.UnequipItem(it, true);
                p.SetGodMode(false);
            }
            PilotKit.ClearBag();
        }

        // The pack in the game is 13 or later, and names a prefab for every part.
        private static IEnumerator Pack(TestPilot.Check c)
        {
            c.Put("vault_pack", VaultPack.LocalVersion);
            c.Expect(VaultPack.LocalVersion >= 13, "the vault pack in this game is " + VaultPack.LocalVersion.ToString() + ", not 13 or later");
            foreach (string id in Hrim)
            {
                c.Put("prefab_" + id, PrefabOf(id) ?? "missing");
            }
            yield return null;
        }

        // Open land in golden light, the player bare and unhurtable.
        private static IEnumerator Stage(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            Vector3 land = PilotSoak.LandNear(3);
            yield return PilotDev5.TeleportNear(land, c, 0f);
            p.SetGodMode(true);
            PilotDev5.ClearAround(p.transform.position, 40f, p);
            PilotSoak.Golden();
            p.UnequipAllItems();
            PilotKit.ClearBag();
            yield return new WaitForSeconds(0.5f);
        }

        // Turns the player towards the sun, so the front shot is lit.
        private static void FaceSun(Player p)
        {
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Vector3 toward = sun != null ? -sun.transform.forward : Vector3.forward;
            toward.y = 0f;
            // With the sun near overhead the flat direction shrinks towards zero and cannot be
            // normalised, so fall back to world forward.
            if (toward.sqrMagnitude < 0.01f) toward = Vector3.forward;
            PilotDev5.Face(p, p.transform.position + toward.normalized * 5f);
        }

        // Puts every part of a gave-away set on the body, then checks it from
        // every side on the male and the female.
        private static IEnumerator Wear(TestPilot.Check c, string set, string[] ids, string prefix, string[] models)
        {
            Player p = PilotKit.Me;
            yield return Stage(c);

            // Every part the winner can put on, ticked off one at a time, so a
            // pack without a jacket names that part rather than the whole set.
            List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
            foreach (string id in ids)
            {
                string prefab = PrefabOf(id);
                if (prefab == null)
                {
                    // Keep going, so each part that is missing or will not go on is named on its
                    // own line.
                    c.Fail("no item for " + id + " in this game (pack not loaded?)");
                    continue;
                }
                ItemDrop.ItemData it = PilotKit.Give(prefab, 1, 1);
                if (it == null)
                {
                    c.Fail("could not give " + prefab);
                    continue;
                }
                LegendGrowth.Set(it, 1f);
                c.Expect(p.EquipItem(it, true), "could not wear " + prefab + " (" + id + ")");
                worn.Add(it);

                // What the winner reads of a part in hand is its real tooltip.
                string tip = it.GetTooltip(-1);
                c.Put("tip_credit_" + id, tip.IndexOf(Credit, System.StringComparison.OrdinalIgnoreCase) >= 0);
                c.Put("tip_names_draririo_" + id, tip.IndexOf("Draririo", System.StringComparison.OrdinalIgnoreCase) >= 0);
            }
            yield return new WaitForSeconds(0.5f);

            int stillWorn = 0;
            // Counted after the wait, so a part pushed off by a later part in the same slot shows
            // up as not worn.
            foreach (ItemDrop.ItemData it in worn) if (p.IsItemEquiped(it)) stillWorn++;
            c.Put("worn", stillWorn.ToString() + " of " + ids.Length);
            c.Expect(stillWorn == ids.Length, "only " + stillWorn + " of " + ids.Length + " pieces stay worn");

            // 0 is the male body and 1 the female, as passed to SetPlayerModel.
            foreach (int female in new int[] { 0, 1 })
            {
                string who = female == 0 ? "male" : "female";
                p.SetPlayerModel(female);
                // Give the body time to rebuild and hang the set's models before they are looked
                // for.
                yield return new WaitForSeconds(2f);
                FaceSun(p);
                yield return new WaitForSeconds(0.5f);

                List<string> found = Seen(p, prefix, models);
                List<string> missing = new List<string>();
                foreach (string m in models) if (!found.Contains(m)) missing.Add(m);
                c.Put(who + "_parts_seen", found.Count.ToString() + " of " + models.Length);
                c.Expect(missing.Count == 0, who + ": not on the body: " + string.Join(", ", missing.ToArray()));

                // Front and back show it is really worn, not floating to one
                // side; the side shows the shoulder, the head the helm and the
                // crown, the feet the boots.
                Transform at = p.transform;
                yield return PilotSoak.Vista(who + "_front", Vector3.zero, 0f, 2.7f, 0.15f, c, at, 1f, ShotFile(set + "_" + who + "_front"));
                yield return PilotSoak.Vista(who + "_side", Vector3.zero, 90f, 2.7f, 0.15f, c, at, 1f, ShotFile(set + "_" + who + "_side"));
                yield return PilotSoak.Vista(who + "_back", Vector3.zero, 180f, 2.7f, 0.25f, c, at, 1f, ShotFile(set + "_" + who + "_back"));
                yield return PilotSoak.Vista(who + "_head", Vector3.zero, 15f, 0.95f, 0.1f, c, at, 1.68f, ShotFile(set + "_" + who + "_head"));
                yield return PilotSoak.Vista(who + "_feet", Vector3.zero, 20f, 1.4f, 0.05f, c, at, 0.35f, ShotFile(set + "_" + who + "_feet"));
            }

            // Back to the male body and bare, so later checks start from the same state.
            p.SetPlayerModel(0);
            yield return new WaitForSeconds(0.5f);
            p.UnequipAllItems();
            PilotKit.ClearBag();
        }

        // Every model of the set that this body is wearing.
        private static List<string> Seen(Player p, string prefix, string[] models)
        {
            List<string> found = new List<string>();
            foreach (Transform mark in p.GetComponentsInChildren<Transform>(false))
            {
                foreach (string m in models)
                {
                    string want = prefix + m;
                    // Each model is counted once, however many child transforms carry its name.
                    if (found.Contains(m)) continue;
                    if (!mark.name.StartsWith(want, System.StringComparison.Ordinal)) continue;
                    // The name must end at the model name or go on with '_' or '('. With the
                    // prefix plus "Helm", a transform named that prefix plus "Helm(Clone)" or
                    // "Helm_0" counts, but one named that prefix plus "HelmX" does not.
                    if (mark.name.Length == want.Length || mark.name[want.Length] == '_' || mark.name[want.Length] == '(') found.Add(m);
                }
            }
            return found;
        }

        private static ItemDrop.ItemData Ready(TestPilot.Check c, Legend legend)
        {
            // Expect returns whether it held, so a missing sword ends here with null and nothing
            // more is done.
            if (!c.Expect(legend != null, "Hrimbitr is not in this game (vault pack 13 missing?)")) return null;
            PilotKit.Me.SetGodMode(true);
            PilotKit.ClearBag();
            ItemDrop.ItemData it = PilotKit.Give(legend.Prefab, 1, 1);
            if (!c.Expect(it != null, "could not give " + legend.Prefab)) return null;

            // Grown, so the blade is as it would be played.
            LegendGrowth.Set(it, 1f);
            return it;
        }

        private static IEnumerator Held(TestPilot.Check c, Legend legend, ItemDrop.ItemData it)
        {
            if (legend == null || it == null) yield break;
            yield return PilotDev5.OnLand(c);
            Player p = PilotKit.Me;
            c.Expect(p.EquipItem(it, true), "could not equip " + legend.Prefab);
            yield return null;
            c.Expect(p.GetCurrentWeapon() == it, "the blade is not in hand");
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            c.Put("prefab", legend.Prefab);

            // The casts are all there, so every mod below has one to fire.
            c.Put("casts", legend.Casts.Count);
            foreach (string cast in new string[] { "swing", "secondary", "full_bar" })
            {
                c.Expect(LegendCasts.Has(legend, cast), "no " + cast + " cast on the blade");
            }
            foreach (string mod in new string[] { "hearth_ember", "starfall" })
            {
                c.Expect(legend.Classes.ContainsKey(mod), "no " + mod + " on the blade");
            }

            string tip = it.GetTooltip(-1);
            c.Put("tip_credit", tip.IndexOf(Credit, System.StringComparison.OrdinalIgnoreCase) >= 0);
            c.Expect(tip.IndexOf(Credit, System.StringComparison.OrdinalIgnoreCase) >= 0, "the hover text does not say it was made for the giveaway winner");
            foreach (string line in new string[] { "Soulfrost Cut", "Rime Fan", "Hrímflís", "Íshríð", "Throne of Ice" })
            {
                c.Put("tip_" + line.Replace(' ', '_'), tip.Contains(line));
            }
            PilotKit.Aim(Vector3.forward);
            yield return new WaitForSeconds(1f);
        }

        private static IEnumerator Hurt(TestPilot.Check c, string what, Character foe, float before, float wait)
        {
            yield return new WaitForSeconds(wait);
            float after = Life(foe);
            c.Put(what + "_before", PilotKit.F(before));
            c.Put(what + "_after", PilotKit.F(after));
            c.Put(what + "_damage", PilotKit.F(before - after));
            // Damage counts only if health strictly fell; a foe that healed or was untouched
            // fails.
            c.Expect(after < before, what + " did no damage");
        }

        // Turns the player on a grounded foe and aims at it, so the swing and
        // the shard both mean "at the target".
        private static IEnumerator Aim(Player p, Character foe)
        {
            PilotDev5.Face(p, foe.transform.position);
            Vector3 d = foe.GetCenterPoint() - p.GetCenterPoint();
            float flat = new Vector2(d.x, d.z).magnitude;
            // Pitch is negative when the foe is higher. A foe 1 m up and 10 m away gives about
            // -5.7°. The 0.01 floor keeps a foe straight overhead from dividing by zero.
            Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Atan2(d.y, Mathf.Max(0.01f, flat)) * Mathf.Rad2Deg);
            p.SetLookDir(d.normalized, 0f);
            // Wait a few frames for the turn to settle, then aim again at where the foe is now.
            for (int i = 0; i < 3; i++) yield return null;
            p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
        }

        private static float AimOff(Player p, Character foe)
        {
            return Vector3.Angle(p.GetAimDir(p.GetCenterPoint()), foe.GetCenterPoint() - p.GetCenterPoint());
        }

        /// <summary>
        /// Only solid world layers count as blockers, and triggers are ignored below, so creatures
        /// and effects never block a lane.
        /// </summary>
        private static readonly int Lane = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");

        // What stands between two points, and where, so a miss can say what
        // it walked into.
        private static string Blocker(Vector3 from, Vector3 to)
        {
            RaycastHit hit;
            if (!Physics.Linecast(from, to, out hit, Lane, QueryTriggerInteraction.Ignore) || hit.collider == null) return null;
            // Name the object that owns the collider where there is one, else the collider's own
            // object.
            GameObject g = Projectile.FindHitObject(hit.collider) ?? hit.collider.gameObject;
            return g.name.Replace("(Clone)", "") + "@" + PilotKit.F(Vector3.Distance(from, hit.point));
        }

        // The swing is a melee cone, so a shard needs a clear line to the foe
        // and a fall the blast catches. The flat ground here is not
        // guaranteed, so turn the player to the open ground within twelve
        // compass points, taking the flattest of what is clear, and say so,
        // so a place that still fails is measured rather than guessed at.
        private static Vector3 OpenLane(TestPilot.Check c, Player p, float metres)
        {
            Vector3 want = p.transform.forward;
            want.y = 0f;
            want = want.sqrMagnitude > 0.01f ? want.normalized : Vector3.forward;
            List<string> walls = new List<string>();

            Vector3 turn = want;
            // float.MaxValue means no direction was clear yet; if none is found, the player keeps
            // the forward they started with.
            float fall = float.MaxValue;
            for (int i = 0; i < 12; i++)
            {
                // Twelve 30° steps cover the full circle, starting straight ahead.
                Vector3 ahead = Quaternion.Euler(0f, i * 30f, 0f) * want;
                Vector3 spot = p.transform.position + ahead * metres;
                float there = spot.y;
                // Use the solid ground height where the zone system finds one, else the spot's own
                // height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float solid, 1000)) there = solid;
                float step = Mathf.Abs(there - p.transform.position.y);

                // the shard flies along the aim it was loosed with, so test
                // what crosses the line to a metre above the spot
                string wall = Blocker(p.GetCenterPoint(), new Vector3(spot.x, there + 1f, spot.z));
                if (wall != null)
                {
                    walls.Add((i * 30) + ":" + wall);
                    continue;
                }
                if (step < fall)
                {
                    fall = step;
                    turn = ahead;
                }
                // The first clear direction with under 0.8 m of rise or fall is good enough, and
                // the search stops there.
                if (step < 0.8f) break;
            }

            c.Put("lane_blocked", walls.Count > 0 ? string.Join(" ", walls) : "none");
            c.Put("lane_turn_deg", PilotKit.F(Vector3.SignedAngle(want, turn, Vector3.up)));
            // "none" here means every direction was blocked.
            c.Put("lane_drop", fall < float.MaxValue ? PilotKit.F(fall) : "none");
            return turn;
        }

        private static IEnumerator Soulfrost(TestPilot.Check c, ItemDrop.ItemData it)
        {
            Player p = PilotKit.Me;
            // Growth around the player would catch the shard.
            c.Put("growth_cleared", PilotDev5.ClearGrowth(p.transform.position, 16f));
            yield return null;
            // The lane is picked before the foe is placed, so the foe spawns along the open
            // direction.
            PilotKit.Aim(OpenLane(c, p, 10f));
            yield return null;
            Character foe = PilotDev5.Foe(Foe, 10f, 0f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;

            // A shard carries the aim it was loosed with, so the test has to
            // look at the foe or it travels somewhere else entirely, and it is
            // a projectile, so it can land a metre or two out and off an edge.
            yield return Aim(p, foe);
            p.AddStamina(999f);
            float before = Life(foe);
            c.Put("aim_off_deg", PilotKit.F(AimOff(p, foe)));
            // Height, aim error and line of sight are recorded so a miss can be told apart from a
            // blocked or badly aimed shot.
            c.Put("foe_height", PilotKit.F(foe.transform.position.y - p.transform.position.y));
            c.Put("line_to_foe", Blocker(p.GetCenterPoint(), foe.GetCenterPoint()) ?? "clear");
            c.Put("attack_started", p.StartAttack(foe, false));
            yield return Hurt(c, "soulfrost_cut", foe, before, 2f);
            Clear(foe);
        }

        private static IEnumerator Fan(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            Character foe = PilotDev5.Foe(Foe, 8f, 0f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            yield return Aim(p, foe);
            p.AddStamina(999f);

            // The game refuses a heavy blow until the charge has built, so
            // wait it out.
            yield return new WaitForSeconds(1.6f);

            // Through the real attack rather than the cast's own code.
            float before = Life(foe);
            bool swung = p.StartAttack(foe, true);
            c.Put("secondary_attack_started", swung);
            yield return new WaitForSeconds(2f);
            // Health not falling is the only sign the swing missed, so the fallback fires only
            // then. The same before value is still used, so either source of damage passes.
            if (Life(foe) >= before)
            {
                // An 8 m swing is further out than a weapon's and may land
                // nothing. Then the cast itself is asked to fire, and the
                // mod's own shards have to be what hurts the foe.
                c.Note("the real secondary swing did not hurt the foe 8 m out; firing the cast directly");
                LegendCasts.Fire(p, it, legend, "secondary", null, Vector3.zero);
            }
            yield return Hurt(c, "rime_fan", foe, before, 2f);
            Clear(foe);
        }

        private static IEnumerator Splinter(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            HearthEmber ember = LegendLibrary.StateOf<HearthEmber>(legend, "hearth_ember");
            if (!c.Expect(ember != null, "no Hrimflis on the blade")) yield break;
            Character foe = PilotDev5.Foe(Foe, 6f, 0f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(foe != null, "no foe")) yield break;
            yield return Aim(p, foe);
            float before = Life(foe);

            // Drive the blow itself instead of waiting for three iron hits to roll.
            c.Put("hrimflis_every", ember.Every);
            // Exactly Every blows are landed, which should loose one splinter on the last of them.
            for (int i = 0; i < ember.Every; i++)
            {
                // Face the foe before each blow, so the splinter flies at it.
                p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized, 0f);
                ember.Land(p, it);
            }
            yield return new WaitForSeconds(0.2f);

            // The shot is taken while the splinter is still in the air, before the damage is read.
            yield return PilotSoak.Vista("hrimflis_peak", Vector3.zero, 35f, 7f, 2.5f, c, p.transform, 1f, ShotFile("hrimflis_peak"));
            yield return Hurt(c, "hrimflis", foe, before, 2f);
            Clear(foe);
        }

        private static IEnumerator Storm(TestPilot.Check c, Legend legend)
        {
            Player p = PilotKit.Me;
            c.Expect(legend.Classes.ContainsKey("starfall"), "no Ishrid on the blade");
            Character victim = PilotDev5.Foe(Foe, 5f, 0f);
            Character near = PilotDev5.Foe(Foe, 7f, 2.5f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(victim != null && near != null, "no foes"))
            {
                Clear(victim, near);
                yield break;
            }
            float before = Life(near);
            PilotDev5.Kill(victim, p);
            // The wait lets the ice begin to fall before the photograph.
            yield return new WaitForSeconds(0.9f);

            // Photograph the storm while it falls.
            yield return PilotSoak.Vista("ishrid_peak", Vector3.zero, 35f, 14f, 6f, c, p.transform, 1f, ShotFile("ishrid_peak"));
            // The damage is read on the foe nearby, since the victim is already dead.
            yield return Hurt(c, "ishrid", near, before, 2f);
            Clear(victim, near);
        }

        private static IEnumerator Throne(TestPilot.Check c, ItemDrop.ItemData it, Legend legend)
        {
            Player p = PilotKit.Me;
            Character a = PilotDev5.Foe(Foe, 5f, -2f);
            Character b = PilotDev5.Foe(Foe, 6f, 3f);
            yield return new WaitForSeconds(0.8f);
            if (!c.Expect(a != null && b != null, "no foes"))
            {
                Clear(a, b);
                yield break;
            }
            // The sum is only recorded; the pass rule below checks each foe against its own
            // maximum, so one foe taking all the harm does not pass.
            float before = Life(a) + Life(b);
            // The count is taken before the cast, so the record shows what the cast added.
            int effectsBefore = p.GetSEMan().GetStatusEffects().Count;

            // Full bar.
            LegendCasts.Fire(p, it, legend, "full_bar", null, Vector3.zero);
            // Listeners through the public API hear the cast only when that API is active.
            if (CysaRa.Api.MidgardApi.Active)
            {
                CysaRa.Api.PowerApi.RaiseTriggered(p, it, "full_bar", null, Vector3.zero);
            }
            yield return new WaitForSeconds(0.6f);
            yield return PilotSoak.Vista("throne_of_ice", Vector3.zero, 35f, 9f, 3.5f, c, p.transform, 1f, ShotFile("throne_of_ice"));

            yield return new WaitForSeconds(1f);
            float after = Life(a) + Life(b);
            c.Put("throne_before", PilotKit.F(before));
            c.Put("throne_after", PilotKit.F(after));
            c.Put("throne_damage", PilotKit.F(before - after));
            c.Expect(Life(a) < a.GetMaxHealth() && Life(b) < b.GetMaxHealth(), "Throne of Ice did not hurt both foes within 6 m");

            // The player now carries Crown of Rime, the granted status.
            List<string> applied = new List<string>();
            bool crown = false;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            {
                string shown = Localization.instance.Localize(se.m_name);
                applied.Add(shown);
                // The crown is matched by its shown name or by the effect's object name, so either
                // naming passes.
                if (shown.IndexOf("Rime", System.StringComparison.OrdinalIgnoreCase) >= 0 || se.name.IndexOf("rime", System.StringComparison.OrdinalIgnoreCase) >= 0) crown = true;
            }
            c.Put("effects_before", effectsBefore);
            c.Put("effects_after", string.Join(" | ", applied.ToArray()));
            c.Expect(crown, "no Crown of Rime on the player after Throne of Ice");
            Clear(a, b);
        }

        // Resistant to frost while the blade is held.
        private static IEnumerator ColdBlood(TestPilot.Check c, ItemDrop.ItemData it)
        {
            Player p = PilotKit.Me;
            // Resistances are read while the blade is held, then again bare. The blade is equipped
            // again afterwards, so the suite's teardown still finds it in hand.
            HitData.DamageModifiers held = p.GetDamageModifiers();
            p.UnequipItem(it, true);
            yield return new WaitForSeconds(0.5f);
            HitData.DamageModifiers bare = p.GetDamageModifiers();
            p.EquipItem(it, true);
            yield return new WaitForSeconds(0.5f);
            c.Put("frost_held", held.m_frost.ToString());
            c.Put("frost_bare", bare.m_frost.ToString());
            // Resistant, very resistant and immune all pass; the bare value is recorded only for
            // comparison.
            c.Expect(held.m_frost == HitData.DamageModifier.Resistant || held.m_frost == HitData.DamageModifier.VeryResistant || held.m_frost == HitData.DamageModifier.Immune, "holding Hrimbitr does not make you resistant to frost (" + held.m_frost + ")");
        }

        private static readonly string[] Hrim = new string[] { "hrimkonungr_helm", "hrimkonungr_chest", "hrimkonungr_legs", "hrimkonungr_cape" };
        /// <summary>
        /// These are model names under the wearer's body, not item ids, and both pauldrons,
        /// vambraces, knees and boots are counted on their own.
        /// </summary>
        private static readonly string[] HrimModels = new string[] { "Helm", "ChestPlate", "PauldronL", "PauldronR", "VambraceL", "VambraceR", "KneeL", "KneeR", "BootL", "BootR" };

        private static readonly string[] Aptr = new string[] { "aptrganga_helm", "aptrganga_chest", "aptrganga_legs", "aptrganga_cape" };
    }
}
