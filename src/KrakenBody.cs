using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Gives the summoned Kraken a body to fight: solid capsules for the head, mantle and crown, capsules along every arm that count as weak spots, two capsules that only players collide with, and an eye that glows and only takes hits while it is open. It can also draw its own hitboxes for checking.
/// </summary>
internal sealed class KrakenBody : MonoBehaviour
{
    /// <summary>How many bones each arm capsule spans.</summary>
    internal const int ArmStep = 2;

    public Collider[] Parts = new Collider[0];
    public int[] PartArm = new int[0];
    /// <summary>The glowing pupils, which are the light's only visible part.</summary>
    public Renderer[] Glow = new Renderer[0];
    /// <summary>
    /// The colliders that only players collide with.
    /// </summary>
    public Collider[] Solid = new Collider[0];
    public Collider Eye;
    public Transform Maw;

    private bool _inside;
    private SkinnedMeshRenderer[] _skins = new SkinnedMeshRenderer[0];
    internal static bool ShowBoxes;

    // The glow has to be this instance's, because the material it starts from is shared.
    private Material _glow;
    private Material[] _boxMats;
    private bool _shown;
    private const float EyeSize = 1.05f;

    /// <summary>Whether the Kraken is under water, which keeps the eye shut.</summary>
    internal bool Under;

    /// <summary>When the eye stops being exposed for hitting.</summary>
    internal float ExposedUntil;

    /// <summary>Whether the eye was open last frame, so that its collider is switched only when that changes.</summary>
    private bool _open;

    /// <summary>The frame, attacker and blast count of the last hit taken, so that one blow reaching several colliders counts once.</summary>
    private int _hitFrame = -1;
    private ZDOID _hitBy = ZDOID.None;
    private int _hitBlast;

    /// <summary>
    /// A blast count kept elsewhere; hits in the same frame under a different count are not folded together.
    /// </summary>
    internal static int Blast;

    private static readonly Color Calm = new Color(0.95f, 0.6f, 0.28f, 1f);
    private static readonly Color Lit = new Color(1f, 0.86f, 0.55f, 1f);

    /// <summary>The character layer, or 0 when there is none.</summary>
    internal static int Layer()
    {
        int l = LayerMask.NameToLayer("character");
        return l < 0 ? 0 : l;
    }

    /// <summary>
    /// Makes a collider solid rather than a trigger, keeps it out of every physics contact and puts it on the character layer, where hits find it.
    /// </summary>
    internal static void Quiet(Collider one)
    {
        if (one == null)
        {
            return;
        }

        one.isTrigger = false;
        // Minus one has every bit set, so the collider ignores contacts with every layer while
        // still being hit by queries on its own layer.
        one.excludeLayers = -1;
        one.gameObject.layer = Layer();
    }

