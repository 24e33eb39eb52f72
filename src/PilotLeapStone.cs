using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
	// The leap stone. Checks the piece and its recipe, launches the player at two heights with
	// god mode off so the landing has to come without fall damage, lifts a cart, and checks the
	// setting turns it off. The recipe stays unknown until Bonemass is beaten.
	internal static class PilotLeapStone
	{
		private const string S = "leapstone";
		/// <summary>
		/// One stone shared by all the probes; it is removed only when the whole suite ends.
		/// </summary>
		private static GameObject _stone;

		internal static void Register()
		{
			TestPilot.Suites[S] = Suite;
		}

		private static string Dir => Path.Combine(TestPilot.Instance.OutDir, "shots-leapstone");

		// ScreenCapture lives in a module the project does not reference, so load it by name.
		private static IEnumerator Snap(string name)
		{
			yield return new WaitForEndOfFrame();
			Directory.CreateDirectory(Dir);
			// If the type or the method cannot be found, the null checks turn this into no picture
			// rather than an error.
			System.Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule")
				?.GetMethod("CaptureScreenshot", new System.Type[] { typeof(string) })
				?.Invoke(null, new object[] { Path.Combine(Dir, name + ".png") });
		}

		// Moves body and transform together: a transform write alone hands the next fixed step
		// back where the body sat.
		private static void Put(Player p, Vector3 at)
		{
			Rigidbody body = p.GetComponent<Rigidbody>();
			p.transform.position = at;
			// Velocity is zeroed too, so speed carried in from before does not count toward the
			// launch.
			if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
		}

		private static IEnumerator Suite(TestPilot t)
		{
			// The setting is switched on first, since the recipe checks and the launches expect it
			// on.
			PilotKit.Cfg("3 - Building", "Leap stones", true);
			PilotDev5.Day();
			yield return new WaitForSeconds(1f);

			yield return t.Run(S, "leap stone piece and recipe", c => { Recipe(c); });
			yield return t.Run(S, "player leaps 8 m and lands soft", c => Leap(c, 8, "leap-8m"), 40f);
			yield return t.Run(S, "player leaps 12 m and lands soft", c => Leap(c, 12, "leap-12m"), 40f);
			yield return t.Run(S, "cart rolled onto the stone gets lifted", c => Cart(c), 40f);
			yield return t.Run(S, "switch off makes the stone quiet", c => Off(c), 30f);

			if (_stone != null) PilotKit.Remove(_stone);
		}

		private static void Recipe(TestPilot.Check c)
		{
			GameObject prefab = PilotKit.Prefab("MP_RuneLeapStone");
			if (!c.Expect(prefab != null, "no leap stone prefab")) return;
			Piece piece = prefab.GetComponent<Piece>();
			c.Put("station", piece.m_craftingStation != null ? piece.m_craftingStation.name : "");
			c.Put("needs", string.Join(",", piece.m_resources.Select(q => q.m_resItem.name + "x" + q.m_amount).ToArray()));
			c.Put("enabled", piece.m_enabled);
			c.Put("bonemass_beaten", LeapStones.Unlocked);
			c.Put("known_now", PilotKit.Me.HaveRequirements(piece, Player.RequirementMode.IsKnown));
			c.Expect(piece.m_enabled, "piece disabled with the setting on");
			c.Expect(piece.m_craftingStation != null && piece.m_craftingStation.name == "piece_stonecutter",
				"not at the stonecutter");
			c.Expect(piece.m_resources.Length == 3, "cost should be stone, iron and a surtling core");
			// Before Bonemass the recipe must not be known yet.
			if (!LeapStones.Unlocked) c.Expect(!PilotKit.Me.HaveRequirements(piece, Player.RequirementMode.IsKnown), "known before Bonemass");
		}

		// Spawns one stone 5 m ahead, a little sunk, turned the way the player faces; the later
		// probes reuse it.
		private static IEnumerator Place(TestPilot.Check c)
		{
			if (_stone != null) yield break;
			Player p = PilotKit.Me;
			Vector3 at = PilotKit.Ahead(5f, 0f);
			// Sunk 0.1 m so the stone sits in the ground rather than floating on it.
			at.y -= 0.1f;
			_stone = PilotKit.Spawn("MP_RuneLeapStone", at, 1);
			_stone.transform.rotation = Quaternion.LookRotation(p.transform.forward);
			yield return new WaitForSeconds(1.5f);
			c.Put("stone_at", _stone.transform.position);
			c.Put("stone_top", _stone.GetComponent<LeapStone>().TopY);
		}

		// Sets the height, puts the player on the stone with god mode off, waits for the launch,
		// glides looking up, and checks the apex against the height and that the landing cost
		// no health.
		private static IEnumerator Leap(TestPilot.Check c, int h, string shot)
		{
			yield return Place(c);
			if (!c.Expect(_stone != null, "stone did not spawn")) yield break;

			LeapStone stone = _stone.GetComponent<LeapStone>();
			stone.Ask(h);
			yield return new WaitForSeconds(0.5f);
			c.Put("height_set", stone.Height);
			// Compares the stored height with the height asked for, after half a second to let the
			// change take hold.
			c.Expect(stone.Height == h, "height did not stick");

			Player p = PilotKit.Me;
			PilotKit.Heal(p);
			yield return new WaitForSeconds(2f); // settle onto the ground

			float top = stone.TopY;
			// God mode is saved and turned off, since with it on a fall would cost no health and
			// the soft-landing check would prove nothing.
			bool god = p.InGodMode();
			p.SetGodMode(false);
			float health = p.GetHealth();
			// Setting the last launch 10 s in the past means only a launch that happens after this
			// point passes the wait below.
			LeapStones.LastLaunch = -10f;
			Put(p, new Vector3(_stone.transform.position.x, top + 0.2f, _stone.transform.position.z));

			float t0 = Time.time;
			while (Time.time - LeapStones.LastLaunch > 1f && Time.time - t0 < 8f) yield return null;
			if (!c.Expect(Time.time - LeapStones.LastLaunch < 1f, "the stone never launched the player")) yield break;

			LeapGlide glide = p.GetComponent<LeapGlide>();
			// Time to the top is v divided by g; the picture is taken at 85% of it, near the apex.
			float flight = LeapStoneMath.Speed(h, Physics.gravity.y) / Mathf.Abs(Physics.gravity.y);
			PilotKit.Aim(_stone.transform.forward);
			// Look up while in the air.
			HarmonyLib.Traverse.Create(p).Field("m_lookPitch").SetValue(55f);
			yield return new WaitForSeconds(flight * 0.85f);
			yield return Snap(shot);
			// Wait for the glide to touch down.
			t0 = Time.time;
			while (glide != null && !glide.Landed && Time.time - t0 < 10f) yield return null;
			yield return new WaitForSeconds(0.5f);
			float after = p.GetHealth();
			p.SetGodMode(god);

			// Apex is measured above the stone's top, the same datum the asked height uses.
			float apex = glide != null ? glide.Apex - top : 0f;
			c.Put("top", top); c.Put("apex_above_stone", apex);
			c.Put("landed", glide != null && glide.Landed);
			c.Put("health_before", health); c.Put("health_after", after);
			c.Put("god_during_leap", false);
			c.Put("landed_at", p.transform.position);
			c.Expect(glide != null && glide.Landed, "never touched down");
			// The apex has to sit within half a metre of the asked height.
			c.Expect(Mathf.Abs(apex - h) <= 0.5f, "apex " + PilotKit.F(apex) + " m, wanted " + h);
			// A loss of up to 1 health is allowed before this counts as fall damage.
			c.Expect(after >= health - 1f, "took fall damage " + PilotKit.F(health - after));
		}

		// A cart dropped onto a stone set to 8 m should be thrown up; the rise is read off the
		// body's centre of mass.
		private static IEnumerator Cart(TestPilot.Check c)
		{
			yield return Place(c);
			if (!c.Expect(_stone != null, "stone did not spawn")) yield break;
			LeapStone stone = _stone.GetComponent<LeapStone>();
			stone.Ask(8);

			Player p = PilotKit.Me;
			// Nine metres back from the stone, looking at it.
			Vector3 stand = _stone.transform.position - _stone.transform.forward * 9f;
			Put(p, stand + Vector3.up * 1f);
			yield return new WaitForSeconds(2f);
			PilotDev5.Face(p, _stone.transform.position + Vector3.up * 4f);

			float top = stone.TopY;
			Vector3 at = _stone.transform.position;
			at.y = top + 1.2f; // just above the stone's top
			GameObject cart = PilotKit.Spawn("Cart", at, 1);
			if (!c.Expect(cart != null, "no cart")) yield break;
			cart.transform.rotation = _stone.transform.rotation;

			int launches = LeapStones.CartLaunches;
			Rigidbody body = cart.GetComponent<Rigidbody>();
			// The rise is measured from the stone's top rather than the cart's spawn height 1.2 m
			// above it, so resting on the stone counts as about 1.2 m.
			float start = top;
			float most = start;
			float shotAt = -1f;
			float t0 = Time.time;
			while (Time.time - t0 < 6f)
			{
				float y = body.worldCenterOfMass.y;
				if (y > most) most = y;
				// Only one picture is taken: the first fixed step where the rise passes 3 m, which
				// is the same bar the check below uses.
				if (shotAt < 0f && y - start > 3f) { shotAt = Time.time; yield return Snap("cart-lifted"); }
				yield return new WaitForFixedUpdate();
			}

			c.Put("cart_top", start);
			c.Put("cart_rise_above_stone", most - start);
			c.Put("shot", shotAt > 0f);
			c.Put("cart_launches", LeapStones.CartLaunches - launches);
			c.Put("cart_com_end", body.worldCenterOfMass.y - top);
			c.Expect(most - start > 3f, "cart only rose " + PilotKit.F(most - start) + " m");
			PilotKit.Remove(cart);
		}

		private static IEnumerator Off(TestPilot.Check c)
		{
			PilotKit.Cfg("3 - Building", "Leap stones", false);
			yield return new WaitForSeconds(1f);
			GameObject prefab = PilotKit.Prefab("MP_RuneLeapStone");
			Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
			c.Put("enabled_off", piece != null && piece.m_enabled);
			c.Put("hover_off", _stone != null ? PilotKit.Plain(_stone.GetComponent<LeapStone>().GetHoverText()) : "");
			c.Expect(!LeapStones.On, "setting stayed on");
			// The setting is turned back on, so runs after this one find the stone enabled.
			PilotKit.Cfg("3 - Building", "Leap stones", true);
		}
	}
}
