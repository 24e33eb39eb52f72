using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// Where a guard keeps watch: the torches you put down with a number, and
    /// the circuit they make when taken in order.
    internal static class CompanionPatrol
    {
        internal const string TorchPrefab = "MP_GuardTorch";
        private const string BaseTorch = "piece_groundtorch_wood";
        internal const string NumberKey = "MP_Waypoint";

        /// How far from the guard a numbered torch still counts toward its
        /// route.
        internal const float RouteReach = 60f;
        /// <summary>
        /// Torch numbers run from 1 to MostNumbers, and 0 means not yet numbered.
        /// </summary>
        internal const int MostNumbers = 12;
        internal const float ArriveReach = 2.2f;

        internal static Piece TorchPiece;

        internal static bool On
        {
            // Patrols also need the jobs feature to be on.
            get { return Plugin.GuardPatrols != null && Plugin.GuardPatrols.Value && CompanionJobs.On; }
        }

        /// Kept between 5 and 300 seconds, so a value typed into the file
        /// cannot read as broken.
        internal static float WatchSeconds
        {
            get
            {
                return Mathf.Clamp(
                    Plugin.GuardWatchSeconds != null ? Plugin.GuardWatchSeconds.Value : 20, 5, 300);
            }
        }

        internal static void Register()
        {
            try
            {
                // Without the base torch there is nothing to clone, so the piece is never
                // registered.
                if (PrefabManager.Instance.GetPrefab(BaseTorch) == null)
                {
                    Plugin.Log.LogWarning("Could not find '" + BaseTorch + "', so the guard waypoint torch"
                        + " will be unavailable.");
                    return;
                }

                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(TorchPrefab, BaseTorch);
                if (clone == null || clone.GetComponent<Piece>() == null)
                {
                    Plugin.Log.LogWarning("Could not clone '" + BaseTorch + "', so the guard waypoint torch"
                        + " will be unavailable.");
                    return;
                }

                clone.AddComponent<GuardWaypoint>();

                var pieceConfig = new PieceConfig()
                {
                    Name = Loc.Token("jobs_torch_name"),
                    Description = Loc.Token("jobs_torch_desc"),
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = CraftingStations.Workbench,
                    Requirements = new[]
                    {
                        new RequirementConfig() { Item = "Wood", Amount = 2, Recover = true },
                        new RequirementConfig() { Item = "Resin", Amount = 2, Recover = false }
                    }
                };

                // fixReference is false because the clone comes from a prefab the game already has
                // loaded.
                var piece = new CustomPiece(clone, fixReference: false, pieceConfig);
                if (PieceManager.Instance.AddPiece(piece) && piece.Piece != null)
                {
                    TorchPiece = piece.Piece;
                    // Hidden from every tool while patrols are off.
                    TorchPiece.m_enabled = On;
                    Plugin.Log.LogInfo("Registered the guard waypoint torch.");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not make the guard waypoint torch, so guards have"
                    + " no patrol route. " + ex.Message);
            }
        }

        internal static int NumberOf(GuardWaypoint torch)
        {
            ZDO zdo = torch == null ? null : CompanionJobs.ZdoOf(torch);
            // The stored number is clamped, so a stray ZDO value stays between 0 and 12.
            return zdo == null ? 0 : Mathf.Clamp(zdo.GetInt(NumberKey, 0), 0, MostNumbers);
        }

        /// Numbered stops within reach of wherever the guard stands, in
        /// number order, the nearer first where numbers are alike.
        internal static List<Vector3> Route(Vector3 start)
        {
            var chosen = new List<GuardWaypoint>();
            foreach (GuardWaypoint spot in GuardWaypoint.All)
            {
                if (spot == null || !CompanionJobs.Placed(spot))
                {
                    continue;
                }
                // Distance is measured flat, ignoring height, so torches on other floors within 60
                // still count.
                if (Utils.DistanceXZ(spot.transform.position, start) <= RouteReach)
                {
                    chosen.Add(spot);
                }
            }
            // Example: two torches both numbered 2, at 5 and 10 away, come in that order after
            // torch 1.
            chosen.Sort((a, b) =>
            {
                int by = NumberOf(a).CompareTo(NumberOf(b));
                return by != 0 ? by
                    : Utils.DistanceXZ(a.transform.position, start)
                        .CompareTo(Utils.DistanceXZ(b.transform.position, start));
            });

            var route = new List<Vector3>(chosen.Count);
            foreach (GuardWaypoint spot in chosen)
            {
                route.Add(CompanionJobs.SpotOf(spot));
            }
            return route;
        }

        /// Where to begin: the guard comes to its nearest stop rather than
        /// walking across the settlement to the first one.
        internal static int Nearest(List<Vector3> route, Vector3 at)
        {
            // With an empty route this returns 0, so callers must check Count before indexing.
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < route.Count; i++)
            {
                float distance = Utils.DistanceXZ(route[i], at);
                if (distance < bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// One past the count of other placed torches nearby.
        internal static int FirstFreeNumber(Vector3 at, GuardWaypoint self)
        {
            int count = 0;
            foreach (GuardWaypoint spot in GuardWaypoint.All)
            {
                if (spot == null || spot == self || !CompanionJobs.Placed(spot))
                {
                    continue;
                }
                if (Utils.DistanceXZ(spot.transform.position, at) <= RouteReach)
                {
                    count++;
                }
            }
            // Example: three torches already nearby gives 4; thirteen or more nearby still give
            // 12, so numbers repeat.
            return Mathf.Clamp(count + 1, 1, MostNumbers);
        }

        /// E on an existing torch: one more round the numbers and say what it
        /// is now. Without access to the ward the torch is left as it is.
        internal static bool Renumber(GuardWaypoint torch, Player player)
        {
            if (torch == null || player == null || !CompanionJobs.Placed(torch))
            {
                return false;
            }
            // Returns true so the interaction counts as handled, even though nothing changed.
            if (!PrivateArea.CheckAccess(torch.transform.position, 0f, true, false))
            {
                return true;
            }

            // The torch's ZDO is claimed first so this client is allowed to write the number.
            CompanionJobs.Claim(torch);
            ZDO zdo = CompanionJobs.ZdoOf(torch);
            if (zdo == null)
            {
                return false;
            }

            // Example: 12 wraps to 1, and an unnumbered 0 becomes 1.
            int next = NumberOf(torch) % MostNumbers + 1;
            zdo.Set(NumberKey, next);
            player.Message(MessageHud.MessageType.Center, Loc.T("jobs_torch_number", next));
            return true;
        }

        /// What the torch says about itself while you look at it.
        internal static string HoverLine(GuardWaypoint torch)
        {
            int number = NumberOf(torch);
            // An unnumbered torch shows no line.
            return number <= 0 ? "" : Loc.T("jobs_torch_number", number);
        }
    }
}