    /// <summary>
    /// Fits a Kraken body to an already-sized rig: the head, mantle and crown, the player-only solids, the eye with its glow and light, the maw, and the arm capsules, each of which is a weak spot.
    /// </summary>
    internal static void Fit(GameObject made, SeaRig rig, float scale)
    {
        Character weak = made.GetComponent<Character>();
        // Falls back to the rig itself when it has no child named Root.
        Transform root = rig.transform.Find("Root") ?? rig.transform;

        // The rig is moved by code, so its body is kinematic and only there to carry the colliders.
        Rigidbody rigid = rig.gameObject.GetComponent<Rigidbody>() ?? rig.gameObject.AddComponent<Rigidbody>();
        rigid.isKinematic = true;
        rigid.useGravity = false;
        rigid.detectCollisions = true;
        rigid.interpolation = RigidbodyInterpolation.None;

        KrakenBody body = made.GetComponent<KrakenBody>() ?? made.AddComponent<KrakenBody>();
        // Every weak spot copies these modifiers and changes only a few, so anything not named
        // below matches the creature.
        HitData.DamageModifiers worn = weak != null ? weak.m_damageModifiers : default;

        List<Collider> parts = new List<Collider>();
        List<int> armOf = new List<int>();
        List<WeakSpot> spots = new List<WeakSpot>();

        // The head.
        parts.Add(Capsule(root, "MP_KrakenHead", new Vector3(0f, 0.3f, 3.6f) * scale, 8.6f * scale, 18f * scale, 2));
        armOf.Add(-1);

        // The mantle stands behind and above the head.
        parts.Add(Capsule(root, "MP_KrakenMantle", new Vector3(0f, 7.5f, -9f) * scale, 9.2f * scale, 28f * scale, 2));
        armOf.Add(-1);

        // The crown on top of the mantle.
        parts.Add(Capsule(root, "MP_KrakenCrown", new Vector3(0f, 11f, -8f) * scale, 7.6f * scale, 16f * scale, 1));
        armOf.Add(-1);

        // Two solids that touch only players, so they can stand on the Kraken.
        int mask = LayerMask.GetMask("player");
        CapsuleCollider solid = Capsule(root, "MP_KrakenSolid", new Vector3(0f, 4f, -5f) * scale, 8f * scale, 30f * scale, 2);
        CapsuleCollider solidCrown = Capsule(root, "MP_KrakenSolidCrown", new Vector3(0f, 10f, -8f) * scale, 6.8f * scale, 14f * scale, 1);
        // These are set after Capsule has already excluded every layer, so the player mask
        // replaces that here.
        foreach (CapsuleCollider one in new[] { solid, solidCrown })
        {
            one.excludeLayers = ~mask;
            one.includeLayers = mask;
        }

        body.Solid = new[] { solid, solidCrown };

        // The eye, and the two glowing pupils that show it.
        CapsuleCollider eye = Capsule(root, "MP_KrakenEye", new Vector3(0f, 2.35f, 7.3f) * scale, 2.2f * scale, 13.4f * scale, 0);
        body.Glow = new[]
        {
            GlowEye(root, new Vector3(-4.4f, 2.35f, 7.35f) * scale, EyeSize * scale),
            GlowEye(root, new Vector3(4.4f, 2.35f, 7.35f) * scale, EyeSize * scale),
        };

        // A point light in front of the eyes, so that the head stands out.
        GameObject glowSource = new GameObject("MP_KrakenEyeLight");
        glowSource.transform.SetParent(root, false);
        glowSource.transform.localPosition = new Vector3(0f, 2.6f, 9.6f) * scale;
        Light light = glowSource.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 9f * scale;
        light.intensity = 0.55f;
        light.color = Calm;
        light.shadows = LightShadows.None;
        body.Shine = light;

        // The eye is very weak to blunt, slash and pierce and weak to fire.
        WeakSpot spot = eye.gameObject.AddComponent<WeakSpot>();
        HitData.DamageModifiers pupil = worn;
        pupil.m_blunt = HitData.DamageModifier.VeryWeak;
        pupil.m_slash = HitData.DamageModifier.VeryWeak;
        pupil.m_pierce = HitData.DamageModifier.VeryWeak;
        pupil.m_fire = HitData.DamageModifier.Weak;

        spot.m_damageModifiers = pupil;
        spots.Add(spot);

        // And it starts shut.
        eye.enabled = false;
        body.Eye = eye;

        // The point the maw is read from.
        Transform mawAt = new GameObject("MP_KrakenMaw").transform;
        mawAt.SetParent(root, false);
        mawAt.localPosition = new Vector3(0f, 0.4f, 9.4f) * scale;
        body.Maw = mawAt;

        // The arms are weak to slash and chop and resist blunt.
        HitData.DamageModifiers exposed = worn;
        exposed.m_slash = HitData.DamageModifier.Weak;
        exposed.m_chop = HitData.DamageModifier.Weak;
        exposed.m_blunt = HitData.DamageModifier.Resistant;

        // Each arm gets a capsule every few bones, thick at the root and thin at the tip, a little fatter than the arm itself.
        for (int arm = 0; arm < rig.Arms; arm++)
        {
            int bones = rig.BonesIn(arm);
            // Bone + 1 < bones means an arm of one bone gets no capsule; the last span is clamped
            // to the final bone, so an arm of 6 bones gets spans 0-2, 2-4 and 4-5.
            for (int bone = 0; bone + 1 < bones; bone += ArmStep)
            {
                Transform from = rig.BoneOf(arm, bone);
                Transform to = rig.BoneOf(arm, Mathf.Min(bone + ArmStep, bones - 1));
                if (from == null || to == null)
                {
                    continue;
                }

                float span = Vector3.Distance(from.position, to.position);
                // Coincident bones would make a capsule with no direction, so they are left out.
                if (span < 0.05f)
                {
                    continue;
                }

                // Runs from near 0 at the root to 1 at the tip: for 7 bones, bone 0 gives 1/6 and
                // bone 4 gives 5/6.
                float up = (bone + 1f) / Mathf.Max(1f, bones - 1f);
                // The radius tapers from 3.4 to 0.5, is widened by 15% and then padded by 0.35; at
                // the root that is (3.4 x 1.15 + 0.35) = 4.26 times the scale.
                float radius = (Mathf.Lerp(3.4f, 0.5f, up) * 1.15f + 0.35f) * scale;
                // The capsule sits halfway along the span in the bone's forward direction, and is
                // lengthened by a radius at each end so neighbouring capsules overlap at the
                // joints.
                CapsuleCollider part = Capsule(from, "MP_KrakenArm" + arm + "_" + bone, Vector3.forward * (span * 0.5f), radius, span + radius * 2f, 2);
                WeakSpot onArm = part.gameObject.AddComponent<WeakSpot>();
                onArm.m_damageModifiers = exposed;
                spots.Add(onArm);

                parts.Add(part);
                armOf.Add(arm);
            }
        }

        foreach (Collider one in parts)
        {
            Limb(one);
        }

        Limb(eye);
        foreach (Collider one in body.Solid)
        {
            Limb(one);
        }

        // Parts and PartArm are parallel arrays, and the first three are the head, mantle and
        // crown that Inside checks.
        body.Parts = parts.ToArray();
        body.PartArm = armOf.ToArray();
        if (weak != null)
        {
            weak.m_weakSpots = spots.ToArray();
        }
    }

