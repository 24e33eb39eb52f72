using CysaRa.Content;

namespace CysaRa.Api
{
    // The player's coin wallet.
    public static class CoinApi
    {
        // False with the API off or the wallet inactive.
        public static bool WalletOn
        {
            // Both must be on; either off makes this false.
            get { return MidgardApi.Active && CoinWallet.Active; }
        }

        // Gives an amount into the player's wallet; 0 when the API is off.
        public static int GiveToWallet(Player player, int amount)
        {
            if (!MidgardApi.Active)
            {
                return 0;
            }

            return CoinWallet.Give(player, amount);
        }
    }
}
