/*
 * Keeps a charge count for the local player that fills while a supporter legendary is carried,
 * draws it as a bar over the HUD, and releases the finisher once the bar is full. Hits reach the
 * count through FillOnHit, a Harmony postfix on Character.Damage, and blocks reach it through
 * FillOnBlock. Both go through Bump, which applies a power part scale and keeps the fraction it
 * drops, and then through Raise, which caps the count at the carried legendary's full. Tick runs
 * every legendary's own tick with timing laps, then shows and paints the bar and adds up how long
 * the draw is held; it reads Time.deltaTime, so it expects one call per frame. Paint caches what
 * it last drew and touches the widgets only when that changes, and LegendCast, LegendBar and
 * LegendGrow only hold settings.
 */
using System;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using JetBrains.Annotations;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// <summary>
///     The charge bar a supporter legendary fills while it is carried, drawn over the HUD, and the full-bar finisher
///     it releases.
/// </summary>
[HarmonyPatch]
internal static class LegendCharge
{
    /// <summary>
    /// Full count used by FullOf when the legendary is null or has no Bar settings.
    /// </summary>
    internal const int Full = 12;

    /// <summary>
    /// Suffix that marks a test copy; Own strips it to fall back to the source legendary's
    /// phrasing.
    /// </summary>
    private const string TestTail = "_test";
    /// <summary>
    /// Seconds the draw must stay full before the finisher is released; Tick adds frame time to
    /// _drawn and compares it with this.
    /// </summary>
    private const float HoldFor = 1.1f;
    /// <summary>
    /// Width of the root and of the black back; the fill can span at most BarWide - 4 because it is
    /// inset 2 on each side.
    /// </summary>
    private const float BarWide = 190f;
    private const float BarTall = 12f;
    /// <summary>
    /// The label is wider than the bar, so long phrasing wraps less and spreads past both bar
    /// edges, centred.
    /// </summary>
    private const float WordWide = 380f;

    /// <summary>
    /// One count shared by every legendary, so switching legendaries keeps it and the new one's
    /// full decides whether it counts as full: 10 held, then a legendary with a full of 8, makes
    /// Filled true at once.
    /// </summary>
    private static int _held;
    /// <summary>
    /// Seconds the draw has stayed full; set back to 0 whenever the draw drops, the player dies, or
    /// nothing is carried.
    /// </summary>
    private static float _drawn;
    /// <summary>
    /// Latches after one release attempt, so a held draw tries only once even when neither the
    /// storm nor a cast fires; it clears when the draw drops.
    /// </summary>
    private static bool _called;
    private static GameObject _root;
    private static RectTransform _rect;
    private static Image _fill;
    private static Text _word;

    // The last value painted, so the bar is set only when the answer changes. Legend has no Equals, so it is compared
    // by reference.
    private static Legend _painted;
    /// <summary>
    /// -1 never equals a real count, so the first Paint always draws.
    /// </summary>
    private static int _paintedHeld = -1;
    private static string _paintedLanguage;

    /// <summary>
    /// -1 never equals a real stage or growth version, so the first Paint always draws.
    /// </summary>
    private static int _paintedStage = -1;
    private static int _paintedGrowth = -1;

    /// <summary>
    /// Fraction left over by scaled fills, carried from one Bump to the next so that small scales
    /// still add up to whole points.
    /// </summary>
    private static float _owed;

    /// <summary>
    /// Null until Build has made the root, and again if Unity has destroyed it.
    /// </summary>
    internal static RectTransform LayoutRect => _root != null ? _rect : null;

    internal static int Held => _held;

    /// <summary>
    /// Needs both a full bar and the finisher earned on the item that is charging, which falls back
    /// to the wielded weapon.
    /// </summary>
    internal static bool Ready => Filled && LegendGrowth.FinisherEarned(Charged(Player.m_localPlayer));

    internal static Legend Charging => Carrying(Player.m_localPlayer, out ItemDrop.ItemData _);

