// Riding a grown dragon whelp: its saddle as a mount kind, the Queen's gate on it, and who may fly.
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A grown whelp of every wild dragon kind takes the Dragon saddle, forged at a level 4 forge
    /// once the world has beaten the Queen, or before where the setting lifts that gate. Each
    /// saddled whelp carries a <see cref="DragonRide" /> that flies it; the rider steers it through
    /// the saddle, and is set down on the ground when leaving it in the air.
    /// </summary>
    [HarmonyPatch]
    internal static class WildDragonRide
    {
        private const string Queen = "defeated_queen";
        private const string Saddle = "MP_SaddleDragon";

        internal static Synced<bool> Enabled;
        internal static Synced<bool> NoQueen;

        /// <summary>The dragon whelps' mount kinds, one to each kind of wild dragon.</summary>
        internal static readonly List<MountKind> Kinds = new List<MountKind>();

        /// <summary>How many dragons carry a flight driver now.</summary>
        internal static int Live;

        internal static bool On => Enabled != null && Enabled.Value && Mounts.Enabled && WildDragonBabies.On;

        /// <summary>Does the setting let the saddle be forged before the Queen falls.</summary>
        internal static bool QueenWaived => NoQueen != null && NoQueen.Value;

        /// <summary>Can the Dragon saddle be forged in this world now.</summary>
        internal static bool Unlocked => QueenWaived || BossGates.Beaten(Queen);

        internal static bool IsDragon(string prefab) => WildDragonBabies.IsBaby(prefab);

        /// <summary>Puts the whelps' mount kinds into the mount table.</summary>
        internal static void AddKinds()
        {
            Kinds.Clear();
            foreach (WildDragonKind adult in WildDragons.Kinds)
            {
                MountKind kind = new MountKind
                {
                    Creature = WildDragonBabies.PrefabOf(adult),
                    Saddle = Saddle,
                    Grafted = true,
                    NameKey = "dragonride_saddle",
                    DescKey = "dragonride_saddle_desc",
                    Station = CraftingStations.Forge,
                    StationLevel = 4,
                    Recipe = new[]
                    {
                        new RequirementConfig("Carapace", 20, 0, true),
                        new RequirementConfig("LinenThread", 20, 0, true),
                        new RequirementConfig("BlackMetal", 10, 0, true),
                        new RequirementConfig("Eitr", 10, 0, true),
                    },
                    Tint = adult.Hide,
                    UseRange = 7f,
                    Walk = 4f,
                    Run = 9f,
                    Turn = 120f,
                    RunTurn = 150f,
                    Stamina = 200f,
                    RunDrain = 2f,
                    SwimDrain = 12f,
                    Regen = 2f,
                    RegenHungry = 0.4f,
                    Jump = 8f,
                    JumpCost = 10f,
                    Gate = () => On && Unlocked,
                };
                Kinds.Add(kind);
                Mounts.Add(kind);
            }
        }

        /// <summary>
        /// Keeps in step with the settings and the world: the saddle recipes open only while riding
        /// is on and the saddle unlocked, and every saddled whelp carries a flight driver.
        /// </summary>
        internal static void Follow()
        {
            bool open = On && Unlocked;
            foreach (MountKind kind in Kinds)
            {
                if (kind.Crafted != null)
                {
                    kind.Crafted.m_enabled = open;
                }
            }
            if (!On)
            {
                return;
            }
            foreach (Character body in Character.GetAllCharacters())
            {
                if (body == null || !IsDragon(Utils.GetPrefabName(body.gameObject)) || body.GetComponent<DragonRide>() != null)
                {
                    continue;
                }
                Tameable tame = body.GetComponent<Tameable>();
                if (tame != null && tame.m_saddle != null && body.IsTamed())
                {
                    body.gameObject.AddComponent<DragonRide>();
                }
            }
        }

        /// <summary>Is a tamed whelp too young to take the saddle.</summary>
        internal static bool Young(Tameable tame)
        {
            if (tame == null || !IsDragon(Utils.GetPrefabName(tame.gameObject)))
            {
                return false;
            }
            if (DragonRaise.On)
            {
                return !DragonRaise.SaddleOk(tame);
            }
            ZDO zdo = DragonRaise.ZdoOf(tame);
            return zdo == null || !WildDragonBabies.Grown(zdo.GetFloat(WildDragonBabies.GrownHash, 0f));
        }

        /// <summary>What a whelp too young for the saddle says of it.</summary>
        internal static string YoungLine(Tameable tame)
        {
            if (DragonRaise.On)
            {
                return DragonRaise.Refusal(tame);
            }
            return Loc.T("dragonride_young", tame != null ? tame.GetHoverName() : "");
        }

        /// <summary>Where a dragon stands with its rider, in words: off, young, bare or saddled, seated, on the ground or in the air.</summary>
        internal static string State(Character body, Tameable tame)
        {
            if (body == null)
            {
                return "gone";
            }
            if (!On)
            {
                return "off";
            }
            if (Young(tame))
            {
                return "young";
            }
            if (tame == null || tame.m_saddle == null)
            {
                return "bare";
            }
            ZNetView view = body.GetComponent<ZNetView>();
            bool saddled = view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
            DragonRide ride = body.GetComponent<DragonRide>();
            string state = !saddled ? "bare" : tame.m_saddle.HaveValidUser() ? "seated" : "saddled";
            state += body.IsFlying() ? ", air" : ", ground";
            if (ride != null && ride.Held)
            {
                state += ", holding";
            }
            if (ride != null && ride.Tired)
            {
                state += ", tired";
            }
            return state;
        }

        /// <summary>Is a point past the world's edge for a dragon.</summary>
        internal static bool Beyond(Vector3 at) => DragonRaiseMath.Outside(at.x, at.z, DragonRaiseMath.Edge);

        /// <summary>Is a rider who just left the saddle hanging in the air rather than standing.</summary>
        internal static bool LeftHanging(Player player)
        {
            if (player == null || player.IsOnGround())
            {
                return false;
            }
            Vector3 at = player.transform.position;
            return ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(at, out float ground, 1000) || at.y - ground > 1f;
        }

        /// <summary>Sets a player down on the solid ground at a spot, still.</summary>
        internal static void Ground(Player player, Vector3 spot)
        {
            if (player == null)
            {
                return;
            }
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out float ground, 1000))
            {
                spot.y = ground + 0.2f;
            }
            player.transform.position = spot;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
            }
        }

        // The rider's controls set where the dragon goes; in flight the driver takes them over.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateRiding))]
        private static void FlightTakesTheReins(Sadle __instance)
        {
            if (!On || __instance == null)
            {
                return;
            }
            DragonRide ride = __instance.GetComponentInParent<DragonRide>();
            if (ride != null)
            {
                ride.Steer();
            }
        }
    }
}
