using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Keeps the Gravejarl in shape while he is alive: sets his name and size, gives any part
/// whose shader did not come through a plain stand-in, lends him the draugr's skeleton,
/// hides the draugr parts he does not wear and keeps his quiver filled.
/// </summary>
internal sealed class GravejarlLife : MonoBehaviour
{
    /// <summary>How often, in seconds, his quiver and the weapon in his hand are looked at.</summary>
    private const float Every = 2f;
    /// <summary>
    /// How often, in seconds, which of his parts are drawn is settled again, so anything
    /// the game hands him or takes from him in between shows up on the next sweep.
    /// </summary>
    private const float Sweep = 1.5f;
    private Character _character;
    private Humanoid _humanoid;
    private ZNetView _view;
    private float _next;
    private float _nextSweep;
    private bool _saidNoArrow;
    /// <summary>
    /// _tried keeps Bind from running a second time even after a failure; _bound records whether
    /// the draugr's skeleton is in use, and Tidy reads it to decide whether mosskin parts are
    /// shown.
    /// </summary>
    private bool _bound;
    private bool _tried;
    /// <summary>
    /// Running total across sweeps. Only newly hidden parts are added to it.
    /// </summary>
    private int _hidden;

    /// <summary>
    /// Shared by every Gravejarl and filled once by Learn. Null means not learned yet; an empty
    /// array still counts as learned.
    /// </summary>
    private static AccessTools.FieldRef<VisEquipment, Transform>[]? _hands;

    private void Awake()
    {
        _character = GetComponent<Character>();
        _humanoid = GetComponent<Humanoid>();
        _view = GetComponent<ZNetView>();

        if (_character != null)
            _character.m_name = Loc.Token("gravejarl_name");
        Transform me = transform;

        float want = Gravejarl.BodyScale;
        // Only x is compared, so a scale that differs in y or z alone is left as it is.
        if (Mathf.Abs(me.localScale.x - want) > 0.001f)
        {
            Plugin.Detail("The Gravejarl stood up at " + me.localScale.x.ToString("0.000")
                + " but the setting asks for " + want.ToString("0.000")
                + ", so it is set here where nothing can undo it.");
            me.localScale = Vector3.one * want;
        }

        // The first quiver and weapon check waits one full Every, 2 s, after he wakes.
        _next = Time.time + Every;

        // This runs before Bind, so _bound is still false and mosskin parts stay hidden until Bind
        // tidies again.
        Tidy();
    }

    private void Start()
    {
        Bind();
        Dress();
    }

    /// <summary>
    /// The mean vertex colour of a skinned mesh, or dark iron when the renderer has no
    /// mesh or the mesh has no colours.
    /// </summary>
    private static Color Average(Renderer worn)
    {
        // Only a SkinnedMeshRenderer is read. Any other renderer gets dark iron even if its mesh
        // has colours.
        Mesh? mesh = (worn as SkinnedMeshRenderer)?.sharedMesh;
        Color[]? colours = mesh != null ? mesh.colors : null;
        if (colours == null || colours.Length == 0)
            return new Color(0.22f, 0.22f, 0.24f, 1f);

        float r = 0, g = 0, b = 0;
        for (int i = 0; i < colours.Length; i++)
        {
            r += colours[i].r;
            g += colours[i].g;
            b += colours[i].b;
        }

        // For example, two vertices (1,0,0) and (0,0,1) give (0.5,0,0.5). Alpha is always 1.
        float n = colours.Length;
        return new Color(r / n, g / n, b / n, 1f);
    }

    /// <summary>
    /// Gives every part of his own body, and every mosskin part, whose shader is missing,
    /// unsupported or hidden a plain Standard material in that part's mean colour.
    /// </summary>
    private void Dress()
    {
        Transform? own = transform.Find("GravejarlBody");
        int broken = 0;

        foreach (Renderer worn in GetComponentsInChildren<Renderer>(true))
        {
            if (worn == null)
                continue;

            // Without GravejarlBody no part counts as his, so only mosskin parts are checked.
            bool his = own != null && worn.transform.IsChildOf(own);

            /* Mosskin parts sit outside his own body and are told apart by their name. */
            if (!his && !worn.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal))
                continue;

            Material? material = worn.sharedMaterial;
            Shader? shader = material == null ? null : material.shader;

            if (shader != null && shader.isSupported && !shader.name.StartsWith("Hidden/"))
                continue;

            // If Standard is not in the build, the whole pass stops here and the summary warning
            // below is never logged.
            Shader? fallback = Shader.Find("Standard");
            if (fallback == null)
            {
                Plugin.Log.LogWarning("The Gravejarl's own shader did not come through and the "
                    + "game offers nothing to stand in for it, so he may show up untextured. "
                    + "Everything else is unaffected.");
                return;
            }

            Material plain = OwnedLooks.On(gameObject).Keep(new Material(fallback));
            plain.color = Average(worn);
            // A new material is assigned rather than the shared one edited, so other users of the
            // shared material keep their look.
            worn.sharedMaterial = plain;
            broken++;
        }

