using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// A tamed dragon's breath and bite: on its own it breathes at the creature it is targeting, and when ridden the rider's keys breathe or
// bite where the rider is looking.
[HarmonyPatch]
internal sealed class DragonBreath : MonoBehaviour
{
	internal static Synced<bool> Enabled;
	internal static int Live;
	internal const float RideCost = 15f;
	internal const float BiteCost = 6f;
	internal const float RangeLeast = 5f;
	internal const float RangeMost = 16f;
	internal const float AimHold = 3f;
	internal const float AimStart = 0.75f;
	internal const float AimCone = 60f;
	private float _aimFrom;
	private Vector3 _aimPoint;
	private Player _rider;
	private bool _riddenAim;
	internal int Breaths;
	internal int RiddenBreaths;
	internal int Bites;
	internal string LastTarget = "";
	internal float LastPower;
	internal float LastRange;

	/// <summary>
	/// Breath works only while whelps are on as well as this setting.
	/// </summary>
	internal static bool On => Enabled != null && Enabled.Value && WildDragonBabies.On;

	private float _aimUntil = -1f;
	private ZNetView _view;
	private Humanoid _body;
	private MonsterAI _ai;
	private float _next;
	private float _readyAt;
	private Vector3 _aim;
	private bool _claw;
	internal float ReadyAt => _readyAt;

	private void Awake()
	{
		_view = GetComponent<ZNetView>();
		_body = GetComponent<Humanoid>();
		_ai = GetComponent<MonsterAI>();
	}

	private void OnEnable()
	{
		// Live counts enabled dragons so the global attack and damage patches return at once when
		// there are none.
		Live++;
	}

	private void OnDisable()
	{
		Live--;
	}

	// How strong the breath is at a growth stage, for a raised dragon and for a wild whelp.
	internal static float PowerAt(int stage, bool raised)
	{
		if (raised)
		{
			if (stage >= 4) return 2f;
			if (stage >= 3) return 1.5f;
			// A raised dragon gains breath from stage 2, a wild one only in its last two stages.
			return stage >= 2 ? 0.6f : 0f;
		}
		int tiers = WildDragonBabies.StageScales.Length - 1;
		if (stage >= tiers) return 2f;
		return stage >= tiers - 1 ? 0.6f : 0f;
	}

	// The stronger the breath, the shorter the wait before the next.
	internal static float CooldownAt(float power) => power >= 2f ? 8f : power >= 1f ? 10f : RangeMost;

	internal float Power()
	{
		ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
		if (zdo == null) return 0f;
		return DragonRaise.On ? PowerAt(DragonRaise.StageOf(zdo), true) : PowerAt(WildDragonBabies.StageOf(zdo.GetFloat(WildDragonBabies.GrownHash, 0f)), false);
	}

	/// <summary>
	/// Range grows with scale; a scale of 0.25 gives 9, held between 5 and 16.
	/// </summary>
	internal float Range() => Mathf.Clamp(36f * Mathf.Abs(transform.localScale.y), RangeLeast, RangeMost);

	private static bool Ridden(Character body)
	{
		Tameable tameable = body != null ? body.GetComponent<Tameable>() : null;
		return tameable != null && tameable.m_saddle != null && tameable.m_saddle.HaveValidUser();
	}

	private void Update()
	{
		if (_aimUntil >= 0f && _body != null)
		{
			// The aim is let go when the hold runs out, or once the attack has had AimStart to
			// begin and is no longer running.
			if (Time.time > _aimUntil || !_body.InAttack() && Time.time > _aimFrom + AimStart)
			{
				_aimUntil = -1f;
				_riddenAim = false;
				_rider = null;
			}
			else
			{
				if (_riddenAim && _rider != null && _rider.IsAttached())
				{
					// A ridden breath keeps following where the rider looks while it lasts.
					Vector3 dir = AimFrom(_rider);
					if (dir.sqrMagnitude > 0.0001f) _aim = dir.normalized;
				}
				_body.SetLookDir(_aim, 0f);
			}
		}
		// Only the owner of the network object decides to breathe, at most twice a second.
		if (!On || Time.time < _next || _view == null || !_view.IsValid() || !_view.IsOwner() || _body == null || _ai == null) return;
		_next = Time.time + 0.5f;
		try { Follow(); }
		catch (Exception ex) { Plugin.Log.LogDebug("Tame dragon breath: " + ex.Message); }
	}