    private static Renderer GlowEye(Transform parent, Vector3 at, float radius)
    {
        GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere.name = "MP_KrakenEyeGlow";
        Collider own = sphere.GetComponent<Collider>();
        if (own != null)
        {
            UnityEngine.Object.DestroyImmediate(own);
        }

        sphere.transform.SetParent(parent, false);
        sphere.transform.localPosition = at;
        sphere.transform.localScale = Vector3.one * (radius * 2f);

        MeshRenderer mesh = sphere.GetComponent<MeshRenderer>();
        mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mesh.receiveShadows = false;
        Shader sprite = Shader.Find("Sprites/Default");
        if (sprite != null)
        {
            Material material = new Material(sprite);
            material.name = "MP_KrakenEyeGlow";
            material.color = Calm;
            mesh.sharedMaterial = material;
        }

        return mesh;
    }

    private static void Limb(Collider one)
    {
        if (one != null && one.GetComponent<KrakenLimb>() == null)
        {
            one.gameObject.AddComponent<KrakenLimb>();
        }
    }

    /// <summary>
    /// Whether this hit was already taken this frame from the same attacker under the same blast count through another of the Kraken's colliders, so that one blow is not counted once per collider. A ranged hit with no radius outside a blast is never folded.
    /// </summary>
    internal bool Again(HitData hit)
    {
        if (hit == null || hit.m_attacker.IsNone())
        {
            return false;
        }

        // A single projectile reaching two colliders is left as two hits here; only melee, area or
        // blast hits are folded.
        if (hit.m_ranged && hit.m_radius <= 0f && Blast == 0)
        {
            return false;
        }

        // The first hit in a frame records the frame, attacker and blast count, and any later one
        // matching all three is dropped.
        if (_hitFrame == Time.frameCount && _hitBy == hit.m_attacker && _hitBlast == Blast)
        {
            return true;
        }

        _hitFrame = Time.frameCount;
        _hitBy = hit.m_attacker;
        _hitBlast = Blast;
        return false;
    }

    private static CapsuleCollider Capsule(Transform parent, string name, Vector3 centre, float radius, float height, int direction)
    {
        GameObject part = new GameObject(name);
        part.transform.SetParent(parent, false);
        CapsuleCollider one = part.AddComponent<CapsuleCollider>();
        one.center = centre;
        one.radius = radius;
        // Unity needs the height to be at least the diameter; otherwise the capsule is a sphere.
        one.height = Mathf.Max(height, radius * 2f);
        one.direction = direction;
        Quiet(one);
        return one;
    }

    private void Awake()
    {
        // Every part is made solid and put on the character layer again.
        foreach (Collider one in Parts)
        {
            // Done again on wake so that copies made from this object get their layers and
            // exclusions set again.
            Quiet(one);
        }

        // The solids touch players and nothing else.
        int player = LayerMask.GetMask("player");
        foreach (Collider one in Solid)
        {
            if (one != null)
            {
                one.isTrigger = false;
                one.excludeLayers = ~player;
                one.includeLayers = player;
                one.gameObject.layer = Layer();
            }
        }

        // The eye starts shut.
        Quiet(Eye);
        if (Eye != null)
        {
            Eye.enabled = false;
        }

        // Each weak spot is tied to its own collider.
        foreach (WeakSpot spot in GetComponentsInChildren<WeakSpot>(true))
        {
            spot.m_collider = spot.GetComponent<Collider>();
        }
    }

