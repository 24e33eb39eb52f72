using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The materials made for an instance, marked as such by their name, taken down
    /// when the instance is.
    /// </summary>
    internal sealed class InstancedLook : MonoBehaviour
    {
        private const string Mark = " (Instance)";

        private void OnDestroy()
        {
            Renderer renderer = GetComponent<Renderer>();
            if (renderer == null) return;
            // Only what is marked as made for an instance, never a shared material:
            // destroying one of those would take it away from every other renderer
            // that borrows it.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                // The comparison is ordinal, so only an exact suffix match is destroyed.
                if (materials[i] != null && materials[i].name.EndsWith(Mark, System.StringComparison.Ordinal)) Object.Destroy(materials[i]);
            }
        }
    }

    /// <summary>
    /// A wall its own maker's blow can reach straight through.
    /// </summary>
    internal sealed class OwnWall : MonoBehaviour
    {
        private ZNetView _view;
        private Collider[] _parts;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _parts = GetComponentsInChildren<Collider>(true);
        }

        // Only enabled walls are listed.
        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        internal long Maker
        {
            get
            {
                ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                // Zero when the view is gone or no maker was stored; no player matches it.
                return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_creator, 0L);
            }
        }

        internal Collider[] Parts
        {
            get { return _parts; }
        }

        internal static readonly List<OwnWall> Live = new List<OwnWall>(8);

        /// <summary>Who placed a piece, so their own blow alone can reach it.</summary>
        internal static void Mark(GameObject made, Player player)
        {
            if (made == null || player == null) return;
            ZNetView view = made.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            // The creator is written to the shared object data, so every client reads the same
            // maker.
            view.GetZDO().Set(ZDOVars.s_creator, player.GetPlayerID());
        }
    }

    /// <summary>
    /// A player's own melee and area hit reaching straight through their own walls:
    /// the pieces are only switched off for the span of the blow itself.
    /// </summary>
    [HarmonyPatch]
    internal static class OwnWallSwings
    {
        /// <summary>
        /// Counts blows that opened at least one wall.
        /// </summary>
        internal static int Opened;
        /// <summary>
        /// Twelve units from the player to the wall's position; compared squared to skip a root.
        /// </summary>
        private const float Near = 12f;
        private static readonly List<Collider> Parted = new List<Collider>(16);
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, Humanoid> CharacterOf = SafeAccess.FieldRef<Attack, Humanoid>("m_character");

        // The walls are opened before the attack runs, and the finalizer always
        // shuts them again, even if the attack throws, so no wall is left open.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static void ThroughMelee(Attack __instance) { Open(__instance); }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static System.Exception ShutMelee(System.Exception __exception) { Shut(); return __exception; }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        private static void ThroughArea(Attack __instance) { Open(__instance); }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        private static System.Exception ShutArea(System.Exception __exception) { Shut(); return __exception; }

        private static void Open(Attack attack)
        {
            // Whatever an earlier blow left open is put back first.
            if (Parted.Count > 0) Shut();
            if (OwnWall.Live.Count == 0 || attack == null || CharacterOf == null) return;
            Player player = Player.m_localPlayer;
            // Only the local player's own blows open walls; another character's blow passes
            // through unchanged.
            if (player == null || CharacterOf(attack) != player) return;
            try
            {
                long me = player.GetPlayerID();
                Vector3 at = player.transform.position;
                foreach (OwnWall wall in OwnWall.Live)
                {
                    if (wall == null) continue;
                    Collider[] parts = wall.Parts;
                    if (parts == null) continue;
                    // A wall out of this blow's reach is not read at all.
                    if ((wall.transform.position - at).sqrMagnitude > Near * Near) continue;
                    // Walls with no known maker read zero and never match a player.
                    if (wall.Maker != me) continue;
                    foreach (Collider part in parts)
                    {
                        // Triggers stay as they are.
                        if (part == null || !part.enabled || part.isTrigger) continue;
                        part.enabled = false;
                        Parted.Add(part);
                    }
                }
                if (Parted.Count > 0) Opened++;
            }
            catch (System.Exception) { Shut(); }
        }

        private static void Shut()
        {
            foreach (Collider part in Parted)
            {
                if (part != null) part.enabled = true;
            }
            Parted.Clear();
        }
    }
}