    /// <summary>
    /// Uses the item Carrying found, or the wielded weapon when Carrying set none, even if that
    /// weapon is not a legendary.
    /// </summary>
    internal static ItemDrop.ItemData Charged(Player player)
    {
        Carrying(player, out ItemDrop.ItemData item);
        return item ?? Wielded(player);
    }

    internal static bool Filled => _held >= FullOf(Carrying(Player.m_localPlayer, out ItemDrop.ItemData _));

    internal static int FullNow => FullOf(Carrying(Player.m_localPlayer, out ItemDrop.ItemData _));

    /// <summary>
    /// Console helper that sets the count straight to full. It skips the part scale and Raise, and
    /// shows the ready word even when the finisher is not yet earned, which Raise would not.
    /// </summary>
    internal static string FillHeld()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return Loc.T("legend_fill_none");

        Legend legend = Carrying(player, out ItemDrop.ItemData _);
        if (legend == null) return Loc.T("legend_fill_none");

        int full = FullOf(legend);
        _held = full;
        Plugin.Detail($"Supporter legendaries: the console filled the bar of {legend.Prefab} to {full}.");

        player.Message(MessageHud.MessageType.Center, Loc.T(ReadyWord(legend)));
        return Loc.T("legend_fill_done", SupporterLegendaries.NameOf(legend), full);
    }

    /// <summary>
    /// Clears the count and the draw time only; _called and _owed keep their values.
    /// </summary>
    internal static void Spend()
    {
        _held = 0;
        _drawn = 0f;
    }

    /// <summary>
    /// A null legendary or one without Bar gets the 12 default.
    /// </summary>
    private static int FullOf(Legend legend) => legend is { Bar: not null } ? legend.Bar.Full : Full;

    // The legendary a player is holding: in the hand, still flying on a return throw, or a legendary shield in the
    // off hand.
    private static Legend Carrying(Player player, out ItemDrop.ItemData item)
    {
        item = Wielded(player);
        if (item != null && SupporterLegendaries.Of(item.m_shared) is { } legend
            && (legend.Rain != null || legend.Form != null || legend.Bar != null || legend.Throw != null)) return legend;

        if (LegendThrow.Holding(player) is { } thrown)
        {
            // While the throw is out the hand may be empty, so the flying item stands in for it
            // when there is one.
            item = ReturningThrow.Flying(player) ?? item;
            return thrown;
        }

        if (LegendCasts.Shield(player) is { } guard
            && SupporterLegendaries.Of(guard.m_shared) is { Bar: not null } secondary)
        {
            item = guard;
            return secondary;
        }

        // Cleared so callers never receive the wielded weapon when no legendary was found.
        item = null;
        return null;
    }

    /// <summary>
    /// Outside entry for fills; it goes through the part scale, unlike FillAny.
    /// </summary>
    internal static void Fill(Player player, Legend legend, int by)
    {
        if (player == null || legend == null || by <= 0) return;
        Bump(player, legend, by);
    }

    private static ItemDrop.ItemData Wielded(Player player) =>
        player != null ? player.GetCurrentWeapon() : null;

    // A legendary's own phrasing: its id's key, or for a test copy the source's key, or null when neither exists.
    internal static string Own(Legend legend, string tail)
    {
        string key = "legend_" + legend.Id + tail;
        if (Loc.Has("English", key)) return key;

        if (legend.Id.EndsWith(TestTail, StringComparison.Ordinal))
        {
            string original = "legend_" + legend.Id.Substring(0, legend.Id.Length - TestTail.Length) + tail;
            return Loc.Has("English", original) ? original : null;
        }

        return null;
    }

    /// <summary>
    /// Falls back to the shared key when the legendary is null or has no phrasing of its own.
    /// </summary>
    internal static string Key(Legend legend, string tail, string shared) =>
        (legend == null ? null : Own(legend, tail)) ?? shared;

    /// <summary>
    /// The first match wins: own key, throw, next-block release, then the storm word. The keyless
    /// storm word is chosen when there is no Form and no hold-key release, and a null Bar also
    /// passes the "is not" test, so a legendary with neither gets "legend_storm_ready".
    /// </summary>
    private static string ReadyWord(Legend legend) =>
        Own(legend, "_bar_ready") is { } own ? own
        : legend.Throw != null ? Key(legend, "_throw_ready", "legend_throw_ready")
        : legend.Bar is { Release: "next_block" } ? "legend_bar_ready_block"
        : legend.Form is null && legend.Bar is not { Release: LegendBar.HoldKey } ? "legend_storm_ready"
        : "legend_storm_ready_key";

    /// <summary>
    /// Only the local player fills the bar. This calls Raise directly, so there is no part scale
    /// and _owed is left untouched.
    /// </summary>
    internal static void FillAny(Player player, int by)
    {
        if (player == null || player != Player.m_localPlayer || by <= 0) return;
        Legend legend = Carrying(player, out ItemDrop.ItemData _);
        if (legend != null) Raise(player, legend, by);
    }

    /// <summary>
    /// The scale comes from the wielded weapon, not from the legendary passed in. At scale 0.5 one
    /// point gives owed 0.5, which floors to 0 and returns; the next gives 1.0, which floors to 1
    /// with 0 left. At 1.5 the first point gives 1 with 0.5 owed, and the second gives 2.
    /// </summary>
    private static void Bump(Player player, Legend legend, int by)
    {
        float partScale = CysaRa.Api.PowerApi.PartScale(player, Wielded(player), "bar");
        // At a scale of about 1 the count passes through unchanged and _owed is not touched.
        if (!Mathf.Approximately(partScale, 1f))
        {
            float owed = by * partScale + _owed;
            by = Mathf.FloorToInt(owed);
            _owed = owed - by;
            if (by <= 0) return;
        }

        Raise(player, legend, by);
    }

    private static void Raise(Player player, Legend legend, int by)
    {
        int full = FullOf(legend);
        // An already full bar ignores further fills, so the ready message cannot repeat.
        if (_held >= full) return;

        _held = Mathf.Min(full, _held + by);

        // The message appears only on the fill that reaches full. If the finisher is not earned
        // then, no message follows later either, because full bars return early.
        if (_held == full && LegendGrowth.FinisherEarned(Charged(player)))
            player.Message(MessageHud.MessageType.Center, Loc.T(ReadyWord(legend)));
    }

    [UsedImplicitly]
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static void FillOnHit(Character __instance, HitData hit)
    {
        Player local = Player.m_localPlayer;
        if (__instance == null || hit == null || __instance.IsPlayer() || local == null
            || ReturningThrow.Striking || ZeroBow.Quiet || Thrymludr.Quiet || StormgrinderPowers.Striking > 0)
            return;

        if (!GameAccess.ByLocal(hit, local)) return;

        ItemDrop.ItemData weapon = Wielded(local);
        Vector3 hitAt;

        // The API hit and kill triggers run for any weapon, before the check for a legendary.
        if (CysaRa.Api.MidgardApi.Active)
        {
            hitAt = __instance.GetCenterPoint();
            CysaRa.Api.PowerApi.RaiseTriggered(local, weapon, "hit", __instance, hitAt);
            // Height of the centre above the transform, added back onto the position the kill
            // callback receives.
            float rise = hitAt.y - __instance.transform.position.y;
            LegendSlain.When(__instance, "api", (who, at) =>
                CysaRa.Api.PowerApi.RaiseTriggered(local, weapon, "kill", who, at + Vector3.up * rise));
        }

        // Only hits that carry a skill reach the vault armour.
        if (hit.m_skill != Skills.SkillType.None) VaultWorn.Struck(local, __instance);

        Legend held = weapon == null ? null : SupporterLegendaries.Of(weapon.m_shared);
        ItemDrop.ItemData guardItem = LegendCasts.Shield(local);
        Legend guarding = guardItem == null ? null : SupporterLegendaries.Of(guardItem.m_shared);

        if (held == null && guarding == null) return;

        // With health already at or below zero the kill effects run now; otherwise they are left
        // to LegendSlain.When, which has them run if the victim dies later.
        bool dying = __instance.GetHealth() <= 0f;
        hitAt = __instance.GetCenterPoint();

        // Each item is passed only when it is a legendary, and null otherwise.
        if (__instance.IsBoss())
        {
            LegendWaking.Struck(local, held != null ? weapon : null, __instance);
            LegendWaking.Struck(local, guarding != null ? guardItem : null, __instance);
        }

        if (dying) Slain(local, weapon, held, guardItem, guarding, __instance, hitAt);
        else
        {
            float rise = hitAt.y - __instance.transform.position.y;
            LegendSlain.When(__instance, "charge", (who, feet) =>
                Slain(local, weapon, held, guardItem, guarding, who, feet + Vector3.up * rise));
        }

        if (held != null)
        {
            BranetraManabogi.Struck(local, weapon, held, __instance, hit);
            LegendCasts.Fire(local, weapon, held, "hit", __instance, hitAt);
            LegendEcho.Struck(local, weapon, held, __instance, hit);

            // Rain needs its chance roll to pass and the waking gate with 4 to open.
            if (held.Rain != null && held.Rain.Chance > 0f && UnityEngine.Random.value < held.Rain.Chance
                && LegendWaking.Opens(weapon, 4))
                LegendPowers.Rainfall(local, held, __instance.transform.position, held.Rain.Shafts, held.Rain.Radius);
        }

        // The casts above fire before the bar is counted.
        Legend charging = Carrying(local, out ItemDrop.ItemData _);
        // Carrying is read again and can differ from the hand legendary, for example a thrown
        // legendary or a barred shield, and some powers mark their hits so they add no charge.
        if (charging == null || ChannelBeam.Busy || MagicGloves.Quiet || PellerelVeinTearer.Quiet || WeltetiaWayfinder.Quiet)
            return;

        // A bar filled by blocks or parries gets nothing from hits, and a melee bar ignores ranged
        // hits. A legendary without Bar fills on every hit.
        if (charging.Bar != null && (charging.Bar.Fill != "hit" || (charging.Bar.Melee && hit.m_ranged))) return;

        Bump(local, charging, 1);
    }

    /// <summary>
    /// Growth and kill casts run separately for the hand legendary and for the off-hand one,
    /// whichever are present.
    /// </summary>
    private static void Slain(Player local, ItemDrop.ItemData weapon, Legend held, ItemDrop.ItemData shield,
        Legend guard, Character victim, Vector3 at)
    {
        if (held != null)
        {
            LegendGrowth.Feed(local, weapon, victim);
            LegendCasts.Fire(local, weapon, held, "kill", victim, at);
        }

        if (guard != null)
        {
            LegendGrowth.Feed(local, shield, victim);
            LegendCasts.Fire(local, shield, guard, "kill", victim, at);
        }
    }

    // Called whenever a legendary off-hand blocks: a block fills a block bar by one (a parry by two), and a parry bar
    // fills only on a parry.
    internal static void FillOnBlock(Player player, Legend legend, bool parried)
    {
        if (player == null || legend?.Bar == null) return;

        if (legend.Bar.Fill == "block") Bump(player, legend, parried ? 2 : 1);
        else if (legend.Bar.Fill == "parry" && parried) Bump(player, legend, 1);
    }

    /// <summary>
    /// Returns true only when the bar releases on the next block, is full, and the finisher is
    /// earned; in that case the bar is already spent and the message shown.
    /// </summary>
    internal static bool ReleaseOnBlock(Player player, ItemDrop.ItemData item, Legend legend)
    {
        if (player == null || legend?.Bar is not { Release: LegendBar.NextBlock } || _held < FullOf(legend)
            || !LegendGrowth.FinisherEarned(item))
            return false;

        Spend();
        player.Message(MessageHud.MessageType.Center, Loc.T("legend_bar_loosed_block"));
        return true;
    }

    /// <summary>
    /// Each legendary ticks first, timed lap by lap, and then the bar is shown, painted and checked
    /// for release.
    /// </summary>
    internal static void Tick()
    {
        // Lap skips measuring when the mark is 0, so a zero from Timing.Begin turns off every lap
        // that follows.
        long mark = Timing.Begin();
        LegendFx.Tick();
        mark = Lap(mark, "LegendCharge (effects that run out)");
        LegendThrow.Tick();
        mark = Lap(mark, "LegendCharge (the thrown legendaries)");
        ZeroTwinAxes.Tick();
        mark = Lap(mark, "LegendCharge (Ember and Rime)");
        OdinsRavenPair.Tick();
        mark = Lap(mark, "LegendCharge (the ravens)");
        ZeroBow.Tick();
        mark = Lap(mark, "LegendCharge (the Winter Yew)");
        Thrymludr.Tick();
        mark = Lap(mark, "LegendCharge (Thrymludr)");
        Tyrfing.Tick();
        mark = Lap(mark, "LegendCharge (Tyrfing)");
        Laevateinn.Tick();
        mark = Lap(mark, "LegendCharge (Laevateinn)");
        Vegtamr.Tick();
        mark = Lap(mark, "LegendCharge (Vegtamr)");
        Skofnung.Tick();
        mark = Lap(mark, "LegendCharge (Skofnung)");
        Solvefen.Tick();
        mark = Lap(mark, "LegendCharge (Solvefen)");
        Hnikarr.Tick();
        mark = Lap(mark, "LegendCharge (Hnikarr)");
        Ridill.Tick();
        mark = Lap(mark, "LegendCharge (Ridill)");
        Naegling.Tick();
        mark = Lap(mark, "LegendCharge (Naegling)");
        LegendStates.Tick();
        mark = Lap(mark, "LegendCharge (the legend states)");
        Mistilteinn.Tick();
        mark = Lap(mark, "LegendCharge (Mistilteinn)");
        Dainsleif.Tick();
        mark = Lap(mark, "LegendCharge (Dainsleif)");
        Angurvadall.Tick();
        mark = Lap(mark, "LegendCharge (Angurvadall)");
        Biflindi.Tick();
        mark = Lap(mark, "LegendCharge (Biflindi)");
        Thrudhendr.Tick();
        mark = Lap(mark, "LegendCharge (Thrudhendr)");
        Hlautvid.Tick();
        mark = Lap(mark, "LegendCharge (Hlautvid)");
        Naudfjotrar.Tick();
        mark = Lap(mark, "LegendCharge (Naudfjotrar)");
        Nornahjol.Tick();
        mark = Lap(mark, "LegendCharge (the Norns' wheel)");
        AllarixHrodvitnir.Tick();
        mark = Lap(mark, "LegendCharge (Hrodvitnir)");
        DraririoValgaldr.Tick();
        mark = Lap(mark, "LegendCharge (Valgaldr)");
        PellerelVeinTearer.Tick();
        mark = Lap(mark, "LegendCharge (Vein Tearer)");
        WeltetiaWayfinder.Tick();
        mark = Lap(mark, "LegendCharge (Wayfinder)");
        AllarixUlfhednar.Tick();
        mark = Lap(mark, "LegendCharge (the Ulfhednar set)");
        OdinsAlfodr.Tick();
        OdinsGungnirName.Tick();
        OdinsGungnirGifts.Tick();
        mark = Lap(mark, "LegendCharge (the Alfodr set)");
        DalrotiaSkollHati.Tick();
        mark = Lap(mark, "LegendCharge (the Skoll and Hati set)");
        ZalrerexJardvordr.Tick();
        mark = Lap(mark, "LegendCharge (the Jardvordr set)");
        JacksDrekarbrynja.Tick();
        mark = Lap(mark, "LegendCharge (the Drekarbrynja set)");
        VaultWorn.Tick();
        mark = Lap(mark, "LegendCharge (vault armour powers)");
        LandeTor.Tick();
        mark = Lap(mark, "LegendCharge (the Jardgeirr)");
        Dalretor.Tick();
        DalretorSet.Tick();
        mark = Lap(mark, "LegendCharge (Dalretor)");
        Telroria.Tick();
        TelroriaSet.Tick();
        mark = Lap(mark, "LegendCharge (Telroria)");
        WolfMoon.Tick();
        LegendEcho.Tick();
        LegendFlourish.Tick();
        mark = Lap(mark, "LegendCharge (the Wolf Moon kit)");
        BranetraManabogi.Tick();
        BowSecondary.Tick();
        mark = Lap(mark, "LegendCharge (Manabogi and the bow secondary)");
        MelbelioSparkleguard.Tick();
        MelbelioSassbreaker.Tick();
        mark = Lap(mark, "LegendCharge (the Sparkleguard and Sassbreaker)");
        AdminRegalia.Tick();
        AdminRegaliaLook.Tick();
        mark = Lap(mark, "LegendCharge (the admin regalia)");
        StormgrinderThor.Tick();
        mark = Lap(mark, "LegendCharge (Stormgrinder)");
        LegendWaking.Tick();
        mark = Lap(mark, "LegendCharge (awakening)");
        LegendTest.Tick();
        mark = Lap(mark, "LegendCharge (test copies)");
        LegendGlow.Tick();
        Lap(mark, "LegendCharge (the glow of growing legendaries)");

        // Death or the intro hides the bar and clears the draw state; the count itself is kept.
        Player player = Player.m_localPlayer;
        if (player != null && (player.IsDead() || player.InIntro()))
        {
            _drawn = 0f;
            _called = false;
            Show(false);
            return;
        }

        Legend held = Carrying(player, out ItemDrop.ItemData item);
        if (held == null || player == null)
        {
            _drawn = 0f;
            _called = false;
            Show(false);
            return;
        }

        Show(true);
        Paint(held);

        // The 0.999 threshold below treats a draw that is just under full as full.
        float draw = player.GetAttackDrawPercentage();

        // Anything but a bow counts as fully drawn while its hold key is down.
        if (draw < 0.999f && item != null
                          && !LegendEnergy.IsBow(item.m_shared) && LegendHold.Key())
            draw = 1f;

        if (draw >= 0.999f)
        {
            _drawn += Time.deltaTime;
        }
        else
        {
            _drawn = 0f;
            _called = false;
        }

        // Only rain legendaries and bars set to hold_draw release by drawing; other bars release
        // by key or on the next block.
        bool loosed = held.Rain != null || held.Bar is { Release: LegendBar.HoldDraw };

        // Needs the latch clear, HoldFor seconds of full draw, a full bar for this legendary, and
        // the finisher earned on the item.
        if (!_called && _drawn >= HoldFor && _held >= FullOf(held) && loosed
            && LegendGrowth.FinisherEarned(item))
        {
            _called = true;

            // The storm is tried only for legendaries with Rain.
            bool stormCalled = held.Rain != null && LegendPowers.CallTheStorm(player, held);

            // A full_bar cast fires if either the legendary or the worn vault armour has one.
            bool fired = LegendCasts.Has(held, "full_bar") || VaultWorn.Has(player, "full_bar");
            if (fired)
                LegendCasts.Fire(player, item, held, "full_bar", null, Vector3.zero);

            // The count resets only if the storm or a cast actually fired. Otherwise the bar stays
            // full and the latch waits for the draw to drop.
            if (stormCalled || fired)
            {
                if (CysaRa.Api.MidgardApi.Active)
                    CysaRa.Api.PowerApi.RaiseTriggered(player, item, "full_bar", null, Vector3.zero);

                _held = 0;
                _drawn = 0f;
                LegendFlourish.Fired(held);
                LegendHold.Loosed(held.Prefab, true);
                player.Message(MessageHud.MessageType.Center, Loc.T("legend_storm_called"));
            }
        }
    }

    /// <summary>
    /// Returns a fresh timestamp, so each lap measures only the tick before it.
    /// </summary>
    private static long Lap(long at, string name)
    {
        if (at == 0) return 0;
        Timing.Check(at, name);
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Hides the bar when it is not wanted, when the game is headless, or when the HUD is hidden.
    /// The widgets are built only the first time the bar is shown.
    /// </summary>
    private static void Show(bool want)
    {
        if (!want || Hud.instance == null || GUIManager.IsHeadless() || Hud.IsUserHidden())
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            return;
        }

        if (_root == null) Build();
        if (_root != null && !_root.activeSelf) _root.SetActive(true);
    }

    /// <summary>
    /// The root sits at the bottom centre of the HUD, 176 up, 28 tall; the back fills its lowest 12
    /// and the label sits 14 up. The painted values are reset so the new widgets get drawn.
    /// </summary>
    private static void Build()
    {
        GUIManager gui = GUIManager.Instance;
        if (gui == null || Hud.instance.m_rootObject == null) return;

        // Clearing the cached legendary and count is enough to make the next Paint redraw.
        _painted = null;
        _paintedHeld = -1;

        _root = new GameObject("MP_LegendCharge", typeof(RectTransform));
        _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);

        _rect = _root.GetComponent<RectTransform>();
        _rect.anchorMin = new Vector2(0.5f, 0f);
        _rect.anchorMax = new Vector2(0.5f, 0f);
        _rect.pivot = new Vector2(0.5f, 0f);
        _rect.anchoredPosition = new Vector2(0f, 176f);
        _rect.sizeDelta = new Vector2(BarWide, 28f);

        GameObject back = new GameObject("back", typeof(RectTransform), typeof(Image));
        back.transform.SetParent(_root.transform, false);
        RectTransform backRect = back.GetComponent<RectTransform>();
        backRect.anchorMin = new Vector2(0f, 0f);
        backRect.anchorMax = new Vector2(1f, 0f);
        backRect.pivot = new Vector2(0.5f, 0f);
        backRect.offsetMin = new Vector2(0f, 0f);
        backRect.offsetMax = new Vector2(0f, BarTall);
        Image backImage = back.GetComponent<Image>();
        backImage.color = new Color(0f, 0f, 0f, 0.55f);

        GameObject fillBar = new GameObject("fill", typeof(RectTransform), typeof(Image));
        fillBar.transform.SetParent(back.transform, false);
        RectTransform fillRect = fillBar.GetComponent<RectTransform>();
        fillRect.anchorMin = new Vector2(0f, 0f);
        fillRect.anchorMax = new Vector2(0f, 1f);
        fillRect.pivot = new Vector2(0f, 0.5f);
        // Inset 2 on the left, top and bottom; both anchors sit at x 0, so Paint sets the width
        // through sizeDelta.
        fillRect.offsetMin = new Vector2(2f, 2f);
        fillRect.offsetMax = new Vector2(2f, -2f);
        _fill = fillBar.GetComponent<Image>();
        _fill.color = new Color(0.35f, 0.72f, 1f, 0.95f);

        _word = gui.CreateText("", _root.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0f, 14f), gui.AveriaSerifBold, 13, gui.ValheimBeige, true,
            Color.black, BarWide, 16f, false).GetComponent<Text>();
        RectTransform wordRect = _word.rectTransform;
        wordRect.pivot = new Vector2(0.5f, 0f);
        wordRect.anchoredPosition = new Vector2(0f, 14f);
        wordRect.sizeDelta = new Vector2(WordWide, 16f);
        _word.alignment = TextAnchor.LowerCenter;
        _word.horizontalOverflow = HorizontalWrapMode.Wrap;
        _word.verticalOverflow = VerticalWrapMode.Overflow;
    }

    /// <summary>
    /// Returns at once until Build has made the fill.
    /// </summary>
    private static void Paint(Legend legend)
    {
        if (_fill == null) return;

        // The bar repaints only when the legendary, the count, the language, the stage or the growth change.
        string language = Loc.Current();
        int stage = LegendWaking.Level(Charged(Player.m_localPlayer));
        if (ReferenceEquals(legend, _painted) && _held == _paintedHeld && language == _paintedLanguage
            && stage == _paintedStage && LegendGrowth.Version == _paintedGrowth) return;
        _paintedGrowth = LegendGrowth.Version;
        _painted = legend;
        _paintedHeld = _held;
        _paintedLanguage = language;
        _paintedStage = stage;

        int full = FullOf(legend);
        bool filled = _held >= full;
        // With 9 of a full 12 the fraction is 0.75, giving a width of 186 × 0.75 = 139.5; counts
        // above full are clamped to 1.
        float fillFraction = Mathf.Clamp01(_held / (float)full);
        RectTransform fillRect = _fill.rectTransform;
        fillRect.sizeDelta = new Vector2((BarWide - 4f) * fillFraction, fillRect.sizeDelta.y);
        _fill.color = filled
            ? new Color(1f, 0.92f, 0.55f, 1f)
            : new Color(0.35f, 0.72f, 1f, 0.95f);

        if (_word != null)
        {
            // The label is empty while the bar fills. When full it shows the reason the finisher
            // is not yet earned, then the legendary's own hold phrasing, then the next-block,
            // throw, keyed or plain hold word.
            string hold = filled ? Own(legend, "_bar_hold") : null;
            ItemDrop.ItemData carried = Charged(Player.m_localPlayer);
            if (!filled) _word.text = "";
            else if (!LegendGrowth.FinisherEarned(carried)) _word.text = LegendWaking.FinisherWhy(carried);
            else if (hold != null) _word.text = Loc.T(hold);
            else if (legend.Bar is { Release: "next_block" }) _word.text = Loc.T("legend_bar_hold_block");
            else
            {
                bool keyed = legend.Form != null || legend.Bar is { Release: LegendBar.HoldKey };
                bool thrown = legend.Throw != null;
                _word.text = Loc.T(thrown ? Key(legend, "_throw_hold", "legend_throw_hold")
                    : keyed ? "legend_storm_hold_key" : "legend_storm_hold");
            }
        }
    }
}

