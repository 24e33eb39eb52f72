/*
 * Adds a fan item and a shortcut key that works it. Register builds the item's recipe, borrowing
 * the icon of the IconFrom piece. Apply makes the recipe craftable only while the toggles are on
 * and the Gate boss is beaten. A Harmony postfix on Player.Update reads the key for the local
 * player. It then asks a fan-carrying ship or cart to blow, or failing that runs a nearby
 * contraption.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class RuneFan
    {
        /// <summary>
        /// Null counts as off in On, which also needs DeviceBattery.On.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;

        private const string From = "Bronze";
        private const string IconFrom = "forge_ext1";
        private const string Gate = "defeated_gdking";
        /// <summary>
        /// Kept so Apply can re-check the recipe each time it is called.
        /// </summary>
        private static Recipe _recipe;

        internal static bool On => DeviceBattery.On && Enabled != null && Enabled.Value;

        internal static void Register()
        {
            var piece = PrefabManager.Instance.GetPrefab(IconFrom);
            var icon = piece != null && piece.GetComponent<Piece>() != null
                ? piece.GetComponent<Piece>().m_icon : null;
            _recipe = RuneDevices.AddItem("MP_Rune_Vindbelgr", From,
                "rune_fan_name", "rune_fan_desc", 1,
                new[]
                {
                    new RequirementConfig { Item = From, Amount = 2 },
                    new RequirementConfig { Item = "DeerHide", Amount = 6 },
                    new RequirementConfig { Item = "FineWood", Amount = 6 },
                    new RequirementConfig { Item = "SurtlingCore", Amount = 1 }
                },
                shared =>
                {
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    shared.m_maxStackSize = 1;
                    shared.m_weight = 8f;
                    shared.m_value = 0;
                    if (icon != null)
                    {
                        shared.m_icons = new[] { icon };
                    }
                });
            // Applied straight away so the new recipe starts out enabled or disabled to match the
            // current settings.
            Apply();
        }

        internal static void Apply()
        {
            // Does nothing until Register has stored the recipe.
            if (_recipe != null)
            {
                _recipe.m_enabled = On && BossGates.Beaten(Gate);
            }
        }

        internal static bool KeySet => RuneDevices.KeySet(Key);

        internal static RuneDeck DeckFor(Player player)
        {
            if (player == null)
            {
                return null;
            }

            // The ship under the player comes first; otherwise a cart that carries a fan.
            var ship = player.GetControlledShip() ?? Ship.GetLocalShip();
            // A ship whose deck has no fan is skipped in favour of a cart.
            var carried = ship != null ? ship.GetComponent<RuneDeck>() : null;
            if (carried != null && carried.HasFan)
            {
                return carried;
            }

            return RuneDeck.CartFor(player, 2);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            // The key is read only when it is bound, for the local player, with devices on and the
            // player free; the server toggle is checked after the press so the player sees why
            // nothing happened.
            if (!KeySet || __instance != Player.m_localPlayer || !RuneDevices.On || !RuneDevices.Free(__instance))
            {
                return;
            }

            if (!Shortcuts.Down(Key.Value))
            {
                return;
            }

            if (!On)
            {
                __instance.Message(MessageHud.MessageType.Center, Loc.T("rune_fan_off_server"));
                return;
            }

            var deck = DeckFor(__instance);
            if (deck == null)
            {
                // No deck with a fan, but a contraption nearby can still be run.
                var run = Contraptions.On ? Contraption.For(__instance) : null;
                if (run != null)
                {
                    run.AskRun();
                    return;
                }

                __instance.Message(MessageHud.MessageType.Center, Loc.T("rune_fan_none"));
                return;
            }

            // The deck receives the player who pressed the key.
            deck.AskFan(__instance);
        }
    }
}
