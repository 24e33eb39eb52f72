using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The lantern powers' larger shows, put together from LanternLooks' bursts, sounds, flashes and marks and the
    /// spires and lines of LanternConstructLife: a nova, a lingering field, a ring of spires, a shot, a cone and a
    /// rain. Local only, nothing of it is shared; the powers send their own RPC to everyone who sees it.
    /// </summary>
    internal static class LanternShow
    {
        /// <summary>A blast outward from a point: the burst, a ring of sparkles at its edge, a flash, a mark and a shake.</summary>
        internal static void Nova(Vector3 at, Color tone, float radius, string fx, string sfx, float shake)
        {
            if (BossFx.NoScreen())
            {
                return;
            }
            LanternLooks.Burst(fx, at, tone, Mathf.Clamp(radius / 5f, 0.5f, 4f));
            LanternLooks.Sound(sfx, at);
            int ring = Mathf.Clamp(Mathf.RoundToInt(radius), 6, 16);
            for (int i = 0; i < ring; i++)
            {
                float a = i * Mathf.PI * 2f / ring;
                LanternLooks.Sparkle(LanternConstructs.Ground(at + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius), tone, 0.6f);
            }
            LanternLooks.Flash(at + Vector3.up * 1.5f, tone, radius, 2f);
            LanternLooks.Scorch(at, tone, radius * 0.5f, 3f);
            if (shake > 0f)
            {
                LanternLooks.Shake(at, radius * 2f, shake);
            }
        }

        /// <summary>A ring of bursts that stays for a while, turning by spin (radians a second), lift metres above the ground.</summary>
        internal static void Field(Vector3 at, Color tone, float radius, float lasts, float spin, float lift, string fx)
        {
            if (BossFx.NoScreen())
            {
                return;
            }
            LanternLooks.Scorch(at, tone, radius, Mathf.Max(0.5f, lasts));
            Play play = Play.Begin(at, tone, fx, Mathf.Max(0.3f, lasts), 0.3f);
            play.Radius = radius;
            play.Spin = spin;
            play.Lift = lift;
            play.Scale = Mathf.Clamp(radius / 8f, 0.3f, 2f);
            play.Points = Mathf.Clamp(Mathf.RoundToInt(radius * 0.75f), 4, 12);
        }

        /// <summary>So many spires of a height thrust up at random within the radius.</summary>
        internal static void Spires(Vector3 at, Color tone, float radius, int count, float tall)
        {
            if (BossFx.NoScreen())
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                Vector2 spot = Random.insideUnitCircle * radius;
                LanternSpire.Raise(LanternConstructs.Ground(at + new Vector3(spot.x, 0f, spot.y)), tone, tall);
            }
        }

        /// <summary>A bolt from one point to another, as wide as its size, and its hit where it lands.</summary>
        internal static void Shot(Vector3 from, Vector3 to, Color tone, float size, string fx, string sfx)
        {
            if (BossFx.NoScreen())
            {
                return;
            }
            LanternFlash.Line(from, to, tone, 0.15f * size, 0.5f);
            LanternLooks.Burst(fx, to, tone, size);
            LanternLooks.Sound(sfx, to);
            LanternLooks.Flash(to, tone, 4f + 2f * size, 1.5f, 0.3f);
        }

        /// <summary>A fan of bursts out along a way, reach metres long and angle degrees wide, each of a size.</summary>
        internal static void Cone(Vector3 at, Vector3 way, Color tone, float reach, float angle, float size, string fx, string sfx)
        {
            if (BossFx.NoScreen())
            {
                return;
            }
            way.y = 0f;
            if (way.sqrMagnitude < 0.0001f)
            {
                way = Vector3.forward;
            }
            way.Normalize();
            LanternLooks.Sound(sfx, at);
            const int Rays = 5;
            const int Steps = 3;
            for (int r = 0; r < Rays; r++)
            {
                float turn = Mathf.Lerp(-angle * 0.5f, angle * 0.5f, r / (float)(Rays - 1));
                Vector3 ray = Quaternion.Euler(0f, turn, 0f) * way;
                for (int s = 1; s <= Steps; s++)
                {
                    float far = reach * s / Steps;
                    LanternLooks.Burst(fx, at + ray * far, tone, size * (0.6f + 0.4f * s / Steps));
                }
            }
            LanternLooks.Flash(at + way * (reach * 0.5f) + Vector3.up, tone, reach, 1.5f);
        }

        /// <summary>So many bursts of a size falling at random spots within the radius over some seconds.</summary>
        internal static void Rain(Vector3 at, Color tone, float radius, int count, float seconds, float size, string fx)
        {
            if (BossFx.NoScreen() || count <= 0)
            {
                return;
            }
            Play play = Play.Begin(at, tone, fx, Mathf.Max(0.1f, seconds), Mathf.Max(0.05f, seconds / count));
            play.Radius = radius;
            play.Scale = size;
            play.Points = 1;
            play.Random = true;
            play.Left = count;
        }

        /// <summary>A show that goes on for a while: a burst (or a ring of them) every step, then gone.</summary>
        private sealed class Play : MonoBehaviour
        {
            internal Vector3 At;
            internal Color Tone;
            internal string Fx;
            internal float Ends;
            internal float Step;
            internal float Radius;
            internal float Spin;
            internal float Lift;
            internal float Scale = 1f;
            internal int Points = 1;
            internal bool Random;
            internal int Left = -1;

            private float _born;
            private float _next;

            internal static Play Begin(Vector3 at, Color tone, string fx, float lasts, float step)
            {
                GameObject go = new GameObject("MP_LanternShow");
                go.transform.position = at;
                Play play = go.AddComponent<Play>();
                play.At = at;
                play.Tone = tone;
                play.Fx = fx;
                play._born = Time.time;
                play.Ends = Time.time + lasts;
                play.Step = step;
                return play;
            }

            private void Update()
            {
                if (Time.time > Ends || Left == 0)
                {
                    Destroy(gameObject);
                    return;
                }
                if (Time.time < _next)
                {
                    return;
                }
                _next = Time.time + Step;
                float turn = Spin * (Time.time - _born);
                for (int i = 0; i < Points; i++)
                {
                    Vector3 spot;
                    if (Random)
                    {
                        Vector2 inside = UnityEngine.Random.insideUnitCircle * Radius;
                        spot = At + new Vector3(inside.x, 0f, inside.y);
                    }
                    else
                    {
                        float a = turn + i * Mathf.PI * 2f / Points;
                        spot = At + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Radius;
                    }
                    spot = LanternConstructs.Ground(spot) + Vector3.up * Lift;
                    LanternLooks.Burst(Fx, spot, Tone, Scale);
                }
                if (Left > 0)
                {
                    Left--;
                }
            }
        }
    }
}
