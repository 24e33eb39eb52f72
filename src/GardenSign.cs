using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// A sign that stands in a garden.
    ///
    /// Hovering it shows the gardener lines for its place, using it shows a summary of the
    /// place, and crouching and using it binds or releases the work there.
    internal class GardenSign : MonoBehaviour, Hoverable, Interactable
    {
        private Piece _piece;

        /// <summary>
        /// Signs join All only while enabled, so anything that walks the list sees just the signs
        /// loaded right now.
        /// </summary>
        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// Every sign that is loaded right now.
        internal static readonly List<GardenSign> All = new List<GardenSign>();

        /// <summary>
        /// The label is looked up including inactive children, so a sign whose text object starts
        /// hidden still gets its localized label.
        /// </summary>
        private void Awake()
        {
            _piece = GetComponent<Piece>();

            var label = GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null)
            {
                label.text = Loc.T("jobs_sign_label");
            }
        }

        public string GetHoverName()
        {
            return CompanionJobs.Local(Loc.Token("jobs_sign_name"));
        }

        public string GetHoverText()
        {
            var text = GetHoverName();

            var player = Player.m_localPlayer;
            // With jobs switched off the hover shows only the name, with no use hint and no work
            // lines.
            if (!CompanionJobs.On)
            {
                return text;
            }

            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("jobs_sign_look");
            text += CompanionJobs.HoverLines(JobKind.Gardener, this, player);

            return CompanionJobs.Local(text);
        }

        /// Crouching and using the sign binds or releases the work here; used upright it
        /// shows a summary of the place.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use is ignored, so one long press cannot bind and then release the same place
            // again and again.
            if (hold || !CompanionJobs.On)
            {
                return false;
            }

            var player = user as Player;
            // Only the local player acts here; a use from any other character returns false and
            // changes nothing.
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            // Crouching takes the bind-or-release path; standing up only shows the summary
            // message.
            if (player.IsCrouching())
            {
                return CompanionJobs.TryBindOrRelease(player, gameObject);
            }

            player.Message(MessageHud.MessageType.Center, CompanionGarden.Summary(CompanionJobs.SpotOf(this)));

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }

    /// A board that shows the household's work around it when read.
    internal class HouseholdBoard : MonoBehaviour, Hoverable, Interactable
    {
        private void Awake()
        {
            var label = GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null)
            {
                label.text = Loc.T("jobs_board_label");
            }
        }

        public string GetHoverName()
        {
            return CompanionJobs.Local(Loc.Token("jobs_board_name"));
        }

        public string GetHoverText()
        {
            if (!CompanionJobs.On)
            {
                return GetHoverName();
            }

            return CompanionJobs.Local(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("jobs_board_read"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // The board needs the game's text viewer, so it reports the use as not handled until
            // that exists.
            if (hold || !CompanionJobs.On || TextViewer.instance == null)
            {
                return false;
            }

            var player = user as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            TextViewer.instance.ShowText(TextViewer.Style.Rune, Loc.T("jobs_board_topic"), CompanionJobs.BoardText(transform.position, player), true);

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }

    /// Hover lines and crouch-use for the places a companion works at.
    [HarmonyPatch]
    internal static class CompanionJobPatches
    {
        private static readonly HoverCache Lines = new HoverCache();
        private static GameObject _seen;
        private static JobKind _seenKind = JobKind.None;
        private static Component _seenAnchor;

        /// Only places a companion works at get their line added; signs give their own, and
        /// everything else keeps its own text.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static void WorkPlaceHover(Hud __instance, Player player)
        {
            if (!CompanionJobs.On || __instance == null || player == null || __instance.m_hoverName == null)
            {
                return;
            }

            var go = player.GetHoverObject();
            if (go == null)
            {
                return;
            }

            // The kind is worked out again when the hovered object changes, or when a cached work
            // place has lost its anchor, which Unity reports as null once the object is destroyed.
            if (!ReferenceEquals(go, _seen) || (_seenAnchor == null && _seenKind != JobKind.None))
            {
                _seen = go;
                // Hovering anything under a sign gives kind None here, because the sign writes its
                // own hover lines and they would otherwise show twice.
                _seenKind = go.GetComponentInParent<GardenSign>() != null
                    ? JobKind.None
                    : CompanionJobs.KindOf(go, out _seenAnchor);

                // The anchor is cleared for non-work objects, so a stale anchor never makes the
                // check above run again every frame.
                if (_seenKind == JobKind.None)
                {
                    _seenAnchor = null;
                }
            }

            var kind = _seenKind;
            var anchor = _seenAnchor;

            if (kind == JobKind.None)
            {
                return;
            }

            // The lines are rebuilt only when the cache is not fresh for this object and anchor,
            // and the 0.3 passed to Keep is meant to stop them being rebuilt every frame.
            if (!Lines.Fresh(go, anchor))
            {
                var text = CompanionJobs.HoverLines(kind, anchor, player);
                // An empty result is kept as null, so nothing is joined onto the hover text.
                Lines.Keep(go, anchor, text.Length > 0 ? CompanionJobs.Local(text) : null, 0.3f);
            }

            if (Lines.Line != null)
            {
                var hover = __instance.m_hoverName.text;
                var joined = Lines.Join(hover, "");
                // The text is set only when Join returns a new string, so an unchanged hover name
                // is not assigned to the label again.
                if (!ReferenceEquals(joined, hover))
                {
                    __instance.m_hoverName.text = joined;
                }
            }
        }

        /// Crouching and using a place a companion works at binds or releases the work there;
        /// signs handle this themselves.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        private static bool GiveTheWorkHere(Player __instance, GameObject go, bool hold)
        {
            if (hold || go == null || __instance != Player.m_localPlayer || !CompanionJobs.On)
            {
                return true;
            }

            if (!__instance.IsCrouching())
            {
                return true;
            }

            // Signs handle crouch-use in their own Interact, so the game's call is let through to
            // them.
            if (go.GetComponentInParent<GardenSign>() != null)
            {
                return true;
            }

            // The cached line is dropped so the hover text is rebuilt after the change.
            Lines.Forget();

            // When a bind or release happens, false tells Harmony to skip the game's normal
            // interact; otherwise the game handles the use as usual.
            return !CompanionJobs.TryBindOrRelease(__instance, go);
        }
    }
}