	// Holds the aim after the game's own update has turned the body.
	private void LateUpdate()
	{
		if (_aimUntil >= 0f && _body != null) _body.SetLookDir(_aim, 0f);
	}

	private void Follow()
	{
		// A ridden dragon is left to its rider's keys.
		if (!_body.IsTamed() || _body.IsDead() || Ridden(_body) || Time.time < _readyAt || _body.InAttack() || !_body.IsOnGround() || _body.IsSwimming())
			return;
		float power = Power();
		if (power <= 0f) return;
		Character target = _ai.GetTargetCreature();
		if (target == null || target.IsDead() || target.IsPlayer() || target.IsTamed() || !BaseAI.IsEnemy(_body, target)) return;
		float range = Range();
		// Distance is measured between surfaces, so large targets are reached from further off.
		if (Vector3.Distance(target.transform.position, transform.position) - target.GetRadius() - _body.GetRadius() > range) return;
		if (!_ai.CanSeeTarget(target)) return;
		// From the mouth toward the middle of the target.
		if (Fire(target.GetCenterPoint() - Mouth(), target, power, range)) { Breaths++; LastTarget = target.m_name; _readyAt = Time.time + CooldownAt(power); }
	}

	// The jaw, else the head, else a point above the body.
	internal Vector3 Mouth()
	{
		Transform visual = transform.Find("Visual");
		Transform jaw = visual != null ? WildDragonPack.Find(visual, "Jaw02") ?? WildDragonPack.Find(visual, "Head") : null;
		return jaw != null ? jaw.position : transform.position + Vector3.up;
	}

	internal ItemDrop.ItemData Item(params string[] ends)
	{
		Inventory inventory = _body != null ? _body.GetInventory() : null;
		if (inventory == null) return null;
		foreach (ItemDrop.ItemData item in inventory.GetAllItems())
		{
			string prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : "";
			foreach (string end in ends)
				if (item?.m_shared?.m_attack != null && prefab.EndsWith(end, StringComparison.Ordinal)) return item;
		}
		return null;
	}

	// Equips the attack item, and says whether it is the one now in hand.
	private bool Use(ItemDrop.ItemData item)
	{
		if (item == null) return false;
		// Equipping can fail, so the weapon is checked again after.
		if (_body.GetCurrentWeapon() != item) _body.EquipItem(item, false);
		return _body.GetCurrentWeapon() == item;
	}

	// Starts the breath attack along a direction, scales its damage by the power, and holds the aim for a while.
	internal bool Fire(Vector3 dir, Character target, float power, float range)
	{
		ItemDrop.ItemData item = Item("_Breath", "_Gust");
		if (power <= 0f || !Use(item)) return false;
		if (dir.sqrMagnitude < 0.0001f) dir = transform.forward;
		_aim = dir.normalized;
		_body.SetLookDir(_aim, 0f);
		// The look is set before starting so the attack leaves facing the aim.
		if (!_body.StartAttack(target, false)) return false;
		Attack attack = CurrentAttack != null ? CurrentAttack(_body) : null;
		if (attack != null)
		{
			// The multiplier is applied to the attack just started, after StartAttack has created
			// it.
			attack.m_damageMultiplier *= power;
			if (attack.m_attackType == Attack.AttackType.Horizontal || attack.m_attackType == Attack.AttackType.Vertical)
				attack.m_attackRange = Mathf.Max(attack.m_attackRange, range);
		}
		item.m_lastAttackTime = Time.time;
		_aimFrom = Time.time;
		_riddenAim = false;
		_aimUntil = Time.time + AimHold;
		LastPower = power;
		LastRange = range;
		return true;
	}

	// A bite or claw, alternating between claw and bite, facing level along the look.
	internal bool Snap(Vector3 look)
	{
		ItemDrop.ItemData item = _claw ? Item("_ClawL", "_ClawR") : Item("_Bite");
		_claw = !_claw;
		// If the chosen kind is missing, any bite or claw will do; the toggle has already flipped.
		item ??= Item("_Bite", "_ClawL", "_ClawR");
		if (!Use(item)) return false;
		// Flattened so a bite never tilts the body up or down.
		look.y = 0f;
		if (look.sqrMagnitude > 0.01f) _body.SetLookDir(look.normalized, 0f);
		if (!_body.StartAttack(null, false)) return false;
		_aimUntil = -1f;
		_riddenAim = false;
		item.m_lastAttackTime = Time.time;
		Bites++;
		return true;
	}

