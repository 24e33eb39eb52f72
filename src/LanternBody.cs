using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The Lantern Ring's look on the wielder: flying, a glow that follows the
/// pull of the Ring, and the bodily forms. It is done to the body here, not
/// in the wielder's animator, so any armour or race keeps its own animations.
/// Everything is added after the body has finished its own moving, and a bone
/// that cannot be found simply leaves that bit out.
/// </summary>
[HarmonyPatch]
internal sealed class LanternBody : MonoBehaviour
{
	private const float Pivot = 1f;
	private const float OrbModelSize = 0.75f;

	// The camera is pulled back a little in flight, more under boost, and
	// back in with a short ease.
	private static float _fovExtra;
	private static bool _failed;

	/// <summary>Where the beam meets something, measured from the hand, for the sake of
	/// the hand pointing at it. It is set by the beam itself, every frame it stands.</summary>
	internal static Vector3 LocalBeamEnd = Vector3.zero;

	/// <summary>The hand the beam comes from, or nothing when the wearer has none to point.</summary>
	internal static Transform RightHand(Player player)
	{
		var body = player != null ? player.GetComponent<LanternBody>() : null;
		return body != null && body.Bones() ? body._rHand : null;
	}

	/// <summary>Where the orb hangs, for the beam to start, and for a sprite out on the air.</summary>
	internal static Vector3 OrbAt(Player player, float time)
	{
		if (player == null) return Vector3.zero;
		var around = time * 2.2f;
		return player.transform.position + Vector3.up * 2.15f
			+ new Vector3(Mathf.Cos(around), Mathf.Sin(time * 3f) * 0.12f, Mathf.Sin(around)) * 1.1f;
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(Player), "Awake")]
	private static void Attach(Player __instance)
	{
		try
		{
			if (__instance != null && __instance.GetComponent<LanternBody>() == null)
				__instance.gameObject.AddComponent<LanternBody>();
		}
		catch (System.Exception ex)
		{
			Plugin.Detail($"Lantern Ring looks could not be added to a player: {ex.Message}");
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(GameCamera), "LateUpdate")]
	private static void Widen(GameCamera __instance)
	{
		var camera = CameraOf != null ? CameraOf(__instance) : null;
		if (camera == null) return;
		var want = 0f;
		if (LanternRing.Flying && Player.m_localPlayer != null)
			want = LanternRing.Boosting ? 9f : 3f;
		_fovExtra = Mathf.MoveTowards(_fovExtra, want, Time.deltaTime * 14f);
		if (_fovExtra > 0.01f) camera.fieldOfView += _fovExtra;
	}

	// The wearer, and the pieces of them: the model the animation plays on,
	// the Animator that plays it, and the joints there are, for the most part.
	private static readonly AccessTools.FieldRef<Character, GameObject> VisualOf =
		SafeAccess.FieldRef<Character, GameObject>("m_visual");
	private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf =
		SafeAccess.FieldRef<Character, Animator>("m_animator");
	private Player _player;
	private Transform _visual;
	private Animator _anim;
	private Transform _hips, _neck, _lArm, _lFore, _lHand, _rArm, _rFore, _rHand,
		_lThigh, _lShin, _lFoot, _rThigh, _rShin, _rFoot, _finger;
	private bool _boned;
	private static readonly AccessTools.FieldRef<GameCamera, Camera> CameraOf =
		SafeAccess.FieldRef<GameCamera, Camera>("m_camera");

	private void Awake()
	{
		_player = GetComponent<Player>();
		_lastPos = transform.position;
		_lastYaw = transform.eulerAngles.y;
	}

	private bool Bones()
	{
		if (_boned) return _rHand != null;
		if (_player == null) return false;
		var visual = VisualOf != null ? VisualOf(_player) : null;
		_anim = AnimatorOf != null ? AnimatorOf(_player) : null;
		if (visual == null || _anim == null) return false;
		_boned = true;
		_visual = visual.transform;
		// Resting marks where the body is without any of this.
		_restTurn = _visual.localRotation;
		_restAt = _visual.localPosition;
		_restScale = _visual.localScale;
		_hips = Bone(HumanBodyBones.Hips, "Hips");
		_neck = Bone(HumanBodyBones.Neck, "Neck");
		_lArm = Bone(HumanBodyBones.LeftUpperArm, "LeftArm");
		_lFore = Bone(HumanBodyBones.LeftLowerArm, "LeftForeArm");
		_lHand = Bone(HumanBodyBones.LeftHand, "LeftHand");
		_rArm = Bone(HumanBodyBones.RightUpperArm, "RightArm");
		_rFore = Bone(HumanBodyBones.RightLowerArm, "RightForeArm");
		_rHand = Bone(HumanBodyBones.RightHand, "RightHand");
		_lThigh = Bone(HumanBodyBones.LeftUpperLeg, "LeftUpLeg");
		_lShin = Bone(HumanBodyBones.LeftLowerLeg, "LeftLeg");
		_lFoot = Bone(HumanBodyBones.LeftFoot, "LeftFoot");
		_rThigh = Bone(HumanBodyBones.RightUpperLeg, "RightUpLeg");
		_rShin = Bone(HumanBodyBones.RightLowerLeg, "RightLeg");
		_rFoot = Bone(HumanBodyBones.RightFoot, "RightFoot");
		// A finger to stand the Ring on, else the hand itself.
		_finger = Bone(HumanBodyBones.RightRingProximal, "RightHandRing1");
		if (_finger == null) _finger = Bone(HumanBodyBones.RightMiddleProximal, "RightHandMiddle1");
		if (_finger == null) _finger = _rHand;
		return _rHand != null;
	}

	/// <summary>A bone by its human name, else by the name it usually has, else nothing.</summary>
	/// <remarks>Asking for a human bone is only allowed of a humanoid rig, and asking is
	/// allowed to fail: an animator with no rig behind it throws instead of saying so.</remarks>
	private Transform Bone(HumanBodyBones which, string name)
	{
		Transform bone = null;
		try
		{
			if (_anim != null && _anim.isHuman) bone = _anim.GetBoneTransform(which);
		}
		catch (System.Exception)
		{
			bone = null;
		}
		if (bone == null && _visual != null) bone = Utils.FindChild(_visual, name, Utils.IterativeSearchType.DepthFirst);
		return bone;
	}

	// ---- Motion ------------------------------------------------------------

	// What the wearer is doing, as shared with everyone: bit 1 worn, 2 flying,
	// 4 beam, 8 orb, 16 rising, 32 boost, 64 grab, 128 dive, the colour in the
	// second byte, and the forms higher up.
	private int _state;
	private int _pose;
	private float _fly;
	private float _speedW;
	private float _boost;
	private float _land;
	private float _lean;
	private float _bank;
	private Vector3 _lastPos;
	private float _lastYaw;
	private Vector3 _vel;
	private float _yawRate;
	private bool _wasFlying;
	private float _swing;
	// Whether the body's turn and place were changed, so Rest has something
	// to put back.
	private bool _touched;

	private void LateUpdate()
	{
		// Whatever left the body like this should not be able to do it every
		// frame, or the wearer is broken every frame. It is logged once, the
		// component turns itself off, and the wearer is back to themselves.
		try
		{
			Step();
		}
		catch (System.Exception ex)
		{
			if (!_failed)
			{
				_failed = true;
				Plugin.Log.LogWarning($"Lantern Ring looks tripped up on a player. This is only logged once. {ex.Message}");
			}
			Rest();
			enabled = false;
		}
	}

	private void Step()
	{
		var dt = Mathf.Max(0.0001f, Time.deltaTime);
		var pos = transform.position;
		// Speed is taken from how far the transform moved since last frame, so it covers every
		// wearer, local or remote, without reading any physics body. dt is floored at 0.0001 so a
		// zero-length frame cannot divide by zero.
		var v = (pos - _lastPos) / dt;
		// 2500 is 50 squared, so any jump faster than 50 units a second counts as a teleport and
		// gives no speed, and no lurch of the body.
		if (v.sqrMagnitude > 2500f) v = Vector3.zero; // a teleport is not speed
		_lastPos = pos;
		// The exponential factor keeps the smoothing the same at any frame rate: at 60 fps, 1 -
		// e^(-8/60) is about 0.125 of the way each frame.
		_vel = Vector3.Lerp(_vel, v, 1f - Mathf.Exp(-8f * dt));
		var yaw = transform.eulerAngles.y;
		// DeltaAngle keeps the turn between -180 and 180, so crossing from 359 to 1 degree reads
		// as 2 degrees, not -358.
		_yawRate = Mathf.Lerp(_yawRate, Mathf.DeltaAngle(_lastYaw, yaw) / dt, 1f - Mathf.Exp(-6f * dt));
		_lastYaw = yaw;
		_state = _player != null && LanternRing.On ? LanternPowers.StateOf(_player) : 0;
		var worn = (_state & 1) != 0;
		var flying = (_state & 2) != 0;
		// Nothing on them and nothing easing off: there is nothing to show and
		// nothing to put right.
		if (!worn && !flying && _fly <= 0.001f && _ring == null && _orb == null && _beam == null
			&& Time.time - _poseAt > 2f) { Rest(); return; }
		// The Ring, the effects and the poses below all need bones. Until the model and its
		// animator exist, nothing is shown.
		if (!Bones()) return;
		var colour = (int)((_state >> 8) & 0xFF);
		var tone = LanternRing.Tone(colour);
		Ring(worn, colour, tone);
		Effects(tone, colour);
		Forms(worn, colour, tone);
		Armour(worn && LanternRing.Valid(colour), tone);
		Casting();
		var boost = (_state & 32) != 0;
		var rising = (_state & 16) != 0;
		var diving = (_state & 128) != 0;
		// These tests compare against the flying state of the last frame, so the burst and the
		// landing each happen once per change. A landing counts only if the wearer is on the
		// ground, not if they only stopped flying in mid air.
		if (flying && !_wasFlying)
		{
			// A burst as they lift off, and the beat of wings.
			LanternLooks.Burst("fx_DvergerMage_Support_start", pos + Vector3.up * 0.2f, tone, 0.7f);
			LanternLooks.Sound("sfx_fallenvalkyrie_wingflap", pos);
		}
		else if (!flying && _wasFlying && _player.IsOnGround())
		{
			// Set down again, brought to their knees.
			_land = 1f;
			LanternLooks.Burst("vfx_bush_leaf_puff", pos, tone, 0.6f);
		}
		_wasFlying = flying;
		// Flight eases in over about a third of a second (rate 3) and out over about half a second
		// (rate 2.2).
		_fly = Mathf.MoveTowards(_fly, flying ? 1f : 0f, dt * (flying ? 3f : 2.2f));
		_land = Mathf.MoveTowards(_land, 0f, dt * 2.8f);
		var speed = _vel.magnitude;
		// Weight from speed: 0 at 1.5 units a second or less, 1 at 10.5 or more. At 6 units a
		// second it is (6 - 1.5) / 9 = 0.5.
		_speedW = Mathf.MoveTowards(_speedW, Mathf.Clamp01((speed - 1.5f) / 9f), dt * 2.5f);
		_boost = Mathf.MoveTowards(_boost, boost || diving ? 1f : 0f, dt * 3f);
		Trails(flying && speed > 3f);
		Aura(flying, boost, tone);
		_swing = Mathf.MoveTowards(_swing, _player != null && _player.InAttack() ? 1f : 0f, dt * 10f);
		var castW = PoseWeight();
		// With no flight, landing or pose weight left, the body is put back and the bones are left
		// as the animator set them this frame.
		if (_fly <= 0.001f && _land <= 0.001f && castW <= 0.001f) { Rest(); return; }
		// This is set before Body moves the visual, so Rest always has something to undo.
		_touched = true;
		Body(rising, diving, dt);
		Limbs(rising, castW);
	}

	/// <summary>Puts the body back where it rests, if it was moved.</summary>
	private void Rest()
	{
		if (!_touched || _visual == null) return;
		_touched = false;
		_visual.localRotation = _restTurn;
		_visual.localPosition = _restAt;
	}

	private void Body(bool rising, bool diving, float dt)
	{
		var local = transform.InverseTransformDirection(_vel);
		var horiz = new Vector3(local.x, 0f, local.z);
		var lean = 0f;
		if (horiz.magnitude > 0.5f || Mathf.Abs(local.y) > 0.5f)
		{
			// At low speed a large upward term is added to the vertical. A slow drift then gives
			// only a small angle, and the lean reaches the true direction of travel as speed
			// weight nears 1. For example, horizontal 10 and vertical 0 at full speed weight give
			// atan2(10, 0.5), about 87 degrees.
			var angle = Mathf.Atan2(horiz.magnitude, Mathf.Max(0.5f, local.y + 6f * (1f - _speedW))) * Mathf.Rad2Deg;
			lean = Mathf.Lerp(8f, angle, _speedW);
			// A dive holds the body at least 120 degrees over, past horizontal, so the head points
			// down. The clamp below allows up to 150 only while diving and 88 otherwise.
			if (diving) lean = Mathf.Max(lean, 120f);
			if (rising && horiz.magnitude < 3f) lean *= 0.4f;
		}
		else
		{
			lean = 6f;
		}
		lean = Mathf.Clamp(lean, -15f, diving ? 150f : 88f);

		// Below 0.5 units a second sideways there is no heading, so a near-standstill does not
		// swing the body about. The clamp keeps backwards flight from turning it round.
		var heading = horiz.sqrMagnitude > 0.25f ? Mathf.Atan2(horiz.x, horiz.z) * Mathf.Rad2Deg : 0f;
		heading = Mathf.Clamp(heading, -100f, 100f);
		// Turning banks the body into the turn, more so at speed. Sideways drift adds a smaller
		// opposite tilt that fades out as speed weight reaches 1.
		var bank = Mathf.Clamp(-_yawRate * 0.18f * (0.3f + _speedW), -38f, 38f)
			- Mathf.Clamp(local.x * 1.5f, -12f, 12f) * (1f - _speedW);
		_lean = Mathf.Lerp(_lean, lean, 1f - Mathf.Exp(-5f * dt));
		_bank = Mathf.Lerp(_bank, bank, 1f - Mathf.Exp(-4f * dt));

		var turn = Quaternion.Euler(0f, heading * _speedW * 0.6f, 0f);
		// The lean is turned into the direction of travel and back again, so the body pitches
		// toward where it moves rather than toward where it faces.
		var pose = turn * Quaternion.Euler(_lean, 0f, _bank) * Quaternion.Inverse(turn);
		var bob = (1f - _speedW) * Mathf.Sin(Time.time * 2.4f) * 0.06f;
		pose = Quaternion.Slerp(Quaternion.identity, pose, _fly);
		// The cast lean is applied on top of the flight pose, so gestures still read while flying.
		pose = CastLean() * pose;
		// The body is turned about a point at its middle rather than at its
		// feet, so where it stands is moved to make up for it.
		const float pivot = Pivot;
		var pivotAt = Vector3.up * pivot;
		// pivotAt - pose * pivotAt is the offset that keeps the point 1 unit up fixed in place
		// while the body turns. The landing dip is 0.32 units at full landing weight.
		var move = pivotAt - pose * pivotAt + Vector3.up * (bob * _fly)
			+ Vector3.down * (0.32f * Smooth(_land)) + CastDip();
		// Both values are set from the rest values each frame rather than added on, so nothing
		// builds up from frame to frame.
		_visual.localRotation = _restTurn * pose;
		_visual.localPosition = _restAt + move;
	}

	/// <summary>
	/// Smoothstep: 0 and 1 at the ends with flat slopes there. At 0.5 it gives 0.5, and at 0.25 it
	/// gives about 0.156.
	/// </summary>
	private static float Smooth(float t) => t * t * (3f - 2f * t);

	private void Limbs(bool rising, float castW)
	{
		var fly = Smooth(_fly);
		if (fly > 0.001f)
		{
			var adv = _speedW;
			var boost = _boost;
			var ride = 1f - adv;
			var kick = Mathf.Sin(Time.time * 1.7f);
			// The legs hang loose at a hover and trail straight behind at speed.
			var thighL = Mix(new Vector3(-0.12f, -1f, 0.18f), new Vector3(-0.07f, -1f, -0.12f), adv);
			var shinL = Mix(new Vector3(-0.05f, -0.7f, -0.55f), new Vector3(-0.04f, -1f, -0.22f), adv);
			var thighR = Mix(new Vector3(0.10f, -1f, 0.02f + kick * 0.05f), new Vector3(0.07f, -1f, -0.08f), adv);
			var shinR = Mix(new Vector3(0.05f, -0.9f, -0.30f), new Vector3(0.04f, -1f, -0.20f), adv);
			if (rising)
			{
				thighL = Mix(thighL, new Vector3(-0.08f, -1f, 0f), 0.6f);
				thighR = Mix(thighR, new Vector3(0.08f, -1f, 0f), 0.6f);
			}

			var upL = Mix(Mix(new Vector3(-0.75f, -0.65f, 0.12f), new Vector3(-0.30f, -1f, -0.40f), adv),
				new Vector3(-0.22f, -1f, -0.25f), boost);
			var foreL = Mix(Mix(new Vector3(-0.5f, -0.6f, 0.45f), new Vector3(-0.25f, -1f, -0.35f), adv),
				new Vector3(-0.20f, -1f, -0.20f), boost);
			var upR = Mix(Mix(new Vector3(0.75f, -0.65f, 0.12f), new Vector3(0.30f, -1f, -0.40f), adv),
				new Vector3(0.12f, 1f, 0.22f), boost);
			var foreR = Mix(Mix(new Vector3(0.5f, -0.6f, 0.45f), new Vector3(0.25f, -1f, -0.35f), adv),
				new Vector3(0.08f, 1f, 0.18f), boost);

			// Arms give way to a cast pose (down to 15% at full cast) and fully to a swing of a
			// weapon, so attacks still play. Legs keep the full flight weight.
			var influence = fly * (1f - castW * 0.85f) * (1f - _swing);
			Aim(_lThigh, _lShin, thighL, fly);
			Aim(_lShin, _lFoot, shinL, fly);
			Aim(_rThigh, _rShin, thighR, fly);
			Aim(_rShin, _rFoot, shinR, fly);
			Aim(_lArm, _lFore, upL, influence * (0.55f + 0.45f * Mathf.Max(adv, ride)));
			Aim(_lFore, _lHand, foreL, influence * 0.8f);
			Aim(_rArm, _rFore, upR, influence * (0.55f + 0.45f * Mathf.Max(adv, ride)));
			Aim(_rFore, _rHand, foreR, influence * 0.8f);
			// Lifting the head too, or the look in flight is all chest and no face.
			if (_neck != null && _visual != null)
				_neck.rotation = Quaternion.AngleAxis(-_lean * 0.45f * fly, _visual.right) * _neck.rotation;
		}

		if (_land > 0.001f)
		{
			var set = Smooth(_land);
			// Knees bent as they set down.
			Aim(_lThigh, _lShin, new Vector3(-0.15f, -0.55f, 0.85f), set);
			Aim(_lShin, _lFoot, new Vector3(-0.05f, -1f, -0.3f), set);
			Aim(_rThigh, _rShin, new Vector3(0.15f, -0.55f, 0.85f), set);
			Aim(_rShin, _rFoot, new Vector3(0.05f, -1f, -0.3f), set);
			Aim(_lArm, _lFore, new Vector3(-0.7f, -0.6f, 0.3f), set * 0.7f);
			Aim(_rArm, _rFore, new Vector3(0.7f, -0.6f, 0.3f), set * 0.7f);
		}

		if (castW > 0.001f)
			CastLimbs(castW);
	}

	private static Vector3 Mix(Vector3 a, Vector3 b, float t) => Vector3.Lerp(a, b, t);

	/// <summary>Turn a bone to point along a direction in the body's own frame, by the part of the turn given.</summary>
	private void Aim(Transform bone, Transform child, Vector3 local, float weight)
	{
		// The bone's own direction is taken from the child's position, so this works whatever the
		// rig's bone axes are. A zero-length bone is skipped rather than given an undefined turn.
		if (bone == null || child == null || _visual == null || weight <= 0.001f) return;
		var current = child.position - bone.position;
		if (current.sqrMagnitude < 0.000001f) return;
		var wanted = _visual.TransformDirection(local.normalized);
		var turn = Quaternion.FromToRotation(current.normalized, wanted) * bone.rotation;
		// The weight is clamped, so a weight above 1 never turns the bone past its aim.
		bone.rotation = Quaternion.Slerp(bone.rotation, turn, Mathf.Clamp01(weight));
	}

	/// <summary>The same, towards a world direction rather than one on the body's own frame.</summary>
	private void AimWorld(Transform bone, Transform child, Vector3 world, float weight)
	{
		if (bone == null || child == null || _visual == null || weight <= 0.001f || world.sqrMagnitude < 0.000001f) return;
		var current = child.position - bone.position;
		if (current.sqrMagnitude < 0.000001f) return;
		var turn = Quaternion.FromToRotation(current.normalized, world.normalized) * bone.rotation;
		bone.rotation = Quaternion.Slerp(bone.rotation, turn, Mathf.Clamp01(weight));
	}

	// ---- Casting -----------------------------------------------------------

	// A cast is read off the wearer's shared state, so every client plays the
	// same gesture for it.
	private int _lastCast = int.MinValue;
	private float _poseAt = -10f;
	private Quaternion _restTurn = Quaternion.identity;
	private Vector3 _restAt = Vector3.zero;

	private void Casting()
	{
		var z = LanternPowers.View(_player);
		var zdo = z != null && z.IsValid() ? z.GetZDO() : null;
		var id = zdo != null ? zdo.GetInt(LanternPowers.CastHash, 0) : 0;
		// The first reading only sets the baseline, so a cast already stored when this body first
		// sees the wearer is not played again.
		if (_lastCast == int.MinValue) { _lastCast = id; return; }
		if (id != _lastCast)
		{
			_lastCast = id;
			// Only the low byte is the pose. The higher bits change with each cast, so repeating
			// the same pose still counts as new.
			_pose = id & 0xFF;
			_poseAt = Time.time;
		}
	}

	/// <summary>How long a pose plays, in seconds.</summary>
	private static float Length(int pose) => pose switch
	{
		2 => 0.75f,
		12 => 2.2f,
		11 => 3.2f,
		10 => 0.32f,
		4 => 0.4f,
		_ => 0.65f,
	};

	/// <summary>Fades the whole pose in at the start and away at the end, so a cast
	/// reads as one gesture rather than a snap that outlives what it meant.</summary>
	private float PoseWeight()
	{
		var beaming = (_state & 4) != 0;
		var grabbing = (_state & 64) != 0;
		if (beaming || grabbing) return 1f;
		if (_pose == 0) return 0f;
		var t = Time.time - _poseAt;
		var length = Length(_pose);
		// Outside the pose's length the weight is 0, and a time before the start is 0 too.
		if (t < 0f || t > length) return 0f;
		// The pose fades in over 0.08 s and out over the last 0.18 s. For a 0.65 s pose at t =
		// 0.6, the fade-out is (0.05 / 0.18), about 0.28, before smoothing.
		var rise = Mathf.Clamp01(t / 0.08f);
		var fall = Mathf.Clamp01((length - t) / 0.18f);
		return Smooth(Mathf.Min(rise, fall));
	}

	private float PoseTime() => Mathf.Clamp01((Time.time - _poseAt) / Length(_pose));

	/// <summary>What is being played now: the held poses of the beam and the grab before
	/// what was cast last.</summary>
	private int PoseNow()
	{
		// The beam and the grab are held states, so they take the place of any timed pose while
		// they last.
		if ((_state & 4) != 0) return 9;
		if ((_state & 64) != 0) return 11;
		return _pose;
	}

	/// <summary>A lean of the whole body, forward or back, for the poses that have one.</summary>
	private Quaternion CastLean()
	{
		var w = PoseWeight();
		if (w <= 0.001f) return Quaternion.identity;
		return PoseNow() switch
		{
			4 => Quaternion.Euler(28f * w, 0f, 0f),
			2 => Quaternion.Euler((PoseTime() < 0.35f ? -8f : 22f) * w, 0f, 0f),
			7 => Quaternion.Euler(24f * w, 0f, 0f),
			12 => Quaternion.Euler((PoseTime() < 0.55f ? -12f : 30f) * w, 0f, 0f),
			11 => Quaternion.Euler(-10f * w, 0f, 0f),
			_ => Quaternion.identity,
		};
	}

	/// <summary>Lowers the body for the poses that crouch, when it is not in the air.</summary>
	private Vector3 CastDip()
	{
		var w = PoseWeight();
		// Past half flight weight there is no ground to crouch toward, so no dip is given.
		if (w <= 0.001f || _fly > 0.5f) return Vector3.zero;
		return PoseNow() switch
		{
			7 => Vector3.down * 0.35f * w,
			2 => PoseTime() > 0.35f ? Vector3.down * 0.20f * w : Vector3.zero,
			12 => PoseTime() > 0.55f ? Vector3.down * 0.40f * w : Vector3.zero,
			_ => Vector3.zero,
		};
	}

	/// <summary>
	/// Moves the arms into the gesture of the pose being played.
	/// </summary>
	private void CastLimbs(float w)
	{
		var p = PoseTime();
		switch (PoseNow())
		{
			case 1: // both laid forward, reaching for what they are after
				Both(new Vector3(0.25f, 0.15f, 1f), new Vector3(0.22f, 0.25f, 1f), w);
				break;
			case 2: // the right hand raised, then brought down forward
				if (p < 0.35f)
					Right(new Vector3(0.15f, 1f, -0.1f), new Vector3(0.10f, 1f, 0.15f), w);
				else
					Right(new Vector3(0.15f, -0.35f, 1f), new Vector3(0.10f, -0.6f, 1f), w);
				break;
			case 3: // the right arm swept across from the left out to the side
				Right(Vector3.Lerp(new Vector3(-0.6f, 0f, 1f), new Vector3(0.9f, 0f, 0.5f), p),
					Vector3.Lerp(new Vector3(-0.5f, 0.1f, 1f), new Vector3(1f, 0.1f, 0.4f), p), w);
				break;
			case 4: // both swept back and down
				Both(new Vector3(0.2f, -0.6f, -1f), new Vector3(0.2f, -0.7f, -1f), w);
				break;
			case 5:
			case 10: // the right hand pointed, the left held low
				AimHand(w);
				Aim(_lArm, _lFore, new Vector3(-0.4f, -0.8f, -0.4f), w * 0.6f);
				break;
			case 6: // the right hand raised overhead
				Right(new Vector3(0.12f, 1f, 0.05f), new Vector3(0.05f, 1f, 0.2f), w);
				break;
			case 7: // both down and forward
				Both(new Vector3(0.25f, -1f, 0.75f), new Vector3(0.15f, -1f, 0.5f), w);
				break;
			case 8: // both raised wide
				Both(new Vector3(0.45f, 1f, 0.1f), new Vector3(0.30f, 1f, 0.2f), w);
				break;
			case 9: // pointed where the beam is, so the hand that throws it is seen to throw it
				AimHand(w);
				Aim(_lArm, _lFore, new Vector3(0.05f, 0.05f, 1f), w * 0.8f);
				Aim(_lFore, _lHand, new Vector3(0.20f, 0.05f, 1f), w * 0.8f);
				break;
			case 11: // the right hand drawn up and back, the left reaching forward
				Right(new Vector3(0.20f, 1f, -0.35f), new Vector3(0.10f, 1f, 0f), w);
				Aim(_lArm, _lFore, new Vector3(-0.30f, 0.20f, 1f), w * 0.7f);
				break;
			case 12: // both hands out and up, drawing the thunder down
				if (p < 0.55f)
					Both(new Vector3(0.35f, 1f, 0f), new Vector3(0.20f, 1f, 0.1f), w);
				else // then forward as it is loosed
					Both(new Vector3(0.30f, -1f, 0.8f), new Vector3(0.20f, -1f, 0.6f), w);
				break;
		}
	}

	/// <summary>Both sides, the left as the right turned about the body.</summary>
	private void Both(Vector3 arm, Vector3 fore, float w)
	{
		Aim(_rArm, _rFore, arm, w);
		Aim(_rFore, _rHand, fore, w);
		// Mirroring the x of the body frame makes the left arm match the right.
		Aim(_lArm, _lFore, new Vector3(-arm.x, arm.y, arm.z), w);
		Aim(_lFore, _lHand, new Vector3(-fore.x, fore.y, fore.z), w);
	}

	private void Right(Vector3 arm, Vector3 fore, float w)
	{
		Aim(_rArm, _rFore, arm, w);
		Aim(_rFore, _rHand, fore, w);
	}

	/// <summary>To where the thing being done is, the right hand: at the beam's point while
	/// it flows, else along the gaze, so a wind-up before it fires is still a hand pointed
	/// somewhere rather than only a gesture held with no direction.</summary>
	private void AimHand(float w)
	{
		var toward = Vector3.zero;
		if ((_state & 4) != 0)
		{
			var where = Beamed();
			// A zero beam end means none is known yet, so the hand falls back to the direction of
			// the gaze.
			if (where != Vector3.zero && _rArm != null) toward = where - _rArm.position;
		}
		if (toward.sqrMagnitude < 0.01f && _player != null) toward = _player.GetLookDir();
		if (toward.sqrMagnitude < 0.01f) { Right(new Vector3(0.05f, 0.1f, 1f), new Vector3(0.05f, 0.1f, 1f), w); return; }
		AimWorld(_rArm, _rFore, toward, w);
		AimWorld(_rFore, _rHand, toward, w);
	}

	private Vector3 Beamed()
	{
		// Our own body's, because it is being drawn while it is being made; every
		// other's is taken off the wearer, which is what the others are given.
		if (_player == Player.m_localPlayer) return LanternBody.LocalBeamEnd;
		var z = LanternPowers.View(_player);
		var zdo = z != null && z.IsValid() ? z.GetZDO() : null;
		return zdo != null ? zdo.GetVec3(LanternPowers.BeamHash, Vector3.zero) : Vector3.zero;
	}

	// ---- The Ring, worn ----------------------------------------------------

	private GameObject _ring;
	private int _ringColour = -1;
	private int _ringBucket = -1;
	private Light _ringLight;

	/// <summary>How large the worn Ring is drawn, as a multiple of its usual size; it is
	/// held to the slider's ends when read.</summary>
	internal static ConfigEntry<float> HandSize;
	private const float RingSize = 0.036f;
	private const float RingAlong = 0.016f;
	/// <summary>The ends of the size slider.</summary>
	internal const float SmallestHand = 0.8f, LargestHand = 2f;
	private const float RingTwist = 0f;

	private void Ring(bool worn, int colour, Color tone)
	{
		if (!worn)
		{
			if (_ring != null && _ring.activeSelf) _ring.SetActive(false);
			return;
		}
		if (_finger == null) return;
		// The model is built once for each colour and each LanternCalm bucket. A change in either
		// builds it again, since the tint is baked in when it is built.
		if (_ring != null && (_ringColour != colour || _ringBucket != LanternCalm.Bucket))
		{
			Destroy(_ring);
			_ring = null;
			_ringLight = null;
		}
		if (_ring == null)
		{
			_ring = new GameObject("MP_LanternRingWorn");
			_ring.layer = _finger.gameObject.layer;
			_ring.transform.SetParent(_finger, false);
			var copy = LanternRing.Valid(colour)
				? LanternLooks.Model(LanternLooks.RingModelOf(colour)) : null;
			if (copy != null)
			{
				var model = Object.Instantiate(copy, _ring.transform, false);
				// No pickup collider, and none standing on anyone's bones.
				foreach (var col in model.GetComponentsInChildren<Collider>(true)) Destroy(col);
				Fit(model);
				LanternLooks.TintModel(model, tone,
					Mathf.Lerp(0.6f, 1.3f, LanternCalm.Level) / Mathf.Max(0.1f, LanternCalm.Level));
			}
			else
			{
				var iron = LanternLooks.Solid("Iron", new Color(0.18f, 0.18f, 0.2f));
				LanternLooks.Part(_ring.transform, LanternLooks.Torus(0.5f, 0.22f, 20, 8),
					iron, Vector3.zero, Quaternion.identity, new Vector3(1f, 1.5f, 1f));
				LanternLooks.Part(_ring.transform, LanternLooks.Primitive(PrimitiveType.Cube),
					iron, new Vector3(0f, 0f, 0.66f), Quaternion.identity, new Vector3(0.62f, 0.62f, 0.2f));
				LanternLooks.Part(_ring.transform, LanternLooks.Gem(),
					LanternLooks.Glow(tone, 0.95f), new Vector3(0f, 0f, 0.8f),
					Quaternion.Euler(90f, 0f, 0f), new Vector3(0.6f, 0.45f, 0.6f));
				LanternLooks.Part(_ring.transform, LanternLooks.Torus(0.5f, 0.06f, 20, 6),
					LanternLooks.Glow(tone, 0.7f), Vector3.zero, Quaternion.identity,
					new Vector3(1.06f, 1.8f, 1.06f));
			}
			_ringLight = LanternLooks.Lamp(_ring.transform, new Vector3(0f, 0f, 0.9f), tone, 1.6f, 0.7f);
			_ringColour = colour;
			_ringBucket = LanternCalm.Bucket;
		}
		if (!_ring.activeSelf) _ring.SetActive(true);
		var s = _finger.lossyScale;
		// Dividing by the finger's world scale keeps the Ring the same size in the world on scaled
		// rigs. The floor of 0.0001 avoids dividing by zero.
		var scale = Mathf.Max(0.0001f, (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f);
		// Across its own hand, and sitting on it, rather than the one size for every wearer.
		_ring.transform.localRotation = Quaternion.Euler(0f, 0f, RingTwist);
		var across = RingSize * (HandSize != null ? Mathf.Clamp(HandSize.Value, SmallestHand, LargestHand) : 1f);
		// The offset along the finger grows only when the Ring is drawn larger than usual. A size
		// of 2 gives 0.032 instead of 0.016.
		_ring.transform.localPosition = new Vector3(0f, RingAlong * Mathf.Max(1f, across / RingSize) / scale, 0f);
		_ring.transform.localScale = Vector3.one * (across / scale);
		if (_ringLight != null)
		{
			var charge = LanternPowers.ChargeOfState(_state);
			_ringLight.color = LanternLooks.Warm(tone);
			_ringLight.intensity = ((0.35f + 0.45f * charge)
				* (0.7f + 0.25f * Mathf.Sin(Time.time * 2.3f)) + _fly * 0.5f)
				* LanternCalm.Level;
		}
	}

	/// <summary>Stands a copied model up on the finger, its thinnest side along it, at a set size.</summary>
	private static void Fit(GameObject copy)
	{
		var set = false;
		var bounds = new Bounds();
		// All eight corners of each mesh's bounds are brought into the finger's frame, so the box
		// fits the whole copy however its parts are nested and turned.
		var toBone = copy.transform.parent.worldToLocalMatrix;
		foreach (var shown in copy.GetComponentsInChildren<MeshFilter>(true))
		{
			if (shown.sharedMesh == null) continue;
			var b = shown.sharedMesh.bounds;
			var map = toBone * shown.transform.localToWorldMatrix;
			for (var i = 0; i < 8; i++)
			{
				var offset = b.center + Vector3.Scale(b.extents,
					new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
				var at = map.MultiplyPoint3x4(offset);
				if (set) bounds.Encapsulate(at); else { bounds = new Bounds(at, Vector3.zero); set = true; }
			}
		}
		if (!set) return;
		var size = bounds.size;
		var long_ = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
		if (long_ <= 0.0001f) return;
		// The thinnest axis of the box is turned onto the finger's up, and the longest side is
		// scaled to 1.5, in units of the finger's local scale.
		var onto = size.x <= size.y && size.x <= size.z ? Vector3.right
			: size.y <= size.z ? Vector3.up : Vector3.forward;
		var stand = Quaternion.FromToRotation(onto, Vector3.up);
		var scale = 1.5f / long_;
		copy.transform.localRotation = stand * copy.transform.localRotation;
		copy.transform.localScale = copy.transform.localScale * scale;
		// The box's centre is moved onto the finger after the turn and the scale.
		copy.transform.localPosition = stand * (-bounds.center * scale);
	}

	// ---- Effects on them ---------------------------------------------------

	private TrailRenderer[] _trails;
	private ParticleSystem _aura;
	private Light _auraLight;
	private GameObject _orb;
	private LineRenderer _beam;
	private Light _beamLight;
	private ParticleSystem _beamSparks;
	private Light _fistGlow;
	private int _fxColour = -1;

	private void Trails(bool on)
	{
		if (_trails == null)
		{
			if (!on) return;
			var tone = LanternRing.Tone((int)((_state >> 8) & 0xFF));
			var foot = _lFoot != null ? _lFoot : _hips;
			_trails = new[]
			{
				_lHand != null ? LanternLooks.Trail(_lHand, tone, 0.12f, 0.35f) : null,
				_rHand != null ? LanternLooks.Trail(_rHand, tone, 0.12f, 0.35f) : null,
				foot != null ? LanternLooks.Trail(foot, tone, 0.22f, 0.5f) : null,
			};
		}
		foreach (var trail in _trails)
			if (trail != null) { trail.emitting = on; trail.time = Mathf.Lerp(0.25f, 0.6f, _boost); }
	}

	private void Aura(bool flying, bool boost, Color tone)
	{
		if (_aura == null)
		{
			if (!flying || _hips == null) return;
			// A cloud of sparks about the middle of the body, and a light with it.
			_aura = LanternLooks.Puffs(_hips, Vector3.zero, tone, 0.9f,
				0.16f, 0.6f, 0.05f, 0.45f, 120, 0f);
			_auraLight = LanternLooks.Lamp(_hips, Vector3.zero, tone, 6f, 0f);
		}
		LanternLooks.Rate(_aura, flying ? (boost ? 70f : 28f) : 0f);
		if (_auraLight != null)
			_auraLight.intensity = Mathf.MoveTowards(_auraLight.intensity,
				flying ? (boost ? 0.9f : 0.5f) * LanternCalm.Level : 0f,
				Time.deltaTime * 3f);
	}

	private void Effects(Color tone, int colour)
	{
		// A colour change redresses the existing trails and aura in place rather than building
		// them again.
		if (_fxColour != colour)
		{
			_fxColour = colour;
			// On a change of colour the trails and the aura are dressed again,
			// so one Ring shows one colour.
			if (_trails != null)
				foreach (var trail in _trails)
					if (trail != null)
					{
						trail.sharedMaterial = LanternLooks.Glow(tone, 0.6f);
						trail.startColor = tone;
					}
			LanternLooks.Retint(_aura, tone);
			if (_auraLight != null) _auraLight.color = LanternLooks.Warm(tone);
		}
		var showing = (_state & 8) != 0;
		if (showing && _orb == null)
		{
			_orb = new GameObject("MP_LanternOrbShown");
			var sphere = LanternLooks.Model("MP_LanternConstruct_Orb");
			if (sphere != null)
				// A bundled model of the orb when there is one, dressed in the Ring's colour.
				LanternLooks.Dress(_orb.transform, sphere, Vector3.zero,
					Quaternion.identity, Vector3.one * OrbModelSize, tone, 2.2f);
			else
			{
				LanternLooks.Part(_orb.transform, LanternLooks.Primitive(PrimitiveType.Sphere),
					LanternLooks.Glow(tone, 0.9f), Vector3.zero, Quaternion.identity, Vector3.one * 0.32f);
				LanternLooks.Part(_orb.transform, LanternLooks.Torus(0.5f, 0.04f, 24, 6),
					LanternLooks.Glow(tone, 0.7f), Vector3.zero, Quaternion.Euler(70f, 0f, 0f), Vector3.one * 0.6f);
			}
			LanternLooks.Lamp(_orb.transform, Vector3.zero, tone, 4f, 1.2f);
			LanternLooks.Trail(_orb.transform, tone, 0.12f, 0.3f).emitting = true;
			LanternLooks.Burst("fx_summon_spirit_spawn", OrbAt(_player, Time.time), tone, 0.5f);
		}
		else if (!showing && _orb != null)
		{
			LanternLooks.Burst("fx_DvergerMage_Mistile_die", _orb.transform.position, tone, 0.6f);
			Destroy(_orb);
			_orb = null;
		}
		if (_orb != null)
		{
			_orb.transform.position = OrbAt(_player, Time.time);
			_orb.transform.Rotate(0f, 240f * Time.deltaTime, 0f, Space.Self);
		}

		var beaming = (_state & 4) != 0;
		var to = beaming ? Beamed() : Vector3.zero;
		// The beam is shown only with a known end and a hand to start from. Otherwise it is
		// removed, so one without its end never hangs at the world origin.
		if (beaming && to != Vector3.zero && _rHand != null)
		{
			if (_beam == null)
			{
				_beam = LanternLooks.Line(null, tone, 0.22f);
				_beam.gameObject.name = "MP_LanternBeamShown";
				_beam.positionCount = 12;
				_beamLight = LanternLooks.Lamp(_beam.transform, Vector3.zero, tone, 5f, 2f);
				_beamSparks = LanternLooks.Puffs(_beam.transform, Vector3.zero, tone,
					0.45f, 0.12f, 4f, 0.5f, 0.2f, 80, 45f);
				LanternLooks.Burst("fx_lightningstaff_charge", _rHand.position, tone, 0.6f);
			}
			var from = _rHand.position;
			for (var i = 0; i < 12; i++)
			{
				var k = i / 11f;
				var point = Vector3.Lerp(from, to, k);
				// The two ends stay on the hand and on the mark, the rest is its own.
				var flutter = Mathf.Sin(Time.time * 30f + i * 1.7f) * 0.05f * Mathf.Sin(k * Mathf.PI);
				point += Vector3.up * flutter;
				_beam.SetPosition(i, point);
			}
			var width = 0.18f + 0.06f * Mathf.Sin(Time.time * 24f);
			_beam.startWidth = width;
			_beam.endWidth = width * 1.4f;
			_beamLight.transform.position = to;
			_beamSparks.transform.position = to;
		}
		else if (_beam != null)
		{
			Destroy(_beam.gameObject);
			_beam = null;
			_beamLight = null;
			_beamSparks = null;
		}

		var fist = (_state & 64) != 0 && _rHand != null;
		if (fist)
		{
			if (_fistGlow == null) _fistGlow = LanternLooks.Lamp(_rHand, Vector3.zero, tone, 4f, 0f);
			// The glow rises by 3 each second up to 2 times the calm level.
			_fistGlow.intensity = Mathf.Min(2f * LanternCalm.Level, _fistGlow.intensity + Time.deltaTime * 3f);
		}
		else if (_fistGlow != null)
		{
			Destroy(_fistGlow.gameObject);
			_fistGlow = null;
		}
	}

	// ---- The forms ---------------------------------------------------------

	private GameObject _shell, _disc;
	private GameObject[] _maidens;
	private ParticleSystem _rage;
	private int _formColour = -1;

	/// <summary>How big this body stands, against the scale everyone is given.</summary>
	private float _grown = 1f;
	private Vector3 _restScale = Vector3.one;
	private bool _scaled;
	private static MaterialPropertyBlock _armourBlock;
	private float _armourAt;

	private void Forms(bool worn, int colour, Color tone)
	{
		var growing = worn && ((_state & (1 << 21)) != 0);
		var forming = worn && ((_state & (1 << 20)) != 0);
		var raging = growing && colour == 2;
		// The shell shows for growing in any colour but 2, or for forming in colour 2. Growing in
		// colour 2 is rage instead.
		var bound = growing && !raging || forming && colour == 2;
		// A colour change drops every form so each one is built again in the new colour.
		if (_formColour != colour)
		{
			_formColour = colour;
			Drop(ref _shell);
			Drop(ref _disc);
			if (_maidens != null)
			{
				for (var i = 0; i < _maidens.Length; i++) Drop(ref _maidens[i]);
				_maidens = null;
			}
			if (_rage != null) { Destroy(_rage.gameObject); _rage = null; }
		}
		if (bound && _shell == null)
		{
			var stone = colour == 5;
			_shell = new GameObject("MP_LanternShell");
			_shell.transform.SetParent(transform, false);
			_shell.transform.localPosition = Vector3.up * Pivot;
			// A solid carapace, and rings of the same light.
			LanternLooks.Part(_shell.transform,
				stone ? LanternLooks.Gem() : LanternLooks.Primitive(PrimitiveType.Sphere),
				LanternLooks.Glow(tone, stone ? 0.3f : 0.16f), Vector3.zero,
				Quaternion.identity, stone ? new Vector3(1.6f, 2.4f, 1.6f) : Vector3.one * 2.2f);
			LanternLooks.Part(_shell.transform, LanternLooks.Torus(0.5f, 0.02f, 32, 6),
				LanternLooks.Glow(tone, 0.8f), Vector3.zero, Quaternion.Euler(90f, 0f, 0f), Vector3.one * 2.3f);
			LanternLooks.Part(_shell.transform, LanternLooks.Torus(0.5f, 0.02f, 32, 6),
				LanternLooks.Glow(tone, 0.8f), Vector3.zero, Quaternion.identity, Vector3.one * 2.3f);
			LanternLooks.Lamp(_shell.transform, Vector3.zero, tone, 5f, 1.2f);
		}
		else if (!bound && _shell != null)
		{
			LanternLooks.Burst("fx_DvergerMage_Mistile_die", _shell.transform.position, tone, 0.8f);
			Drop(ref _shell);
		}
		if (_shell != null) _shell.transform.Rotate(0f, 60f * Time.deltaTime, 0f, Space.World);

		if (raging && _rage == null && _hips != null)
			_rage = LanternLooks.Puffs(_hips, Vector3.zero, tone, 0.8f, 0.35f, 1.2f, 0.6f, 0.5f, 200, 60f);
		else if (!raging && _rage != null) { Destroy(_rage.gameObject); _rage = null; }
		// Rage makes the wearer bigger, and they shrink back after.
		_grown = Mathf.MoveTowards(_grown, raging ? 1.15f : 1f, Time.deltaTime * 0.8f);
		// The scale is written only while grown or for the one frame that returns it to rest, so
		// other changes to the scale are otherwise left alone.
		if (_visual != null && (_grown > 1.0005f || _scaled))
		{
			_scaled = _grown > 1.0005f;
			_visual.localScale = _restScale * _grown;
		}

		var floats = forming && colour == 3;
		if (floats && _disc == null)
		{
			var brighter = Color.Lerp(tone, Color.white, 0.35f);
			_disc = new GameObject("MP_LanternSunDisc");
			LanternLooks.Part(_disc.transform, LanternLooks.Primitive(PrimitiveType.Cylinder),
				LanternLooks.Glow(Color.Lerp(tone, Color.white, 0.5f), 0.9f), Vector3.zero,
				Quaternion.identity, new Vector3(0.9f, 0.03f, 0.9f));
			LanternLooks.Part(_disc.transform, LanternLooks.Torus(0.5f, 0.05f, 40, 6),
				LanternLooks.Glow(brighter, 0.9f), Vector3.zero, Quaternion.identity, Vector3.one * 1.3f);
			for (var i = 0; i < 12; i++)
			{
				var r = Quaternion.Euler(0f, i * 30f, 0f);
				LanternLooks.Part(_disc.transform, LanternLooks.Cone(5), LanternLooks.Glow(brighter, 0.8f),
					r * new Vector3(0f, 0f, 0.78f), r * Quaternion.Euler(90f, 0f, 0f), new Vector3(0.12f, 0.35f, 0.12f));
			}
			LanternLooks.Lamp(_disc.transform, Vector3.down * 0.3f, tone, 9f, 2f);
		}
		else if (!floats && _disc != null)
		{
			LanternLooks.Burst("fx_DvergerMage_Mistile_die", _disc.transform.position, tone, 0.8f);
			Drop(ref _disc);
		}
		if (_disc != null && _player != null)
		{
			_disc.transform.position = LanternAegir.DiscAt(_player);
			_disc.transform.Rotate(0f, 45f * Time.deltaTime, 0f, Space.World);
		}

		var holding = forming && colour == 6;
		if (holding && _maidens == null)
		{
			_maidens = new GameObject[3];
			for (var i = 0; i < 3; i++)
			{
				var maid = new GameObject("MP_LanternMaiden");
				var glow = Color.Lerp(tone, Color.white, 0.4f);
				LanternLooks.Part(maid.transform, LanternLooks.Primitive(PrimitiveType.Sphere),
					LanternLooks.Glow(glow, 0.95f), Vector3.zero, Quaternion.identity, Vector3.one * 0.22f);
				LanternLooks.Part(maid.transform, LanternLooks.Primitive(PrimitiveType.Sphere),
					LanternLooks.Glow(tone, 0.35f), Vector3.zero, Quaternion.identity, Vector3.one * 0.5f);
				LanternLooks.Lamp(maid.transform, Vector3.zero, tone, 3.5f, 1.2f);
				LanternLooks.Trail(maid.transform, tone, 0.1f, 0.5f).emitting = true;
				_maidens[i] = maid;
			}
		}
		else if (!holding && _maidens != null)
		{
			foreach (var maid in _maidens) if (maid != null) LanternLooks.Burst("fx_DvergerMage_Mistile_die", maid.transform.position, tone, 0.5f);
			for (var i = 0; i < _maidens.Length; i++) Drop(ref _maidens[i]);
			_maidens = null;
		}
		if (_maidens != null && _player != null)
			for (var i = 0; i < _maidens.Length; i++)
				if (_maidens[i] != null)
					_maidens[i].transform.position = LanternValhalla.MaidenAt(_player, i, Time.time);
	}

	private static void Drop(ref GameObject held)
	{
		if (held != null) { Destroy(held); held = null; }
	}

	/// <summary>
	/// Tints the armour being worn in the Ring's colour and makes it glow with the
	/// charge, through a property block so the shared materials are left alone.
	/// </summary>
	private void Armour(bool on, Color tone)
	{
		// Only when the setting allows it.
		on = on && LanternRing.ArmourGlow != null && LanternRing.ArmourGlow.Value;
		if (!on)
		{
			if (_armour.Count > 0) Unpaint();
			return;
		}
		// The armour is searched for at most four times a second, and the tint is only updated on
		// those searches.
		if (Time.time < _armourAt) return;
		_armourAt = Time.time + 0.25f;
		// Only what is being worn, looked up a few times a second.
		_armourFound.Clear();
		var vis = _player != null && VisOf != null ? VisOf(_player) : null;
		if (vis == null) return;
		Collect(HelmetShown != null ? HelmetShown(vis) : null);
		Collect(ChestShown != null ? ChestShown(vis) : null);
		Collect(LegsShown != null ? LegsShown(vis) : null);
		Collect(CapeShown != null ? CapeShown(vis) : null);
		// Anything not worn any more is given back its own look.
		for (var i = _armour.Count - 1; i >= 0; i--)
			if (_armour[i] == null) _armour.RemoveAt(i);
			else if (!_armourFound.Contains(_armour[i])) { Unpaint(_armour[i]); _armour.RemoveAt(i); }

		var charge = LanternPowers.ChargeOfState(_state);
		var beat = 0.85f + 0.15f * Mathf.Sin(Time.time * 2.2f);
		_armourBlock = _armourBlock ?? new MaterialPropertyBlock();
		foreach (var shown in _armourFound)
		{
			var material = shown.sharedMaterial;
			if (material == null) continue;
			shown.GetPropertyBlock(_armourBlock);
			if (material.HasProperty(ColorId))
				_armourBlock.SetColor(ColorId, material.GetColor(ColorId) * Color.Lerp(Color.white, tone, 0.35f + 0.25f * charge));
			if (material.HasProperty(GlowId))
				_armourBlock.SetColor(GlowId, tone * ((0.15f + 1.2f * charge * beat) * LanternCalm.Level));
			shown.SetPropertyBlock(_armourBlock);
			if (!_armour.Contains(shown)) _armour.Add(shown);
		}
	}

	private readonly List<Renderer> _armour = new List<Renderer>();
	private readonly List<Renderer> _armourFound = new List<Renderer>();

	private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisOf =
		SafeAccess.FieldRef<Humanoid, VisEquipment>("m_visEquipment");
	private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown =
		SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
	private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestShown =
		SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
	private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegsShown =
		SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
	private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown =
		SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
	private static readonly List<Renderer> Gathered = new List<Renderer>();

	private void Collect(GameObject one)
	{
		if (one == null) return;
		// Gathered is a shared static buffer, cleared after each use. This relies on every call
		// being on the main thread.
		one.GetComponentsInChildren(false, Gathered);
		for (var i = 0; i < Gathered.Count; i++)
			if (Gathered[i] is SkinnedMeshRenderer || Gathered[i] is MeshRenderer)
				if (!_armourFound.Contains(Gathered[i])) _armourFound.Add(Gathered[i]);
		Gathered.Clear();
	}

	private void Collect(List<GameObject> many)
	{
		if (many == null) return;
		foreach (var one in many) Collect(one);
	}

	private void Unpaint()
	{
		foreach (var shown in _armour) Unpaint(shown);
		_armour.Clear();
	}

	/// <summary>Puts a renderer's colours back to those of its own material.</summary>
	private static void Unpaint(Renderer shown)
	{
		if (shown == null || shown.sharedMaterial == null) return;
		var material = shown.sharedMaterial;
		_armourBlock = _armourBlock ?? new MaterialPropertyBlock();
		shown.GetPropertyBlock(_armourBlock);
		// Unpainting writes the material's own values into the block rather than clearing it, so
		// other properties in the block stay as they are.
		if (material.HasProperty(ColorId)) _armourBlock.SetColor(ColorId, material.GetColor(ColorId));
		if (material.HasProperty(GlowId)) _armourBlock.SetColor(GlowId, material.GetColor(GlowId));
		shown.SetPropertyBlock(_armourBlock);
	}

	private static readonly int ColorId = Shader.PropertyToID("_Color");
	private static readonly int GlowId = Shader.PropertyToID("_EmissionColor");

	/// <summary>
	/// Everything parented away from the body is destroyed here, along with the armour tint.
	/// </summary>
	private void OnDestroy()
	{
		Drop(ref _shell);
		Drop(ref _disc);
		if (_maidens != null)
			for (var i = 0; i < _maidens.Length; i++) Drop(ref _maidens[i]);
		Unpaint();
		if (_orb != null) Destroy(_orb);
		if (_beam != null) Destroy(_beam.gameObject);
	}
}
