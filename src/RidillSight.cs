/*
 * Keeps HeartBeat rings on up to 32 living, non-player foes near a player, held in a static
 * dictionary keyed by character. Look first drops marks whose characters are gone, dead or have
 * moved out of range, then marks new foes within the radius. Open clears every ring before
 * looking, and Close destroys them all. Warn forwards to one marked character's ring, and every
 * ring shares a single material that Paint builds on first use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class RidillSight
    {
        private const int MaxRings = 32;
        private static readonly Dictionary<Character, HeartBeat> Seen =
            new Dictionary<Character, HeartBeat>();
        /// <summary>
        /// Stale keys are gathered here first, because removing entries from Seen while enumerating
        /// it would break the foreach.
        /// </summary>
        private static readonly List<Character> Gone = new List<Character>();

        private static UnityEngine.Material _paint;

        internal static bool Open(Player player, float radius)
        {
            Close();
            Look(player, radius);
            return true;
        }

        /// True while a ring marks a character.
        internal static bool Watching(Character who)
        { return who != null && Seen.ContainsKey(who); }

        internal static void Warn(Character who)
        {
            HeartBeat h;
            if (who != null && Seen.TryGetValue(who, out h) && h != null) h.Warn();
        }

        internal static void Look(Player player, float radius)
        {
            if (player == null) return;
            Gone.Clear();
            foreach (var kv in Seen)
            {
                // Marks are dropped only past 1.2 times the squared radius, about 1.095 times the
                // distance: with radius 10, a foe is marked inside 10 m but not dropped until past
                // about 10.95 m, so edge cases do not flicker.
                if (kv.Key == null || kv.Value == null || kv.Key.IsDead()
                    || (kv.Key.transform.position - player.transform.position).sqrMagnitude
                       > radius * radius * 1.2f) Gone.Add(kv.Key);
            }
            foreach (var k in Gone) Drop(k);

            var all = Character.GetAllCharacters();
            float r2 = radius * radius;
            // Marking stops as soon as 32 rings exist, even if more foes are in range.
            for (int i = 0; i < all.Count && Seen.Count < MaxRings; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead() || c.IsPlayer() || Seen.ContainsKey(c)) continue;
                if ((c.transform.position - player.transform.position).sqrMagnitude > r2) continue;
                if (!LegendPowers.Foe(player, c)) continue;     // a monster, not a bystander
                Mark(c);
            }
        }

        private static void Mark(Character who)
        {
            var go = new GameObject("MP_RidillHeart");

            var h = go.AddComponent<HeartBeat>();
            h.Who = who;
            // With a radius of 1 and a height of 2, the ring is 1 × 1.15 + 0.25 = 1.4 wide and
            // lifted 1.1.
            float wide = Mathf.Clamp(who.GetRadius(), 0.3f, 4f);
            h.Wide = wide * 1.15f + 0.25f;
            h.Lift = Mathf.Clamp(who.GetHeight() * 0.55f, 0.4f, 6f);   // at the chest
            h.Dress(Paint());
            Seen[who] = h;
        }

        private static void Drop(Character who)
        {
            // ReferenceEquals is used so a key that Unity reports as null after it is destroyed is
            // still removed from Seen.
            if (ReferenceEquals(who, null)) return;
            HeartBeat h;
            if (Seen.TryGetValue(who, out h) && h != null) Object.Destroy(h.gameObject);
            Seen.Remove(who);
        }

        internal static void Close()
        {
            foreach (var kv in Seen)
                if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
            Seen.Clear();
        }

        private static bool _said;

        private static UnityEngine.Material Paint()
        {
            // The material is built once and shared by every ring.
            if (_paint != null) return _paint;
            // UI/Default is the engine's own overlay shader: unlit, no fog, no normals,
            // and ZTest can be taken off so the rings read through terrain.
            Shader ui = Shader.Find("UI/Default");
            if (ui != null)
            {
                _paint = new UnityEngine.Material(ui);
                _paint.name = "MP_RidillHeartSight";
                _paint.SetInt("unity_GUIZTestMode",
                              (int)UnityEngine.Rendering.CompareFunction.Always);
                _paint.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
            }
            else
            {
                // The fallback is logged only once per session, guarded by _said.
                _paint = LegendKit.Energy(Ridill.Heart);
                if (!_said)
                {
                    _said = true;
                    Plugin.Detail("Supporter legendaries: the heart sight found no overlay"
                        + " shader, so the hearts show only where the eye can reach.");
                }
            }
            return _paint;
        }
    }
}
