// The plug-in's own VillageBanner, written from its users: the banner a village flies.
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The village's own banner, MP_VillageBanner: a copy of the game's banner that belongs to the
    /// village rather than to a builder. It is not in any build menu; VillageLife counts it among a
    /// village's folk and VillageClear among the prefabs that make up a village.
    /// </summary>
    internal static class VillageBanner
    {
        internal const string Name = "MP_VillageBanner";
        private const string Source = "piece_banner01";

        private static bool _done;

        internal static void Register()
        {
            if (_done) return;
            _done = true;
            if (PrefabManager.Instance.GetPrefab(Name) != null) return;
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(Name, Source);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not make the village banner from " + Source + ", so villages fly none.");
                return;
            }
            Piece piece = made.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = Loc.Token("village_banner");
                // Nobody built it, so nobody may take it down with the hammer.
                piece.m_canBeRemoved = false;
            }
            made.AddComponent<Post>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        }

        /// <summary>The banner's hover, with the war's lines, and its use, the tribute paid at it.</summary>
        internal sealed class Post : MonoBehaviour, Hoverable, Interactable
        {
            private VillageLife.Known Village => VillageLife.KnownNear(transform.position, 30f);

            public string GetHoverName()
            {
                return Loc.T("village_banner");
            }

            public string GetHoverText()
            {
                StringBuilder text = new StringBuilder(GetHoverName());
                FactionWar.AppendBanner(text, Village, Oaths.Of(Player.m_localPlayer));
                return Localization.instance != null ? Localization.instance.Localize(text.ToString()) : text.ToString();
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                Player player = user as Player;
                if (hold || player == null || player != Player.m_localPlayer || !FactionWar.CanTribute(Village, Oaths.Of(player)))
                {
                    return false;
                }
                FactionWar.AskTribute(player);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                return false;
            }
        }
    }
}
