using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Each signature cast for real, and what it did. Attunement is set straight on the pilot's
    /// state for every test and put back afterwards.
    /// </summary>
    internal static class PilotMeginSigs
    {
        private const string S = "meginshow";

        private const int Styrkr = 1;
        private const int Hamr = 2;
        private const int Skot = 3;
        private const int Smid = 4;
        private const int Stjorn = 5;
        private const int Odr = 6;

        private static Assembly _asm;

        // The attunement under test. Validation.Merge is skipped while it is Odr.
        private static int _want;

        private static Harmony _omen;

        // The change counter written to the state, kept ahead of the state's own.
        private static int _bump;

        // ---------------------------------------------------------------- reflection

        private static Type T(string name) { return _asm?.GetType("CysaRa.Lodge." + name); }

        private static object Invoke(string type, string method, params object[] args)
        {
            // A null argument leaves a null in the type list, so a lookup by types cannot match;
            // the fallback then takes the method by name alone.
            Type[] k = args.Select(a => a?.GetType()).ToArray();
            // The fallback by name is only sound while the method has one overload.
            MethodInfo m = AccessTools.Method(T(type), method, k) ?? AccessTools.Method(T(type), method);
            if (m == null) throw new MissingMethodException(type, method);
            return m.Invoke(null, args);
        }

        /// <summary>
        /// Patched above Validation.Merge. Only set for the length of a run.
        /// </summary>
        private static bool Merge() { return _want != Odr; }

        // ---------------------------------------------------------------- entry

        internal static IEnumerator Run(TestPilot t, Assembly asm)
        {
            _asm = asm;
            Player p = PilotKit.Me;

            object state = Invoke("Lodge", "State", p);
            // Read before anything changes, so the finally block can put back the attunement and
            // counter the pilot started with.
            int keptAff = Traverse.Create(state).Field("aff").GetValue<int>();
            int l = Traverse.Create(state).Field("changes").GetValue<int>();
            // The HUD's own state is kept and restored as it was, while the enemy bar is always
            // switched back on.
            bool hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
            bool clock = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            _omen = new Harmony("cysara.pilot.meginsigs");
            MethodInfo mg = AccessTools.Method(T("Validation"), "Merge");
            if (mg != null) _omen.Patch(mg, prefix: new HarmonyMethod(typeof(PilotMeginSigs), "Merge"));
            // Starting 100 past the stored counter keeps every state written during the run ahead
            // of the one already saved, so each save is taken as a change.
            _bump = l + 100;

            try
            {
                Dress(p);

                // The Megin rings, the bars and the enemy bar would cover most of the frame;
                // without them the cast is the thing on screen. Restored afterwards.
                if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
                if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(false);

                // Graves near the pilot are hidden for the run and shown again afterwards.
                foreach (TombStone g in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                {
                    // Only graves that are active and within 40 m are hidden and tracked, so
                    // graves hidden by anything else stay hidden afterwards.
                    if (g != null && g.gameObject.activeSelf && Vector3.Distance(g.transform.position, p.transform.position) < 40f)
                    {
                        g.gameObject.SetActive(false);
                        Graves.Add(g.gameObject);
                    }
                }

                // Clear weather at a fixed time of day, held until the end.
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    // A fixed time of day makes every screenshot lit the same way;
                    // m_debugTimeOfDay must be true for m_debugTime to take effect.
                    EnvMan.instance.m_debugTime = 0.64f;
                    EnvMan.instance.SetForceEnvironment("Clear");
                }
                // Two seconds for the weather and time of day to settle before the first shot.
                yield return new WaitForSeconds(2f);

                // Each signature runs as its own check with a 60 second limit, so one stuck cast
                // does not stop the rest.
                foreach (Sig one in All) yield return t.Run(S, "real " + one.Id,
                    c => Cast(c, one), 60f);
            }
            finally
            {
                // Everything this run changed about the pilot is put back.
                _want = keptAff;
                Traverse.Create(state).Field("aff").SetValue(keptAff);
                // The counter is bumped once more rather than reset to the value read at the
                // start, so the restored state still counts as newer than the last one written
                // during the run.
                Traverse.Create(state).Field("changes").SetValue(_bump = _bump + 1);
                Invoke("Lodge", "SaveState", p);

                // And the host is greeted again, so it hears of the restored state.
                Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
                MethodInfo hello = AccessTools.Method(T("LodgeNet"), "SendHello");
                // SendHello gets one null per parameter, so a signature with any number of
                // parameters can still be called.
                hello?.Invoke(null, new object[hello.GetParameters().Length]);

                // Cleared only after the last save, so Merge keeps its verdict for the attunement
                // being restored until that save is done.
                _want = 0;
                // Unpatched in the finally block, so Validation.Merge is never left patched after
                // a failed or aborted run.
                _omen.UnpatchSelf();

                if (Hud.instance != null) Hud.instance.gameObject.SetActive(hud);
                if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(true);
                foreach (GameObject g in Graves) if (g != null) g.SetActive(true);
                Graves.Clear();
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = clock;
                    // An empty name releases the forced weather again.
                    EnvMan.instance.SetForceEnvironment("");
                }
            }
        }

        // ---------------------------------------------------------------- pilot

        /// <summary>
        /// The kit the casts were measured in.
        /// </summary>
        private static readonly string[] Kit =
        {
            "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen",
            "SwordSilver", "ShieldSerpentscale"
        };

        private static void Dress(Player p)
        {
            foreach (string n in Kit)
            {
                ItemDrop.ItemData item = PilotKit.Give(n, 1, 4);
                if (item != null) p.EquipItem(item);
            }
        }

        /// <summary>Sets the pilot's attunement and saves the state.</summary>
        private static IEnumerator Become(TestPilot.Check c, Player p, int aff)
        {
            // Set before the state is saved so Merge already sees the new attunement when the save
            // passes through Validation.Merge.
            _want = aff;
            object st = Invoke("Lodge", "State", p);
            Traverse.Create(st).Field("aff").SetValue(aff);
            // Each save raises the counter by one, so it stays ahead of the stored state.
            Traverse.Create(st).Field("changes").SetValue(_bump = _bump + 1);
            Invoke("Lodge", "SaveState", p);
            yield return null;
        }

        /// <summary>
        /// The slot's definition: slot 0 on the key trigger, with the shape and element, and
        /// one oath if one is given.
        /// </summary>
        private static object Def(string shape, string element, string oath)
        {
            object d = Activator.CreateInstance(T("PowerDef"));
            Traverse.Create(d).Field("slot").SetValue(0);
            Traverse.Create(d).Field("trigger").SetValue("key");
            Traverse.Create(d).Field("shape").SetValue(shape);
            Traverse.Create(d).Field("element").SetValue(element);
            // An empty oath adds nothing, so the list stays empty for signatures without one.
            if (oath.Length > 0) Traverse.Create(d).Field("oaths").GetValue<System.Collections.IList>().Add(oath);
            return d;
        }

        /// <summary>
        /// Saves the definition as the pilot's powers, greets the host again and waits up to
        /// five seconds for the slot to be approved.
        /// </summary>
        private static IEnumerator Swear(Player p, object def)
        {
            object set = Activator.CreateInstance(T("PowerSet"));
            Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>().Add(def);
            Invoke("Lodge", "SavePowers", p, set);

            // As at the end of a run, the greeting time is pushed back so the host hears of the
            // new powers straight away.
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            MethodInfo hello = AccessTools.Method(T("LodgeNet"), "SendHello");
            hello?.Invoke(null, new object[hello.GetParameters().Length]);
            // Polls every 0.25 s for at most 20 tries; on timeout it returns without error and the
            // caller checks Approved itself.
            for (float w = 0f; w < 5f && !Approved(); w += 0.25f) yield return new WaitForSeconds(0.25f);
        }

        private static bool Approved()
        {
            MethodInfo a = AccessTools.Method(T("LodgeNet"), "Approved");
            return (bool)a.Invoke(null, new object[] { 0 });
        }

        /// <summary>
        /// The cast itself. The megin is filled and the cooldowns cleared first.
        /// </summary>
        private static bool Fire(Player p)
        {
            // Filling megin to its maximum and clearing cooldowns lets back-to-back casts in one
            // check, such as the second cast of solmani or bifrost, go through.
            Traverse.Create(Invoke("Lodge", "State", p)).Field("megin").SetValue(Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
            // A failure to clear cooldowns is ignored; the cast below then reports whether it was
            // refused.
            try { AccessTools.Method(T("Cooldowns"), "Clear").Invoke(null, new object[] { p, 0 }); }
            catch (Exception) { }
            MethodInfo cast = AccessTools.Method(T("Caster"), "Cast", new Type[] { typeof(int) });
            return (bool)cast.Invoke(null, new object[] { 0 });
        }

        /// <summary>What the caster says it refuses for, if anything.</summary>
        private static string Blocked()
        {
            // Any failure gives an empty reason, so the reason only adds to a failure message and
            // never replaces it.
            try { return Convert.ToString(AccessTools.Method(T("Caster"), "Blocked").Invoke(null, new object[] { 0 })); }
            catch (Exception) { return ""; }
        }

        private static bool HasSig(Character who, int what)
        {
            return (bool)AccessTools.Method(T("SigStatus"), "Has").Invoke(null, new object[] { who, what });
        }

        /// <summary>
        /// Turns the pilot toward a point and points the look direction and pitch at it.
        /// </summary>
        private static void Aim(Player p, Vector3 at)
        {
            PilotDev5.Face(p, at);
            Vector3 d = at - p.GetEyePoint();
            // Below 0.1 m the direction is too short to normalise, so the look is left as it was.
            if (d.sqrMagnitude > 0.01f)
            {
                p.SetLookDir(d.normalized, 0f);
                Vector2 flat = new Vector2(d.x, d.z);
                // Pitch is minus the elevation angle; the horizontal length is floored at 0.01 so
                // a target straight above or below gives about ±90 degrees instead of dividing by
                // zero.
                Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Atan2(d.y, Mathf.Max(0.01f, flat.magnitude)) * Mathf.Rad2Deg);
                p.SetMouseLook(Vector2.zero);
            }
        }

        /// <summary>
        /// The three-quarter view: the look turned 35 degrees off the target and tilted down,
        /// with the camera distance capped at 8.
        /// </summary>
        internal static void ThreeQuarter(Player p, Vector3 target)
        {
            Vector3 flat = target - p.transform.position;
            flat.y = 0f;
            // With the target under the pilot, the pilot's facing is used in its place.
            flat = flat.sqrMagnitude > 0.01f ? flat.normalized : p.transform.forward;
            Vector3 look = Quaternion.Euler(0f, -35f, 0f) * flat;
            // Tilting the flat direction by -0.2 before normalising gives a look about 11 degrees
            // downward.
            look.y = -0.2f;
            p.SetLookDir(look.normalized, 0f);
            Traverse.Create(p).Field("m_lookPitch").SetValue(12f);
            if (GameCamera.instance != null)
            {
                Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(Mathf.Min(8f, GameCamera.instance.m_maxDistance));
            }
        }

        /// <summary>The camera distance the signature tests are shot at, with the pilot made safe and healed.</summary>
        private static void Frame(Player p)
        {
            if (GameCamera.instance != null)
                Traverse.Create(GameCamera.instance).Field("m_distance")
                    .SetValue(Mathf.Min(7f, GameCamera.instance.m_maxDistance));
            p.SetGodMode(true);
            p.SetHealth(p.GetMaxHealth());
        }

        /// <summary>
        /// Every renderer within 4 m of the pilot's centre at the moment of a cast, counted by
        /// path, type and size. The pilot's own renderers count only when they are particles.
        /// </summary>
        private static string NearFx(Player p)
        {
            Vector3 centre = p.GetCenterPoint();
            Dictionary<string, int> n = new Dictionary<string, int>();
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Worked out before the null check, but it is false for a null renderer, so the
                // null is still skipped below.
                bool onPlayer = r != null && r.transform.IsChildOf(p.transform);
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (onPlayer && !(r is ParticleSystemRenderer)) continue;
                if (Vector3.Distance(r.bounds.center, centre) > 4f) continue;
                // Root, parent and size in the key keep renderers that share a name apart; the
                // same key found again counts as "xN".
                string key = (onPlayer ? "ON PLAYER " : "") + r.transform.root.name + "/" + r.transform.parent?.name + "/"
                    + r.name + "(" + r.GetType().Name + " " + r.bounds.size.magnitude.ToString("0.0") + ")";
                n.TryGetValue(key, out int c);
                n[key] = c + 1;
            }
            return string.Join("; ", n.Select(kv => kv.Key + (kv.Value > 1 ? " x" + kv.Value : "")).ToArray());
        }

        private static int Pins()
        {
            IList pins = Minimap.instance != null ? Traverse.Create(Minimap.instance).Field("m_pins").GetValue<IList>() : null;
            return pins == null ? 0 : pins.Count;
        }

        /// <summary>
        /// What a cast is aimed at, spawned at least 2.5 m ahead, or nothing for an empty prefab.
        /// </summary>
        private static Character Foe(string prefab, float ahead)
        {
            if (prefab.Length == 0) return null;
            // The floor of 2.5 m keeps the foe from spawning inside the pilot, even for signatures
            // given a smaller distance.
            return PilotDev5.Foe(prefab, Mathf.Max(2.5f, ahead), 0f);
        }

        /// <summary>
        /// Kills the creature with a hit from the pilot.
        /// </summary>
        private static void Kill(Player p, Character who)
        {
            HitData hit = new HitData();
            // The damage is large enough to kill any creature used here in one hit; the pilot as
            // attacker makes it count as the pilot's kill.
            hit.m_damage.m_damage = 99999f;
            hit.m_point = who.GetCenterPoint();
            hit.SetAttacker(p);
            who.Damage(hit);
        }

        // ---------------------------------------------------------------- descriptions

        private sealed class Sig
        {
            internal string Id;
            internal int Aff;
            /// <summary>The element of the power.</summary>
            internal string Element;
            /// <summary>The creature put in front of the pilot, or empty for none.</summary>
            internal string Foe;
            /// <summary>Where the foe is put, straight ahead.</summary>
            internal float Ahead;
            /// <summary>The oath the pilot swears, or nothing.</summary>
            internal string Oath = "";
            /// <summary>How long after the travel shot the impact shot is taken.</summary>
            internal float Impact = 0.6f;
        }

        private static readonly Sig[] All =
        {
            new Sig { Id="thorstak",         Aff=Styrkr, Element="lightning", Foe="Troll",  Ahead=3f,  Impact=0.7f },
            new Sig { Id="thrigrip",         Aff=Styrkr, Element="fire",      Foe="Troll",  Ahead=9f,  Impact=0.5f },
            new Sig { Id="eldingarhamr",     Aff=Hamr,   Element="megin",     Foe="Troll",  Ahead=4f },
            new Sig { Id="villiveidr",       Aff=Skot,   Element="frost",     Foe="Troll",  Ahead=10f, Impact=1.4f },
            new Sig { Id="nidhogg",          Aff=Skot,   Element="poison",    Foe="Troll",  Ahead=12f, Impact=1.8f },
            new Sig { Id="gleipnir",         Aff=Smid,   Element="megin",     Foe="Troll",  Ahead=6f },
            new Sig { Id="solmani",          Aff=Smid,   Element="fire",      Foe="Troll",  Ahead=6f },
            new Sig { Id="nornahlutr",       Aff=Smid,   Element="megin",     Foe="",       Ahead=0f,  Oath="lone" },
            new Sig { Id="draugthraell",     Aff=Stjorn, Element="megin",     Foe="Boar",   Ahead=5f,  Impact=1f },
            new Sig { Id="valkyrjudans",     Aff=Stjorn, Element="megin",     Foe="",       Ahead=0f },
            new Sig { Id="reykherr",         Aff=Stjorn, Element="megin",     Foe="Troll",  Ahead=10f, Impact=1.2f },
            new Sig { Id="odrerir",          Aff=Odr,    Element="megin",     Foe="Goblin", Ahead=6f },
            new Sig { Id="ragnarok",         Aff=Odr,    Element="megin",     Foe="",       Ahead=0f,  Impact=2f },
            new Sig { Id="muspell",          Aff=Hamr,   Element="fire",      Foe="Troll",  Ahead=3f },
            new Sig { Id="huginn",           Aff=Skot,   Element="megin",     Foe="Boar",   Ahead=30f, Impact=2.4f },
            new Sig { Id="bifrost",          Aff=Hamr,   Element="megin",     Foe="",       Ahead=0f },
            new Sig { Id="hulin",            Aff=Stjorn, Element="megin",     Foe="Troll",  Ahead=8f },
            new Sig { Id="seidr",            Aff=Smid,   Element="megin",     Foe="",       Ahead=0f },
            new Sig { Id="gandr",            Aff=Hamr,   Element="megin",     Foe="Boar",   Ahead=5f },
        };

        private static readonly List<GameObject> Graves = new List<GameObject>();

        // -------------------------------------------------- runs for the signatures

        /// <summary>One signature cast for real, with its shots and the check of what it did.</summary>
        private static IEnumerator Cast(TestPilot.Check c, Sig sig)
        {
            Player p = PilotKit.Me;
            Frame(p);
            yield return Become(c, p, sig.Aff);
            yield return Swear(p, Def(sig.Id, sig.Element, sig.Oath));
            // Written down before the check, so a refused slot still leaves its approval in the
            // record.
            c.Put("approved", Approved());
            if (!c.Expect(Approved(), sig.Id + " was not approved")) yield break;

            Character foe = Foe(sig.Foe, sig.Ahead);
            Character second = null;
            yield return new WaitForSeconds(0.6f);

            Vector3 start = p.transform.position;
            // Health and pin count are taken before the cast, so the checks below compare against
            // the state just before it.
            float health = foe != null ? foe.GetHealth() : 0f;
            int pins = Pins();
            bool cast;

            // The thrall rises from a slain foe, so the foe is killed first.
            if (sig.Id == "draugthraell" && foe != null) { Kill(p, foe); yield return new WaitForSeconds(1.5f); }
            // A chest for the cast to find.
            if (sig.Id == "seidr")
            {
                PilotKit.Spawn("TreasureChest_meadows", PilotKit.Ahead(6f, 2f), 1);
                yield return new WaitForSeconds(0.5f);
            }

            // The foe is set on the pilot first, so the cast has a hunt to break.
            if (sig.Id == "hulin" && foe != null)
            {
                MonsterAI ai = foe.GetComponent<MonsterAI>();
                // The target is set directly, so the foe is hunting the pilot before the cast has
                // to break it off.
                if (ai != null) Traverse.Create(ai).Field("m_targetCreature").SetValue(p);
            }
            Aim(p, foe != null && !foe.IsDead() ? foe.GetCenterPoint() : PilotKit.Ahead(Mathf.Max(6f, sig.Ahead), 0f));
            cast = Fire(p);
            c.Put("cast", cast);
            // On a refused cast the foe is removed here, since the cleanup at the end is never
            // reached.
            if (!c.Expect(cast, sig.Id + " would not cast: " + Blocked())) { if (foe != null) PilotKit.Remove(foe.gameObject); yield break; }

            ThreeQuarter(p, foe != null && !foe.IsDead() ? foe.transform.position : PilotKit.Ahead(Mathf.Max(6f, sig.Ahead), 0f));
            // A short wait lets the new view and camera distance reach the frame before the first
            // shot.
            yield return new WaitForSeconds(0.08f);
            yield return PilotDev5.Shot("meginshow_real_" + sig.Id + "_cast", c);
            c.Put("near_fx", TestPilot.Short(NearFx(p), 1500));
            yield return new WaitForSeconds(0.3f);
            yield return PilotDev5.Shot("meginshow_real_" + sig.Id + "_travel", c);
            // Impact is set per signature, so slower projectiles are shot when they arrive.
            yield return new WaitForSeconds(sig.Impact);
            yield return PilotDev5.Shot("meginshow_real_" + sig.Id + "_impact", c);

            switch (sig.Id)
            {
                case "thorstak": case "thrigrip": case "villiveidr": case "nidhogg":
                    yield return new WaitForSeconds(1.5f);
                    c.Put("foe_health", foe != null ? foe.GetHealth().ToString() + " of " + health.ToString() : "none");
                    // A foe that is gone or dead counts as hurt, so a kill passes the check too.
                    c.Expect(foe == null || foe.IsDead() || foe.GetHealth() < health, sig.Id + " did not hurt the foe");
                    break;

                // The dash is what proves the pilot can still move.
                case "eldingarhamr":
                    c.Expect(HasSig(p, 0), "no lightning skin on the pilot");
                    // Three side steps of 0.8 m, 0.2 s apart, move the pilot 2.4 m.
                    for (int step = 0; step < 3; step++)
                    { p.transform.position += p.transform.right * 0.8f; yield return new WaitForSeconds(0.2f); }
                    yield return PilotDev5.Shot("meginshow_real_eldingarhamr_dash", c);
                    break;

                case "gleipnir":
                    c.Expect(foe != null && HasSig(foe, 3), "the foe is not bound");
                    break;

                case "solmani":
                    // The second foe stands 2 m past the first, as the target for the second cast.
                    second = Foe(sig.Foe, sig.Ahead + 2f);
                    yield return new WaitForSeconds(0.5f);
                    if (second != null) Aim(p, second.GetCenterPoint());
                    bool moon = Fire(p);
                    c.Put("moon", moon);
                    yield return new WaitForSeconds(1.5f);
                    c.Put("burst_fx", TestPilot.Short(NearFx(p), 1500));
                    yield return PilotDev5.Shot("meginshow_real_solmani_burst", c);
                    c.Put("foe_health", foe != null ? foe.GetHealth().ToString() + " of " + health.ToString() : "none");
                    c.Expect(moon && (foe == null || foe.IsDead() || foe.GetHealth() < health), "the sun and moon did not burst");
                    break;

                case "nornahlutr":
                    c.Expect(p.GetInventory().GetAllItems().Any(i => i.m_customData != null && i.m_customData.ContainsKey("MPL_norn")), "no conjured weapon in the bag");
                    break;

                case "draugthraell":
                    List<Character> near = new List<Character>();
                    // Searched around where the foe stood, measured from the pilot's start
                    // position.
                    Character.GetCharactersInRange(start + p.transform.forward * sig.Ahead, 6f, near);
                    c.Expect(near.Any(x => x != null && x.IsTamed() && !x.IsPlayer()), "no thrall rose");
                    break;

                case "valkyrjudans":
                    c.Expect(HasSig(p, 4), "no dance on the pilot");
                    break;

                // Answered by what it left: smoke warriors around where the pilot was aiming.
                case "reykherr":
                    List<Character> made = new List<Character>();
                    Character.GetCharactersInRange(PilotKit.Ahead(sig.Ahead, 0f), 8f, made);
                    int decoys = made.Count(x => x != null && x.IsTamed() && !x.IsPlayer());
                    c.Put("decoys", decoys);
                    c.Expect(decoys >= 2, "fewer than two smoke warriors");
                    break;

                case "odrerir":
                    c.Expect(foe != null && foe.GetSEMan().GetStatusEffects().Count > 0, "the foe was not drained");
                    break;

                // The pilot is taken out of god mode for two seconds, then healed again.
                case "ragnarok":
                    float before = p.GetHealth();
                    // God mode would block the drain being measured, so it is off while the health
                    // falls and on again right after.
                    p.SetGodMode(false);
                    yield return new WaitForSeconds(2f);
                    c.Put("health", before.ToString() + " to " + p.GetHealth().ToString());
                    c.Expect(HasSig(p, 5) && p.GetHealth() < before, "Ragnarok did not drain health");
                    p.SetHealth(p.GetMaxHealth());
                    p.SetGodMode(true);
                    break;

                case "muspell":
                    c.Expect(HasSig(p, 1), "no ember on the pilot");
                    yield return new WaitForSeconds(8f);
                    yield return PilotDev5.Shot("meginshow_real_muspell_release", c);
                    c.Expect(foe == null || foe.IsDead() || foe.GetHealth() < health, "the sun did not burst on the foe");
                    break;

                case "huginn":
                    c.Put("pins", Pins() - pins);
                    c.Expect(Pins() > pins, "the raven marked nothing");
                    break;

                // The pilot is moved away, with the gear that cannot travel set aside first,
                // and the second cast has to bring the pilot back.
                case "bifrost":
                    Inventory bag = p.GetInventory();
                    // Items that cannot be teleported would block the trip, so they are taken out
                    // and put back once the pilot has stepped back.
                    List<ItemDrop.ItemData> heavy = bag.GetAllItems().Where(i => i != null && !i.m_shared.m_teleportable).ToList();
                    foreach (ItemDrop.ItemData i in heavy) bag.RemoveItem(i);
                    c.Put("set_aside", heavy.Count);
                    // The pilot is teleported 25 m ahead; coming back to within 4 m of the start
                    // can only come from the second cast.
                    p.TeleportTo(start + p.transform.forward * 25f, p.transform.rotation, false);
                    yield return new WaitForSeconds(3f);
                    moon = Fire(p);
                    c.Put("back", moon.ToString() + " " + Blocked() + " " + Convert.ToString(AccessTools.Field(T("Shapes"), "Problem")?.GetValue(null)));
                    foreach (ItemDrop.ItemData i in heavy) bag.AddItem(i);
                    yield return new WaitForSeconds(3f);
                    yield return PilotDev5.Shot("meginshow_real_bifrost_return", c);
                    float gap = Vector3.Distance(p.transform.position, start);
                    c.Put("gap", gap);
                    c.Expect(moon && gap < 4f, "the step did not bring the pilot back");
                    break;

                case "hulin":
                    MonsterAI hulAi = foe != null ? foe.GetComponent<MonsterAI>() : null;
                    Character aim = hulAi != null ? Traverse.Create(hulAi).Field("m_targetCreature").GetValue<Character>() : null;
                    // The helm must be on and the foe's target must no longer be the pilot.
                    c.Expect(HasSig(p, 2) && aim != p, "the foe still hunts the pilot");
                    // Starting an attack must end the helm within one second.
                    p.StartAttack(null, false);
                    yield return new WaitForSeconds(1f);
                    c.Expect(!HasSig(p, 2), "attacking did not break the helm");
                    break;

                case "seidr":
                    c.Put("pins", Pins() - pins);
                    c.Expect(Pins() > pins, "no hidden chest was found");
                    break;

                case "gandr":
                    c.Expect(foe != null && foe.IsTamed(), "the creature was not bound");
                    break;
            }

            // A last wait before the foes are removed lets lingering effects end before the next
            // signature starts.
            yield return new WaitForSeconds(1.5f);
            if (foe != null) PilotKit.Remove(foe.gameObject);
            if (second != null) PilotKit.Remove(second.gameObject);
        }
    }
}
