/*
 * Keeps wear on a fitted ship hull as one letter per plank in a ZDO string, and turns that wear
 * into slower sailing, leaked health, drawn holes and mending. Hits reach the planks through
 * Harmony patches on WearNTear: a prefix records the owner's health before RPC_Damage, and a
 * postfix passes the loss to TakeHit, which drains the planks nearest the hit point. Each
 * ShipPlankRig polls the string to draw holes and count them for Drag, while only the owner leaks
 * health and spends wood and resin from the hold. A repair at full health is let through when
 * planks are worn, and every repair clears the string.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Wear on a fitted hull, kept plank by plank on the ship's ZDO as a string. Holes slow the
    /// ship and leak its health, and are mended from the hold or by a repair.
    /// </summary>
    internal static class ShipPlanks
    {
        /// <summary>
        /// ZDO key for the plank string; an empty or absent value means every plank is sound.
        /// </summary>
        internal const string Key = "MP_sy_planks";

        /// <summary>
        /// A sound plank.
        /// </summary>
        internal const int Full = 20;

        /// <summary>
        /// Below this a plank is a hole rather than wear.
        /// </summary>
        internal const int HoleBelow = 7;
        /// <summary>
        /// Seconds between leak ticks on the owner.
        /// </summary>
        internal const float LeakEvery = 5f;

        /// <summary>
        /// The share of the ship's own health lost per low hole at each leak.
        /// </summary>
        internal const float LeakShare = 0.0025f;
        /// <summary>
        /// Leaking stops at this share of the ship's maximum health.
        /// </summary>
        internal const float LeakFloor = 0.25f;
        /// <summary>
        /// Seconds between attempts to mend from the hold.
        /// </summary>
        internal const float StoresEvery = 10f;

        /// <summary>
        /// No hit within this long before the hold is spent on mending.
        /// </summary>
        internal const float StoresQuiet = 20f;
        /// <summary>
        /// Plank points given to the weakest plank for each wood and resin taken from the hold.
        /// </summary>
        internal const int StoresPlank = 5;
        /// <summary>
        /// Share of maximum health restored by each mend from the hold; Local also uses it as the
        /// gap that puts hole markers just outside the hull.
        /// </summary>
        internal const float StoresHull = 0.04f;

        /// <summary>
        /// Speed lost per hole of any height, down to DragFloor; Drag then squares the result.
        /// </summary>
        internal const float DragPerHole = 0.03f;
        internal const float DragFloor = 0.7f;

        internal static Synced<bool> Enabled;

        /// <summary>
        /// True only when the shipyard is on and the synced plank setting exists and is set.
        /// </summary>
        internal static bool On
        {
            get { return Shipyard.On && Enabled != null && Enabled.Value; }
        }

        /// <summary>
        /// The number of planks on a fitted hull.
        /// </summary>
        internal static int Count(ShipyardShip fit)
        {
            if (fit == null || !fit.Fitted || fit.Hull == null)
            {
                return 0;
            }

            // Zero for a null, unfitted or hull-less ship, and never negative, so callers can use
            // it directly as an array length.
            return Mathf.Max(0, fit.Hull.Planks);
        }
        /// <summary>
        /// Decodes one letter per plank, where 'a' is 0 and 'u' is Full, and later letters clamp to
        /// Full. A null, empty or wrong-length string leaves every plank at Full, so a hull whose
        /// plank count changed starts out sound. For example, count 4 and "uufa" give 20, 20, 5, 0.
        /// </summary>
        internal static int[] Read(string text, int count)
        {
            int[] result = new int[Mathf.Max(0, count)];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Full;
            }

            if (string.IsNullOrEmpty(text) || text.Length != result.Length)
            {
                return result;
            }

            for (int i = 0; i < result.Length; i++)
            {
                result[i] = Mathf.Clamp(text[i] - 'a', 0, Full);
            }

            return result;
        }

        /// <summary>
        /// All sound is stored as the empty string, so a ship that has never been touched costs
        /// its ZDO nothing.
        /// </summary>
        internal static string Write(int[] values)
        {
            bool sound = true;
            StringBuilder text = new StringBuilder(values.Length);
            // Each value is clamped to 0..Full and written as 'a' plus the value, the reverse of
            // Read: 20, 20, 5, 0 becomes "uufa".
            foreach (int raw in values)
            {
                int value = Mathf.Clamp(raw, 0, Full);
                sound &= value >= Full;
                text.Append((char)('a' + value));
            }

            return sound ? "" : text.ToString();
        }
        internal static bool Holed(int value)
        {
            // Values 0 to 6 count as holes; 7 and up are only wear.
            return value < HoleBelow;
        }

        /// <summary>
        /// The plank rows up the hull's side.
        /// </summary>
        internal static int Strakes(Shipyard.Hull hull)
        {
            // A missing hull counts as one row, so the divisions by this value in Low and Local
            // still work for a null hull.
            return hull == null ? 1 : hull.Strakes;
        }

        /// <summary>
        /// Whether a plank sits in the lower rows of the hull.
        /// </summary>
        internal static bool Low(Shipyard.Hull hull, int index)
        {
            int strakes = Strakes(hull);
            // Planks come in side-by-side pairs, so index / 2 is the pair, and its remainder by
            // the row count is the row. The lower half of the rows, and always at least the bottom
            // row, count as low. With 4 rows, indices 0 to 3 fall in rows 0 and 1 and are low,
            // while 4 to 7 are not.
            int row = index / 2 % strakes;
            return row < Mathf.Max(1, strakes / 2);
        }
        /// <summary>
        /// Places a plank in the ship's local space: even indices on the -x side and odd ones on
        /// +x. Pairs fill the rows from the bottom up, then move to the next band along the hull.
        /// Bands spread evenly over the middle 76% of the hull's length, and rows over 0.85 units
        /// rising from 0.75 below the deck. With 12 planks and 3 rows, index 7 is pair 3, row 0,
        /// band 1 of 2, so z is the centre plus 0.19 of the length.
        /// </summary>
        internal static Vector3 Local(ShipyardShip fit, int index)
        {
            int count = Count(fit);
            int strakes = Strakes(fit.Hull);
            int bands = Mathf.Max(1, count / 2);
            int across = Mathf.Max(1, Mathf.CeilToInt((float)bands / strakes));

            int side = index % 2 == 0 ? -1 : 1;
            int pair = index / 2;
            int height = pair % strakes;
            int along = pair / strakes;

            float z = fit.HullCentre + fit.HullLength * (-0.38f + (0.76f * (along + 0.5f) / across));
            float y = fit.DeckY - 0.75f + (0.85f * (height + 0.5f) / strakes);
            return new Vector3(side * (fit.HalfWidthAt(z, y) + StoresHull), y, z);
        }
        /// <summary>
        /// Returns the plank closest to a world point by squared distance in the ship's local
        /// space, skipping planks already at 0. Ties keep the lower index, and the result is -1
        /// once every plank is at 0.
        /// </summary>
        internal static int Nearest(ShipyardShip fit, int[] values, Vector3 world)
        {
            Vector3 point = fit.transform.InverseTransformPoint(world);
            int chosen = -1;
            float best = float.MaxValue;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] <= 0)
                {
                    continue;
                }

                float d = (Local(fit, i) - point).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    chosen = i;
                }
            }

            return chosen;
        }

        /// <summary>
        /// Planks that are holed, optionally only the low ones.
        /// </summary>
        internal static int CountHoled(ShipyardShip fit, bool lowOnly)
        {
            // The !fit test uses Unity's null check, so a destroyed ship also counts as none.
            if (!On || !fit)
            {
                return 0;
            }

            int count = Count(fit);
            if (count <= 0)
            {
                return 0;
            }

            int[] planks = Read(fit.View.GetZDO().GetString(Key, ""), count);
            int holed = 0;
            for (int i = 0; i < planks.Length; i++)
            {
                if (!Holed(planks[i]))
                {
                    continue;
                }

                if (!lowOnly || Low(fit.Hull, i))
                {
                    holed++;
                }
            }

            return holed;
        }
        internal static void TakeHit(ShipyardShip fit, WearNTear wear, Vector3 point, float damage)
        {
            int count = Count(fit);
            // Only the ZDO owner changes the string.
            if (!On || count <= 0 || wear == null || damage <= 0f || !fit.View.IsOwner())
            {
                return;
            }

            ZDO zdo = fit.View.GetZDO();
            int[] planks = Read(zdo.GetString(Key, ""), count);
            // wear.m_health is treated as the maximum here, with current health read from the ZDO
            // elsewhere; the floor of 1 keeps the division below finite on a very weak hull.
            float apiece = Mathf.Max(1f, wear.m_health / count);

            // The damage as a share of one plank's health, in plank points, taken from the
            // planks nearest the hit.
            int strikes = Mathf.Max(1, Mathf.RoundToInt(damage / apiece * 20f));
            // Each pass drains the nearest plank that is not yet empty, so the points spill
            // outward from the hit. With maximum health 1000 and 20 planks, a plank is worth 50
            // health, and 75 damage gives 30 points: the nearest plank loses all 20 and the next
            // nearest loses 10. The loop also ends once Nearest finds every plank empty.
            while (strikes > 0)
            {
                int at = Nearest(fit, planks, point);
                if (at < 0)
                {
                    break;
                }

                int used = Mathf.Min(strikes, planks[at]);
                planks[at] -= used;
                strikes -= used;
            }

            zdo.Set(Key, Write(planks));
        }

        /// <summary>
        /// Raises the weakest worn plank by the amount, and does nothing where there is nothing
        /// to mend.
        /// </summary>
        internal static bool MendWeakest(ShipyardShip fit, int amount)
        {
            int count = Count(fit);
            // Only the owner mends; false also comes back when no plank is below Full.
            if (count <= 0 || !fit.View.IsOwner())
            {
                return false;
            }

            ZDO zdo = fit.View.GetZDO();
            int[] planks = Read(zdo.GetString(Key, ""), count);
            int worst = -1;
            for (int i = 0; i < planks.Length; i++)
            {
                if (planks[i] >= Full)
                {
                    continue;
                }

                // Strict less-than keeps the first of several equally worn planks. With 20, 3, 3,
                // 15 and amount 5, index 1 rises to 8.
                if (worst < 0 || planks[i] < planks[worst])
                {
                    worst = i;
                }
            }

            if (worst < 0)
            {
                return false;
            }

            planks[worst] = Mathf.Min(Full, planks[worst] + amount);
            zdo.Set(Key, Write(planks));
            return true;
        }

        /// <summary>
        /// Whether the hull has any worn plank.
        /// </summary>
        internal static bool NeedsMending(WearNTear wear)
        {
            ShipyardShip fit;
            if (!On
                || wear == null
                || !wear.TryGetComponent(out fit)
                || Count(fit) <= 0
                || fit.View == null
                || !fit.View.IsValid())
            {
                return false;
            }

            // Relies on Write storing an all-sound hull as the empty string, so any stored text
            // means some plank is worn.
            string text = fit.View.GetZDO().GetString(Key, "");
            return !string.IsNullOrEmpty(text);
        }
        internal static void MendAll(ZNetView view)
        {
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            // The write is skipped when the string is already empty, leaving the ZDO untouched.
            if (!string.IsNullOrEmpty(view.GetZDO().GetString(Key, "")))
            {
                view.GetZDO().Set(Key, "");
            }
        }
        internal static float Drag(Ship ship)
        {
            ShipPlankRig rig;
            if (!On || ship == null || !ship.TryGetComponent(out rig))
            {
                return 1f;
            }

            // Holes is the count kept by ShipPlankRig.Look. Four holes give 0.88, squared to about
            // 0.77; ten or more hit the 0.7 floor, squared to 0.49. A ship without a rig, or with
            // planks off, gets 1.
            float drag = Mathf.Max(DragFloor, 1f - (DragPerHole * rig.Holes));

            return drag * drag;
        }
    }

    /// <summary>
    /// Draws the holes, and runs the leaking and the mending from the hold, on one ship.
    /// </summary>
    internal sealed class ShipPlankRig : MonoBehaviour
    {
        /// <summary>
        /// Near-black tint for the hole bars.
        /// </summary>
        private static readonly Color HoleColour = new Color(0.07f, 0.06f, 0.05f);

        /// <summary>
        /// Holed planks as last drawn by Look and read by ShipPlanks.Drag; it is kept up to date on
        /// every client, not only the owner.
        /// </summary>
        internal int Holes;
        /// <summary>
        /// Time of the last damaging hit, set by the RPC_Damage postfix; the start value lets the
        /// hold mend straight away.
        /// </summary>
        internal float LastHit = -999f;

        private ShipyardShip _fit;
        private WearNTear _wear;
        private Container _hold;
        private GameObject _looks;
        /// <summary>
        /// The plank string last drawn; it starts null, so the first Look always runs.
        /// </summary>
        private string _shown;
        /// <summary>
        /// Next run times for drawing, leaking and the hold; starting at 0 makes each one run on
        /// the first Update.
        /// </summary>
        private float _nextLook;
        private float _nextLeak;
        private float _nextStores;
        /// <summary>
        /// Until this is called, _fit is null and Update returns at once. The hold is the first
        /// Container among the children, inactive ones included.
        /// </summary>
        internal void Setup(ShipyardShip fit)
        {
            _fit = fit;
            _wear = GetComponent<WearNTear>();
            _hold = GetComponentInChildren<Container>(true);
        }
        private void Update()
        {
            if (!_fit || _fit.View == null || !_fit.View.IsValid())
            {
                return;
            }

            float now = Time.time;
            if (now >= _nextLook)
            {
                // Drawing runs every half second on every client, so all players see the holes;
                // leaking and mending below are left to the owner of a fitted ship.
                _nextLook = now + 0.5f;
                Look();
            }

            if (!_fit.View.IsOwner() || !_fit.Fitted || !Shipyard.On)
            {
                return;
            }

            if (now >= _nextLeak)
            {
                _nextLeak = now + ShipPlanks.LeakEvery;
                Leak();
            }

            if (now >= _nextStores)
            {
                _nextStores = now + ShipPlanks.StoresEvery;

                // Not soon after a hit.
                if (now - LastHit >= ShipPlanks.StoresQuiet)
                {
                    Stores();
                }
            }
        }
        private void Look()
        {
            // With planks off or the hull unfitted, the string is treated as empty, which clears
            // the drawn holes.
            string text = ShipPlanks.On && _fit.Fitted
                ? _fit.View.GetZDO().GetString(ShipPlanks.Key, "")
                : "";
            if (text == _shown)
            {
                return;
            }

            _shown = text;
            // Any change rebuilds every hole marker from scratch.
            if (_looks != null)
            {
                Destroy(_looks);
                _looks = null;
            }

            Holes = 0;
            int count = ShipPlanks.Count(_fit);
            if (string.IsNullOrEmpty(text) || count <= 0)
            {
                return;
            }

            int[] planks = ShipPlanks.Read(text, count);
            for (int i = 0; i < planks.Length; i++)
            {
                if (!ShipPlanks.Holed(planks[i]))
                {
                    continue;
                }

                Holes++;

                // Made on the first hole rather than at setup, so a ship nobody has struck
                // carries none of this.
                if (_looks == null)
                {
                    _looks = new GameObject("MP_ShipHoles");
                    _looks.transform.SetParent(transform, false);

                    Rigidbody body = _looks.AddComponent<Rigidbody>();
                    // Made kinematic and without gravity, so physics forces do not move the
                    // markers.
                    body.isKinematic = true;
                    body.useGravity = false;
                }

                Vector3 position = ShipPlanks.Local(_fit, i);
                // A plank worn to 0 draws a bar 1 unit long along the hull, and any other hole a
                // bar 0.64 long.
                float half = planks[i] <= 0 ? 0.5f : 0.32f;
                GameObject bar = ShipyardFrame.Lay(
                    "beam",
                    _looks.transform,
                    position + new Vector3(0f, 0f, -half),
                    position + new Vector3(0f, 0f, half),
                    Vector3.up,
                    half * 0.8f,
                    0.04f);
                ShipyardFrame.Tint(bar, HoleColour);
            }
        }

        /// <summary>
        /// The hull taking on water: each low hole costs a share of the ship's health, down to
        /// a floor.
        /// </summary>
        private void Leak()
        {
            // Only holes in the low rows leak. With maximum health 1000 and 3 low holes, each tick
            // takes 7.5 health every 5 seconds until health reaches 250.
            int holed = ShipPlanks.CountHoled(_fit, true);
            if (holed <= 0 || _wear == null)
            {
                return;
            }

            ZDO zdo = _fit.View.GetZDO();
            // Current health comes from the ZDO, falling back to the maximum when unset.
            float was = zdo.GetFloat(ZDOVars.s_health, _wear.m_health);
            float floor = _wear.m_health * ShipPlanks.LeakFloor;
            if (was <= floor)
            {
                return;
            }

            float heals = Mathf.Max(floor, was - (_wear.m_health * ShipPlanks.LeakShare * holed));
            zdo.Set(ZDOVars.s_health, heals);
            // The new health is written, then announced to every peer through the game's
            // health-changed RPC.
            _fit.View.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", heals);
        }
        private void Stores()
        {
            // Mending needs the hold, stores on the ship as Shipyard.HasStores judges them, and
            // nobody using the hold at the time.
            if (_wear == null || _hold == null || !Shipyard.HasStores(_fit) || _hold.IsInUse())
            {
                return;
            }

            ZDO zdo = _fit.View.GetZDO();
            float was = zdo.GetFloat(ZDOVars.s_health, _wear.m_health);
            bool planked = ShipPlanks.On && !string.IsNullOrEmpty(zdo.GetString(ShipPlanks.Key, ""));

            // Nothing to do when the hull is at full health and no plank is worn.
            if (was >= _wear.m_health - 0.5f && !planked)
            {
                return;
            }

            Inventory inventory = _hold.GetInventory();
            // Items are matched by their shared display name, looked up from the prefab name; a
            // missing prefab stops the mend.
            string wood = SharedName("Wood");
            string resin = SharedName("Resin");
            if (inventory == null
                || wood == null
                || resin == null
                || inventory.CountItems(wood, -1, true) < 1
                || inventory.CountItems(resin, -1, true) < 1)
            {
                return;
            }

            // One wood and one resin are spent per mend, whether it goes to a plank, to health, or
            // to both.
            inventory.RemoveItem(wood, 1, -1, true);
            inventory.RemoveItem(resin, 1, -1, true);

            if (planked)
            {
                ShipPlanks.MendWeakest(_fit, ShipPlanks.StoresPlank);
            }

            // Health rises by 4% of the maximum, capped at the maximum: 900 of 1000 becomes 940.
            float heals = Mathf.Min(_wear.m_health, was + (_wear.m_health * ShipPlanks.StoresHull));
            if (heals > was)
            {
                zdo.Set(ZDOVars.s_health, heals);
                _fit.View.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", heals);
            }
        }
        private static string SharedName(string prefab)
        {
            ItemDrop.ItemData.SharedData soul = Shipyard.Shared(prefab);
            return soul == null ? null : soul.m_name;
        }
    }
    /// <summary>
    /// Hooks WearNTear so that damage to a rigged ship wears its planks and repairs mend them; each
    /// patch catches its own errors and falls back to the game's behaviour.
    /// </summary>
    [HarmonyPatch]
    internal static class ShipPlankPatches
    {
        /// <summary>
        /// Set on the first error, so Tell logs only once per session.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Reads and writes the game's private m_lastRepair; it may be null, and MendHoles then
        /// leaves every repair to the game.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, float> LastRepair =
            SafeAccess.FieldRef<WearNTear, float>("m_lastRepair");

        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static void Before(WearNTear __instance, HitData hit, out float __state)
        {
            // A value of -1 tells the postfix to skip. It stays -1 unless this client owns a valid
            // ship that carries a ShipPlankRig.
            __state = -1f;
            if (!Shipyard.On || __instance == null || hit == null)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            if (__instance.GetComponent<ShipPlankRig>() == null)
            {
                return;
            }

            // Health before the game applies the hit, read from the ZDO.
            __state = view.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static void After(WearNTear __instance, HitData hit, float __state)
        {
            if (__state <= 0f || hit == null)
            {
                return;
            }

            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return;
                }

                // Health actually lost during RPC_Damage; a hit that did no damage changes
                // nothing.
                float apiece = __state - view.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health);
                if (apiece <= 0f)
                {
                    return;
                }

                // The rig is present because the prefix set __state only when it was. Marking the
                // hit holds back mending from the hold for StoresQuiet seconds.
                __instance.GetComponent<ShipPlankRig>().LastHit = Time.time;

                // The Ashlands sea wears the hull's health without holing its planks.
                if (hit.m_hitType != HitData.HitType.AshlandsOcean)
                {
                    ShipPlanks.TakeHit(__instance.GetComponent<ShipyardShip>(), __instance, hit.m_point, apiece);
                }
            }
            catch (System.Exception ex)
            {
                Tell(ex);
            }
        }

        /// <summary>
        /// A hull at full health that still has worn planks takes a repair anyway, which mends
        /// the planks.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Repair")]
        private static bool MendHoles(WearNTear __instance, ref bool __result)
        {
            try
            {
                // Returning true lets the game's own Repair run. That happens when the field ref
                // is missing or no plank is worn.
                if (LastRepair == null || !ShipPlanks.NeedsMending(__instance))
                {
                    return true;
                }

                ZNetView view = __instance.GetComponent<ZNetView>();
                // A hull below full health is left to the game's own Repair.
                if (view.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health) < __instance.m_health)
                {
                    return true;
                }

                __result = false;
                // A repair within one second of the last is refused with false, using the game's
                // own last-repair time. Otherwise the time is stamped and RPC_Repair is invoked,
                // and its Repaired postfix clears the planks.
                if ((Time.time - LastRepair(__instance)) < 1f)
                {
                    return false;
                }

                LastRepair(__instance) = Time.time;
                view.InvokeRPC("RPC_Repair");
                __result = true;
                return false;
            }
            catch (System.Exception ex)
            {
                Tell(ex);
                // On an error, the game's Repair runs as usual.
                return true;
            }
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "RPC_Repair")]
        private static void Repaired(WearNTear __instance)
        {
            try
            {
                // Only ships with a rig are touched, and MendAll itself acts only on the ZDO
                // owner.
                if (__instance != null && __instance.GetComponent<ShipPlankRig>() != null)
                {
                    ShipPlanks.MendAll(__instance.GetComponent<ZNetView>());
                }
            }
            catch (System.Exception ex)
            {
                Tell(ex);
            }
        }
        private static void Tell(System.Exception ex)
        {
            // Only the first error is logged; later ones are caught without a message.
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogError("Ship planks tripped up. The ship takes damage the game's own way, and this is only logged once. " + ex);
            }
        }
    }
}
