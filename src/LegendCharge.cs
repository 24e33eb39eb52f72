using System;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using CysaRa.Api;

namespace CysaRa.Content
{
    /// <summary>
    /// A stain left on something a legendary struck: when it is destroyed before it runs out, a
    /// tinted lightning burst plays where it was, with a ring and a boom when it was wide and worn
    /// or loud.
    /// </summary>
    internal sealed class LegendStain : MonoBehaviour
    {
        internal const string Look = "fx_lightningweapon_hit";
        internal Color Tone;
        internal float Until;
        internal bool Worn;
        internal bool Loud;
        internal float Wide;

        private void OnDestroy()
        {
            // No burst when the stain has no tint, has run out, or is going away with the scene
            // rather than being destroyed in play.
            if (Tone.a <= 0f || Time.time >= Until || ZNetScene.instance == null || !gameObject.scene.isLoaded)
            {
                return;
            }
            // The ring and boom need both a wide stain (2 or more) and a worn or loud one.
            bool big = (Worn || Loud) && Wide >= 2f;
            float scale = big ? LegendFx.Big(0.8f * Size, 1.4f * Size) : LegendFx.Big(0.6f * Size, 0.9f * Size);
            GameObject burst = Worn
                ? LegendFx.Worn(Look, transform.position, Quaternion.identity, scale, 2f, FxNear.Push)
                : LegendFx.Show(Look, transform.position, Quaternion.identity, scale, 2f, FxNear.Push);
            if (burst != null)
            {
                LegendKit.Drench(burst, Tone, 1.6f, false);
            }
            FxBurst.Calm(burst, 1.5f, 0.75f, 1f);
            if (big)
            {
                LegendFlourish.Circle("fx_DvergerMage_Nova_ring", transform.position, Wide * 0.6f, LegendFx.Big(0.9f, 1.3f),
                    Tone, 1.6f, Wide, Mathf.Clamp(Mathf.RoundToInt(Wide), 4, LegendFx.Many(5, 8)));
                LegendFlourish.Boom(transform.position, Wide, Tone);
            }
        }

        /// <summary>
        /// Multiplies the burst sizes; at 1 a plain burst scales between 0.6 and 0.9.
        /// </summary>
        internal float Size = 1f;
    }