	// Where the rider is looking: the first thing the look ray meets that is neither the mount nor the rider, or a point far along it.
	// Returns the direction from the mouth to that point, or the look itself when the point is too close to the mouth.
	internal Vector3 AimFrom(Player player)
	{
		Vector3 origin = player.GetEyePoint();
		Vector3 look = player.GetLookDir();
		float far = Mathf.Max(30f, Range() * 2f);
		Vector3 aimPoint = origin + look * far;
		float reach = far;
		// Seen is shared and holds at most 32 hits; the nearest hit not on the mount or rider
		// wins.
		int hits = Physics.RaycastNonAlloc(origin, look, Seen, far, ~0, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < hits; i++)
		{
			Collider hit = Seen[i].collider;
			if (hit == null || hit.transform.IsChildOf(transform) || hit.transform.IsChildOf(player.transform) || Seen[i].distance >= reach) continue;
			reach = Seen[i].distance;
			aimPoint = Seen[i].point;
		}
		_aimPoint = aimPoint;
		Vector3 mouth = aimPoint - Mouth();
		// Within a unit of the mouth the direction is unreliable, so the look is used.
		return mouth.sqrMagnitude > 1f ? mouth : look;
	}

	private static bool Said(bool result, string why)
	{
		RiderWhy = why;
		Plugin.Detail("Ridden dragon breath: " + why + ", " + (result ? "the key is used up" : "the key goes on to the mount"));
		return result;
	}
	internal static string RiderWhy = "";

	// The rider's attack keys on a ridden dragon: the secondary key bites, the primary breathes where the rider looks. Returns whether
	// the key was used up here.
	internal static bool Rider(Player player, bool attack, bool secondary)
	{
		// Returning false leaves the key for the mount's own handling.
		if (player == null || !attack && !secondary) return false;
		if (!WildDragonRide.On || !WildDragonBabies.On) return Said(false, "riding " + WildDragonRide.On + ", whelps " + WildDragonBabies.On);
		Rideable mount = Mounts.Riding(player);
		if (mount == null || mount.Body == null) return Said(false, "no ride found for the saddle " + (player.GetDoodadController() as Sadle != null ? "held" : "missing"));
		if (!WildDragonRide.IsDragon(Utils.GetPrefabName(mount.Body.gameObject))) return false;
		DragonBreath breath = mount.Body.GetComponent<DragonBreath>();
		if (breath == null) return Said(false, "no breath part on " + mount.Body.name);
		// Once the ride is a usable dragon, a busy or non-owned body still uses up the key so the
		// rider does not attack with it.
		if (breath._body == null || !mount.View.IsOwner() || breath._body.IsDead() || breath._body.InAttack() || breath._body.IsSwimming())
			return Said(true, "body " + (breath._body != null) + ", owner " + mount.View.IsOwner() + ", in attack " + (breath._body != null && breath._body.InAttack()) + ", swimming " + (breath._body != null && breath._body.IsSwimming()));
		if (secondary)
		{
			if (mount.Saddle.GetStamina() < BiteCost) { Hud.instance?.StaminaBarEmptyFlash(); return Said(true, "too little saddle stamina to bite"); }
			if (breath.Snap(player.GetLookDir()))
			{
				Mounts.Tire(mount, BiteCost);
				return Said(true, "bit");
			}
			return Said(true, "the bite did not start: " + breath.StartWhy());
		}
		// A ridden breath is at least power 1, even from a dragon too young to breathe on its own.
		float power = Mathf.Max(1f, breath.Power());
		// While cooling down the key is passed on to the mount.
		if (Time.time < breath._readyAt) return Said(false, "cooling down for " + (breath._readyAt - Time.time).ToString("0.0") + " s");
		if (mount.Saddle.GetStamina() < RideCost) { Hud.instance?.StaminaBarEmptyFlash(); return Said(true, "too little saddle stamina to breathe"); }
		if (breath.Fire(breath.AimFrom(player), null, power, breath.Range()))
		{
			Mounts.Tire(mount, RideCost);
			// Set after Fire, which clears ridden aim itself.
			breath._riddenAim = true;
			breath._rider = player;
			breath.RiddenBreaths++;
			breath._readyAt = Time.time + CooldownAt(power);
			return Said(true, "breathed at power " + power.ToString("0.0"));
		}
		return Said(true, "the breath did not start: " + breath.StartWhy());
	}

