using System.Globalization;
using HarmonyLib;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content
{
    // <summary>
    // Gives a supporter legendary a returning throw on its secondary attack. With a
    // full charge bar the throw splits into a volley, a timed block with a shield
    // while the legend is in hand or in the air fills the bar, and a legend with a
    // beam record can loose its beam by holding attack again shortly after the
    // weapon comes back.
    // </summary>
    [HarmonyPatch]
    internal static class LegendThrow
    {
        private const string ThrowTail = "_Throw";
        private const string BeamTail = "_Beam";
        // It holds this long after the weapon comes back, for the second button press.
        private const float BeamWindow = 6f;
        // How long the key must be held before it counts as a hold and not a tap.
        private const float BeamHold = 0.45f;
        // The moment after it comes back for holding the key, and whether this hold
        // already tried to open the beam.
        private static float _warm;
        private static float _pressed;
        private static bool _tried;
        // How soon after raising the shield a block still counts as timed.
        private const float ParryWindow = 0.25f;
        internal const int ParryFill = 3;

        // Builds the legend's throw from the carried weapon's secondary attack and
        // arms the weapon with it.
        internal static bool Arm(ItemDrop.ItemData.SharedData shared, Legend legend)
        {
            var rule = legend.Throw;
            if (rule == null || shared == null || shared.m_secondaryAttack == null) return false;
            var projectile = shared.m_secondaryAttack.m_attackProjectile;
            var thrown = string.IsNullOrEmpty(legend.Model) ? null : SupporterLegendaries.ModelOf(legend.ModelBundle, legend.Model);
            rule.Reach = (owner, item) => LegendGrowth.Reach(item);
            rule.Volley = Volley;
            // A class the record names decides how the throw splits.
            if (legend.Classes.ContainsKey("hugins_storm"))
                rule.Split = OdinsGungnirCombos.Storm;
            else if (legend.Classes.ContainsKey("fourth_wall_poke"))
            {
                rule.Split = MelbelioSassbreaker.Poke;
                rule.SplitAngle = MelbelioSassbreaker.PokeAngle(legend);
            }
            rule.Struck = Struck;
            rule.Caught = Caught;
            // The throw prefix is the legend prefab plus "_Throw"; the beam below uses "_Beam", so
            // both must stay unique per legend.
            var made = ReturningThrow.Make(legend.Prefab + ThrowTail, projectile, thrown, rule,
                legend.Classes.ContainsKey("throw_carrier"));
            if (legend.Channel != null) ChannelBeam.Make(legend.Prefab + BeamTail, legend.Channel);
            // Fails when the throw prefab could not be made, leaving the weapon without a throw.
            return made != null && ReturningThrow.Arm(shared, made, rule, null);
        }

        // When the weapon comes back to the local player, a legend with a beam
        // opens the short window in which holding attack again looses it.
        private static void Caught(Character owner, ItemDrop.ItemData item)
        {
            var player = owner as Player;
            var legend = item == null ? null : SupporterLegendaries.Of(item.m_shared);
            if (player == null || player != Player.m_localPlayer || legend == null) return;
            Plugin.Detail("Supporter legendaries: " + legend.Prefab
                + " came back to the hand and was taken up again.");
            // Nothing to open without a beam record and its built prefab.
            if (legend.Channel == null || legend.Channel.Made == null) return;
            // The window runs BeamWindow (6 s) from the catch; a catch at 100 s leaves until 106 s
            // to begin the hold.
            _warm = Time.time + BeamWindow;
            _pressed = 0f;
            // Starts as tried so the press that threw and fetched the weapon cannot count; the key
            // must go up and down again.
            _tried = true; // the press that fetched it is not a reason to open the beam
            if (ChannelBeam.CoolLeft(legend.Channel) <= 0f)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T(LegendCharge.Key(legend, "_beam_warm", "legend_beam_warm")));
            }
        }

        // Open the beam (or say it is cooling) when the attack key is pressed again
        // and held, while the window after the catch is open. A key still held from
        // before has to be released first.
        internal static void Tick()
        {
            ChannelBeam.Tick();
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || _warm <= 0f) return;
            // Past the window the timer is cleared, so later ticks leave at the first check until
            // the next catch opens it again.
            if (Time.time > _warm) { _warm = 0f; return; }
            var carried = player.GetCurrentWeapon();
            var legend = carried == null ? null
                : SupporterLegendaries.Of(carried.m_shared);
            // Menus, the console or chat focus reset the hold time, so keys typed there never
            // count toward the beam.
            if (legend == null || legend.Channel == null
                || Ui.Busy() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                _pressed = 0f;
                return;
            }
            if (!(Keys.Button("Attack") || Keys.Button("JoyAttack")))
            {
                _pressed = 0f;
                _tried = false;
                return;
            }
            // A hold that already tried, or the press still down from before the catch, waits here
            // until the key is released.
            if (_tried) return;
            // Time held is counted only while the key stays down; letting go resets it, so two
            // short taps never add up to a hold.
            _pressed += Time.deltaTime;
            if (_pressed < BeamHold) return;
            // Set before the cooldown check, so one hold gives at most one cooling message or one
            // start, however long it lasts.
            _tried = true;
            var cool = ChannelBeam.CoolLeft(legend.Channel);
            if (cool > 0f)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T(
                    LegendCharge.Key(legend, "_beam_cooling", "legend_beam_cooling"),
                    Mathf.CeilToInt(cool).ToString(CultureInfo.InvariantCulture)));
                return;
            }
            if (ChannelBeam.Start(player, carried, legend.Channel))
            {
                // Only a beam that really started closes the window; a start that fails leaves it
                // open for another hold after a release.
                _warm = 0f;
                player.Message(MessageHud.MessageType.Center,
                    Loc.T(LegendCharge.Key(legend, "_beam_loosed", "legend_beam_loosed")));
                Plugin.Detail("Supporter legendaries: " + legend.Prefab
                    + " loosed its Horn-Fire Beam.");
            }
        }

        // The supporter legendary with a throw the player has in hand, or the one
        // still in the air when it has a throw rule of its own or of its weapon;
        // otherwise null.
        internal static Legend Holding(Player player)
        {
            if (player == null) return null;
            var carried = player.GetCurrentWeapon();
            var legend = carried == null ? null : SupporterLegendaries.Of(carried.m_shared);
            if (legend != null && legend.Throw != null) return legend;
            var flying = ReturningThrow.Flying(player);
            legend = flying == null ? null : SupporterLegendaries.Of(flying.m_shared);
            // A flying weapon counts even without a legend throw rule, as long as its own weapon
            // has one.
            if (legend == null || (legend.Throw == null && ReturningThrow.RuleOf(flying.m_shared) == null)) return null;
            return legend;
        }

        // A throw made with a full bar spends the bar and splits into a volley.
        private static bool Volley(Character owner, ItemDrop.ItemData item)
        {
            var player = owner as Player;
            if (player == null || player != Player.m_localPlayer || item == null) return false;
            var legend = SupporterLegendaries.Of(item.m_shared);
            // Returning false leaves the throw as a single one; only the local player's full bar
            // splits it.
            if (legend == null || legend.Throw == null || !LegendCharge.Ready) return false;
            // The bar is spent before the volley effects fire, so this throw cannot split a second
            // time.
            LegendCharge.Spend();
            LegendCasts.Fire(player, item, legend, "full_bar", null, Vector3.zero);
            if (MidgardApi.Active) PowerApi.RaiseTriggered(player, item, "full_bar", null, Vector3.zero);
            LegendFlourish.Fired(legend);
            LegendHold.Loosed(legend.Prefab, true);
            player.Message(MessageHud.MessageType.Center,
                Loc.T(LegendCharge.Key(legend, "_throw_volley", "legend_throw_volley")));
            Plugin.Detail("Supporter legendaries: " + legend.Prefab
                + " split its throw in " + legend.Throw.Fan.ToString() + ".");
            return true;
        }

        // A throw that hits fills the bar by one, and a kill it makes feeds the
        // weapon's growth.
        private static void Struck(Character owner, ItemDrop.ItemData item, Character target, bool back)
        {
            var player = owner as Player;
            if (player == null || player != Player.m_localPlayer || item == null || target == null) return;
            var legend = SupporterLegendaries.Of(item.m_shared);
            if (legend == null) return;
            // The growth feed runs only when the target dies from this throw; the bar fill below
            // happens on every hit.
            LegendSlain.When(target, "throw", (who, at) =>
            {
                LegendGrowth.Feed(player, item, who);
            });
            LegendCharge.Fill(player, legend, 1);
        }

        // Marks a timed block by the local player with a shield that has a timed
        // block bonus, while a throwing legend is held or in the air.
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static void Brace(Humanoid __instance, Character attacker, out bool __state)
        {
            // The prefix only marks the block; the bar is filled in the postfix, once the game has
            // decided whether the block held.
            __state = false;
            if (attacker == null) return;
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // Without either field the timed block cannot be read, and nothing is ever marked.
            if (BlockTimer == null || LeftItem == null) return;
            var shield = LeftItem(__instance);
            if (shield == null || shield.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield
                || shield.m_shared.m_timedBlockBonus <= 1f) return;
            var remaining = BlockTimer(__instance);
            // A negative timer means no block was raised; at ParryWindow (0.25 s) or more it is an
            // ordinary block. A raise 0.1 s before the hit counts.
            if (remaining < 0f || remaining >= ParryWindow) return;
            __state = Holding(__instance as Player) != null;
        }

        // A marked block that held, without staggering and with stamina left,
        // fills the bar of a legend that is not yet full.
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static void Parried(Humanoid __instance, bool __result, bool __state)
        {
            // The block must have held, left the player steady and kept stamina above zero; a
            // block that broke through fills nothing.
            if (!__state || !__result || __instance.IsStaggering() || !__instance.HaveStamina(0f)) return;
            var player = __instance as Player;
            var legend = Holding(player);
            // A full bar is left as it is, so a parry never refills a bar that is waiting to be
            // spent.
            if (legend == null || LegendCharge.Ready) return;
            LegendCharge.Fill(player, legend, ParryFill);
            // The message shows only while the bar is still short of full after the fill of
            // ParryFill (3).
            if (!LegendCharge.Ready)
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T(LegendCharge.Key(legend, "_throw_parry", "legend_throw_parry")));
        }

        // The description lines for a legend with a throw rule and a built throw.
        internal static void Describe(ItemDrop.ItemData item, Legend legend, System.Text.StringBuilder text, float total)
        {
            var rule = legend.Throw;
            if (rule == null || rule.Made == null) return;
            var per = total;
            var attack = item.m_shared.m_secondaryAttack;
            // A multiplier of zero or less is ignored, so the shown damage stays the plain total.
            if (attack != null && attack.m_damageMultiplier > 0f) per *= attack.m_damageMultiplier;
            if (text.Length > 0) text.Append('\n');
            // Range scaled by growth and rounded; a range of 20 at 1.25 growth shows 25.
            var reach = Mathf.RoundToInt(rule.Range * LegendGrowth.Reach(item));
            text.Append(LegendNames.Relabel(legend, "returning_throw", Loc.T(LegendCharge.Key(legend, "_power_throw", "legend_power_throw"),
                reach.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(per).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(per * rule.BackShare).ToString(CultureInfo.InvariantCulture))));
            if (rule.Fan > 1)
            {
                text.Append('\n');
                text.Append(Loc.T(LegendCharge.Key(legend, "_power_volley", "legend_power_volley"),
                    rule.Fan.ToString(CultureInfo.InvariantCulture)));
                text.Append('\n');
                text.Append(Loc.T(LegendCharge.Key(legend, "_power_parry", "legend_power_parry")));
            }
            if (rule.Seek > 0f)
            {
                text.Append('\n');
                text.Append(Loc.T(LegendCharge.Key(legend, "_power_seek", "legend_power_seek"),
                    Mathf.RoundToInt(rule.SeekRange).ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(per * (1f + rule.SeekShare)).ToString(CultureInfo.InvariantCulture)));
                text.Append('\n');
                text.Append(Loc.T(LegendCharge.Key(legend, "_power_parry", "legend_power_parry")));
            }
            var beam = legend.Channel;
            if (beam != null && beam.Made != null)
            {
                text.Append('\n');
                text.Append(LegendNames.Relabel(legend, "channel_beam", Loc.T(LegendCharge.Key(legend, "_power_beam", "legend_power_beam"),
                    beam.Bolts.ToString(CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(ChannelBeam.PerBolt(item, beam)).ToString(CultureInfo.InvariantCulture),
                    (beam.Bolts * beam.Gap).ToString("0.#", CultureInfo.InvariantCulture),
                    Mathf.RoundToInt(beam.Cooldown).ToString(CultureInfo.InvariantCulture))));
            }
        }

        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = SafeAccess.FieldRef<Humanoid, float>("m_blockTimer");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
    }
}
