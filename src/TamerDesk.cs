/*
 * Gives tamed creatures an owner and lets the local player open the tame panel from a character
 * that carries a desk component. The desk replaces that character's hover text and handles use,
 * while the Harmony patches register the steward's RPCs at game start and run its tick on every
 * ZNet update. They also record an owner when a creature is tamed or commanded. Breeding, growing
 * up and hatching are each bracketed by a prefix that keeps the source in a static field and a
 * finalizer that clears it. Any SetLevel or egg ItemDrop.Awake that runs inside one of those calls
 * is treated as the offspring, which receives the owner or the no-breed flag.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
	internal sealed class TamerDesk : MonoBehaviour, Hoverable, Interactable
	{
		private ZNetView _nview;
		private void Awake() => _nview = GetComponent<ZNetView>();

		/// <summary>
		/// True only while the component and its network view exist and the view is valid; the
		/// first test uses Unity's overloaded comparison to catch a destroyed desk.
		/// </summary>
		internal bool Standing => this != null && _nview != null && _nview.IsValid();

		public string GetHoverName() => Localization.instance.Localize(Loc.Token("tamer_name"));

		public string GetHoverText() => !TamerSteward.On
			? GetHoverName() + "\n" + Loc.T("tamer_off")
			: GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] ") + Loc.T("tamer_open");

		public bool Interact(Humanoid user, bool hold, bool alt)
		{
			// Holding the use key does nothing, and a desk without a valid network view refuses
			// use.
			if (hold || _nview == null || !_nview.IsValid()) return false;
			// Other humanoids and remote players get false, so only the local player's own use
			// reaches the panel.
			if (!(user is Player player) || player != Player.m_localPlayer) return false;
			if (!TamerSteward.On)
			{
				player.Message(MessageHud.MessageType.Center, Loc.T("tamer_off"));
				// Returns true so the use counts as handled even though no panel opens.
				return true;
			}
			AdminPanel.OpenTames(this);
			return true;
		}

		public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

		public float GetHoverOffset() => 0f;
	}

	[HarmonyPatch]
	internal static class TamerStewardPatches
	{
		private static Character _mother, _baby;
		private static bool _egg;
		private static EggGrow _hatching;
		private static bool _failed;

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Game), "Start")]
		private static void RegisterRpcs() => TamerSteward.RegisterRpcs();

		[HarmonyPostfix]
		[HarmonyPatch(typeof(ZNet), "Update")]
		private static void ServerTick()
		{
			try { TamerSteward.Tick(); }
			catch (Exception ex)
			{
				// _failed is never reset, so only the first failure is logged; later ones are
				// swallowed while Tick is still called on every update.
				if (!_failed) { _failed = true; Plugin.Log.LogError("The tamer steward's tame count tripped up. The game carries on, and this is only logged once. " + ex); }
			}
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Character), "GetHoverText")]
		private static void HoverText(Character __instance, ref string __result)
		{
			// Only characters carrying a TamerDesk get the desk's text; all others keep the game's
			// result.
			var desk = __instance != null ? __instance.GetComponent<TamerDesk>() : null;
			if (desk != null) __result = desk.GetHoverText();
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Character), "GetHoverName")]
		private static void HoverName(Character __instance, ref string __result)
		{
			var desk = __instance != null ? __instance.GetComponent<TamerDesk>() : null;
			if (desk != null) __result = desk.GetHoverName();
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(MonsterAI), "MakeTame")]
		private static void MadeTame(MonsterAI __instance)
		{
			if (!TamerSteward.On || __instance == null) return;
			try
			{
				// The owner is the player nearest the tame.
				TamerSteward.MakeOwner(AnimalLabels.Zdo(__instance), TamerSteward.Closest(__instance.transform.position));
			}
			catch (Exception ex) { TamerSteward.Warn("A new tame's owner could not be written", ex); }
		}

		// A player who commands a tame becomes its owner.
		[HarmonyPostfix]
		[HarmonyPatch(typeof(Tameable), "RPC_Command")]
		private static void Commanded(Tameable __instance, ZDOID characterID)
		{
			if (!TamerSteward.On || __instance == null || ZNetScene.instance == null) return;
			try
			{
				// A commander who has no loaded instance here yields null, and ownership stays
				// unchanged.
				GameObject characterObject = ZNetScene.instance.FindInstance(characterID);
				var commander = characterObject != null ? characterObject.GetComponent<Player>() : null;
				// Commanding an untamed creature assigns no owner.
				if (commander != null && __instance.IsTamed())
					TamerSteward.MakeOwner(AnimalLabels.Zdo(__instance), commander);
			}
			catch (Exception ex) { TamerSteward.Warn("A tame's owner could not be written", ex); }
		}

		/// <summary>
		/// With both features off the field is set to null, which turns off offspring tracking for
		/// this Procreate call.
		/// </summary>
		[HarmonyPrefix]
		[HarmonyPatch(typeof(Procreation), "Procreate")]
		private static void BeforeBreeding(Procreation __instance)
			=> _mother = (TamerSteward.On || WorkAreas.On) && __instance != null ? __instance.GetComponent<Character>() : null;

		/// <summary>
		/// A finalizer runs even when Procreate throws, so a stale mother can't leak into later
		/// SetLevel or ItemDrop calls.
		/// </summary>
		[HarmonyFinalizer]
		[HarmonyPatch(typeof(Procreation), "Procreate")]
		private static void AfterBreeding() => _mother = null;

		[HarmonyPrefix]
		[HarmonyPatch(typeof(Growup), "GrowUpdate")]
		private static void BeforeGrowing(Growup __instance)
			=> _baby = (TamerSteward.On || WorkAreas.On) && __instance != null ? __instance.GetComponent<Character>() : null;

		[HarmonyFinalizer]
		[HarmonyPatch(typeof(Growup), "GrowUpdate")]
		private static void AfterGrowing() => _baby = null;

		[HarmonyPrefix]
		[HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
		private static void BeforeHatch(EggGrow __instance) { _egg = TamerSteward.On; _hatching = _egg ? __instance : null; }

		[HarmonyFinalizer]
		[HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
		private static void AfterHatch() { _egg = false; _hatching = null; }

		[HarmonyPostfix]
		[HarmonyPatch(typeof(ItemDrop), "Awake")]
		private static void Laid(ItemDrop __instance)
		{
			// `is null` catches a field that was never set, while `== null` also drops a mother
			// destroyed in the meantime; only items carrying EggGrow count as eggs.
			if (_mother is null || __instance == null || _mother == null
				|| __instance.GetComponent<EggGrow>() == null) return;
			try
			{
				// An egg laid by a tame kept from breeding is kept from breeding too.
				ZDO parentZdo = AnimalLabels.Zdo(_mother);
				ZDO eggZdo = AnimalLabels.Zdo(__instance);
				// The flag is written only by the egg ZDO's owner, and only when the mother has it
				// set.
				if (parentZdo == null || eggZdo == null || !eggZdo.IsOwner() || !parentZdo.GetBool("MP_TameNoBreed", false)) return;
				eggZdo.Set("MP_TameNoBreed", true);
			}
			catch (Exception ex) { TamerSteward.Warn("An egg's breeding choice could not be written", ex); }
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(Character), "SetLevel")]
		private static void Leveled(Character __instance)
		{
			// Outside the three bracketed calls every field is empty, so SetLevel passes straight
			// through.
			if (__instance == null || (_mother == null && _baby == null && !_egg)) return;
			try
			{
				// The mother's own SetLevel is skipped. The first other character that is leveled
				// is taken as the offspring, and clearing the field limits this to one handover
				// per Procreate.
				if (_mother != null && __instance != _mother)
				{
					Character parent = _mother; _mother = null;
					TamerSteward.PassOwner(AnimalLabels.Zdo(parent), AnimalLabels.Zdo(__instance), true);
				}
				if (_baby != null && __instance != _baby)
				{
					Character baby = _baby; _baby = null;
					TamerSteward.PassOwner(AnimalLabels.Zdo(baby), AnimalLabels.Zdo(__instance), true);
				}
				if (_egg)
				{
					_egg = false;
					EggGrow egg = _hatching; _hatching = null;
					ZDO zdo = AnimalLabels.Zdo(__instance);
					// The hatchling first gets the nearest player as owner; then, if the egg is
					// still known, PassOwner is called from the egg's ZDO.
					TamerSteward.MakeOwner(zdo, TamerSteward.Closest(__instance.transform.position));
					if (egg != null)
						TamerSteward.PassOwner(AnimalLabels.Zdo(egg), zdo, true);
				}
			}
			catch (Exception ex) { TamerSteward.Warn("A young tame's owner could not be written", ex); }
		}
	}
}
