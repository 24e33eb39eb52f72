/*
 * Runs a set of live checks against the CysaRa.Lodge assembly, reaching all of its types, fields
 * and methods by reflection and Harmony's AccessTools. Run prepares the scene and then drives Cast
 * once per entry of All, in table order, as its own check. CastOnly does the same setup for one
 * named entry and hands the result to a caller's watcher. Both paths follow the same order: set
 * the affinity (Become), save a one-slot power set and wait for approval (Swear), spawn a foe,
 * aim, and Fire. They share the static _asm, _want, _bump and _omen, and restore the saved
 * affinity in a finally block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// A pilot casts every Megin signature through CysaRa.Lodge and checks what each one does.
/// </summary>
internal static class PilotMeginSigs
{
    /// <summary>
    /// Group name passed to TestPilot.Run for every per-signature check.
    /// </summary>
    private const string S = "meginshow";
    private const int Styrkr = 1;
    private const int Hamr = 2;
    private const int Skot = 3;
    private const int Smid = 4;
    private const int Stjorn = 5;
    private const int Odr = 6;

    /// <summary>
    /// Prefab names that Dress gives to the pilot and equips before any signature is cast.
    /// </summary>
    private static readonly string[] Kit =
        { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen",
          "SwordSilver", "ShieldSerpentscale" };

    /// <summary>
    /// One row of the test table: which shape to swear, what affinity to grant first, what to spawn
    /// and how long to wait for the impact shot.
    /// </summary>
    private sealed class Sig
    {
        /// <summary>
        /// Used as the PowerDef shape, as the lookup key in CastOnly, in screenshot names and as
        /// the switch key in Cast.
        /// </summary>
        internal string Id = "";
        internal int Aff;
        internal string Element = "";
        internal string Foe = "";
        /// <summary>
        /// Metres ahead of the pilot where the foe spawns, and the aim point when there is no live
        /// foe (never nearer than 6).
        /// </summary>
        internal float Ahead;
        internal string Oath = "";
        /// <summary>
        /// Seconds waited between the travel and impact screenshots; rows that leave it unset wait
        /// 0.6.
        /// </summary>
        internal float Impact = 0.6f;
    }

    // the affinity each needs, its element, and a foe where the sign calls for one
    private static readonly Sig[] All =
    {
        new() { Id = "thorstak", Aff = 1, Element = "lightning", Foe = "Troll", Ahead = 3f, Impact = 0.7f },
        new() { Id = "thrigrip", Aff = 1, Element = "fire", Foe = "Troll", Ahead = 9f, Impact = 0.5f },
        new() { Id = "eldingarhamr", Aff = 2, Element = "megin", Foe = "Troll", Ahead = 4f },
        new() { Id = "villiveidr", Aff = 3, Element = "frost", Foe = "Troll", Ahead = 10f, Impact = 1.4f },
        new() { Id = "nidhogg", Aff = 3, Element = "poison", Foe = "Troll", Ahead = 12f, Impact = 1.8f },
        new() { Id = "gleipnir", Aff = 4, Element = "megin", Foe = "Troll", Ahead = 6f },
        new() { Id = "solmani", Aff = 4, Element = "fire", Foe = "Troll", Ahead = 6f },
        new() { Id = "nornahlutr", Aff = 4, Element = "megin", Foe = "", Ahead = 0f, Oath = "lone" },
        new() { Id = "draugthraell", Aff = 5, Element = "megin", Foe = "Boar", Ahead = 5f, Impact = 1f },
        new() { Id = "valkyrjudans", Aff = 5, Element = "megin", Foe = "", Ahead = 0f },
        new() { Id = "reykherr", Aff = 5, Element = "megin", Foe = "Troll", Ahead = 10f, Impact = 1.2f },
        new() { Id = "odrerir", Aff = 6, Element = "megin", Foe = "Goblin", Ahead = 6f },
        new() { Id = "ragnarok", Aff = 6, Element = "megin", Foe = "", Ahead = 0f, Impact = 2f },
        new() { Id = "muspell", Aff = 2, Element = "fire", Foe = "Troll", Ahead = 3f },
        new() { Id = "huginn", Aff = 3, Element = "megin", Foe = "Boar", Ahead = 30f, Impact = 2.4f },
        new() { Id = "bifrost", Aff = 2, Element = "megin", Foe = "", Ahead = 0f },
        new() { Id = "hulin", Aff = 5, Element = "megin", Foe = "Troll", Ahead = 8f },
        new() { Id = "seidr", Aff = 4, Element = "megin", Foe = "", Ahead = 0f },
        new() { Id = "gandr", Aff = 2, Element = "megin", Foe = "Boar", Ahead = 5f },
    };

    /// <summary>
    /// Tombstones that Run hid; its finally block reactivates and then empties this list.
    /// </summary>
    private static readonly List<GameObject> Graves = new();

    /// <summary>
    /// Set by Run and CastOnly before any reflection, so T resolves types against the assembly
    /// under test.
    /// </summary>
    private static Assembly _asm = null!;

    /// <summary>
    /// Affinity the Merge prefix reads; Become sets it, and each finally sets it back to the saved
    /// value and then to 0.
    /// </summary>
    private static int _want;

    /// <summary>
    /// Harmony instance holding the Merge prefix for one run; each finally unpatches it.
    /// </summary>
    private static Harmony? _omen;
    /// <summary>
    /// Running value written to the state's changes field; it starts 100 above the value read, and
    /// every write adds one.
    /// </summary>
    private static int _bump;

    /// <summary>
    /// Resolves a short type name inside the CysaRa.Lodge namespace of the given assembly, and
    /// gives null while _asm is unset.
    /// </summary>
    private static System.Type? T(string name) => _asm?.GetType("CysaRa.Lodge." + name);

    /// <summary>
    /// Calls a static method on a CysaRa.Lodge type by name, with the first match by argument types
    /// preferred over a match by name alone.
    /// </summary>
    private static object? Invoke(string type, string method, params object?[] args)
    {
        // match the argument types first, then fall back to any method of that name
        var mi = AccessTools.Method(T(type), method, args.Select(a => a?.GetType()).ToArray())
                 ?? AccessTools.Method(T(type), method);
        // A null argument contributes a null type to the lookup, which is why the by-name fallback
        // exists; throws when neither lookup finds a method.
        return mi == null ? throw new System.MissingMethodException(type, method) : mi.Invoke(null, args);
    }

    /// <summary>
    /// Harmony prefix on Validation.Merge: returning false skips the original, so Merge is skipped
    /// only while _want is 6 and runs normally otherwise.
    /// </summary>
    private static bool Merge() => _want != 6;

    /// <summary>
    /// Train, swear, and cast every sign in order, then restore the pilot's state.
    /// </summary>
    internal static IEnumerator Run(TestPilot t, Assembly asm)
    {
        _asm = asm;
        var p = PilotKit.Me;
        // The state object is read once here and written again in finally; aff and changes are
        // kept for the restore.
        var state = Invoke("Lodge", "State", p);
        int keptAff = Traverse.Create(state).Field("aff").GetValue<int>();
        int l = Traverse.Create(state).Field("changes").GetValue<int>();
        // remember the hud and the clock so both can be restored afterwards
        var hud = Hud.instance != null && Hud.instance.gameObject.activeSelf;
        var clock = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        // The prefix is only installed when Validation.Merge exists, but UnpatchSelf in finally
        // runs either way.
        _omen = new Harmony("cysara.pilot.meginsigs");
        var merge = AccessTools.Method(T("Validation"), "Merge");
        if (merge != null)
        {
            _omen.Patch(merge, prefix: new HarmonyMethod(typeof(PilotMeginSigs),
                nameof(Merge)));
        }

        // Example: with changes at 7, _bump becomes 107, the first Become writes 108, and each
        // later write goes one higher.
        _bump = l + 100;

        try
        {
            // Dress runs inside try so that the finally block restores the state even when it
            // throws.
            Dress(p);
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(false);
            if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(false);
            // tombstones near the pilot are hidden while the shots are taken
            foreach (var g in Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                // Only active tombstones within 40 m are hidden and recorded, so ones that were
                // already inactive are not turned on afterwards.
                if (g != null && g.gameObject.activeSelf && Vector3.Distance(g.transform.position, p.transform.position) < 40f)
                {
                    g.gameObject.SetActive(false);
                    Graves.Add(g.gameObject);
                }
            }
            // daylight, so the field is not a night, and the weather is cleared so a foreign
            // storm cannot arrive and throw particles across the scene mid-shot
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.64f;
                EnvMan.instance.SetForceEnvironment("Clear");
            }
            // Two seconds lets the equipped kit and forced environment settle before the first
            // cast.
            yield return new WaitForSeconds(2f);
            foreach (var one in All)
            {
                // Each signature becomes its own named check, so a failing one ends only its own
                // check and the loop moves on to the next entry.
                yield return t.Run(S, "real " + one.Id, c => Cast(c, one), 60f);
            }
        }
        finally
        {
            // Setting _want to the kept affinity first means the Merge prefix, still installed
            // here, behaves for that value while the restore is saved.
            _want = keptAff;
            Traverse.Create(state).Field("aff").SetValue(keptAff);
            // The restore write also bumps changes, so it carries a higher value than every write
            // made during the run.
            Traverse.Create(state).Field("changes").SetValue(_bump = _bump + 1);
            Invoke("Lodge", "SaveState", p);
            // Broadcast the restored value now.
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            var hello = AccessTools.Method(T("LodgeNet"), "SendHello");
            hello?.Invoke(null, new object?[hello.GetParameters().Length]);
            _want = 0;
            // The prefix comes off only after the restore is saved and broadcast.
            _omen.UnpatchSelf();
            if (Hud.instance != null) Hud.instance.gameObject.SetActive(hud);
            // The enemy HUD is switched on here rather than returned to its earlier state; the
            // player HUD uses the saved flag.
            if (EnemyHud.instance != null) EnemyHud.instance.gameObject.SetActive(true);
            foreach (var g in Graves) if (g != null) g.SetActive(true);
            Graves.Clear();
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = clock;
                EnvMan.instance.SetForceEnvironment("");
            }
        }
    }

    private static void Dress(Player p)
    {
        foreach (var prefab in Kit)
        {
            var item = PilotKit.Give(prefab, 1, 4);
            if (item != null) p.EquipItem(item);
        }
    }

    /// <summary>Train, swear, and cast one sign, leaving the body open for a check.</summary>
    internal static IEnumerator CastOnly(TestPilot.Check c, Assembly asm, string id,
        System.Func<Player, Character?, HashSet<int>, IEnumerator> watch)
    {
        // Unlike Run, this path does not dress the pilot, hide the HUD, tombstones or weather, or
        // take screenshots; the watcher decides what to check.
        _asm = asm;
        var sig = All.FirstOrDefault(s => s.Id == id);
        // An unknown id fails the check and stops before any state is read or patched.
        if (!c.Expect(sig != null, "no Megin signature " + id)) yield break;
        var p = PilotKit.Me;
        var state = Invoke("Lodge", "State", p);
        int keptAff = Traverse.Create(state).Field("aff").GetValue<int>();
        int l = Traverse.Create(state).Field("changes").GetValue<int>();
        _omen = new Harmony("cysara.pilot.meginsigs.one");
        var merge = AccessTools.Method(T("Validation"), "Merge");
        if (merge != null)
            _omen.Patch(merge, prefix: new HarmonyMethod(typeof(PilotMeginSigs), nameof(Merge)));
        _bump = l + 100;
        Character? foe = null;
        try
        {
            Frame(p);
            yield return Become(c, p, sig.Aff);
            yield return Swear(p, Def(sig.Id, sig.Element, sig.Oath));
            c.Put("approved", Approved());
            if (!c.Expect(Approved(), sig.Id + " was not approved")) yield break;
            foe = Foe(sig.Foe, sig.Ahead);
            yield return new WaitForSeconds(0.6f);
            Aim(p, foe != null && !foe.IsDead()
                ? foe.GetCenterPoint() : PilotKit.Ahead(Mathf.Max(6f, sig.Ahead)));
            // Instance IDs of every renderer that exists before the cast, so the watcher can tell
            // which renderers the cast created.
            var before = new HashSet<int>();
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                if (r != null) before.Add(r.GetInstanceID());
            bool cast = Fire(p);
            c.Put("cast", cast);
            if (!c.Expect(cast, sig.Id + " would not cast: " + Blocked())) yield break;
            // The watcher gets the pilot, the foe (null for rows without one) and the pre-cast
            // renderer IDs; finally still removes the foe and restores the state afterwards.
            yield return watch.Invoke(p, foe, before);
        }
        finally
        {
            _want = keptAff;
            Traverse.Create(state).Field("aff").SetValue(keptAff);
            Traverse.Create(state).Field("changes").SetValue(_bump = _bump + 1);
            Invoke("Lodge", "SaveState", p);
            // Broadcast the restored value now.
            Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
            var hello = AccessTools.Method(T("LodgeNet"), "SendHello");
            hello?.Invoke(null, new object?[hello.GetParameters().Length]);
            _want = 0;
            _omen.UnpatchSelf();
            if (foe != null) PilotKit.Remove(foe.gameObject);
        }
    }

    /// <summary>
    /// Writes the affinity directly into the state, bumps changes and saves; the one-frame yield
    /// lets the save take effect before Swear.
    /// </summary>
    private static IEnumerator Become(TestPilot.Check c, Player p, int aff)
    {
        // Record the exact value granted.
        _want = aff;
        var state = Invoke("Lodge", "State", p);
        Traverse.Create(state).Field("aff").SetValue(aff);
        Traverse.Create(state).Field("changes").SetValue(_bump = _bump + 1);
        Invoke("Lodge", "SaveState", p);
        yield return null;
    }

    /// <summary>
    /// Builds a PowerDef for slot 0 with trigger "key"; Approved, Fire and Blocked all use slot 0
    /// to match.
    /// </summary>
    private static object Def(string shape, string element, string oath)
    {
        var def = System.Activator.CreateInstance(T("PowerDef"))!;
        Traverse.Create(def).Field("slot").SetValue(0);
        Traverse.Create(def).Field("trigger").SetValue("key");
        Traverse.Create(def).Field("shape").SetValue(shape);
        Traverse.Create(def).Field("element").SetValue(element);
        // Only a non-empty oath is added, so in the table only nornahlutr gets an entry in oaths
        // ("lone"); the oaths list is assumed to exist already.
        if (oath.Length > 0) Traverse.Create(def).Field("oaths").GetValue<System.Collections.IList>()!.Add(oath);
        return def;
    }

    /// <summary>
    /// Saves a one-slot PowerSet and forces an immediate hello, the same way the finally blocks do.
    /// </summary>
    private static IEnumerator Swear(Player p, object def)
    {
        var set = System.Activator.CreateInstance(T("PowerSet"))!;
        Traverse.Create(set).Field("slots").GetValue<System.Collections.IList>()!.Add(def);
        Invoke("Lodge", "SavePowers", p, set);
        Traverse.Create(T("LodgeNet")).Field("_helloAt").SetValue(-10f);
        AccessTools.Method(T("LodgeNet"), "SendHello")?.Invoke(null,
            new object?[AccessTools.Method(T("LodgeNet"), "SendHello")!.GetParameters().Length]);
        // Polls every 0.25 s for up to 5 s (at most 20 waits) and ends without failing; the caller
        // checks Approved afterwards.
        for (float w = 0f; w < 5f && !Approved(); w += 0.25f) yield return new WaitForSeconds(0.25f);
    }

    /// <summary>
    /// Asks LodgeNet whether slot 0 is approved; it throws if the method is missing, because of the
    /// null-forgiving unbox.
    /// </summary>
    private static bool Approved() =>
        (bool)AccessTools.Method(T("LodgeNet"), "Approved")!.Invoke(null, new object?[] { 0 })!;

    /// <summary>
    /// Refill the megin meter, clear the cooldown and fire.
    /// </summary>
    private static bool Fire(Player p)
    {
        // Fills megin to MeginMax so every cast, including the second casts in solmani and
        // bifrost, starts with a full meter.
        var state = Invoke("Lodge", "State", p);
        Traverse.Create(state).Field("megin").SetValue(System.Convert.ToSingle(Invoke("Lodge", "MeginMax", p)));
        // A missing Cooldowns type or a throw from Clear is swallowed, so the cast is still
        // attempted.
        try { AccessTools.Method(T("Cooldowns"), "Clear")?.Invoke(null, new object?[] { p, 0 }); }
        catch (System.Exception) { }
        // Picks the Cast overload that takes a single int and returns its bool for slot 0.
        return (bool)AccessTools.Method(T("Caster"), "Cast", new[] { typeof(int) })!.Invoke(null, new object?[] { 0 })!;
    }

    /// <summary>
    /// Gives the caster's reason for refusing slot 0, or an empty string if the call fails, so
    /// failure messages may end with nothing after the colon.
    /// </summary>
    private static string Blocked()
    {
        try { return System.Convert.ToString(AccessTools.Method(T("Caster"), "Blocked")!.Invoke(null, new object?[] { 0 })); }
        catch (System.Exception) { return ""; }
    }

    /// <summary>
    /// Asks SigStatus whether a character carries the given mark number; Cast checks numbers 0 to 5
    /// on the pilot or the foe.
    /// </summary>
    private static bool HasSig(Character who, int what) =>
        (bool)AccessTools.Method(T("SigStatus"), "Has")!.Invoke(null, new object?[] { who, what })!;

    private static void Aim(Player p, Vector3 at)
    {
        // both the facing and the look are pointed along the shot
        PilotDev5.Face(p, at);
        // Direction from the eye, not the feet, so the pitch aims the look at the target point
        // itself.
        var dir = at - p.GetEyePoint();
        // Targets within 0.1 m of the eye (squared 0.01) leave the look unchanged, which avoids
        // normalising a near-zero vector.
        if (dir.sqrMagnitude > 0.01f)
        {
            p.SetLookDir(dir.normalized);
            float horiz = new Vector2(dir.x, dir.z).magnitude;
            // Pitch is minus the elevation angle; example: a target 2 m above the eye and 2 m away
            // horizontally gives atan2(2, 2) = 45, so m_lookPitch becomes -45. The horizontal
            // distance is held at 0.01 or more.
            Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Atan2(dir.y, Mathf.Max(0.01f, horiz)) * Mathf.Rad2Deg);
            p.SetMouseLook(Vector2.zero);
        }
    }

    /// <summary>A three-quarter third-person framing, turned 35 degrees off the target
    /// and pitched slightly down, with the camera pulled in close.</summary>
    internal static void ThreeQuarter(Player p, Vector3 target)
    {
        // Works on the flat direction only; when the target is within 0.1 m horizontally the
        // pilot's forward is used instead.
        var to = target - p.transform.position; to.y = 0f;
        var fwd = to.sqrMagnitude > 0.01f ? to.normalized : p.transform.forward;
        // Rotates the flat direction -35 degrees about the vertical axis, then sets y to -0.2
        // before normalising, which tilts the look slightly downward.
        var look = Quaternion.Euler(0f, -35f, 0f) * fwd;
        look.y = -0.2f;
        p.SetLookDir(look.normalized);
        Traverse.Create(p).Field("m_lookPitch").SetValue(12f);
        // keep the camera close
        if (GameCamera.instance != null)
        {
            Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(
                Mathf.Min(8f, GameCamera.instance.m_maxDistance));
        }
    }

    private static void Frame(Player p)
    {
        // far enough back to see the transformation, close enough to see the effect
        if (GameCamera.instance != null)
        {
            Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(
                Mathf.Min(7f, GameCamera.instance.m_maxDistance));
        }
        // God mode and full health keep the pilot alive through the casts; ragnarok turns god mode
        // off briefly and turns it back on.
        p.SetGodMode(true);
        p.SetHealth(p.GetMaxHealth());
    }

    /// <summary>The renderers near the pilot right now, on the pilot or not, by holder and effect.</summary>
    private static string NearFx(Player p)
    {
        // Groups the enabled renderers whose bounds centre lies within 4 m of the pilot's centre;
        // on the pilot itself only particle renderers count.
        var center = p.GetCenterPoint();
        var names = new Dictionary<string, int>();
        foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            var on = r != null && r.transform.IsChildOf(p.transform);
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (on && r is not ParticleSystemRenderer) continue;
            if (Vector3.Distance(r.bounds.center, center) > 4f) continue;
            // Key example: a mesh renderer with bounds size 1.23 under root R and parent P gives
            // "R/P/N(MeshRenderer 1.2)"; three identical keys join as "... x3", and groups are
            // separated by "; ".
            var key = (on ? "ON PLAYER " : "") + r.transform.root.name + "/"
                      + r.transform.parent?.name + "/" + r.name + "(" + r.GetType().Name
                      + " " + r.bounds.size.magnitude.ToString("0.0") + ")";
            names.TryGetValue(key, out int n);
            names[key] = n + 1;
        }
        return string.Join("; ", names.Select(kv => kv.Key + (kv.Value > 1 ? " x" + kv.Value : "")));
    }

    /// <summary>
    /// Number of map pins, or 0 when there is no minimap, so huginn and seidr can compare the count
    /// before and after a cast.
    /// </summary>
    private static int Pins()
    {
        var pins = Minimap.instance != null
            ? Traverse.Create(Minimap.instance).Field("m_pins").GetValue<System.Collections.IList>()
            : null;
        return pins == null ? 0 : pins.Count;
    }

    private static Character? Foe(string prefab, float ahead)
    {
        // An empty prefab gives no foe; the distance never drops below 2.5 m, though every foe row
        // in All uses 3 m or more.
        return prefab.Length == 0 ? null : PilotDev5.Foe(prefab, Mathf.Max(2.5f, ahead), 0f);
    }

    /// <summary>
    /// A single 99999-damage hit credited to the pilot, used to make the draugthraell foe a corpse
    /// before the cast.
    /// </summary>
    private static void Kill(Player p, Character who)
    {
        var hit = new HitData();
        hit.m_damage.m_damage = 99999f;
        hit.m_point = who.GetCenterPoint();
        hit.SetAttacker(p);
        who.Damage(hit);
    }

    /// <summary>
    /// Drives one signature through grant, approval, staging, cast, three screenshots and a check
    /// specific to that signature; the foe and any second foe are removed at the end.
    /// </summary>
    private static IEnumerator Cast(TestPilot.Check c, Sig sig)
    {
        var p = PilotKit.Me;
        Frame(p);
        yield return Become(c, p, sig.Aff);
        yield return Swear(p, Def(sig.Id, sig.Element, sig.Oath));
        c.Put("approved", Approved());
        if (!c.Expect(Approved(), sig.Id + " was not approved")) yield break;
        var foe = Foe(sig.Foe, sig.Ahead);
        Character? second = null;
        yield return new WaitForSeconds(0.6f);
        var start = p.transform.position;
        // Foe health and pin count are taken before the cast; the switch compares against them.
        var health = foe != null ? foe.GetHealth() : 0f;
        var pins = Pins();

        // what each sign leaves behind in the world, captured before it fires
        if (sig.Id == "draugthraell" && foe != null)
        {
            // a warrior only answers the dead, so the foe falls before the summons is cast
            Kill(p, foe);
            // After the kill the foe is dead, so aiming falls back to a point 6 m ahead (the
            // larger of 6 and Ahead 5).
            yield return new WaitForSeconds(1.5f);
        }
        if (sig.Id == "seidr")
        {
            // a buried chest near the pilot for the sign to find
            PilotKit.Spawn("TreasureChest_meadows", PilotKit.Ahead(6f, 2f));
            yield return new WaitForSeconds(0.5f);
        }
        if (sig.Id == "hulin" && foe != null)
        {
            // the foe hunts the pilot, so the helm has something to break off
            var ai = foe.GetComponent<MonsterAI>();
            if (ai != null) Traverse.Create(ai).Field("m_targetCreature").SetValue(p);
        }

        // hold the reticle on the foe while the cast is refused or accepted, as a player would
        bool aim() => Fire(p);
        Aim(p, foe != null && !foe.IsDead()
            ? foe.GetCenterPoint() : PilotKit.Ahead(Mathf.Max(6f, sig.Ahead)));
        // Failed cast: the foe is removed here, because the cleanup at the end of this method
        // would not be reached.
        bool cast = aim();
        c.Put("cast", cast);
        if (!c.Expect(cast, sig.Id + " would not cast: " + Blocked()))
        {
            if (foe != null) PilotKit.Remove(foe.gameObject);
            yield break;
        }
        // frame the shot three-quarter on the target
        var at = foe != null && !foe.IsDead()
            ? foe.transform.position : PilotKit.Ahead(Mathf.Max(6f, sig.Ahead));
        // For a live foe the framing uses its transform position, not its centre point, and the
        // camera is pulled to no more than 8 m.
        ThreeQuarter(p, at);
        yield return new WaitForSeconds(0.08f);
        yield return PilotDev5.Shot("meginshow_real_" + sig.Id + "_cast", c);
        c.Put("near_fx", TestPilot.Short(NearFx(p), 1500));
        yield return new WaitForSeconds(0.3f);
        // Screenshot timing for thorstak: cast at 0.08 s, travel 0.3 s later, impact 0.7 s after
        // that.
        yield return PilotDev5.Shot("meginshow_real_" + sig.Id + "_travel", c);
        yield return new WaitForSeconds(sig.Impact);
        yield return PilotDev5.Shot("meginshow_real_" + sig.Id + "_impact", c);

        // The Expect calls below record failures without stopping, so the wait and cleanup after
        // the switch still run.
        switch (sig.Id)
        {
            case "thorstak":
            case "thrigrip":
            case "villiveidr":
            case "nidhogg":
                // the effect travels and lands, and the foe answers
                yield return new WaitForSeconds(1.5f);
                c.Put("foe_health",
                    foe != null ? foe.GetHealth() + " of " + health : "none");
                // Passes when there is no foe, the foe is dead, or its health is below the
                // pre-cast value.
                c.Expect(foe == null || foe.IsDead() || foe.GetHealth() < health,
                    sig.Id + " did not hurt the foe");
                break;
            case "eldingarhamr":
            {
                // three short steps to the side
                c.Expect(HasSig(p, 0), "no lightning skin on the pilot");
                // Moves the pilot 0.8 m to its right three times, 0.2 s apart, 2.4 m in all.
                for (int step = 0; step < 3; step++)
                {
                    p.transform.position += p.transform.right * 0.8f;
                    yield return new WaitForSeconds(0.2f);
                }
                yield return PilotDev5.Shot("meginshow_real_eldingarhamr_dash", c);
                break;
            }
            case "gleipnir":
                c.Expect(foe != null && HasSig(foe, 3), "the foe is not bound");
                break;
            case "solmani":
            {
                // a second foe for the moon, aimed at before the second cast
                second = Foe(sig.Foe, sig.Ahead + 2f);
                yield return new WaitForSeconds(0.5f);
                if (second != null) Aim(p, second.GetCenterPoint());
                bool moon = Fire(p);
                c.Put("moon", moon);
                yield return new WaitForSeconds(1.5f);
                c.Put("burst_fx", TestPilot.Short(NearFx(p), 1500));
                yield return PilotDev5.Shot("meginshow_real_solmani_burst", c);
                c.Put("foe_health", foe != null ? foe.GetHealth() + " of " + health : "none");
                // Fails when the second cast was refused, even if the first foe was hurt.
                c.Expect(moon && (foe == null || foe.IsDead() || foe.GetHealth() < health),
                    "the sun and moon did not burst");
                break;
            }
            case "nornahlutr":
                // Looks for any inventory item whose custom data has the MPL_norn key.
                c.Expect(p.GetInventory().GetAllItems().Any(i =>
                    i.m_customData != null && i.m_customData.ContainsKey("MPL_norn")), "no conjured weapon in the bag");
                break;
            case "draugthraell":
            {
                var around = new List<Character>();
                // Searches 6 m around the point where the killed foe stood (start plus 5 m
                // forward) for a tamed non-player.
                Character.GetCharactersInRange(start + p.transform.forward * sig.Ahead, 6f, around);
                c.Expect(around.Any(x => x != null && x.IsTamed() && !x.IsPlayer()), "no thrall rose");
                break;
            }
            case "valkyrjudans":
                c.Expect(HasSig(p, 4), "no dance on the pilot");
                break;
            case "reykherr":
            {
                var around = new List<Character>();
                Character.GetCharactersInRange(PilotKit.Ahead(sig.Ahead), 8f, around);
                // Counts tamed non-players within 8 m of the point 10 m ahead; at least two are
                // required.
                int decoys = around.Count(x => x != null && x.IsTamed() && !x.IsPlayer());
                c.Put("decoys", decoys);
                c.Expect(decoys >= 2, "fewer than two smoke warriors");
                break;
            }
            case "odrerir":
                c.Expect(foe != null && foe.GetSEMan().GetStatusEffects().Count > 0,
                    "the foe was not drained");
                break;
            case "ragnarok":
            {
                // with god mode off, the toll shows in the pilot's health
                float before = p.GetHealth();
                // God mode is off for 2 s so a health drain can register; health and god mode are
                // restored afterwards.
                p.SetGodMode(false);
                yield return new WaitForSeconds(2f);
                c.Put("health", before + " to " + p.GetHealth());
                c.Expect(HasSig(p, 5) && p.GetHealth() < before, "Ragnarok did not drain health");
                p.SetHealth(p.GetMaxHealth());
                p.SetGodMode(true);
                break;
            }
            case "muspell":
                // the ember is given time to release on its own
                c.Expect(HasSig(p, 1), "no ember on the pilot");
                yield return new WaitForSeconds(8f);
                yield return PilotDev5.Shot("meginshow_real_muspell_release", c);
                c.Expect(foe == null || foe.IsDead() || foe.GetHealth() < health,
                    "the sun did not burst on the foe");
                break;
            case "huginn":
                // a pin of its own on the map
                c.Put("pins", Pins() - pins);
                // Passes only if the pin count has grown since the count taken before the cast.
                c.Expect(Pins() > pins, "the raven marked nothing");
                break;
            case "bifrost":
            {
                // move the pilot away, set aside what cannot be teleported, and cast again
                // to step back to where the sign was cast
                var inv = p.GetInventory();
                // Items that cannot be teleported are removed before the jump and added back after
                // the return cast.
                var heavy = inv.GetAllItems().Where(i => i != null && !i.m_shared.m_teleportable).ToList();
                foreach (var item in heavy) inv.RemoveItem(item);
                c.Put("set_aside", heavy.Count);
                // Moves the pilot 25 m along its facing, then waits 3 s before casting again from
                // there.
                p.TeleportTo(start + p.transform.forward * 25f, p.transform.rotation, false);
                yield return new WaitForSeconds(3f);
                bool back = Fire(p);
                c.Put("back", back + " " + Blocked() + " "
                    + System.Convert.ToString(AccessTools.Field(T("Shapes"), "Problem")?.GetValue(null)));
                foreach (var item in heavy) inv.AddItem(item);
                yield return new WaitForSeconds(3f);
                yield return PilotDev5.Shot("meginshow_real_bifrost_return", c);
                float gap = Vector3.Distance(p.transform.position, start);
                c.Put("gap", gap);
                // Passes when the second cast was accepted and the pilot ends up less than 4 m
                // from the original cast position.
                c.Expect(back && gap < 4f, "the step did not bring the pilot back");
                break;
            }
            case "hulin":
            {
                // the foe no longer hunts the pilot, and attacking breaks the helm
                var ai = foe != null ? foe.GetComponent<MonsterAI>() : null;
                var target = ai != null
                    ? Traverse.Create(ai).Field("m_targetCreature").GetValue<Character>() : null;
                // The foe must have a target other than the pilot (null counts) and the pilot must
                // carry mark 2.
                c.Expect(HasSig(p, 2) && target != p, "the foe still hunts the pilot");
                // An attack with no target; a second later mark 2 must be gone.
                p.StartAttack(null, false);
                yield return new WaitForSeconds(1f);
                c.Expect(!HasSig(p, 2), "attacking did not break the helm");
                break;
            }
            case "seidr":
                c.Put("pins", Pins() - pins);
                c.Expect(Pins() > pins, "no hidden chest was found");
                break;
            case "gandr":
                c.Expect(foe != null && foe.IsTamed(), "the creature was not bound");
                break;
        }
        // A last 1.5 s wait before the foes are removed.
        yield return new WaitForSeconds(1.5f);
        if (foe != null) PilotKit.Remove(foe.gameObject);
        if (second != null) PilotKit.Remove(second.gameObject);
    }
}
