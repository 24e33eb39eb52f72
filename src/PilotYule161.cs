// A developer test suite (run in a live game through Content.TestPilot): the Yule decorations of 1.6.1, and the scene helpers the Yule title frames borrow.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Checks that the six Yule decorations are registered, have a body of a sensible size and
    /// follow their setting in and out of the hammer. Also holds the small scene helpers
    /// PilotYuleTitle uses: the bounds of a thing, the grass, the clock, the player's body, the
    /// graphics for the shots, the camera's effects and a quiet spot.
    /// </summary>
    internal static class PilotYule161
    {
        private const string S = "yule161";

        private static readonly List<ParticleSystem> Paused = new List<ParticleSystem>();
        private static bool _haveGraphics;
        private static ShadowQuality _shadows;
        private static ShadowResolution _shadowResolution;
        private static float _shadowDistance;
        private static float _lodBias;
        private static int _maximumLod;
        private static int _pixelLights;
        private static float _grassWas = -1f;

        internal static void Register() => TestPilot.Suites[S] = All;

        private static IEnumerator All(TestPilot t)
        {
            yield return t.Run(S, "the six Yule decorations are pieces the game knows", c => Known(c));
            yield return t.Run(S, "every Yule decoration has a body of a sensible size", c => Sizes(c));
            yield return t.Run(S, "the decorations follow their setting in and out of the hammer", c => Follow(c), 30f);
        }

        private static void Known(TestPilot.Check c)
        {
            if (ZNetScene.instance == null)
            {
                c.Skip("no scene");
                return;
            }
            int found = 0;
            foreach (string name in YulePieces.Names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                bool piece = prefab != null && prefab.GetComponent<Piece>() != null;
                c.Put(name, piece ? "piece" : prefab != null ? "no piece" : "missing");
                if (c.Expect(piece, name + " is not a registered piece")) found++;
                c.Expect(YulePieces.IsYule(name), name + " is not known as a Yule decoration");
            }
            c.Put("found", found);
            c.Expect(!YulePieces.IsYule("piece_workbench"), "the workbench counts as a Yule decoration");
        }

        private static void Sizes(TestPilot.Check c)
        {
            if (ZNetScene.instance == null)
            {
                c.Skip("no scene");
                return;
            }
            foreach (string name in YulePieces.Names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) continue;
                Bounds box = Span(prefab);
                c.Put(name + "_size", box.size.ToString("F2"));
                // Nothing of the set is smaller than a hand or taller than a house.
                c.Expect(box.size.magnitude > 0.05f, name + " has no visible body");
                c.Expect(box.size.y < 12f, name + " is taller than a house");
            }
        }

        private static IEnumerator Follow(TestPilot.Check c)
        {
            if (YulePieces.Enabled == null)
            {
                c.Skip("the Yule decorations setting is not bound");
                yield break;
            }
            bool was = YulePieces.Enabled.LocalValue;
            foreach (bool on in new[] { true, false })
            {
                YulePieces.Enabled.Entry.BoxedValue = on;
                YulePieces.Apply();
                yield return null;
                foreach (string name in YulePieces.Names)
                {
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null) continue;
                    c.Put(name + (on ? "_on" : "_off"), piece.m_enabled);
                    if (on) c.Expect(piece.m_enabled || PieceChoice.Out(piece), name + " is not in the hammer with the decorations on");
                    else c.Expect(!piece.m_enabled, name + " stays in the hammer with the decorations off");
                }
            }
            YulePieces.Enabled.Entry.BoxedValue = was;
            YulePieces.Apply();
        }

        /// <summary>The bounds of everything a thing shows (its renderers, particles left out).</summary>
        internal static Bounds Span(GameObject go)
        {
            if (go == null) return new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            Bounds box = new Bounds(go.transform.position, Vector3.zero);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (!any)
                {
                    box = r.bounds;
                    any = true;
                }
                else
                {
                    box.Encapsulate(r.bounds);
                }
            }
            return box;
        }

        /// <summary>Grass on (as it was) or off, so it hides nothing in a frame.</summary>
        internal static void Grass(bool on)
        {
            ClutterSystem grass = ClutterSystem.instance;
            if (grass == null) return;
            if (!on)
            {
                if (_grassWas < 0f) _grassWas = grass.m_amountScale;
                grass.m_amountScale = 0f;
            }
            else if (_grassWas >= 0f)
            {
                grass.m_amountScale = _grassWas;
                _grassWas = -1f;
            }
        }

        /// <summary>Holds the time of day at this fraction of the day (0.5 noon, 0.775 just after sunset).</summary>
        internal static void Clock(float time)
        {
            if (EnvMan.instance == null) return;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = Mathf.Repeat(time, 1f);
        }

        /// <summary>Shows or hides the local player's body, so it stays out of the frame.</summary>
        internal static void Show(bool on)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            GameObject body = me.m_visual;
            if (body != null)
            {
                body.SetActive(on);
                return;
            }
            foreach (Renderer r in me.GetComponentsInChildren<Renderer>(true)) r.enabled = on;
        }

        /// <summary>The best graphics for the shots (remembering the player's), or the player's back.</summary>
        internal static void Graphics(bool best, TestPilot.Check c)
        {
            if (best)
            {
                if (!_haveGraphics)
                {
                    _shadows = QualitySettings.shadows;
                    _shadowResolution = QualitySettings.shadowResolution;
                    _shadowDistance = QualitySettings.shadowDistance;
                    _lodBias = QualitySettings.lodBias;
                    _maximumLod = QualitySettings.maximumLODLevel;
                    _pixelLights = QualitySettings.pixelLightCount;
                    _haveGraphics = true;
                }
                QualitySettings.shadows = ShadowQuality.All;
                QualitySettings.shadowResolution = ShadowResolution.VeryHigh;
                QualitySettings.shadowDistance = Mathf.Max(_shadowDistance, 300f);
                QualitySettings.lodBias = Mathf.Max(_lodBias, 2f);
                QualitySettings.maximumLODLevel = 0;
                QualitySettings.pixelLightCount = Mathf.Max(_pixelLights, 8);
            }
            else if (_haveGraphics)
            {
                QualitySettings.shadows = _shadows;
                QualitySettings.shadowResolution = _shadowResolution;
                QualitySettings.shadowDistance = _shadowDistance;
                QualitySettings.lodBias = _lodBias;
                QualitySettings.maximumLODLevel = _maximumLod;
                QualitySettings.pixelLightCount = _pixelLights;
                _haveGraphics = false;
            }
            c?.Put(best ? "graphics_best" : "graphics_back",
                "shadows " + QualitySettings.shadows + ", distance " + PilotKit.F(QualitySettings.shadowDistance)
                + ", lod bias " + PilotKit.F(QualitySettings.lodBias));
        }

        /// <summary>
        /// Around a shot: true stops the particles riding on the camera (snow and breath in front of
        /// the lens), false starts the ones it stopped again.
        /// </summary>
        internal static void Effects(bool shot)
        {
            if (shot)
            {
                Camera cam = Camera.main;
                if (cam == null) return;
                foreach (ParticleSystem ps in cam.GetComponentsInChildren<ParticleSystem>())
                {
                    if (ps == null || !ps.isPlaying) continue;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    Paused.Add(ps);
                }
                return;
            }
            foreach (ParticleSystem ps in Paused)
                if (ps != null) ps.Play(true);
            Paused.Clear();
        }

        /// <summary>Clears the wild creatures within the radius, so none walks into the frames.</summary>
        internal static void Quiet(Vector3 at, float radius)
        {
            var gone = new List<Character>();
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || ch.IsTamed()) continue;
                if (Vector3.Distance(ch.transform.position, at) > radius) continue;
                gone.Add(ch);
            }
            foreach (Character ch in gone)
            {
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(ch.gameObject);
                else Object.Destroy(ch.gameObject);
            }
        }
    }
}
