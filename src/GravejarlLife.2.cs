using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Keeps the Gravejarl alive on screen and in the fight:
///  * He carries the bow, and his quiver is refilled from the draugr arrow
///    prefab whenever it runs low.
///  * His body is rebound to the draugr's skeleton, and the animators are
///    told to keep animating even when culled.
///  * The draugr's own renderers are hidden, except for his own body, his
///    helmet once bound, and whatever he is carrying.
///  * Parts whose shader did not survive are dressed in a plain material.
/// </summary>
internal sealed class GravejarlLife : MonoBehaviour
{
    private const float Every = 2f;
    /// <summary>How often the renderer sweep runs, independent of the 2 second tick.</summary>
    private const float Sweep = 1.5f;

    private static readonly string[] Attachments =
    {
        "m_rightHand", "m_leftHand", "m_helmet", "m_backShield",
        "m_backMelee", "m_backTwohandedMelee", "m_backBow", "m_backTool", "m_backAtgeir"
    };

    private Character _character;
    /// <summary>
    /// The Gravejarl's joints mapped to the draugr's, by their full names.
    /// </summary>
    private static readonly string[,] Joints =
    {
        // The draugr's own joint names.
        { "Spine0", "Spine0" }, { "Spine1", "Spine1" }, { "Spine2", "Spine2" }, { "Head", "Head" },
        { "LeftShoulder", "LeftShoulder" }, { "LeftArm", "LeftArm" }, { "LeftForeArm", "LeftForeArm" }, { "LeftHand", "LeftHand" },
        { "RightShoulder", "RightShoulder" }, { "RightArm", "RightArm" }, { "RightForeArm", "RightForeArm" }, { "RightHand", "RightHand" },
        { "LeftUpLeg", "LeftUpLeg" }, { "LeftLeg", "LeftLeg" }, { "LeftFoot", "LeftFoot" },
        { "RightUpLeg", "RightUpLeg" }, { "RightLeg", "RightLeg" }, { "RightFoot", "RightFoot" },
        // The multi-track rig's joint names, each mapped to the draugr joint
        // it corresponds to.
        { "c_root.x", "Hips" }, { "root.x", "Hips" },
        { "c_spine_01.x", "Spine0" }, { "spine_01.x", "Spine0" },
        { "c_spine_02.x", "Spine1" }, { "spine_02.x", "Spine1" },
        { "c_spine_03.x", "Spine2" }, { "spine_03.x", "Spine2" },
        { "c_neck.x", "Spine2" }, { "neck.x", "Spine2" },
        { "head_scale_fix.x", "Head" }, { "c_head.x", "Head" }, { "head.x", "Head" },
        { "c_shoulder.l", "LeftShoulder" }, { "shoulder.l", "LeftShoulder" }, { "arm_stretch.l", "LeftArm" }, { "arm.l", "LeftArm" },
        { "forearm_stretch.l", "LeftForeArm" }, { "forearm.l", "LeftForeArm" }, { "hand.l", "LeftHand" },
        { "c_shoulder.r", "RightShoulder" }, { "shoulder.r", "RightShoulder" }, { "arm_stretch.r", "RightArm" }, { "arm.r", "RightArm" },
        { "forearm_stretch.r", "RightForeArm" }, { "forearm.r", "RightForeArm" }, { "hand.r", "RightHand" },
        { "c_thigh_fk.l", "LeftUpLeg" }, { "thigh_twist.l", "LeftUpLeg" }, { "c_leg_fk.l", "LeftLeg" },
        { "foot.l", "LeftFoot" },
        { "c_thigh_fk.r", "RightUpLeg" }, { "c_leg_fk.r", "RightLeg" }, { "foot.r", "RightFoot" },
        { "c_pos", "Hips" }, { "c_traj", "Hips" }, { "c_root_master.x", "Hips" },
        { "thigh_stretch.l", "LeftUpLeg" }, { "thigh_stretch.r", "RightUpLeg" },
        { "thigh_twist.r", "RightUpLeg" }, { "leg_stretch.l", "LeftLeg" }, { "leg_twist.l", "LeftLeg" },
        { "leg_stretch.r", "RightLeg" }, { "leg_twist.r", "RightLeg" },
        // The weapon attachment follows the right hand.
        { "Weapon", "RightHand" }
    };

    private ZNetView _view;
    private float _next;
    private float _nextSweep;
    private bool _saidNoArrow;
    private string _shown = "";
    private bool _bound;
    private bool _tried;
    private int _hidden;