internal sealed class LegendCast
{
    /// <summary>
    /// Fields without initial values start at zero, null or false.
    /// </summary>
    internal float Flat;
    internal float Spread;
    internal float Range;
    internal float Radius;
    internal float BaseRadius;
    internal float Push;
    internal float Cooldown;                // seconds
    internal string TextKey;
    internal string LabelKey;
    internal string Label;
    internal float ReadyAt;
    internal int Counter;
    internal float Amount;
    internal float Share;
    internal SE_Stats Buff;
    internal float Shake;
    internal float Mark;
    internal GameObject Shot;

    internal string Trigger = "swing";
    internal string Prefab = "";
    internal float Damage = 0.3f;
    internal string Element = "weapon";
    internal int Count = 1;
    internal float Speed = 30f;
    internal float Scale = 1f;
    /// <summary>
    /// -1 starts the grown radius as unset.
    /// </summary>
    internal float GrownRadius = -1f;
    internal float BaseScale = 1f;
    /// <summary>
    /// -1 starts the grown scale as unset.
    /// </summary>
    internal float GrownScale = -1f;
    internal string Aim = "aim";
    internal int Every = 1;
    internal float Chance = 1f;
    internal float Stagger = 1f;
    /// <summary>
    /// -1 starts the delay as unset.
    /// </summary>
    internal float Delay = -1f;
    internal float Ahead = 1f;
    internal float Height = 18f;
    internal Color Tint = Color.clear;
    internal string Action = "cast";
    internal string Status = "";
    internal float Lasts = 10f;

    internal string[] Looks = Array.Empty<string>();

    internal float LookScale = 1f;
}

internal sealed class LegendBar
{
    /// <summary>
    /// The Fill values FillOnHit and FillOnBlock compare against; any other value fills from
    /// nothing.
    /// </summary>
    internal const string ByHit = "hit";
    internal const string ByBlock = "block";
    internal const string ByParry = "parry";
    /// <summary>
    /// The Release values: hold_draw releases in Tick, next_block in ReleaseOnBlock, and hold_key
    /// changes the phrasing in ReadyWord and Paint.
    /// </summary>
    internal const string HoldDraw = "hold_draw";
    internal const string HoldKey = "hold_key";
    internal const string NextBlock = "next_block";

    /// <summary>
    /// When set, ranged hits do not fill a hit bar.
    /// </summary>
    internal bool Melee;
    internal bool KeyCasts;
    internal string Fill = "hit";
    /// <summary>
    /// Read by FullOf in place of LegendCharge.Full.
    /// </summary>
    internal int Full = 12;
    internal string Release = "";
}

internal sealed class LegendGrow
{
    internal bool Block;
    internal int Kills = 200;
    internal float Floor = 0.55f;
}
