/*
 * Runs a solo-only check that the Horses setting gates taming ropes, taming and riding of
 * `MP_Horse`. The suite saves the player's position and the Horses, Mounts and Taming ropes
 * settings, and switches all three on. It then runs Wild and Saddled in that order, with Saddled
 * reusing the horse Wild left in `_horse`. Each check toggles Horses off and on, calling
 * `TameDeer.Sync` after the switch, and compares the state before and after. At the end the horse
 * is removed, the saved settings are written back and synced, and the player is teleported near
 * the saved position.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>"horsesoff": Horses off holds a horse back.
    /// A wild MP_Horse with Horses off is not roped and its taming does not
    /// move, with the rope kept, and the same rope goes through and binds
    /// with Horses on again.
    /// A tame horse with Horses off keeps its tame state but does not carry
    /// a rider, the refusal saying the horse cannot be ridden and the hover
    /// saying the same. With Horses on again the same saddled horse is no
    /// longer refused.
    /// The taming ropes setting is switched on for the check; the settings
    /// and the player's place are put back at the end. Solo only.</summary>
    internal static class PilotHorsesOff
    {
        /// <summary>
        /// S is both the key this suite is stored under and the group name passed to every run.
        /// </summary>
        private const string S = "horsesoff1128";
        private const string Section = "0 - Features";
        private static GameObject _horse;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static IEnumerator Suite(TestPilot t)
        {
            // In a remote world only one skipped check is recorded, and no setting or position is
            // touched.
            if (PilotKit.Remote)
            {
                yield return t.Run(S, "solo world", c =>
                {
                    c.Skip("the Horses off check runs in a solo world");
                });
                yield break;
            }
            var back = PilotKit.Me.transform.position;
            bool horses = Horses.On;
            // Mounts counts as off when its config entry is null.
            bool mounts = Plugin.MountsEnabled != null
                          && Plugin.MountsEnabled.Value;
            bool ropes = TamingRope.Enabled;
            PilotKit.Cfg(Section, "Horses", true);
            PilotKit.Cfg(Section, "Mounts", true);
            PilotKit.Cfg(Section, "Taming ropes", true);
            yield return new WaitForSeconds(1f);
            TameDeer.Sync();
            Mounts.Apply();

            yield return t.Run(S, "a wild horse is not roped or tamed while Horses is off",
                c => Wild(c), 150f);
            yield return t.Run(S, "a tame horse stays tame but is not ridden while Horses is off",
                c => Saddled(c), 150f);

            // `_horse` is cleared after removal, so the static field holds no removed object for a
            // later run.
            if (_horse != null) { PilotKit.Remove(_horse); _horse = null; }
            PilotKit.Cfg(Section, "Horses", horses);
            PilotKit.Cfg(Section, "Mounts", mounts);
            PilotKit.Cfg(Section, "Taming ropes", ropes);
            yield return new WaitForSeconds(1f);
            TameDeer.Sync();
            Mounts.Apply();
            // The teleport back is skipped when there is no local player.
            if (PilotKit.Me != null)
                yield return PilotDev5.TeleportNear(back);
        }

        /// <summary>
        /// Puts the player 2.5 m to the horse's right on the ground, facing it, and waits 1.5 s;
        /// does nothing without a horse or player.
        /// </summary>
        private static IEnumerator Beside(Player p)
        {
            if (_horse == null || p == null) yield break;
            var spot = _horse.transform.position + _horse.transform.right * 2.5f;
            ZoneSystem.instance.GetSolidHeight(spot, out float gh, 1000);
            spot.y = gh + 0.2f;
            p.TeleportTo(spot,
                Quaternion.LookRotation(_horse.transform.position - spot), false);
            yield return new WaitForSeconds(1.5f);
        }

        private static IEnumerator Wild(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            yield return PilotDev5.OnLand(c);

            _horse = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(6f));
            yield return new WaitForSeconds(2f);
            var tame = _horse != null ? _horse.GetComponent<Tameable>() : null;
            var view = _horse != null ? _horse.GetComponent<ZNetView>() : null;
            // The horse must have a `Tameable`, a valid `ZNetView` and start untamed for the
            // refusal checks below to mean anything.
            if (!c.Expect(tame != null && view != null && view.IsValid() && !tame.IsTamed()
                , "no wild horse with a tame body")) yield break;
            var ai = _horse.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = false;

            PilotKit.Cfg(Section, "Horses", false);
            yield return new WaitForSeconds(1f);
            TameDeer.Sync();
            c.Put("horses_on", Horses.On);
            c.Put("paused", TameDeer.Paused(_horse));
            c.Expect(!Horses.On && TameDeer.Paused(_horse),
                "Horses did not switch off for the check");
            yield return Beside(p);

            var rope = PilotKit.Give("MP_TamingRope");
            if (!c.Expect(rope != null, "no taming rope")) yield break;
            var ropeName = rope.m_shared.m_name;
            int ropesBefore = PilotKit.Bag.CountItems(ropeName);
            // The remaining taming time is read from the ZDO, with `m_tamingTime` as the default
            // when no value is stored.
            float leftBefore = view.GetZDO().GetFloat(
                ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
            // Three routes are tried while Horses is off: `TamingRope.Use`, the "MP_Rope" RPC sent
            // straight to the view, and a direct `Tame` call. All three must leave rope count,
            // tame time, binding and tamed state unchanged.
            bool used = TamingRope.Use(tame, p, rope);
            yield return new WaitForSeconds(1f);
            view.InvokeRPC("MP_Rope", 0L);
            yield return new WaitForSeconds(1f);
            Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(1.5f);

            int ropesOff = PilotKit.Bag.CountItems(ropeName);
            float leftOff = view.GetZDO().GetFloat(
                ZDOVars.s_tameTimeLeft, tame.m_tamingTime);
            bool boundOff = TamingRope.Bound(view);
            bool tamedOff = tame.IsTamed();
            c.Put("distance", Vector3.Distance(p.transform.position,
                _horse.transform.position).ToString("0.0"));
            c.Put("ropes_kept_off", ropesBefore + " to " + ropesOff);
            c.Put("tame_time_off", leftBefore.ToString("0") + " to " + leftOff.ToString("0"));
            c.Put("bound_off", boundOff);
            c.Put("tamed_off", tamedOff);
            // `Use` must still return true while the rope count stays the same.
            c.Expect(used && ropesOff == ropesBefore
                , "the rope was used up on a wild horse while Horses is off");
            // The tame time may differ by at most 0.01 between before and after.
            c.Expect(!boundOff && Mathf.Abs(leftOff - leftBefore) < 0.01f
                , "the rope bound the wild horse or took its taming time while Horses is off");
            c.Expect(!tamedOff, "the wild horse was tamed while Horses is off");

            // and the same rope takes and binds on the same horse with
            // Horses on again
            PilotKit.Cfg(Section, "Horses", true);
            yield return new WaitForSeconds(1f);
            TameDeer.Sync();
            yield return Beside(p);
            bool usedOn = TamingRope.Use(tame, p, rope);
            yield return new WaitForSeconds(1f);
            int ropesOn = PilotKit.Bag.CountItems(ropeName);
            // Binding counts as shown either by `TamingRope.Bound` or by the horse already being
            // tamed.
            bool boundOn = TamingRope.Bound(view) || tame.IsTamed();
            c.Put("ropes_on", ropesOff + " to " + ropesOn);
            c.Put("bound_on", boundOn);
            // Exactly one rope must be used up here, for example a count going from 1 to 0.
            c.Expect(usedOn && ropesOn == ropesOff - 1 && boundOn
                , "with Horses back on the rope still does not take, so the refusal above proves nothing");
        }

        private static IEnumerator Saddled(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var tame = _horse != null ? _horse.GetComponent<Tameable>() : null;
            var view = _horse != null ? _horse.GetComponent<ZNetView>() : null;
            if (!c.Expect(tame != null && view != null && view.IsValid() && Horses.On
                , "no horse from the step before")) yield break;
            // Wild may leave the horse tamed by the rope, in which case `Tame` is not called
            // again.
            if (!tame.IsTamed())
            {
                Traverse.Create(tame).Method("Tame").GetValue();
                yield return new WaitForSeconds(1.5f);
            }
            if (!c.Expect(tame.IsTamed(), "the horse would not tame with Horses on")) yield break;
            yield return Beside(p);

            var saddle = PilotKit.Give("MP_SaddleHorse");
            if (!c.Expect(saddle != null, "no horse saddle item")) yield break;
            tame.UseItem(p, saddle);
            yield return new WaitForSeconds(1.5f);
            // Saddled means both a `m_saddle` reference and the saddle flag set in the ZDO.
            bool on = tame.m_saddle != null
                      && view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash);
            c.Put("saddled", on);
            if (!c.Expect(on, "the horse took no saddle")) yield break;

            PilotKit.Cfg(Section, "Horses", false);
            yield return new WaitForSeconds(1.5f);
            TameDeer.Sync();
            yield return new WaitForSeconds(1f);
            // The Tameable is fetched again after the switch and sync, and null-checked from here
            // on.
            tame = _horse.GetComponent<Tameable>();
            bool stillTame = tame != null && tame.IsTamed();
            string why;
            bool rode = Mounts.TryRide(p, tame, out why);
            yield return new WaitForSeconds(1f);
            // This also requires `Mounts.Refused` to report the saddle as refused while Horses is
            // off.
            bool removed = tame != null && tame.m_saddle != null
                           && Mounts.Refused(tame.m_saddle, false, out _);
            var hover = Mounts.Describe(tame) ?? "";
            var character = tame != null && tame.m_saddle != null
                ? tame.m_saddle.GetCharacter() : null;
            // The expected refusal is the "mounts_not_ridden" text with the horse's hover name,
            // and `why` must match it exactly.
            var refused = Loc.T("mounts_not_ridden",
                character != null ? character.GetHoverName() : "");
            c.Put("still_tame", stillTame);
            c.Put("rode_off", rode);
            c.Put("seated_off", p.IsAttached());
            c.Put("ride_said", why ?? "");
            c.Put("hover_off", hover);
            c.Expect(stillTame, "the tame horse lost its tame state when Horses went off");
            c.Expect(!rode && !p.IsAttached() && removed
                , "a saddled tame horse still carries the rider while Horses is off");
            c.Expect(why == refused
                , "the refusal said \"" + why + "\" instead of \"" + refused + "\"");
            c.Expect(hover == Loc.T("mounts_not_ridden_hover")
                , "the hover does not say the horse can't be ridden: " + hover);

            // the same saddled horse with the content back
            PilotKit.Cfg(Section, "Horses", true);
            yield return new WaitForSeconds(1.5f);
            TameDeer.Sync();
            yield return new WaitForSeconds(1f);
            // The Tameable fetched while Horses was off is reused here, and its saddle must no
            // longer be refused.
            bool ridableOn = tame.m_saddle != null
                             && !Mounts.Refused(tame.m_saddle, false, out _);
            c.Put("ridable_on", ridableOn);
            c.Expect(ridableOn
                , "with Horses back on the saddled tame horse is still refused");
        }
    }
}
