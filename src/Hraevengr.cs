using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
	/// <summary>
	/// Hraevengr, the raven-warlock of the deep cold.
	///
	/// He is built on Valheim's own Charred Mage, so his structure, animations and ragdoll come out of the game rather than being imported.
	///
	/// The skin is the bundled body: the Charred's own renderers are hidden, its glows put out, and the bundle's body is placed where the Charred's sat.
	///
	/// He carries his own glaive blows, copies of the Charred's greatsword swing and thrust, and a frost bolt that is frost with a spirit tail where the Charred's is fire.
	/// </summary>
	internal static class Hraevengr
	{
		// Names the game knows.
		internal const string PrefabName = "MP_Hraevengr";
		internal const string BodyName = "HraevengrBody";
		internal const string RagdollName = "MP_Hraevengr_ragdoll";

		// The key that unlocks this boss.
		internal const string Unlock = "defeated_dragon";

		// His strikes, each its own copy, named for what each one is.
		internal const string SwingName = "MP_Hraevengr_Swing";
		/// <summary>
		/// These three names are also the keys that ShareOf, Bite and Reach switch on, so renaming
		/// one changes which share, damage and reach that strike gets.
		/// </summary>
		internal const string ThrustName = "MP_Hraevengr_Thrust";
		internal const string BoltName = "MP_Hraevengr_Bolt";

		// Each strike's share of his damage.
		internal const float SwingShare = 1f;
		/// <summary>
		/// Shares multiply Hit: with the default 110 damage, the thrust's share of 1.1 gives 121.
		/// </summary>
		internal const float ThrustShare = 1.1f;
		internal const float BoltShare = 0.8f;
		/// <summary>
		/// Applies only to the frosted melee blows in Bite. The bolt's frost comes from BoltShare.
		/// </summary>
		internal const float FrostShare = 0.35f;

		// The body's bundle and asset.
		private const string BundleName = "cysara_hraevengr.bundle";
		private const string BundleAsset = "MP_Hraevengr";
		// The Charred Mage: a warlock is the right base for him, and he is already in every world.
		private const string BaseCreature = "Charred_Mage";
		// The ice bolt his frost bolt fires.
		private const string BoltProjectile = "DvergerStaffIce_projectile";
		// His run speed at least.
		private const float RunSpeed = 6.5f;

		// The body he falls as when the Charred carries no ragdoll of its own.
		private const string BorrowedRagdoll = "Charred_Melee_Ragdoll";

		// Seconds the body lies before it is removed.
		internal const float CorpseLasts = 12f;

		// Settings, steerable from the config.
		internal static Synced<bool> Enabled;
		internal static Synced<float> Health;
		internal static Synced<float> Damage;
		internal static Synced<float> Size;
		internal static Synced<string> WeakTo;
		internal static Synced<string> Resists;
		internal static Synced<float> Arrive;

		// The creature is built once.
		private static bool _made;

		internal static bool On
		{
			// Off while the settings are not yet bound, even when Bosses.Everyone is set.
			get { return Enabled != null && (Enabled.Value || Bosses.Everyone); }
		}

		private static float Hp
		{
			// Outside the range it is pinned to 10 or 200000. Before the config is bound it falls
			// back to 15000.
			get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 15000f; }
		}

		internal static float Hit
		{
			// Pinned to 1 through 2000, with 110 before the config is bound.
			get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 110f; }
		}

		private static float Scale
		{
			// Pinned to 0.5 through 3, with 1.5 before the config is bound. Reach reads this value
			// as well.
			get { return Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.5f; }
		}

		internal static string Soft
		{
			get { return WeakTo != null ? WeakTo.Value : "Spirit"; }
		}

		internal static string Hard
		{
			get { return Resists != null ? Resists.Value : "Frost"; }
		}

		internal static float BodyScale
		{
			get { return Scale; }
		}

		internal static float ArriveFrom
		{
			// Pinned to 0 through 90, with 20 before the config is bound.
			get { return Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 20f; }
		}

		// The bundle's name.
		internal static string BundleFile
		{
			get { return BundleName; }
		}

		internal static GameObject Model()
		{
			return Bundles.Prefab(BundleName, BundleAsset);
		}

		// Any named part of the bundle, for the parts that are not the body.
		internal static GameObject Asset(string name)
		{
			return Bundles.Prefab(BundleName, name);
		}

		// The bundle's feather texture, or null when the bundle has none.
		internal static Texture2D Feather()
		{
			AssetBundle bundle = Bundles.Open(BundleName);
			if (bundle == (AssetBundle)null) return null;
			try
			{
				return bundle.LoadAsset<Texture2D>("MP_Hraevengr_Feather");
			}
			catch (Exception)
			{
				return null;
			}
		}

		// Builds the boss from the Charred Mage and registers him. Runs once.
		internal static void Register()
		{
			// _made is set only after the creature manager accepts him, so an earlier failure
			// leaves Register free to run again.
			if (_made || Enabled == null) return;
			GameObject body = Bundles.Prefab(BundleName, BundleAsset);
			if (body == (GameObject)null) { Plugin.Log.LogWarning("Hraevengr has no model in this build, so the boss is unavailable. Everything else is unaffected."); return; }
			// The bundle body is checked before cloning, so a build without the model creates no
			// clone at all.
			GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
			if (made == (GameObject)null) { Plugin.Log.LogWarning("Could not clone " + BaseCreature + ", so Hraevengr is unavailable. Everything else is unaffected."); return; }
			// The Charred's own renderers are hidden and its glows put out.
			int hidden = Hide(made);
			int dimmed = Dim(made);
			// The bundle becomes his body.
			GameObject bodyCopy = UnityEngine.Object.Instantiate(body, made.transform);
			bodyCopy.name = BodyName;
			// Sat where the Charred's body sat, and the clone scaled rather than the bundle.
			bodyCopy.transform.localPosition = Vector3.zero;
			bodyCopy.transform.localRotation = Quaternion.identity;
			bodyCopy.transform.localScale = Vector3.one;
			// Only the root is scaled, and the body copy at unit scale grows with it. A Size of
			// 1.5 makes the whole frame 1.5 times the Charred's.
			made.transform.localScale = Vector3.one * Scale;
			Character boss = made.GetComponent<Character>();
			if (boss != null)
			{
				boss.m_name = Loc.Token("hraevengr_name");
				boss.m_health = Hp;
				boss.m_faction = Character.Faction.Boss;
				boss.m_boss = true;
				boss.m_defeatSetGlobalKey = "";
				// At least his own run speed.
				boss.m_runSpeed = Mathf.Max(boss.m_runSpeed, RunSpeed);
				// A factor of zero adds nothing toward a stagger from the damage he takes.
				boss.m_staggerDamageFactor = 0f;
				// A fresh set replaces all of the Charred's modifiers. The settings' weakness and
				// resistance are laid over it by BossWeakness further down, which has to stay
				// after this.
				HitData.DamageModifiers mods = new HitData.DamageModifiers();
				mods.m_chop = HitData.DamageModifier.Ignore;
				mods.m_pickaxe = HitData.DamageModifier.Ignore;
				boss.m_damageModifiers = mods;
				BossScaling.Follow(boss, "Dragon", 4);
				BossFooting.Hold(made, "Dragon", 500f);
			}
			if (Asset("MP_HraevengrWingL") == (GameObject)null || Asset("MP_HraevengrWingR") == (GameObject)null)
				Plugin.Log.LogWarning("Hraevengr's bundle is missing a wing, so he fights without them. Everything else is unaffected.");
			// Arm fills Held for the ready log. Corpse returns without change when there is no
			// Character.
			Arm(made);
			Mind(made);
			Corpse(boss);
			HraevengrPrize.Register();
			// Loot looks the trophy and cape up by name, so whatever registers them has to run
			// before it. Any that are missing are left out of the table.
			Loot(made);
			HraevengrPowers.RegisterHost();
			HraevengrPowers.RegisterCold();
			HraevengrGift.Register();
			BossOrigin.Add(made);
			if (made.GetComponent<HraevengrLife>() == null) made.AddComponent<HraevengrLife>();
			// What hurts him and what does not is set from the settings.
			if (made.GetComponent<HraevengrPowers>() == null) made.AddComponent<HraevengrPowers>();
			BossWeakness.Apply(made, Soft, Hard, "Hraevengr");
			var creature = new CustomCreature(made, false, new CreatureConfig { Faction = Character.Faction.Boss });
			// On failure the clone, weapon copies and ragdoll copy stay registered. Mine and Laid
			// look theirs up by name before copying again.
			if (!CreatureManager.Instance.AddCreature(creature))
			{
				Plugin.Log.LogWarning("Hraevengr could not be added as a creature. Everything else is unaffected.");
				return;
			}
			_made = true;
			Plugin.Log.LogInfo("Hraevengr is ready: built on " + BaseCreature + ", " + hidden + " of its own renderers hidden and " + dimmed + " of its fire glows put out, " + Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) + " damage a swing, standing at " + Scale.ToString("0.00") + " of a Charred's frame, carrying " + (Held.Count == 0 ? "what the game gave the warlock" : string.Join(", ", Held.ToArray())) + ".");
		}

		// Hides the clone's own mesh renderers.
		private static int Hide(GameObject made)
		{
			int n = 0;
			// Inactive children are included. Only mesh and skinned mesh renderers are counted, so
			// particle and line renderers keep drawing.
			foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
			{
				if (r == (Renderer)null) continue;
				if (r is MeshRenderer || r is SkinnedMeshRenderer) { r.forceRenderingOff = true; n++; }
			}
			return n;
		}

		// The Charred's glows, put out: its named glow objects and every light that is on.
		private static int Dim(GameObject made)
		{
			int n = 0;
			foreach (Transform t in made.GetComponentsInChildren<Transform>(true))
			{
				if (t == (Transform)null) continue;
				// Names must match exactly, and an object that is already inactive is not counted.
				if (Array.IndexOf(HostGlow, t.name) >= 0 && t.gameObject.activeSelf) { t.gameObject.SetActive(false); n++; }
			}
			foreach (Light l in made.GetComponentsInChildren<Light>(true))
			{
				if (l != (Light)null && l.enabled) { l.enabled = false; n++; }
			}
			return n;
		}

		// Keeps him alert and in the fight.
		private static void Mind(GameObject made)
		{
			MonsterAI ai = made.GetComponent<MonsterAI>();
			if (ai == null) return;
			// Max keeps the Charred's ranges where they are already wider.
			ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
			ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
			ai.m_maxChaseDistance = 0f;
			ai.m_attackPlayerObjects = true;
			ai.m_fleeIfHurtWhenTargetCantBeReached = false;
			ai.m_fleeIfLowHealth = 0f;
			ai.m_fleeIfNotAlerted = false;
			ai.m_avoidFire = false;
			ai.m_afraidOfFire = false;
			// Between attacks he circles the target.
			ai.m_circleTargetInterval = 10f;
			ai.m_circleTargetDuration = 2f;
			ai.m_circleTargetDistance = 8f;
		}

		// Finds any one of the candidate weapons, directly or among the default items of every armoured Charred.
		private static GameObject Find(string[] sources)
		{
			// Candidates are tried in order. For each, a prefab of that name wins over a default
			// item, and the first Armouries entry holding it wins over later ones. An empty list
			// gives null.
			foreach (string candidate in sources)
			{
				GameObject direct = PrefabManager.Instance.GetPrefab(candidate);
				if (direct != (GameObject)null) return direct;
				for (int r = 0; r < Armouries.Length; r++)
				{
					GameObject owner = PrefabManager.Instance.GetPrefab(Armouries[r]);
					Humanoid armoured = owner == (GameObject)null ? null : owner.GetComponent<Humanoid>();
					GameObject[] items = armoured == null ? null : armoured.m_defaultItems;
					if (items == null) continue;
					for (int i = 0; i < items.Length; i++)
					{
						if (items[i] != (GameObject)null && items[i].name == candidate) return items[i];
					}
				}
			}
			return null;
		}

		// How much of his damage a strike deals.
		internal static float ShareOf(string name)
		{
			// Any other name gets a share of zero, so Bite gives it no damage.
			switch (name)
			{
				case SwingName: return SwingShare;
				case ThrustName: return ThrustShare;
				case BoltName: return BoltShare;
				default: return 0f;
			}
		}

		// What a strike deals. The bolt is frost with a spirit tail.
		internal static HitData.DamageTypes Bite(string name, float hit, bool frosted)
		{
			HitData.DamageTypes d = new HitData.DamageTypes();
			// With hit 110, an unfrosted swing is 110 slash. Frosted, it is 71.5 slash plus 38.5
			// frost. A frosted thrust is 78.65 pierce plus 42.35 frost.
			float slash = hit * ShareOf(name);
			float frost = frosted ? slash : 0f;
			switch (name)
			{
				case SwingName:
					d.m_slash = frosted ? slash * 0.65f : slash;
					d.m_frost = frost * FrostShare;
					break;
				case ThrustName:
					d.m_pierce = frosted ? slash * 0.65f : slash;
					d.m_frost = frost * FrostShare;
					break;
				case BoltName:
					// The bolt ignores frosted: 110 damage gives 66 frost and 22 spirit.
					d.m_frost = hit * BoltShare * 0.75f;
					d.m_spirit = hit * BoltShare * 0.25f;
					break;
			}
			return d;
		}

		// His own copy of a Charred weapon, so the weapon every other Charred carries is left unchanged.
		private static GameObject Mine(string name, string[] sources, string what)
		{
			// sources must hold at least one name, since the warning below reads sources[0].
			GameObject source = Find(sources);
			if (source == (GameObject)null) { Plugin.Log.LogWarning("Hraevengr looked for the game's own " + sources[0] + " to fight with and it is not in this world, so he goes without " + what + ". Everything else is unaffected."); return null; }
			// A copy already registered under this name is reused rather than cloned again.
			GameObject copy = PrefabManager.Instance.GetPrefab(name);
			if (copy == (GameObject)null)
			{
				copy = PrefabManager.Instance.CreateClonedPrefab(name, source);
				// An item the game is to look up by name has to be on its item table, not only in the prefab list.
				if (copy != (GameObject)null && !ItemManager.Instance.AddItem(new CustomItem(copy, false)))
					Plugin.Log.LogWarning("Hraevengr's own " + name + " could not be added to the game's item list, so the game may not find it when he uses it. He still fights. Everything else is unaffected.");
			}
			if (copy == (GameObject)null) { Plugin.Log.LogWarning("Hraevengr could not copy " + source.name + ", so he goes without " + what + " rather than changing every Charred in the world."); return null; }
			Unseen(copy);
			ItemDrop id = copy.GetComponent<ItemDrop>();
			if (id == null || id.m_itemData == null || id.m_itemData.m_shared == null) return copy;
			// The item now points back at his copy, not at the Charred weapon it was cloned from.
			id.m_itemData.m_dropPrefab = copy;
			ItemDrop.ItemData.SharedData mine;
			// A copy that still shares the source's data gets its own.
			ItemDrop donor = source.GetComponent<ItemDrop>();
			if (donor != null && donor.m_itemData != null && donor.m_itemData.m_shared == id.m_itemData.m_shared)
			{
				// If it cannot be separated, he goes without it rather than changing every Charred's weapon.
				ItemDrop.ItemData.SharedData apart = Ulfarr.Apart(id.m_itemData.m_shared);
				if (apart == null)
				{
					Plugin.Log.LogWarning("Hraevengr shares " + source.name + " with the Charred it came from and a copy could not be made, so he goes without " + what + " rather than changing every Charred in the world.");
					return null;
				}
				id.m_itemData.m_shared = apart;
			}
			mine = id.m_itemData.m_shared;
			// And his own `Attack`, copied so only his blows are set.
			if (mine.m_attack != null) mine.m_attack = mine.m_attack.Clone();
			// Set unfrosted here. Frost enters only through other calls to Bite.
			mine.m_damages = Bite(name, Hit, false);
			Reach(name, mine);
			Held.Add(what);
			return copy;
		}

		// Hides the renderers, particles and lights on the copy's attach point.
		private static void Unseen(GameObject copy)
		{
			// Without an attach child the copy is left as it is.
			Transform prop = copy.transform.Find("attach");
			if (prop == (Transform)null) return;
			foreach (Renderer r in prop.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
			foreach (ParticleSystem p in prop.GetComponentsInChildren<ParticleSystem>(true))
			{
				ParticleSystem.EmissionModule emission = p.emission;
				emission.enabled = false;
			}
			foreach (Light l in prop.GetComponentsInChildren<Light>(true)) l.enabled = false;
		}

		// The reach and the cadence of each strike, scaled with his body.
		private static void Reach(string name, ItemDrop.ItemData.SharedData mine)
		{
			float scale = Scale;
			Attack attack = mine.m_attack;
			switch (name)
			{
				case SwingName:
					// At Size 1.5 the swing reaches 2.55 and the thrust 2.85. At Size 1 or below,
					// the floors of 2.4 and 2.6 hold.
					mine.m_aiAttackRange = Mathf.Max(2.4f, 1.7f * scale);
					mine.m_aiAttackInterval = 2.5f;
					mine.m_aiAttackMaxAngle = 35f;
					break;
				case ThrustName:
					mine.m_aiAttackRange = Mathf.Max(2.6f, 1.9f * scale);
					mine.m_aiAttackInterval = 6f;
					mine.m_aiAttackMaxAngle = 25f;
					break;
				case BoltName:
					mine.m_aiAttackRange = 22f;
					// He does not fire the bolt at targets closer than 6.
					mine.m_aiAttackRangeMin = 6f;
					mine.m_aiAttackInterval = 7f;
					// A value of 1 leaves the bolt open to him at any health.
					mine.m_aiMaxHealthPercentage = 1f;
					break;
			}
			if (attack == null) return;
			if (name == SwingName || name == ThrustName)
			{
				// Multiplies in place, so it expects a fresh Attack clone each time. Below Size 1
				// the Charred's reach is kept, not shrunk.
				attack.m_attackRange *= Mathf.Max(1f, scale);
				attack.m_attackRayWidth *= Mathf.Max(1f, scale);
				attack.m_attackHeight = Mathf.Max(attack.m_attackHeight, 1.6f);
			}
			if (name == BoltName)
			{
				// The ice bolt is looked up by name.
				GameObject bolt = PrefabManager.Instance.GetPrefab(BoltProjectile);
				if (bolt != (GameObject)null) attack.m_attackProjectile = bolt;
				else Plugin.Log.LogWarning("Hraevengr found no " + BoltProjectile + " for his frost bolt, so it flies as the warlock's own fire. Everything else is unaffected.");
				// Floors only: a faster source projectile keeps its own speed.
				attack.m_projectileVel = Mathf.Max(attack.m_projectileVel, 26f);
				attack.m_projectileVelMin = Mathf.Max(attack.m_projectileVelMin, 24f);
				attack.m_attackHeight = Mathf.Max(attack.m_attackHeight, 2.2f);
			}
		}

		// Hands him his own blows. If neither glaive blow can be found he keeps what the warlock was given.
		private static void Arm(GameObject made)
		{
			// Cleared first so the ready log lists only this build's weapons.
			Held.Clear();
			Humanoid human = made.GetComponent<Humanoid>();
			if (human == null) { Plugin.Log.LogWarning("Hraevengr has no Humanoid to hand an attack to, so he fights with whatever the warlock was given. Everything else is unaffected."); return; }
			List<GameObject> loadout = new List<GameObject>();
			GameObject swing = Mine(SwingName, SwingSources, "the glaive swing");
			GameObject thrust = Mine(ThrustName, ThrustSources, "the glaive thrust");
			GameObject bolt = Mine(BoltName, BoltSources, "the frost bolt");
			foreach (GameObject part in new GameObject[] { swing, thrust, bolt })
			{
				if (part != (GameObject)null) loadout.Add(part);
			}
			// The bolt alone does not count. Without a glaive blow the whole loadout is dropped
			// and the Charred's items stay.
			if (swing == (GameObject)null && thrust == (GameObject)null)
			{
				Plugin.Log.LogWarning("Hraevengr found neither of the Charred's greatsword blows to build his own on, so he fights with what the warlock carries. Everything else is unaffected.");
				return;
			}
			human.m_defaultItems = loadout.ToArray();
			// Emptied so his default items are all he is given, with no random weapon, set, shield
			// or armour.
			human.m_randomWeapon = new GameObject[0];
			human.m_randomSets = new Humanoid.ItemSet[0];
			human.m_randomShield = new GameObject[0];
			human.m_randomArmor = new GameObject[0];
		}

		// The body that is left is his own ragdoll copy, and the Charred's fire death is swapped for a cold one.
		private static void Corpse(Character character)
		{
			EffectList effects = character == (Character)null ? null : character.m_deathEffects;
			if (effects == null || effects.m_effectPrefabs == null) return;
			List<EffectList.EffectData> keep = new List<EffectList.EffectData>();
			int replaced = 0, ash = 0;
			foreach (EffectList.EffectData e in effects.m_effectPrefabs)
			{
				if (e == null || e.m_prefab == (GameObject)null) continue;
				// Fire-death effects are dropped and counted as ash for the detail log. Null
				// entries are dropped silently.
				if (Array.IndexOf(FireDeath, e.m_prefab.name) >= 0) { ash++; continue; }
				if (e.m_prefab.GetComponent<Ragdoll>() == (Ragdoll)null) { keep.Add(e); continue; }
				// Every ragdoll entry maps to the same named copy, and the copied fields keep how
				// it is placed.
				GameObject lying = Laid(e.m_prefab);
				if (lying == (GameObject)null) continue;
				keep.Add(new EffectList.EffectData
				{
					m_prefab = lying,
					m_enabled = e.m_enabled,
					m_variant = e.m_variant,
					m_attach = e.m_attach,
					m_follow = e.m_follow,
					m_inheritParentRotation = e.m_inheritParentRotation,
					m_inheritParentScale = e.m_inheritParentScale,
					m_multiplyParentVisualScale = e.m_multiplyParentVisualScale,
					m_randomRotation = e.m_randomRotation,
					m_scale = e.m_scale,
					m_childTransform = e.m_childTransform
				});
				replaced++;
			}
			if (replaced == 0)
			{
				// He carries no ragdoll of his own, so a borrowed Charred one stands in for it.
				GameObject lays = PrefabManager.Instance.GetPrefab(BorrowedRagdoll);
				GameObject body = lays != (GameObject)null ? Laid(lays) : null;
				if (body != (GameObject)null)
				{
					keep.Add(new EffectList.EffectData { m_prefab = body });
					replaced++;
				}
			}
			// A cold man falls cold.
			int snupped = Effects(ColdDeath, keep);
			// The death effects are replaced even when no body was found, so the fire death is
			// gone either way.
			character.m_deathEffects = new EffectList { m_effectPrefabs = keep.ToArray() };
			if (replaced == 0) { Plugin.Log.LogWarning("Hraevengr found no Charred_Melee_Ragdoll to fall as, so he leaves no body when he falls. Everything else is unaffected."); return; }
			Plugin.Detail("Hraevengr falls as his own body and lies " + Mathf.RoundToInt(CorpseLasts) + " s before the frost takes it, with " + snupped + " cold death effect(s) in place of " + ash + " of the Charred's ash.");
		}

		// His own copy of the Charred's ragdoll, which lies for CorpseLasts and fades cold.
		private static GameObject Laid(GameObject from)
		{
			// Once the copy exists, later calls reuse it and from is ignored.
			GameObject made = PrefabManager.Instance.GetPrefab(RagdollName);
			if (made == (GameObject)null)
			{
				made = PrefabManager.Instance.CreateClonedPrefab(RagdollName, from);
				if (made == (GameObject)null) return null;
				made.AddComponent<HraevengrDeath>();
				// Registered so it can be found by name.
				PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
			}
			// Ensured on reuse as well as on first creation.
			if (made.GetComponent<HraevengrDeath>() == (HraevengrDeath)null) made.AddComponent<HraevengrDeath>();
			Ragdoll rag = made.GetComponent<Ragdoll>();
			if (rag != null)
			{
				rag.m_ttl = CorpseLasts;
				// There is nothing of his to take from the body.
				rag.m_dropItems = false;
				List<EffectList.EffectData> fade = new List<EffectList.EffectData>();
				Effects(ColdFade, fade);
				// When none of the fade effects exist, the ragdoll keeps the remove effect it was
				// cloned with.
				if (fade.Count > 0) rag.m_removeEffect = new EffectList { m_effectPrefabs = fade.ToArray() };
			}
			return made;
		}
		// ────────── the cold death ──────────

		// Adds the game's own effects by name.
		// Returns how many were found rather than failing, so a missing effect lowers the show instead of the kill.
		private static int Effects(string[] names, List<EffectList.EffectData> into)
		{
			// Order follows names, and missing prefabs are skipped without a warning.
			int found = 0;
			foreach (string n in names)
			{
				GameObject p = PrefabManager.Instance.GetPrefab(n);
				if (p == (GameObject)null) continue;
				into.Add(new EffectList.EffectData { m_prefab = p });
				found++;
			}
			return found;
		}

		// ────────── what he carries ──────────

		// His trophy and cape, one per player, and the game's own items in their set amounts.
		private static void Loot(GameObject made)
		{
			CharacterDrop drops = made.GetComponent<CharacterDrop>();
			if (drops == (CharacterDrop)null) drops = made.AddComponent<CharacterDrop>();
			List<CharacterDrop.Drop> table = new List<CharacterDrop.Drop>();
			string[] extras = { "MP_HraevengrTrophy", "MP_CapeHraevengr" };
			foreach (string extra in extras)
			{
				GameObject want = PrefabManager.Instance.GetPrefab(extra);
				if (want == (GameObject)null) continue;
				// One each per player at full chance, with star level not multiplying the count.
				table.Add(new CharacterDrop.Drop { m_prefab = want, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = true, m_levelMultiplier = false });
			}
			// Drops and DropCounts are read by the same index, so DropCounts must be at least as
			// long as Drops.
			for (int i = 0; i < Drops.Length; i++)
			{
				GameObject p = PrefabManager.Instance.GetPrefab(Drops[i]);
				if (p == (GameObject)null) { Plugin.Log.LogWarning("Hraevengr was to leave " + Drops[i] + " where he falls and the game has none, so that one is left out. Everything else is unaffected."); continue; }
				table.Add(new CharacterDrop.Drop { m_prefab = p, m_amountMin = DropCounts[i], m_amountMax = DropCounts[i], m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false });
			}
			// The table replaces the Charred's drops entirely.
			drops.m_drops = table;
			Plugin.Detail("Hraevengr leaves " + table.Count + " kinds of reward where he falls.");
		}


		// Whether a character is this boss, by its prefab name.
		internal static bool Is(Character character)
		{
			// Matches by prefab name, so spawned instances of the boss count too.
			return character != (Character)null && Utils.GetPrefabName(character.gameObject) == PrefabName;
		}

		// The living boss within reach of a point, or null.
		internal static Character Standing(Vector3 near, float reach)
		{
			// Returns the first living match found, not the nearest, measured on the ground plane
			// only.
			foreach (Character c in Character.GetAllCharacters())
			{
				if (c == (Character)null || c.IsDead() || !Is(c)) continue;
				if (Utils.DistanceXZ(c.transform.position, near) <= reach) return c;
			}
			return null;
		}

		// Everything the boss-agnostic fight code asks about him, in one place.
		internal static BossProfile Profile()
		{
			// WaveGap reuses ThrustShare and the second strike's Shake reuses BoltShare, so
			// changing those shares changes these as well.
			return new BossProfile
			{
				Id = "hraevengr",
				Prefab = PrefabName,
				Live = () => On,
				PhaseKey = "MP_HraevengrPhase",
				SecondAt = () => HraevengrPowers.SecondAt,
				ThirdAt = () => HraevengrPowers.ThirdAt,
				NameKey = "hraevengr_name",
				EpithetKey = "director_hraevengr_epithet",
				StageTwoKey = "director_hraevengr_stage_two",
				StageThreeKey = "director_hraevengr_stage_three",
				SuperKey = "director_hraevengr_super",
				LastKey = "director_hraevengr_last",
				Music = "boss_moder",
				Tint = new Color(0.35f, 0.55f, 1f, 1f),
				Flash = new Color(0.70f, 0.82f, 1f, 1f),
				Arena = 34f,
				ArenaFx = new[] { "vfx_frostarrow_hit", "vfx_ghost_hit" },
				IntroFx = new[] { "sfx_raven_kaw", "fx_fenring_icenova", "vfx_BombBlob_explode_frost" },
				LookHeight = 3.6f,
				ShotDistance = 10f,
				RoarTrigger = "taunt",
				RoarFx = new[] { "sfx_wraith_alerted", "fx_fenring_icenova" },
				ShockFx = new[] { "fx_fenring_icenova", "vfx_BombBlob_explode_frost" },
				ShockRadius = 11f,
				StageVolley = new[] { 0, 0, 0, 5 },
				ShockPush = 110f,
				VolleyStrike = 1,
				ChannelTrigger = "taunt",
				ChannelFx = new[] { "sfx_wraith_alerted", "fx_fenring_icenova", "vfx_Freezing" },
				SkyEnv = "SnowStorm",
				DomainEnv = "Snow|Twilight_Snow",
				SuperRingFx = new[] { "vfx_frostarrow_hit" },
				Strikes = new[]
				{
					new BossStrike
					{
						Body = "",
						Fall = 0.2f,
						Hit = new[] { "fx_iceshard_hit", "vfx_BombBlob_explode_frost", "vfx_RockDestroyed_large" },
						Radius = 3.5f,
						Frost = 0.6f,
						Spirit = 0.4f,
						Push = 70f,
						Shake = 1.2f
					},
					new BossStrike
					{
						Body = "",
						Fall = 0.2f,
						Hit = new[] { "fx_fenring_icenova", "vfx_ghost_hit", "fx_iceshard_hit" },
						Radius = 3f,
						Frost = 0.7f,
						Spirit = 0.3f,
						Push = 30f,
						Shake = BoltShare
					}
				},
				Waves = 4,
				WaveGap = ThrustShare,
				Scatter = 5,
				SuperHit = 50f,
				AmbientFrom = "vfx_Freezing|vfx_Frost",
				AmbientA = new Color(0.35f, 0.55f, 1f, 1f),
				AmbientB = new Color(0.08f, 0.10f, 0.20f, 1f),
				AmbientStage = 2,
				AmbientRadius = 2.4f,
				AmbientHeight = 2.6f,
				DeathFx = new[] { "fx_fenring_icenova", "vfx_BombBlob_explode_frost", "vfx_ghost_death" }
			};
		}

		// Stands him up in front of the local player and reports what happened.
		internal static List<string> Summon()
		{
			List<string> report = new List<string>();
			// Off when off, and before anything else is looked up.
			if (!On) { report.Add(Loc.T("hraevengr_cmd_off")); return report; }
			// Looked up in the live scene, so it is missing until the world has loaded.
			GameObject prefab = ZNetScene.instance == (ZNetScene)null ? null : ZNetScene.instance.GetPrefab(PrefabName);
			if (prefab == (GameObject)null) { report.Add(Loc.T("hraevengr_cmd_missing")); return report; }
			Player me = Player.m_localPlayer;
			if (me == (Player)null) { report.Add(Loc.T("hraevengr_cmd_nobody")); return report; }
			// Fourteen metres in front of the player, and not below the ground.
			Vector3 ground = me.transform.position + me.transform.forward * 14f;
			// Only raises the point: ground below the player's height leaves it at the player's
			// height.
			if (ZoneSystem.instance != (ZoneSystem)null) ground.y = Mathf.Max(ground.y, ZoneSystem.instance.GetGroundHeight(ground));
			// Raised facing the player.
			GameObject up = BossOrigin.Raise(prefab, ground, Quaternion.LookRotation(-me.transform.forward));
			if (up == (GameObject)null) { report.Add(Loc.T("hraevengr_cmd_norise")); return report; }
			HraevengrPowers.Say(1, ground, 0f);
			Character up_c = up == (GameObject)null ? null : up.GetComponent<Character>();
			// Measured in three dimensions, so a point raised 3 m reports 14, since √(196 + 9) ≈
			// 14.3 rounds down.
			report.Add(Loc.T("hraevengr_cmd_stands", Mathf.RoundToInt(Vector3.Distance(ground, me.transform.position)), up_c == (Character)null ? 0 : Mathf.RoundToInt(up_c.GetMaxHealth())));
			report.Add(Loc.T("hraevengr_cmd_clearhint"));
			return report;
		}

		// The Charred's fire death, which he does not keep.
		internal static readonly string[] FireDeath = new string[] { "fx_charred_death", "sfx_charred_death" };
		// What plays as he falls.
		internal static readonly string[] ColdDeath = new string[] { "fx_fenring_icenova", "vfx_ghost_death", "sfx_wraith_death" };
		// What plays as his body is removed.
		internal static readonly string[] ColdFade = new string[] { "vfx_TrollFrost_Death", "vfx_ghost_death", "sfx_ghost_death" };
		// The Charred whose default items are searched for his weapons.
		private static readonly string[] Armouries = new string[] { "Charred_Mage", "Charred_Melee", "Charred_Twitcher" };
		/// <summary>
		/// The first entry of each list is the one named in Mine's warning.
		/// </summary>
		private static readonly string[] SwingSources = new string[] { "charred_greatsword_swing" };
		private static readonly string[] ThrustSources = new string[] { "charred_greatsword_thrust" };
		private static readonly string[] BoltSources = new string[] { "charred_magestaff_fire" };
		// The Charred's glow objects put out on the clone.
		private static readonly string[] HostGlow = new string[] { "EyeGlow", "EyeGlow (1)", "fx_charred_chestglow" };
		// What he was armed with, for the log.
		private static readonly List<string> Held = new List<string>();
		// The game's own items he leaves, and how many of each.
		private static readonly string[] Drops = new string[] { "Silver", "Obsidian", "Crystal", "FreezeGland", "Feathers", "TrophyCultist", "TrophyWraith" };
		/// <summary>
		/// One count per entry of Drops, in the same order.
		/// </summary>
		private static readonly int[] DropCounts = new int[] { 3, 6, 4, 6, 10, 1, 1 };
		internal static readonly string[] Materials = new string[] { "Silver", "Obsidian", "Crystal", "FreezeGland" };
	}
}
