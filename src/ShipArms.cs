using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The weapons a ship can carry: a harpoon fired from its mount on a line that hooks what it
    /// hits, a sling that lobs clay pots that burn where they break, and a war horn that buffs
    /// whoever blows it. Tamed creatures and other players are never damaged by them.
    /// </summary>
    [HarmonyPatch]
    internal static class ShipArms
    {
        /// <summary>The thrown spear. Its own prefab, cloned from the spear the game makes from chitin.</summary>
        internal const string HarpoonItem = "MP_ShipHarpoon";

        /// <summary>The clay pot the sling hurls, cloned from the game's ooze bomb.</summary>
        internal const string PotItem = "MP_FirePot";

        /// <summary>The horn's status effect.</summary>
        internal const string HornEffect = "MP_SE_WarHorn";

        /// <summary>The routed call that asks the owner of a hooked creature to pull it along the line.</summary>
        internal const string TugRpc = "MP_ShipArmsTug";

        /// <summary>The routed call that puts one projectile on everyone's screen.</summary>
        internal const string FlightRpc = "MP_ShipArmsFlight";

        /// <summary>Metres a harpoon line reaches.</summary>
        internal const float Reach = 40f;

        /// <summary>The shortest a line will wind in to.</summary>
        internal const float MinLine = 5f;

        /// <summary>Metres per second a line is wound in at most.</summary>
        internal const float ReelSpeed = 3f;

        /// <summary>How hard the pointed end goes in - a spear is pierce, not the swing of one.</summary>
        internal const float HarpoonPierce = 30f;

        /// <summary>How hard each tick of a bleeding harpoon cuts.</summary>
        internal const float BleedSlash = 3f;

        /// <summary>How many ticks a harpoon wound bleeds for.</summary>
        internal const int BleedTicks = 5;

        /// <summary>Seconds before a harpoon mount can fire again.</summary>
        internal const float HarpoonRest = 2.5f;

        /// <summary>Seconds before a sling can throw again.</summary>
        internal const float SlingRest = 3f;

        /// <summary>Seconds a pot is held to wind up to full power.</summary>
        internal const float ChargeTime = 1.6f;

        /// <summary>Fire damage a burst pot does.</summary>
        internal const float PotFire = 22f;

        /// <summary>Blunt damage a burst pot does to creatures.</summary>
        internal const float PotBlunt = 6f;

        /// <summary>Metres from where a pot bursts that something is hurt by it.</summary>
        internal const float PotRadius = 3f;

        /// <summary>How long the horn rests between blasts.</summary>
        internal const float HornRest = 180f;

        internal const float SightFactor = 3f;

        /// <summary>Seconds the horn's buff lasts.</summary>
        internal const float HornSeconds = 45f;

        internal const float DragonRam = 1.5f;

        internal const float DragonStamina = 1.5f;

        /// <summary>The flight kind of a fired harpoon.</summary>
        internal const int FlightHarpoon = 1;

        /// <summary>The flight kind of a lobbed pot.</summary>
        internal const int FlightPot = 2;

        /// <summary>
        /// Mount kinds and the bow side are matched against the numbers ShipMount and ShipyardShip
        /// carry; a mount of any other kind is not one of these weapons and is left alone here.
        /// </summary>
        private const int KindHarpoon = 4;
        private const int KindSling = 5;
        private const int KindShield = 6;
        private const int KindHorn = 8;
        private const int SideBow = 0;

        /// <summary>
        /// The verbs and line modes go through the ship's Arms.Ask, so the numbers have to agree
        /// with whatever reads them there; a changed value sends a different request.
        /// </summary>
        private const int VerbHook = 1;
        private const int VerbReel = 2;
        private const int VerbCut = 3;
        private const int LineHold = 0;
        private const int LineReel = 1;

        /// <summary>Whether the ship weapons are switched on.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>The key that winds a harpoon line in or holds it.</summary>
        internal static ConfigEntry<KeyboardShortcut> ReelKey;

        /// <summary>The key that cuts a harpoon line.</summary>
        internal static ConfigEntry<KeyboardShortcut> CutKey;

        /// <summary>Whether the items have been built yet.</summary>
        private static bool _made;

        /// <summary>The harpoon's recipe, switched with the feature.</summary>
        private static Recipe _harpoonRecipe;

        /// <summary>The clay pot's own recipe, shut off with the rest.</summary>
        private static Recipe _potRecipe;

        /// <summary>The horn's status effect.</summary>
        private static SE_Stats _horn;

        /// <summary>The mount a pot is being wound up on, and when.</summary>
        private static ShipMount _charging;

        /// <summary>When the charge on <see cref="_charging"/> began.</summary>
        private static float _chargeStart;

        /// <summary>When the next power note may be shown while charging.</summary>
        private static float _nextPowerNote;

        /// <summary>Cached layer mask for aim rays.</summary>
        private static int _mask;

        /// <summary>When each mount may fire again.</summary>
        private static readonly Dictionary<ShipMount, float> NextShot = new Dictionary<ShipMount, float>();

        /// <summary>The raycast filter every aim and collision test here uses.</summary>
        internal static int Mask
        {
            get
            {
                // The mask is built on first use and kept. A mask of zero would match nothing, so
                // zero is read as "not built yet".
                if (_mask == 0)
                {
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv", "hitbox");
                }

                return _mask;
            }
        }

        /// <summary>Whether a mount's kind is one of these weapons, as opposed to a plain cannon.</summary>
        internal static bool IsArms(int kind)
        {
            return kind == KindHarpoon || kind == KindSling || kind == KindHorn;
        }

        /// <summary>Whether they work at all - only while the Shipyard does too.</summary>
        internal static bool On { get { return Enabled != null && Enabled.Value && Shipyard.On; } }

        /// <summary>Whether a mount can actually fire one - which needs the sea fight as well.</summary>
        internal static bool Firing { get { return On && ShipCombat.On; } }

        /// <summary>
        /// Puts the two items and the horn's effect in, and hooks the config and the item registration
        /// so the recipes follow the setting.
        /// </summary>
        internal static void Register()
        {
            // Register may be called more than once, but the items, the horn and the event hooks
            // must only be made once, or Apply would be subscribed twice and the items added
            // twice.
            if (_made)
            {
                return;
            }

            // The flag is set before the work, so a throw partway through is not retried on a
            // later call; the weapons simply stay out for the session.
            _made = true;
            try
            {
                _harpoonRecipe = MakeItem(HarpoonItem, "SpearChitin", "shiparms_harpoon_name", "shiparms_harpoon_desc", CraftingStations.Forge, 4, new Color(0.62f, 0.6f, 0.58f), new RequirementConfig { Item = "Wood", Amount = 4 }, new RequirementConfig { Item = "Iron", Amount = 2 }, new RequirementConfig { Item = "LeatherScraps", Amount = 2 });
                _potRecipe = MakeItem(PotItem, "BombOoze", "shiparms_pot_name", "shiparms_pot_desc", CraftingStations.Workbench, 4, ShipyardFrame.Clay, new RequirementConfig { Item = "Tar", Amount = 2 }, new RequirementConfig { Item = "Resin", Amount = 4 }, new RequirementConfig { Item = "Coal", Amount = 4 });

                MakeHorn();

                // Apply runs on every synced config change and again once the item manager has
                // registered its items, because the recipes can only be switched once they exist.
                ConfigSync.Changed += Apply;
                ItemManager.OnItemsRegistered += Apply;
                Apply();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Viking ship weapons could not be made, so they are unavailable this session. " + ex.Message);
            }
        }

        /// <summary>
        /// Clones one of the game's own items into something with this weapon's name, weight and
        /// recipe, so the item's own model is what gets seen.
        /// </summary>
        private static Recipe MakeItem(string name, string from, string nameKey, string descKey, string station, int amount, Color tint, params RequirementConfig[] needs)
        {
            if (PrefabManager.Instance.GetPrefab(from) == null)
            {
                Plugin.Log.LogWarning("Viking ship weapons could not find the game's " + from + ", so " + name + " is unavailable this session.");
                // A null recipe is a normal outcome here; Apply skips it, and the item is simply
                // not offered.
                return null;
            }

            CustomItem item = new CustomItem(name, from, new ItemConfig { Name = Loc.Token(nameKey), Description = Loc.Token(descKey), CraftingStation = station, Amount = amount, Requirements = needs });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop?.m_itemData?.m_shared;
            if (shared != null)
            {
                // As a material it cannot be equipped or swung, so the spear and the bomb it came
                // from only serve as ammunition for the mounts.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_maxStackSize = 20;
                shared.m_weight = 1f;
                shared.m_teleportable = true;

                // They are never worn or drawn, so the status effects of the item they were cloned
                // from go.
                shared.m_equipStatusEffect = null;
                shared.m_attackStatusEffect = null;
                shared.m_setStatusEffect = null;

                // Not for trading.
                shared.m_value = 0;
            }

            if (item.ItemPrefab != null)
            {
                // Every material is tinted, so a copy does not read as the item it was cloned from.
                foreach (Renderer renderer in item.ItemPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null || renderer is ParticleSystemRenderer)
                    {
                        continue;
                    }

                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        if (materials[i] != null && materials[i].HasProperty("_Color"))
                        {
                            // A new material is made for each slot so the tint lands on this copy
                            // only; writing to the shared material would also tint the game's own
                            // spear or bomb.
                            Material changed = new Material(materials[i]);
                            Color tone = changed.GetColor("_Color");
                            // The tint multiplies each channel and leaves alpha alone. For example
                            // a grey of 0.8 under the harpoon's red of 0.62 becomes about 0.5.
                            changed.SetColor("_Color", new Color(tone.r * tint.r, tone.g * tint.g, tone.b * tint.b, tone.a));
                            materials[i] = changed;
                        }
                    }

                    renderer.sharedMaterials = materials;
                }

                // A copy keeps none of the original's particles or lights.
                foreach (ParticleSystem particles in item.ItemPrefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Particles on the root object are left running, since turning off the root
                    // would switch off the whole item.
                    if (particles.gameObject != item.ItemPrefab)
                    {
                        particles.gameObject.SetActive(false);
                    }
                }

                foreach (Light light in item.ItemPrefab.GetComponentsInChildren<Light>(true))
                {
                    light.enabled = false;
                }
            }

            return ItemManager.Instance.AddItem(item) ? item.Recipe?.Recipe : null;
        }

        /// <summary>
        /// Makes the horn's status effect: more damage and faster stamina regeneration while it lasts.
        /// </summary>
        private static void MakeHorn()
        {
            _horn = ScriptableObject.CreateInstance<SE_Stats>();
            _horn.name = HornEffect;
            _horn.m_name = Loc.Token("shiparms_horn_se_name");
            _horn.m_tooltip = Loc.Token("shiparms_horn_se_tip");
            _horn.m_ttl = HornSeconds;
            _horn.m_modifyAttackSkill = Skills.SkillType.All;
            _horn.m_damageModifier = 1.1f;
            _horn.m_staminaRegenMultiplier = 1.25f;

            // If the effect cannot be added, _horn goes null so Horn and the icon code treat the
            // horn as having no buff rather than handing out an unregistered one.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_horn, false)))
            {
                _horn = null;
            }
        }

        /// <summary>
        /// Switches the recipes with the feature and lets go of any weapon still manned, so turning it
        /// off in the middle of a voyage stops rather than finishes.
        /// </summary>
        internal static void Apply()
        {
            if (_harpoonRecipe != null)
            {
                _harpoonRecipe.m_enabled = On;
            }

            if (_potRecipe != null)
            {
                _potRecipe.m_enabled = On;
            }

            // Turning the feature or sea combat off in mid-voyage lets go of a manned harpoon,
            // sling or horn. A plain cannon stays manned, since IsArms is false for it.
            if (!Firing && ShipCombat.Manned != null && IsArms(ShipCombat.Manned.Kind))
            {
                ShipCombat.Manned = null;
            }

            if (!Firing)
            {
                _charging = null;
            }
        }

        /// <summary>The spear's and the pot's pictures, and an icon for the horn's effect.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void DrawIcons()
        {
            // A server with no screen has no render camera, so no pictures are drawn there.
            if (GUIManager.IsHeadless())
            {
                return;
            }

            try
            {
                Draw(HarpoonItem);
                Draw(PotItem);

                if (_horn != null && _horn.m_icon == null)
                {
                    // Falls through to the next name when an item is missing, so the horn ends up
                    // with the first icon found, or none.
                    _horn.m_icon = IconOf("TankardAnniversary") ?? IconOf("Tankard") ?? IconOf(HarpoonItem);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Viking ship weapons could not draw their pictures: " + ex.Message);
            }
        }

        /// <summary>The first icon of one of the game's own items, for a read-out to borrow - null if there is not one.</summary>
        private static Sprite IconOf(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = drop?.m_itemData?.m_shared != null ? drop.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        /// <summary>Gives one of these items its picture, unless it already has one this run.</summary>
        private static void Draw(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData?.m_shared == null || drop.m_itemData.m_shared.m_icons == null)
            {
                return;
            }

            // Already drawn this run.
            Sprite[] have = drop.m_itemData.m_shared.m_icons;
            // The rendered sprite is named with this prefix, so a second ObjectDB.Awake in the
            // same run finds its own picture and does not render again.
            if (have.Length > 0 && have[0] != null && have[0].name.StartsWith("MP_ShipArmsIcon", StringComparison.Ordinal))
            {
                return;
            }

            Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab) { Rotation = RenderManager.IsometricRotation, Width = 128, Height = 128, ParticleSimulationTime = -1 });
            if (icon != null)
            {
                icon.name = "MP_ShipArmsIcon_" + name;
                drop.m_itemData.m_shared.m_icons = new[] { icon };
            }
        }

        /// <summary>
        /// Forgets anything this session was firing, and registers the routed calls shots and tugs
        /// are shared over.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterRpcs()
        {
            // Cooldowns and a half-wound pot from an earlier session would otherwise carry into
            // the next world, keyed on mounts that are gone.
            NextShot.Clear();
            _charging = null;
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            try
            {
                // Both calls are registered on every game start; if registering fails the shots
                // still work locally but nobody else sees them.
                ZRoutedRpc.instance.Register<ZDOID, Vector3, float>(TugRpc, OnTug);
                ZRoutedRpc.instance.Register<int, Vector3, Vector3>(FlightRpc, OnFlight);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Viking ship weapons could not be shared with other players this session: " + ex.Message);
            }
        }

        /// <summary>On the owner of a hooked creature, pulls it towards a point for a moment.</summary>
        private static void OnTug(long sender, ZDOID id, Vector3 point, float speed)
        {
            if (ZNetScene.instance == null)
            {
                return;
            }

            GameObject hull = ZNetScene.instance.FindInstance(id);
            ZNetView net = hull != null ? hull.GetComponent<ZNetView>() : null;
            // Only the owner may move a creature, and only creatures are tugged this way; ships
            // and other objects are ignored even when named by a valid id.
            if (net == null || !net.IsValid() || !net.IsOwner() || hull.GetComponent<Character>() == null)
            {
                return;
            }

            HarpoonTug tug = hull.GetComponent<HarpoonTug>() ?? hull.AddComponent<HarpoonTug>();
            tug.Point = point;
            // The speed is clamped, so a caller cannot ask for a pull faster than ReelSpeed or a
            // negative one.
            tug.Speed = Mathf.Clamp(speed, 0f, ReelSpeed);
            // The pull lasts a little under half a second, so the tug stops by itself unless the
            // owner keeps being asked to pull.
            tug.Until = Time.time + 0.45f;
        }

        /// <summary>Another player's shot, put on this screen - nothing here is done to the world, and the shooter already has the hit.</summary>
        private static void OnFlight(long sender, int kind, Vector3 from, Vector3 velocity)
        {
            // The shooter already drew its own flight, and a shot more than 150 metres from the
            // local player is not drawn at all.
            if (sender == ZNet.GetUID() || Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, from) > 150f)
            {
                return;
            }

            ShipArmsFlight.Launch(kind, from, velocity, false, null, null);
        }

        /// <summary>The hover text of a weapon mount - what it is, and how a player drives it.</summary>
        internal static string Hover(ShipMount mount)
        {
            string part = Loc.T("shipyard_part_" + PartKey(mount));
            if (!On)
            {
                return Shipyard.Localize(part + "\n" + Loc.T("shiparms_off"));
            }

            if (mount.Kind == KindHorn)
            {
                // The horn needs no sea combat, so it is handled before that check; a ship without
                // Arms reads as ready.
                float wait = mount.Owner.Arms != null ? mount.Owner.Arms.HornWait() : 0f;
                string use = wait > 0f ? Loc.T("shiparms_horn_wait", Mathf.CeilToInt(wait)) : "[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("shiparms_horn_blow");
                return Shipyard.Localize(part + "\n" + use);
            }

            if (!ShipCombat.On)
            {
                return Shipyard.Localize(part + "\n" + Loc.T("shiparms_needs_combat"));
            }

            string load = AmmoLine(mount);
            if (ShipCombat.Manned == mount)
            {
                string drive = mount.Kind == KindHarpoon
                    ? Loc.T("shiparms_harpoon_how") + ExtraKeys()
                    : Loc.T("shiparms_sling_how");
                return Shipyard.Localize(part + "\n" + load + ReachLine(mount) + "\n" + drive + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("seafight_leave"));
            }

            return Shipyard.Localize(part + "\n" + load + ReachLine(mount) + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("seafight_man"));
        }

        /// <summary>The harpoon's reach, for its hover text.</summary>
        private static string ReachLine(ShipMount mount)
        {
            return mount.Kind != KindHarpoon ? "" : "\n" + Loc.T("shiparms_reach", Mathf.RoundToInt(Reach));
        }

        /// <summary>The read-out line: how many of the ammo this mount draws on you have with you.</summary>
        private static string AmmoLine(ShipMount mount)
        {
            bool harpoon = mount.Kind == KindHarpoon;
            string prefab = harpoon ? HarpoonItem : PotItem;
            int count = 0;
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                count += Count(local.GetInventory(), prefab);
            }

            // The ship's own storage counts beside the gunner's pack.
            Container locker = mount.Owner != null && mount.Owner.Ship != null ? mount.Owner.Ship.GetComponentInChildren<Container>() : null;
            if (locker != null)
            {
                count += Count(locker.GetInventory(), prefab);
            }

            string line = Loc.T(harpoon ? "shiparms_harpoon_name" : "shiparms_pot_name") + ": " + count;
            // With none at hand the line is coloured as a warning.
            return count > 0 ? line : "<color=#d9a066>" + line + "</color>";
        }

        /// <summary>How many of one prefab a bag holds, stacks and all.</summary>
        private static int Count(Inventory bag, string prefab)
        {
            int total = 0;
            if (bag == null)
            {
                return 0;
            }

            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item?.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
                {
                    total += item.m_stack;
                }
            }

            return total;
        }

        /// <summary>Which key a mount's part name is looked up under.</summary>
        private static string PartKey(ShipMount mount)
        {
            if (mount.Kind == KindHorn)
            {
                return "side_horn";
            }

            return (mount.Side == SideBow ? "bow_" : "side_") + (mount.Kind == KindHarpoon ? "harpoon" : "sling");
        }

        /// <summary>Where a new projectile starts: above the mount and out along the aim.</summary>
        internal static Vector3 Muzzle(ShipMount mount, Vector3 aim)
        {
            // ChargeTime is used here as a length, 1.6 metres out along the aim, so changing the
            // wind-up time also moves where shots start.
            return mount.transform.position + Vector3.up * 0.9f + aim.normalized * ChargeTime;
        }

        /// <summary>
        /// The point a shot aimed from the camera comes to, and what it struck - the nearest collider
        /// ahead of the muzzle that is neither the own ship nor the player, or else the end of its reach.
        /// </summary>
        internal static Vector3 AimPoint(ShipMount mount, Player player, Vector3 aim, float reach, out Collider hitCollider)
        {
            hitCollider = null;
            Vector3 muzzle = Muzzle(mount, aim);
            Transform own = mount.Owner.transform;
            // The ray runs from the camera so the shot lands where the crosshair points, and is
            // lengthened by the camera-to-muzzle gap so it still reaches as far past the muzzle.
            Vector3 origin = GameCamera.instance != null ? GameCamera.instance.transform.position : muzzle;
            Vector3 point = muzzle + aim.normalized * reach;
            float span = Vector3.Distance(origin, muzzle) + reach;

            RaycastHit[] all = Physics.RaycastAll(origin, aim.normalized, span, Mask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first before the
            // first usable one is taken.
            Array.Sort(all, delegate(RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });
            foreach (RaycastHit hit in all)
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(own))
                {
                    continue;
                }

                if (player != null && hit.collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }

                // Anything behind the muzzle, between the camera and the mount, is skipped so a
                // shot cannot strike what lies behind the gunner.
                if (Vector3.Dot(hit.point - muzzle, aim) < 0f)
                {
                    continue;
                }

                hitCollider = hit.collider;
                point = hit.point;
                break;
            }

            return point;
        }

        /// <summary>The reel and cut keys, for the read-outs that tell a player about them.</summary>
        internal static string ExtraKeys()
        {
            bool reel = ReelKey != null && ReelKey.Value.MainKey != KeyCode.None;
            bool cut = CutKey != null && CutKey.Value.MainKey != KeyCode.None;
            if (reel && cut)
            {
                return " " + Loc.T("shiparms_keys_both", KeyName(ReelKey), KeyName(CutKey));
            }

            return reel ? " " + Loc.T("shiparms_keys_reel", KeyName(ReelKey)) : cut ? " " + Loc.T("shiparms_keys_cut", KeyName(CutKey)) : "";
        }

        /// <summary>A key as a read-out has to say it.</summary>
        internal static string KeyName(ConfigEntry<KeyboardShortcut> key)
        {
            return key == null || key.Value.MainKey == KeyCode.None ? "-" : key.Value.ToString();
        }

        /// <summary>
        /// Using a weapon mount: blows the horn, or mans or leaves a harpoon or sling - or cuts the
        /// line when leaving a harpoon that has one out.
        /// </summary>
        internal static bool Interact(ShipMount mount, Player player)
        {
            if (!On)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_off"));
                return false;
            }

            if (mount.Kind == KindHorn)
            {
                // The horn is blown straight away; it is never manned, so ShipCombat.Manned is not
                // touched.
                return mount.Owner.Arms != null && mount.Owner.Arms.Blow(player, mount.Slot);
            }

            if (!ShipCombat.On)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_needs_combat"));
                return false;
            }

            if (ShipCombat.Manned == mount)
            {
                // Using a manned harpoon that has a line out cuts the line and keeps the mount
                // manned; a second use then leaves it.
                if (mount.Kind == KindHarpoon && mount.Owner.Arms != null && mount.Owner.Arms.HasLine(mount.Slot))
                {
                    Cut(mount, player);
                    return true;
                }

                ShipCombat.Manned = null;
                _charging = null;
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_left"));
                return true;
            }

            ShipCombat.Manned = mount;
            ((Character)player).Message(MessageHud.MessageType.Center, mount.Kind == KindHarpoon ? Loc.T("shiparms_harpoon_manned") + ExtraKeys() : Loc.T("shiparms_sling_manned"));
            return true;
        }

        /// <summary>
        /// The attack button on a manned mount: fires the harpoon, reels a line already out, or starts
        /// winding up a pot.
        /// </summary>
        internal static void Fire(ShipMount mount, Player player)
        {
            if (!Firing || mount.Owner == null || mount.Owner.Arms == null)
            {
                return;
            }

            if (mount.Kind == KindHarpoon)
            {
                if (mount.Owner.Arms.HasLine(mount.Slot))
                {
                    // With a line out the attack button only flips reel and hold, and only on the
                    // frame it goes down, so holding it does not flip the mode on every frame.
                    if (Keys.ButtonDown("Attack") || Keys.ButtonDown("JoyAttack"))
                    {
                        Reel(mount, player);
                    }

                    return;
                }

                Shoot(mount, player);
                return;
            }

            if (mount.Kind == KindSling)
            {
                // A pot already winding on this mount, or a mount still resting, starts nothing
                // new.
                if (_charging == mount || Ready(mount) > 0f)
                {
                    return;
                }

                Inventory bag;
                if (FindAmmo(player, mount, PotItem, out bag) == null)
                {
                    ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_no_pots"));
                    // An empty pot search also rests the mount for a second, so holding the button
                    // does not post the message every frame.
                    NextShot[mount] = Time.time + 1f;
                    return;
                }

                _charging = mount;
                _chargeStart = Time.time;
                _nextPowerNote = 0f;
            }
        }

        /// <summary>Seconds until a mount may fire again.</summary>
        private static float Ready(ShipMount mount)
        {
            float next;
            if (!NextShot.TryGetValue(mount, out next))
            {
                return 0f;
            }

            return Mathf.Max(0f, next - Time.time);
        }

        /// <summary>Whether an aim lies within the mount's arc.</summary>
        private static bool Aimed(ShipMount mount, Vector3 aim)
        {
            Vector3 flat = new Vector3(aim.x, 0f, aim.z);
            // The arc is judged on the level: a straight up or down aim has no flat part and is
            // refused. Within 75 degrees either side of Facing is allowed, 150 degrees in all.
            return flat.sqrMagnitude > 0.001f && Vector3.Angle(flat, mount.Facing()) <= 75f;
        }

        /// <summary>Ammo from the player's pack first, else from the ship's storage if nobody has it open.</summary>
        internal static ItemDrop.ItemData FindAmmo(Player player, ShipMount mount, string prefab, out Inventory from)
        {
            from = player.GetInventory();
            ItemDrop.ItemData found = Find(from, prefab);
            if (found != null)
            {
                return found;
            }

            Container locker = mount.Owner.Ship != null ? mount.Owner.Ship.GetComponentInChildren<Container>() : null;
            // A locker someone has open is not drawn from, so its contents are not changed under
            // that player.
            from = locker != null && !locker.IsInUse() ? locker.GetInventory() : null;
            if (from == null)
            {
                return null;
            }

            return Find(from, prefab);
        }

        /// <summary>The first stack of one prefab in a bag.</summary>
        private static ItemDrop.ItemData Find(Inventory bag, string prefab)
        {
            if (bag == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item?.m_dropPrefab != null && item.m_dropPrefab.name == prefab)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Fires a harpoon: spends one, shows the flight, damages what it struck and, within reach,
        /// hooks a line onto it.
        /// </summary>
        private static void Shoot(ShipMount mount, Player player)
        {
            if (Ready(mount) > 0f)
            {
                return;
            }

            Vector3 aim = ShipCombat.AimDirection(player);
            if (!Aimed(mount, aim))
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("seafight_cant_aim"));
                // A bad aim rests the mount half a second, so the refusal is not repeated every
                // frame.
                NextShot[mount] = Time.time + 0.5f;
                return;
            }

            Inventory bag;
            ItemDrop.ItemData harpoon = FindAmmo(player, mount, HarpoonItem, out bag);
            if (harpoon == null)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_no_harpoons"));
                NextShot[mount] = Time.time + 1f;
                return;
            }

            // The harpoon is spent and the rest starts before the hit is worked out, so a miss or
            // a target out of reach still costs one.
            bag.RemoveItem(harpoon, 1);
            NextShot[mount] = Time.time + HarpoonRest;

            Vector3 muzzle = Muzzle(mount, aim);
            Transform own = mount.Owner.transform;
            Collider struck;
            // The aim is traced to 120 metres, past the 40-metre reach, so a hit beyond the reach
            // can still be named with its distance.
            Vector3 point = AimPoint(mount, player, aim, 120f, out struck);
            float distance = Vector3.Distance(muzzle, point);
            Vector3 velocity = (point - muzzle).normalized * 70f;
            // The local flight is cut short at the hit or at the reach, whichever is nearer. The
            // copies sent to others carry no range.
            ShipArmsFlight.Launch(FlightHarpoon, muzzle, velocity, false, null, null).Range = Mathf.Min(distance, Reach);
            Broadcast(FlightHarpoon, muzzle, velocity);
            LivingWater.Sound("sfx_grapplinghook_fire", muzzle, 0.8f);
            LivingWater.Sound("sfx_arbalest_fire", muzzle, 0.5f);

            if (struck != null && distance > Reach)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_too_far_m", Mathf.RoundToInt(distance), Mathf.RoundToInt(Reach)));
                return;
            }

            if (struck == null)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_missed"));
                return;
            }

            Character creature = struck.GetComponentInParent<Character>();
            Ship ship = struck.GetComponentInParent<Ship>();
            GameObject target = null;
            // Players, the dead and tamed creatures take no harm and are not hooked.
            if (creature != null && !creature.IsPlayer() && !creature.IsDead() && !creature.IsTamed())
            {
                target = creature.gameObject;
                HitData hit = Hit(player, point, aim, struck);
                hit.m_damage.m_pierce = HarpoonPierce;
                creature.Damage(hit);
                (creature.gameObject.GetComponent<HarpoonBleed>() ?? creature.gameObject.AddComponent<HarpoonBleed>()).Begin(player);
            }
            else if (ship != null && ship.transform != own)
            {
                target = ship.gameObject;
                WearNTear wear = ship.GetComponent<WearNTear>();
                if (wear != null)
                {
                    HitData hullHit = Hit(player, point, aim, struck);
                    hullHit.m_damage.m_pierce = HarpoonPierce;
                    wear.Damage(hullHit);
                }
            }

            ZNetView net = target != null ? target.GetComponent<ZNetView>() : null;
            if (net == null || !net.IsValid())
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_missed"));
                return;
            }

            // The hook point is kept in the target's own space so it moves with the target, and is
            // held within 12 metres of its origin.
            Vector3 anchor = target.transform.InverseTransformPoint(point);
            if (anchor.magnitude > 12f)
            {
                anchor = anchor.normalized * 12f;
            }

            // The line starts one metre longer than the shot, so hooking does not pull at once.
            mount.Owner.Arms.Ask(VerbHook, mount.Slot, net.GetZDO().m_uid, anchor, distance + 1f, LineHold);
            ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_hooked") + ExtraKeys());
        }

        /// <summary>What one blow from these weapons does to whoever or whatever it struck.</summary>
        internal static HitData Hit(Player player, Vector3 point, Vector3 dir, Collider collider)
        {
            HitData hit = new HitData
            {
                m_point = point,
                m_dir = dir.normalized,
                m_hitCollider = collider,
                m_toolTier = 2,
                m_skill = Skills.SkillType.Spears,
                m_hitType = HitData.HitType.Turret,
                m_ranged = true,
                m_itemWorldLevel = (byte)Game.m_worldLevel
            };
            hit.SetAttacker(player);
            return hit;
        }

        /// <summary>Puts one projectile on every other player's screen.</summary>
        internal static void Broadcast(int kind, Vector3 from, Vector3 velocity)
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, FlightRpc, kind, from, velocity);
            }
        }

        /// <summary>Winds this mount's line in or holds it - the same button does both.</summary>
        private static void Reel(ShipMount mount, Player player)
        {
            // The same button flips between winding in and holding: reeling goes to hold, and
            // anything else goes to reel.
            int mode = mount.Owner.Arms.ModeOf(mount.Slot) == LineReel ? LineHold : LineReel;
            mount.Owner.Arms.Ask(VerbReel, mount.Slot, ZDOID.None, Vector3.zero, 0f, mode);
            ((Character)player).Message(MessageHud.MessageType.Center, Loc.T(mode == LineReel ? "shiparms_reeling" : "shiparms_holding"));
        }

        /// <summary>Stops the line winding in.</summary>
        private static void Hold(ShipMount mount, Player player)
        {
            if (mount.Owner.Arms.ModeOf(mount.Slot) == LineHold)
            {
                return;
            }

            mount.Owner.Arms.Ask(VerbReel, mount.Slot, ZDOID.None, Vector3.zero, 0f, LineHold);
            ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_holding"));
        }

        /// <summary>Cuts the line.</summary>
        private static void Cut(ShipMount mount, Player player)
        {
            mount.Owner.Arms.Ask(VerbCut, mount.Slot, ZDOID.None, Vector3.zero, 0f, LineHold);
            ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_cut"));
        }

        /// <summary>Whether a chat box, the console, a menu or the map has the keys.</summary>
        private static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
        }

        /// <summary>The keys of a manned weapon: the sling's wind-up, and reeling, holding or cutting a harpoon line.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Controls(Player __instance)
        {
            // Update runs for every player in view, but only the local one drives a mount.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            ShipMount mount = ShipCombat.Manned;
            if (mount == null || !IsArms(mount.Kind) || !Firing || mount.Owner == null || mount.Owner.Arms == null)
            {
                // Once the gunner leaves, the weapon is no kind of these arms, or firing is off,
                // any pot being wound is dropped.
                _charging = null;
                return;
            }

            try
            {
                if (mount.Kind == KindSling)
                {
                    Charge(mount, __instance);
                    return;
                }

                // While a chat box, menu or the map has the keys, the line keys do nothing, so
                // typing cannot cut a line.
                if (mount.Kind != KindHarpoon || Typing() || !mount.Owner.Arms.HasLine(mount.Slot))
                {
                    return;
                }

                if (ReelKey != null && Shortcuts.Down(ReelKey.Value))
                {
                    Reel(mount, __instance);
                }
                else if (Keys.ButtonDown("Block") || Keys.ButtonDown("JoyBlock"))
                {
                    Hold(mount, __instance);
                }
                else if (Keys.ButtonDown("Jump") || Keys.ButtonDown("JoyJump") || (CutKey != null && Shortcuts.Down(CutKey.Value)))
                {
                    Cut(mount, __instance);
                }
            }
            catch (Exception ex)
            {
                _charging = null;
                Plugin.Log.LogDebug("Viking ship weapons tripped on a key: " + ex.Message);
            }
        }

        /// <summary>While the attack button is held the pot winds up; on release it is thrown.</summary>
        private static void Charge(ShipMount mount, Player player)
        {
            if (_charging != mount)
            {
                return;
            }

            // Power climbs from 0 to 1 over ChargeTime and then stays at 1; 0.8 seconds in gives
            // 0.5.
            float power = Mathf.Clamp01((Time.time - _chargeStart) / ChargeTime);
            if (Keys.Button("Attack") || Keys.Button("JoyAttack"))
            {
                if (Time.time >= _nextPowerNote)
                {
                    _nextPowerNote = Time.time + 0.25f;
                    ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_power", Mathf.RoundToInt(power * 100f)));
                }

                return;
            }

            // The charge is cleared first, so a bad aim or an empty bag on release ends the
            // wind-up without throwing or starting the rest.
            _charging = null;
            Vector3 aim = ShipCombat.AimDirection(player);
            if (!Aimed(mount, aim))
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("seafight_cant_aim"));
                return;
            }

            Inventory bag;
            ItemDrop.ItemData pot = FindAmmo(player, mount, PotItem, out bag);
            if (pot == null)
            {
                ((Character)player).Message(MessageHud.MessageType.Center, Loc.T("shiparms_no_pots"));
                return;
            }

            bag.RemoveItem(pot, 1);
            NextShot[mount] = Time.time + SlingRest;

            Vector3 lob = aim.normalized;
            // The throw is lifted by 0.3 and a steep downward aim is held at -0.1 before that, so
            // a pot always leaves on an arc. A level aim becomes about 17 degrees upward.
            lob.y = Mathf.Max(lob.y, -0.1f) + 0.3f;
            lob.Normalize();
            Vector3 start = mount.transform.position + Vector3.up * 0.9f + new Vector3(aim.x, 0f, aim.z).normalized * 0.9f;
            // Speed runs from 12 to 30 metres per second with power; half power gives 21.
            Vector3 velocity = lob * Mathf.Lerp(12f, 30f, power);
            ShipArmsFlight.Launch(FlightPot, start, velocity, true, player, mount.Owner.transform);
            Broadcast(FlightPot, start, velocity);
            LivingWater.Sound("sfx_bomb_throw", start, 0.8f);
        }

        /// <summary>
        /// A pot breaking: its sound and flames everywhere, and on the thrower's own game the fire
        /// and blunt damage to what is near, outside the thrower's own ship.
        /// </summary>
        internal static void Burst(Vector3 point, Player thrower, Transform own, bool real)
        {
            LivingWater.Sound("sfx_clay_pot_break", point, 0.9f);
            LivingWater.Sound("sfx_FireAddFuel", point, 0.7f);
            GameObject flames = LivingWater.Spawn("vfx_FireAddFuel", point, Quaternion.identity);
            if (flames != null)
            {
                Object.Destroy(flames, 4f);
            }

            // Only the thrower's own copy, the one launched with real set, does damage, so each
            // pot hurts once however many screens show it.
            if (!real || thrower == null)
            {
                return;
            }

            HashSet<Character> burned = new HashSet<Character>();
            HashSet<Ship> ships = new HashSet<Ship>();
            // A creature or ship with many colliders is found many times, so the sets make sure
            // each is hurt only once.
            foreach (Collider collider in Physics.OverlapSphere(point, PotRadius, Mask, QueryTriggerInteraction.Ignore))
            {
                // Colliders of the thrower's own ship are skipped, so its crew and hull are
                // spared.
                if (collider == null || (own != null && collider.transform.IsChildOf(own)))
                {
                    continue;
                }

                Character creature = collider.GetComponentInParent<Character>();
                if (creature != null)
                {
                    if (!creature.IsPlayer() && !creature.IsDead() && !creature.IsTamed() && burned.Add(creature))
                    {
                        HitData hit = Hit(thrower, creature.GetCenterPoint(), creature.transform.position - point, collider);
                        hit.m_skill = Skills.SkillType.None;
                        hit.m_damage.m_fire = PotFire;
                        hit.m_damage.m_blunt = PotBlunt;
                        creature.Damage(hit);
                    }

                    // Any collider of a character ends here, spared or not, so a character is
                    // never taken for part of a ship.
                    continue;
                }

                Ship ship = collider.GetComponentInParent<Ship>();
                if (ship == null || !ships.Add(ship))
                {
                    continue;
                }

                WearNTear wear = ship.GetComponent<WearNTear>();
                if (wear != null)
                {
                    HitData hullHit = Hit(thrower, point, Vector3.down, collider);
                    hullHit.m_skill = Skills.SkillType.None;
                    hullHit.m_damage.m_fire = PotFire;
                    wear.Damage(hullHit);
                }

                ShipArmsDeck deck = ship.GetComponent<ShipArmsDeck>();
                if (deck != null)
                {
                    deck.Ignite(ship.transform.InverseTransformPoint(point));
                }
            }
        }

        /// <summary>
        /// A local player crouching on the shielded side of a ship may have a ranged hit from that
        /// side turned away.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool ShieldWall(Character __instance, HitData hit)
        {
            // Only ranged hits on the local player are considered; returning true lets the game's
            // damage handling go on as usual.
            if (!On || hit == null || !hit.m_ranged || __instance != Player.m_localPlayer)
            {
                return true;
            }

            try
            {
                Player local = (Player)__instance;
                if (!local.IsCrouching())
                {
                    return true;
                }

                Ship ship = local.GetStandingOnShip();
                if (ship == null || ShipyardShip.Mounts(ship, KindShield, 0) <= 0)
                {
                    return true;
                }

                Vector3 from = -hit.m_dir;
                // A hit whose source is high above, more than about 49 degrees, is not turned away
                // by a rail.
                if (from.y > 0.75f)
                {
                    return true;
                }

                from.y = 0f;
                if (from.sqrMagnitude < 0.0001f)
                {
                    return true;
                }

                from.Normalize();
                float across = Vector3.Dot(from, ship.transform.right);
                float side = ship.transform.InverseTransformPoint(local.transform.position).x;
                // The hit must come from across the ship, not along it, from the side the player
                // is on, and the player must stand at least 0.4 metres off the middle line.
                if (Mathf.Abs(across) < 0.35f || Mathf.Sign(across) != Mathf.Sign(side) || Mathf.Abs(side) < 0.4f)
                {
                    return true;
                }

                // Even then about 15 in 100 such hits still get through.
                if (UnityEngine.Random.value > 0.85f)
                {
                    return true;
                }

                LivingWater.Sound("sfx_metal_shield_blocked", hit.m_point, 0.6f);
                // Returning false skips the game's damage handling, so the hit does no harm at
                // all.
                return false;
            }
            catch (Exception)
            {
                // Any error lets the hit through rather than blocking it.
                return true;
            }
        }

        /// <summary>Gives a player the horn's status effect.</summary>
        internal static void Horn(Player player)
        {
            if (_horn == null || player == null)
            {
                return;
            }

            // The effect is asked for by its name hash, so it only takes hold once MakeHorn's
            // registration has made it known to the game.
            player.GetSEMan().AddStatusEffect(_horn.NameHash(), true);
        }
    }
}
