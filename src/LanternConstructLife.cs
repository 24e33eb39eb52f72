/*
 * lantern constructs and short-lived effects in one file, every class a MonoBehaviour driven by
 * Time.time and its own Update. LanternConstructLife times a networked construct from the spawn
 * stamp on its ZDO, and its Mine check decides which machine's spike field deals damage; the dome
 * instead shelters only characters whose views this machine owns. The animation classes fix a
 * start time in Awake or in a static spawner, move a scale or position toward a rest value, then
 * disable or destroy themselves. LanternFlash keeps a static count of live lines as a shared
 * budget, and the spawners return early when BossFx.NoScreen() holds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // the lifetime of a summoned construct. the spawn time is kept on the ZDO,
    // and the owner removes the construct through the scene once its time is up.
    internal sealed class LanternConstructLife : MonoBehaviour
    {
        /// <summary>
        /// seconds the construct stands, compared in Update against the time since _born, which
        /// Awake may set into the past.
        /// </summary>
        internal float Life = 6f;
        internal string Sound;
        internal string Burst;

        private ZNetView _view;
        /// <summary>
        /// local Time.time shifted back by how long the construct has already existed on the
        /// network, so every client counts toward the same end.
        /// </summary>
        private float _born;



        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _born = Time.time;

            // stays 0 when there is no valid view or no stamp yet, which counts as a fresh raising
            // below.
            float spent = 0f;
            if (_view != null && _view.IsValid())
            {
                ZDO zdo = _view.GetZDO();
                long stamp = zdo.GetLong(ZDOVars.s_spawnTime, 0);
                // a zero stamp means no spawn time is recorded, and only the owner writes one, so
                // the ZDO is stamped at most once by whoever owns it then.
                if (stamp == 0)
                {
                    if (_view.IsOwner() && ZNet.instance != null)
                        zdo.Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
                }
                else if (ZNet.instance != null)
                {
                    // for example, a stamp 4 seconds old gives spent 4 and _born now minus 4, so
                    // with Life 6 the construct goes after 2 more seconds; the Max keeps a clock
                    // running behind the stamp from pushing _born into the future.
                    spent = (float)(ZNet.instance.GetTime() - new System.DateTime(stamp)).TotalSeconds;
                    _born = Time.time - Mathf.Max(0f, spent);
                }
            }

            // a fresh raising sings rune green, a construct found already standing is quiet,
            // a missing view plays the full sound on its own clock.
            if (spent < 1f && (_view == null || _view.IsValid()))
            {
                // a view that exists but is invalid skips these effects, and so does a construct
                // older than one second.
                LanternLooks.Sound(Sound, transform.position + Vector3.up, false);
                LanternLooks.Burst(Burst, transform.position + Vector3.up * 0.5f, LanternLooks.Green, 1f, false);
                LanternLooks.Flash(transform.position + Vector3.up, LanternLooks.Green, 8f, 2.2f, 0.4f);
            }
        }



        private void Update()
        {
            // every client runs this check, but the lines below let only the owner act, so others
            // keep checking each frame.
            if (Time.time - _born < Life) return;
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return;
            if (ZNetScene.instance == null) return;

            // the burst is placed from the transform before the object is removed through the
            // scene.
            LanternLooks.Burst("fx_DvergerMage_Mistile_die", transform.position + Vector3.up, LanternLooks.Green, 1f, false);
            ZNetScene.instance.Destroy(gameObject);
        }



        // is this construct ours to stand down, on this machine and for this player
        internal static bool Mine(ZNetView view)
        {
            // a stored creator ID decides ownership by player, so a construct stays ours even when
            // another machine holds its view; with no creator recorded, holding the view decides.
            Player me = Player.m_localPlayer;
            if (me == null || view == null || !view.IsValid()) return false;

            long creator = view.GetZDO().GetLong(ZDOVars.s_creator, 0);
            // for example, creator 0 falls through to IsOwner, while any nonzero ID must equal the
            // local player's ID.
            if (creator != 0) return creator == me.GetPlayerID();
            return view.IsOwner();
        }
    }



    // the parts start high above their rest and drop into place together.
    internal sealed class LanternFistDrop : MonoBehaviour
    {
        private float _born;
        private Transform[] _parts;
        /// <summary>
        /// rest positions stored in the same order as _parts, one per direct child.
        /// </summary>
        private Vector3[] _rest;



        private void Awake()
        {
            _born = Time.time;
            _parts = new Transform[transform.childCount];
            _rest = new Vector3[_parts.Length];
            for (int i = 0; i < _parts.Length; i++)
            {
                _parts[i] = transform.GetChild(i);
                _rest[i] = _parts[i].localPosition;
            }
            // placing at t 0 lifts every part 6 units before the first frame draws, so nothing
            // shows at rest first.
            Place(0f);
        }



        private void Update()
        {
            // the 0.2 second drop is squared for an accelerating fall; at 0.1 seconds loop is 0.5,
            // t is 0.25 and the gap is 4.5 units.
            float loop = (Time.time - _born) / 0.2f;
            Place(Mathf.Clamp01(loop * loop));
            // by the time this disables, Place has already run with t 1, so every part sits
            // exactly at rest.
            if (loop >= 1f) enabled = false;
        }



        private void Place(float t)
        {
            float gap = (1f - t) * 6f;
            for (int i = 0; i < _parts.Length; i++)
                if (_parts[i] != null) _parts[i].localPosition = _rest[i] + Vector3.up * gap;
        }
    }



    // an earth fist grows out of the soil, its spikes rising together.
    internal sealed class LanternRise : MonoBehaviour
    {
        private float _born;
        private Transform[] _parts;
        private Vector3[] _size;



        private void Awake()
        {
            _born = Time.time;
            List<Transform> raise = new List<Transform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform part = transform.GetChild(i);
                // only children holding a mesh with a y scale strictly between 0.1 and 3 grow; the
                // rest keep their full size from the start.
                if (part.GetComponentInChildren<MeshFilter>(true) != null && part.localScale.y < 3f && part.localScale.y > 0.1f)
                    raise.Add(part);
            }
            _parts = raise.ToArray();
            _size = new Vector3[_parts.Length];
            for (int i = 0; i < _parts.Length; i++) _size[i] = _parts[i].localScale;
            // starting at 5 percent height keeps the spikes from showing at full size before the
            // first Update.
            Grow(0.05f);
        }



        private void Update()
        {
            float loop = Mathf.Clamp01((Time.time - _born) / 0.25f);
            // linear over 0.25 seconds, never below the 5 percent floor, so the first frames do
            // not flatten a spike to zero.
            Grow(Mathf.Max(0.05f, loop));
            if (loop >= 1f) enabled = false;
        }



        private void Grow(float t)
        {
            for (int i = 0; i < _parts.Length; i++)
            {
                if (_parts[i] == null) continue;
                Vector3 full = _size[i];
                // only the height scales, so a spike keeps its width while it rises.
                _parts[i].localScale = new Vector3(full.x, full.y * t, full.z);
            }
        }
    }



    // the comet and the storm ball blink into view rather than appearing full size.
    internal sealed class LanternGrow : MonoBehaviour
    {
        private float _born;
        private Vector3 _size;



        private void Awake()
        {
            _born = Time.time;
            _size = transform.localScale;
            // the scale found in Awake is the target, and the object begins at a tenth of it.
            transform.localScale = _size * 0.1f;
        }



        /// <summary>
        /// replaces the target and shrinks back to a tenth of it; the start time is not reset, so a
        /// call late in the grow snaps the size.
        /// </summary>
        internal void Size(Vector3 size)
        {
            _size = size;
            transform.localScale = _size * 0.1f;
        }



        private void Update()
        {
            float loop = Mathf.Clamp01((Time.time - _born) / 0.35f);
            // ease-out curve; at loop 0.5 the factor is 0.75, giving 0.1 plus 0.9 times 0.75, or
            // 0.775 of the target.
            transform.localScale = Vector3.Lerp(_size * 0.1f, _size, 1f - (1f - loop) * (1f - loop));
            if (loop >= 1f) enabled = false;
        }
    }



    // tusks do not just sit there, they lash at foes standing on them.
    // once a second the construct's maker pierces and snares every foe in reach.
    internal sealed class LanternSpikeField : MonoBehaviour
    {
        private ZNetView _view;
        private float _next;
        /// <summary>
        /// one static list for every field, cleared before and after each use so no stale
        /// characters carry over.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();



        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            // the first strike can come a quarter second after the field appears.
            _next = Time.time + 0.25f;
        }



        private void Update()
        {
            if (Time.time < _next) return;
            // on a machine that fails the check, _next is not advanced, so it keeps checking every
            // frame.
            if (!LanternConstructLife.Mine(_view)) return;
            _next = Time.time + 1f;

            Player me = Player.m_localPlayer;
            Vector3 at = transform.position;
            Near.Clear();
            // reach scales with the object's x scale, for example 8 units at scale 2.
            Character.GetCharactersInRange(at, 4f * transform.localScale.x, Near);

            foreach (Character c in Near)
            {
                if (c == null || c.IsDead()) continue;
                if (!LegendPowers.Foe(me, c)) continue;
                // characters more than 2.5 units above or below the field's origin are skipped
                // even when inside the radius.
                if (Mathf.Abs(c.transform.position.y - at.y) > 2.5f) continue;

                HitData.DamageTypes t = new HitData.DamageTypes { m_pierce = 14f };
                HitData hit = LanternPowers.Blow(me, c, at, t, 0f);
                // the blow is aimed upward, as if the tusk strikes from below.
                hit.m_dir = Vector3.up;
                c.Damage(hit);
                // the snare is applied after the damage, once per foe per strike.
                LanternKit.Give(c, LanternConstructs.Snared);

                LanternLooks.Burst("fx_vines_hit", c.transform.position + Vector3.up * 0.3f, LanternLooks.Green, 0.6f, true);
            }

            Near.Clear();
        }
    }



    // every half second the dome lays its shelter on each player or tamed
    // creature in reach whose view this machine owns.
    internal sealed class LanternDome : MonoBehaviour
    {
        private float _next;
        private static readonly List<Character> Near = new List<Character>();



        private void Update()
        {
            // _next starts at 0, so the first frame with a shelter effect available acts at once;
            // while Sheltered is null nothing happens.
            if (Time.time < _next || LanternConstructs.Sheltered == null) return;
            _next = Time.time + 0.5f;

            Vector3 at = transform.position;
            Near.Clear();
            // reach is 5 units times the object's x scale.
            Character.GetCharactersInRange(at, 5f * transform.localScale.x, Near);

            int hash = LanternConstructs.Sheltered.NameHash();
            SEMan man;
            foreach (Character c in Near)
            {
                if (c == null || c.IsDead()) continue;
                if (!c.IsPlayer() && !c.IsTamed()) continue;

                ZNetView view = LanternPowers.View(c);
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;

                man = c.GetSEMan();
                if (man == null) continue;
                // the effect is added again every half second while the character stays in reach.
                man.AddStatusEffect(hash, true, 0, 0f);
            }

            Near.Clear();
        }
    }



    // a short-lived line flash between two points.
    // every line flash on the field shares one budget. a line that would
    // cross the eye is thinned, so a lit field never goes blank.
    internal sealed class LanternFlash : MonoBehaviour
    {
        private LineRenderer _line;
        private float _until;
        private float _width;
        private float _life;
        private Vector3 _from;
        private Vector3 _to;

        /// <summary>
        /// count of live line flashes, raised in Line and lowered in OnDestroy; at 24 new lines are
        /// refused unless LanternCalm.Bypass holds.
        /// </summary>
        private static int _alive;



        // two aimed points joined in a line for the sweeps and shears.
        internal static void Line(Vector3 from, Vector3 to, Color tone, float width, float life, bool links = false)
        {
            if (BossFx.NoScreen() || (_alive >= 24 && !LanternCalm.Bypass)) return;
            // the alpha is scaled by LanternCalm.Scale at the line's midpoint before the renderer
            // is made.
            tone.a *= LanternCalm.Scale((from + to) * 0.5f);

            GameObject go = new GameObject("MP_LanternFlash");
            LanternFlash flash = go.AddComponent<LanternFlash>();
            _alive++;

            flash._from = from;
            flash._to = to;
            flash._line = LanternLooks.Line(go.transform, tone, width);
            flash._line.SetPosition(0, from);
            flash._line.SetPosition(1, to);
            if (links)
            {
                // the links option tiles the line's texture and rounds both ends with two cap
                // vertices.
                flash._line.textureMode = LineTextureMode.Tile;
                flash._line.numCapVertices = 2;
            }

            flash._width = width;
            // a life under 0.05 seconds is raised to it, which also keeps the division in Update
            // from being by zero.
            flash._life = Mathf.Max(0.05f, life);
            flash._until = Time.time + flash._life;
        }



        private void Update()
        {
            float left = _until - Time.time;
            if (left <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            // a line across the eye never goes black, enough of it stays to mark where it was.
            if (_line != null)
            {
                // age runs from 1 down to 0, so the width shrinks linearly to nothing, with the
                // end 60 percent as wide as the start.
                float age = left / _life;
                float w = _width;
                Vector3 eye;
                if (!LanternCalm.Bypass && LanternCalm.Eye(out eye))
                {
                    float far = LanternCalm.SegmentFar(eye, _from, _to);
                    // within 5 units of the eye the width is capped at 0.45 and scaled by the
                    // fade, floored at 0.05; a width of 1 with a fade of 0.5 becomes 0.225.
                    if (far < 5f) w = Mathf.Min(w, 0.45f) * Mathf.Max(0.05f, LanternCalm.Fade(far));
                }
                _line.startWidth = w * age;
                _line.endWidth = w * 0.6f * age;
            }
        }



        private void OnDestroy()
        {
            // the floor keeps the shared count from going negative.
            _alive = Mathf.Max(0, _alive - 1);
        }
    }



    // a bolt. the streak travels to its end, then the strike plays
    // (lightning staff projectile hit: sparks, flash, sound, scorch).
    internal sealed class LanternShot : MonoBehaviour
    {
        private Vector3 _from;
        private Vector3 _to;
        private float _born;
        private float _length;
        private Color _tone;
        private bool _hit;
        private LanternShotParts _parts;



        // the streak's parts are taken from a shared set, and the shot
        // component on them is reused when already present.
        internal static void Fire(Vector3 from, Vector3 to, Color tone)
        {
            if (BossFx.NoScreen()) return;

            LanternShotParts shot = LanternShotParts.Take(3, "MP_LanternShot", from, tone, 0.22f, 0.42f, 4f, 0.2f, 0.18f);
            LanternShot rod = shot.GetComponent<LanternShot>();
            if (rod == null) rod = shot.gameObject.AddComponent<LanternShot>();

            rod._parts = shot;
            // the component may be reused from an earlier shot, so the strike flag must be cleared
            // or the new shot would never play its hit.
            rod._hit = false;
            rod._from = from;
            rod._to = to;
            rod._tone = tone;
            rod._born = Time.time;
            // the streak travels about 70 units a second, so 35 units takes 0.5 seconds, with 0.04
            // seconds as the shortest flight.
            rod._length = Mathf.Max(0.04f, Vector3.Distance(from, to) / 70f);
        }



        private void Update()
        {
            float age = (Time.time - _born) / _length;
            if (!_hit)
            {
                transform.position = Vector3.Lerp(_from, _to, Mathf.Clamp01(age));
                if (age >= 1f)
                {
                    _hit = true;
                    LanternLooks.Burst("fx_lightningstaffprojectile_hit", _to, _tone, 0.6f, false);
                    LanternLooks.Burst("vfx_HitSparks", _to, _tone, 0.8f, false);
                    LanternLooks.Sound("sfx_weapons_lightning_impact", _to, false);
                    LanternLooks.Flash(_to, _tone, 4f, 2f, 0.2f);
                    LanternLooks.Scorch(_to, _tone, 0.35f, 1.5f);
                    // the streak parts are hidden at the strike, but the object lingers until the
                    // check below.
                    if (_parts != null) _parts.Hide();
                }
            }

            // 0.25/_length converts a quarter second into age units; with _length 0.5 the shot
            // ends at age 1.5, 0.75 seconds after firing, and goes back through Done or is
            // destroyed.
            if (age > 1f + 0.25f / _length)
            {
                if (_parts != null) _parts.Done();
                else Destroy(gameObject);
            }
        }
    }



    // a ground stomp, or the opening note of a hymn: a ring washing out across
    // the soil, widening and flattening as it goes. local only, destroys itself.
    internal sealed class LanternWave : MonoBehaviour
    {
        private float _born;
        private float _life;
        private float _radius;



        internal static void Ring(Vector3 at, Color tone, float radius, float life)
        {
            if (BossFx.NoScreen()) return;

            GameObject go = new GameObject("MP_LanternWave");
            go.transform.position = at;

            // a thick dimmer ring and a thin brighter one, raised slightly and 94 percent as wide.
            LanternLooks.Part(go.transform, LanternLooks.Torus(0.5f, 0.045f, 48, 6), LanternLooks.Glow(tone, 0.45f), Vector3.zero, Quaternion.identity, Vector3.one);
            LanternLooks.Part(go.transform, LanternLooks.Torus(0.5f, 0.012f, 48, 4), LanternLooks.Glow(Color.Lerp(tone, Color.white, 0.3f), 0.55f), Vector3.up * 0.05f, Quaternion.identity, Vector3.one * 0.94f);

            LanternWave wave = go.AddComponent<LanternWave>();
            wave._born = Time.time;
            // a life under 0.1 seconds is raised to it, which also keeps the division in Update
            // from being by zero.
            wave._life = Mathf.Max(0.1f, life);
            wave._radius = radius;
            // the starting scale matches the first value of the widening below.
            go.transform.localScale = Vector3.one * 0.5f;
        }



        private void Update()
        {
            float age = (Time.time - _born) / _life;
            if (age >= 1f) { Destroy(gameObject); return; }

            float e = 1f - (1f - age) * (1f - age);
            // the ring widens from 0.5 to twice radius on an ease-out curve, while its height
            // scale falls linearly from 3 to 0.3.
            float r = Mathf.Lerp(0.5f, _radius * 2f, e);
            transform.localScale = new Vector3(r, Mathf.Lerp(3f, 0.3f, age), r);
        }
    }



    // a narrow, slightly tilted spike blinks out of the ground, grows tall,
    // stands there, then shrinks away. local only, no damage, destroys itself.
    internal sealed class LanternSpire : MonoBehaviour
    {
        private float _born;
        private Transform _part;
        private float _tall;



        internal static void Raise(Vector3 at, Color tone, float tall)
        {
            if (BossFx.NoScreen()) return;

            GameObject go = new GameObject("MP_LanternSpire");
            go.transform.position = at;
            // random yaw with a tilt of up to 14 degrees on each of the other two axes.
            go.transform.rotation = Quaternion.Euler(Random.Range(-14f, 14f), Random.Range(0f, 360f), Random.Range(-14f, 14f));

            LanternSpire spire = go.AddComponent<LanternSpire>();
            // the cone starts almost flat and sunk 0.2 below the spawn point, so it seems to come
            // out of the ground.
            spire._part = LanternLooks.Part(go.transform, LanternLooks.Cone(6), LanternLooks.Glow(tone, 0.85f), Vector3.down * 0.2f, Quaternion.identity, new Vector3(0.5f, 0.01f, 0.5f)).transform;
            spire._tall = tall;
            spire._born = Time.time;
        }



        private void Update()
        {
            float age = Time.time - _born;
            if (age > 1.6f) { Destroy(gameObject); return; }

            // rises linearly for 0.12 seconds, holds until 1.1, then shrinks over 0.5 seconds; at
            // age 1.35 e is 0.5.
            float e = age < 0.12f ? age / 0.12f : (age > 1.1f ? Mathf.Clamp01(1f - (age - 1.1f) / 0.5f) : 1f);
            if (_part != null)
                _part.localScale = new Vector3(0.5f * Mathf.Max(0.2f, e), _tall * Mathf.Max(0.01f, e), 0.5f * Mathf.Max(0.2f, e));
        }
    }



    // a pillar of light blinks on, widens quickly, then thins out and vanishes,
    // with a lamp and a swirl of puffs at its foot. local only, destroys itself.
    internal sealed class LanternPillar : MonoBehaviour
    {
        private float _born;
        private Transform _beam;
        private Transform _core;
        private Light _lamp;

        private Renderer _beamSkin;
        private Renderer _coreSkin;
        private Color _beamColor;
        private Color _coreColor;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// one shared block, cleared on each use, so tinting needs no per-pillar material copies.
        /// </summary>
        private static MaterialPropertyBlock _block;



        internal static void Raise(Vector3 at, Color tone)
        {
            if (BossFx.NoScreen()) return;

            GameObject go = new GameObject("MP_LanternPillar");
            go.transform.position = at;

            LanternPillar pillar = go.AddComponent<LanternPillar>();
            // the Unity cylinder is 2 units tall, so a y scale of 9 raised 9 units spans the 18
            // units from the ground up.
            pillar._beam = LanternLooks.Part(go.transform, LanternLooks.Primitive(PrimitiveType.Cylinder), LanternLooks.Glow(tone, 0.22f), Vector3.up * 9f, Quaternion.identity, new Vector3(0.2f, 9f, 0.2f)).transform;
            pillar._core = LanternLooks.Part(go.transform, LanternLooks.Primitive(PrimitiveType.Cylinder), LanternLooks.Glow(Color.Lerp(tone, Color.white, 0.4f), 0.4f), Vector3.up * 9f, Quaternion.identity, new Vector3(0.1f, 9f, 0.1f)).transform;
            pillar._beamSkin = pillar._beam.GetComponent<Renderer>();
            pillar._coreSkin = pillar._core.GetComponent<Renderer>();
            // the shared material's colour is read once; tints go through property blocks and
            // leave the material itself unchanged.
            pillar._beamColor = Base(pillar._beamSkin);
            pillar._coreColor = Base(pillar._coreSkin);
            pillar._lamp = LanternLooks.Lamp(go.transform, Vector3.up * 3f, tone, 9f, 1.2f, true);

            ParticleSystem puffs = LanternLooks.Puffs(go.transform, Vector3.up * 0.5f, tone, 1.2f, 0.18f, 3f, -0.8f, 1.2f, 120, 0f);
            var stem = puffs.emission;
            // a single burst of 50 puffs at the start.
            stem.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)50) });
            LanternLooks.Swirl(puffs, 2.5f, 4f);

            pillar._born = Time.time;
        }



        private void Update()
        {
            float age = Time.time - _born;
            if (age > 2.4f) { Destroy(gameObject); return; }

            // e climbs to 1 over 0.15 seconds, is clamped at 1 until 0.5, then falls to 0 at 1.4;
            // the puffs may outlast the beam until the 2.4 second removal.
            float e = age < 0.15f ? age / 0.15f : Mathf.Clamp01(1f - (age - 0.5f) / 0.9f);

            // widens over the first beat, thins over the last stretch.
            float width = Mathf.Lerp(0.15f, 1f, Mathf.Clamp01(age / 0.15f)) * e;
            // at 0.075 seconds the width is the lerp value 0.575 times e 0.5, about 0.29.
            if (_beam != null) _beam.localScale = new Vector3(width, 9f, width);
            if (_core != null) _core.localScale = new Vector3(width * 0.45f, 9f, width * 0.45f);
            // the lamp follows the same envelope, passed through LanternCalm.Lamp with its
            // position and range.
            if (_lamp != null) _lamp.intensity = LanternCalm.Lamp(_lamp.transform.position, _lamp.range, 1.2f * e);

            Vector3 eye;
            // with Bypass on or no eye found, the colours keep whatever tint was last set.
            if (LanternCalm.Bypass || !LanternCalm.Eye(out eye)) return;
            Vector3 b = transform.position;
            // distance from the eye to the 18 unit column, scaled by 15/18 before the fade, so 18
            // units away is passed as 15.
            float near = LanternCalm.Fade(LanternCalm.SegmentFar(eye, b, b + Vector3.up * 18f) * 15f / 18f);
            Tint(_beamSkin, _beamColor, near);
            Tint(_coreSkin, _coreColor, near);
        }



        // each column's own tone, for the fade to wind back to.
        private static Color Base(Renderer skin)
        {
            Material mat = skin != null ? skin.sharedMaterial : null;
            // a missing renderer, material or colour property falls back to white.
            return mat != null && mat.HasProperty(ColorId) ? mat.GetColor(ColorId) : Color.white;
        }



        private static void Tint(Renderer skin, Color color, float near)
        {
            if (skin == null) return;
            if (_block == null) _block = new MaterialPropertyBlock();
            _block.Clear();
            // close to the eye the alpha drops as low as 15 percent of the base colour's alpha.
            color.a *= Mathf.Lerp(0.15f, 1f, near);
            _block.SetColor(ColorId, color);
            skin.SetPropertyBlock(_block);
        }
    }
}