        if (broken > 0)
        {
            Plugin.Log.LogWarning("The Gravejarl's worked metal shader did not survive into this "
                + "build, so he wears plain iron on " + broken
                + " part(s) instead. He fights exactly the same and everything else is unaffected.");
        }
    }

    /// <summary>
    /// Points his pose at the bones of the draugr he is built on (see GravejarlBind for
    /// what is mapped). Tried once; called from Start so the body is in place by then.
    /// </summary>
    private void Bind()
    {
        if (_bound || _tried)
            return;
        // Set before any work, so an attempt that fails or throws is never retried.
        _tried = true;

        Transform? own = transform.Find("GravejarlBody");
        if (own == null)
        {
            Plugin.Log.LogWarning("The Gravejarl has no GravejarlBody to rebind, so he will "
                + "stand stiff. Nothing else is affected.");
            return;
        }

        /* Turned about on its own pivot so his body faces the way the draugr does. */
        own.localRotation = Quaternion.Euler(0f, 180f, 0f) * own.localRotation;

        // A failure here leaves him stiff but never broken, so it is logged and not
        // passed on.
        string plan = "";
        // If the call throws, plan stays empty.
        try { _bound = GravejarlBind.RetargetCarryingWeights(gameObject, own.gameObject, Joints, out plan); }
        catch (Exception e)
        {
            _bound = false;
            Plugin.Log.LogWarning("The Gravejarl could not borrow the draugr's skeleton because it "
                + "threw: " + e.GetType().Name + " " + e.Message + ". He keeps his own rig and "
                + "will look stiff. Nothing else is affected.");
            return;
        }

        Plugin.Log.LogInfo(_bound
            ? "The Gravejarl wears the draugr's own skeleton now: " + plan
            : "The Gravejarl could not borrow the draugr's skeleton (" + plan
            + "), so he keeps his own rig and will look stiff while he moves.");

        /* With the draugr's own body hidden, a culled animator would stop posing him. */
        if (_bound)
        {
            int switched = 0;
            foreach (Animator stepper in GetComponentsInChildren<Animator>(true))
            {
                // Animators already set are skipped, so the count logged below covers only real
                // changes.
                if (stepper == null || stepper.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                    continue;
                stepper.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                switched++;
            }

            Plugin.Log.LogInfo("The Gravejarl told " + switched
                + " animator(s) to keep animating with the draugr's own body hidden.");
        }

        // Tidy again now that _bound is set, so mosskin parts appear at once instead of on the
        // next sweep.
        Tidy();
    }

    /// <summary>
    /// Works out, once, which of the attachment names this game's VisEquipment really
    /// has. Does not fail: <see cref="Carrying"/> just sees a shorter list.
    /// </summary>
    private static void Learn()
    {
        if (_hands != null)
            return;

        System.Collections.Generic.List<AccessTools.FieldRef<VisEquipment, Transform>> all = new();
        for (int n = 0; n < Attachments.Length; n++)
        {
            // Names this VisEquipment lacks come back null and are dropped.
            AccessTools.FieldRef<VisEquipment, Transform>? slot = SafeAccess.FieldRef<VisEquipment, Transform>(Attachments[n]);
            if (slot != null)
                all.Add(slot);
        }
        _hands = all.ToArray();

        Plugin.Log.LogInfo("The Gravejarl knows " + _hands.Length + " of " + Attachments.Length
            + " places the game hangs a weapon, and will leave whatever sits on them in plain sight.");
    }

    /// <summary>
    /// Everything the game has hung in one of his hand, helmet or back slots.
    /// </summary>
    private List<Transform> Carrying()
    {
        List<Transform> carrying = new();

        VisEquipment? gear = GetComponent<VisEquipment>();
        if (gear == null)
            return carrying;

        Learn();
        for (int h = 0; h < _hands.Length; h++)
        {
            Transform? held = _hands[h](gear);
            if (held != null)
                carrying.Add(held);
        }

        return carrying;
    }

    /// <summary>
    /// Shows his own body, the mosskin parts once he is bound, and everything he carries,
    /// and hides every other renderer, i.e. the draugr's own parts.
    /// </summary>
    private void Tidy()
    {
        if (BossFx.NoScreen())
            return;

        Transform? own = transform.Find("GravejarlBody");
        // Without his own body nothing is hidden, so the draugr looks as it always does.
        if (own == null)
            return;

        List<Transform> carrying = Carrying();
        int hidden = 0;
        int back = 0;

        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null)
                continue;

            // && binds tighter than ||. His own parts always count; mosskin parts count only once
            // he is bound.
            bool yours = r.transform.IsChildOf(own) || _bound && r.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal);
            bool held = false;
            for (int h = 0; h < carrying.Count; h++)
            {
                // IsChildOf is also true for the transform itself, so the carried object's own
                // renderer counts as held.
                if (carrying[h] != null && r.transform.IsChildOf(carrying[h]))
                {
                    held = true;
                    break;
                }
            }

            // A renderer is flipped and counted only when its state changes, so a steady sweep
            // logs nothing.
            if (yours || held)
            {
                if (r.forceRenderingOff)
                {
                    r.forceRenderingOff = false;
                    back++;
                }
                continue;
            }

            if (!r.forceRenderingOff)
            {
                r.forceRenderingOff = true;
                hidden++;
            }
        }

        if (hidden > 0 || back > 0)
        {
            _hidden += hidden;
            Plugin.Detail("The Gravejarl: hid " + hidden + " more of the draugr's own parts and "
                + "brought " + back + " back out that he is carrying, " + _hidden + " hidden in all.");
        }
    }

    private void Update()
    {
        long started = Timing.Begin();
        try
        {
            // The sweep runs on every client and ahead of the owner check below. Only the owner
            // touches the quiver and reads his weapon.
            if (Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + Sweep;
                Tidy();
            }

            if (_character == null || _humanoid == null || _view == null || !_view.IsValid() || !_view.IsOwner())
                return;

            if (Time.time < _next)
                return;
            // _next moves on before the death check, so a dead boss is still looked at only every
            // 2 s.
            _next = Time.time + Every;

            if (_character.IsDead())
                return;

            Quiver();
            Watch();
        }
        finally
        {
            // This sits in finally, so the time is counted on every early return too.
            Timing.Add(UpdateTiming, started);
        }
    }

    /// <summary>
    /// Keeps the quiver topped up: hands him a stack of draugr arrows when he has none,
    /// and fills his stack back up once it is below half.
    /// </summary>
    private void Quiver()
    {
        if (!Gravejarl.BowOn)
            return;

        Inventory? pack = _humanoid.GetInventory();
        // Arrow source, in order: the setting, then ZNetScene's prefab, then Jotunn's
        // PrefabManager.
        GameObject? shape = Gravejarl.ArrowKind;
        if (shape == null)
            shape = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("draugr_arrow") : null;
        if (shape == null)
            shape = PrefabManager.Instance.GetPrefab("draugr_arrow");

        if (pack == null || shape == null)
        {
            // Warned once per Gravejarl. A missing inventory alone logs nothing.
            if (shape == null && !_saidNoArrow)
            {
                _saidNoArrow = true;
                Plugin.Log.LogWarning("The Gravejarl has no draugr_arrow in this world "
                    + "to refill his quiver from, so he shoots only while his bow needs no arrows. "
                    + "Everything else is unaffected.");
            }
            return;
        }

        ItemDrop? arrow = shape.GetComponent<ItemDrop>();
        string kind = arrow != null && arrow.m_itemData != null && arrow.m_itemData.m_shared != null
            ? arrow.m_itemData.m_shared.m_name : null!;
        // Without an item name nothing can be matched, so the quiver is left alone.
        if (string.IsNullOrEmpty(kind))
            return;

        ItemDrop.ItemData? held = null;
        List<ItemDrop.ItemData>? all = pack.GetAllItems();
        if (all != null)
            foreach (ItemDrop.ItemData item in all)
                if (item != null && item.m_shared != null && item.m_shared.m_name == kind)
                {
                    held = item;
                    break;
                }

        if (held == null)
        {
            _humanoid.PickupPrefab(shape, 40, false);
            return;
        }

        // For example, a max stack of 100 gives want 40 and a refill below 20, and a max stack of
        // 30 refills below 15. A max stack of 0 gives want 1, and 1/2 is 0, so the stack is never
        // refilled.
        int want = Mathf.Min(40, Mathf.Max(1, held.m_shared.m_maxStackSize));
        if (held.m_stack < want / 2)
            held.m_stack = want;
    }

    /// <summary>Noted once each time he actually takes something else up, so the log says which.</summary>
    private string _shown = "";

    private void Watch()
    {
        ItemDrop.ItemData? held = _humanoid.GetCurrentWeapon();
        string now = held != null && held.m_shared != null ? held.m_shared.m_name : "";
        // _shown starts empty, so being empty-handed at first logs nothing.
        if (now == _shown)
            return;
        _shown = now;
        Plugin.Detail("The Gravejarl takes up " + (now.Length == 0 ? "nothing" : now) + ".");
    }

    /// <summary>
    /// The VisEquipment fields that can hold something he carries: hands, helmet, back.
    /// Which of these this game build really has is settled once in Learn().
    /// </summary>
    private static readonly string[] Attachments =
    {
        "m_rightHand", "m_leftHand", "m_helmet",
        "m_backShield", "m_backMelee", "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir",
    };

    /// <summary>
    /// One timing slot is shared by every Gravejarl.
    /// </summary>
    private static readonly int UpdateTiming = Timing.Part("GravejarlLife.Update, every one of them");

    /// <summary>
    /// Bone names of his own rig, each with the draugr bone it follows.
    /// </summary>
    private static readonly string[,] Joints =
    {
        {"Spine0","Spine0"},
        {"Spine1","Spine1"},
        {"Spine2","Spine2"},
        {"Head","Head"},
        {"LeftShoulder","LeftShoulder"},
        {"LeftArm","LeftArm"},
        {"LeftForeArm","LeftForeArm"},
        {"LeftHand","LeftHand"},
        {"RightShoulder","RightShoulder"},
        {"RightArm","RightArm"},
        {"RightForeArm","RightForeArm"},
        {"RightHand","RightHand"},
        {"LeftUpLeg","LeftUpLeg"},
        {"LeftLeg","LeftLeg"},
        {"LeftFoot","LeftFoot"},
        {"RightUpLeg","RightUpLeg"},
        {"RightLeg","RightLeg"},
        {"RightFoot","RightFoot"},
        {"c_root.x","Hips"},
        {"root.x","Hips"},
        {"c_spine_01.x","Spine0"},
        {"spine_01.x","Spine0"},
        {"c_spine_02.x","Spine1"},
        {"spine_02.x","Spine1"},
        {"c_spine_03.x","Spine2"},
        {"spine_03.x","Spine2"},
        {"c_neck.x","Spine2"},
        {"neck.x","Spine2"},
        {"head_scale_fix.x","Head"},
        {"c_head.x","Head"},
        {"head.x","Head"},
        {"c_shoulder.l","LeftShoulder"},
        {"shoulder.l","LeftShoulder"},
        {"arm_stretch.l","LeftArm"},
        {"arm.l","LeftArm"},
        {"forearm_stretch.l","LeftForeArm"},
        {"forearm.l","LeftForeArm"},
        {"hand.l","LeftHand"},
        {"c_shoulder.r","RightShoulder"},
        {"shoulder.r","RightShoulder"},
        {"arm_stretch.r","RightArm"},
        {"arm.r","RightArm"},
        {"forearm_stretch.r","RightForeArm"},
        {"forearm.r","RightForeArm"},
        {"hand.r","RightHand"},
        {"c_thigh_fk.l","LeftUpLeg"},
        {"thigh_twist.l","LeftUpLeg"},
        {"c_leg_fk.l","LeftLeg"},
        {"foot.l","LeftFoot"},
        {"c_thigh_fk.r","RightUpLeg"},
        {"c_leg_fk.r","RightLeg"},
        {"foot.r","RightFoot"},
        {"c_pos","Hips"},
        {"c_traj","Hips"},
        {"c_root_master.x","Hips"},
        {"thigh_stretch.l","LeftUpLeg"},
        {"thigh_stretch.r","RightUpLeg"},
        {"thigh_twist.r","RightUpLeg"},
        {"leg_stretch.l","LeftLeg"},
        {"leg_twist.l","LeftLeg"},
        {"leg_stretch.r","RightLeg"},
        {"leg_twist.r","RightLeg"},
        {"Weapon","RightHand"},
    };
}
