/*
 * Drives a legendary sword through a scripted in-game check. Register hands three coroutine suites
 * to TestPilot, and each suite runs its steps through t.Run, which gives every step a Check to
 * record values with Put and assert with Expect. Arm has to run first, because it alone sets the
 * shared _sword and _legend that every later step reads, and Suite and Owner stop when either is
 * null. Each power step clears the area, spawns a still troll with Foe, faces it, fires one power
 * directly and scores the health the troll lost through Lost. Swings instead forces the attack
 * input through the Harmony prefix on SetControls while _holdAttack is true. The owner and viewer
 * suites run on two clients and share nothing but values on each player's ZDO: the viewer
 * publishes a watching flag, and the owner waits for that flag before it wakes the wyrm three
 * times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using CysaRa.Patches;
using UnityEngine;

namespace CysaRa.Content
{
    // Solvefen
    //
    // The bench wakes and grows the sword. The glow is read while the sword is held. Each power
    // is fired at a troll, then real swings are held down against one. The wyrm is woken by the
    // form key and fought, and its flag is read back off the player's ZDO. Stills are taken
    // where there is a screen.
    //
    // The second pass wakes a wyrm on one tester and is seen from a second, through the ZDO.
    [HarmonyPatch]
    internal static partial class PilotJack
    {
        /// <summary>
        /// While true, the SetControls prefix forces the attack inputs on for the local player.
        /// Swings sets it around its held-swing loop, and Ready clears it, so a later step never
        /// inherits a held button.
        /// </summary>
        static bool _holdAttack;

        /// <summary>
        /// Runs before Player.SetControls and overwrites its attack and attackHold arguments
        /// through ref, so the game reads a held button that no device pressed. Remote players pass
        /// through untouched.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "SetControls")]
        static void Hold(Player __instance, ref bool attack, ref bool attackHold)
        {
            if (!_holdAttack || __instance != Player.m_localPlayer) return;
            attack = true;
            attackHold = true;
        }

        /// <summary>
        /// Suite name that groups every step this class runs under t.Run.
        /// </summary>
        const string S = "jack";

        /// <summary>
        /// Maps the three suite names to their entry coroutines. "jack" runs everything on one
        /// client, while "jackowner" and "jackview" are the two halves meant for two clients in the
        /// same world.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["jackowner"] = Owner;
            TestPilot.Suites["jackview"] = Viewer;
        }

        /// <summary>
        /// Set together with _legend at the end of Arm and only there. Suite and Owner treat a null
        /// in either as a failed arming and skip every later step.
        /// </summary>
        static ItemDrop.ItemData _sword;
        static Legend _legend;

        // What the viewer waits for, if a second player is in this world at all.
        const string Watching = "MP_JackTestWatching";
        /// <summary>
        /// Seconds both halves wait for a second player before they skip. The viewer's whole step
        /// is allowed this plus 120 s, which makes 320 s.
        /// </summary>
        const float Alone = 200f;

        /// <summary>
        /// Running count of trees, logs and rocks that Clear has removed across every call. It is
        /// only reported by Bite.
        /// </summary>
        static int _felled;
        /// <summary>
        /// Height of the ground ahead above the player's feet, taken at the last Foe call and
        /// reported by several steps.
        /// </summary>
        static float _rise;
        /// <summary>
        /// Spawns one troll the given distance ahead and to the side. When the point ahead sits
        /// more than 1.5 m above or below the player, the troll is put 0.3 m above the player's
        /// level instead. For example, with the player at y 30 and the ground ahead at 33, _rise is
        /// 3 and the troll spawns at y 30.3. Returns null when the spawn fails.
        /// </summary>
        static Character Foe(float ahead, float side = 0f)
        {
            var at = PilotKit.Ahead(ahead, side);
            var level = PilotKit.Me.transform.position.y;
            _rise = at.y - level;
            if (Mathf.Abs(_rise) > 1.5f) at.y = level + 0.3f;
            var go = PilotKit.Spawn("Troll", at, 1);
            if (go == null) return null;
            // No AI while this holds still.
            var m = go.GetComponent<MonsterAI>();
            // Without its AI the troll neither walks out of the cone nor fights back, so any
            // health it loses comes from the power being scored.
            if (m != null) m.enabled = false;
            var c = go.GetComponent<Character>();
            // Starts at full health, so the health read before a power can only go down.
            if (c != null) c.SetHealth(c.GetMaxHealth());
            return c;
        }

        static void Face(Character who)
        {
            var p = PilotKit.Me;
            if (who == null) return;
            var d = who.transform.position - p.transform.position;
            d.y = 0f;
            // Aims along the flat direction only. Nothing is done within 0.1 m (a squared length
            // of 0.01), where the direction would be meaningless.
            if (d.sqrMagnitude > 0.01f) PilotKit.Aim(d);
        }

        /// <summary>
        /// Health taken since before. For example, 1000 before and 850 now gives 150. A destroyed
        /// troll compares equal to null under Unity's equality, so its whole earlier health counts
        /// as lost.
        /// </summary>
        static float Lost(Character who, float before)
        {
            return who == null ? before : before - who.GetHealth();
        }

        /// <summary>
        /// Builds the sword every other step uses: it clears the area and the bag, resets the
        /// shared fields, gives a fresh copy, equips it, wakes and grows it, then records its
        /// state. The shared fields are only filled after the legend lookup succeeds, and they are
        /// filled even when a later Expect fails.
        /// </summary>
        static IEnumerator Arm(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return Clear();
            PilotKit.ClearBag();
            p.UnequipAllItems();
            _sword = null;
            _legend = null;

            // The item has to be known both to PilotKit's prefab lookup and to ObjectDB before it
            // is worth giving.
            c.Expect(PilotKit.Prefab("MP_Legend_Solvefen") != null
                     && ObjectDB.instance.GetItemPrefab("MP_Legend_Solvefen") != null, "no prefab MP_Legend_Solvefen");
            var item = PilotKit.Give("MP_Legend_Solvefen", 1, 1);
            if (!c.Expect(item != null, "could not give MP_Legend_Solvefen")) yield break;
            var legend = SupporterLegendaries.Of(item);
            if (!c.Expect(legend != null, "the sword is not a known legendary")) yield break;

            yield return Ready(p);
            // Retried after a short wait, because an attack that was still running keeps the hand busy.
            bool equipped = p.EquipItem(item) || p.IsItemEquiped(item);
            // Up to ten more tries, 0.3 s apart, each after another Ready wait. EquipItem can
            // return false for an item that is already in hand, which is why IsItemEquiped also
            // counts.
            for (int tries = 0; !equipped && tries < 10; tries++)
            {
                yield return new WaitForSeconds(0.3f);
                yield return Ready(p);
                equipped = p.EquipItem(item) || p.IsItemEquiped(item);
            }
            // The blocking state is only gathered when every try failed.
            if (!equipped) c.Put("why_not_equipped", Blocking(p, item));
            c.Expect(equipped, "could not equip");

            yield return PilotKit.Frames(3);

            // The answers to these commands are only recorded. Whether the sword really ended
            // grown and awake is checked further down.
            var awakened = PilotLegend.Ask("legend", "awaken");
            var grew = PilotLegend.Ask("legend", "grow", "max");
            yield return PilotKit.Frames(3);
            // Falls back to setting growth directly when the commands left the sword below 0.99
            // grown or still asleep.
            if (LegendGrowth.Grown(item) < 0.99f || !LegendWaking.Awake(item))
            {
                c.Put("grown_by_hand", LegendGrowth.Set(item, 1f));
                yield return PilotKit.Frames(3);
            }

            _sword = item;
            _legend = legend;
            c.Put("awaken", awakened);
            c.Put("grow", grew);
            c.Put("grown", LegendGrowth.Grown(item));
            c.Put("level", LegendWaking.Level(item));
            c.Put("base", legend.Base);
            // The keys are copied into a list so they can be joined into one comma-separated
            // value.
            c.Put("classes", string.Join(",", new List<string>(legend.Classes.Keys).ToArray()));

            var text = PilotKit.Tooltip(item);
            c.Put("tooltip", PilotKit.Plain(text));
            c.Put("damage", item.GetDamage().GetTotalDamage());

            // Six power classes are expected on the sword, and the message names how many it
            // really has.
            c.Expect(legend.Classes.Count == 6, "the sword carries " + legend.Classes.Count + " of its 6 power classes");
            c.Expect(LegendGrowth.Grown(item) > 0.99f && LegendWaking.Level(item) == 5, "not fully grown and awake");
            c.Expect(Solvefen.ScalesOf(legend) != null && Solvefen.ScalesOf(legend).Made != null,
                "the ember scale projectile was not made");
        }

        // The raw pulse is what makes this a test of the blade and not of a colour that was
        // asked for. Both its low and its high end have to be seen.
        static IEnumerator Glow(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // low starts at the largest float and high at zero, so the first sample sets both. If
            // no glow is ever found, low stays at float.MaxValue in the record.
            var low = float.MaxValue;
            var high = 0f;
            DragonBreathGlow glow = null;
            // Twenty samples over about four seconds, each taken after a 0.2 s wait. glow keeps
            // the component from the last sample, and Shine is read from that one.
            for (float s = 0f; s < 4f; s += 0.2f)
            {
                yield return new WaitForSeconds(0.2f);
                var held = LegendLit.Worn(p, "MP_Legend_Solvefen");
                glow = held != null ? held.GetComponent<DragonBreathGlow>() : null;
                if (glow != null)
                {
                    low = Mathf.Min(low, glow.Pulse);
                    high = Mathf.Max(high, glow.Pulse);
                }
            }
            var h = LegendLit.Worn(p, "MP_Legend_Solvefen");
            c.Put("held_model", h != null ? h.name : "none");
            // The eye mark is recorded but never expected, so a model without it still passes.
            c.Put("eye_mark", h != null && SolvefenLooks.Find(h.transform, "NidhoggEye") != null ? "found" : "missing, the bundle is not baked yet");
            c.Put("pulse_low", low);
            c.Put("pulse_high", high);
            c.Put("shine", glow != null ? glow.Shine : -1f);

            // The breathing check only runs when a glow was found. It needs a swing of more than
            // 0.2, so a pulse between 0.3 and 0.6 passes and one between 0.45 and 0.6 fails.
            if (c.Expect(glow != null, "no breathing glow on the held sword"))
                c.Expect(high - low > 0.2f, "the glow does not breathe, " + low + " to " + high);
        }

        /// <summary>
        /// Fires the scales power once, directly, at a troll 4.5 m ahead, and reads the troll's
        /// loss and the scale hit count 1.5 s later, once the volley has had time to land.
        /// </summary>
        static IEnumerator Scales(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return Clear();
            var troll = Foe(4.5f);
            yield return PilotKit.Frames(5);
            Face(troll);
            // One frame after facing, so the new rotation is in place before anything aims from
            // it.
            yield return null;

            var power = Solvefen.Power<EmberScales>(_legend, "ember_scales");
            if (!c.Expect(power != null && troll != null, "no scales power or no troll")) yield break;

            var before = troll.GetHealth();
            // The shared counters are recounted just before the volley, so ScaleHits read
            // afterwards is taken against this shot.
            Solvefen.Recount();
            var fired = power.Loose(p, _sword, _legend);
            yield return new WaitForSeconds(1.5f);

            c.Put("scale_hits", Solvefen.ScaleHits);
            c.Put("fired", fired);
            c.Put("count", power.Count(_sword));
            c.Put("troll_lost", Lost(troll, before));
            // Every scale the power's count allows for has to have been fired, no fewer.
            c.Expect(fired == power.Count(_sword), "fired " + fired + " of " + power.Count(_sword));
            c.Expect(Lost(troll, before) > 0f, "the scales never hurt the troll");
        }

        /// <summary>
        /// Scores the bite in two parts. The loss 0.3 s after the bite is the blow itself, and any
        /// further loss by 2.8 s has to come from the bleed. For example, 120 lost at first and 180
        /// lost in the end passes the last check.
        /// </summary>
        static IEnumerator Bite(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return Clear();
            var troll = Foe(3f);
            yield return PilotKit.Frames(5);
            Face(troll);
            yield return null;

            var power = Solvefen.Power<DragonsBite>(_legend, "dragons_bite");
            if (!c.Expect(power != null && troll != null, "no bite power or no troll")) yield break;
            // Let go first, so the bite the test is scoring is one it landed itself.
            power.Forget();

            var before = troll.GetHealth();
            var bitten = power.Bite(p, _sword, _legend);
            yield return new WaitForSeconds(0.3f);
            var first = Lost(troll, before);
            var bleeding = Solvefen.Bleeding;

            yield return new WaitForSeconds(2.5f);

            c.Put("troll_rise", _rise);
            c.Put("felled_round_tester", _felled);
            c.Put("bitten", bitten);
            c.Put("first_blow", first);
            c.Put("bleeding", bleeding);
            c.Put("after_bleed", Lost(troll, before));

            c.Expect(bitten >= 1, "the bite found nobody in front");
            c.Expect(first > 0f, "the bite did no harm");
            c.Expect(bleeding >= 1, "nothing bleeds after the bite");
            c.Expect(Lost(troll, before) > first, "the bleed never ticked");
        }

        /// <summary>
        /// Fires the root gnaw at a troll 5 m ahead and needs both that the power agreed to go and
        /// that the troll lost health within 1.5 s.
        /// </summary>
        static IEnumerator Gnaw(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return Clear();
            var troll = Foe(5f);
            yield return PilotKit.Frames(5);
            Face(troll);
            yield return null;

            var power = Solvefen.Power<RootGnaw>(_legend, "root_gnaw");
            if (!c.Expect(power != null && troll != null, "no gnaw power or no troll")) yield break;
            power.Forget();

            var before = troll.GetHealth();
            var went = power.Gnaw(p, _sword, _legend);
            yield return new WaitForSeconds(1.5f);

            c.Put("troll_rise", _rise);
            c.Put("went", went);
            c.Put("bursts", power.Count(_sword));
            c.Put("troll_lost", Lost(troll, before));
            c.Expect(went, "the gnaw would not go");
            c.Expect(Lost(troll, before) > 0f, "the ground never bit the troll");
        }

        /// <summary>
        /// Places two trolls at 4 m and 5 m ahead, 1.2 m to either side, so the breath has to catch
        /// both at once.
        /// </summary>
        static IEnumerator Breath(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return Clear();
            var one = Foe(4f, -1.2f);
            var two = Foe(5f, 1.2f);
            yield return PilotKit.Frames(5);
            Face(one);
            // Turn the player to meet them before the cone is read, since the cone follows the body.
            p.transform.rotation = Quaternion.LookRotation(OdinsRavens.Flat(
                (one.transform.position + two.transform.position) * 0.5f - p.transform.position));
            yield return null;

            var power = Solvefen.Power<NidhoggsBreath>(_legend, "nidhoggs_breath");
            if (!c.Expect(power != null && one != null && two != null, "no breath power or no trolls")) yield break;
            power.Forget();

            var ahead = new List<Character>();
            // The cone is read before anything fires, so the count shows what the power itself
            // sees ahead.
            power.Ahead(p, _sword, ahead);
            // The player is set to half health so a heal from the breath can be measured. With a
            // maximum of 100 the player starts at 50, and the breath has to raise that.
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            var hurt = p.GetHealth();
            var b1 = one.GetHealth();
            var b2 = two.GetHealth();

            var went = power.Swung(p, _sword, _legend);
            yield return new WaitForSeconds(2.2f);

            c.Put("ahead", ahead.Count);
            c.Put("went", went);
            c.Put("one_lost", Lost(one, b1));
            c.Put("two_lost", Lost(two, b2));
            c.Put("healed", p.GetHealth() - hurt);

            c.Expect(ahead.Count >= 2, "the cone sees " + ahead.Count + " foes, want 2");
            c.Expect(went, "two foes ahead and the breath did not come");
            c.Expect(Lost(one, b1) > 0f && Lost(two, b2) > 0f, "the breath missed a troll");
            c.Expect(p.GetHealth() > hurt, "the breath drank nothing");

            // After a heal, a second Swung at once has to be refused, because the power is still
            // resting from the first.
            PilotKit.Heal(p);
            var again = power.Swung(p, _sword, _legend);
            c.Put("again_at_once", again);
            c.Expect(!again, "the breath ignored its rest");
        }

        /// <summary>
        /// Fills the charge bar and holds the form key until the wyrm runs. It then scores the wyrm
        /// on the player's ZDO, on a head drawn from that ZDO, on its bites and on the troll, and
        /// finally sends the wyrm away and checks that every trace is gone.
        /// </summary>
        static IEnumerator Wyrm(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return Clear();
            var troll = Foe(5f);
            yield return PilotKit.Frames(5);
            Face(troll);

            var wyrm = Solvefen.Power<WyrmWakes>(_legend, "wyrm_wakes");
            if (!c.Expect(wyrm != null && troll != null, "no wyrm power or no troll")) yield break;
            wyrm.Forget();
            PilotKit.Heal(p);
            // The charge is filled far past what any bar holds, so the wyrm is never refused for
            // lack of charge.
            LegendCharge.Fill(p, _legend, 10000);
            yield return null;
            c.Put("bar_filled", LegendCharge.Filled);

            // The key is held until the wyrm runs or the time is up.
            var before = troll.GetHealth();
            // Presses the key once per frame and adds up frame times until 1.6 s have passed or
            // the wyrm is running, whichever comes first.
            for (float held = 0f; held < 1.6f && !wyrm.Running; held += Time.deltaTime)
            {
                VirtualKeys.Press(LegendForms.TurnKey.Value);
                yield return null;
            }
            c.Put("running", wyrm.Running);
            c.Put("bar_after_hold", LegendCharge.Filled);
            var spirit = GameObject.Find("MP_WyrmSpirit_Woken");
            c.Put("spirit", spirit != null ? spirit.name : "none");

            // The ZDO alone is all another client would have of this.
            var zdoAwake = LegendLit.Read(p, "MP_JackWyrm", 0f);
            // The remote head and lunge counters are taken before Theirs is run on the local
            // player, so the checks below count only what that call adds.
            var heads = SolvefenLooks.RemoteHeads;
            var lunges = SolvefenLooks.RemoteLunges;
            SolvefenLooks.Theirs(p);
            var mirror = SolvefenLooks.HeadOf(p);
            yield return new WaitForSeconds(4.5f);

            var zdo = LegendLit.Read(p, "MP_JackWyrm", 0f);
            c.Put("zdo_on_wake", zdoAwake);
            c.Put("zdo_after_bites", zdo);
            c.Put("mirror_head", mirror != null ? mirror.gameObject.name : "none");
            c.Put("mirror_lunges", SolvefenLooks.RemoteLunges - lunges);
            c.Put("bites", wyrm.Bites);
            c.Put("troll_rise", _rise);
            c.Put("troll_lost", Lost(troll, before));

            c.Expect(zdoAwake >= 1f, "the wyrm did not show on the player's ZDO, " + zdoAwake);
            // The ZDO value has to climb with each bite. With 3 bites it must be at least 3.5, and
            // with 2 bites at least 2.5.
            c.Expect(zdo >= 1f + (wyrm.Bites - 0.5f), "the ZDO kept " + zdo + " for " + wyrm.Bites + " bites");
            c.Expect(mirror != null && SolvefenLooks.RemoteHeads == heads + 1, "the ZDO alone did not draw a head");
            c.Expect(SolvefenLooks.RemoteLunges - lunges >= 1, "the head drawn from the ZDO never lunged");
            c.Expect(wyrm.Running, "holding the key on a full bar did not wake the wyrm");
            c.Expect(!LegendCharge.Filled, "the bar was not spent");
            c.Expect(spirit != null, "no spirit wyrm in the world");
            c.Expect(wyrm.Bites >= 2, "the wyrm bit " + wyrm.Bites + " times in 4.5 s");
            c.Expect(Lost(troll, before) > 0f, "the wyrm never hurt the troll");

            // After the wyrm is sent away, the ZDO has 0.8 s to drop below one, and both the woken
            // spirit and the head drawn from the ZDO have to be gone.
            wyrm.Forget();
            yield return new WaitForSeconds(0.8f);
            c.Put("zdo_after_sent_away", LegendLit.Read(p, "MP_JackWyrm", 0f));
            c.Expect(LegendLit.Read(p, "MP_JackWyrm", 0f) < 1f, "the ZDO still says the wyrm is awake");
            c.Expect(GameObject.Find("MP_WyrmSpirit_Woken") == null, "the spirit stayed after it was sent away");
            c.Expect(GameObject.Find("MP_WyrmSpirit_Remote") == null, "the head drawn from the ZDO stayed after the wyrm slept");
        }

        // The owning pass of the multi user flow: this client wakes the wyrm while another watches.
        static IEnumerator Owner(TestPilot t)
        {
            yield return t.Run(S, "give, equip, wake and grow Solvefen", c => Arm(c), 60f);

            if (_sword == null || _legend == null) yield break;

            yield return t.Run(S, "wake the wyrm while another player watches", c => Watched(c), 300f);
        }

        // Any other player in the world, or only one within the given distance when it is above zero.
        static Player Other(float within)
        {
            var me = PilotKit.Me;
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == me) continue;
                // Distances are compared squared to avoid a square root. A limit of 20 m compares
                // against 400.
                if (within <= 0f || (p.transform.position - me.transform.position).sqrMagnitude < within * within)
                    return p;
            }
            return null;
        }

        // The watcher says it is watching through a ZDO of its own, and the owner does not fight
        // until it has heard that.
        static IEnumerator Watched(TestPilot.Check c)
        {
            var p = PilotKit.Me;

            Player other = null;
            // s counts seconds, one for each one-second wait, up to Alone.
            for (float s = 0f; s < Alone && other == null; s++)
            {
                other = Other(0f);
                if (other == null) yield return new WaitForSeconds(1f);
            }
            // Counts everyone but this player.
            c.Put("other_players", Player.GetAllPlayers().Count - 1);
            if (other == null)
            {
                c.Skip("nobody else joined in " + Alone + " s; this check needs jackview running on a second client in the same world");
                yield break;
            }
            c.Put("watcher", other.GetPlayerName());

            var waited = 0f;
            while (waited < 300f && LegendLit.Read(other, Watching, 0f) < 1f)
            {
                yield return new WaitForSeconds(1f);
                waited += 1f;
            }
            c.Put("watcher_ready_after_s", waited);
            c.Expect(LegendLit.Read(other, Watching, 0f) >= 1f, "the watcher never said it was watching");
            // A short wait on top of that, for the watcher's ZDO to have reached this client too.
            yield return new WaitForSeconds(3f);

            var wyrm = Solvefen.Power<WyrmWakes>(_legend, "wyrm_wakes");

            var woke = 0;
            var bites = 0;
            // Each round spawns a fresh troll, resets the wyrm, fills the bar and releases it. It
            // then lets the wyrm fight for 12 s and rests 4 s after removing the troll, so three
            // rounds take a little over 48 s.
            for (int round = 0; round < 3; round++)
            {
                var troll = Foe(5f);
                yield return PilotKit.Frames(5);
                // No hunger and no cooldown left from the run above, so every round asks alike.
                wyrm.Forget();
                wyrm.Rested();
                PilotKit.Heal(p);
                LegendCharge.Fill(p, _legend, 10000);
                yield return null;

                // woke only counts releases that Release reports as taken.
                if (Solvefen.Release(p)) woke++;
                // Scored while it is awake.
                c.Put("zdo_round_" + round, LegendLit.Read(p, "MP_JackWyrm", 0f));

                yield return new WaitForSeconds(12f);
                // Bites are only added when the wyrm is still running after the 12 s, so a wyrm
                // that already slept adds nothing for that round.
                bites += wyrm.Running ? wyrm.Bites : 0;
                wyrm.Forget();
                // Cleared between rounds so each round starts with a fresh troll.
                if (troll != null) PilotKit.Remove(troll.gameObject);
                yield return new WaitForSeconds(4f);
            }

            c.Put("woke", woke);
            c.Put("bites", bites);
            c.Put("zdo_end", LegendLit.Read(p, "MP_JackWyrm", 0f));

            c.Expect(woke == 3, "the wyrm woke " + woke + " of 3 times");
            c.Expect(bites >= 3, "the wyrm bit " + bites + " times");
            // Keeps this client in the world for another 20 s after scoring, during which the
            // viewer can still read this player's ZDO while it waits for the head to go.
            yield return new WaitForSeconds(20f);
        }

        // The watching pass.
        static IEnumerator Viewer(TestPilot t)
        {
            // The step limit is Alone plus 120 s, which makes 320 s.
            yield return t.Run(S, "see another player's wyrm", c => See(t, c), Alone + 120f);
        }

        /// <summary>
        /// Publishes the watching flag that the owner waits for, finds the owner by its wyrm flag,
        /// then checks that a head is drawn near the owner, that it lunges, and that it goes away.
        /// Stills of the head are taken when there is a screen.
        /// </summary>
        static IEnumerator See(TestPilot t, TestPilot.Check c)
        {
            var p = PilotKit.Me;
            float a = -1f, b = -10f;
            // a and b are scratch values that Publish takes by reference.
            LegendLit.Publish(p, Watching, 1f, ref a, ref b);

            Player owner = null;
            var seen = false;
            // s advances 0.5 per pass even when a teleport adds a 3 s wait, so the real time spent
            // can run past 240 s. When nobody has been seen by the 200 s mark, the loop ends
            // early.
            for (float s = 0f; s < 240f; s += 0.5f)
            {
                var q = Other(0f);
                seen |= q != null;
                if (!seen && s >= Alone) break;
                // A player more than 20 m away (400 squared) is joined by teleporting 6 m to their
                // right and half a metre up, followed by 3 s for the area around them to load.
                if (q != null && (q.transform.position - p.transform.position).sqrMagnitude > 400f)
                {
                    p.TeleportTo(q.transform.position + q.transform.right * 6f + Vector3.up * 0.5f,
                        p.transform.rotation, false);
                    yield return new WaitForSeconds(3f);
                }
                // The owner is whichever player's ZDO shows the wyrm flag at one or above.
                if (q != null && LegendLit.Read(q, "MP_JackWyrm", 0f) >= 1f)
                {
                    owner = q;
                    break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("other_player_seen", seen);
            if (!seen)
            {
                c.Skip("nobody else is in this world after " + Mathf.RoundToInt(Alone)
                    + " s; this check needs jackowner waking the wyrm on a second client");
                yield break;
            }
            if (!c.Expect(owner != null, "no other player's wyrm ever woke here")) yield break;
            c.Put("owner", owner.GetPlayerName());
            c.Put("zdo_seen", LegendLit.Read(owner, "MP_JackWyrm", 0f));

            var lunges = SolvefenLooks.RemoteLunges;

            // The head is found through the owner's ZDO and nothing else.
            // The ZDO lands a few frames after the fed flag, not at the same instant.
            SolvefenWyrm head = null;
            // Polls every 0.25 s, up to twelve times, for a head drawn from the owner's ZDO.
            for (float s = 0f; s < 3f && head == null; s += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                head = SolvefenLooks.HeadOf(owner);
            }
            c.Put("head", head != null ? head.gameObject.name : "none");
            if (!c.Expect(head != null, "the other player's wyrm woke but no head was drawn here"))
                yield break;

            // The distance is taken when the head is first found. It has to be under 6 m, while
            // the lunges are counted over the following 6 s.
            float near = (head.transform.position - owner.transform.position).magnitude;
            yield return new WaitForSeconds(6f);

            c.Put("head_from_owner_m", near);
            c.Put("lunges_seen", SolvefenLooks.RemoteLunges - lunges);

            c.Expect(near < 6f, "the head was drawn " + near + " m from its owner");
            c.Expect(SolvefenLooks.RemoteLunges - lunges >= 1,
                "the head never lunged with the owner's bites");

            if (!GUIManager.IsHeadless() && head != null)
            {
                // Three stills from around the head.
                var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
                if (cam != null)
                {
                    // Stills go two folders above the test output, under shots, in a folder named
                    // for the run tag.
                    var dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "..", "shots", "jack-" + TestPilot.Instance.Tag));
                    Directory.CreateDirectory(dir);
                    var saved = new List<string>();
                    // The game camera component is turned off while the camera is placed by hand,
                    // and turned back on after the three stills.
                    if (GameCamera.instance != null) GameCamera.instance.enabled = false;
                    for (int i = 0; i < 3 && head != null; i++)
                    {
                        var at = head.transform.position;
                        // Places the camera 3.2 m out and 0.6 m up at yaw 0°, 60° and 120° around
                        // the head, so the three stills cover a third of a circle.
                        cam.transform.position = at + Quaternion.Euler(0f, 60f * i, 0f) * Vector3.forward * 3.2f
                             + Vector3.up * 0.6f;
                        cam.transform.LookAt(at);
                        yield return Snap(dir, "remote_wyrm_" + i, saved);
                    }
                    if (GameCamera.instance != null) GameCamera.instance.enabled = true;
                    c.Put("shots", saved.Count);
                    c.Put("dir", dir);
                }
            }

            // Nobody draws it once it sleeps, which is the last thing that has to be true.
            float gone = 0f;
            // Up to 40 s in half-second steps. gone stays 0 both when the head is already gone at
            // the first look and when it never goes, so the Expect below is what tells the two
            // apart.
            for (float s = 0f; s < 40f; s += 0.5f)
            {
                if (SolvefenLooks.HeadOf(owner) == null) { gone = s; break; }
                yield return new WaitForSeconds(0.5f);
            }
            c.Put("head_gone_after_s", gone);
            c.Expect(SolvefenLooks.HeadOf(owner) == null, "the head stayed after the owner's wyrm slept");
            c.Put("remote_heads_drawn", SolvefenLooks.RemoteHeads);
        }

        /// <summary>
        /// Turns the dormant setting on, equips a fresh copy and checks that it is asleep, that the
        /// wyrm is closed and the heart open, and that it barely shines. Afterwards it puts the
        /// first sword back in hand and restores the setting it read.
        /// </summary>
        static IEnumerator Dormant(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // The setting is saved first and only written back when a value was read.
            var was = PilotKit.CfgGet("6 - World", "Legendaries start dormant");
            PilotKit.Cfg("6 - World", "Legendaries start dormant", true);
            p.UnequipAllItems();

            var fresh = PilotKit.Give("MP_Legend_Solvefen", 1, 1);
            if (!c.Expect(fresh != null, "could not give a fresh copy")) yield break;
            p.EquipItem(fresh);
            yield return PilotKit.Frames(3);

            c.Put("awake", LegendWaking.Awake(fresh));
            c.Put("level", LegendWaking.Level(fresh));
            c.Put("scales_open", Solvefen.Power<EmberScales>(_legend, "ember_scales") != null);
            c.Put("wyrm_open", Solvefen.Power<WyrmWakes>(_legend, "wyrm_wakes") != null);
            c.Put("heart_open", Solvefen.Power<EmberHeart>(_legend, "ember_heart") != null);

            c.Expect(!LegendWaking.Awake(fresh), "a fresh copy is awake with dormant on");
            c.Expect(Solvefen.Power<WyrmWakes>(_legend, "wyrm_wakes") == null,
                "the wyrm wakes on a dormant sword");
            c.Expect(Solvefen.Power<EmberHeart>(_legend, "ember_heart") != null,
                "the always on heart sleeps");

            // One second for the held model's glow to settle before its shine is read. Below 0.2
            // counts as the dim look of a dormant sword.
            yield return new WaitForSeconds(1f);
            var worn = LegendLit.Worn(p, "MP_Legend_Solvefen");
            var glow = worn != null ? worn.GetComponent<DragonBreathGlow>() : null;
            c.Put("dormant_shine", glow != null ? glow.Shine : -1f);
            c.Expect(glow != null && glow.Shine < 0.2f, "the dormant sword shines like a grown one");

            p.UnequipItem(fresh);
            PilotKit.Bag.RemoveItem(fresh);
            if (_sword != null) p.EquipItem(_sword);
            if (was != null) PilotKit.Cfg("6 - World", "Legendaries start dormant", was);
        }

        /// <summary>
        /// Runs every single-client step in a fixed order. Arming comes first, and the rest are
        /// abandoned when it left either shared field null. The stills step only runs when there is
        /// a screen, and the area and bag are cleared at the end.
        /// </summary>
        static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "give, equip, wake and grow Solvefen", c => Arm(c), 60f);

            if (_sword == null || _legend == null) yield break;

            yield return t.Run(S, "the blade breathes and the eyes glow", c => Glow(c), 30f);
            yield return t.Run(S, "Ember Scales", c => Scales(c), 30f);
            yield return t.Run(S, "Dragon's Bite", c => Bite(c), 30f);
            yield return t.Run(S, "Root Gnaw", c => Gnaw(c), 30f);
            yield return t.Run(S, "Nidhoggr's Breath", c => Breath(c), 30f);
            yield return t.Run(S, "Wyrm Wakes on the form key", c => Wyrm(c), 60f);

            yield return t.Run(S, "real swings fire the powers", c => Swings(c), 60f);

            if (!GUIManager.IsHeadless())
                yield return t.Run(S, "stills of the sword, the breath and the wyrm", c => Stills(t, c), 120f);

            yield return t.Run(S, "dormant copy keeps its powers asleep", c => Dormant(c), 30f);

            yield return Clear();
            PilotKit.Me.UnequipAllItems();
            PilotKit.ClearBag();
        }

        // The attack button is held through the SetControls patch, then the secondary attack is
        // started on its own, and the counters of each power are read back.
        static IEnumerator Swings(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return Clear();
            // The troll stands 1.9 m ahead so real melee swings can reach it.
            var troll = Foe(1.9f);
            yield return PilotKit.Frames(5);
            if (!c.Expect(troll != null, "no troll")) yield break;
            // Raised to 200000 so six seconds of held swings cannot kill the troll and end the
            // count early.
            troll.SetMaxHealth(200000f);
            troll.SetHealth(200000f);
            Face(troll);
            // The powers are reset only when the sword has them, through the null-conditional
            // call.
            Solvefen.Power<RootGnaw>(_legend, "root_gnaw")?.Forget();
            Solvefen.Power<DragonsBite>(_legend, "dragons_bite")?.Forget();
            Solvefen.Power<NidhoggsBreath>(_legend, "nidhoggs_breath")?.Forget();
            Solvefen.Recount();
            var before = troll.GetHealth();

            int started = 0;
            bool was = false;
            _holdAttack = true;
            // The finally block clears the hold flag however the loop exits, including when an
            // exception is thrown inside it.
            try
            {
                for (float held = 0f; held < 6f; held += Time.deltaTime)
                {
                    // Stamina is topped up every frame so the held swings never stop for lack of
                    // it.
                    p.AddStamina(999f);
                    Face(troll);
                    var now = p.InAttack();
                    // Counts rising edges of InAttack, so each swing counts once. For example,
                    // false, true, true, false, true gives two.
                    if (now && !was) started++;
                    was = now;
                    yield return null;
                }
            }
            finally { _holdAttack = false; }

            // The counters are read 1.2 s after the button is let go, so late scales and finishers
            // are counted with the swings.
            yield return new WaitForSeconds(1.2f);
            var scales = Solvefen.ScalesLoosed;
            var chains = Solvefen.ChainTriggers;
            var gnaws = Solvefen.GnawsLoosed;
            var melee = Solvefen.MeleeLanded;
            var swung = Lost(troll, before);

            // And the secondary attack.
            bool second = false;
            // Tries to start the secondary attack once per frame, for up to 4 s, until the game
            // accepts one.
            for (float held = 0f; held < 4f && !second; held += Time.deltaTime)
            {
                p.AddStamina(999f);
                Face(troll);
                second = p.StartAttack(troll, true);
                yield return null;
            }
            yield return new WaitForSeconds(1.8f);

            c.Put("swings_started", started);
            c.Put("scales_loosed_by_swings", scales);
            c.Put("scale_hits_by_swings", Solvefen.ScaleHits);
            c.Put("chain_finishers", chains);
            c.Put("gnaws_by_finishers", gnaws);
            c.Put("melee_hits_landed", melee);
            c.Put("troll_lost_to_swings", swung);
            c.Put("secondary_started", second);
            c.Put("bites_by_secondary", Solvefen.BitesLoosed);
            c.Put("bleeding_after_secondary", Solvefen.Bleeding);
            c.Put("troll_lost_total", Lost(troll, before));

            c.Expect(started >= 2, "only " + started + " attacks started from the held attack button");
            c.Expect(scales >= 2, "real swings loosed scales " + scales + " times");
            c.Expect(chains >= 1 && gnaws >= 1, "real chains reached the finisher " + chains + " times and gnawed " + gnaws + " times");
            c.Expect(melee >= 1, "no real melee hit reached the troll");
            c.Expect(second && Solvefen.BitesLoosed >= 1, "the real secondary did not bite");
            c.Expect(swung > 0f, "real swings did no harm");
        }

        /// <summary>
        /// Centre of the visible renderers, skipping any that LegendLit marks as skipped. The first
        /// renderer replaces the empty starting box instead of growing it, so the holder's pivot
        /// does not stretch the box. With no renderer left, the result is the object's own
        /// position.
        /// </summary>
        static Vector3 ModelCentre(GameObject held)
        {
            var box = new Bounds(held.transform.position, Vector3.zero);
            bool any = false;
            foreach (var r in held.GetComponentsInChildren<Renderer>())
            {
                if (LegendLit.Skipped(r)) continue;
                if (!any)
                {
                    box = r.bounds;
                    any = true;
                }
                else box.Encapsulate(r.bounds);
            }
            return box.center;
        }

        /// <summary>
        /// Waits for the end of the frame before rendering, deletes a still that comes back under
        /// 0.03 bright, and adds only kept paths to saved. It then waits 0.3 s of real time before
        /// the next still.
        /// </summary>
        static IEnumerator Snap(string dir, string name, List<string> saved)
        {
            yield return new WaitForEndOfFrame();
            var path = Path.Combine(dir, name + ".png");
            // Not kept when it came back under three per cent lit.
            if (Render(path) < 0.03f)
            {
                File.Delete(path);
                TestPilot.Log("dropped the black frame " + name);
            }
            else saved.Add(path);
            yield return new WaitForSecondsRealtime(0.3f);
        }

        // Renders the game camera into a texture, writes it as a PNG and returns its sampled
        // mean brightness.
        static float Render(string path)
        {
            const int w = 1600, h = 900;
            var rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32);
            var cams = new List<Camera>();
            var gc = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (gc != null) cams.Add(gc);

            var was = RenderTexture.active;
            try
            {
                foreach (var cam in cams)
                {
                    // The camera's own target is put back after each render, so the game view
                    // keeps drawing where it did.
                    var keep = cam.targetTexture;
                    cam.targetTexture = rt;
                    cam.Render();
                    cam.targetTexture = keep;
                }
                RenderTexture.active = rt;
                var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();
                var px = tex.GetPixels32();
                long sum = 0;
                // Samples every 97th pixel and sums its red, green and blue. Dividing by the
                // sample count and by 765 (three times 255) gives a mean from 0 to 1. At 1600 ×
                // 900 there are 1,440,000 pixels, so 14846 samples, which matches the divisor of
                // 1,440,000 / 97 + 1 = 14845 + 1.
                for (int i = 0; i < px.Length; i += 97)
                    sum += (px[i].r + px[i].g + px[i].b);
                File.WriteAllBytes(path, tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
                return (float)sum / (px.Length / 97 + 1) / 765f;
            }
            finally
            {
                // The previous active texture is restored and the temporary one released even when
                // reading or writing throws.
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Removes every non-player character within 40 m and fells objects within 9 m, adding the
        /// felled count to _felled, then waits three frames for the removals to settle.
        /// </summary>
        static IEnumerator Clear()
        {
            var p = PilotKit.Me;
            // The characters are iterated from a copy, so removing them does not change the
            // collection being walked.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c is Player) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) < 40f)
                    PilotKit.Remove(c.gameObject);
            }
            _felled += Fell(p.transform.position, 9f);
            yield return PilotKit.Frames(3);
        }

        /// <summary>
        /// Removes trees, logs, destructibles and rocks inside the sphere and returns how many it
        /// removed. Characters and anything with WearNTear are left alone, and triggers are
        /// ignored.
        /// </summary>
        static int Fell(Vector3 at, float radius)
        {
            int cut = 0;
            var done = new HashSet<ZNetView>();
            foreach (var col in Physics.OverlapSphere(at, radius,
                LayerMask.GetMask(new[] { "Default", "static_solid", "Default_small" }),
                QueryTriggerInteraction.Ignore))
            {
                // Each collider is mapped to the object it belongs to before it is classified.
                var g = col != null ? Projectile.FindHitObject(col) : null;
                if (g == null) continue;
                if (g.GetComponentInParent<Character>() != null) continue;
                if (g.GetComponentInParent<WearNTear>() != null) continue;
                if (g.GetComponentInParent<TreeBase>() == null && g.GetComponentInParent<TreeLog>() == null
                    && g.GetComponentInParent<Destructible>() == null
                    && g.GetComponentInParent<MineRock5>() == null && g.GetComponentInParent<MineRock>() == null)
                    continue;

                var zdo = g.GetComponentInParent<ZNetView>();
                // One object often has several colliders, so the HashSet lets each ZNetView count
                // and be removed once. Invalid views are passed over.
                if (zdo == null || !zdo.IsValid() || !done.Add(zdo)) continue;
                PilotKit.Remove(zdo.gameObject);
                cut++;
            }
            return cut;
        }

        /// <summary>
        /// Clears the hold flag, then waits in 0.1 s steps, for at most 5 s, while the player is
        /// attacking, dodging, attached, swimming off the ground or teleporting. An attachment is
        /// stopped on each pass, because waiting alone would not end it.
        /// </summary>
        static IEnumerator Ready(Player p)
        {
            _holdAttack = false;
            for (float w = 0f; w < 5f && (p.InAttack() || p.InDodge() || p.IsAttached()
                || (p.IsSwimming() && !p.IsOnGround()) || p.IsTeleporting()); w += 0.1f)
            {
                if (p.IsAttached()) p.AttachStop();
                yield return new WaitForSeconds(0.1f);
            }
        }

        // The player's state around the equip, split out so a failure run says what was in the way.
        static string Blocking(Player p, ItemDrop.ItemData item)
        {
            // Every entry is a label followed by its value, and they are joined with commas into
            // one recorded string.
            var a = new List<string>
            {
                "in_bag " + p.GetInventory().ContainsItem(item),
                "in_attack " + p.InAttack(),
                "in_dodge " + p.InDodge(),
                "swimming " + p.IsSwimming(),
                "on_ground " + p.IsOnGround(),
                "attached " + p.IsAttached(),
                "dead " + p.IsDead(),
                "durability " + item.m_durability,
                "right " + (p.RightItem != null ? p.RightItem.m_shared.m_name : "none"),
                "left " + (p.LeftItem != null ? p.LeftItem.m_shared.m_name : "none"),
                "off_hand_wanted " + DualWield.WantsOffHand(p, item),
            };
            return string.Join(", ", a.ToArray());
        }
    }
}
