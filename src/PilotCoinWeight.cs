using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Coin Wallet: with the setting on, coins weigh nothing in the bag, in a chest and in the
    /// wallet; with it off, they weigh what they always did.
    /// </summary>
    internal static class PilotCoinWeight
    {
        const string S = "coinweight";
        const string Section = "9 - Crafting and inventory";
        const int Count = 500;

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        // The inventory's private recount, called so the total reflects the current setting.
        static readonly MethodInfo Reweigh =
            AccessTools.Method(typeof(Inventory), "UpdateTotalWeight");

        /// <summary>
        /// Every weight read goes through here so the total is recounted first; without the recount
        /// a cached total from before a setting change could be compared. If the recount method is
        /// not found, the total is read as it stands.
        /// </summary>
        static float Weight(Inventory inventory)
        {
            Reweigh?.Invoke(inventory, null);
            return inventory.GetTotalWeight();
        }

        // The weights are float sums, so they are compared to within a small margin.
        static bool Near(float a, float b) => Mathf.Abs(a - b) < 0.05f;

        static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "coins weigh nothing in the bag, a chest and the wallet, and weigh again when off", Body, 120f);
        }

        static IEnumerator Body(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            var bag = PilotKit.Bag;
            // Both settings are read before the test turns them on, so the end of the test can
            // turn each off again only if it was off to begin with.
            var walletBefore = PilotKit.CfgGet(Section, "Coin wallet");
            var weightlessBefore = PilotKit.CfgGet(Section, "Coins weigh nothing");
            yield return PilotKit.ServerCfg(Section, "Coin wallet", true, () => CoinWallet.Active, c);
            yield return PilotKit.ServerCfg(Section, "Coins weigh nothing", true, () => CoinWallet.WeighsNothing, c);
            int heldBefore = CoinWallet.Held(p);
            // The wallet starts empty so that only the coins this test adds are counted. The held
            // amount is restored on every exit, including the early one when no chest appears.
            CoinWallet.Set(p, 0);
            PilotKit.ClearBag();
            yield return null;

            var chestObject = PilotKit.Spawn("piece_chest_wood", PilotKit.Ahead(3f, 0f), 1);
            // The chest is given a second to come into being before its container is looked up.
            yield return PilotKit.Seconds(1f);
            var container = chestObject != null ? chestObject.GetComponent<Container>() : null;
            if (!c.Expect(container != null && container.GetInventory() != null, "no chest to put coins in"))
            {
                CoinWallet.Set(p, heldBefore);
                yield break;
            }
            var box = container.GetInventory();
            // The chest is emptied so its weight comes from the test's coins alone and is expected
            // to be zero with the setting on.
            box.RemoveAll();

            float vanilla = CoinWallet.VanillaCoinWeight;
            c.Put("vanilla_coin_weight", PilotKit.F(vanilla));
            // Every off-setting expectation is Count times this value, so a zero here would make
            // them pass without proving anything.
            c.Expect(vanilla > 0f, "the vanilla coin weight was never cached");

            // All bag expectations are measured against this empty-bag weight rather than zero,
            // since the bag may still carry weight after clearing.
            float baseline = Weight(bag);
            c.Put("bag_empty", PilotKit.F(baseline));

            // Setting on: loose coins in the bag must weigh nothing.
            var loose = PilotKit.Give("Coins", Count, 1);
            float looseWeight = Weight(bag);
            c.Put("bag_with_loose_on", PilotKit.F(looseWeight));
            c.Expect(loose != null && Near(looseWeight, baseline),
                $"{Count} loose coins changed the bag weight with the setting on");
            // The loose stack is taken out again so the chest and wallet steps see the bag at its
            // baseline.
            if (loose != null) bag.RemoveItem(loose);

            // Setting on: coins in a chest must weigh nothing.
            box.AddItem("Coins", Count, 1, 0, 0L, "", true, false);
            float chestOn = Weight(box);
            float bagWithChestOn = Weight(bag);
            c.Put("chest_on", PilotKit.F(chestOn));
            c.Expect(Near(chestOn, 0f) && Near(bagWithChestOn, baseline), "coins in the chest weigh something with the setting on");

            // The wallet: setting on, coins there must weigh nothing either.
            CoinWallet.Set(p, Count);
            float walletOn = Weight(bag);
            c.Put("bag_with_wallet_on", PilotKit.F(walletOn));
            c.Expect(Near(walletOn, baseline), "wallet coins changed the bag weight with the setting on");

            // Setting off: the same coins weigh what they always did, in the bag and the chest.
            yield return PilotKit.ServerCfg(Section, "Coins weigh nothing", false, () => !CoinWallet.WeighsNothing, c);

            float walletOff = Weight(bag);
            float chestOff = Weight(box);
            c.Put("bag_with_wallet_off", PilotKit.F(walletOff));
            c.Put("chest_off", PilotKit.F(chestOff));
            // With 500 coins in the wallet, the bag must weigh the baseline plus 500 times the
            // vanilla coin weight. For example, 0.1 per coin gives baseline + 50.
            c.Expect(Near(walletOff, baseline + Count * vanilla), $"wallet coins did not weigh {Count} x {PilotKit.F(vanilla)} with the setting off");
            c.Expect(Near(chestOff, Count * vanilla), $"chest coins did not weigh {Count} x {PilotKit.F(vanilla)} with the setting off");

            // Setting off again, this time with loose coins in the bag.
            CoinWallet.Set(p, 0);
            PilotKit.Give("Coins", Count, 1);
            float looseOff = Weight(bag);
            c.Put("bag_with_loose_off", PilotKit.F(looseOff));
            c.Expect(Near(looseOff, baseline + Count * vanilla), $"loose coins did not weigh {Count} x {PilotKit.F(vanilla)} with the setting off");

            // And back on: coins weigh nothing again the moment the setting does.
            yield return PilotKit.ServerCfg(Section, "Coins weigh nothing", true, () => CoinWallet.WeighsNothing, c);
            float looseBack = Weight(bag);
            c.Put("bag_with_loose_back_on", PilotKit.F(looseBack));
            c.Expect(Near(looseBack, baseline), "coins kept their weight after the setting went back on");

            box.RemoveAll();
            PilotKit.ClearBag();
            PilotKit.Remove(chestObject);
            CoinWallet.Set(p, heldBefore);
            // A setting that was on before the test, or whose earlier value was not a bool, is
            // left on.
            if (walletBefore is bool wasWallet && !wasWallet)
                yield return PilotKit.ServerCfg(Section, "Coin wallet", false, () => !CoinWallet.Active, c);
            if (weightlessBefore is bool wasWeightless && !wasWeightless)
                yield return PilotKit.ServerCfg(Section, "Coins weigh nothing", false, () => !CoinWallet.WeighsNothing, c);
        }
    }
}
