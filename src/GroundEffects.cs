using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content
{
	// The ground underfoot: roads, dirt, stone and snow, and what walking on wood and stone does to
	// you, scaled by one strength setting (zero turns it off).
	[HarmonyPatch]
	internal static class GroundEffects
	{
		// The kinds of ground told apart underfoot.
		internal enum Ground
		{
			None = 0, Generic, Paved, Dirt, Cultivated, Grass, Snow, DeepSnow, Mud, Ash, Wood,
			Stone, Metal, Ice
		}

		/// <summary>
		/// Zero or below turns every ground effect off; Scale clamps the value used to the range
		/// zero to three.
		/// </summary>
		internal static Synced<float> Strength;

		/// <summary>
		/// A null setting counts as off, so nothing is read before the setting exists.
		/// </summary>
		internal static bool On => Strength != null && Strength.Value > 0f;

		/// <summary>When the ground is next read again (at most every quarter second unless the player moved).</summary>
		private static float _next;
		private static Vector3 _lastPos;
		private static Ground _ground = Ground.None;
		private static UITooltip _weightTip;
		private static string _weightTipText;

		private static float Scale
		{
			get
			{
				if (Strength == null)
					return 0f;
				return Mathf.Clamp(Strength.Value, 0f, 3f);
			}
		}

		// Base(ground) is the effect at a strength of one; the strength is applied after it.
		private static Effect Base(Ground ground)
		{
			switch (ground)
			{
				// The fields are speed, jump, regen, drain, carry and cart; speed, jump, regen,
				// drain and cart are fractions (0.10 is ten percent), carry is in weight units
				// added to the limit.
				case Ground.Paved: return new Effect(0.10f, 0f, 0.10f, -0.20f, 25f, -0.20f);
				case Ground.Dirt: return new Effect(0.05f, 0f, 0.05f, -0.10f, 15f, -0.10f);
				case Ground.Stone: return new Effect(0.06f, 0f, 0.05f, -0.10f, 0f, -0.10f);
				case Ground.Wood: return new Effect(0.03f, 0.05f, 0f, -0.05f, 0f, -0.05f);
				case Ground.Metal: return new Effect(0.05f, 0f, 0f, -0.05f, 0f, -0.05f);
				case Ground.Cultivated: return new Effect(-0.05f, -0.05f, 0f, 0.10f, 0f, 0.10f);
				case Ground.Grass: return new Effect(0f, 0f, 0.10f, 0f, 0f, 0f);
				case Ground.Snow: return new Effect(-0.08f, -0.10f, -0.05f, 0.15f, -10f, 0.10f);
				case Ground.DeepSnow: return new Effect(-0.15f, -0.25f, -0.10f, 0.30f, -25f, 0.30f);
				case Ground.Mud: return new Effect(-0.12f, -0.20f, 0f, 0.20f, -25f, 0.25f);
				case Ground.Ash: return new Effect(-0.05f, 0f, -0.10f, 0.10f, 0f, 0.05f);
				case Ground.Ice: return new Effect(0.06f, -0.10f, 0f, -0.05f, 0f, -0.10f);
				// Generic and None give an all-zero effect, so the game's own values stand.
				default: return default;
			}
		}

		// The ground under the local player, read again at most every quarter second unless the
		// player has moved.
		internal static Ground Current
		{
			get
			{
				if (!On)
					return Ground.None;

				var player = Player.m_localPlayer;
				if (player == null)
					return Ground.None;

				var position = player.transform.position;
				// The cached ground stands only while the player has moved less than half a metre
				// (0.25 is the squared distance) and the quarter second has not run out.
				if (Time.time < _next && (position - _lastPos).sqrMagnitude < 0.25f)
					return _ground;

				_next = Time.time + 0.25f;
				_lastPos = position;

				try
				{
					// A failure in reading falls back to no ground, so no effect applies rather
					// than a stale one.
					_ground = Under(player);
				}
				catch (Exception exception)
				{
					_ground = Ground.None;
					Plugin.Detail("Ground effects: could not read the ground (" + exception.Message + ").");
				}

				return _ground;
			}
		}

		/// <param name="player">who is standing</param>
		private static Ground Under(Player player)
		{
			// In water and in liquids such as tar there is no ground underfoot.
			if (player.InWater() || player.InLiquid())
				return Ground.None;

			// With no collider the cached _ground is returned unchanged, so the effect carries
			// across small gaps and edges.
			var collider = player.GetLastGroundCollider();
			if (collider == null)
				return _ground; // between one bit of floor and the next: keep the last of it

			var terrain = collider.GetComponent<Heightmap>();
			if (terrain != null)
			{
				return Weathered(OnTerrain(terrain, player.transform.position, player.GetLastGroundNormal()),
					terrain, player.transform.position);
			}

			var footstep = collider.GetComponent<FootStepCollider>();
			if (footstep != null)
				return FromMaterial(footstep.m_material)
					;

			// The layer index is looked up once and kept; -1 marks it as not yet looked up.
			if (_pieceLayer < 0)
				_pieceLayer = LayerMask.NameToLayer("piece");

			if (collider.gameObject.layer != _pieceLayer)
				return Ground.Generic ;

			// A build piece: what it is made of is carried by its WearNTear.
			var wear = collider.GetComponentInParent<WearNTear>();
			if (wear == null)
				return Ground.Generic ;

			switch (wear.m_materialType)
			{
				case WearNTear.MaterialType.Wood:
				case WearNTear.MaterialType.HardWood: return Ground.Wood ;
				case WearNTear.MaterialType.Stone:
				case WearNTear.MaterialType.Marble:
				case WearNTear.MaterialType.Ash:
				case WearNTear.MaterialType.Ancient: return Ground.Stone;
				case WearNTear.MaterialType.Iron: return Ground.Metal ;
				case WearNTear.MaterialType.Ice: return Ground.Ice ;
				default: return Ground.Generic ;
			}
		}

		/// <summary>
		/// On terrain: painted paving, tilled soil and dirt first (in the Deep North only paving
		/// counts), otherwise the ground material the footsteps use.
		/// </summary>
		private static Ground OnTerrain(Heightmap heightmap, Vector3 position, Vector3 normal)
		{
			var biome = heightmap.GetBiome(position);
			Color paint = heightmap.GetPaintMask(position);

			// In the Deep North only blue paint counts, and only where red is low, so red paint
			// there is never read as dirt.
			if (biome == Heightmap.Biome.DeepNorth)
			{
				if (paint.b > 0.5f && paint.r < 0.5f)
					return Ground.Paved;
			}
			else
			{
				// Paving wins over tilled soil, and tilled soil over dirt, where more than one
				// paint channel is strong.
				if (paint.b > 0.5f)
					return Ground.Paved;
				if (paint.g > 0.5f)
					return Ground.Cultivated;
				if (paint.r > 0.5f)
					return Ground.Dirt;
			}

			return FromMaterial(heightmap.GetGroundMaterial(normal, position));
		}

		private static Ground FromMaterial(FootStep.GroundMaterial material)
		{
			switch (material)
			{
				case FootStep.GroundMaterial.Snow:
				case FootStep.GroundMaterial.SnowLight: return Ground.Snow;
				case FootStep.GroundMaterial.SnowHeavy: return Ground.DeepSnow;
				case FootStep.GroundMaterial.Tar:
				case FootStep.GroundMaterial.Mud: return Ground.Mud;
				case FootStep.GroundMaterial.Grass: return Ground.Grass;
				case FootStep.GroundMaterial.Ashlands:
				case FootStep.GroundMaterial.Lava: return Ground.Ash;
				case FootStep.GroundMaterial.Wood: return Ground.Wood;
				case FootStep.GroundMaterial.Stone: return Ground.Stone;
				case FootStep.GroundMaterial.Metal: return Ground.Metal;
				case FootStep.GroundMaterial.IceSolid: return Ground.Ice;
				default: return Ground.Generic ;
			}
		}

		/// <summary>
		/// And the weather, only in the meadows, the black forest, the plains and the mistlands:
		/// meadow and forest grass is snow in winter, and dirt and tilled soil are mud while it is wet.
		/// </summary>
		private static Ground Weathered(Ground ground, Heightmap heightmap, Vector3 position)
		{
			var biome = heightmap.GetBiome(position);
			// Outside these four biomes the ground is returned as it was read.
			if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest &&
				biome != Heightmap.Biome.Plains && biome != Heightmap.Biome.Mistlands)
				return ground;

			if (ground == Ground.Grass &&
				(biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest) &&
				Seasons.Is(Seasons.Weather, Seasons.Season.Winter))
			{
				return Ground.Snow;
			}

			// Wet weather turns dirt and tilled soil to mud in all four biomes, not only in the
			// meadows and the forest.
			if ((ground == Ground.Dirt || ground == Ground.Cultivated) && EnvMan.IsWet())
				return Ground.Mud;

			return ground;
		}

		/// <summary>What has to be added for the ground being stood on, at this size.</summary>
		private static Effect Now()
		{
			var ground = Current;
			if (ground == Ground.None)
				return default;

			var result = Base(ground);
			var scale = Scale;
			// Carry is scaled as well: paving at strength two adds 50 to the carry limit.
			result.Speed *= scale;
			result.Jump *= scale;
			result.Regen *= scale;
			result.Drain *= scale;
			result.Carry *= scale;
			return result;
		}

		/// <summary>
		/// The factor on walking speed for the ground underfoot, never below 0.2.
		/// </summary>
		internal static float SpeedFactor()
		{
			if (!On)
				return 1f;

			// With the speed floor, deep snow (-0.15) at strength three gives 1 - 0.45 = 0.55, and
			// mud at strength three gives 0.64.
			return Mathf.Max(0.2f, 1f + Now().Speed);
		}

		/// <summary>
		/// Only the local player's status effects are changed.
		/// </summary>
		private static bool Mine(SEMan seman)
		{
			if (!On || seman == null || SemanOwner == null)
				return false;

			// A null accessor is handled above, so a missing field leaves status effects
			// unchanged.
			var character = SemanOwner(seman);
			return character != null && character == Player.m_localPlayer;
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectJumpMods))]
		private static void GroundJump(SEMan __instance, ref Vector3 jump)
		{
			// Never below a fifth of the jump.
			if (Mine(__instance))
				jump *= Mathf.Max(0.2f, 1f + Now().Jump);
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
		private static void GroundRegen(SEMan __instance, ref float staminaMultiplier)
		{
			if (Mine(__instance))
				staminaMultiplier *= Mathf.Max(0.2f, 1f + Now().Regen);
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
		private static void GroundDrain(SEMan __instance, ref float drain)
		{
			if (Mine(__instance))
				drain *= Mathf.Max(0.2f, 1f + Now().Drain);
		}

		/// <summary>
		/// Marks the time the game's auto pickup runs.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Player), "AutoPickup")]
		private static void GatheringStarts()
		{
			// Without this flag a carry bonus would let auto pickup take in more than the player
			// could otherwise hold.
			_gathering = true;
		}

		/// <summary>
		/// A finalizer runs even when AutoPickup throws, so the flag never stays set.
		/// </summary>
		[HarmonyFinalizer]
		[HarmonyPatch(typeof(Player), "AutoPickup")]
		private static void GatheringEnds()
		{
			_gathering = false;
		}

		/// <summary>
		/// True while the game's auto pickup runs.
		/// </summary>
		private static bool _gathering ;

		/// <summary>
		/// Adds what the ground does to the local player's carry limit, never below zero.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
		private static void GroundCarry(Player __instance, ref float __result)
		{
			if (!On || __instance == null || __instance != Player.m_localPlayer)
				return;

			// While picking up, a bonus is left out and only a penalty applies.
			float delta = Now().Carry;
			// A penalty still applies while picking up, so the limit used can only be lower.
			if (_gathering && delta > 0f)
				return;

			// Carry is an added amount, not a factor: mud at strength one takes 25 off, so a limit
			// of 300 becomes 275.
			__result = Mathf.Max(0f, __result + delta);
		}

		/// <summary>
		/// A cart's weight goes with the ground under it, never below three tenths of it.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Vagon), "SetMass")]
		private static void GroundUnderCart(Vagon __instance, ref float mass)
		{
			if (!On || __instance == null)
				return;

			try
			{
				var position = __instance.transform.position;
				var terrain = Heightmap.FindHeightmap(position);
				if (terrain == null)
					return;

				// The cart's own ground is read with an upward normal, not the player's, and build
				// pieces under it are not looked at.
				var ground = Weathered(OnTerrain(terrain, position, Vector3.up), terrain, position);
				// Paving at strength one gives 1 - 0.20 = 0.8 of the mass; deep snow at strength
				// three gives 1.9.
				mass *= Mathf.Max(0.3f, 1f + Base(ground).Cart * Scale);
			}
			catch (Exception exception)
			{
				Plugin.Detail("Ground effects: the cart kept its weight (" + exception.Message + ").");
			}
		}

		/// <summary>
		/// A tooltip on the inventory's carry weight text that tells what the ground adds or takes.
		/// The tooltip prefab is borrowed from the one on the inventory grid's element.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(InventoryGui), "UpdateInventoryWeight")]
		private static void ExplainCarryWeight(InventoryGui __instance, Player player)
		{
			if (!On || __instance == null || player == null || __instance.m_weight == null)
				return;

			try
			{
				if (_weightTip == null)
				{
					// When no tooltip prefab is found nothing is set up, and it is tried again on
					// the next update.
					var prefab = __instance.m_playerGrid != null
						? __instance.m_playerGrid.m_elementPrefab : null;
					var source = prefab != null ? prefab.GetComponentInChildren<UITooltip>(true) : null;
					if (source == null || source.m_tooltipPrefab == null)
						return;

					var gameObject = __instance.m_weight.gameObject;
					_weightTip = gameObject.GetComponent<UITooltip>() ?? gameObject.AddComponent<UITooltip>();
					_weightTip.m_tooltipPrefab = source.m_tooltipPrefab;
					// Without raycast target on the text the tooltip would never get pointer
					// events.
					__instance.m_weight.raycastTarget = true;
					_weightTipText = null;
				}

				var words = CarryLines(player);
				// Set is only called when the text changes, not on every update.
				if (words != _weightTipText)
				{
					_weightTipText = words;
					_weightTip.Set(Loc.T("ground_carry_title"), words);
				}
			}
			catch (Exception exception)
			{
				Plugin.Detail("Ground effects: the carry weight tooltip could not be set (" + exception.Message + ").");
			}
		}

		/// <summary>
		/// The total carry weight, and under it what the ground adds or takes (or that it does nothing).
		/// </summary>
		internal static string CarryLines(Player player)
		{
			string total = Loc.T("ground_carry_total", Mathf.RoundToInt(player.GetMaxCarryWeight()));

			var ground = Current;
			// Below half a unit the change rounds to zero, so it is shown as no effect.
			float factor = ground == Ground.None ? 0f : Now().Carry;
			if (Mathf.Abs(factor) < 0.5f)
				return total + "\n" + Loc.T("ground_carry_none");

			// The key is the ground name in lower case, for example ground_name_deepsnow.
			string name = Loc.T("ground_name_" + ground.ToString().ToLowerInvariant());
			return total + "\n" + Loc.T(factor > 0f ? "ground_carry_more" : "ground_carry_less",
				Mathf.RoundToInt(Mathf.Abs(factor)), name);
		}

		private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
			SafeAccess.FieldRef<SEMan, Character>("m_character");
		private static int _pieceLayer = -1;

		// Walking speed, jump, stamina regeneration, run drain, carry weight and cart weight.
		private struct Effect
		{
			public float Speed;
			public float Jump;
			public float Regen;
			public float Drain;
			public float Carry;
			public float Cart;

			public Effect(float speed, float jump, float regen, float drain, float carry, float cart)
			{
				Speed = speed;
				Jump = jump;
				Regen = regen;
				Drain = drain;
				Carry = carry;
				Cart = cart;
			}
		}
	}
}
