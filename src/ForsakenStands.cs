using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A trophy on an item stand gives the boss's power. The trophy is read when the hold ends,
    /// and lifting it off during the wait cancels it.
    /// </summary>
    internal static class ForsakenStands
    {
        /// <summary>The bench that must be near when a workbench is required.</summary>
        private const string Workbench = "$piece_workbench";

        /// <summary>
        /// Grace before the hold commits. Use sets the lock to HoldGrace plus the delay, so with
        /// the fallback the stand is busy for 0.35 + 3 = 3.35 seconds.
        /// </summary>
        private const float HoldGrace = 0.35f;

        /// <summary>How long the hold lasts without a boss stone to say otherwise.</summary>
        private const float FallbackDelay = 3f;

        /// <summary>
        /// Shared by every stand. The last boss stone seen with a positive delay sets it, and it
        /// stays at that value for the rest of the session.
        /// </summary>
        private static float _delay = FallbackDelay;
        /// <summary>
        /// One lock for all stands. While Time.time is below this, Use swallows presses and
        /// HoverLine shows nothing. Zero means free.
        /// </summary>
        private static float _busyUntil;

        // What the one trophy on a stand does. Keyed by trophy prefab.
        private sealed class Boss
        {
            public string Power;
            public string Defeated; // global key that unlocks this, "" for none.
        }

        private static readonly Dictionary<string, Boss> Trophies = new Dictionary<string, Boss>
        {
            { "TrophyEikthyr",    new Boss { Power = "GP_Eikthyr", Defeated = "defeated_eikthyr" } },
            { "TrophyTheElder",   new Boss { Power = "GP_TheElder", Defeated = "defeated_gdking" } },
            { "TrophyBonemass",   new Boss { Power = "GP_Bonemass", Defeated = "defeated_bonemass" } },
            { "TrophyDragonQueen", new Boss { Power = "GP_Moder", Defeated = "defeated_dragon" } },
            { "TrophyGoblinKing", new Boss { Power = "GP_Yagluth", Defeated = "defeated_goblinking" } },
            { "TrophySeekerQueen", new Boss { Power = "GP_Queen", Defeated = "defeated_queen" } },
            { "TrophyFader", new Boss { Power = "GP_Fader", Defeated = "defeated_fader" } },
        };

        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>Host's on-off.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// Near a workbench to take it. Only applies when this part is on.
        /// </summary>
        internal static Synced<bool> NeedWorkbench;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value; }
        }

        /// <summary>Whether either half is on, which decides whether the breakdown line draws at all.</summary>
        internal static bool AnyOn
        {
            get { return On || BossRewards.PowersOn; }
        }

        /// <summary>
        /// Learns from a boss stone which single trophy it pairs with which power, so that trophy
        /// works on an item stand too.
        /// </summary>
        internal static void Learn(ItemStand stand)
        {
            if (stand == null || stand.m_guardianPower == null) return;
            // Only a stone with exactly one supported item is learned, so the pairing of trophy
            // and power is unambiguous.
            if (stand.m_supportedItems == null || stand.m_supportedItems.Count != 1) return;
            var trophy = stand.m_supportedItems[0];
            if (trophy == null) return;

            // The stone knows the real seconds; this is only a guess for before one was seen.
            if (stand.m_powerActivationDelay > 0f) _delay = stand.m_powerActivationDelay;

            var key = trophy.gameObject.name;
            // Built-in entries and earlier learned ones win. The first stone seen for a trophy
            // fixes its power.
            if (Trophies.ContainsKey(key)) return;

            // A trophy learned this way has no defeat key, so Beaten lets anyone take it at once.
            Trophies[key] = new Boss { Power = stand.m_guardianPower.name, Defeated = "" };
            Plugin.Log.LogInfo("Forsaken power stands: a boss stone pairs " + key + " with "
                + stand.m_guardianPower.name + ", so that trophy works on an item stand too.");
        }

        private static bool PlayerStand(ItemStand stand)
        {
            // A stand with its own guardian power is a boss stone, and the game handles that one.
            if (stand == null || stand.m_guardianPower != null) return false;
            if (!stand.m_canBeRemoved || !stand.HaveAttachment()) return false;
            var piece = TrophyDisplays.PieceOf(stand);
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>Which power a stand gives, or null if it is not this part's to give.</summary>
        private static Boss BossOn(ItemStand stand, out StatusEffect power)
        {
            power = null;
            if (!AnyOn || !PlayerStand(stand) || ObjectDB.instance == null) return null;
            var prefab = ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem());
            if (prefab == null) return null;

            // The config trophy is checked first, and on its own gate.
            var configBoss = BossRewards.ForTrophy(prefab.name);
            // A trophy known to BossRewards is handled only by that gate and never falls through
            // to the table below, even when PowersOn is off.
            if (configBoss != null)
            {
                if (!BossRewards.PowersOn) return null;
                power = BossRewards.PowerOf(configBoss);
                if (power == null) return null;
                return new Boss { Power = configBoss.PowerName, Defeated = "" };
            }

            if (!On) return null;
            if (!Trophies.TryGetValue(prefab.name, out var boss)) return null;

            power = ObjectDB.instance.GetStatusEffect(boss.Power.GetStableHashCode());
            if (power == null)
            {
                // Warns once for each missing power name, not on every hover or use.
                if (Logged.Add(boss.Power))
                {
                    Plugin.Log.LogWarning("Forsaken power stands: " + prefab.name + " is on a stand, but the game has no power called "
                        + boss.Power + " this session, so that stand does nothing more than hold it.");
                }
                return null;
            }
            return boss;
        }

        private static bool Beaten(Boss boss)
        {
            // An empty defeat key, or no ZoneSystem yet, counts as beaten.
            if (string.IsNullOrEmpty(boss.Defeated) || ZoneSystem.instance == null) return true;
            return ZoneSystem.instance.GetGlobalKey(boss.Defeated);
        }

        private static bool AtBase(ItemStand stand)
        {
            if (NeedWorkbench == null || !NeedWorkbench.Value) return true;
            return CraftingStation.HaveBuildStationInRange(Workbench, stand.transform.position) != null;
        }

        private static string UseKey()
        {
            if (Localization.instance == null) return "";
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ");
        }

        private static string Localize(string text)
        {
            if (Localization.instance == null) return text;
            return Localization.instance.Localize(text);
        }

        /// <summary>
        /// The power's name and what it does, above the take line. Only when you can act on it.
        /// </summary>
        internal static string HoverLine(ItemStand stand)
        {
            var player = Player.m_localPlayer;
            if (player == null || Time.time < _busyUntil) return "";

            var boss = BossOn(stand, out var power);
            // Passing false here checks access without any visible feedback. Use passes true when
            // the player acts.
            if (boss == null || !PrivateArea.CheckAccess(stand.transform.position, 0f, false)) return "";

            // The power's name and description, as the vanilla stone shows them.
            var head = "<color=orange>" + Localize(power.m_name) + "</color>\n";
            var description = Localize(power.GetTooltipString());
            if (!string.IsNullOrEmpty(description)) head += description + "\n";

            if (!Beaten(boss)) return head + Loc.T("forsaken_not_beaten");
            if (!AtBase(stand)) return head + Loc.T("forsaken_needs_workbench");
            if (player.GetGuardianPowerName() == boss.Power)
            {
                var line = Bosses.AgainLine(boss.Power, player);
                // An empty line from AgainLine means the power cannot be taken again, so the
                // vanilla "already active" text is shown instead of a use prompt.
                return line.Length == 0 ? head + Localize("$guardianstone_hook_alreadyactive") : head + UseKey() + line;
            }
            return head + UseKey() + Loc.T("forsaken_take");
        }

        internal static bool Use(ItemStand stand, Player player)
        {
            var boss = BossOn(stand, out var power);
            if (boss == null || player == null) return false;
            if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true)) return false;

            // Returning true still counts the press as handled, so the stand does not also act on
            // it in its normal way.
            if (Time.time < _busyUntil) return true;

            if (!Beaten(boss))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("forsaken_not_beaten"));
                return true;
            }
            if (!AtBase(stand))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("forsaken_needs_workbench"));
                return true;
            }
            // Holding the same power skips the hold and leaves re-taking to Bosses.
            if (player.GetGuardianPowerName() == boss.Power) return Bosses.TakeAgainAt(boss.Power, player);

            // The trophy is only read when the hold ends, and lifting it during the wait cancels
            // it, so taking a different one cannot quietly arrive later and overwrite this.
            _busyUntil = Time.time + _delay + HoldGrace;
            // The coroutine runs on the stand, so it stops if the stand is destroyed. The item
            // hash is captured here so the end of the hold can confirm it is still the same
            // trophy.
            stand.StartCoroutine(Take(stand, player, stand.GetAttachedItem(), boss.Power));
            return true;
        }

        private static IEnumerator Take(ItemStand stand, Player player, int trophy, string power)
        {
            yield return new WaitForSeconds(HoldGrace);
            // Pressing Use again during the first HoldGrace seconds, or the trophy changing,
            // cancels the hold. Clearing _busyUntil lets the stand be used again straight away
            // instead of waiting out the full lock.
            if (Keys.Button("Use") || Keys.Button("JoyUse") || !Still(stand, player, trophy))
            {
                _busyUntil = 0f;
                yield break;
            }

            // The game's own wording.
            player.Message(MessageHud.MessageType.Center, "$guardianstone_hook_power_activate ");

            // Both effects the boss stone gives.
            var stone = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_GP_Stone") : null;
            var worn = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("fx_GP_Player") : null;
            if (stone != null) Object.Instantiate(stone, stand.transform.position, stand.transform.rotation);
            if (worn != null) Object.Instantiate(worn, player.transform.position, Quaternion.identity, player.transform);
            yield return new WaitForSeconds(_delay);

            // The lock is cleared before the final check, so a failed check still frees the stand.
            _busyUntil = 0f;
            // The trophy is checked again at the end. If it was swapped or lifted during the wait,
            // or the player died, no power is given.
            if (!Still(stand, player, trophy) || player.IsDead()) yield break;

            player.SetGuardianPower(power);
            if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.SetGuardianPower);

            // This only checks that the name resolved to a power, for the log.
            player.GetGuardianPowerHUD(out var active, out _);
            Plugin.Log.LogInfo("Forsaken power stands: this player took " + power + " from a trophy on an item stand"
                + (active != null ? "." : ", but the game could not find it by name."));
        }

        /// <summary>Nothing went wrong over the wait, and it is still the same trophy.</summary>
        private static bool Still(ItemStand stand, Player player, int trophy)
        {
            // The player must still be the local one, and a part must still be on, since the host
            // can turn it off mid-wait.
            return stand != null && player != null && player == Player.m_localPlayer && AnyOn
                && stand.HaveAttachment() && stand.GetAttachedItem() == trophy;
        }
    }
}