    /// <summary>
    /// The charge bar that opens a supporter legendary's powers. Strikes fill a weapon's bar, blocks
    /// or parries a shield's; when it is full, a held attack calls the legendary's finisher.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendCharge
    {
        /// <summary>What a bar asks by default, in strikes.</summary>
        internal const int Full = 12;

        /// <summary>The suffix a proving copy carries.</summary>
        private const string TestTail = "_test";

        private static int _held;

        // How long the attack has been drawn
        private static float _drawn;
        private static bool _called;

        // Whether the hand held no supporter legendary on the previous frame
        private static bool _idle;
        private static long _idleFrames;

        // How long a full draw must be held before the finisher is called
        private const float HoldFor = 1.1f;

        // The bar: a grey strip, the fill inside it, and the word above it
        private static GameObject _root;
        private static RectTransform _rect;
        private static Image _fill;
        private static Text _word;
        private const float BarWide = 190f;
        private const float BarTall = 12f;

        private const float WordWide = 380f;

        private static Legend _painted;
        private static string _paintedLanguage;

        internal static RectTransform LayoutRect => _root != null ? _rect : null;

        /// <summary>What has been struck since the last firing.</summary>
        internal static int Held => _held;

        /// <summary>Whether the bar is full and the finisher it opens has been earned.</summary>
        internal static bool Ready => Filled && LegendGrowth.FinisherEarned(Charged(Player.m_localPlayer));

        /// <summary>Which legendary is charging now — the one in hand, a thrown one, or a shield with a bar.</summary>
        internal static Legend Charging => Carrying(Player.m_localPlayer, out _);

        /// <summary>The item whose bar is charging, else the wielded one.</summary>
        internal static ItemDrop.ItemData Charged(Player player)
        {
            Carrying(player, out ItemDrop.ItemData carried);
            return carried ?? Wielded(player);
        }

        internal static bool Filled => _held >= FullOf(Carrying(Player.m_localPlayer, out _));
        internal static int FullNow => FullOf(Carrying(Player.m_localPlayer, out _));

        /// <summary>The console's fill: sets the bar of what is charging to full.</summary>
        internal static string FillHeld()
        {
            var player = Player.m_localPlayer;
            if (player == null) return Loc.T("legend_fill_none");
            Legend legend = Carrying(player, out _);
            if (legend == null) return Loc.T("legend_fill_none");
            int full = FullOf(legend);
            _held = full;
            Plugin.Detail($"Supporter legendaries: the console filled the bar of {legend.Prefab} to {full}.");
            player.Message(MessageHud.MessageType.Center, Loc.T(ReadyWord(legend)));
            return Loc.T("legend_fill_done", SupporterLegendaries.NameOf(legend), full);
        }

        internal static void Spend()
        {
            _held = 0;
            _drawn = 0f;
        }

        private static int FullOf(Legend legend) => legend != null && legend.Bar != null
            ? legend.Bar.Full : Full;

        /// <summary>
        /// Order decides which legendary owns the bar: one in hand with a storm, form, bar or throw
        /// first, then one in flight, then a shield that has a bar of its own.
        /// </summary>
        private static Legend Carrying(Player player, out ItemDrop.ItemData item)
        {
            item = Wielded(player);
            Legend held = item == null ? null : SupporterLegendaries.Of(item.m_shared);
            if (held != null && (held.Rain != null || held.Form != null || held.Bar != null || held.Throw != null))
            {
                return held;
            }
            Legend thrown = LegendThrow.Holding(player);
            if (thrown != null)
            {
                // While thrown, the flying copy is the item, falling back to what is wielded when
                // none is found.
                item = ReturningThrow.Flying(player) ?? item;
                return thrown;
            }
            // A shield with a bar of its own
            ItemDrop.ItemData shield = LegendCasts.Shield(player);
            Legend guarded = shield == null ? null : SupporterLegendaries.Of(shield.m_shared);
            if (guarded?.Bar != null)
            {
                item = shield;
                return guarded;
            }
            // Nothing charging clears the out item too, so callers never see a wielded item paired
            // with no legendary.
            item = null;
            return null;
        }

        /// <summary>Fills the bar by a count from outside a melee strike.</summary>
        internal static void Fill(Player player, Legend legend, int by)
        {
            if (player == null || legend == null || by <= 0) return;
            Bump(player, legend, by);
        }

        private static ItemDrop.ItemData Wielded(Player player) =>
            player != null ? player.GetCurrentWeapon() : null;

        /// <summary>
        /// The legendary's own key for a tail ("legend_" plus Id plus tail) when the English set
        /// carries it; a _test copy looks up its base's.
        /// </summary>
        internal static string Own(Legend legend, string tail)
        {
            // A _test copy first tries its own key, then its base's; the key is returned only when
            // the English set has it.
            string own = $"legend_{legend.Id}{tail}";
            if (Loc.Has("English", own))
            {
                return own;
            }
            if (legend.Id.EndsWith(TestTail, StringComparison.Ordinal))
            {
                // The tail is cut by its length, so an Id ending "_test" maps to the Id before it.
                string @base = $"legend_{legend.Id.Substring(0, legend.Id.Length - TestTail.Length)}{tail}";
                return Loc.Has("English", @base) ? @base : null;
            }
            return null;
        }

        /// <summary>The legendary's own key for a tail, else the shared one.</summary>
        internal static string Key(Legend legend, string tail, string shared) =>
            (legend == null ? null : Own(legend, tail)) ?? shared;

        // The word shown when the bar fills
        private static string ReadyWord(Legend legend)
        {
            string own = Own(legend, "_bar_ready");
            if (own != null) return own;
            if (legend.Throw != null) return Key(legend, "_throw_ready", "legend_throw_ready");
            if (legend.Bar != null && legend.Bar.Release == LegendBar.NextBlock)
            {
                return "legend_bar_ready_block";
            }
            return legend.Form == null && (legend.Bar == null || legend.Bar.Release != LegendBar.HoldKey)
                ? "legend_storm_ready"
                : "legend_storm_ready_key";
        }

        /// <summary>A console count, added to what is charging when it's a legendary.</summary>
        internal static void FillAny(Player player, int by)
        {
            if (player == null || player != Player.m_localPlayer || by <= 0) return;
            Legend legend = Carrying(player, out _);
            if (legend != null)
            {
                Raise(player, legend, by);
            }
        }

        /// <summary>Fills the bar, scaled by the bar part's factor; the fraction left over carries on.</summary>
        private static void Bump(Player player, Legend legend, int by)
        {
            float factor = PowerApi.PartScale(player, Wielded(player), "bar");
            if (!Mathf.Approximately(factor, 1f))
            {
                // The leftover fraction is kept in _owed so small factors still fill over time: by
                // 1 at factor 0.4 gives 0 then 0 then 1, owed 0.2 after the third strike.
                float scaled = by * factor + _owed;
                by = Mathf.FloorToInt(scaled);
                _owed = scaled - by;
                // A scaled strike that rounds down to nothing fills nothing but keeps its fraction
                // for the next.
                if (by <= 0) return;
            }
            Raise(player, legend, by);
        }
        /// <summary>
        /// Shared by every legendary, so a fraction owed on one carries over to the next one
        /// charged.
        /// </summary>
        private static float _owed;

        private static void Raise(Player player, Legend legend, int by)
        {
            int full = FullOf(legend);
            // A full bar stays full and shows the ready word once; further fills are dropped
            // rather than banked.
            if (_held >= full)
            {
                return;
            }
            // Capped at full, so an oversized count never leaves more than the bar asks.
            _held = Mathf.Min(full, _held + by);
            // The ready word only shows on the fill that reaches full, and only when the finisher
            // has been earned.
            if (_held == full && LegendGrowth.FinisherEarned(Charged(player)))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(ReadyWord(legend)));
            }
        }

        /// <summary>
        /// A hit by the local player on a monster: raises the api's hit and kill states, fires the
        /// legendary's casts, and fills the bar.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void FillOnHit(Character __instance, HitData hit)
        {
            var local = Player.m_localPlayer;
            if (__instance == null || hit == null || __instance.IsPlayer() || local == null) return;
            // A legendary's own follow-up strikes don't count
            if (ReturningThrow.Striking || ZeroBow.Quiet || Thrymludr.Quiet
                || StormgrinderPowers.Striking > 0) return;
            // Only the local player's own hits count
            if (!GameAccess.ByLocal(hit, local)) return;
            ItemDrop.ItemData mouth = Wielded(local);
            if (MidgardApi.Active)
            {
                Vector3 strikePoint = __instance.GetCenterPoint();
                PowerApi.RaiseTriggered(local, mouth, "hit", __instance, strikePoint);
                // Held at the feet the death lands on and raised to where the hit was
                float srise = strikePoint.y - __instance.transform.position.y;
                LegendSlain.When(__instance, "api", (who, point) => PowerApi.RaiseTriggered(
                    local, mouth, "kill", who, point + Vector3.up * srise));
            }
            // Only hits with a skill reach the worn-armour strike; a hit with no skill is passed
            // over.
            if (hit.m_skill != Skills.SkillType.None)
            {
                VaultWorn.Struck(local, __instance);
            }
            Legend legend = mouth == null ? null : SupporterLegendaries.Of(mouth.m_shared);
            ItemDrop.ItemData shieldItem = LegendCasts.Shield(local);
            Legend ward = shieldItem == null ? null : SupporterLegendaries.Of(shieldItem.m_shared);
            if (legend == null && ward == null)
            {
                return;
            }

            // A hit that already killed handles the kill now; otherwise it is registered to run
            // when this character dies later.
            bool spent = __instance.GetHealth() <= 0f;
            Vector3 at = __instance.GetCenterPoint();

            if (__instance.IsBoss())
            {
                LegendWaking.Struck(local, legend != null ? mouth : null, __instance);
                LegendWaking.Struck(local, ward != null ? shieldItem : null, __instance);
            }
            if (spent)
            {
                Slain(local, mouth, legend, shieldItem, ward, __instance, at);
            }
            else
            {
                // Held at the feet it was standing on and raised to where the hit was
                float rise = at.y - __instance.transform.position.y;
                LegendSlain.When(__instance, "charge", (who, feet) =>
                    Slain(local, mouth, legend, shieldItem, ward, who, feet + Vector3.up * rise));
            }

            if (legend != null)
            {
                BranetraManabogi.Struck(local, mouth, legend, __instance, hit);
                LegendCasts.Fire(local, mouth, legend, "hit", __instance, at);
                LegendEcho.Struck(local, mouth, legend, __instance, hit);
                if (legend.Rain != null && legend.Rain.Chance > 0f
                    && UnityEngine.Random.value < legend.Rain.Chance
                    && LegendWaking.Opens(mouth, 4))
                {
                    LegendPowers.Rainfall(local, legend,
                        __instance.transform.position, legend.Rain.Shafts, legend.Rain.Radius);
                }
            }

            Legend carried = Carrying(local, out ItemDrop.ItemData _);
            // Hits fill only the bar's own kind: block and parry bars, and ranged hits on
            // melee-only bars, are left out, as are hits while a beam or a quiet power is at work.
            if (carried == null || ChannelBeam.Busy || MagicGloves.Quiet
                || PellerelVeinTearer.Quiet || WeltetiaWayfinder.Quiet
                || (carried.Bar != null && (carried.Bar.Fill != LegendBar.ByHit || hit.m_ranged && carried.Bar.Melee)))
            {
                return;
            }
            Bump(local, carried, 1);
        }

        /// <summary>A monster killed: grows the weapon and the shield and fires their kill casts.</summary>
        private static void Slain(Player local, ItemDrop.ItemData mouth, Legend legend,
            ItemDrop.ItemData boardItem, Legend board, Character victim, Vector3 at)
        {
            if (legend != null)
            {
                LegendGrowth.Feed(local, mouth, victim);
                LegendCasts.Fire(local, mouth, legend, "kill", victim, at);
            }
            if (board != null)
            {
                LegendGrowth.Feed(local, boardItem, victim);
                LegendCasts.Fire(local, boardItem, board, "kill", victim, at);
            }
        }

        /// <summary>A block's share of the count: a block bar takes one per block and two per parry, a parry bar one per parry.</summary>
        internal static void FillOnBlock(Player player, Legend legend, bool parried)
        {
            if (player == null || legend == null || legend.Bar == null) return;
            if (legend.Bar.Fill == LegendBar.ByBlock)
            {
                // A parry counts twice on a block bar, since it is also a block.
                Bump(player, legend, parried ? 2 : 1);
            }
            else if (legend.Bar.Fill == LegendBar.ByParry && parried)
            {
                Bump(player, legend, 1);
            }
        }

        /// <summary>
        /// A next_block release: a block landing with the bar full spends it.
        /// Returns whether this block was the freed one.
        /// </summary>
        internal static bool ReleaseOnBlock(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (player == null || legend == null || legend.Bar == null ||
                legend.Bar.Release != LegendBar.NextBlock || _held < FullOf(legend)) return false;
            Spend();
            player.Message(MessageHud.MessageType.Center, Loc.T("legend_bar_loosed_block"));
            return true;
        }

        /// <summary>How many frames the hand has held no supporter legendary at both ends of the tick.</summary>
        internal static long IdleFrames => _idleFrames;

        private static bool NoneInHand(Player local)
        {
            if (local == null) return false;
            ItemDrop.ItemData held = local.GetCurrentWeapon();
            return held == null || SupporterLegendaries.Of(held) == null;
        }

        /// <summary>Runs the legendaries' own modules for this frame, then the bar and the held call.</summary>
        internal static void Tick()
        {
            long at = Timing.Begin();

            LegendFx.Tick(); at = Lap(at, "LegendCharge (effects that run out)");
            LegendThrow.Tick(); at = Lap(at, "LegendCharge (the thrown legendaries)");
            Player local = Player.m_localPlayer;
            // Modules that only matter with a legendary in hand are skipped while the hand was
            // empty last frame and still is
            bool idlePrev = _idle;
            bool idle = NoneInHand(local);
            // A module is skipped only when the hand was empty both last frame and now, so the
            // frame a legendary leaves the hand still ticks it once to wind down.
            bool idleNow = idlePrev && idle;
            if (!idleNow) ZeroTwinAxes.Tick(); at = Lap(at, "LegendCharge (Ember and Rime)");
            OdinsRavenPair.Tick(); at = Lap(at, "LegendCharge (the ravens)");
            if (!idleNow) ZeroBow.Tick(); at = Lap(at, "LegendCharge (the Winter Yew)");
            if (!idleNow) Thrymludr.Tick(); at = Lap(at, "LegendCharge (Thrymludr)");
            if (!idleNow) Tyrfing.Tick(); at = Lap(at, "LegendCharge (Tyrfing)");
            if (!idleNow) Laevateinn.Tick(); at = Lap(at, "LegendCharge (Laevateinn)");
            Vegtamr.Tick(); at = Lap(at, "LegendCharge (Vegtamr)");
            if (!idleNow) Skofnung.Tick(); at = Lap(at, "LegendCharge (Skofnung)");
            Solvefen.Tick(); at = Lap(at, "LegendCharge (Solvefen)");
            if (!idleNow) Hnikarr.Tick(); at = Lap(at, "LegendCharge (Hnikarr)");
            Ridill.Tick(); at = Lap(at, "LegendCharge (Ridill)");
            if (!idleNow) Naegling.Tick(); at = Lap(at, "LegendCharge (Naegling)");

            LegendStates.Tick();
            at = Lap(at, "LegendCharge (the legend states)");

            // Still idle only if the modules above left the hand empty
            idle = idle && NoneInHand(local);
            idleNow = idlePrev && idle;

            Mistilteinn.Tick(); at = Lap(at, "LegendCharge (Mistilteinn)");
            if (!idleNow) Dainsleif.Tick(); at = Lap(at, "LegendCharge (Dainsleif)");
            Angurvadall.Tick(); at = Lap(at, "LegendCharge (Angurvadall)");
            Biflindi.Tick(); at = Lap(at, "LegendCharge (Biflindi)");

            idle = idle && NoneInHand(local);
            idleNow = idlePrev && idle;
            if (!idleNow) Thrudhendr.Tick(); at = Lap(at, "LegendCharge (Thrudhendr)");
            Hlautvid.Tick(); at = Lap(at, "LegendCharge (Hlautvid)");
            Naudfjotrar.Tick(); at = Lap(at, "LegendCharge (Naudfjotrar)");
            Nornahjol.Tick(); at = Lap(at, "LegendCharge (the Norns' wheel)");
            AllarixHrodvitnir.Tick(); at = Lap(at, "LegendCharge (Hrodvitnir)");
            DraririoValgaldr.Tick(); at = Lap(at, "LegendCharge (Valgaldr)");
            PellerelVeinTearer.Tick(); at = Lap(at, "LegendCharge (Vein Tearer)");
            WeltetiaWayfinder.Tick(); at = Lap(at, "LegendCharge (Wayfinder)");
            AllarixUlfhednar.Tick(); at = Lap(at, "LegendCharge (the Ulfhednar set)");
            OdinsAlfodr.Tick();
            OdinsGungnirName.Tick();
            idle = idle && NoneInHand(local);
            idleNow = idlePrev && idle;
            if (!idleNow) OdinsGungnirGifts.Tick();
            at = Lap(at, "LegendCharge (the Alfodr set)");
            DalrotiaSkollHati.Tick(); at = Lap(at, "LegendCharge (the Skoll and Hati set)");
            ZalrerexJardvordr.Tick(); at = Lap(at, "LegendCharge (the Jardvordr set)");
            JacksDrekarbrynja.Tick(); at = Lap(at, "LegendCharge (the Drekarbrynja set)");
            VaultWorn.Tick(); at = Lap(at, "LegendCharge (vault armour powers)");
            LandeTor.Tick(); at = Lap(at, "LegendCharge (the Jardgeirr)");
            Dalretor.Tick();
            DalretorSet.Tick(); at = Lap(at, "LegendCharge (Dalretor)");
            Telroria.Tick();
            TelroriaSet.Tick(); at = Lap(at, "LegendCharge (Telroria)");
            WolfMoon.Tick();
            LegendEcho.Tick();
            LegendFlourish.Tick(); at = Lap(at, "LegendCharge (the Wolf Moon kit)");
            BranetraManabogi.Tick();
            BowSecondary.Tick(); at = Lap(at, "LegendCharge (Manabogi and the bow secondary)");
            MelbelioSparkleguard.Tick();
            if (!idleNow) MelbelioSassbreaker.Tick();
            at = Lap(at, "LegendCharge (the Sparkleguard and Sassbreaker)");
            AdminRegalia.Tick();
            AdminRegaliaLook.Tick(); at = Lap(at, "LegendCharge (the admin regalia)");
            ArmourShade.Tick(); at = Lap(at, "LegendCharge (daylight shade)");
            RuneGlow.Tick(); at = Lap(at, "LegendCharge (runes lit by a hit)");
            StormgrinderThor.Tick(); at = Lap(at, "LegendCharge (Stormgrinder)");
            LegendWaking.Tick(); at = Lap(at, "LegendCharge (awakening)");
            LegendTest.Tick(); at = Lap(at, "LegendCharge (test copies)");
            // Last, so what it reads is settled
            LegendGlow.Tick(); at = Lap(at, "LegendCharge (the glow of growing legendaries)");

            // Saved after the last recheck, so next frame's idlePrev reflects the hand as the
            // modules left it.
            _idle = idle;
            if (idleNow) _idleFrames++;

            Player player = Player.m_localPlayer;
            // Death or the intro clears the draw and the called flag, so a draw held across them
            // can't fire on return.
            if (player != null && (player.IsDead() || player.InIntro()))
            {
                _drawn = 0f;
                _called = false;
                Show(false);
                return;
            }
            Legend legend = Carrying(player, out ItemDrop.ItemData held);
            if (legend == null || player == null)
            {
                _drawn = 0f;
                _called = false;
                Show(false);
                return;
            }
            Show(true);
            Paint(legend);

            float pct = player.GetAttackDrawPercentage();

            // A held key stands in for a full draw on anything but a bow
            if (pct < 0.999f && held != null && !LegendEnergy.IsBow(held.m_shared) && LegendHold.Key())
            {
                pct = 1f;
            }
            if (pct >= 0.999f)
            {
                _drawn += Time.deltaTime;
            }
            else
            {
                // Letting go of the draw rearms the finisher; _called keeps one held draw from
                // firing twice.
                _drawn = 0f;
                _called = false;
            }
            // What the held draw calls: a storm-caller, or a bar released by a held draw
            bool holding = legend.Rain != null || (legend.Bar != null && legend.Bar.Release == LegendBar.HoldDraw);
            // The finisher needs the draw held for HoldFor seconds, a full bar, a release by held
            // draw or a storm, and an earned finisher, all together.
            if (!_called && _drawn >= HoldFor && _held >= FullOf(legend) && holding && LegendGrowth.FinisherEarned(held))
            {
                _called = true;
                bool called = legend.Rain != null && LegendPowers.CallTheStorm(player, legend);
                bool full = LegendCasts.Has(legend, "full_bar") || VaultWorn.Has(player, "full_bar");
                if (full) LegendCasts.Fire(player, held, legend, "full_bar", null, Vector3.zero);
                // The bar is only emptied when a storm was actually called or a full_bar cast
                // exists; otherwise it stays full and _called blocks retries until the draw is
                // released.
                if (called || full)
                {
                    if (MidgardApi.Active) PowerApi.RaiseTriggered(player, held, "full_bar", null, Vector3.zero);
                    _held = 0;
                    _drawn = 0f;
                    LegendFlourish.Fired(legend);
                    LegendHold.Loosed(legend.Prefab, true);
                    player.Message(MessageHud.MessageType.Center, Loc.T("legend_storm_called"));
                }
            }
        }

        /// <summary>The next profiling timestamp, charging the wall time since the last to the bucket named.</summary>
        private static long Lap(long at, string name)
        {
            // A zero start stamp means timing is off, and zero is passed along so every later lap
            // is skipped.
            if (at == 0L) return 0L;
            Timing.Check(at, name);
            return Stopwatch.GetTimestamp();
        }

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

        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;
            // Without the GUI manager or the HUD root no bar is built, and Show tries again next
            // frame.
            if (gui == null || Hud.instance.m_rootObject == null) return;

            _painted = null;
            // The cached paint is reset so the first Paint on a new bar always draws.
            _paintedHeld = -1;

            _root = new GameObject("MP_LegendCharge", typeof(RectTransform));
            _root.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            _rect = _root.GetComponent<RectTransform>();
            // Bottom centre
            _rect.anchorMin = new Vector2(0.5f, 0f);
            _rect.anchorMax = new Vector2(0.5f, 0f);
            _rect.pivot = new Vector2(0.5f, 0f);
            _rect.anchoredPosition = new Vector2(0f, 176f);
            _rect.sizeDelta = new Vector2(BarWide, 28f);

            // The strip: a dark backing the fill paints over
            GameObject back = new GameObject("back", typeof(RectTransform), typeof(Image));
            back.transform.SetParent(_root.transform, false);
            RectTransform backRect = back.GetComponent<RectTransform>();
            backRect.anchorMin = new Vector2(0f, 0f);
            backRect.anchorMax = new Vector2(1f, 0f);
            backRect.pivot = new Vector2(0.5f, 0f);
            backRect.offsetMin = new Vector2(0f, 0f);
            backRect.offsetMax = new Vector2(0f, BarTall);
            back.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

            // The fill: blue while building, warm gold once full
            GameObject fillObj = new GameObject("fill", typeof(RectTransform), typeof(Image));
            fillObj.transform.SetParent(back.transform, false);
            RectTransform fillRect = fillObj.GetComponent<RectTransform>();
            fillRect.anchorMin = new Vector2(0f, 0f);
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.offsetMin = new Vector2(2f, 2f);
            fillRect.offsetMax = new Vector2(2f, -2f);
            _fill = fillObj.GetComponent<Image>();
            _fill.color = new Color(0.35f, 0.72f, 1f, 0.95f);

            // What the bar is waiting on, above it
            Text label = gui.CreateText("", _root.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(0f, 14f), gui.AveriaSerifBold, 13, gui.ValheimBeige, true, Color.black, BarWide, 16f, false)
                .GetComponent<Text>();
            _word = label;
            RectTransform wordRect = _word.rectTransform;
            wordRect.pivot = new Vector2(0.5f, 0f);
            wordRect.anchoredPosition = new Vector2(0f, 14f);
            wordRect.sizeDelta = new Vector2(WordWide, 16f);
            _word.alignment = TextAnchor.LowerCenter;
            _word.horizontalOverflow = HorizontalWrapMode.Wrap;
            _word.verticalOverflow = VerticalWrapMode.Overflow;
        }

        private static int _paintedHeld = -1;
        private static int _paintedStage = -1;
        private static int _paintedGrowth = -1;

        private static void Paint(Legend legend)
        {
            if (_fill == null) return;
            string language = Loc.Current();
            int wake = LegendWaking.Level(Charged(Player.m_localPlayer));
            // Repaints only when something shown changed: the legendary, the count, the language,
            // the waking stage or the growth version.
            if (ReferenceEquals(legend, _painted) && _held == _paintedHeld
                && language == _paintedLanguage
                && wake == _paintedStage && LegendGrowth.Version == _paintedGrowth)
            {
                return;
            }
            _paintedGrowth = LegendGrowth.Version;
            _painted = legend;
            _paintedHeld = _held;
            _paintedLanguage = language;
            _paintedStage = wake;

            int full = FullOf(legend);
            bool ready = _held >= full;
            // Held over full, clamped to 0..1; for example 6 of 12 gives 0.5, so the fill is (190
            // - 4) * 0.5 = 93 points wide.
            float wide = Mathf.Clamp01((float)_held / full);

            RectTransform rect = _fill.rectTransform;
            // The fill's width is its share of the strip inside the 2-point margins
            rect.sizeDelta = new Vector2((BarWide - 2f * 2f) * wide, rect.sizeDelta.y);
            _fill.color = ready ? new Color(1f, 0.92f, 0.55f, 1f) : new Color(0.35f, 0.72f, 1f, 0.95f);

            if (_word != null)
            {
                string own = ready ? Own(legend, "_bar_hold") : null;
                var wielded = Charged(Player.m_localPlayer);
                if (!ready)
                {
                    _word.text = "";
                }
                else if (!LegendGrowth.FinisherEarned(wielded))
                {
                    _word.text = LegendWaking.FinisherWhy(wielded);
                }
                else
                {
                    string def = own ?? (legend.Bar != null && legend.Bar.Release == LegendBar.NextBlock ? "legend_bar_hold_block"
                        : legend.Throw != null ? Key(legend, "_throw_hold", "legend_throw_hold")
                        : legend.Form != null || (legend.Bar != null && legend.Bar.Release == LegendBar.HoldKey) ? "legend_storm_hold_key"
                        : "legend_storm_hold");
                    _word.text = Loc.T(def);
                }
            }
        }
    }

    /// <summary>
    /// One cast a supporter legendary fires on a trigger: what it produces, how much of the hit it
    /// deals, how many, how fast and how large, and how it looks.
    /// </summary>
    internal sealed class LegendCast
    {
        internal float Flat;
        internal float Spread;
        internal float Range;
        internal float Radius;
        internal float BaseRadius;
        internal float Push;
        internal float Cooldown;
        internal bool Recolour;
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
        /// A negative value means no grown value is set.
        /// </summary>
        internal float GrownRadius = -1f;
        internal float BaseScale = 1f;
        internal float GrownScale = -1f;
        internal string Aim = "aim";
        internal int Every = 1;
        internal float Chance = 1f;
        internal float Stagger = 1f;
        /// <summary>
        /// A negative value means no delay is set.
        /// </summary>
        internal float Delay = -1f;
        internal float Ahead = 1f;
        internal float Height = 18f;
        internal UnityEngine.Color Tint = UnityEngine.Color.clear;
        internal string Action = "cast";
        internal string Status = "";
        internal float Lasts = 10f;
        internal string[] Looks = new string[0];
        internal float LookScale = 1f;
    }

    /// <summary>
    /// A supporter legendary's charge bar: what fills it ("hit", "block" or "parry"), how much it
    /// asks, and how a full bar is released.
    /// </summary>
    internal sealed class LegendBar
    {
        internal const string ByHit = "hit";
        internal const string ByBlock = "block";
        internal const string ByParry = "parry";

        /// <summary>The release: "hold_draw" (a held full draw), "hold_key" (a held key) or "next_block" (the next block with the bar full).</summary>
        internal const string HoldDraw = "hold_draw";
        internal const string HoldKey = "hold_key";
        internal const string NextBlock = "next_block";

        /// <summary>Only melee hits fill the bar.</summary>
        internal bool Melee;

        internal bool KeyCasts;

        /// <summary>What fills the bar: hit, block or parry.</summary>
        internal string Fill = ByHit;

        /// <summary>What the bar asks.</summary>
        internal int Full = LegendCharge.Full;

        internal string Release = "";
    }

    /// <summary>How a legendary grows: by kills or blocks, how much per kill, and the floor its power never falls below.</summary>
    internal sealed class LegendGrow
    {
        internal bool Block;

        internal int Kills = 200;

        internal float Floor = 0.55f;
    }
}
