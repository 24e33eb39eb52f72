// The great tree for add-ons: points another system has earned for a character, kept per source.
using CysaRa.Content;

namespace CysaRa.Api
{
    public static class TreeApi
    {
        // Credits the local character with free tree points from a source; only a larger credit from the same source replaces the
        // one before (at most 500). False for anyone but the local character or a source with no usable name.
        public static bool AddFreePoints(long playerId, int points, string source)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetPlayerID() != playerId || points <= 0
                || GreatTree.CleanSource(source).Length == 0)
            {
                return false;
            }
            GreatTree.Claim(player, points, source);
            return true;
        }
    }
}