    private static readonly int UpdateTiming = Timing.Part("GravejarlLife.Update, every one of them");
    private static AccessTools.FieldRef<VisEquipment, Transform>[] _hands;

    private void Awake()
    {
        _character = GetComponent<Character>();
        _humanoid = GetComponent<Humanoid>();
        _view = GetComponent<ZNetView>();
        if (_character != null)
        {
            _character.m_name = Loc.Token("gravejarl_name");
        }
        /*
         * His size is set on this instance only, so the shared template and
         * every other draugr keep theirs.
         */
        float scale = Gravejarl.BodyScale;
        // The tolerance keeps a scale that already matches within a thousandth from being
        // rewritten and logged on every spawn.
        if (Mathf.Abs(transform.localScale.x - scale) > 0.001f)
        {
            Plugin.Detail("The Gravejarl stood up at " + transform.localScale.x.ToString("0.000") +
                " but the setting asks for " + scale.ToString("0.000") +
                ", so it is set here where nothing can undo it.");
            transform.localScale = Vector3.one * scale;
        }

        // The first quiver check waits a full tick after spawning.
        _next = Time.time + Every;
        // This first pass runs before Bind, so his helmet is still hidden until the skeleton is
        // bound.
        Tidy();
    }
    /// <summary>
    /// Bound in Start, not Awake, so the drawn model's children exist by the
    /// time the skeleton is rebound.
    /// </summary>
    private void Start()
    {
        Bind();
        Dress();
    }

    /// <summary>
    /// The average vertex colour of a skinned part, or a dark grey when it has
    /// none to read.
    /// </summary>
    private static Color Average(Renderer worn)
    {
        Mesh mesh = worn is SkinnedMeshRenderer skinned ? skinned.sharedMesh : null;
        Color[] colors = mesh != null ? mesh.colors : null;
        if (colors == null || colors.Length == 0)
        {
            // A fixed dark grey is returned when the part has no skinned mesh or no vertex
            // colours.
            return new Color(0.22f, 0.22f, 0.24f, 1f);
        }
        float r = 0f;
        float g = 0f;
        float b = 0f;
        for (int i = 0; i < colors.Length; i++)
        {
            r += colors[i].r;
            g += colors[i].g;
            b += colors[i].b;
        }
        float n = colors.Length;
        // Alpha is forced to 1 whatever the vertex colours held; for example, two vertices (1,0,0)
        // and (0,0,1) average to (0.5,0,0.5,1).
        return new Color(r / n, g / n, b / n, 1f);
    }

