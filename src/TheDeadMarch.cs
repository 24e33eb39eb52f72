/*
 * Counts the kills made while raised dead stand. Each kill lengthens their stay, and once the
 * count reaches Chain an endless mode switches on. _chain and _endless are the shared state:
 * Forget clears both, Killed grows them, and Settle clears them once nothing stands.
 */
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class TheDeadMarch
    {
        internal float Extend = 5f;
        internal float Gain = 0.08f;
        internal float Most = 1.2f;
        internal int Chain = 12;            // the stack that opens the endless rise
        internal float Endless = 240f;
        internal string Look = "vfx_DraugrSpawn";
        internal string Sound = "sfx_draugr_alerted";

        private int _chain;
        private bool _endless;

        internal string Forge()
        {
            Forget();
            return ", and every kill while the dead stand keeps them standing longer and harder";
        }

        internal void Forget()
        {
            _chain = 0;
            _endless = false;
        }

        internal void Settle(int standing)
        {
            if (standing <= 0) {
                // This resets only when there is something to clear.
                if (_chain > 0 || _endless) {
                    Forget();
                }
            }
        }

        internal void Killed(Player player)
        {
            int standing = Draugadrottinn.Standing();
            if (player == null || standing <= 0) {
                // A kill with no player, or with nothing standing, breaks the chain instead of
                // adding to it.
                Forget();
                return;
            }

            _chain++;
            // This is true only on the kill where the chain first reaches the threshold. With
            // Chain 12 that is the 12th kill, and a Chain below 2 acts as 2.
            bool opened = !_endless && !(_chain < Mathf.Max(2, Chain));
            if (opened) {
                _endless = true;
            }
            float extend = Draugadrottinn.Stretch(Extend, Gain, 1f + Most, _endless ? Endless : 0f);
            DraugaLooks.Web(1.2f);
            DraugaLooks.Sound(Sound, player.transform.position);
            if (opened) {
                foreach (Character grave in Draugadrottinn.Risen()) {
                    DraugaLooks.Share(DraugaLook.Pulse, grave.transform.position, 1.2f, 0.8f, Look);
                }
                LegendKit.Shout(player, "legend_draugadrottinn_march_endless", standing);
            } else {
                LegendKit.Say(player, "legend_draugadrottinn_march",
                    _chain, Mathf.RoundToInt((extend - 1f) * 100f));
            }
        }

        internal string Describe(ItemDrop.ItemData item)
        {
            return Loc.T("legend_power_draugadrottinn_march",
                Mathf.RoundToInt(Extend).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Gain * 100f).ToString(CultureInfo.InvariantCulture),
                Mathf.Max(2, Chain).ToString(CultureInfo.InvariantCulture));
        }
    }
}
