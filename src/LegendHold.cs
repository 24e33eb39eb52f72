using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Holding the form key on a full bar gathers a legendary's charged
    // special. The secondary attack on the same button waits while the key is
    // held, and a key that was only tapped lets the held-back secondary
    // attack through.
    [HarmonyPatch]
    internal static class LegendHold
    {
        // A press shorter than this is read as a tap.
        internal const float TapFor = 0.3f;

        /// <summary>
        /// This is true from the frame the key went down on a ready bar until it is let go.
        /// </summary>
        private static bool _claimed;
        private static bool _sawSecond;
        private static bool _owed;
        private static float _downAt;
        private static string _told;
        // Whether the key was held on the last check, so its release is
        // reported once.
        private static bool _keyWas;

        // How many charged specials have been loosed.
        internal static int LoosedCount;

        // Whether the configured form key is held, ignoring it while a menu,
        // the console or the chat has focus.
        internal static bool Key()
        {
            // When a menu, the console or the chat has focus, the key reads as not held. That ends
            // any claim as if the key had been let go.
            if (LegendForms.TurnKey == null || Ui.Busy() || Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus()))
                return false;
            BepInEx.Configuration.KeyboardShortcut s = LegendForms.TurnKey.Value;
            return s.MainKey != KeyCode.None && Shortcuts.Held(s);
        }

        // Crouching with a weapon that writes a name in light, so the key
        // writes the name instead.
        internal static bool Writing(Player player)
        {
            if (player == null || !player.IsCrouching()) return false;
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            return LegendLibrary.StateOf<FireName>(held == null ? null : SupporterLegendaries.Of(held), "fire_name") != null;
        }

        // Whether this one is waiting on a bar at all, so the hold never
        // reaches for a weapon that has no decision in it: its bar has to be
        // released by the held key, be ready, and the weapon has to have
        // grown into its charged special.
        private static bool Wants(Player player)
        {
            ItemDrop.ItemData held = Carried(player);
            Legend use = held == null ? null : SupporterLegendaries.Of(held.m_shared);
            return use != null && use.Bar != null && use.Bar.Release == "hold_key"
                && LegendCharge.Ready && LegendGrowth.FinisherEarned(held);
        }

        // The weapon the key could do something with.
        private static ItemDrop.ItemData Carried(Player player)
        {
            if (player == null) return null;
            return LegendCharge.Charged(player);
        }

        // Held on purpose, so this stays the first prefix regardless of what
        // order patches happen to apply in.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPriority(Priority.High)]
        private static void Claim(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            if (__instance == null || __instance != Player.m_localPlayer) return;

            // The owed secondary is given back on its own frame. The key is not checked, so that
            // frame cannot claim again.
            if (_owed)
            {
                // One frame, once, of the secondary the owed tap was holding
                // back. Released on the next frame regardless of what the
                // key is doing then, so a held key never stays pressed by us.
                _owed = false;
                secondaryAttack = true;
                Plugin.Detail("Supporter legendaries: the form key was only tapped, so the secondary attack it held back goes through.");
                return;
            }

            if (!Key())
            {
                // Only a short press that claimed the key and held back a
                // secondary attack owes that attack back.
                if (_claimed && _sawSecond && Time.time - _downAt < TapFor && LegendCharge.Ready) _owed = true;
                _claimed = false;
                _sawSecond = false;
                return;
            }

            if (!_claimed)
            {
                // A key pressed without a ready bar that wants it is left alone, so the secondary
                // attack works as usual.
                if (!Wants(__instance)) return;
                _claimed = true;
                _sawSecond = false;
                _downAt = Time.time;
                Plugin.Detail("Supporter legendaries: the form key went down on a full bar, so the secondary attack on the same button waits while it is held.");
            }

            // This is noted before the inputs are cleared. Otherwise a tap could never tell that
            // it had held something back.
            if (secondaryAttack || secondaryAttackHold) _sawSecond = true;

            // Taken off the player's own attack for as long as the key is held.
            secondaryAttack = false;
            secondaryAttackHold = false;
        }

        // Checked while a full bar waits on the key. True when the special
        // may gather; otherwise the reason it holds back is logged once.
        internal static bool Gate(Player player, string name, bool free, bool ready, string need = null)
        {
            if (!Key())
            {
                // The release is logged only when a reason or a gather was already reported for
                // this hold.
                if (_keyWas && _told != null)
                    Plugin.Detail("Supporter legendaries: " + name + " saw the form key let go (" + Bar() + ").");
                _keyWas = false;
                _told = null;
                return false;
            }

            _keyWas = true;
            bool full = LegendCharge.Filled;
            ItemDrop.ItemData held = Carried(player);
            string why;
            if (Writing(player)) why = "crouched with a name in light, so the key writes the name instead";
            else if (!full) why = "the bar is not full";
            else if (!LegendGrowth.FinisherEarned(held))
            {
                // The bar sits full and the weapon looks finished, so the
                // player is told on screen, once, what is still missing.
                why = "the weapon has not grown into its charged special yet, " + LegendGrowth.FinisherLeft(held) + " kills";
                // The message is shown only when the reason changes. The kill count is part of the
                // reason, so each kill that changes it shows the message again.
                if (_told != why && player != null)
                    player.Message(MessageHud.MessageType.Center, LegendWaking.FinisherWhy(held));
            }
            else if (!ready) why = "the special is still resting or already running";
            else if (!free) why = Busy(player, need);
            else why = null;

            string said = why ?? "gathering";
            // A reason is logged only when it changes, so a held key does not repeat the same line
            // every frame.
            if (_told != said)
            {
                _told = said;
                Plugin.Detail("Supporter legendaries: " + name + " feels the form key held, " + Bar() + ", "
                    + (why == null ? "so it gathers its charged special." : "but holds back: " + why + "."));
            }
            return why == null;
        }

        // Reports whether the charged special went off.
        internal static void Loosed(string name, bool done)
        {
            if (done)
            {
                LoosedCount++;
                LegendFlourish.Loosed();
            }
            Plugin.Log.LogInfo("Supporter legendaries: " + name
                + (done ? " loosed its charged special and the bar was spent." : " reached the end of the hold but the special would not go, so the bar was kept."));
            // Raised through the public API as well.
            if (Api.MidgardApi.Active) Api.PowerApi.RaiseLoosed(name, done);
        }

        // Everything a player can already be doing which would want the same
        // button at the same time, checked before anything is spent on a bar.

        private static string Busy(Player player, string need)
        {
            if (player == null) return "there is no player";
            if (player.InAttack()) return "an attack is still playing out";
            if (player.IsStaggering()) return "staggered";
            if (player.IsSwimming()) return "swimming";
            if (player.IsTeleporting()) return "teleporting";
            if (LegendKit.Busy(player)) return "a menu, the console or the chat is open";
            return need ?? "the weapon is busy with something of its own";
        }

        internal static string Bar() { return "bar " + LegendCharge.Held.ToString(CultureInfo.InvariantCulture) + " of " + LegendCharge.FullNow.ToString(CultureInfo.InvariantCulture); }
    }
}