    private void Start()
    {
        // A kinematic body carrying the parts gets a fixed centre and inertia.
        Rigidbody rigid = Parts.Length != 0 && Parts[0] != null ? Parts[0].attachedRigidbody : null;
        if (rigid != null && rigid.isKinematic)
        {
            rigid.centerOfMass = Vector3.zero;
            // Fixed values, so the physics engine does not work inertia out from the many
            // overlapping colliders.
            rigid.inertiaTensor = Vector3.one;
            rigid.inertiaTensorRotation = Quaternion.identity;
        }

        // The creature's own capsule no longer collides with ships.
        Collider own = GetComponent<CapsuleCollider>();
        int body = LayerMask.GetMask("vehicle");
        if (own != null && body != 0)
        {
            // Only the vehicle layer is added, so the exclusions already on the capsule stay.
            own.excludeLayers |= body;
        }

        // The skins that are hidden while the camera is inside the body, and the eyes' own sizes and material.
        SeaRig rig = GetComponentInChildren<SeaRig>();
        _skins = rig != null ? rig.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
        _eyeSize = new Vector3[Glow.Length];
        for (int i = 0; i < Glow.Length; i++)
        {
            // The starting sizes are kept, because Shade scales from them each frame rather than
            // from the current size.
            _eyeSize[i] = Glow[i] != null ? Glow[i].transform.localScale : Vector3.one;
        }

        if (Glow.Length > 0 && Glow[0] != null && Glow[0].sharedMaterial != null)
        {
            // A copy is used because the material would otherwise be shared with every other
            // Kraken, and OnDestroy removes it.
            _glow = new Material(Glow[0].sharedMaterial);
            foreach (Renderer one in Glow)
            {
                if (one != null)
                {
                    one.sharedMaterial = _glow;
                }
            }
        }
    }

    private void OnDestroy()
    {
        Boxes(false);
        if (_glow != null)
        {
            UnityEngine.Object.Destroy(_glow);
        }
    }

    private void Update()
    {
        bool open = !Under && Time.time < ExposedUntil;
        // The collider is switched only when the state changes, not every frame.
        if (open != _open && Eye != null)
        {
            _open = open;
            Eye.enabled = open;
        }

        Shade(open);

        // The body is hidden while the camera is inside it.
        Inside();

        if (ShowBoxes != _shown)
        {
            Boxes(ShowBoxes);
        }
    }

    /// <summary>
    /// Eases the eyes' colour, size and light toward bright while the eye is open, with a pulse, and back to calm once it shuts.
    /// </summary>
    private float _bright = -1f;
    private Vector3[] _eyeSize = new Vector3[0];

    private void Shade(bool open)
    {
        // Starting at -1 means the first frame always runs even when shut, so the colour and light
        // are set once before this skip begins.
        if (!open && _bright == 0f)
        {
            return;
        }

        // Opening takes 0.4 seconds to reach full brightness and closing about 0.83 seconds to
        // fade back.
        _bright = Mathf.MoveTowards(Mathf.Max(0f, _bright), open ? 1f : 0f, Time.deltaTime * (open ? 2.5f : 1.2f));
        // While open the brightness pulses between 0.7 and 1.0 at about 0.8 beats per second.
        float beat = open ? 0.85f + 0.15f * Mathf.Sin(Time.time * 5f) : 1f;
        float b = _bright * beat;

        Color colour = Color.Lerp(Calm, Lit, b);
        if (_glow != null)
        {
            _glow.color = colour;
        }

        float stretch = 1f + 0.35f * b;
        for (int i = 0; i < Glow.Length && i < _eyeSize.Length; i++)
        {
            if (Glow[i] != null)
            {
                Glow[i].transform.localScale = _eyeSize[i] * stretch;
            }
        }

        if (Shine != null)
        {
            Shine.intensity = Mathf.Lerp(0.55f, 1.5f, b);
            Shine.color = colour;
        }
    }

    public Light Shine;

    /// <summary>
    /// Hides the Kraken's skinned meshes while the camera is inside its head, mantle or crown, and shows them again once it leaves.
    /// </summary>
    private void Inside()
    {
        Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
        bool inside = false;
        if (camera != null)
        {
            Vector3 at = camera.position;
            // Only the first three parts are checked, which are the head, mantle and crown in the
            // order Fit adds them.
            for (int i = 0; i < Parts.Length && i < 3; i++)
            {
                if (Parts[i] != null && Contains(Parts[i], at, 0.05f))
                {
                    inside = true;
                    break;
                }
            }
        }

        // The renderers are touched only when the camera crosses in or out.
        if (inside == _inside)
        {
            return;
        }

        _inside = inside;
        foreach (SkinnedMeshRenderer one in _skins)
        {
            if (one != null)
            {
                one.enabled = !inside;
            }
        }
    }

