/*
 * Shows a HUD line while the local player is placing a piece, saying whether monsters can spawn at
 * the ghost's position. Tick runs after each Hud.Update: when the feature is off or the player
 * isn't placing, it hides the label and resets the cached verdict. Otherwise it looks again at
 * most every LookEvery seconds, asks Verdict about the ghost's position, builds the label on first
 * need and rewrites its text and colour only when the verdict changes.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
    // While building, a little coloured line on the HUD says whether monsters can spawn where the
    // ghost stands: green inside a player base or near a ward that stops spawns, orange elsewhere.
    [HarmonyPatch]
    internal static class SpawnHint
    {
        /// <summary>
        /// When this field reference is null, Tick reads the player's own position instead of the
        /// ghost's.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        private static readonly Color Safe = new Color(0.55f, 0.95f, 0.55f);
        private static readonly Color Open = new Color(1f, 0.6f, 0.35f);

        internal static PlayerOption<bool> Show;

        private const float LookEvery = 0.4f;

        private static bool On { get { return Show != null && Show.Value; } }

        private static int _shown = -1;     // what the line currently carries; nothing drawn yet forces a first look
        private static GameObject _label;
        private static Text _text;
        private static float _nextLook;

        // 1 inside a player base, 2 near an active ward that stops spawns, 0 anywhere else.
        internal static int Verdict(Vector3 point)
        {
            // The base is checked first, so a point that is both in a base and near a ward reads
            // as 1.
            if (EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase, 0f))
            {
                return 1;
            }
            if (WardSpawns.NoSpawns != null && WardSpawns.NoSpawns.Value)
            {
                if (WardSpawns.NearActiveWard(point, WardSpawns.Margin != null ? WardSpawns.Margin.Value : 0f))
                {
                    return 2;
                }
            }
            return 0;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void Tick()
        {
            Player me = Player.m_localPlayer;
            if (!On || me == null || me.IsDead() || !me.InPlaceMode() || Hud.instance == null || GUIManager.IsHeadless())
            {
                if (_label != null && _label.activeSelf)
                {
                    _label.SetActive(false);
                }
                // A negative _shown skips the throttle below, so the next visible tick looks at
                // once and rewrites the text.
                _shown = -1;
                return;
            }
            // For example, a look at time 10.0 makes the frames before 10.4 return here, unless
            // nothing has been shown yet.
            if (Time.time < _nextLook && _shown >= 0)
            {
                return;
            }
            _nextLook = Time.time + LookEvery;

            GameObject ghost = Ghost != null ? Ghost(me) : null;
            int verdict = Verdict(ghost != null && ghost.activeInHierarchy ? ghost.transform.position : me.transform.position);

            if (_label == null || _text == null)
            {
                Create();
                if (_label == null || _text == null)
                {
                    // _shown is still -1 here, so creation is tried again on the next frame rather
                    // than after the throttle.
                    return;
                }
            }
            if (!_label.activeSelf)
            {
                _label.SetActive(true);
            }
            if (verdict != _shown)
            {
                _shown = verdict;
                string key = verdict == 2 ? "spawnhint_ward" : verdict == 1 ? "spawnhint_base" : "spawnhint_open";
                _text.text = Loc.T(key);
                // Both verdicts 1 and 2 use the same colour, so only the text tells a base from a
                // ward.
                _text.color = verdict == 0 ? Open : Safe;
            }
        }

        private static void Create()
        {
            GUIManager gui = GUIManager.Instance;
            if (gui == null || Hud.instance == null || Hud.instance.m_rootObject == null)
            {
                return;
            }
            Vector2 centre = new Vector2(0.5f, 0.5f);
            // Centred on the screen and 100 units below the middle, in a 520 by 30 box.
            _label = gui.CreateText("", Hud.instance.m_rootObject.transform, centre, centre, new Vector2(0f, -100f),
                gui.AveriaSerif, 18, Safe, true, Color.black, 520f, 30f, false);
            _text = _label != null ? _label.GetComponent<Text>() : null;
            if (_text != null)
            {
                _text.alignment = TextAnchor.MiddleCenter;
                _text.raycastTarget = false;
            }
            _shown = -1;
        }
    }
}