	private string StartWhy()
	{
		ItemDrop.ItemData item = Item("_Breath", "_Gust");
		ItemDrop.ItemData held = _body != null ? _body.GetCurrentWeapon() : null;
		return "breath item " + (item != null ? item.m_dropPrefab.name : "none") + ", holding " + (held?.m_dropPrefab != null ? held.m_dropPrefab.name : "nothing") + ", in attack " + (_body != null && _body.InAttack()) + ", can move " + (_body != null && _body.CanMove()) + ", staggered " + (_body != null && _body.IsStaggering());
	}

	// While a ridden breath is aimed, the attack turns toward the rider's aim point, at most AimCone degrees off the body's forward.
	[HarmonyPostfix]
	[HarmonyPatch(typeof(Attack), "GetMeleeAttackDir")]
	private static void WhereTheRiderLooks(Attack __instance, Transform originJoint, ref Vector3 attackDir)
	{
		// Runs for every melee attack in the game, so it returns early when no dragon is enabled.
		if (Live <= 0 || AttackWho == null || __instance == null) return;
		Humanoid who = AttackWho(__instance);
		DragonBreath breath = who != null ? who.GetComponent<DragonBreath>() : null;
		if (breath == null || !breath._riddenAim || breath._aimUntil < 0f) return;
		Vector3 fire = breath._aim;
		if (originJoint != null)
		{
			Vector3 spawn = originJoint.position + Vector3.up * __instance.m_attackHeight + who.transform.right * __instance.m_attackOffset;
			Vector3 toward = breath._aimPoint - spawn;
			if (toward.sqrMagnitude > 1f) fire = toward.normalized;
		}
		// RotateTowards turns at most AimCone degrees away from forward, so the breath cannot
		// leave from behind the body.
		Vector3 held = Vector3.RotateTowards(who.transform.forward, fire, Mathf.Deg2Rad * AimCone, 0f);
		if (held.sqrMagnitude > 0.0001f) attackDir = held.normalized;
	}

	[HarmonyPostfix]
	[HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
	private static void FromTheMouthToTheMark(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
	{
		if (Live <= 0 || AttackWho == null || __instance == null) return;
		Humanoid who = AttackWho(__instance);
		DragonBreath breath = who != null ? who.GetComponent<DragonBreath>() : null;
		if (breath == null || !breath._riddenAim || breath._aimUntil < 0f) return;
		Vector3 fire = breath._aimPoint - spawnPoint;
		// Closer than half a unit the aim point gives no steady direction, so the held aim is
		// used.
		if (fire.sqrMagnitude < 0.25f) fire = breath._aim;
		Vector3 held = Vector3.RotateTowards(who.transform.forward, fire.normalized, Mathf.Deg2Rad * AimCone, 0f);
		if (held.sqrMagnitude > 0.0001f) aimDir = held.normalized;
	}

	// A tamed dragon with a breath does not hurt players or other tamed creatures.
	[HarmonyPrefix]
	[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
	private static bool Spare(Character __instance, HitData hit)
	{
		if (Live <= 0 || __instance == null || hit == null || !hit.HaveAttacker()) return true;
		if (!__instance.IsPlayer() && !__instance.IsTamed()) return true;
		Character attacker = hit.GetAttacker();
		// Returning false skips the game's damage, so only hits from a tamed dragon with this
		// component on a player or tame are dropped.
		return attacker == null || attacker == __instance || !attacker.IsTamed() || attacker.GetComponent<DragonBreath>() == null;
	}

	private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackWho = SafeAccess.FieldRef<Attack, Humanoid>("m_character");
	private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");
	private static readonly RaycastHit[] Seen = new RaycastHit[32];
}
