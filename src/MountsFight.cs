using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Lets the local rider attack and aim while riding one of these mounts. The rider's attack inputs are taken
    ///     out of the game's riding check and handed back after it, a swing or aim being started may move, the
    ///     attached flag is lifted while a shot is drawn, and the rider is turned to face where they look while
    ///     attacking or drawing. The whole of it rides one switch.
    /// </summary>
    internal static class MountsFight
    {
        internal static Synced<bool> Allowed;

        /// <summary>Whether the local rider is on one of these mounts this frame.</summary>
        internal static bool Riding;

        // Set while a swing or aim is being started on a mount, so the move check lets it through.
        private static bool _starting;

        /// <summary>
        /// Fighting stays off if any of the private fields could not be reached.
        /// </summary>
        private static bool Ready => Allowed != null && Allowed.Value && AttackOf != null && AttackHoldOf != null &&
            SecondaryOf != null && SecondaryHoldOf != null;

        /// <summary>Whether the local player is riding with fighting allowed.</summary>
        internal static bool On(Player player)
        {
            return Ready && player != null && player == Player.m_localPlayer && player.IsRiding();
        }

        /// <summary>
        ///     Takes the rider's attack inputs out while they ride, keeping them in the swing so they can be given
        ///     back afterwards. False where the player is not riding.
        /// </summary>
        internal static bool Take(Player player, ref bool attack, ref bool attackHold, ref bool secondary, ref bool secondaryHold,
            out MountSwing swing)
        {
            swing = default;
            // Riding is cleared here, so the later checks in the same frame see it as false when
            // nobody is riding.
            if (!Ready || player.GetDoodadController() == null)
            {
                Riding = false;
                return false;
            }

            Riding = player.IsRiding();
            if (!Riding)
            {
                return false;
            }

            swing = new MountSwing { On = true, Attack = attack, AttackHold = attackHold, Secondary = secondary,
                SecondaryHold = secondaryHold };
            // Cleared so the game's riding check does not cancel or eat the attack; Give writes
            // them back afterwards.
            attack = attackHold = secondary = secondaryHold = false;
            return true;
        }

        internal static void Give(Player player, MountSwing swing)
        {
            // Only a swing taken by Take is given back, and only while the player is still on a
            // doodad.
            if (!swing.On || player == null || player.GetDoodadController() == null)
            {
                return;
            }

            AttackOf(player) = swing.Attack;
            AttackHoldOf(player) = swing.AttackHold;
            SecondaryOf(player) = swing.Secondary;
            SecondaryHoldOf(player) = swing.SecondaryHold;
        }

        /// <summary>True while a swing or aim is being started by the riding local player.</summary>
        internal static bool Starting(Humanoid humanoid)
        {
            if (Riding && humanoid is Player player && On(player))
            {
                // Stays set until Started; the move check in between reads it.
                _starting = true;
                return true;
            }

            return false;
        }

        internal static void Started()
        {
            _starting = false;
        }

        /// <summary>
        ///     Lets the local player move for a swing or aim being started, unless they are staggering, teleporting,
        ///     in a cutscene or encumbered without stamina.
        /// </summary>
        internal static void Seated(Player player, ref bool canMove)
        {
            // Only turns a refusal into a yes; a player who can already move, or any other
            // character, is left as it is.
            if (canMove || !_starting || player != Player.m_localPlayer)
            {
                return;
            }

            if (player.IsStaggering() || player.IsTeleporting() || player.InCutscene() ||
                (player.IsEncumbered() && !player.HaveStamina()))
            {
                return;
            }

            canMove = true;
        }

        /// <summary>
        ///     Lifts the riding player's attached flag so a shot can be drawn. True when it was lifted.
        /// </summary>
        internal static bool Draw(Player player)
        {
            // Only lifts a flag that was set, so Drawn puts back just what was taken.
            if (!Riding || AttachedOf == null || !On(player) || !AttachedOf(player))
            {
                return false;
            }

            AttachedOf(player) = false;
            return true;
        }

        /// <summary>Puts the attached flag back after the shot, where it was lifted.</summary>
        internal static void Drawn(Player player, bool loosened)
        {
            if (loosened && player != null && AttachedOf != null)
            {
                AttachedOf(player) = true;
            }
        }

        /// <summary>
        ///     Turns the riding local player to face where they look, flattened to the ground, while they attack or
        ///     draw a bow.
        /// </summary>
        internal static void Face(Player player)
        {
            if (!Riding || player != Player.m_localPlayer || (!player.InAttack() && !player.IsDrawingBow()) ||
                !player.IsRiding())
            {
                return;
            }

            Vector3 look = player.GetLookDir();
            look.y = 0f;
            // Looking nearly straight up or down leaves no flat direction, so the facing is kept.
            if (look.sqrMagnitude < 0.01f)
            {
                return;
            }

            player.transform.rotation = Quaternion.LookRotation(look.normalized);
        }

        private static readonly AccessTools.FieldRef<Character, bool> AttackOf =
            SafeAccess.FieldRef<Character, bool>("m_attack");

        private static readonly AccessTools.FieldRef<Character, bool> AttackHoldOf =
            SafeAccess.FieldRef<Character, bool>("m_attackHold");

        private static readonly AccessTools.FieldRef<Character, bool> SecondaryOf =
            SafeAccess.FieldRef<Character, bool>("m_secondaryAttack");

        private static readonly AccessTools.FieldRef<Character, bool> SecondaryHoldOf =
            SafeAccess.FieldRef<Character, bool>("m_secondaryAttackHold");

        private static readonly AccessTools.FieldRef<Player, bool> AttachedOf =
            SafeAccess.FieldRef<Player, bool>("m_attached");
    }
}
