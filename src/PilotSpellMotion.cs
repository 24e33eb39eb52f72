using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
	// Casts each spell with the real keys and checks the pose it leaves the pilot in. For each
	// hand it measures how far the arm lies off the aim, and how far ahead, down and to the side
	// the hand stands from the eye. It also checks how far the body leans against the body at
	// rest, and what the upper body and the legs play. A last run compares the walking speed with
	// and without a held stream. Shots are taken from the side, the front and the eyes.
	// Pilot only, acceptance only.
	internal static class PilotSpellMotion
	{
		internal sealed class Case
		{
			internal string Name = "";
			internal string Right = "";
			internal string Left = "";
			internal bool HoldRight;
			internal bool HoldLeft;
			internal float Hold = 1f;
			internal bool Charge;
			internal bool Stream;
			internal bool Hurt;
			internal bool Thrust;
		}

		private struct Arm
		{
			internal float Angle;
			internal float Down;
			internal float Side;
			internal float Ahead;
		}

		private static readonly string[] Layer1 = new string[]
		{ "None", "staff_charge_start", "staff_charge_loop", "staff_charge_attack", "staff_rapidfire", "staff_rapidfire-loop", "Interact", "Changing equipment" };

		private static readonly string[] Layer0 = new string[]
		{ "Movement", "Unarmed Blocking", "Staff Blocking", "staff_shield", "staff_summon", "gpower" };

		private static Assembly _asm;
		private static float _restTilt;

		private static Type T(string name) => _asm?.GetType("CysaRa.Lodge." + name);
		private static object Prop(string type, string name) =>
			AccessTools.Property(T(type), name)?.GetValue(null);

		private static object Invoke(string type, string method, params object[] args)
		{
			var m = AccessTools.Method(T(type), method);
			// A missing method throws instead of returning null, so a wrong name stops the run at
			// once.
			if (m == null) throw new MissingMethodException(type, method);
			return m.Invoke(null, args);
		}

		private static string Equip(int hand, string id) =>
			Convert.ToString(Invoke("Spellcraft", "Equip", hand, id));

		private static void Keys(Player p, bool right, bool left, bool rightDown, bool leftDown,
			Vector3 move)
		{
			p.SetControls(move, rightDown, right, false, false, leftDown, left, false, false, false, false, false);
		}

		// What the animator is playing on a layer, by the short names given, with the next state
		// appended while the layer is in a transition. A state not among the names is shown by
		// its hash.
		private static string StateOf(Animator a, int layer, string[] names)
		{
			if (a == null || layer >= a.layerCount) return "none";
			var now = a.GetCurrentAnimatorStateInfo(layer);
			var label = "#" + now.shortNameHash;
			foreach (var n in names)
				if (now.shortNameHash == Animator.StringToHash(n)) label = n;
			if (a.IsInTransition(layer))
			{
				var next = a.GetNextAnimatorStateInfo(layer);
				var then = "#" + next.shortNameHash;
				foreach (var n in names)
					if (next.shortNameHash == Animator.StringToHash(n)) then = n;
				label += ">" + then;
			}
			return label;
		}

		private static bool In(string state, params string[] names)
		{
			foreach (var n in names)
				if (state == n || state.StartsWith(n + ">", StringComparison.Ordinal) ||
					state.EndsWith(">" + n, StringComparison.Ordinal))
					return true;
			return false;
		}

		private static Arm Measure(Player p, int hand)
		{
			var arm = new Arm();
			var an = p.GetComponentInChildren<Animator>();
			var shoulder = an != null ? an.GetBoneTransform(hand == 0 ?
				HumanBodyBones.RightUpperArm : HumanBodyBones.LeftUpperArm) : null;
			var wrist = an != null ? an.GetBoneTransform(hand == 0 ?
				HumanBodyBones.RightHand : HumanBodyBones.LeftHand) : null;
			// An angle of -1 marks missing bones. Every arm check requires an angle of at least 0,
			// so a missing bone fails the case instead of passing silently.
			if (shoulder == null || wrist == null) { arm.Angle = -1f; return arm; }
			var aim = p.GetLookDir().normalized;
			arm.Angle = Vector3.Angle(aim, wrist.position - shoulder.position);
			// the view is the eye looking along the aim
			var eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
			var to = wrist.position - eye;
			// Up crossed with the aim gives the right side in Unity's left-handed frame. This
			// basis only holds while the aim is not vertical, which is why the pitch is zeroed
			// before any measuring.
			var right = Vector3.Cross(Vector3.up, aim).normalized;
			var up = Vector3.Cross(aim, right).normalized;
			arm.Ahead = Vector3.Dot(to, aim);
			// Ahead is floored at 1 mm so a hand level with or behind the eye gives an angle near
			// 90 deg instead of flipping sign. For example, a hand 0.5 m ahead and 0.2 m below the
			// eye line gives atan2(0.2, 0.5), about 21.8 deg down.
			arm.Down = Mathf.Atan2(-Vector3.Dot(to, up), Mathf.Max(0.001f, arm.Ahead)) * Mathf.Rad2Deg;
			arm.Side = Mathf.Atan2(Vector3.Dot(to, right), Mathf.Max(0.001f, arm.Ahead)) * Mathf.Rad2Deg;
			return arm;
		}

		private static string Show(Arm arm) => PilotKit.F(arm.Angle) + " deg off the aim, hand " +
			PilotKit.F(arm.Ahead) + " m ahead of the eye, " + PilotKit.F(arm.Down) + " deg down, " +
			PilotKit.F(arm.Side) + " deg to the side";

		/// <summary>
		/// A hand counts as in view if it is more than 15 cm ahead of the eye, between 25 deg above
		/// and 30 deg below the eye line, and less than 45 deg to either side.
		/// </summary>
		private static bool Seen(Arm arm) => arm.Ahead > 0.15f && arm.Down < 30f &&
			arm.Down > -25f && Mathf.Abs(arm.Side) < 45f;

		// how far the body has pitched from the hips up against straight up
		private static float Tilt(Player p)
		{
			var an = p.GetComponentInChildren<Animator>();
			var hips = an != null ? an.GetBoneTransform(HumanBodyBones.Hips) : null;
			var head = an != null ? an.GetBoneTransform(HumanBodyBones.Head) : null;
			if (hips == null || head == null) return -1f;
			return Vector3.Angle(Vector3.up, head.position - hips.position);
		}

		private static Transform HeadOf(Player p)
		{
			var an = p.GetComponentInChildren<Animator>();
			return an != null ? an.GetBoneTransform(HumanBodyBones.Head) : null;
		}

		// Motion blur and depth of field are switched off while the pilot records, and the
		// camera's own settings are applied again afterwards.
		private static void Effects(bool calm)
		{
			if (CameraEffects.instance == null) return;
			if (calm)
			{
				Traverse.Create(CameraEffects.instance).Method("SetMotionBlur", new[] { typeof(bool) })
					.GetValue(false);
				Traverse.Create(CameraEffects.instance).Method("SetDof", new[] { typeof(bool) })
					.GetValue(false);
			}
			else
			{
				Traverse.Create(CameraEffects.instance).Method("ApplySettings").GetValue();
			}
		}

		// The view through the eyes: the camera at the eye looking along the aim, with the head
		// scaled to nothing for the length of the shot so it cannot block the lens. The caller
		// supplies the hold that keeps the keys as they were while the camera is away.
		private static System.Collections.IEnumerator Eyes(Player p, string name, TestPilot.Check c,
			Action hold)
		{
			var camera = GameCamera.instance;
			if (camera == null) yield break;
			var was = camera.enabled;
			// GameCamera is disabled so it does not pull the transform back each frame. Its
			// enabled state is put back afterwards.
			camera.enabled = false;
			var head = HeadOf(p);
			var shrunk = head != null ? head.localScale : Vector3.one;
			// The head is scaled to zero only for the length of the shot. It is restored after the
			// shot, so the coroutine must run to its end or the head stays hidden.
			if (head != null) head.localScale = Vector3.zero;
			var tr = camera.transform;
			// Eight frames with the camera placed and the keys held let the pose and the image
			// settle before the shot.
			for (var i = 0; i < 8; i++)
			{
				var at = p.GetLookDir().normalized;
				var eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
				// The camera sits 8 cm ahead of the eye along the aim.
				tr.position = eye + at * 0.08f;
				tr.rotation = Quaternion.LookRotation(at);
				hold();
				yield return null;
			}
			yield return PilotDev5.Shot(name, c);
			if (head != null) head.localScale = shrunk;
			camera.enabled = was;
		}

		// A camera at the given distance from the body, turned round it by the given angle from
		// behind and looking at the chest. The caller supplies the hold that keeps the keys as
		// they were while the camera is away.
		private static System.Collections.IEnumerator Around(Player p, string name, float turn,
			float far, TestPilot.Check c, Action hold)
		{
			var camera = GameCamera.instance;
			if (camera == null) yield break;
			var was = camera.enabled;
			camera.enabled = false;
			var tr = camera.transform;
			for (var i = 0; i < 8; i++)
			{
				var chest = p.transform.position + Vector3.up * 1.35f;
				// The turn is taken from behind the body: 90 gives the side view and 180 the
				// front.
				var away = Quaternion.Euler(0f, turn, 0f) * (p.transform.forward * -1f);
				// The camera stands at eye height, 1.6 m, and looks down slightly at the chest,
				// 1.35 m.
				tr.position = new Vector3(chest.x, p.transform.position.y + 1.6f, chest.z) +
					away * far;
				tr.LookAt(chest);
				hold();
				yield return null;
			}
			yield return PilotDev5.Shot(name, c);
			camera.enabled = was;
		}

		internal static System.Collections.IEnumerator Run(Assembly asm, TestPilot.Check c,
			Func<string, string> learn, Action fill)
		{
			_asm = asm;
			var p = PilotKit.Me;
			var controller = p.GetComponent<PlayerController>();
			var animator = p.GetComponentInChildren<Animator>();
			if (!c.Expect(controller != null && animator != null, "the pilot has no player controller or animator"))
				yield break;
			c.Put("animator_human", animator.isHuman);
			c.Put("animator_layers", animator.layerCount);
			c.Put("animator_update", animator.updateMode.ToString());

			foreach (var id in new[] { "eldskeyti", "eldtunga", "hrimgustr", "vordr", "laeknishond", "liknargaldr" })
			{
				var r = learn(id);
				// An empty result or "known" both mean the spell is in the book.
				c.Expect(r.Length == 0 || r == "known", id + " is not in the book: " + r);
			}
			Invoke("Spellcraft", "SetSkill", "eyding", 40);
			Invoke("Spellcraft", "SetSkill", "graedsla", 30);

			p.UnequipAllItems();
			// The controller is off so live input cannot overwrite the keys set through
			// SetControls each frame.
			controller.enabled = false;
			var forward = p.transform.forward;
			forward.y = 0f;
			forward.Normalize();
			p.SetLookDir(forward, 0f);
			// The pitch field is zeroed as well as the look direction, so the aim is level for the
			// measuring basis.
			Traverse.Create(p).Field("m_lookPitch").SetValue(0f);

			var cases = new List<Case>
			{
				new Case { Name = "charge_right", Right = "eldskeyti", HoldRight = true, Hold = 0.9f, Charge = true, Thrust = true },
				new Case { Name = "charge_left", Left = "eldskeyti", HoldLeft = true, Hold = 0.9f, Charge = true },
				new Case { Name = "charge_dual", Right = "eldskeyti", Left = "eldskeyti", HoldRight = true, HoldLeft = true, Hold = 0.9f, Charge = true, Thrust = true },
				new Case { Name = "stream_right", Right = "eldtunga", HoldRight = true, Hold = 1.3f, Stream = true, Thrust = true },
				new Case { Name = "stream_left", Left = "hrimgustr", HoldLeft = true, Hold = 1.3f, Stream = true },
				new Case { Name = "stream_dual", Right = "eldtunga", Left = "eldtunga", HoldRight = true, HoldLeft = true, Hold = 1.3f, Stream = true, Thrust = true },
				new Case { Name = "ward_left", Left = "vordr", HoldLeft = true, Hold = 1.3f },
				new Case { Name = "mend_right", Right = "laeknishond", HoldRight = true, Hold = 1.3f, Hurt = true },
				new Case { Name = "chant_right", Right = "liknargaldr", HoldRight = true, Hold = 1f, Charge = true, Hurt = true },
			};
			// Effects are turned off before the try, and the finally turns them back on along with
			// the controller and the keys.
			Effects(true);
			try
			{
				// empty hands and no keys first, so the rest pose is measured before any cast
				Keys(p, false, false, false, false, Vector3.zero);
				Equip(0, "");
				Equip(1, "");
				// Thirty empty frames let the animator reach rest. WaitForEndOfFrame then reads
				// the bones after animation has been applied.
				for (var i = 0; i < 30; i++)
				{
					Keys(p, false, false, false, false, Vector3.zero);
					yield return null;
				}
				yield return new WaitForEndOfFrame();
				var restRight = Measure(p, 0);
				var restLeft = Measure(p, 1);
				// The rest tilt is kept in a field because every case compares its lean against
				// it.
				_restTilt = Tilt(p);
				c.Put("rest_tilt", PilotKit.F(_restTilt) + " deg");
				c.Put("rest_right", Show(restRight));
				c.Put("rest_left", Show(restLeft));

				foreach (var one in cases)
					yield return Cast(p, animator, one, restRight, restLeft, c, fill);
				yield return Walk(p, animator, c, fill);
			}
			finally
			{
				Keys(p, false, false, false, false, Vector3.zero);
				controller.enabled = true;
				Effects(false);
			}
		}

		private static System.Collections.IEnumerator Cast(Player p, Animator animator, Case one,
			Arm restRight, Arm restLeft, TestPilot.Check c, Action fill)
		{
			Equip(0, one.Right);
			Equip(1, one.Left);
			fill();
			// A hurt case starts at 30 per cent of max health, and never below 5, so a heal has
			// something to mend. Full health is restored at the end of the case.
			p.SetHealth(one.Hurt ? Mathf.Max(5f, p.GetMaxHealth() * 0.3f) : p.GetMaxHealth());
			// Forty idle frames let the previous case fade out before the counters are read.
			for (var i = 0; i < 40; i++)
			{
				Keys(p, false, false, false, false, Vector3.zero);
				yield return null;
			}
			// The counters are read after settling, so the differences below belong only to this
			// case.
			var casts = Convert.ToInt32(Prop("Spellcraft", "Casts"));
			var starts = Convert.ToInt32(Prop("SpellAnim", "Starts"));

			var rightHand = one.HoldRight;
			var held = 0f;
			var first = true;
			var shot = false;
			var layer1 = "";
			var layer0 = "";
			var chargeBool = false;
			var tilt = 0f;
			var right = new Arm();
			var left = new Arm();
			while (held < one.Hold)
			{
				// The down flags are set on the first frame only, so the game sees one press and
				// then a steady hold, as with real keys.
				Keys(p, one.HoldRight, one.HoldLeft, first && one.HoldRight, first && one.HoldLeft, Vector3.zero);
				first = false;
				yield return new WaitForEndOfFrame();
				// Held only grows in this loop, so the frames spent on the three shots do not
				// count toward the hold. The key is held that much longer in real time.
				held += Time.deltaTime;
				// everything the stance drives is read while the button is still down
				if (!shot && held >= one.Hold * 0.7f)
				{
					shot = true;
					right = Measure(p, 0);
					left = Measure(p, 1);
					layer1 = StateOf(animator, 1, Layer1);
					layer0 = StateOf(animator, 0, Layer0);
					chargeBool = animator.GetBool("staff_charging");
					tilt = Tilt(p);
					// This hold releases the down flags so the shots add no new press.
					Action hold = () => Keys(p, one.HoldRight, one.HoldLeft, false, false, Vector3.zero);
					yield return Around(p, "spellmotion_" + one.Name + "_side", 90f, 3.6f, c, hold);
					yield return Around(p, "spellmotion_" + one.Name + "_front", 180f, 3.6f, c, hold);
					yield return Eyes(p, "spellmotion_" + one.Name + "_eyes", c, hold);
				}
			}
			c.Put(one.Name + "_right_arm", Show(right));
			c.Put(one.Name + "_left_arm", Show(left));
			c.Put(one.Name + "_layer1", layer1);
			c.Put(one.Name + "_layer0", layer0);
			c.Put(one.Name + "_charge_bool", chargeBool);
			c.Put(one.Name + "_tilt", PilotKit.F(tilt) + " deg, at rest " + PilotKit.F(_restTilt));
			// The lean may exceed the rest lean by less than 15 deg. A negative tilt means the
			// bones were missing, and that fails.
			c.Expect(tilt >= 0f && tilt - _restTilt < 15f, one.Name +
				": the body leans " + PilotKit.F(tilt) + " deg against " + PilotKit.F(_restTilt) + " at rest");
			c.Expect(!chargeBool, one.Name + ": the staff charge bool is set, which bends the body over");

			// a casting hand must be within the bound of the aim, have come in from where it
			// rested, and stand inside a first person view
			var bound = one.Charge ? 60f : 50f;
			if (one.HoldRight)
			{
				c.Expect(right.Angle >= 0f && right.Angle < bound, one.Name +
					": the right arm is " + PilotKit.F(right.Angle) + " deg off the aim, at rest it was " +
					PilotKit.F(restRight.Angle));
				// The casting arm must have swung more than 25 deg closer to the aim than at rest.
				c.Expect(restRight.Angle - right.Angle > 25f, one.Name +
					": the right arm moved only " + PilotKit.F(restRight.Angle - right.Angle) +
					" deg toward the aim");
				c.Expect(Seen(right), one.Name + ": the right hand is out of a first person view, " + Show(right));
			}
			else
			{
				// A hand that does not cast may drift less than 25 deg from its rest angle.
				c.Expect(Mathf.Abs(right.Angle - restRight.Angle) < 25f, one.Name +
					": the right arm moved " + PilotKit.F(Mathf.Abs(right.Angle - restRight.Angle)) +
					" deg though only the left hand casts");
			}
			if (one.HoldLeft)
			{
				c.Expect(left.Angle >= 0f && left.Angle < bound, one.Name +
					": the left arm is " + PilotKit.F(left.Angle) + " deg off the aim, at rest it was " +
					PilotKit.F(restLeft.Angle));
				c.Expect(restLeft.Angle - left.Angle > 25f, one.Name +
					": the left arm moved only " + PilotKit.F(restLeft.Angle - left.Angle) +
					" deg toward the aim");
				c.Expect(Seen(left), one.Name + ": the left hand is out of a first person view, " + Show(left));
			}

			// The upper body. Gathering plays nothing there; a right hand stream plays the staff
			// stream; a cast that takes no staff animation plays nothing.
			if (one.Charge)
				c.Expect(In(layer1, "None"), one.Name + ": the upper body plays " + layer1 +
					" while gathering, it should stand as it is");
			if (rightHand && one.Stream)
				c.Expect(In(layer1, "staff_rapidfire", "staff_rapidfire-loop"), one.Name +
					": the upper body plays " + layer1 + ", not the staff stream");
			// A right-hand charge with a thrust also meets the first check, so during the hold it
			// must play None.
			if (!rightHand || !one.Thrust)
				c.Expect(In(layer1, "None"), one.Name + ": " + layer1 +
					" plays though this cast takes no staff animation");
			// The legs. Holding a cast must keep the body in its movement state.
			c.Expect(In(layer0, "Movement"), one.Name + ": the legs left the movement state for " + layer0);

			// after the release, the upper body is watched for the staff thrust
			Keys(p, false, false, false, false, Vector3.zero);
			var after = 0f;
			var release = "";
			// For 0.35 s after release, the last stream state seen on the upper body is kept as
			// the proof of the thrust.
			while (after < 0.35f)
			{
				Keys(p, false, false, false, false, Vector3.zero);
				yield return new WaitForEndOfFrame();
				after += Time.deltaTime;
				var now = StateOf(animator, 1, Layer1);
				if (In(now, "staff_rapidfire", "staff_rapidfire-loop")) release = now;
			}
			// Only a loosed charge with a thrust gets the extra side shot.
			if (one.Thrust && one.Charge)
				yield return Around(p, "spellmotion_" + one.Name + "_loosed_side", 90f, 3.6f, c,
					() => Keys(p, false, false, false, false, Vector3.zero));
			c.Put(one.Name + "_casts", Convert.ToInt32(Prop("Spellcraft", "Casts")) - casts);
			c.Expect(Convert.ToInt32(Prop("Spellcraft", "Casts")) > casts,
				one.Name + ": the real keys cast nothing");
			c.Put(one.Name + "_staff_starts", Convert.ToInt32(Prop("SpellAnim", "Starts")) - starts);
			// A case with a thrust must raise the staff start count, and a case without one must
			// leave it unchanged.
			if (one.Thrust) c.Expect(Convert.ToInt32(Prop("SpellAnim", "Starts")) > starts,
				one.Name + ": no staff thrust was sent");
			else c.Expect(Convert.ToInt32(Prop("SpellAnim", "Starts")) == starts,
				one.Name + ": a staff thrust was sent for a cast that takes none");
			if (one.Thrust && one.Charge)
			{
				c.Put(one.Name + "_loosed", release.Length > 0 ? release : StateOf(animator, 1, Layer1));
				c.Expect(release.Length > 0, one.Name +
					": the upper body never thrust when the bolt was loosed");
			}

			// both hands come back to where they rested, and the stance ends
			for (var rest = 0f; rest < 1.2f; rest += Time.deltaTime)
			{
				Keys(p, false, false, false, false, Vector3.zero);
				yield return null;
			}
			yield return new WaitForEndOfFrame();
			var after2 = Measure(p, 0);
			var back = Measure(p, 1);
			var rest2 = StateOf(animator, 1, Layer1);
			c.Put(one.Name + "_after", "right " + PilotKit.F(after2.Angle) + ", left " +
				PilotKit.F(back.Angle) + ", upper body " + rest2);
			// The arms count as back within 20 deg of their rest angles.
			c.Expect(Mathf.Abs(after2.Angle - restRight.Angle) < 20f &&
				Mathf.Abs(back.Angle - restLeft.Angle) < 20f, one.Name + ": the arms did not come back, right " +
				PilotKit.F(after2.Angle) + " against " + PilotKit.F(restRight.Angle) + ", left " +
				PilotKit.F(back.Angle) + " against " + PilotKit.F(restLeft.Angle));
			c.Expect(In(rest2, "None"), one.Name + ": the upper body stays in " + rest2 + " after the cast");
			c.Expect(!animator.GetBool("staff_charging"), one.Name +
				": the staff charge bool stays set after the cast");
			p.SetHealth(p.GetMaxHealth());
		}

		// how fast the player walked across a run of fixed length, metres a second
		private static float Speed(Player p, Vector3 from, float seconds)
		{
			var to = p.transform.position;
			from.y = 0f;
			to.y = 0f;
			// Only horizontal distance counts, so a slope does not add speed. The 0.01 s floor
			// keeps an empty run from dividing by zero.
			return Vector3.Distance(from, to) / Mathf.Max(0.01f, seconds);
		}

		// Walking while a stream is held. The speed is read over the same length of run free and
		// casting, on ground cleared of growth, and the legs and upper body are read halfway
		// through the casting run.
		private static System.Collections.IEnumerator Walk(Player p, Animator animator,
			TestPilot.Check c, Action fill)
		{
			Equip(0, "eldtunga");
			Equip(1, "");
			fill();
			// Growth within 18 m is cleared so plants cannot block the walk.
			PilotDev5.ClearGrowth(p.transform.position, 18f);
			// This is the world forward, fed as the move input, not the body's facing.
			var forward = Vector3.forward;
			var warm = 0f;
			// Each run starts after 0.6 s of warm-up, so the speed is measured at a steady pace
			// and not from a standstill.
			while (warm < 0.6f)
			{
				Keys(p, false, false, false, false, forward);
				yield return null;
				warm += Time.deltaTime;
			}
			var start = p.transform.position;
			var walked = 0f;
			while (walked < 1.2f)
			{
				Keys(p, false, false, false, false, forward);
				yield return null;
				walked += Time.deltaTime;
			}
			var free = Speed(p, start, walked);

			// and walked again while the stream is held
			var first = true;
			warm = 0f;
			while (warm < 0.6f)
			{
				// The press lands during the warm-up, so the measured run is all held stream.
				Keys(p, true, false, first, false, forward);
				first = false;
				yield return null;
				warm += Time.deltaTime;
			}
			start = p.transform.position;
			walked = 0f;
			string legs = "";
			string arms = "";
			var shot = false;
			while (walked < 1.2f)
			{
				Keys(p, true, false, false, false, forward);
				yield return null;
				walked += Time.deltaTime;
				// Legs and arms are read once, just past the middle of the casting run.
				if (!shot && walked > 0.6f)
				{
					shot = true;
					legs = StateOf(animator, 0, Layer0);
					arms = StateOf(animator, 1, Layer1);
				}
			}
			var casting = Speed(p, start, walked);
			yield return Around(p, "spellmotion_walk_side", 90f, 4f, c,
				() => Keys(p, true, false, false, false, forward));
			warm = 0f;
			// One idle second lets the stream end before the results are checked.
			while (warm < 1f)
			{
				Keys(p, false, false, false, false, Vector3.zero);
				yield return null;
				warm += Time.deltaTime;
			}
			c.Put("walk_free", PilotKit.F(free) + " m/s");
			c.Put("walk_casting", PilotKit.F(casting) + " m/s");
			c.Put("walk_legs", legs);
			c.Put("walk_arms", arms);
			// a free walk under the floor means the walk did not run, and the speed check proves nothing
			c.Expect(free > 0.8f, "the free walk only covered " + PilotKit.F(free) +
				" m/s, so the speed check proves nothing");
			// Casting must slow the walk to between 35 and 85 per cent of the free speed. For
			// example, a free 2 m/s allows 0.7 to 1.7 m/s.
			c.Expect(casting > free * 0.35f && casting < free * 0.85f, "walking while streaming went " +
				PilotKit.F(casting) + " m/s against a free " + PilotKit.F(free) + " m/s");
			c.Expect(In(legs, "Movement"), "the legs played " + legs + " while walking and casting");
			c.Expect(In(arms, "staff_rapidfire", "staff_rapidfire-loop"),
				"the upper body played " + arms + " while walking and casting");
		}
	}
}