    private Humanoid _humanoid;
    private void Dress()
    {
        Transform body = transform.Find("GravejarlBody");
        int fixedParts = 0;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null)
            {
                continue;
            }
            // Unlike Tidy, helmet parts are redressed here whether or not the skeleton bound.
            bool himself = body != null && r.transform.IsChildOf(body);
            bool ownHelmet = r.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal);
            if (!himself && !ownHelmet)
            {
                continue;
            }
            Material mat = r.sharedMaterial;
            Shader s = mat == null ? null : mat.shader;
            // A shader that loaded but is unsupported, or fell back to a Hidden/ error shader, is
            // replaced just like a missing one.
            if (s != null && s.isSupported && !s.name.StartsWith("Hidden/"))
            {
                continue;
            }
            Shader standard = Shader.Find("Standard");
            if (standard == null)
            {
                Plugin.Log.LogWarning("The Gravejarl's own shader did not come through and the game offers nothing to stand " +
                    "in for it, so he may show up untextured. Everything else is unaffected.");
                // Stops the whole pass, so parts after this one keep their broken shader and no
                // summary is logged.
                return;
            }
            // Each replaced part gets its own material, kept by OwnedLooks on this object.
            Material m = OwnedLooks.On(gameObject).Keep(new Material(standard));
            m.color = Average(r);
            r.sharedMaterial = m;
            fixedParts++;
        }
        if (fixedParts > 0)
        {
            Plugin.Log.LogWarning("The Gravejarl's worked metal shader did not survive into this build, so he wears plain " +
                "iron on " + fixedParts + " part(s) instead. He fights exactly the same and everything else is unaffected.");
        }
    }

    private void Bind()
    {
        // One attempt per instance, so a failed rebind is neither retried nor logged every frame.
        if (_bound || _tried)
        {
            return;
        }
        // Set before any early return, so a missing body also counts as tried.
        _tried = true;
        Transform body = transform.Find("GravejarlBody");
        if (body == null)
        {
            Plugin.Log.LogWarning("The Gravejarl has no GravejarlBody to rebind, so he will stand stiff. Nothing else is affected.");
            return;
        }
        /*
         * Turned 180 degrees about the vertical first, so the body faces the
         * direction he moves in before it is rebound.
         */
        body.localRotation = Quaternion.Euler(0f, 180f, 0f) * body.localRotation;
        string why = "";
        try
        {
            // When this throws, _bound stays false and Tidy is skipped; the periodic sweep still
            // runs it later.
            _bound = GravejarlBind.RetargetCarryingWeights(gameObject, body.gameObject, Joints, out why);
        }
        catch (Exception e)
        {
            _bound = false;
            Plugin.Log.LogWarning("The Gravejarl could not borrow the draugr's skeleton because it threw: " +
                e.GetType().Name + " " + e.Message + ". He keeps his own rig and will look stiff. Nothing else is affected.");
            return;
        }
        Plugin.Log.LogInfo(_bound
            ? "The Gravejarl wears the draugr's own skeleton now: " + why
            : "The Gravejarl could not borrow the draugr's skeleton (" + why +
              "), so he keeps his own rig and will look stiff while he moves.");
        /*
         * Told to animate with the body he is wearing hidden, or his limbs
         * stop moving as soon as the draugr's own renderers are culled.
         */
        if (_bound)
        {
            // Counts only animators that were switched, so a repeat bind would log zero.
            int full = 0;
            foreach (Animator a in GetComponentsInChildren<Animator>(true))
            {
                if (a == null || a.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                {
                    continue;
                }
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                full++;
            }
            Plugin.Log.LogInfo("The Gravejarl told " + full + " animator(s) to keep animating with the draugr's own body hidden.");
        }
        // Run again now that _bound is true, so his helmet parts come back into view.
        Tidy();
    }

    /// <summary>
    /// Looks up VisEquipment's attachment fields by name once. Fields that
    /// cannot be found are skipped, so what sits on them is not brought back.
    /// </summary>
    private static void Learn()
    {
        // The lookup is static, so every Gravejarl shares one table built by the first one to ask.
        if (_hands != null)
        {
            return;
        }
        List<AccessTools.FieldRef<VisEquipment, Transform>> refs = new List<AccessTools.FieldRef<VisEquipment, Transform>>();
        for (int i = 0; i < Attachments.Length; i++)
        {
            // A field that cannot be found is left out, so this array can be shorter than
            // Attachments and its indices do not line up with it.
            AccessTools.FieldRef<VisEquipment, Transform> f = SafeAccess.FieldRef<VisEquipment, Transform>(Attachments[i]);
            if (f != null)
            {
                refs.Add(f);
            }
        }
        _hands = refs.ToArray();
        Plugin.Log.LogInfo("The Gravejarl knows " + _hands.Length + " of " + Attachments.Length +
            " places the game hangs a weapon, and will leave whatever sits on them in plain sight.");
    }

    private List<Transform> Carrying()
    {
        List<Transform> hands = new List<Transform>();
        VisEquipment ve = GetComponent<VisEquipment>();
        if (ve == null)
        {
            return hands;
        }
        Learn();
        for (int i = 0; i < _hands.Length; i++)
        {
            // An empty slot reads as null and is skipped, so only attachments that currently hold
            // something protect their children.
            Transform t = _hands[i](ve);
            if (t != null)
            {
                hands.Add(t);
            }
        }
        return hands;
    }

    /// <summary>
    /// Hides the draugr's own renderers, keeping his own body, his helmet once
    /// bound, and whatever he is carrying visible.
    ///
    /// Skipped entirely when there is no screen.
    /// </summary>
    private void Tidy()
    {
        if (BossFx.NoScreen())
        {
            return;
        }
        Transform him = transform.Find("GravejarlBody");
        if (him == null)
        {
            return;
        }
        List<Transform> carrying = Carrying();
        int hidden = 0;
        int shown = 0;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null)
            {
                continue;
            }
            // His helmet is kept visible only once bound, since before that it does not follow his
            // skeleton.
            bool own = r.transform.IsChildOf(him) || (_bound && r.gameObject.name.StartsWith("MosskinOn_", StringComparison.Ordinal));
            bool held = false;
            for (int i = 0; i < carrying.Count; i++)
            {
                if (carrying[i] != null && r.transform.IsChildOf(carrying[i]))
                {
                    held = true;
                    break;
                }
            }
            if (own || held)
            {
                // Counters only move when the flag actually changes, so the repeated sweep stays
                // silent when nothing changed.
                if (r.forceRenderingOff)
                {
                    r.forceRenderingOff = false;
                    shown++;
                }
                continue;
            }
            if (!r.forceRenderingOff)
            {
                r.forceRenderingOff = true;
                hidden++;
            }
        }
        if (hidden > 0 || shown > 0)
        {
            // Only newly hidden parts are added, so the running total never goes down when parts
            // are shown again.
            _hidden += hidden;
            Plugin.Detail("The Gravejarl: hid " + hidden + " more of the draugr's own parts and brought " + shown +
                " back out that he is carrying, " + _hidden + " hidden in all.");
        }
    }

    private void Update()
    {
        long t = Timing.Begin();
        try
        {
        /*
         * The sweep runs on every client, owner or not.
         */
        if (Time.time >= _nextSweep)
        {
            // Scheduled from now, not from the last due time, so a late frame pushes later sweeps
            // back rather than bunching them.
            _nextSweep = Time.time + Sweep;
            Tidy();
        }
        // Only the owner of the network object refills the quiver and watches the weapon, so
        // clients never fight over his inventory.
        if (_character == null || _humanoid == null || _view == null || !_view.IsValid() || !_view.IsOwner())
        {
            return;
        }
        if (Time.time < _next)
        {
            return;
        }
        // The next tick is scheduled before the death check, so a dead Gravejarl is still checked
        // only every two seconds.
        _next = Time.time + Every;
        if (_character.IsDead())
        {
            return;
        }
        Quiver();
        Watch();
        }
        finally
        {
            Timing.Add(UpdateTiming, t);
        }
    }

    private void Quiver()
    {
        if (!Gravejarl.BowOn)
        {
            return;
        }
        Inventory inv = _humanoid.GetInventory();
        GameObject arrow = Gravejarl.ArrowKind;
        if (arrow == null)
        {
            /*
             * Falls back to the draugr arrow by prefab name, first from the
             * scene and then from Jotunn's prefab cache.
             */
            arrow = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("draugr_arrow") : null;
            // Jotunn's cache is consulted only when the scene has no such prefab.
            if (arrow == null)
            {
                arrow = PrefabManager.Instance.GetPrefab("draugr_arrow");
            }
        }
        if (inv == null || arrow == null)
        {
            // Warned once per instance; a missing inventory returns quietly.
            if (arrow == null && !_saidNoArrow)
            {
                _saidNoArrow = true;
                Plugin.Log.LogWarning("The Gravejarl has no draugr_arrow in this world to refill his quiver from, so he " +
                    "shoots only while his bow needs no arrows. Everything else is unaffected.");
            }
            return;
        }
        ItemDrop drop = arrow.GetComponent<ItemDrop>();
        string name = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_name : null;
        // Items are matched by shared name, so an arrow without one cannot be found and nothing is
        // refilled.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        ItemDrop.ItemData held = null;
        List<ItemDrop.ItemData> all = inv.GetAllItems();
        if (all != null)
        {
            foreach (ItemDrop.ItemData item in all)
            {
                if (item != null && item.m_shared != null && item.m_shared.m_name == name)
                {
                    held = item;
                    break;
                }
            }
        }
        if (held == null)
        {
            // With none held he receives 40 at once; the next tick then tops up by stack rules.
            _humanoid.PickupPrefab(arrow, 40, false);
            return;
        }
        // Capped at 40 and at least 1: a max stack of 100 gives 40, refilled when fewer than 20
        // remain; a max stack of 0 gives 1, which never refills since 1/2 is 0.
        int want = Mathf.Min(40, Mathf.Max(1, held.m_shared.m_maxStackSize));
        if (held.m_stack < want / 2)
        {
            held.m_stack = want;
        }
    }

    /// <summary>
    /// Names what he switches to, so a switch that stops happening is visible
    /// in the log instead of only in the fight.
    /// </summary>
    private void Watch()
    {
        ItemDrop.ItemData weapon = _humanoid.GetCurrentWeapon();
        string now = weapon != null && weapon.m_shared != null ? weapon.m_shared.m_name : "";
        // Empty means no weapon, so the first check after spawn logs only if he already holds one.
        if (now == _shown)
        {
            return;
        }
        _shown = now;
        Plugin.Detail("The Gravejarl takes up " + (now.Length == 0 ? "nothing" : now) + ".");
    }
}
