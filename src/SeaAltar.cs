/*
 * Two components make up the kraken's altar. SeaAltarRise sets its object's height to the water
 * level once, in Awake. SeaAltar gives hover text and runs the offering: for the local player
 * only, it checks in turn that the altars are on, the dragon has fallen, no kraken is within 1500
 * m and bait is carried, then summons the kraken and takes the bait only if that succeeds. Update
 * checks every three seconds and reports the altar as found the first time the player comes within
 * 120 m.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // The kraken's altar.  A slab set at the water's level, with a touch altar
    // on top: bait in, kraken up - the warning if a kraken is already about,
    // the refusal if the sea there won't have him.
    internal sealed class SeaAltarRise : MonoBehaviour
    {
        private void Awake()
        {
            // Only the height changes; x and z stay where the slab was placed.
            Vector3 p = transform.position;
            p.y = LivingWater.Water(p);
            transform.position = p;
        }
    }

    internal sealed class SeaAltar : MonoBehaviour, Hoverable, Interactable
    {
        internal static Synced<bool> Enabled;
        private const float FoundReach = 120f;
        private float _look;
        private bool _found;
        private float _used;

        public float GetHoverOffset() => 0f;
        public string GetHoverName() => Loc.T("krakenaltar_name");
        public string GetHoverText()
        {
            string s = Loc.T("krakenaltar_name");
            if (!ReplayAltars.KrakenAltarsOn) return s + "\n" + Loc.T("krakenaltar_quiet");
            string use = "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("krakenaltar_offer");
            return s + (Localization.instance != null ? Localization.instance.Localize(use) : use);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var p = user as Player;
            // Hold repeats are ignored, and the two-second gate counts from the last accepted
            // press, including presses that end in a refusal message.
            if (hold || p == null || p != Player.m_localPlayer || Time.time - _used < 2f) return false;
            _used = Time.time;
            if (!ReplayAltars.KrakenAltarsOn)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("krakenaltar_quiet"));
                return false;
            }
            if (!BossTales.Fallen("defeated_dragon"))
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("krakenaltar_too_soon"));
                return false;
            }
            Vector3 at = transform.position;
            if (SeaKraken.Alive(at, 1500f) != null)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("lw_bait_already"));
                return false;
            }
            var inv = p.GetInventory();
            var baitPrefab = ObjectDB.instance?.GetItemPrefab("MP_KrakenBait");
            var bait = baitPrefab != null ? baitPrefab.GetComponent<ItemDrop>() : null;
            string baitName = bait?.m_itemData?.m_shared?.m_name;
            // The bait is counted by the shared name read from the prefab, so if that prefab is
            // missing the player hears the needs-bait message even while carrying bait.
            if (inv == null || string.IsNullOrEmpty(baitName) || inv.CountItems(baitName) < 1)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("krakenaltar_needs_bait"));
                return false;
            }
            // The kraken rises 50 m past the altar, on the side away from the player.
            Vector3 ring = (at - p.transform.position) with { y = 0f };
            // Within 0.1 m horizontally (squared length 0.01) the direction falls back to world
            // forward rather than normalizing a near-zero vector.
            ring = ring.sqrMagnitude > 0.01f ? ring.normalized : Vector3.forward;
            GameObject kraken = SeaKraken.SummonAt(at + ring * 50f, p.transform.position);
            // A null kraken is taken as the sea refusing him, and the bait is kept.
            if (kraken == null)
            {
                p.Message(MessageHud.MessageType.Center, Loc.T("lw_kraken_deep_only"));
                return false;
            }
            var arena = kraken.GetComponent<KrakenArena>();
            var krakenFeet = kraken.transform.position;
            krakenFeet.y = at.y;                     // measured on the altar's level
            // A kraken spawned the usual 50 m out is inside 70 m, so its arena is centered on the
            // altar; if it lands farther off, the arena is left where it is.
            if (arena != null && Vector3.Distance(krakenFeet, at) < 70f) arena.Place(at);
            // Only now the bait is truly used - a failed offering keeps it.
            inv.RemoveItem(baitName, 1);
            p.Message(MessageHud.MessageType.Center, Loc.T("krakenaltar_used"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void Update()
        {
            // Once _found is set the altar is never checked again, so Found runs at most once per
            // altar instance.
            if (_found || Time.time < _look) return;
            _look = Time.time + 3f;
            var p = Player.m_localPlayer;
            if (p == null || !ReplayAltars.KrakenAltarsOn || Vector3.Distance(p.transform.position, transform.position) > FoundReach) return;
            _found = true;
            ReplayAltars.Found(transform.position);
        }
    }
}
