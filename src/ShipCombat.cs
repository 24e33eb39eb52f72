/*
 * Adds naval combat to floating hulls: a craftable repair kit, mounted ballistae and harpoons, and
 * footing that moves a character along with a moving deck. The Harmony patches read the shared
 * flag On, so turning the synced setting off silences all of them, and Apply also clears the
 * manned mount. Register must run once items can be created; it then hooks Apply to config and
 * item-registration events. Player input reaches a ShipMount through Interact, which sets Manned,
 * and later attack presses go to FireManned. FireManned hands them to the mount, which in turn
 * uses the static Fire helper here to launch projectiles.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Things to do on a hull once it floats.
///  - Ballistae and harpoons bolted to the rail, for the helmsman and anyone manning them.
///  - A kit that patches the hull, no trip to port.
/// </summary>
[HarmonyPatch]
internal static class ShipCombat
{
    /// <summary>
    /// Prefab name of the repair kit; UseKit matches a used item's drop prefab name against it
    /// exactly.
    /// </summary>
    internal const string KitName = "MP_ShipRepairKit";

    /// <summary>
    /// Synced on/off switch; while it is null, On reads false.
    /// </summary>
    internal static Synced<bool> Enabled;

    /// <summary>
    /// Recipe captured at registration so Apply can enable or disable crafting without
    /// re-registering the item.
    /// </summary>
    private static Recipe _kitRecipe;
    /// <summary>
    /// _made makes Register run at most once; _failed is set after the first exception in
    /// SteadyDeck and keeps both deck patches idle until restart.
    /// </summary>
    private static bool _made, _failed;

    /// <summary>
    /// Fraction of full health the kit message adds to the current health, for example 0.6 + 0.25
    /// shown as 85%.
    /// </summary>
    internal const float PatchShare = 0.25f;
    internal const float BallistaPierce = 40f;
    internal const float BallistaRest = 3f;
    internal const float HookReach = 22f;
    internal const float HookSeconds = 25f;
    internal const float CrewReach = 50f;
    /// <summary>
    /// Reflected accessors to private Character fields; the patches test each for null before
    /// calling it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Rigidbody> GroundBody = SafeAccess.FieldRef<Character, Rigidbody>("m_lastGroundBody");
    private static readonly AccessTools.FieldRef<Character, float> GroundForceTimer = SafeAccess.FieldRef<Character, float>("m_groundForceTimer");
    private static readonly AccessTools.FieldRef<Character, Rigidbody> AttachBody = SafeAccess.FieldRef<Character, Rigidbody>("m_lastAttachBody");

    /// <summary>
    /// Earliest Time.time at which the kit may be used again; shared by all uses from this client.
    /// </summary>
    private static float _nextPatch;
    internal static ShipMount Manned;   // the ballista or harpoon the local player is firing from

    /// <summary>
    /// Optional predicate set elsewhere; when null, crewed ballistae never pick ships as targets.
    /// </summary>
    internal static Func<Ship, bool> HostileShip;

    internal static bool On
    {
        get
        {
            return Enabled != null && Enabled.Value;
        }
    }

    internal static void Register()
    {
        if (_made)
        {
            return;
        }
        _made = true;
        try
        {
            // The kit is cloned from BronzeNails, so without that prefab nothing is registered and
            // the recipe stays null.
            if (PrefabManager.Instance.GetPrefab("BronzeNails") == null)
            {
                return;
            }
            string token = "seafight_kit_name";
            CustomItem item = new CustomItem(KitName, "BronzeNails", new ItemConfig {
                Name = Loc.Token(token),
                Description = Loc.Token("seafight_kit_desc"),
                CraftingStation = CraftingStations.Workbench,
                Amount = 1,
                Requirements = new[] { new RequirementConfig { Item = "FineWood", Amount = 2 }, new RequirementConfig { Item = "Resin", Amount = 3 }, new RequirementConfig { Item = "BronzeNails", Amount = 4 } }
            });
            if (item.ItemDrop != null)
            {
                if (item.ItemDrop.m_itemData?.m_shared != null)
                {
                    item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 10;
                    item.ItemDrop.m_itemData.m_shared.m_weight = 1f;
                }
            }
            // Events are subscribed only after the item is added, so Apply never runs for a kit
            // that was never added.
            if (!ItemManager.Instance.AddItem(item))
            {
                return;
            }
            _kitRecipe = item.Recipe?.Recipe;

            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            // Called once now so the recipe matches the current setting straight away.
            Apply();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("The ship repair kit could not be made, so it is unavailable this session. " + ex.Message);
        }
    }

    internal static void Apply()
    {
        // Disabling the recipe hides the kit from crafting; kits already carried are still gated
        // by On in UseKit.
        if (_kitRecipe != null)
        {
            _kitRecipe.m_enabled = On;
        }
        if (!On)
        {
            Manned = null;
        }
    }

    /// <summary>
    /// Returns the Ship on the body itself, or, for kinematic bodies only, on a parent, so a
    /// kinematic child of a ship still counts as that ship's deck.
    /// </summary>
    internal static Ship ShipOf(Rigidbody body)
    {
        if (body == null)
        {
            return null;
        }
        Ship ship = body.GetComponent<Ship>();
        if (ship == null && body.isKinematic)
        {
            ship = body.GetComponentInParent<Ship>();
        }
        return ship;
    }

    /// <summary>
    /// A character that is attacking, blocking, dodging or staggering is let loose from the body it
    /// was attached to; the postfix below carries a character along with the deck it stands on.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyGroundForce))]
    private static void LooseWhileFighting(Character __instance)
    {
        // Does nothing unless the attached body is set, so characters that are not attached are
        // never touched.
        if (!On || _failed || AttachBody == null || AttachBody(__instance) == null)
        {
            return;
        }
        if (__instance.InAttack() || __instance.IsBlocking() || __instance.InDodge() || __instance.IsStaggering())
        {
            AttachBody(__instance) = null;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyGroundForce))]
    private static void SteadyDeck(Character __instance, ref Vector3 vel)
    {
        // Swimmers are left alone, since they are not riding the deck.
        if (!On || _failed || GroundBody == null || GroundForceTimer == null || __instance.IsSwimming())
        {
            return;
        }
        try
        {
            Rigidbody body = GroundBody(__instance);
            if (body == null)
            {
                return;
            }
            Ship ship = ShipOf(body);
            if (ship == null)
            {
                return;
            }
            Rigidbody deck = ship.GetComponent<Rigidbody>();
            if (deck == null)
            {
                return;
            }

            // Firmly grounded on the ship's own rigidbody with the force timer run out is left
            // entirely to the game's handling.
            if (__instance.IsOnGround() && GroundForceTimer(__instance) <= 0f && body == deck)
            {
                return;
            }
            // Airborne outside every ship volume while still keyed to the deck body is also
            // skipped.
            if (!__instance.IsOnGround() && __instance.InNumShipVolumes <= 0 && body == deck)
            {
                return;
            }
            // Characters more than BallistaPierce units, 40, from the ship's origin get no extra
            // push.
            if (Vector3.Distance(__instance.transform.position, ship.transform.position) > BallistaPierce)
            {
                return;
            }
            Vector3 stillness = deck.GetPointVelocity(__instance.transform.position);
            // Vertical velocity is dropped so pitching and heaving of the hull never lift or sink
            // the character.
            stillness.y = 0f;
            // Added on top of the game's own step rather than replacing it.
            vel += stillness;
        }
        catch (Exception ex)
        {
            // Only the first failure is logged; setting _failed turns both deck patches off
            // afterwards.
            if (!_failed)
            {
                _failed = true;
                Plugin.Log.LogWarning("Steady decks tripped up once, so footing on ships is the game's own until the next restart. " + ex.Message);
            }
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    private static bool UseKit(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (!On || item?.m_dropPrefab == null || item.m_dropPrefab.name != KitName)
        {
            return true;
        }
        Player player = __instance as Player;
        if (player == null || player != Player.m_localPlayer)
        {
            return true;
        }
        // The ship is picked by priority: the one stood on, then the one steered, then the nearest
        // within 5 units.
        Ship ship = player.GetStandingOnShip() ?? player.GetControlledShip() ?? NearShip(player.transform.position, 5f);
        if (ship == null)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("seafight_kit_no_ship"));
            return false;
        }
        WearNTear hull = ship.GetComponent<WearNTear>();
        ShipyardShip yard = ship.GetComponent<ShipyardShip>();
        // Both components are required; without them the use is swallowed silently and no kit is
        // spent.
        if (hull == null || yard == null)
        {
            return false;
        }
        // Refused only when health is at least 99.9% and ShipPlanks reports nothing to mend, so a
        // full hull with damaged planks still accepts a kit.
        if (hull.GetHealthPercentage() >= 0.999f && !ShipPlanks.NeedsMending(hull))
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("seafight_kit_full"));
            return false;
        }
        // During the 4 second cooldown a use is swallowed without a message and without consuming
        // a kit.
        if (Time.time < _nextPatch)
        {
            return false;
        }
        _nextPatch = Time.time + 4f;

        player.GetInventory().RemoveItem(item, 1);
        // The repair itself is requested through the shipyard message channel on the ship's view;
        // only the displayed percentage is computed here.
        Shipyard.Send(yard.View, 9, 0, 0, "", "");
        ShipyardPiece.PlayLay(player.transform.position + player.transform.forward);
        // Displayed value is current health plus PatchShare, capped at 100: at 0.9 health it shows
        // 100, not 115.
        player.Message(MessageHud.MessageType.Center, Loc.T("seafight_kit_used", Mathf.RoundToInt(Mathf.Min(1f, hull.GetHealthPercentage() + PatchShare) * 100f)));
        return false;
    }

    /// <summary>
    /// Returns the ship nearest to position whose distance is strictly below reach, or null; a ship
    /// at exactly reach is excluded.
    /// </summary>
    internal static Ship NearShip(Vector3 position, float reach)
    {
        Ship closest = null;
        float distance = reach;
        foreach (IMonoUpdater updater in Ship.Instances)
        {
            if (!(updater is Ship ship) || ship == null)
            {
                continue;
            }
            float range = Vector3.Distance(ship.transform.position, position);
            if (range < distance)
            {
                closest = ship;
                distance = range;
            }
        }
        return closest;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static bool FireManned(Humanoid __instance, ref bool __result)
    {
        if (Manned == null || __instance != Player.m_localPlayer)
        {
            return true;
        }
        Player player = (Player)__instance;
        // Walking away or dying releases the mount, and that press then falls through to an
        // ordinary attack.
        if (!Manned.StillManned(player))
        {
            Manned = null;
            return true;
        }
        __result = false;
        Manned.Fire(player);
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    private static void WatchManned(Player __instance)
    {
        if (Manned == null || __instance != Player.m_localPlayer)
        {
            return;
        }
        // Checked every frame so leaving range or turning the feature off drops the mount with a
        // message; Kind 2 uses a different message key.
        if (!On || !Manned.StillManned(__instance))
        {
            int kind = Manned.Kind;
            Manned = null;
            __instance.Message(MessageHud.MessageType.Center, Loc.T(kind == 2 ? "seafight_left_mount" : "shiparms_left"));
        }
    }

    /// <summary>
    /// Camera forward is preferred so shots follow what the player sees; the look direction is used
    /// only when no camera exists.
    /// </summary>
    internal static Vector3 AimDirection(Player player)
    {
        if (GameCamera.instance != null)
        {
            return GameCamera.instance.transform.forward;
        }
        return player.GetLookDir();
    }

    /// <summary>
    /// Spawns the ammo's projectile at muzzle heading along dir and loads it with a HitData built
    /// from the ammo's stats. It returns false only when the ammo has no attack projectile, and in
    /// that case nothing is spawned.
    /// </summary>
    internal static bool Fire(Character owner, Vector3 muzzle, Vector3 dir, ItemDrop.ItemData ammo, float extraPierce)
    {
        GameObject projectile = ammo?.m_shared?.m_attack?.m_attackProjectile;
        if (projectile == null)
        {
            return false;
        }
        dir = dir.normalized;
        GameObject shot = UnityEngine.Object.Instantiate(projectile, muzzle, Quaternion.LookRotation(dir));
        HitData hit = new HitData();
        hit.m_toolTier = (short)ammo.m_shared.m_toolTier;
        hit.m_pushForce = ammo.m_shared.m_attackForce;
        hit.m_backstabBonus = ammo.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = ammo.m_shared.m_attack.m_staggerMultiplier;
        hit.m_damage.Add(ammo.GetDamage(), 1);
        // Extra pierce is added on top of the ammo's own damage, which the line above copies in at
        // a factor of 1.
        hit.m_damage.m_pierce += extraPierce;
        hit.m_blockable = ammo.m_shared.m_blockable;
        hit.m_dodgeable = ammo.m_shared.m_dodgeable;
        hit.m_skill = Skills.SkillType.Crossbows;
        hit.m_itemWorldLevel = (byte)Game.m_worldLevel;
        hit.m_hitType = HitData.HitType.Turret;
        if (ammo.m_shared.m_attackStatusEffect != null)
        {
            hit.m_statusEffectHash = ammo.m_shared.m_attackStatusEffect.NameHash();
        }
        // Speed is the ammo's projectile velocity, at least 30, times 1.4: a velocity of 20 gives
        // 42 and one of 60 gives 84.
        float speed = Mathf.Max(30f, ammo.m_shared.m_attack.m_projectileVel) * 1.4f;
        shot.GetComponent<IProjectile>()?.Setup(owner, dir * speed, 10f, hit, null, ammo);
        return true;
    }

    internal static ItemDrop.ItemData Ammo(Player player)
    {
        Inventory inventory = player.GetInventory();
        // Bolts are preferred; arrows are used only when no bolts are found.
        return inventory.GetAmmoItem("$ammo_bolts") ?? inventory.GetAmmoItem("$ammo_arrows");
    }

    /// <summary>
    /// Finds the nearest other ship within HookReach on the flat plane, ignoring ships closer than
    /// 0.5; a nonzero side also requires the ship to lie on that side of own.
    /// </summary>
    internal static Ship HookTarget(Ship own, int side)
    {
        Ship best = null;
        float distance = HookReach;
        foreach (IMonoUpdater updater in Ship.Instances)
        {
            if (!(updater is Ship ship) || ship == null || ship == own)
            {
                continue;
            }
            Vector3 flat = ship.transform.position - own.transform.position;
            flat.y = 0f;
            float range = flat.magnitude;
            if (range >= distance || range < 0.5f)
            {
                continue;
            }
            // Dot below 0.25 rejects ships more than about 75.5 degrees away from the side
            // direction, which is own's right vector times side.
            if (side != 0 && Vector3.Dot(flat / range, own.transform.right * side) < 0.25f)
            {
                continue;
            }
            best = ship;
            distance = range;
        }
        return best;
    }
}

/// <summary>
/// A ballista or harpoon launcher on a hull. A manned piece fires along the gunner's aim inside its
/// own arc from the gunner's ammunition; a ballista with a crewman beside it fires on its own from
/// the ship's crate, and the harpoon's bolt carries a rope that draws two hulls together.
/// </summary>
internal sealed class ShipMount : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Muzzle offsets: raised 0.9 above the mount and pushed 2.1 along the shot direction, so the
    /// projectile starts clear of the mount.
    /// </summary>
    internal const float MuzzleUp = 0.9f;

    internal const float MuzzleOut = 2.1f;

    internal ShipyardShip Owner;
    /// <summary>
    /// Kind 2 is handled as a ballista and Kind 3 as a harpoon; kinds that ShipArms.IsArms accepts
    /// are handed to ShipArms.
    /// </summary>
    internal int Kind;
    /// <summary>
    /// Side multiplies the hull's right vector in Facing, and 0 means facing forward.
    /// </summary>
    internal int Side;
    internal int Slot;

    /// <summary>
    /// Earliest Time.time for the next shot, shared by manned and crewed firing of this mount.
    /// </summary>
    private float _nextShot;
    private float _nextCrewLook;
    /// <summary>
    /// The hook counts as active while Time.time is below this value; setting it to 0 releases the
    /// hook.
    /// </summary>
    private float _hookUntil;
    private LineRenderer _rope;
    private Transform _ropeTo;
    /// <summary>
    /// One rope material is shared by all mounts and created at most once.
    /// </summary>
    private static Material _ropeMaterial;

    /// <summary>
    /// A ballista left to itself: a crewman standing beside it fires at the nearest foe or hostile
    /// ship inside its arc, drawing bolts from the ship's crate.
    /// </summary>
    private void Update()
    {
        // Only the owner of the ship's network view runs crew fire, so a ballista fires once
        // rather than on every client; a mount manned by the local player is skipped.
        if (Kind != 2 || !ShipCombat.On || Owner == null || Owner.View == null
            || !Owner.View.IsValid() || !Owner.View.IsOwner() || ShipCombat.Manned == this || Time.time < _nextCrewLook)
        {
            return;
        }
        // Crew search and targeting run at most twice a second.
        _nextCrewLook = Time.time + 0.5f;
        if (Time.time < _nextShot)
        {
            return;
        }
        CompanionBehaviour crew = null;
        foreach (CompanionBehaviour candidate in CompanionBehaviour.All)
        {
            Character body = candidate != null ? candidate.Body : null;
            if (body != null && !body.IsDead() && Vector3.Distance(body.transform.position, this.transform.position) < 3f)
            {
                crew = candidate;
                break;
            }
        }
        if (crew == null)
        {
            return;
        }
        Vector3 facing = Facing();
        Character target = null;
        float distance = ShipCombat.CrewReach;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            // Players, tamed creatures and the crewman himself are never targets.
            if (candidate == null || candidate.IsDead() || candidate.IsPlayer() || candidate == crew.Body || candidate.IsTamed())
            {
                continue;
            }
            Vector3 flat = candidate.transform.position - this.transform.position;
            float range = flat.magnitude;
            // Range uses the full 3D distance and must lie between 3 and the shrinking best
            // distance, which starts at CrewReach, 50.
            if (range >= distance || range < 3f)
            {
                continue;
            }
            Vector3 flatTo = new Vector3(flat.x, 0f, flat.z);
            // The arc test is horizontal only, 70 degrees either side of Facing.
            if (flatTo.sqrMagnitude < 0.01f || Vector3.Angle(flatTo, facing) > 70f)
            {
                continue;
            }
            // Only targets the companion is willing to fight update the best distance, so a nearer
            // target it will not fight does not hide a farther one it will.
            if (crew.WillFight(candidate))
            {
                target = candidate;
                distance = range;
            }
        }
        Vector3 mark = target != null ? target.GetCenterPoint() : Vector3.zero;
        // Hostile ships are considered only when no character was chosen, and they must beat the
        // distance left by that search.
        if (target == null && ShipCombat.HostileShip != null)
        {
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                if (!(updater is Ship enemy) || enemy == null || enemy == Owner.Ship || !ShipCombat.HostileShip(enemy))
                {
                    continue;
                }
                Vector3 flat = enemy.transform.position - this.transform.position;
                Vector3 flatTo = new Vector3(flat.x, 0f, flat.z);
                if (flatTo.magnitude >= distance || flatTo.sqrMagnitude <= 1f || Vector3.Angle(flatTo, facing) > 70f)
                {
                    continue;
                }
                distance = flatTo.magnitude;
                mark = enemy.transform.position + Vector3.up * 1.2f;
            }
        }
        // A zero mark means nothing was found.
        if (mark == Vector3.zero)
        {
            return;
        }
        Container crate = Owner.Ship != null ? Owner.Ship.GetComponentInChildren<Container>() : null;
        Inventory inventory = crate != null ? crate.GetInventory() : null;
        // Ammo comes from the first Container found under the ship, bolts before arrows.
        ItemDrop.ItemData ammo = inventory != null ? inventory.GetAmmoItem("$ammo_bolts") ?? inventory.GetAmmoItem("$ammo_arrows") : null;
        if (ammo == null)
        {
            // With no ammo the crew waits 5 seconds before trying again.
            _nextShot = Time.time + 5f;
            return;
        }
        Vector3 dir = mark - (this.transform.position + Vector3.up * 0.4f);
        // The aim is lifted by 2% of the distance to allow for drop: a target 30 units away raises
        // the direction by 0.6.
        dir += Vector3.up * (dir.magnitude * 0.02f);
        Vector3 muzzle = this.transform.position + Vector3.up * ShipMount.MuzzleUp + dir.normalized * ShipMount.MuzzleOut;
        if (ShipCombat.Fire(crew.Body, muzzle, dir, ammo, ShipCombat.BallistaPierce))
        {
            inventory.RemoveItem(ammo, 1);
            // Crewed fire rests BallistaRest plus one second, 4 in all, against 3 for a manned
            // shot.
            _nextShot = Time.time + ShipCombat.BallistaRest + 1f;
        }
    }

    public string GetHoverText()
    {
        if (ShipArms.IsArms(Kind))
        {
            return ShipArms.Hover(this);
        }
        if (!ShipCombat.On || Owner == null)
        {
            return "";
        }
        string piece = Loc.T(Kind == 3 ? "shipyard_part_side_hook" : "shipyard_part_side_ballista");
        if (Kind == 3)
        {
            bool free = Time.time < _hookUntil;
            string text = piece + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T(free ? "seafight_hook_free" : "seafight_hook_throw");
            // Bit value 8 of the ship's MP_lsu_flags entry chooses which of the two plank labels
            // is shown.
            bool lowered = (Owner.View.GetZDO().GetInt("MP_lsu_flags", 0) & 8) != 0;
            return Shipyard.Localize(text + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Loc.T(lowered ? "seafight_plank_up" : "seafight_plank_down"));
        }
        if (ShipCombat.Manned == this)
        {
            return Shipyard.Localize(piece + "\n" + Loc.T("seafight_manning") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("seafight_leave"));
        }
        return Shipyard.Localize(piece + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("seafight_man"));
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverName()
    {
        return Loc.T("shipyard_title");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        // Holding the use key, other characters and remote players are ignored.
        if (hold || player == null || player != Player.m_localPlayer || Owner == null)
        {
            return false;
        }
        if (ShipArms.IsArms(Kind))
        {
            return ShipArms.Interact(this, player);
        }
        if (!ShipCombat.On)
        {
            return false;
        }
        if (Kind == 3)
        {
            if (alt)
            {
                bool lowered = (Owner.View.GetZDO().GetInt("MP_lsu_flags", 0) & 8) != 0;
                // Sends 1 when the bit is clear and 0 when it is set, toggling it through the
                // shipyard channel.
                Shipyard.Send(Owner.View, 8, lowered ? 0 : 1, 0, "", "");
                return true;
            }
            return Hook(player);
        }
        // Using a manned mount again releases it; otherwise it becomes the manned mount, replacing
        // any previous one.
        if (ShipCombat.Manned == this)
        {
            ShipCombat.Manned = null;
            player.Message(MessageHud.MessageType.Center, Loc.T("seafight_left_mount"));
            return true;
        }
        ShipCombat.Manned = this;
        player.Message(MessageHud.MessageType.Center, Loc.T("seafight_manned"));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    internal bool StillManned(Player player)
    {
        // this != null uses Unity's check for destroyed objects, so a removed mount counts as
        // unmanned; the gunner must stay alive and within 3.5 units.
        return this != null && Owner != null && player != null && !player.IsDead() && Vector3.Distance(player.transform.position, this.transform.position) < 3.5f;
    }

    /// <summary>Where the mount points.</summary>
    internal Vector3 Facing()
    {
        if (Side != 0)
        {
            // Side -1 faces along the hull's left side and +1 along its right.
            return Owner.transform.right * Side;
        }
        return Owner.transform.forward;
    }

    /// <summary>
    /// Fire along the gunner's aim, but a piece only answers inside its own arc: where the aim is
    /// too far off the piece's facing, this says so.
    /// </summary>
    internal void Fire(Player player)
    {
        if (ShipArms.IsArms(Kind))
        {
            ShipArms.Fire(this, player);
            return;
        }
        if (Time.time < _nextShot)
        {
            return;
        }
        Vector3 aim = ShipCombat.AimDirection(player);
        Vector3 flat = new Vector3(aim.x, 0f, aim.z);
        Vector3 heading = Facing();
        // A near-vertical aim with almost no horizontal part is refused as well, with a short 0.5
        // second pause before the next try.
        if (flat.sqrMagnitude < 0.001f || Vector3.Angle(flat, heading) > 70f)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("seafight_cant_aim"));
            _nextShot = Time.time + 0.5f;
            return;
        }
        ItemDrop.ItemData ammo = ShipCombat.Ammo(player);
        if (ammo == null)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("seafight_no_ammo"));
            _nextShot = Time.time + 1f;
            return;
        }
        // Unlike crewed fire, the shot goes exactly along the camera aim with no lift.
        Vector3 muzzle = this.transform.position + Vector3.up * ShipMount.MuzzleUp + aim.normalized * ShipMount.MuzzleOut;
        if (!ShipCombat.Fire(player, muzzle, aim, ammo, ShipCombat.BallistaPierce))
        {
            return;
        }
        player.GetInventory().RemoveItem(ammo, 1);
        _nextShot = Time.time + ShipCombat.BallistaRest;
    }

    private bool Hook(Player player)
    {
        // Using the harpoon while the hook is active releases it instead of throwing again.
        Ship own = Owner.Ship;
        if (Time.time < _hookUntil)
        {
            _hookUntil = 0f;
            DropRope();
            player.Message(MessageHud.MessageType.Center, Loc.T("seafight_hook_freed"));
            return true;
        }
        Ship other = ShipCombat.HookTarget(own, Side);
        if (other == null)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("seafight_hook_miss"));
            return false;
        }
        ZNetView otherView = other.GetComponent<ZNetView>();
        ZNetView ownView = own.GetComponent<ZNetView>();
        if (otherView == null || ownView == null || !otherView.IsValid() || !ownView.IsValid())
        {
            return false;
        }
        // Rest distance grows with hull beam: a beam of 4 gives (4 + 3) × 0.5 + 2.5 = 6.
        float rest = (Owner.HullBeam + 3f) * 0.5f + 2.5f;
        // Each ship is asked to pull toward the other, with different final factors for the target
        // and the own ship.
        ShipyardShip.AskPull(other, ownView.GetZDO().m_uid, own.transform.position, 25f, rest, 1.2f);
        ShipyardShip.AskPull(own, otherView.GetZDO().m_uid, other.transform.position, 25f, rest, 0.6f);
        _hookUntil = Time.time + ShipCombat.HookSeconds;
        ShowRope(other.transform);
        player.Message(MessageHud.MessageType.Center, Loc.T("seafight_hooked"));
        return true;
    }

    private void ShowRope(Transform to)
    {
        if (_rope == null)
        {
            // The LineRenderer is added on first use and reused after that; DropRope only hides
            // it.
            _rope = this.gameObject.AddComponent<LineRenderer>();
            if (_ropeMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                // If the shader is missing the material stays null, and later calls search for it
                // again.
                _ropeMaterial = shader != null ? new Material(shader) : null;
            }
            _rope.sharedMaterial = _ropeMaterial;
            _rope.startWidth = 0.05f;
            _rope.endWidth = 0.05f;
            _rope.startColor = new Color(0.35f, 0.28f, 0.2f, 1f);
            _rope.endColor = new Color(0.35f, 0.28f, 0.2f, 1f);
            _rope.positionCount = 2;
            _rope.useWorldSpace = true;
        }
        _ropeTo = to;
        _rope.enabled = true;
    }

    private void DropRope()
    {
        _ropeTo = null;
        if (_rope != null)
        {
            _rope.enabled = false;
        }
    }

    private void LateUpdate()
    {
        if (_rope == null || !_rope.enabled)
        {
            return;
        }
        // The rope hides itself when its target is destroyed or the hook time runs out, even if no
        // one releases it.
        if (_ropeTo == null || Time.time >= _hookUntil)
        {
            DropRope();
            return;
        }
        _rope.SetPosition(0, this.transform.position);
        // The far end is raised 1.2 units, the same height crewed ballistae aim at on hostile
        // ships.
        _rope.SetPosition(1, _ropeTo.position + Vector3.up * 1.2f);
    }
}
