/*
 * Implements two Fetter rules for a supporter legendary, plus the Harmony hooks that drive all
 * five Fetter rules on the local player. The first rule counts marks landed on enemies and, on
 * every Nth mark inside a rolling time window, strikes and pins everything around the last one.
 * The second spends health to spawn a tamed wolf and refunds that health when the wolf goes home.
 * Gelgja's patches on Player.Update, SetControls and Humanoid.StartAttack first check that the
 * local player holds a legendary carrying any Fetter rule, then call Tick, Bite/Well or Loose.
 * Static Handless and Until block the player's own healing while the wolf is out, and Running lets
 * the hooks send the wolf home on death or when the staff is put away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace CysaRa.Content
{
    /// <summary>Thviti Hides in the Rock. Several marks in quick succession, then one bright hit driven down under the last.</summary>
    internal sealed class ThvitiAnchor
    {
        /// <summary>
        /// Marks needed in one unbroken run; Land treats any value below 2 as 2.
        /// </summary>
        internal int Chain = 4;
        internal float Window = 6f;
        internal float Radius = 4.5f;
        /// <summary>
        /// Fraction of the rolled weapon damage, split evenly between blunt and poison: 0.7 gives
        /// 0.35 of a roll to each.
        /// </summary>
        internal float Share = 0.7f;
        internal float Push = 40f;
        internal float Stagger = 3f;
        internal string Hold = "Immobilized";
        internal string Look = "vfx_bjorn_groundslam";
        internal string Sound = "sfx_staff_elder_root_hit";
        /// <summary>
        /// Marks in the current run, and the time after which the run counts as broken.
        /// </summary>
        private int _count;
        private float _until;

        /// <summary>
        /// Clears any run in progress and returns the suffix for the item description; Chain 4
        /// reads "every 4th mark".
        /// </summary>
        internal string Forge()
        {
            Forget();
            return ", every " + Chain.ToString(CultureInfo.InvariantCulture) + "th mark driven down onto Thviti";
        }
        internal void Forget() { _count = 0; _until = 0f; }

        /// <summary>One mark landed on an enemy. The run has to be unbroken; close it, strike there.</summary>
        internal void Land(Player player, ItemDrop.ItemData item, Character who, Vector3 at)
        {
            if (player == null || item == null || who == null || who.IsDead()) { return; }
            // Each mark pushes the deadline Window seconds ahead, so the run only breaks on a gap.
            // With Window 6, marks at t=0, 5 and 10 form one run; a fourth mark at t=17 starts
            // over at 1.
            if (Time.time > _until) { _count = 0; }
            _until = Time.time + Window;
            _count++;
            // With Chain 4 the first three marks return here and the fourth triggers the strike.
            if (_count < Mathf.Max(2, Chain)) { return; }
            // The counter is reset before the strike so that an exception further down cannot
            // leave the run stuck at the threshold.
            _count = 0;
            // The blast is centred on the ground below the marked enemy's current position.
            Vector3 ground = LegendKit.Ground(who.transform.position);
            LegendFx.Show(Look, ground, Quaternion.identity, LegendFx.Big(0.8f, 1.2f), 5f, FxNear.Ground);
            OdinsTwinBlades.Show(Sound, ground);
            HitData.DamageTypes load = new HitData.DamageTypes();
            load.m_blunt = LegendKit.Roll(player, item, Share * 0.5f);
            load.m_poison = LegendKit.Roll(player, item, Share * 0.5f);
            List<Character> struck = new List<Character>(12);
            // Around fills struck with characters within Radius, scaled by the item's Reach
            // growth; the list is cleared of nothing beforehand, so it must start empty.
            OdinsTwinBlades.Around(player, ground, Radius * LegendGrowth.Reach(item), struck);
            foreach (Character there in struck)
            {
                JarlPowers.Strike(player, item, there, load, Push, Stagger, Vector3.zero);
                // Bosses still take the damage, push and stagger, but never receive the hold
                // status.
                if (!there.IsBoss()) { OdinsTwinBlades.Ail(there, Hold); }
            }
            LegendKit.Say(player, "legend_gelgja_thviti");
            Plugin.Detail("Supporter legendaries: Thviti held " + struck.Count.ToString() + " where they stood.", "D:\\MPSpill\\wt\\integ-1121c\\mod\\CysaRa.Content\\Gelgja.cs", 403);
            // The echo is keyed to the enemy that closed the run, not to those struck.
            LegendEcho.Stacked(player, item, SupporterLegendaries.Of(item), who, 1f);
        }
        internal string Describe(ItemDrop.ItemData item)
        {
            // Passes four values to the localised text: Chain, the window rounded to whole
            // seconds, the grown radius rounded, and Might times Share rounded.
            return Loc.T("legend_power_gelgja_thviti", new object[] { Chain.ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Window).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(LegendKit.Might(item) * Share).ToString(CultureInfo.InvariantCulture) });
        }
    }

    /// <summary>Loose the Wolf. A hold on the form key with a full bar brings a tamed wolf up for a while, paid for in health that comes back when it goes home.</summary>
    internal sealed class LooseTheWolf
    {
        /// <summary>
        /// Seconds the form key must be held before the hold counts.
        /// </summary>
        internal float Hold = 0.7f;
        /// <summary>
        /// Fraction of max health paid to loose the wolf: 0.35 of 200 is a toll of 70.
        /// </summary>
        internal float Toll = 0.35f;
        internal float Lasts = 45f;
        /// <summary>
        /// GrownLasts and GrownHealth apply only once LegendGrowth.Grown reaches 0.999.
        /// </summary>
        internal float GrownLasts = 60f;
        internal float Health = 900f;
        internal float GrownHealth = 1400f;
        internal float Size = 2.3f;
        internal float Share = 1.1f;
        internal float Reach = 3.5f;
        internal string Wolf = "Wolf_spiritcaller";
        internal string Rise = "fx_summon_troll";
        internal string Howl = "sfx_fenring_howl";
        internal string Bind = "fx_gdking_rootspawn";
        internal string Bound = "sfx_staff_elder_root_hit";
        /// <summary>
        /// Registered wolf prefab from Gelgja.Build; it stays null when the base creature is
        /// missing, and Slip then refuses.
        /// </summary>
        internal GameObject Made;
        /// <summary>
        /// _out is the live wolf, _home is its return time, _paid is the toll to refund, _pressed
        /// is the hold time and _tried is set once this hold has acted.
        /// </summary>
        private Character _out;
        private float _home;
        private float _paid;
        private float _pressed;
        private bool _tried;

        /// <summary>
        /// True only while a spawned wolf exists and is alive.
        /// </summary>
        internal bool Loosed { get { return _out != null && !_out.IsDead(); } }

        /// <summary>
        /// Returns an empty suffix when no prefab could be built, so the power is not advertised on
        /// the item.
        /// </summary>
        internal string Forge(Legend legend)
        {
            Forget();
            Made = Gelgja.Build(legend, this);
            return Made == null ? "" : ", and a full bar held on the legend key slips the fetter for " + Mathf.RoundToInt(Lasts).ToString(CultureInfo.InvariantCulture) + " s";
        }
        /// <summary>
        /// Also clears Gelgja's shared Handless and Running flags, so forgetting any wolf rule
        /// releases the withheld healing.
        /// </summary>
        internal void Forget()
        {
            _out = null;
            _home = 0f;
            _paid = 0f;
            _pressed = 0f;
            _tried = false;
            Gelgja.Handless = false;
            Gelgja.Running = null;
        }
        private float Span(ItemDrop.ItemData item) { return LegendGrowth.Grown(item) >= 0.999f ? GrownLasts : Lasts; }
        internal float Hide(ItemDrop.ItemData item) { return LegendGrowth.Grown(item) >= 0.999f ? GrownHealth : Health; }

        /// <summary>Sends the wolf home when its time is up or it died, and slips or calls it back on a long enough hold of the form key.</summary>
        internal void Tick(Player player, ItemDrop.ItemData item, Legend legend, bool held)
        {
            if (player == null || item == null) { return; }
            // Three cases send the wolf home quietly: time is up, the wolf died, or healing is
            // still withheld with no wolf out.
            if (Loosed && Time.time >= _home) { Home(player, true); }
            else if (_out != null && _out.IsDead()) { Home(player, true); }
            else if (Gelgja.Handless && _out == null) { Home(player, true); }
            // Releasing the key resets the hold, so each press can act at most once.
            if (!held) { _pressed = 0f; _tried = false; return; }
            // Time spent busy does not count toward the hold.
            if (_tried || LegendKit.Busy(player)) { return; }
            _pressed += Time.deltaTime;
            if (_pressed < Hold) { return; }
            _tried = true;
            // A full hold while the wolf is out calls it back early, with the louder message.
            if (Loosed) { Home(player, false); return; }
            if (!LegendCharge.Ready) { Plugin.Detail("Supporter legendaries: Gelgja felt the form key held to the end, but " + LegendHold.Bar() + ", so the wolf stays bound.", "D:\\MPSpill\\wt\\integ-1121c\\mod\\CysaRa.Content\\Gelgja.cs", 529); return; }
            bool said = Slip(player, item, legend);
            LegendHold.Loosed("Gelgja", said);
            // The charge bar is spent only when the wolf actually rose.
            if (said) { LegendCharge.Spend(); }
        }
        private bool Slip(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (Made == null) { return false; }
            // The toll never drops below 1 health.
            float toll = Mathf.Max(1f, player.GetMaxHealth() * Toll);
            // The player needs more than 1.15 times the toll: with max 200 and toll 70, health
            // must exceed 80.5, or nothing happens.
            if (player.GetHealth() <= toll * 1.15f) { LegendKit.Shout(player, "legend_gelgja_wolf_weak", new object[] { Mathf.RoundToInt(toll) }); return false; }
            Vector3 facing = JarlPowers.Flat(player.GetAimDir(player.GetCenterPoint()), player.transform.forward);
            Vector3 ground = LegendKit.Ground(player.transform.position + facing * Reach);
            Character body = Gelgja.Rise(Made, player, ground, facing, Hide(item));
            if (body == null) { LegendKit.Say(player, "legend_gelgja_wolf_gone"); return false; }
            // State is recorded only after a body exists, so a failed spawn costs no health.
            _out = body;
            _home = Time.time + Span(item);
            _paid = toll;
            Gelgja.Handless = true;
            // Until is set ten seconds past the planned return as a backstop; Home clears it
            // earlier through Let.
            Gelgja.Until = _home + 10f;
            Gelgja.Running = this;
            // Health is floored at 1, so the toll alone cannot kill.
            player.SetHealth(Mathf.Max(1f, player.GetHealth() - toll));
            LegendFx.Show(Rise, ground, Quaternion.LookRotation(facing), LegendFx.Big(0.9f, 1.4f), 5f, FxNear.Ground);
            OdinsTwinBlades.Show(Howl, ground);
            LegendKit.Shout(player, "legend_gelgja_wolf_loosed", new object[] { Mathf.RoundToInt(toll), Mathf.RoundToInt(Span(item)) });
            Plugin.Detail("Supporter legendaries: the fetter slipped, Fenrir is out for " + Mathf.RoundToInt(Span(item)).ToString() + " s at a price of " + Mathf.RoundToInt(toll).ToString() + " health.", "D:\\MPSpill\\wt\\integ-1121c\\mod\\CysaRa.Content\\Gelgja.cs", 570);
            return true;
        }
        internal void Home(Player player, bool quiet)
        {
            // The wolf and toll are taken and the fields cleared first, so a second call finds
            // nothing and refunds nothing.
            Character body = _out;
            float paid = _paid;
            _out = null;
            _paid = 0f;
            _home = 0f;
            // Let must come before Heal: the Heal prefix blocks the local player's healing while
            // Handless is set, which would swallow the refund.
            Gelgja.Let();
            Gelgja.Running = null;
            if (body != null)
            {
                Vector3 at = body.transform.position;
                Gelgja.Dismiss(body);
                LegendFx.Show(Bind, at, Quaternion.identity, LegendFx.Big(0.8f, 1.2f), 4f, FxNear.Ground);
                OdinsTwinBlades.Show(Bound, at);
            }
            // No refund when the caller passes null or the player is dead; the hooks pass null on
            // death, so the toll is lost then.
            if (player == null || player.IsDead() || paid <= 0f) { return; }
            player.Heal(paid, false);
            // A quiet return uses Say and an early recall uses Shout, both showing the refunded
            // amount.
            if (quiet) { LegendKit.Say(player, "legend_gelgja_wolf_bound", new object[] { Mathf.RoundToInt(paid) }); }
            else { LegendKit.Shout(player, "legend_gelgja_wolf_home", new object[] { Mathf.RoundToInt(paid) }); }
        }
        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // The toll is shown as a whole percent: 0.35 reads 35.
            return Loc.T("legend_power_gelgja_wolf", new object[] { Mathf.RoundToInt(Span(item)).ToString(CultureInfo.InvariantCulture), Mathf.RoundToInt(Toll * 100f).ToString(CultureInfo.InvariantCulture) });
        }
    }

    /// <summary>Gelgja. The hooks that read the held legendary's Fetter rules, and the state the wolf shares with them.</summary>
    [HarmonyPatch]
    internal static class Gelgja
    {
        internal const string SpitTail = "_Van";
        /// <summary>
        /// Name under which the cloned wolf prefab is registered and later looked up.
        /// </summary>
        internal const string WolfName = "MP_Legend_Fenrir";
        /// <summary>
        /// Seconds between the unsummon RPC and destroying the wolf's object.
        /// </summary>
        private const float Stale = 2.5f;
        /// <summary>
        /// Handless blocks local healing until Until; Running is the rule whose wolf is out.
        /// </summary>
        internal static bool Handless;
        internal static LooseTheWolf Running;
        internal static float Until;
        /// <summary>
        /// Ensures the missing-creature warning is logged only once.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Alt-key hold time and whether a tap is waiting to bite on release, shared across frames
        /// by Reading.
        /// </summary>
        private static float _pressed;
        private static bool _pending;

        /// <summary>
        /// Fetches the state object a rule attached to this legend under the given key.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class { return LegendLibrary.StateOf<T>(legend, name); }
        /// <summary>
        /// True only for the local player holding a weapon whose legend carries at least one of the
        /// five Fetter rules; the out values are set even when it returns false.
        /// </summary>
        private static bool Mine(Player player, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;
            if (player == null || player != Player.m_localPlayer) { return false; }
            held = player.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            if (legend == null || held.m_shared == null) { return false; }
            return Power<VansFlow>(legend, "vans_flow") != null || Power<GaggedJaws>(legend, "gagged_jaws") != null || Power<LyngviMire>(legend, "lyngvi_mire") != null || Power<ThvitiAnchor>(legend, "thviti_anchor") != null || Power<LooseTheWolf>(legend, "loose_the_wolf") != null;
        }
        /// <summary>
        /// Entry point for landed marks; any failure is logged rather than allowed to break the
        /// hit.
        /// </summary>
        internal static void Anchor(Player player, ItemDrop.ItemData item, Legend legend, Character who, Vector3 at)
        {
            if (legend == null) { return; }
            try
            {
                ThvitiAnchor thviti = Power<ThvitiAnchor>(legend, "thviti_anchor");
                if (thviti != null) { thviti.Land(player, item, who, at); }
            }
            catch (Exception e) { LegendKit.Warn("Thviti did not hold", e); }
        }

        /// <summary>
        /// The wolf prefab is cloned once per session and reused afterwards. The clone is scaled by
        /// Size, given the rule's base health and the Players faction, and its AI gets alert and
        /// view ranges of at least 45, a chase distance of 0 and no fleeing.
        /// </summary>
        internal static GameObject Build(Legend legend, LooseTheWolf rule)
        {
            GameObject existing = PrefabManager.Instance.GetPrefab(WolfName);
            if (existing != null) { return existing; }
            GameObject source = LegendKit.Prefab(rule.Wolf);
            if (source == null || source.GetComponent<Character>() == null)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Supporter legendaries: the game has no " + rule.Wolf + " to shape Fenrir from, so the fetter holds. Everything else is unaffected."); }
                return null;
            }
            existing = PrefabManager.Instance.CreateClonedPrefab(WolfName, source);
            if (existing == null) { return null; }
            existing.transform.localScale = source.transform.localScale * rule.Size;
            Character body = existing.GetComponent<Character>();
            if (body != null)
            {
                body.m_name = Loc.Token("legend_gelgja_fenrir_name");
                // Base value on the prefab; Rise sets each spawn's health from the
                // growth-dependent figure.
                body.m_health = rule.Health;
                body.m_faction = Character.Faction.Players;
            }
            MonsterAI seek = existing.GetComponent<MonsterAI>();
            if (seek != null)
            {
                seek.m_alertRange = Mathf.Max(seek.m_alertRange, 45f);
                seek.m_viewRange = Mathf.Max(seek.m_viewRange, 45f);
                seek.m_maxChaseDistance = 0f;
                seek.m_attackPlayerObjects = true;
                seek.m_fleeIfLowHealth = 0f;
                seek.m_fleeIfHurtWhenTargetCantBeReached = false;
            }
            LegendKit.Paint(existing, legend.HaloColour, 1.6f, 0f);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(existing, false));
            Plugin.Log.LogInfo("Supporter legendaries: Fenrir is shaped from " + rule.Wolf + " at " + rule.Size.ToString("0.00", CultureInfo.InvariantCulture) + " of its frame.");
            return existing;
        }
        internal static Character Rise(GameObject prefab, Player player, Vector3 at, Vector3 facing, float health)
        {
            if (prefab == null || player == null) { return null; }
            // The facing is flattened, with world forward as the fallback, so the wolf never
            // spawns tilted.
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(JarlPowers.Flat(facing, Vector3.forward)));
            if (made == null) { return null; }
            Character body = made.GetComponent<Character>();
            // A spawn without a Character is destroyed at once, so no stray object remains.
            if (body == null) { UnityEngine.Object.Destroy(made); return null; }
            ZNetView net = made.GetComponent<ZNetView>();
            // The network object is marked non-persistent so it is not saved with the world.
            if (net != null && net.IsValid()) { net.GetZDO().Persistent = false; }
            Draugadrottinn.Bind(body, player);
            body.SetMaxHealth(health);
            body.SetHealth(health);
            Tameable tame = made.GetComponent<Tameable>();
            // Issues the tame command for the player with the message flag off.
            if (tame != null) { tame.Command(player, false); }
            return body;
        }
        /// <summary>
        /// Asks every client to unsummon, then destroys the object after Stale seconds; dead wolves
        /// are left alone.
        /// </summary>
        internal static void Dismiss(Character body)
        {
            if (body == null || body.IsDead()) { return; }
            ZNetView net = body.GetComponent<ZNetView>();
            if (net != null && net.IsValid()) { net.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon"); }
            Supporters.Run(Gone(body));
        }
        /// <summary>
        /// Skips the destroy if the object vanished during the wait or the network scene is gone.
        /// </summary>
        private static IEnumerator Gone(Character body)
        {
            yield return new WaitForSeconds(Stale);
            if (body == null) { yield break; }
            ZNetView net = body.GetComponent<ZNetView>();
            if (net != null && net.IsValid() && ZNetScene.instance != null) { ZNetScene.instance.Destroy(body.gameObject); }
        }
        internal static void Let() { Handless = false; Until = 0f; }

        /// <summary>Each frame: lets withheld healing go once its window is over, sends the wolf home when the staff is no longer held, and reads the form key.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void Keeping(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) { return; }
            // Expiry is checked before anything else, so withheld healing is released even when
            // the staff is not held. An Until of 0 or less releases it immediately.
            if (Handless && (Until <= 0f || Time.time > Until)) { Let(); }
            try
            {
                if (__instance.IsDead() || __instance.InIntro() || !Mine(__instance, out ItemDrop.ItemData held, out Legend legend))
                {
                    // A dead player is passed as null, so the toll is not refunded.
                    if (Running != null) { Running.Home(__instance.IsDead() ? null : __instance, true); }
                    if (Handless) { Let(); }
                    return;
                }
                LooseTheWolf fetter = Power<LooseTheWolf>(legend, "loose_the_wolf");
                // LegendHold.Key reports whether the form key is down this frame.
                if (fetter != null) { fetter.Tick(__instance, held, legend, LegendHold.Key()); }
            }
            catch (Exception unfixable) { LegendKit.Warn("the fetter could not be read", unfixable); }
        }

        /// <summary>Takes over the alt key: a tap bites with the jaws when released, a long enough hold wells up the mire.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "SetControls")]
        private static void Reading(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !Mine(__instance, out ItemDrop.ItemData held, out Legend legend)) { return; }
            GaggedJaws jaws = Power<GaggedJaws>(legend, "gagged_jaws");
            LyngviMire mire = Power<LyngviMire>(legend, "lyngvi_mire");
            if (jaws == null && mire == null) { return; }
            // The alt input is captured and then cleared, so the game never starts its own
            // secondary attack while jaws or mire are present.
            bool onAlt = secondaryAttack || secondaryAttackHold;
            secondaryAttack = false;
            secondaryAttackHold = false;
            if (__instance.IsDead() || __instance.InAttack() || __instance.InDodge() || __instance.IsStaggering() || __instance.IsAttached() || __instance.IsSwimming() || __instance.IsTeleporting() || LegendKit.Busy(__instance))
            {
                // Blocked states drop any tap or hold in progress.
                _pressed = 0f;
                _pending = false;
                return;
            }
            try
            {
                if (onAlt)
                {
                    // The first frame of a press arms a pending bite.
                    if (!_pending && _pressed <= 0f) { _pending = true; }
                    _pressed += Time.deltaTime;
                    // Crossing mire.Hold fires the mire and disarms the bite. With Hold 0.5,
                    // releasing at 0.3 s bites, while holding to 0.6 s wells the mire and the
                    // release does nothing. Without a mire, a long hold still bites on release.
                    if (_pending && mire != null && _pressed >= mire.Hold)
                    {
                        _pending = false;
                        mire.Well(__instance, held);
                    }
                    return;
                }
                if (_pending)
                {
                    _pending = false;
                    if (jaws != null) { jaws.Bite(__instance, held, legend); }
                }
                _pressed = 0f;
            }
            catch (Exception unfixable)
            {
                _pending = false;
                _pressed = 0f;
                LegendKit.Warn("the jaws stayed shut", unfixable);
            }
        }

        /// <summary>Throws the water each time a primary attack starts.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Cast(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only successful primary attacks throw water.
            if (!__result || secondaryAttack) { return; }
            Player player = __instance as Player;
            if (!Mine(player, out ItemDrop.ItemData held, out Legend legend)) { return; }
            try
            {
                VansFlow flow = Power<VansFlow>(legend, "vans_flow");
                if (flow != null) { flow.Loose(player, held, legend); }
            }
            catch (Exception unfixable) { LegendKit.Warn("the river Van did not run", unfixable); }
        }

        /// <summary>While the wolf is out, the player's own healing is held back until the window ends.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Heal", new[] { typeof(float), typeof(bool) })]
        private static bool Withheld(Character __instance)
        {
            // Returning false skips the game's Heal; only the local player is affected.
            if (!Handless || __instance == null || __instance != Player.m_localPlayer) { return true; }
            // Inside the window healing is dropped; the first heal after it ends clears the flags
            // and goes through.
            if (Until > 0f && Time.time <= Until) { return false; }
            Let();
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
        private static void Fallen(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer) { return; }
            // The wolf is sent home with no player, so the toll is not refunded on death.
            if (Running != null) { Running.Home(null, true); }
            Let();
        }
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            // Only the shared heal flags are cleared here; the wolf is not sent home.
            if (__instance != null && __instance == Player.m_localPlayer) { Let(); }
        }
    }
}
