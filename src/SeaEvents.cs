using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Sea events raised ahead of a ship in deep water.
    ///
    /// The events:
    ///     a wreck - a sunk karve with crates of loot floating around it.
    ///     survivors - a wreck with people aboard; pulling them up pays coins and a gem.
    ///     trader / fisher - a trading boat with its own stall, off to one side of the ship.
    ///     raid - raider ships sent at the player.
    ///     merchant - a merchant ship with raiders sent after it.
    ///     swarm - a pack of the kraken's spawn.
    ///     serpent - one serpent, two on a rough sea.
    ///     kraken - the kraken itself.
    ///
    /// The plain roll follows the tier of the water; the paced roll follows the sea's pressure as
    /// well. Each event lands 95-140 m ahead of the ship, up to 40 degrees either side of its
    /// heading. A marker holds the event's kind, tier and end time on its ZDO, so every client
    /// builds the same look.
    /// </summary>
    internal sealed class SeaEvents : MonoBehaviour
    {
        internal const string MarkerName = "MP_SeaMarker";

        internal const int Wreck = 10;
        internal const int Survivors = 11;
        internal const int Swarm = 12;
        internal const int Raid = 13;
        internal const int Kraken = 14;
        internal const int Merchant = 15;
        internal const int Trader = 16;
        internal const int Fisher = 17;
        internal const int Serpent = 18;

        private static bool _made;
        private float _next;

        internal static readonly List<SeaMarker> Markers = new List<SeaMarker>();

        internal static void Register()
        {
            if (_made) return;
            _made = true;
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(MarkerName, true);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("The sea event marker could not be made, so sea events stay off.");
                return;
            }
            // Colliders and meshes go, so a marker cannot be hovered or built against.
            foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(col);
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                Object.DestroyImmediate(mr);
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                Object.DestroyImmediate(mf);
            prefab.GetComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent<SeaMarker>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 20f;
            if (!LivingWater.On || LivingWater.Rate <= 0f || ZNetScene.instance == null) return;
            if (SeaTime.BusierOn) return;
            var me = Player.m_localPlayer;
            var ship = LivingWater.ShipOf(me);
            if (me == null || ship == null) return;
            var zv = ship.GetComponent<ZNetView>();
            // Only the ship's owner rolls, so a crew of several players does not roll the same
            // ship several times.
            if (zv == null || !zv.IsValid() || !zv.IsOwner()) return; // only the ship's owner rolls
            var pos = ship.transform.position;
            if (!LivingWater.Deep(pos, 12f) || Busy(pos, 320f)) return;
            // Each roll happens at most once per 20 seconds, so at a rate of 1 about 6% of rolls
            // start an event. A rate of 2 doubles that to 12%.
            if (Random.value > 0.06f * LivingWater.Rate) return;
            var rb = ship.GetComponent<Rigidbody>();
            // A ship moving slower than 1 m/s has no usable velocity direction, so its facing
            // stands in for the heading.
            Vector3 heading = rb != null && rb.linearVelocity.sqrMagnitude > 1f ? rb.linearVelocity : ship.transform.forward;
            // The heading is flattened before normalizing, so the offset stays level on the water
            // and keeps its full length.
            heading.y = 0f;
            heading = Quaternion.Euler(0f, Random.Range(-40f, 40f), 0f) * heading.normalized;
            var at = pos + heading * Random.Range(95f, 140f);
            // The tier is read at the event's spot, not at the ship, since the event lands 95-140
            // m away.
            int tier = LivingWater.Tier(at);
            int kind = Roll(tier);
            if (kind != 0) Begin(kind, at, pos, tier);
        }

        /// <summary>
        /// The pressure-paced roll: the chance of an event and the weight of the heavier
        /// ones both rise with the pressure.
        /// </summary>
        internal static void Paced(Ship ship, float pressure)
        {
            if (ship == null || LivingWater.Rate <= 0f || ZNetScene.instance == null) return;
            var pos = ship.transform.position;
            if (!LivingWater.Deep(pos, 12f) || Busy(pos, 320f)) return;
            // The chance runs from 2% at pressure 0 to 10% at pressure 100, times the rate. At
            // pressure 50 and rate 1 it is 6%.
            if (Random.value > (0.02f + 0.08f * pressure / 100f) * LivingWater.Rate) return;
            var rb = ship.GetComponent<Rigidbody>();
            Vector3 heading = rb != null && rb.linearVelocity.sqrMagnitude > 1f ? rb.linearVelocity : ship.transform.forward;
            heading.y = 0f;
            heading = Quaternion.Euler(0f, Random.Range(-40f, 40f), 0f) * heading.normalized;
            var at = pos + heading * Random.Range(95f, 140f);
            int tier = LivingWater.Tier(at);
            int kind = Pick(pressure, tier);
            if (kind != 0) Begin(kind, at, pos, tier, pressure);
        }

        /// <summary>What each pressure can be offered, with its weight.</summary>
        internal static List<KeyValuePair<int, float>> Table(float pressure, int tier)
        {
            bool bonemass = SeaTime.Bonemass;
            // Wreck and survivors are always offered, so the table is never empty and the total is
            // always positive.
            var rows = new List<KeyValuePair<int, float>> { new KeyValuePair<int, float>(Wreck, 3f), new KeyValuePair<int, float>(Survivors, 2f) };
            if (pressure >= 15f) { rows.Add(new KeyValuePair<int, float>(Trader, 1.2f)); rows.Add(new KeyValuePair<int, float>(Fisher, 1.2f)); }
            // The swarm weight grows from 1.5 at pressure 25 to 3 at pressure 100.
            if (pressure >= 25f) rows.Add(new KeyValuePair<int, float>(Swarm, 1f + 2f * pressure / 100f));
            if (LivingWater.RaidersOn && bonemass && pressure >= 35f) rows.Add(new KeyValuePair<int, float>(Merchant, 1f + pressure / 50f));
            // The raid weight starts at about 0.67 at pressure 40 and reaches about 4.67 at
            // pressure 100.
            if (LivingWater.RaidersOn && bonemass && pressure >= 40f) rows.Add(new KeyValuePair<int, float>(Raid, (pressure - 30f) / 15f));
            // The serpent weight starts at 0.5 at pressure 50 and reaches 3 at pressure 100.
            if (bonemass && pressure >= 50f) rows.Add(new KeyValuePair<int, float>(Serpent, (pressure - 40f) / 20f));
            if (SeaTime.Moder && pressure >= 85f) rows.Add(new KeyValuePair<int, float>(Kraken, 1f));
            return rows;
        }

        private static int Pick(float pressure, int tier)
        {
            var rows = Table(pressure, tier);
            float total = 0f;
            foreach (var row in rows) total += row.Value;
            // If the draw lands on the very top of the range, no row catches it and the method
            // falls through to 0, which means no event.
            float pick = Random.Range(0f, total);
            foreach (var row in rows)
            {
                pick -= row.Value;
                if (pick < 0f) return row.Key;
            }
            return 0;
        }

        /// <summary>
        /// Roll weighs only by tier. Tier 1 offers just wrecks, survivors and a light swarm, and
        /// tier 3 adds the kraken.
        /// </summary>
        private static int Roll(int tier)
        {
            var rows = new List<KeyValuePair<int, int>>
            {
                new KeyValuePair<int, int>(Wreck, 3),
                new KeyValuePair<int, int>(Survivors, 2),
                new KeyValuePair<int, int>(Swarm, tier == 1 ? 1 : 3)
            };
            if (LivingWater.RaidersOn && tier >= 2)
            {
                rows.Add(new KeyValuePair<int, int>(Raid, tier == 2 ? 2 : 3));
                rows.Add(new KeyValuePair<int, int>(Merchant, tier == 2 ? 1 : 2));
            }
            if (tier >= 3) rows.Add(new KeyValuePair<int, int>(Kraken, 1));
            int total = 0;
            foreach (var row in rows) total += row.Value;
            // The integer Random.Range excludes its top, so pick lies in 0 to total-1 and one row
            // always catches it.
            int pick = Random.Range(0, total);
            foreach (var row in rows)
            {
                pick -= row.Value;
                if (pick < 0) return row.Key;
            }
            return 0;
        }

        /// <summary>Whether a sea event already stands within range of this spot.</summary>
        internal static bool Busy(Vector3 at, float within = 320f)
        {
            foreach (var marker in Markers)
                if (marker != null && Vector3.Distance(marker.transform.position, at) < within) return true;
            foreach (var raider in SeaRaider.All)
                if (raider != null && Vector3.Distance(raider.transform.position, at) < within) return true;
            return SeaKraken.Alive(at, within) != null;
        }

        /// <summary>For the console only: start one of the named events at a spot.</summary>
        internal static bool Start(string what, Vector3 at)
        {
            var me = Player.m_localPlayer;
            if (me == null) return false;
            // The console check needs only 4 m of depth, which is shallower than the 12 m the
            // rolls ask for.
            if (!LivingWater.Deep(at, 4f)) return false;
            int kind = what switch { "wreck" => Wreck, "survivors" => Survivors, "merchant" => Merchant, "swarm" => Swarm, "trader" => Trader, "fisher" => Fisher, "serpent" => Serpent, _ => 0 };
            var ship = LivingWater.ShipOf(me);
            if (kind != 0) return Begin(kind, at, me.transform.position, LivingWater.Tier(at), ship != null ? SeaTime.Read(ship) : 0f);
            return false;
        }

        private static bool Begin(int kind, Vector3 at, Vector3 from, int tier) => Begin(kind, at, from, tier, 0f);

        private static bool Begin(int kind, Vector3 at, Vector3 from, int tier, float pressure)
        {
            // Every event is set at the water height at its spot.
            at.y = LivingWater.Water(at);
            switch (kind)
            {
                case Trader:
                case Fisher:
                    // off to the side, and somewhere deep enough to anchor
                    var side = Vector3.Cross(Vector3.up, (at - from).normalized) * 25f;
                    at += side;
                    at.y = LivingWater.Water(at);
                    // A trading boat needs 5 m of depth at the shifted spot. If that fails, or no
                    // marker is made, the event fails with no shout.
                    if (!LivingWater.Deep(at, 5f) || Mark(kind, at, tier, 300f) == null) return false;
                    SeaLife.Shout(from, kind == Trader ? "sea_trader_seen" : "sea_fisher_seen");
                    return true;
                case Serpent:
                {
                    // one serpent, two now and then under high pressure; each needs deep water
                    int count = pressure >= 75f && Random.value < 0.4f ? 2 : 1;
                    int made = 0;
                    for (int i = 0; i < count; i++)
                    {
                        var spot = at + new Vector3(Random.Range(-10f, 10f), 0f, Random.Range(-10f, 10f));
                        spot.y = LivingWater.Water(spot) - 1f;
                        if (LivingWater.Deep(spot, 8f) && LivingWater.Spawn("Serpent", spot, Quaternion.LookRotation(from - spot)) != null) made++;
                    }
                    if (made > 0) SeaLife.Shout(from, "sea_serpent_seen");
                    return made > 0;
                }
                case Kraken:
                {
                    // No second kraken is summoned while one lives within 1500 m.
                    var one = SeaKraken.Alive(at, 1500f) != null ? null : SeaKraken.SummonAt(at, from);
                    if (one == null) return false;
                    var izv = one.GetComponent<ZNetView>();
                    // The summoned kraken is flagged wild on its ZDO.
                    if (izv != null && izv.IsValid()) izv.GetZDO().Set("MP_lw_wild", true);
                    Mark(Kraken, at, tier, 900f);
                    return true;
                }
                case Raid:
                    if (SeaRaider.Launch(at, tier, from, SeaRaider.Crew.Auto, null) == null) return false;
                    Mark(Raid, at, tier, 600f);
                    return true;
                case Merchant:
                {
                    // the trader is set down first and the ambushers are sent after him
                    var trader = SeaRaider.Merchant(at, from + (at - from) * 2f);
                    if (trader == null) return false;
                    // The ambushers start 40 m past the merchant on the far side from the ship and
                    // are aimed at him. The merchant counts as started even if this launch fails.
                    SeaRaider.Launch(at - (from - at).normalized * 40f, tier, at, SeaRaider.Crew.Auto, trader);
                    Mark(Merchant, at, tier, 600f);
                    SeaLife.Shout(from, "lw_merchant_seen");
                    return true;
                }
                case Swarm:
                    // Swarm size is 2 + tier + 0 or 1, plus 1 for every full 35 of pressure. At
                    // tier 3 and pressure 70 that is 7 or 8.
                    SeaKraken.Spawns(at, tier, 2 + tier + Random.Range(0, 2) + (int)(pressure / 35f));
                    Mark(Swarm, at, tier, 480f);
                    return true;
                default:
                    // A wreck says nothing, so it gets no warning
                    return Mark(kind, at, tier, 600f) != null;
            }
        }

        /// <summary>
        /// The shared marker: its kind, tier and end time on its own ZDO, so every client
        /// builds the same look.
        /// </summary>
        private static GameObject Mark(int kind, Vector3 at, int tier, float seconds)
        {
            var go = LivingWater.Spawn(MarkerName, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var zv = go != null ? go.GetComponent<ZNetView>() : null;
            if (zv == null || !zv.IsValid()) return null;
            var z = zv.GetZDO();
            z.Set("MP_lw_kind", kind);
            z.Set("MP_lw_tier", tier);
            // The end time is server time, saved as a float, and read back by every client.
            z.Set("MP_lw_until", (float)(ZNet.instance.GetTimeSeconds() + seconds));
            var marker = go.GetComponent<SeaMarker>();
            // Begin runs only where the marker is made, so the crates are spawned once, not once
            // per client.
            if (marker != null) marker.Begin();
            return go;
        }

        internal static int ClearAll()
        {
            var me = Player.m_localPlayer;
            if (me == null || ZNetScene.instance == null) return 0;
            var at = me.transform.position;
            int removed = 0;
            // The loops walk copies of the lists, because Remove destroys objects and OnDestroy
            // takes them out of Markers.
            foreach (var marker in new List<SeaMarker>(Markers))
                if (marker != null && Vector3.Distance(marker.transform.position, at) < 400f && Remove(marker.gameObject)) removed++;
            foreach (var raider in new List<SeaRaiderShip>(SeaRaider.All))
                if (raider != null && Vector3.Distance(raider.transform.position, at) < 400f) { raider.Clear(); removed++; }
            removed += SeaHazard.ClearNear(at, 400f);
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
                if (c != null && (LivingWater.Is(c, "MP_Kraken") || LivingWater.Is(c, "MP_KrakenSpawn")) && Vector3.Distance(c.transform.position, at) < 400f && Remove(c.gameObject)) removed++;
            return removed;
        }

        internal static bool Remove(GameObject thing)
        {
            var zv = thing != null ? thing.GetComponent<ZNetView>() : null;
            if (zv == null || !zv.IsValid() || ZNetScene.instance == null) return false;
            // Ownership is claimed first, since the destroy is meant to come from the owner.
            if (!zv.IsOwner()) zv.ClaimOwnership();
            // The boss count is dropped before the object goes.
            KrakenBrain.DropBossCount(thing.GetComponent<Character>());
            ZNetScene.instance.Destroy(thing);
            return true;
        }
    }
}
