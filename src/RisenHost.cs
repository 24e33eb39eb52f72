using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A dead man that a legend power owns while it stands: the grave-light on it, the thread
    /// to its lord, and the timer that turns it to ash.
    ///
    /// Its lord, its might and how long it stands are read from its zdo. The owner makes it
    /// follow its lord and releases it once its time is up.
    /// </summary>
    internal sealed class RisenHost : MonoBehaviour
    {
        /// <summary>
        /// Maps each raised body to its host so Of can find it. OnDestroy removes an entry only
        /// while it still points at the host being destroyed.
        /// </summary>
        private static readonly Dictionary<Character, RisenHost> Hosts = new Dictionary<Character, RisenHost>();
        /// <summary>
        /// The property ids are looked up once and reused for every material Dress copies.
        /// </summary>
        private static readonly int Saturation = Shader.PropertyToID("_Saturation");
        private static readonly int Value = Shader.PropertyToID("_Value");

        internal static int Count { get { return Hosts.Count; } }
        internal static IEnumerable<RisenHost> All { get { return Hosts.Values; } }

        internal static RisenHost Of(Character who)
        {
            RisenHost host;
            return who != null && Hosts.TryGetValue(who, out host) ? host : null;
        }

        /// <summary>
        /// Called once a dead man is written as raised. Waking twice is harmless - the second one
        /// finds the component already on the man and does nothing.
        /// </summary>
        internal static void Wake(Character body, ZNetView view)
        {
            // Skips null bodies, views that are not valid, and bodies that already have a host, so
            // a second Wake adds no second component.
            if (body == null || view == null || !view.IsValid() || Of(body) != null) return;
            body.gameObject.AddComponent<RisenHost>().Setup(body, view);
        }

        internal Character Body;
        internal long Lord;
        internal double Until;
        internal float Might = 1f;
        private ZNetView _view;
        private float _next;
        private bool _gone;

        private Player _lord;
        private float _lookedFor;

        private LineRenderer _thread;
        private float _seed;
        private readonly Vector3[] _points = new Vector3[12];
        private readonly List<Material> _made = new List<Material>();

        private void Setup(Character body, ZNetView view)
        {
            Body = body;
            _view = view;
            _seed = UnityEngine.Random.value * 10f;
            // The body is registered before Read and Dress run, so a failure while dressing still
            // leaves it tracked and able to expire.
            Hosts[body] = this;
            Read();

            // Clears the body's group.
            body.m_group = "";

            // Nothing to dig out of a man the power made.
            CharacterDrop drops = GetComponent<CharacterDrop>();
            if (drops != null) drops.SetDropsEnabled(false);

            // If dressing fails, the warning is logged and the body still stands and expires as
            // normal.
            try { Dress(); }
            catch (Exception e) { LegendKit.Warn("a risen body would not take the grave-light", e); }
        }

        /// <summary>
        /// Takes what the dead man's zdo now says: who owns it, how hard its blow lands, and how
        /// long it is meant to stand.
        /// </summary>
        internal void Read()
        {
            // A missing or invalid zdo leaves the previous values in place. At first these are
            // Lord 0, Might 1 and Until 0.
            if (_view == null || !_view.IsValid() || _view.GetZDO() == null) return;
            ZDO z = _view.GetZDO();
            Lord = z.GetLong(Draugadrottinn.LordKey, 0L);
            Might = z.GetFloat(Draugadrottinn.MightKey, 1f);
            // The zdo stores the end time in milliseconds; dividing by 1000 gives seconds, so
            // 90000 becomes 90.
            Until = z.GetLong(Draugadrottinn.UntilKey, 0L) / 1000d;
        }

        /// <summary>
        /// Gives the copy of it that is standing here its own materials, so the tint it gets is
        /// its alone.
        ///
        /// Every renderer except particle, line and trail renderers gets a fresh copy of each
        /// material, the colour pulled onto the grave tones and the saturation lowered. Then the
        /// mist, the eyes and the hidden thread are added. A failure here is caught by the caller.
        /// </summary>
        private void Dress()
        {
            Color grave = DraugaLooks.Grave;
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer r2 = renderers[r];
                // Particle, line and trail renderers keep their own materials, which also keeps
                // the mist, eyes and thread out of the tint.
                if (r2 == null || r2 is ParticleSystemRenderer || r2 is LineRenderer || r2 is TrailRenderer) continue;
                Material[] mats = r2.sharedMaterials;
                Material[] set = new Material[mats.Length];
                for (int m = 0; m < mats.Length; m++)
                {
                    // A null slot stays null in the new array, so the slot count and order are
                    // kept.
                    if (mats[m] == null) continue;
                    Material mine = new Material(mats[m]);
                    mine.name = mats[m].name + "_Risen";
                    if (mine.HasProperty("_Color"))
                    {
                        Color tint = mine.GetColor("_Color");
                        // The tint uses the average of the colour channels. A colour of (0.6, 0.3,
                        // 0.3) gives 0.4, which is then scaled by the grave colour times 0.9, 0.95
                        // and 0.9, keeping the original alpha.
                        float grey = (tint.r + tint.g + tint.b) / 3f;
                        mine.SetColor("_Color", new Color(grey * grave.r * 0.9f, grey * grave.g * 0.95f, grey * grave.b * 0.9f, tint.a));
                    }
                    if (mine.HasProperty(Saturation)) mine.SetFloat(Saturation, -0.85f);
                    if (mine.HasProperty(Value)) mine.SetFloat(Value, -0.12f);
                    if (mine.HasProperty("_EmissionColor"))
                    {
                        mine.EnableKeyword("_EMISSION");
                        mine.SetColor("_EmissionColor", grave * 0.22f);
                    }
                    set[m] = mine;
                    // Every copied material is tracked so OnDestroy can free it; otherwise each
                    // raised body would leave its materials behind.
                    _made.Add(mine);
                }
                r2.sharedMaterials = set;
            }

            // Uses the first collider's bounds for the mist size, or a one-metre box at the body's
            // position if there is no collider.
            Bounds body = GetComponentInChildren<Collider>() != null ? GetComponentInChildren<Collider>().bounds : new Bounds(transform.position, Vector3.one);
            DraugaLooks.Mist(transform, body.size, Body.GetHeight());
            DraugaLooks.Eyes(Body.m_eye != null ? Body.m_eye : transform, Mathf.Clamp(Body.GetRadius(), 0.3f, 2f));

            GameObject go = new GameObject("MP_DraugaThread");
            go.transform.SetParent(transform, false);
            _thread = go.AddComponent<LineRenderer>();
            _thread.useWorldSpace = true;
            _thread.positionCount = _points.Length;
            _thread.widthMultiplier = 0.02f;
            _thread.numCapVertices = 1;
            _thread.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _thread.receiveShadows = false;
            Material line = DraugaLooks.Thread();
            _thread.sharedMaterial = line;
            // The thread material is tracked too, because OnDestroy destroys everything in this
            // list.
            _made.Add(line);
            _thread.enabled = false;
        }

        private void Update()
        {
            // Runs at most four times a second and stops once the body has been released.
            if (_gone || Time.time < _next) return;
            _next = Time.time + 0.25f;
            if (_view == null || !_view.IsValid()) return;
            Read();
            // Every peer rereads the zdo, but only the owner expires the body or sets its follow
            // target.
            if (!_view.IsOwner()) return;

            // A body whose zdo has no end time reads Until as 0, so its owner releases it at the
            // next check.
            if (Draugadrottinn.Now() > Until)
            {
                Release();
                return;
            }

            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null && ai.GetFollowTarget() == null)
            {
                Player lord = LordNow();
                if (lord != null) ai.SetFollowTarget(lord.gameObject);
            }
        }

        private Player LordNow()
        {
            // Searches for the lord only when the cached player is missing or has a different id,
            // and at most once a second.
            if (_lord == null || _lord.GetPlayerID() != Lord)
            {
                if (Time.time - _lookedFor > 1f) { _lookedFor = Time.time; _lord = Player.GetPlayer(Lord); }
            }
            return _lord;
        }

        /// <summary>
        /// Draws the thread from the lord's staff head to the dead man's brow every frame, and
        /// hides it while the lord is missing, dead or more than 60 metres away.
        /// </summary>
        private void LateUpdate()
        {
            if (_thread == null || Body == null || _gone) return;
            Player lord = LordNow();
            // Comparing squared distances avoids a square root; 60 * 60 is the 60-metre limit.
            if (lord == null || lord.IsDead() || (lord.transform.position - Body.transform.position).sqrMagnitude > 60f * 60f)
            {
                _thread.enabled = false;
                return;
            }

            Vector3 staff = DraugaLooks.StaffHead(lord);
            Vector3 brow = Body.GetCenterPoint() + Vector3.up * 0.25f;
            float t = Time.time * 1.7f + _seed;
            // The sag is 6% of the span, capped at 1.2 metres. A 10-metre thread sags 0.6 metres.
            float sag = Mathf.Min(1.2f, Vector3.Distance(staff, brow) * 0.06f);
            for (int p = 0; p < _points.Length; p++)
            {
                // Runs from 0 at the staff to 1 at the brow. The belly term is zero at both ends,
                // so the sag and sway never move the endpoints.
                float along = (float)p / (_points.Length - 1);
                Vector3 at = Vector3.Lerp(staff, brow, along);
                float belly = Mathf.Sin(along * Mathf.PI);
                at.y -= belly * sag;
                at.x += Mathf.Sin(t + along * 5f) * 0.05f * belly;
                at.z += Mathf.Cos(t * 0.8f + along * 4f) * 0.05f * belly;
                _points[p] = at;
            }
            _thread.SetPositions(_points);

            float now = DraugaLooks.WebNow;
            _thread.widthMultiplier = 0.016f + 0.03f * now;
            Color tone = Color.Lerp(DraugaLooks.ThreadTone, DraugaLooks.Grave, now);
            tone.a = 0.45f + 0.5f * now;
            _thread.startColor = tone;
            _thread.endColor = new Color(tone.r, tone.g, tone.b, tone.a * 0.6f);
            _thread.enabled = true;
        }

        /// <summary>
        /// Turns the dead man to ash and deletes it, through the network if a network is still
        /// underneath it, and directly otherwise.
        /// </summary>
        internal void Release()
        {
            // The flag makes release happen once, and it also stops Update and LateUpdate from
            // running afterwards.
            if (_gone) return;
            _gone = true;
            if (Body != null) DraugaLooks.Share(DraugaLook.Crumble, Body.GetCenterPoint(), Mathf.Clamp(Body.GetRadius(), 0.4f, 2.5f), 0f, AshSounds);
            if (_view != null && _view.IsValid())
            {
                // Ownership is claimed first so the networked destroy goes through from this peer.
                if (!_view.IsOwner()) _view.ClaimOwnership();
                if (ZNetScene.instance != null) { ZNetScene.instance.Destroy(gameObject); return; }
            }
            Destroy(gameObject);
        }

        private static readonly string[] AshSounds = { "vfx_bonepile_destroyed", "vfx_ghost_death", "sfx_bonepile_destroyed" };

        private void OnDestroy()
        {
            RisenHost held;
            if (Body != null && Hosts.TryGetValue(Body, out held) && held == this) Hosts.Remove(Body);
            for (int i = 0; i < _made.Count; i++) if (_made[i] != null) Destroy(_made[i]);
            _made.Clear();
        }
    }
}
