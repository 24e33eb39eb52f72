using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    /// <summary>
    /// Dresses the Hallow King the moment he spawns: the pumpkin on his head, the growths
    /// round his neck, the scythe and the mace in his hands and the flames on all of it.
    /// Without the mod's body he keeps the Elder's look, with his own name and flames.
    /// </summary>
    internal sealed class HallowKingLife : MonoBehaviour
    {
        /// <summary>
        /// Heads(false) runs four times a second, so a count change in the ZDO shows within a
        /// quarter second.
        /// </summary>
        private const float HeadsEvery = 0.25f;
        /// <summary>
        /// Land runs once a second; the dry place it remembers can be up to a second of walking
        /// old.
        /// </summary>
        private const float DryEvery = 1f;
        private const string HeadBone = "head";
        private const string NeckBone = "spine3";
        private const string RightHand = "r_hand";
        private const string LeftHand = "l_hand";
        private const string RightArm = "r_arm1";
        private const string LeftArm = "l_arm1";
        private const string HeadTip = "head_end";
        private const string ElderMaterial = "Elder";
        /// <summary>
        /// Flame sizes are multiplied by his lossy scale, so they stay in proportion at any Size.
        /// </summary>
        private const float FlameMain = 2.4f;
        /// <summary>
        /// Also the grow-in time in seconds and the height above the water a place must clear to
        /// count as dry.
        /// </summary>
        private const float FlameGrowth = 1.5f;

        private Character _character;
        private ZNetView _view;
        private bool _dressed;
        private bool _tried;
        private Transform _main;
        /// <summary>
        /// The four growth arrays are indexed together: slot i is growth number i + 1, its full
        /// scale, time since it came in, and whether it shows.
        /// </summary>
        private readonly Transform[] _growth = new Transform[4];
        private readonly Vector3[] _full = new Vector3[4];
        private readonly float[] _since = new float[4];
        private readonly bool[] _on = new bool[4];
        private Transform _head;
        private Transform _scythe;
        private Transform _hand;
        private Vector3 _headRest = Vector3.one;
        private float _headShrink = 1f;
        private bool _known;
        private float _nextHeads;
        private float _nextDry;
        private Vector3 _dry;
        private bool _dryKnown;
        private int _setBacks;
        private float _nextSetBackLine;

        /// <summary>Times he was set back on his feet, all session. A UI and a test can count.</summary>
        internal static int SetBacksTotal;

        /// <summary>
        /// Every Hallow King alive in this scene; added in Awake, removed in OnDestroy.
        /// </summary>
        internal static readonly List<Character> Living = new List<Character>();

        /// <summary>
        /// Read so the rigidbody can be moved along with the transform when he is set back.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");

        // The Elder's two eyes, 'Cube' and 'Cube (2)' under the head bone. Once the
        // pumpkin is his they would show through it, so they are switched off.
        private static readonly string[] ElderEyes = { "Cube", "Cube (2)" };

        // The bark is the Elder's. Only the Elder's materials are tinted when he has any,
        // so that the rest of him keeps its own colour.
        internal static readonly Color BarkTint = new Color(1.10f, 0.95f, 0.80f, 1f);
        internal static readonly Color BarkGlow = new Color(2.6f, 2.6f, 2.6f, 1f);

        // What the scythe was built along, and which way its curve runs, until Measure
        // reads them off the mesh.
        internal static Vector3 ScytheHaft = new Vector3(0.377f, -0.541f, 0.751f);
        /// <summary>
        /// Kept only if Measure cannot read the mesh or finds no curve.
        /// </summary>
        internal static Vector3 ScytheCurve = new Vector3(0.092f, 0.829f, 0.551f);

        /// <summary>
        /// Measure runs only while this is still "authored", so the mesh is read once per session,
        /// not once per spawn.
        /// </summary>
        internal static string ScytheRead = "authored";

        // The way the scythe is carried, in his own space.
        internal static readonly Vector3 ScytheLean = new Vector3(0.5f, 0.85f, 0.12f);
        internal static readonly Vector3 ScytheSide = new Vector3(0.85f, -0.5f, 0f);

        /// <summary>
        /// Reads the haft and the curve again off the mesh the scythe was really drawn from.
        ///
        /// The axis of the largest spread of the mesh's points is the span from butt to tip,
        /// and the end holding more of the points is taken as the blade. The offset between
        /// the two ends, taken across that axis, is the curve; if there is none to speak of,
        /// the recorded values are kept.
        /// </summary>
        internal static void Measure(Mesh mesh)
        {
            // An unreadable mesh gives no vertices, so the recorded axes stay.
            if (mesh == null || !mesh.isReadable || ScytheRead != "authored") return;

            var vertices = mesh.vertices;
            // Fewer than twelve points is too few to tell a blade end from a butt end.
            if (vertices == null || vertices.Length < 12) return;

            var centre = Vector3.zero;
            for (var i = 0; i < vertices.Length; i++) centre += vertices[i];
            centre /= vertices.Length;

            // The covariance, summed by hand rather than by Vector3.Dot each time.
            var xx = 0f; var xy = 0f; var xz = 0f;
            var yy = 0f; var yz = 0f; var zz = 0f;
            for (var i = 0; i < vertices.Length; i++)
            {
                var v = vertices[i] - centre;
                xx += v.x * v.x; xy += v.x * v.y; xz += v.x * v.z;
                yy += v.y * v.y; yz += v.y * v.z; zz += v.z * v.z;
            }

            // Power iteration from the recorded haft.
            var axis = ScytheHaft;
            // Thirty-two rounds starting near the answer settle on the main axis; a zero product
            // means no spread and the recorded values stay.
            for (var round = 0; round < 32; round++)
            {
                var next = new Vector3(
                    xx * axis.x + xy * axis.y + xz * axis.z,
                    xy * axis.x + yy * axis.y + yz * axis.z,
                    xz * axis.x + yz * axis.y + zz * axis.z);
                if (next.sqrMagnitude < 1e-6f) return;
                axis = next.normalized;
            }

            // Extents are measured from the mesh origin, not the centre, so the 0.6 bands below
            // assume the origin lies between the ends.
            var from = float.MaxValue; var to = float.MinValue;
            for (var i = 0; i < vertices.Length; i++)
            {
                var along = Vector3.Dot(vertices[i], axis);
                from = Mathf.Min(from, along);
                to = Mathf.Max(to, along);
            }

            // The centroid of the off-axis points at each end of the long axis, and the two
            // centroids' difference taken across the haft is which way the curve runs.
            var headCount = 0; var buttCount = 0;
            var head = Vector3.zero; var butt = Vector3.zero;
            for (var i = 0; i < vertices.Length; i++)
            {
                var along = Vector3.Dot(vertices[i], axis);
                // Points beyond 60% of the way to each end are grouped; subtracting axis * along
                // leaves only their offset across the haft.
                if (along > to * 0.6f) { headCount++; head += vertices[i] - axis * along; }
                else if (along < from * 0.6f) { buttCount++; butt += vertices[i] - axis * along; }
            }
            // Both ends need points, or the curve cannot be read.
            if (headCount == 0 || buttCount == 0) return;
            head /= headCount;
            butt /= buttCount;

            // The blade is the end with more of the points.
            if (buttCount > headCount)
            {
                // Flipping the axis makes it run from butt to blade.
                axis = -axis;
                var swap = head; head = butt; butt = swap;
            }

            var bow = head - butt;
            // Only the part across the haft counts; a bow shorter than 0.01 units leaves the
            // recorded values.
            bow -= axis * Vector3.Dot(bow, axis);
            if (bow.sqrMagnitude < 1e-4f) return;

            ScytheHaft = axis;
            ScytheCurve = bow.normalized;
            ScytheRead = "measured from " + vertices.Length + " vertices, blade end "
                + Mathf.Max(headCount, buttCount) + " and butt end " + Mathf.Min(headCount, buttCount)
                + " of them, haft " + axis.ToString("F3") + ", curve " + ScytheCurve.ToString("F3")
                + ", bounds " + mesh.bounds.min.ToString("F2") + " to " + mesh.bounds.max.ToString("F2");
        }

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            if (_character != null)
            {
                _character.m_name = Loc.Token("hallow_king_name");
                _character.m_group = "MP_HallowKing";
                if (!Living.Contains(_character)) Living.Add(_character);
            }
            var size = HallowKing.Size;
            // Rescaled only when he is off by more than 0.001, so a prefab already at Size is left
            // alone.
            if (Mathf.Abs(transform.localScale.x - size) > 0.001f) transform.localScale = Vector3.one * size;
        }

        private void OnDestroy()
        {
            // The bound body pieces, all prefixed "HallowKingBody_", are freed with him.
            Living.Remove(_character);
            HallowKingBind.Free(gameObject, "HallowKingBody_");
        }

        private void Start()
        {
            // With no screen nothing is drawn, so the bundle's body is just switched off and
            // nothing is dressed.
            if (BossFx.NoScreen())
            {
                var off = transform.Find("HallowKingBody");
                if (off != null) off.gameObject.SetActive(false);
                return;
            }
            // A failure leaves him as the Elder rather than stopping his spawn.
            try { Dress(); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("The Hallow King could not be dressed and shows the Elder underneath: "
                                      + error.GetType().Name + " " + error.Message);
            }
        }

        private Transform Bone(string name)
        {
            // Never the bundle's own copy of him, which is switched off once he is dressed.
            var off = transform.Find("HallowKingBody");
            // Inactive children are searched too, since the bundle's body may already be switched
            // off.
            foreach (var candidate in GetComponentsInChildren<Transform>(true))
            {
                if (candidate == null || candidate.name != name) continue;
                if (off != null && candidate.IsChildOf(off)) continue;
                // Particle roots can carry a bone's name, so the first of a name is not always the bone.
                if (candidate.GetComponent<ParticleSystem>() != null) continue;
                if (candidate.parent != null && candidate.parent.GetComponent<ParticleSystem>() != null) continue;
                return candidate;
            }
            return null;
        }

        private static Transform Under(Transform root, string name)
        {
            if (root == null) return null;
            foreach (var candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (candidate != null && candidate.name == name) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Moves the head and the growths out of the bundle's body, binds the body onto his
        /// bones, and hands him his weapons.
        /// </summary>
        private void Dress()
        {
            // Dressing happens once, even if it threw partway.
            if (_tried) return;
            _tried = true;

            var off = transform.Find("HallowKingBody");
            if (off != null)
            {
                var head = Under(off, "HeadMain");
                var growth = new Transform[_growth.Length];
                for (var i = 0; i < growth.Length; i++) growth[i] = Under(off, HallowKingHeads.GrowthName(i + 1));
                // Head and growths leave the bundle's body before it is bound and switched off, or
                // they would go dark with it.
                if (head != null) head.SetParent(transform, true);
                for (var i = 0; i < growth.Length; i++) if (growth[i] != null) growth[i].SetParent(transform, true);

                var found = "";
                try { _dressed = HallowKingBind.Dress(gameObject, off.gameObject, "HallowKingBody_", out found); }
                catch (Exception error) { _dressed = false; found = error.GetType().Name + " " + error.Message; }

                // Switched off whether or not binding worked; if it failed he shows the Elder
                // underneath.
                off.gameObject.SetActive(false);

                var headBone = Bone(HeadBone);
                // Growths fall back to the head bone, then to him, when there is no neck bone.
                var neck = Bone(NeckBone) ?? headBone ?? transform;
                if (head != null && headBone != null)
                {
                    // Shrunk before the pumpkin is parented with world position kept, so the
                    // pumpkin keeps its own size.
                    Shrink(headBone);
                    head.SetParent(headBone, true);
                    _main = head; Hush(headBone);
                }
                else if (head != null) Destroy(head.gameObject);

                for (var i = 0; i < growth.Length; i++)
                {
                    if (growth[i] == null) continue;
                    growth[i].SetParent(neck, true);
                    _growth[i] = growth[i];
                }

                // The scythe in his right hand, the mace in his left.
                Wield(HallowKing.Scythe, RightHand);
                Wield(HallowKing.Mace, LeftHand);
                // Runs after binding so the host found is the bound body, not the bundle's.
                Bark();

                Plugin.Log.LogInfo("The Hallow King is dressed: "
                    + (_dressed ? found : "no roots on him (" + found + ")") + ", "
                    + (_main != null ? "his pumpkin head on" : "no pumpkin head") + ".");
            }

            // Without a pumpkin head, empty sockets stand in so the flames still have somewhere to
            // go.
            if (_main == null) Sockets();
            Light();

            // Animated also when nobody is near enough to see him.
            foreach (var animator in GetComponentsInChildren<Animator>(true))
            {
                if (animator != null) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // First call: heads he already owns show at full size without growing in.
            Heads(true);
        }

        private void Shrink(Transform head)
        {
            _head = head;
            _headRest = head.localScale;
            _headShrink = HallowKing.HeadShrink;
            head.localScale = _headRest * _headShrink;
        }

        private void Hush(Transform head)
        {
            for (var i = 0; i < head.childCount; i++)
            {
                var child = head.GetChild(i);
                if (child != null && Array.IndexOf(ElderEyes, child.name) >= 0) child.gameObject.SetActive(false);
            }
        }

        private void Bark()
        {
            var emission = HallowKing.BarkEmission;
            var host = HallowKingBind.Host(gameObject, null);
            // Nothing is tinted while the only host is still the bundle's own body.
            if (host == null || host.gameObject.name.StartsWith("HallowKingBody", StringComparison.Ordinal)) return;

            // The materials are instances this object owns, so tinting them leaves the shared ones
            // alone.
            var materials = OwnedLooks.On(gameObject).Own(host);
            var elder = false;
            for (var i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && materials[i].name.StartsWith(ElderMaterial, StringComparison.OrdinalIgnoreCase)) elder = true;
            }
            for (var i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null) continue;
                if (elder && !material.name.StartsWith(ElderMaterial, StringComparison.OrdinalIgnoreCase)) continue;
                // Colour is multiplied, so a second call would tint him twice.
                if (material.HasProperty("_Color")) material.SetColor("_Color", material.GetColor("_Color") * BarkTint);
                if (emission != null && material.HasProperty("_EmissionMap"))
                {
                    material.SetTexture("_EmissionMap", emission);
                    material.SetColor("_EmissionColor", BarkGlow);
                    material.EnableKeyword("_EMISSION");
                }
            }
        }

        /// <summary>
        /// A weapon in his hand.
        /// </summary>
        private void Wield(GameObject weapon, string hand)
        {
            if (weapon == null) return;
            var bone = Bone(hand);
            if (bone == null) return;
            var held = Instantiate(weapon, bone, false);
            held.name = "HallowKingBody_" + weapon.name;
            // The socket carries his scale, so the transform copied over from the bundle
            // prefab is inside something that is bigger than it was made for.
            var inGiants = transform.lossyScale.x
                           / Mathf.Max(0.0001f, bone.lossyScale.x);
            held.transform.localPosition = weapon.transform.localPosition * inGiants;
            held.transform.localRotation = weapon.transform.localRotation;
            held.transform.localScale = weapon.transform.localScale * inGiants;
            if (weapon == HallowKing.Scythe)
            {
                // Not under the bone: parented to him and placed at the hand each LateUpdate,
                // at his own scale.
                held.transform.SetParent(transform, true);
                // Under him directly, scale one matches his own scale, whatever the hand bone's
                // is.
                held.transform.localScale = Vector3.one;
                _scythe = held.transform;
                _hand = bone;
                var mesh = held.GetComponentInChildren<MeshFilter>(true);
                Measure(mesh != null ? mesh.sharedMesh : null);
            }
            // Colliders are removed so the weapons do not push against him or the ground.
            foreach (var collider in held.GetComponentsInChildren<Collider>(true)) Destroy(collider);
        }

        /// <summary>
        /// On a build with the content off there is no piece, so empty sockets take its place.
        /// </summary>
        private void Sockets()
        {
            var scale = transform.lossyScale.x; // his scene scale times the giant's archetype

            var headBone = Bone(HeadTip) ?? Bone(HeadBone);
            var neck = Bone(NeckBone) ?? Bone(HeadBone) ?? transform;
            var left = Bone(LeftArm);
            var right = Bone(RightArm);

            var up = transform.up;
            // With no head bone the crown is put 11 units up, times his scale.
            var crown = headBone != null ? headBone.position : transform.position + up * 11f * scale;
            _main = Socket("HeadMain", headBone != null ? headBone : neck, crown + up * 0.4f * scale);

            var leftAt = left != null ? left.position : crown;
            var rightAt = right != null ? right.position : crown;
            // Order follows growth numbers 1 to 4: over the left arm, over the right, then halfway
            // to each arm.
            var ring = new[]
            {
                leftAt + up * 0.9f * scale,
                rightAt + up * 0.9f * scale,
                Vector3.Lerp(crown, leftAt, 0.5f) + up * 0.8f * scale,
                Vector3.Lerp(crown, rightAt, 0.5f) + up * 0.8f * scale
            };
            for (var i = 0; i < _growth.Length; i++)
            {
                // Only empty slots are filled; growths moved over from the bundle stay.
                if (_growth[i] == null) _growth[i] = Socket(HallowKingHeads.GrowthName(i + 1), neck, ring[i]);
            }
        }

        private Transform Socket(string name, Transform parent, Vector3 at)
        {
            var socket = new GameObject(name);
            socket.transform.SetParent(parent, false);
            socket.transform.position = at;
            socket.transform.rotation = transform.rotation;
            // The child named "Fire" is where Light puts the flame.
            var flame = new GameObject("Fire");
            flame.transform.SetParent(socket.transform, false);
            return socket.transform;
        }

        /// <summary>
        /// Flame on the head, small flame on each growth, heat in everything round.
        /// </summary>
        private void Light()
        {
            var scale = transform.lossyScale.x;
            if (_main != null)
            {
                var fire = _main.Find("Fire") ?? _main;
                HallowKingHeads.Flame(fire, FlameMain * scale, scale);
                HallowKingHeads.Glow(fire, scale);
                HallowKingHeads.Warm(Bone(NeckBone) ?? _main, transform, scale);
            }
            Feet(scale);
            for (var i = 0; i < _growth.Length; i++)
            {
                if (_growth[i] == null) continue;
                var fire = _growth[i].Find("Fire") ?? _growth[i];
                HallowKingHeads.Flame(fire, FlameGrowth * scale, scale);
                // Full scale is taken before the growth is hidden; Heads scales from it when it
                // grows in.
                _full[i] = _growth[i].localScale;
                _growth[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Fire on the ground at his feet.
        /// </summary>
        private void Feet(float scale)
        {
            if (BossFx.NoScreen()) return;
            // Only one ground fire, even if this runs again.
            if (transform.Find("HallowKingGround") != null) return;
            var pit = new GameObject("HallowKingGround");
            pit.transform.SetParent(transform, false);
            // A little above his own ground.
            pit.transform.localPosition = Vector3.up * 0.15f;
            pit.transform.localRotation = Quaternion.identity;

            HallowKingHeads.Flame(pit.transform, 1.8f * scale, 1.8f * scale);
            HallowKingHeads.Ground(pit.transform, scale);
        }

        private void Heads(bool first)
        {
            var stored = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            // Head count comes from the ZDO, so every client shows what the owner stored; 1 when
            // there is no ZDO.
            var owned = HallowKingHeads.Clamp(stored != null ? stored.GetInt("MP_HallowKingHeads", 1) : 1);
            // The first look does not grow anything: the heads he was spawned with are his.
            var before = first || !_known;
            _known = true;
            for (var i = 0; i < _growth.Length; i++)
            {
                var piece = _growth[i];
                if (piece == null) continue;
                var shown = HallowKingHeads.Shows(owned, i + 1);
                if (shown == _on[i]) continue;
                _on[i] = shown;
                if (!shown) piece.gameObject.SetActive(false);
                else
                {
                    piece.gameObject.SetActive(true);
                    // Starting the timer at FlameGrowth marks it full grown, so Update leaves it
                    // alone.
                    if (before) { _since[i] = FlameGrowth; piece.localScale = _full[i]; }
                    else
                    {
                        _since[i] = 0f;
                        // Starts at a thousandth of full size, not zero, and grows over
                        // FlameGrowth seconds.
                        piece.localScale = _full[i] * 0.001f;
                        BossFx.Local("vfx_ghost_death", piece.position, Quaternion.identity, 4f, transform.lossyScale.x);
                    }
                }
            }
        }

        /// <summary>
        /// Grows the heads that have just come in, looks at how many he owns, and every
        /// second at where his feet are.
        /// </summary>
        private void Update()
        {
            if (!_tried || _character == null) return;
            for (var i = 0; i < _growth.Length; i++)
            {
                if (!_on[i] || _growth[i] == null || _since[i] >= FlameGrowth) continue;
                _since[i] += Time.deltaTime;
                var grown = HallowKingHeads.Grown(_since[i]);
                // Never below a thousandth of full size, so a growth is never scaled to zero.
                _growth[i].localScale = _full[i] * Mathf.Max(0.001f, grown);
            }
            if (Time.time >= _nextHeads) { _nextHeads = Time.time + HeadsEvery; Heads(false); }

            if (Time.time >= _nextDry) { _nextDry = Time.time + DryEvery; Land(); }
        }

        private void Land()
        {
            // Only the owner moves him; others get his position from the network.
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return;

            var at = transform.position;
            var water = HallowKing.Water;

            if (HallowKing.TooDeep(at.y, water))
            {
                // With nowhere dry recorded he is left where he is.
                if (!_dryKnown) return;

                transform.position = _dry;
                var body = Body != null ? Body(_character) : null;
                if (body != null)
                {
                    body.position = _dry;
                    // The rigidbody is moved and stopped too, or physics would put him back in the
                    // water next step.
                    body.linearVelocity = Vector3.zero;
                }

                _setBacks++;
                SetBacksTotal++;
                // Once a minute when he is being walked into the water, not once a second,
                // which would bury the log.
                if (Time.time >= _nextSetBackLine)
                {
                    _nextSetBackLine = Time.time + 60f;
                    Plugin.Detail(
                        "The Hallow King waded into deep water and was set back on dry ground at "
                        + _dry.ToString("F0")
                        + (_setBacks > 1 ? ", " + _setBacks + " times since the last line" : "") + ".");
                    // The count is reset only when a line is written, so it covers everything
                    // since the last line.
                    _setBacks = 0;
                }
                return;
            }

            // Remembered only where he is clearly out of the water, so that the place he is
            // put back is one he could have walked to.
            if (ServerFar.Ground(at) >= water + FlameGrowth)
            {
                _dry = at;
                _dryKnown = true;
            }
        }

        /// <summary>
        /// Put back after his animation has been written, not before it: the head keeps its
        /// shrunken size, and the scythe is placed at his hand, carried along his own lean.
        /// </summary>
        private void LateUpdate()
        {
            if (_head != null)
            {
                // The animation writes the head bone's scale each frame, so the shrink is applied
                // again after it.
                _head.localScale = _headRest * _headShrink;
            }

            if (_scythe != null && _hand != null)
            {
                var lying = transform.TransformDirection(ScytheLean);
                var upright = transform.TransformDirection(ScytheSide);
                var look = Quaternion.LookRotation(lying, upright);

                // The haft and curve of the mesh, turned onto the way he carries it.
                var aligned = Quaternion.LookRotation(ScytheHaft, ScytheCurve);

                _scythe.position = _hand.position;
                // Inverse(aligned) turns the mesh's own haft and curve onto forward and up, and
                // look turns those onto the way he carries it.
                _scythe.rotation = look * Quaternion.Inverse(aligned);
            }
        }
    }
}