    /// <summary>
    /// Whether a point lies inside a collider or within a margin of its surface.
    /// </summary>
    private static bool Contains(Collider one, Vector3 at, float margin)
    {
        // ClosestPoint returns the point itself for a point inside, so the distance is zero there.
        return (one.ClosestPoint(at) - at).sqrMagnitude < margin * margin;
    }

    /// <summary>
    /// The translucent shapes drawn over this Kraken's colliders while the hitboxes are shown.
    /// </summary>
    private readonly List<GameObject> _shapes = new List<GameObject>();

    private void Boxes(bool on)
    {
        _shown = on;
        // Every call clears the old shapes and materials first, so toggling twice never leaves
        // copies behind.
        foreach (GameObject one in _shapes)
        {
            if (one != null)
            {
                Destroy(one);
            }
        }

        _shapes.Clear();
        if (_boxMats != null)
        {
            foreach (Material one in _boxMats)
            {
                Destroy(one);
            }

            _boxMats = null;
        }

        if (!on)
        {
            return;
        }

        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            return;
        }

        // The body and arms are drawn in a faint blue and the eye in a stronger pink.
        Material hide = new Material(shader);
        hide.color = new Color(0.2f, 0.85f, 1f, 0.22f);
        // 3200 draws after the usual transparent queue of 3000, so the shapes show over the water
        // and the body.
        hide.renderQueue = 3200;

        Material eyeOn = new Material(shader);
        eyeOn.color = new Color(1f, 0.25f, 0.6f, 0.35f);
        eyeOn.renderQueue = 3200;
        _boxMats = new[] { hide, eyeOn };

        foreach (Collider one in Parts)
        {
            Draw(one, hide);
        }

        Draw(Eye, eyeOn);
    }

    private void Draw(Collider one, Material mat)
    {
        if (!(one is CapsuleCollider capsule))
        {
            return;
        }

        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        box.name = "MP_KrakenHitbox";
        // Destroy runs at the end of the frame, so the collider is there briefly; it is the
        // cylinder's own, not one of the Kraken's.
        UnityEngine.Object.Destroy(box.GetComponent<Collider>());
        box.transform.SetParent(capsule.transform, false);
        box.transform.localPosition = capsule.center;
        // The cylinder stands on y, so an x capsule turns 90 about z and a z capsule 90 about x.
        box.transform.localRotation = capsule.direction == 0
            ? Quaternion.Euler(0f, 0f, 90f)
            : capsule.direction == 2 ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;

        // The cylinder primitive is one unit across and two tall, so its scale is the capsule's diameter and half its height.
        box.transform.localScale = new Vector3(capsule.radius * 2f, capsule.height * 0.5f, capsule.radius * 2f);

        MeshRenderer renderer = box.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        _shapes.Add(box);
    }

    internal static string ToggleBoxes()
    {
        ShowBoxes = !ShowBoxes;
        return ShowBoxes
            ? "Kraken hitboxes shown: blue is the body and arms, pink is the eye, which only takes hits while it glows bright."
            : "Kraken hitboxes hidden.";
    }

    /// <summary>Keeps the eye open for at least the given time from now.</summary>
    internal void Expose(float seconds)
    {
        // A shorter exposure never shortens one already running.
        ExposedUntil = Mathf.Max(ExposedUntil, Time.time + seconds);
    }

    internal void Cover()
    {
        ExposedUntil = 0f;
    }

    /// <summary>Which arm a body collider belongs to, or -1 for the head, mantle, crown and anything else.</summary>
    internal int ArmOf(Collider one)
    {
        for (int i = 0; i < Parts.Length; i++)
        {
            if (Parts[i] == one)
            {
                // Returns -1 for a collider that is not a part, such as the eye or a solid.
                return PartArm[i];
            }
        }

        return -1;
    }

    /// <summary>
    /// The collider whose surface lies nearest the point, and only if it is within reach. The eye counts only while it is open, and wins a tie.
    /// </summary>
    internal Collider Nearest(Vector3 at, float within)
    {
        Collider best = null;
        float bestDistance = within;

        if (Eye != null && Eye.enabled)
        {
            float distance = Vector3.Distance(Eye.ClosestPoint(at), at);
            // Less than or equal to here, but strictly less below, so when the eye ties with a
            // part the eye is kept.
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = Eye;
            }
        }

        foreach (Collider one in Parts)
        {
            if (one == null || !one.enabled)
            {
                continue;
            }

            float distance = Vector3.Distance(one.ClosestPoint(at), at);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = one;
            }
        }

        return best;
    }
}
