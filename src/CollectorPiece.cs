/*
 * Runs one placed collector that turns elapsed world time into a stored count of a single item,
 * kept in the piece's ZDO so that hover text on any client reads the same level, progress and
 * state. Awake registers the take RPC and starts Work on a five-second repeat. Work runs only on
 * the owner: it turns the time since the last tick into made items, may hand them to a nearby
 * chest through Push, and writes the level and state back. GetHoverText only reads those ZDO
 * values, and Interact asks the owner through RPC_Take to zero the level and drop the items.
 */
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // One collector. Its level, progress, state and last tick are kept in the ZDO, so every client
    // can show them on hover. Only the owner works it and only the owner writes.
    internal sealed class CollectorPiece : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Set in Awake from Collectors.KindOf when that returns a value; otherwise it keeps
        /// whatever it held before Awake.
        /// </summary>
        internal Collectors.Kind m_kind;

        /// <summary>
        /// Stable hashes give every client the same integer keys, so all of them read the same ZDO
        /// fields.
        /// </summary>
        private static readonly int LastKey = "MP_CollectorLast".GetStableHashCode();
        private static readonly int LevelKey = "MP_CollectorLevel".GetStableHashCode();
        private static readonly int ProductKey = "MP_CollectorProduct".GetStableHashCode();
        private static readonly int StateKey = "MP_CollectorState".GetStableHashCode();

        private ZNetView _nview;
        /// <summary>
        /// Time.time at which the link is checked again; starting at zero makes the first counted
        /// tick check at once.
        /// </summary>
        private float _linkCheck;
        /// <summary>
        /// Cached on this instance only and never written to the ZDO, so only the owner's Work uses
        /// it.
        /// </summary>
        private bool _linked;

        private bool Live => _nview != null && _nview.IsValid() && _nview.GetZDO() != null;

        private void Awake()
        {
            var kind = Collectors.KindOf(this.gameObject);
            if (kind != null) m_kind = kind.Value;
            _nview = GetComponent<ZNetView>();
            if (Live)
            {
                // Registered on every client, but RPC_Take itself does nothing unless this client
                // owns the ZDO.
                _nview.Register("MP_CollectorTake", new System.Action<long>(RPC_Take));
                // The random first delay of one to three seconds staggers collectors that load
                // together.
                InvokeRepeating(nameof(Work), Random.Range(1f, 3f), 5f);
            }
        }

        private int Level()
        {
            if (!Live) return 0;
            return _nview.GetZDO().GetInt(LevelKey, 0);
        }

        private Collectors.State CurrentState()
        {
            if (!Live) return Collectors.State.Off;
            return (Collectors.State)_nview.GetZDO().GetInt(StateKey, 0);
        }

        // runs every five seconds
        private void Work()
        {
            if (!Live || !_nview.IsOwner() || ZNet.instance == null) return;

            var zdo = _nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(LastKey, 0L);

            // the first look only sets the clock
            if (last == 0L)
            {
                zdo.Set(LastKey, now);
                return;
            }

            // the link is checked again after a while, less often once it is linked
            if (Time.time >= _linkCheck)
            {
                _linked = Collectors.Linked(m_kind, transform.position);
                _linkCheck = Time.time + (_linked ? 60f : 10f);
            }

            // switched on but not linked: only mark it so and leave the clock alone
            if (Collectors.On(m_kind) && !_linked)
            {
                // Because LastKey is not moved here, the whole unlinked span counts as elapsed
                // time on the first linked tick, so production catches up.
                if (zdo.GetInt(StateKey, 0) != (int)Collectors.State.Unlinked)
                    zdo.Set(StateKey, (int)Collectors.State.Unlinked, false);
                return;
            }

            // From here on the clock always advances, so time spent Off, Waiting or Full is
            // dropped instead of being saved.
            zdo.Set(LastKey, now);
            // Ticks are 100 ns units, so 50,000,000 ticks give 5 seconds; Max clamps a clock that
            // went backwards to zero.
            double seconds = System.Math.Max(0d, new System.TimeSpan(now - last).TotalSeconds);

            int cap = Collectors.Cap();
            // The clamp pulls an old level back under the cap if the cap was lowered.
            int level = Mathf.Clamp(zdo.GetInt(LevelKey, 0), 0, cap);

            // feathers wait out the rain, and a full one stands still unless it can empty into chests
            Collectors.State state;
            if (!Collectors.On(m_kind)) state = Collectors.State.Off;
            else if (!_linked) state = Collectors.State.Unlinked;
            else if (m_kind == Collectors.Kind.Feather && EnvMan.IsWet()) state = Collectors.State.Waiting;
            else if (level >= cap && !Collectors.FillChestsOn()) state = Collectors.State.Full;
            else state = Collectors.State.Working;

            // nothing made while not working, and what was already in progress is kept
            if (state == Collectors.State.Working)
            {
                // Seconds per item. For example, Minutes of 10 and a pace of 2 give 600 / 2 = 300
                // s. The pace is floored at 0.1, so production is at most ten times slower.
                float need = Collectors.Minutes(m_kind) * 60f / Mathf.Max(0.1f, Collectors.SeasonPace(m_kind));
                double progress = zdo.GetFloat(ProductKey, 0f) + seconds;
                // For example, a stored 250 plus 100 new seconds gives 350, so made is 1 and
                // progress drops to 50.
                int made = (int)(progress / need);
                if (made > 0)
                {
                    progress -= made * need;
                    level = Mathf.Min(cap, level + made);
                }
                // At the cap, progress is discarded so that no partial item carries over while
                // full.
                if (level >= cap) progress = 0d;
                zdo.Set(ProductKey, (float)progress);
            }

            // with chest filling on, what was made goes into a chest nearby
            if (level > 0 && Collectors.FillChestsOn())
            {
                // Push fills at most one chest per tick, and whatever does not fit stays in the
                // level for later ticks.
                level -= Push(level);
                // This can turn Working into Full when no chest took enough.
                if (level >= cap) state = Collectors.State.Full;
            }

            // Each field is written only when its value changed.
            if (zdo.GetInt(LevelKey, 0) != level) zdo.Set(LevelKey, level, false);
            if (zdo.GetInt(StateKey, 0) != (int)state) zdo.Set(StateKey, (int)state, false);
        }

        /// <summary>
        /// A shared buffer; OverlapSphereNonAlloc fills at most 256 colliders and ignores the rest.
        /// </summary>
        private static readonly Collider[] Near = new Collider[256];
        private static int _pieceMask = -1;

        // goes into the first owned, unused, unlocked and not private chest in range that has room;
        // wagons and ships are skipped
        private int Push(int count)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Collectors.SpecOf(m_kind).Item) : null;
            var source = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (source == null) return 0;

            // The layer mask is looked up once and then cached in the static field.
            if (_pieceMask < 0) _pieceMask = LayerMask.GetMask("piece");
            int found = Physics.OverlapSphereNonAlloc(transform.position, StationRules.Range("collector", 2.5f), Near, _pieceMask);
            for (int i = 0; i < found; i++)
            {
                var container = Near[i] != null ? Near[i].GetComponentInParent<Container>() : null;
                if (container == null || container.m_wagon != null || container.GetComponentInParent<Ship>() != null
                    || !container.IsOwner() || container.IsInUse()
                    || container.m_privacy == Container.PrivacySetting.Private
                    || ChestLock.Locked(container)) continue;
                var inv = container.GetInventory();
                if (inv == null) continue;

                var clone = source.m_itemData.Clone();
                clone.m_dropPrefab = prefab;
                // A probe with a stack of one lets InventoryTools.Room report how many items fit;
                // the probe is then resized to the smaller of that and count.
                clone.m_stack = 1;
                int put = Mathf.Min(InventoryTools.Room(inv, clone), count);
                if (put <= 0) continue;
                clone.m_stack = put;
                // Only the first chest that accepts receives items; if AddItem fails, the loop
                // moves on to the next container.
                if (inv.AddItem(clone)) return put;
            }
            return 0;
        }

        public string GetHoverText()
        {
            var spec = Collectors.SpecOf(m_kind);
            string name = Localization.instance.Localize(Loc.Token(spec.Key + "_name"));
            if (!Live) return name;

            int level = Level();
            int cap = Collectors.Cap();
            string state;
            switch (CurrentState())
            {
                case Collectors.State.Off: state = Loc.T("collectors_state_off"); break;
                case Collectors.State.Unlinked: state = Loc.T(spec.Key + "_unlinked"); break;
                case Collectors.State.Waiting: state = Loc.T("collectors_state_rain"); break;
                case Collectors.State.Full: state = Loc.T("collectors_state_full"); break;
                default: state = Loc.T("collectors_state_working"); break;
            }

            string text = name + " ( " + state + ", " + level + " / " + cap + " )";
            if (CurrentState() == Collectors.State.Working && level < cap)
            {
                float need = Collectors.Minutes(m_kind) * 60f / Mathf.Max(0.1f, Collectors.SeasonPace(m_kind));
                float remainder = Mathf.Max(0f, need - _nview.GetZDO().GetFloat(ProductKey, 0f));
                // Minutes are rounded up, so a need of 300 s with 250 done shows 50 s as 1 minute.
                text += "\n" + Loc.T("collectors_next", Mathf.CeilToInt(remainder / 60f));
                if (Collectors.SeasonPace(m_kind) != 1f)
                    text += "\n" + Loc.T("collectors_season", Seasons.NameOf(Seasons.Current));
            }
            if (Collectors.FillChestsOn()) text += "\n" + Loc.T("collectors_chest");
            // The $KEY_Use token is resolved by the Localize call on the whole text.
            if (level > 0) text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T(spec.Key + "_take");
            return Localization.instance.Localize(text);
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize(Loc.Token(Collectors.SpecOf(m_kind).Key + "_name"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !Live) return false;
            // Returning true without a take consumes the interaction when ward access is denied.
            if (!PrivateArea.CheckAccess(this.transform.position, 0f, true, false)) return true;
            if (Level() <= 0) return false;
            _nview.InvokeRPC("MP_CollectorTake");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public float GetHoverOffset() { return 0f; }

        // drops everything collected as full stacks
        private void RPC_Take(long sender)
        {
            // The level is read and cleared only on the owner, so two takes cannot both drop the
            // same items.
            if (!Live || !_nview.IsOwner()) return;
            int level = Level();
            if (level <= 0) return;
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Collectors.SpecOf(m_kind).Item) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            // The level is zeroed before spawning, so a repeated RPC finds nothing to take.
            _nview.GetZDO().Set(LevelKey, 0, false);
            // At least 1, so a zero stack size cannot stall the loop. For example, a level of 120
            // with a maximum of 50 drops 50, 50 and 20.
            int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            var pos = transform.position + Vector3.up * 0.75f;
            while (level > 0)
            {
                int take = Mathf.Min(max, level);
                level -= take;
                var item = Object.Instantiate(prefab, pos + Random.insideUnitSphere * 0.2f, Quaternion.identity).GetComponent<ItemDrop>();
                if (item != null) item.SetStack(take);
            }
        }
    }
}
