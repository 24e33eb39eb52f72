/*
 * Adds craftable whetstones and a timed sharpening action that grants a honed edge status effect.
 * Register picks a base rock prefab, creates the edge effect once and clones one item and recipe
 * per tier, and Apply switches those recipes with the synced setting. Using a whetstone is caught
 * in the Humanoid.UseItem prefix: Begin checks the player, charges stamina and fills the static
 * job fields, and the Player.Update postfix then runs Tick every frame until Interruption stops
 * the job or Finish grants the edge. Publish writes the edge tier, or the sharpening marker, into
 * the player's ZDO; while a job runs it holds other values back until Stop publishes them. All job
 * state is static, so only one job, for the local player, can run at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Craftable whetstones. Using one while holding a melee weapon and standing still runs a short sharpening job.
    /// When it finishes, the player gains a honed edge that adds damage for a number of hits and a limited time.
    /// </summary>
    [HarmonyPatch]
    internal static class Whetstones
    {
        // Name of the status effect that carries the edge.
        internal const string EdgeName = "MP_HonedEdge";

        // ZDO key under which the current edge tier is shared.
        internal const string ZdoKey = "MP_Edge";

        // Published while the sharpening is under way.
        internal const int Sharpening = 100;

        // Clubs get this share of the bonus; edged weapons get all of it.
        internal const float BluntShare = 0.5f;

        /// <summary>
        /// Synced settings; while one is null the code treats the feature as off or uses a factor
        /// of 1.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> EdgeStrength;
        internal static Synced<float> EdgeLength;
        /// <summary>
        /// Clamped to 0.25–3, so a setting of 5 acts as 3 and 0.1 acts as 0.25; 1 when the setting
        /// is not bound.
        /// </summary>
        private static float Strength => EdgeStrength == null ? 1f : Mathf.Clamp(EdgeStrength.Value, 0.25f, 3f);
        private static float Length => EdgeLength == null ? 1f : Mathf.Clamp(EdgeLength.Value, 0.25f, 3f);


        // Stamina the work costs before the cost multiplier.
        private const float Stamina = 20f;
        // The cost never exceeds this share of the stamina pool.
        private const float StaminaShare = 0.5f;

        /// <summary>
        /// Fraction of the edge bonus a weapon skill receives; zero makes Melee reject the weapon.
        /// With the fine stone's 0.13 bonus, a club gets 0.065.
        /// </summary>
        internal static float Share(Skills.SkillType skill)
        {
            // Bows, unarmed and every skill not listed fall to the default and get no share.
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                    return 1f;
                case Skills.SkillType.Clubs:
                    return BluntShare;
                default:
                    return 0f;
            }
        }

        // A hit without a collider counts; otherwise only hits on a character do.
        internal static bool Counts(HitData hit)
        {
            return hit.m_hitCollider == null ? true : hit.m_hitCollider.GetComponentInParent<Character>() != null;
        }

        /// <summary>
        /// One row of whetstone data: Id is the tier value published and passed to the edge, Bonus,
        /// Hits and Minutes feed Finish, Xp goes to Blacksmithing.Raise, Station and Level set the
        /// crafting requirement, Tint colours the item and Glint is handed out by GlintOf.
        /// </summary>
        private sealed class Tier
        {
            internal int Id;
            internal string StoneName, Token;
            internal float Bonus;
            internal int Hits;
            internal float Minutes, Xp;
            internal string Station;
            internal int Level;
            // Each row lists alternative prefab names, then the amount.
            internal string[][] Cost;
            internal Color Tint;
            internal Color Glint;
        }

        /// <summary>
        /// Four tiers with Ids 1 to 4. The runed row's second cost names two alternatives before
        /// its amount.
        /// </summary>
        private static readonly Tier[] All =
        {
            new Tier { Id = 1, StoneName = "MP_Whetstone_Rough", Token = "rough", Bonus = 0.100f, Hits = 20, Minutes = 3f, Xp = 1f,
                Station = CraftingStations.Workbench, Level = 2, Cost = new[] { new[] { "Flint", "10" }, new[] { "Stone", "10" }, new[] { "Resin", "10" } },
                Tint = new Color(0.72f, 0.68f, 0.62f), Glint = new Color(0.95f, 0.93f, 0.88f) },
            new Tier { Id = 2, StoneName = "MP_Whetstone_Fine", Token = "fine", Bonus = 0.130f, Hits = 30, Minutes = 4f, Xp = 1.5f,
                Station = CraftingStations.Forge, Level = 3, Cost = new[] { new[] { "Obsidian", "10" }, new[] { "Iron", "2" }, new[] { "Crystal", "1" } },
                Tint = new Color(0.62f, 0.70f, 0.85f), Glint = new Color(0.75f, 0.88f, 1f) },
            new Tier { Id = 3, StoneName = "MP_Whetstone_Dragon", Token = "dragon", Bonus = 0.160f, Hits = 40, Minutes = 5f, Xp = 2f,
                Station = CraftingStations.Forge, Level = 5, Cost = new[] { new[] { "BlackMetal", "4" }, new[] { "Obsidian", "10" }, new[] { "DragonTear", "1" } },
                Tint = new Color(0.72f, 0.55f, 0.80f), Glint = new Color(0.92f, 0.78f, 1f) },
            new Tier { Id = 4, StoneName = "MP_Whetstone_Runed", Token = "runed", Bonus = 0.200f, Hits = 50, Minutes = 6f, Xp = 2.5f,
                Station = CraftingStations.BlackForge, Level = 2, Cost = new[] { new[] { "Grausten", "12" }, new[] { "FlametalNew", "Flametal", "2" }, new[] { "Eitr", "4" } },
                Tint = new Color(0.38f, 0.35f, 0.34f), Glint = new Color(1f, 0.72f, 0.35f) },
        };

        // The rock each whetstone is cloned from, in the order to look for it.
        private static readonly string[] Bases = { "Grausten", "BlackMarble", "Flint", "Stone" };

        /// <summary>
        /// Maps the localization token and the item's shared name to a tier, so UseStone can
        /// recognise a whetstone by its m_name.
        /// </summary>
        private static readonly Dictionary<string, Tier> ByName = new Dictionary<string, Tier>(StringComparer.Ordinal);
        /// <summary>
        /// Recipes Apply switches on or off; only tiers whose item came with a recipe are listed.
        /// </summary>
        private static readonly List<Recipe> Made = new List<Recipe>();
        /// <summary>
        /// Template of the edge effect, created once; Give and CurrentTier find the live effect
        /// through its name hash.
        /// </summary>
        private static HonedEdge _edge;
        /// <summary>
        /// True only when at least one whetstone was built; On is false before that.
        /// </summary>
        private static bool _registered;

        internal static bool On => _registered && Enabled != null && Enabled.Value;

        /// <summary>
        /// Expects the synced settings to be bound first; with Enabled still null nothing is
        /// registered and On stays false.
        /// </summary>
        internal static void Register()
        {
            if (Enabled == null)
            {
                return;
            }

            GameObject root = null;
            // Takes the first rock in Bases that exists and carries an ItemDrop.
            foreach (string name in Bases)
            {
                root = PrefabManager.Instance.GetPrefab(name);
                if (root != null && root.GetComponent<ItemDrop>() != null)
                {
                    break;
                }
                // Clearing here means that a prefab without ItemDrop, or the last miss, leaves
                // root null after the loop.
                root = null;
            }

            if (root == null)
            {
                Plugin.Log.LogWarning("Could not find a stone to shape whetstones from, so sharpening is unavailable. Everything else is unaffected.");
                return;
            }

            // The edge template is made before any item, so Give always has a template once a
            // whetstone exists.
            MakeEdge();

            int made = 0;
            foreach (Tier tier in All)
            {
                if (Build(tier, root))
                {
                    made++;
                }
            }

            // With no whetstone built, the Apply handlers are never hooked and _registered stays
            // false.
            if (made == 0)
            {
                return;
            }
            _registered = true;

            // Apply reruns on every synced change and after items are registered, and once now, so
            // the recipes follow the current setting.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
            Plugin.Log.LogInfo($"Registered {made} whetstones, shaped from {root.name}.");
        }

        /// <summary>
        /// Guarded so repeated calls to Register keep one template.
        /// </summary>
        private static void MakeEdge()
        {
            if (_edge != null)
            {
                return;
            }

            var effect = ScriptableObject.CreateInstance<HonedEdge>();
            effect.name = EdgeName;
            effect.m_name = Loc.Token("whet_edge_name");
            effect.m_tooltip = Loc.Token("whet_edge_name");
            effect.m_icon = Art.Sprite("MP_EdgeHoned");
            effect.m_stopMessage = Loc.Token("whet_dulled");
            effect.m_stopMessageType = MessageHud.MessageType.TopLeft;
            // Base lifetime of the template; Give passes each grant's own seconds to Set.
            effect.m_ttl = 180f;

            // The template is kept even when adding fails, so Give can still apply it.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, fixReference: false)))
            {
                Plugin.Log.LogWarning("The honed edge could not be added to the game; sharpening still works but shows no icon.");
            }
            _edge = effect;
        }

        /// <summary>
        /// Resolves every ingredient before cloning, so a tier missing a material leaves no clone
        /// behind and returns false.
        /// </summary>
        private static bool Build(Tier tier, GameObject root)
        {
            var costs = new List<RequirementConfig>();
            foreach (string[] level in tier.Cost)
            {
                string ingredient = null;
                // The last entry is always the quantity; every one before it is an alternative for the same material, and the game may lack the first.
                for (int i = 0; i < level.Length - 1; i++)
                {
                    if (PrefabManager.Instance.GetPrefab(level[i]) != null)
                    {
                        ingredient = level[i];
                        break;
                    }
                }
                if (ingredient == null)
                {
                    // The warning names only the first alternative, even if several were tried.
                    Plugin.Log.LogWarning($"This game has no {level[0]}, so the {tier.Token} whetstone cannot be made. The other whetstones are unaffected.");
                    return false;
                }
                // Invariant culture keeps the amount parse independent of the player's locale.
                costs.Add(new RequirementConfig { Item = ingredient, Amount = int.Parse(level[level.Length - 1], CultureInfo.InvariantCulture) });
            }

            GameObject item = PrefabManager.Instance.CreateClonedPrefab(tier.StoneName, root);
            if (item == null)
            {
                return false;
            }

            // The clone shares the rock's data type, so every field that matters is set
            // explicitly, and m_consumeStatusEffect is cleared so no consume effect is carried
            // over from the base.
            var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 10;
            shared.m_weight = 1f;
            shared.m_teleportable = true;
            shared.m_value = 0;
            shared.m_questItem = false;
            shared.m_consumeStatusEffect = null;
            Tint(item, tier.Tint, tier.StoneName);

            var config = new ItemConfig
            {
                Name = Loc.Token("whet_" + tier.Token + "_name"),
                Description = Loc.Token("whet_" + tier.Token + "_desc"),
                Icons = Art.Icons(tier.StoneName),
                CraftingStation = tier.Station,
                MinStationLevel = tier.Level,
                Amount = 1,
                Requirements = costs.ToArray(),
            };

            // fixReference is false because the clone came from a live game prefab.
            var entry = new CustomItem(item, fixReference: false, config);
            if (!ItemManager.Instance.AddItem(entry))
            {
                Plugin.Log.LogWarning($"The {tier.Token} whetstone could not be added to the game.");
                return false;
            }
            if (entry.Recipe?.Recipe != null)
            {
                Made.Add(entry.Recipe.Recipe);
            }

            // Registering under both names lets the lookup match whichever of the two the item
            // data carries.
            ByName[config.Name] = tier;
            ByName[shared.m_name] = tier;
            return true;
        }

        /// <summary>
        /// Gives each renderer, inactive ones included, copies of its materials, so the base rock
        /// keeps its look.
        /// </summary>
        private static void Tint(GameObject item, Color tint, string suffix)
        {
            foreach (Renderer found in item.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = found.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null)
                    {
                        continue;
                    }
                    // The stone's own material is shared with the world, so every change has to be to a copy.
                    var copy = new Material(materials[i]) { name = materials[i].name + "_" + suffix };
                    // Materials without a _Color property are still copied and renamed but keep
                    // their colour.
                    if (copy.HasProperty("_Color"))
                    {
                        copy.color = tint;
                    }
                    materials[i] = copy;
                }
                // The whole array is assigned back, because changing sharedMaterials in place does
                // not reach the renderer.
                found.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Enables each stored recipe exactly when On is true.
        /// </summary>
        internal static void Apply()
        {
            bool on = On;
            foreach (Recipe recipe in Made)
            {
                if (recipe != null)
                {
                    recipe.m_enabled = on;
                }
            }

            // Turning the feature off mid-job ends it with the whet_off message; Tick would
            // otherwise end it silently.
            if (!on && _active && Player.m_localPlayer != null)
            {
                Stop(Player.m_localPlayer, "whet_off");
            }
        }

        /// <summary>
        /// Static state of the one running job; Begin fills it, Tick reads it and Stop clears it.
        /// </summary>
        private static bool _active;
        private static Tier _tier;
        private static ItemDrop.ItemData _stone;
        private static ItemDrop.ItemData _weapon;
        /// <summary>
        /// _started is Time.time at Begin and _duration the job length in seconds; ShowProgress
        /// derives the bar from both.
        /// </summary>
        private static float _started, _duration;
        /// <summary>
        /// Health seen on the previous frame; Tick refreshes it, so only a drop within one frame
        /// counts as a hit.
        /// </summary>
        private static float _health;
        // The tier to publish when the work ends.
        private static int _after;
        /// <summary>
        /// Reused progress data handed to the game's action progress display.
        /// </summary>
        private static readonly Player.MinorActionData Progress = new Player.MinorActionData();

        /// <summary>
        /// Sets the player's shared edge tier; 0 means no edge and Sharpening marks a job in
        /// progress.
        /// </summary>
        internal static void Publish(Player player, int value)
        {
            // While sharpening, any other value is held back until the work ends.
            if (_active && player == Player.m_localPlayer && value != Sharpening)
            {
                _after = value;
                return;
            }
            ZNetView view = player == null ? null : player.GetComponent<ZNetView>();
            // Only the owning client writes the ZDO; others return without change.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO users = view.GetZDO();
            // The write is skipped when the stored value already matches.
            if (users.GetInt(ZdoKey, 0) != value)
            {
                users.Set(ZdoKey, value);
            }
        }

        /// <summary>
        /// True for one- or two-handed weapons whose skill has a positive Share, so knives qualify
        /// and bows or fists do not.
        /// </summary>
        private static bool Melee(ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null)
            {
                return false;
            }
            switch (weapon.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Share(weapon.m_shared.m_skillType) > 0f;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Falls back to the raw token when localization is not ready.
        /// </summary>
        private static string NameOf(ItemDrop.ItemData item)
        {
            string raw = item.m_shared.m_name;
            return Localization.instance == null ? raw : Localization.instance.Localize(raw);
        }

        /// <summary>
        /// Takes over using a whetstone; returning true lets the game handle every other item.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool UseStone(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Returns true unless the item's shared name maps to a tier.
            if (item == null || item.m_shared == null || ByName.Count == 0 || !ByName.TryGetValue(item.m_shared.m_name, out Tier tier))
            {
                return true;
            }
            // Other humanoids and remote players using the item fall through to the game.
            if (!(__instance is Player player) || player != Player.m_localPlayer)
            {
                return true;
            }
            // Items used from another inventory, such as a container, are left to the game.
            if (inventory != null && inventory != player.GetInventory())
            {
                return true;
            }

            // Any failure in Begin is logged once through _failed, and the game's use is still
            // blocked.
            try
            {
                Begin(player, item, tier);
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("Sharpening hit an error: " + ex);
                }
            }
            // Always false here, so the game never consumes the stone itself; only Finish removes
            // it.
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order, each with its own message, and a job already running is
        /// ignored without one.
        /// </summary>
        private static void Begin(Player player, ItemDrop.ItemData stone, Tier tier)
        {
            if (!On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("whet_off"));
                return;
            }
            if (_active)
            {
                return;
            }

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (EmptyHanded(player, weapon))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("whet_no_weapon"));
                return;
            }
            if (!Melee(weapon))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("whet_no_blade"));
                return;
            }

            string refusal = Refusal(player);
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(refusal));
                return;
            }

            // Compares against the needed amount before any stamina is spent, so a refused job
            // costs nothing.
            float needed = StaminaNeeded(player);
            if (needed > 0f && player.GetStamina() < needed)
            {
                Hud.instance?.StaminaBarEmptyFlash();
                player.Message(MessageHud.MessageType.Center, Loc.T("whet_no_stamina", Mathf.CeilToInt(needed), Mathf.FloorToInt(player.GetStamina())));
                return;
            }

            float smith = Blacksmithing.Factor(player);
            if (needed > 0f)
            {
                player.UseStamina(needed / CostMultiplier());
            }

            // Fields are set before Publish, because Publish needs _active to hold back values for
            // the rest of the job.
            _active = true;
            _tier = tier;
            _stone = stone;
            _weapon = weapon;
            _started = Time.time;
            // A smithing factor of 0.5 gives 3 × (1 − 0.2) = 2.4 seconds.
            _duration = BaseSeconds * (1f - 0.4f * smith);
            _health = player.GetHealth();
            // If the work is interrupted, the edge already held is published again.
            _after = CurrentTier(player);
            Progress.m_duration = _duration;
            Progress.m_progressText = Loc.T("whet_sharpening", NameOf(weapon));
            // The equipping animation flag plays while working; Stop clears it.
            player.GetZAnim()?.SetBool("equipping", true);
            // Sharpening passes the hold-back check in Publish, so the marker is written at once.
            Publish(player, Sharpening);
        }

        private const float BaseSeconds = 3f;

        private static float CostMultiplier()
        {
            return Plugin.StaminaCostMultiplier == null ? 1f : Plugin.StaminaCostMultiplier.Value;
        }

        /// <summary>
        /// Returns 0 when the multiplier is zero or negative, making the work free.
        /// </summary>
        private static float StaminaNeeded(Player player)
        {
            float factor = CostMultiplier();
            if (factor <= 0f)
            {
                return 0f;
            }
            // Never more than half the pool, so a small pool can still afford it.
            return Mathf.Min(Stamina * factor, player.GetMaxStamina() * StaminaShare);
        }

        private static bool EmptyHanded(Player player, ItemDrop.ItemData weapon)
        {
            // GetCurrentWeapon returns the unarmed weapon when both hands are bare, so bare hands show up as Unarmed.
            return weapon == null || weapon.m_shared == null
                || (player.RightItem == null && player.LeftItem == null && weapon.m_shared.m_skillType == Skills.SkillType.Unarmed);
        }

        /// <summary>
        /// Horizontal speed only, so vertical velocity does not count against StillSpeed.
        /// </summary>
        private static float FlatSpeed(Player player)
        {
            Vector3 velocity = player.GetVelocity();
            velocity.y = 0f;
            return velocity.magnitude;
        }

        /// <summary>
        /// Returns the localization key of the first condition that forbids starting, or null when
        /// none does; dead and moving share whet_busy.
        /// </summary>
        private static string Refusal(Player player)
        {
            if (player.IsDead())
            {
                return "whet_busy";
            }
            if (player.IsSwimming())
            {
                return "whet_cant_swim";
            }
            if (player.IsAttached())
            {
                return "whet_cant_seated";
            }
            if (player.InAttack() || player.InDodge() || player.IsStaggering())
            {
                return "whet_cant_fight";
            }
            if (player.IsBlocking())
            {
                return "whet_cant_block";
            }
            if (!player.IsOnGround())
            {
                return "whet_cant_air";
            }
            if (FlatSpeed(player) > StillSpeed)
            {
                return "whet_busy";
            }
            return null;
        }

        /// <summary>
        /// Reads Tier from the live edge effect; 0 when the template or the effect is absent.
        /// </summary>
        private static int CurrentTier(Player player)
        {
            if (_edge == null)
            {
                return 0;
            }
            var effect = player.GetSEMan()?.GetStatusEffect(_edge.NameHash()) as HonedEdge;
            return effect == null ? 0 : effect.Tier;
        }

        /// <summary>
        /// Ends the job whether it finished or not; a null key ends it without a message.
        /// </summary>
        private static void Stop(Player player, string why)
        {
            // Cleared before Publish so the held tier is written to the ZDO instead of being held
            // again.
            _active = false;
            player.GetZAnim()?.SetBool("equipping", false);
            // The held tier is published only now, whether the work finished or not.
            Publish(player, _after);
            if (why != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(why));
            }
            // References are dropped after publishing, so Finish must copy them first.
            _stone = null;
            _weapon = null;
            _tier = null;
        }

        // Runs the sharpening each frame and keeps the edge's look up to date.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void EveryFrame(Player __instance)
        {
            try
            {
                // Tick runs only for the local player; the edge look updates for every player
                // instance.
                if (__instance == Player.m_localPlayer)
                {
                    Tick(__instance);
                }
                // The look also keeps updating while EdgeLook.Seen is true, even with the feature
                // off.
                if (EdgeLook.Seen || On)
                {
                    EdgeLook.Tick(__instance);
                }
            }
            catch (Exception ex)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("Sharpening hit an error: " + ex);
                }
                // A throw inside the tick never reaches Stop, so the player could otherwise be left holding the sharpening animation.
                if (_active && __instance == Player.m_localPlayer)
                {
                    try
                    {
                        Stop(__instance, "whet_interrupted");
                    }
                    catch (Exception)
                    {
                        // If Stop itself throws, clearing _active at least stops Tick from running
                        // the job again.
                        _active = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the key of the first reason the job must end and sets stopped; null with stopped
        /// true is a silent stop on death.
        /// </summary>
        private static string Interruption(Player player, out bool stopped)
        {
            stopped = true;
            // No message on death.
            if (player.IsDead())
            {
                return null;
            }
            // The weapon is compared by reference, so swapping to another copy of the same weapon
            // also counts.
            if (player.GetCurrentWeapon() != _weapon)
            {
                return "whet_stop_weapon";
            }
            Inventory inventory = player.GetInventory();
            // Dropping, storing or otherwise losing the exact stone item ends the job.
            if (inventory == null || !inventory.ContainsItem(_stone))
            {
                return "whet_stop_stone";
            }
            // Taking a hit breaks it; a tiny loss of health does not.
            float health = player.GetHealth();
            // Example: health 40 after 50 on the last frame, with max 100, is below both 49.95 and
            // 99.95, so it counts as a hit. Health at or within 0.05 of max never counts, and
            // regeneration never does.
            if (health < _health - HurtStep && health < player.GetMaxHealth() - HurtStep)
            {
                return "whet_stop_hit";
            }
            if (player.IsStaggering())
            {
                return "whet_stop_stagger";
            }
            if (player.IsSwimming())
            {
                return "whet_stop_swim";
            }
            if (player.IsAttached())
            {
                return "whet_stop_seated";
            }
            if (player.InAttack())
            {
                return "whet_stop_attack";
            }
            if (player.InDodge())
            {
                return "whet_stop_dodge";
            }
            if (player.IsBlocking())
            {
                return "whet_stop_block";
            }
            if (FlatSpeed(player) > StillSpeed)
            {
                return "whet_stop_moved";
            }
            stopped = false;
            return null;
        }

        /// <summary>
        /// Horizontal speed above this, in units per second, counts as moving.
        /// </summary>
        private const float StillSpeed = 1.5f;
        private const float HurtStep = 0.05f;

        /// <summary>
        /// Shared by UseStone and EveryFrame so only the first error is logged.
        /// </summary>
        private static bool _failed;

        private static void Tick(Player player)
        {
            if (!_active)
            {
                return;
            }
            // Stops silently if the player is no longer the local one or the feature went off.
            if (player != Player.m_localPlayer || !On)
            {
                Stop(player, null);
                return;
            }

            string why = Interruption(player, out bool stopped);
            if (stopped)
            {
                Stop(player, why);
                return;
            }
            // Refreshed each frame after the checks so the next frame compares against current
            // health.
            _health = player.GetHealth();

            // The job completes on the first frame at or past _duration.
            if (Time.time - _started < _duration)
            {
                return;
            }
            Finish(player);
        }

        /// <summary>
        /// Copies the job fields before Stop clears them; Stop publishes tier.Id because _after is
        /// set first.
        /// </summary>
        private static void Finish(Player player)
        {
            Tier tier = _tier;
            ItemDrop.ItemData weapon = _weapon;
            ItemDrop.ItemData stone = _stone;
            // Stop publishes this, so the new tier is shared as soon as the work ends.
            _after = tier.Id;
            Stop(player, null);

            // If the stone cannot be removed, no edge, experience or message is given.
            if (!player.GetInventory().RemoveOneItem(stone))
            {
                return;
            }

            float smith = Blacksmithing.Factor(player);
            bool legendary = SupporterLegendaries.Of(weapon.m_shared) != null;
            float size = Length * (legendary ? LegendHold : 1f);
            // Example: fine stone, smithing 0.5, Strength 1, Length 1: bonus = 0.13 × 1.125 =
            // 0.14625, hits = round(30 × 1.25) = 38, seconds = 240 × 1.25 = 300. On a legendary
            // weapon size is 1.5, giving 56 hits and 450 seconds.
            float bonus = tier.Bonus * (1f + 0.25f * smith) * Strength;
            int hits = Mathf.Max(1, Mathf.RoundToInt(tier.Hits * (1f + 0.5f * smith) * size));
            float seconds = tier.Minutes * 60f * (1f + 0.5f * smith) * size;
            Give(player, tier.Id, bonus, hits, seconds);
            Blacksmithing.Raise(player, tier.Xp);

            int companions = 0;
            // Companions share the edge only from a smithing factor of 0.5 upward.
            if (smith >= 0.5f)
            {
                companions = ShareWithCompanions(player, tier.Id, bonus, hits, seconds);
            }

            float share = Share(weapon.m_shared.m_skillType);
            // The shown percentage includes the weapon's share: 0.14625 gives 15 on a sword and 7
            // on a club.
            int percent = Mathf.RoundToInt(bonus * share * 100f);
            string message = Loc.T("whet_done", NameOf(weapon), percent, hits);
            if (share < 1f)
            {
                message += "\n" + Loc.T("whet_done_blunt");
            }
            if (legendary)
            {
                message += "\n" + Loc.T("whet_legend");
            }
            if (companions > 0)
            {
                message += "\n" + Loc.T("whet_companions", companions);
            }
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Reuses an edge the character already has and otherwise adds one from the template, so a
        /// second stone never stacks two edges.
        /// </summary>
        private static void Give(Character who, int tier, float bonus, int hits, float seconds)
        {
            SEMan sem = who.GetSEMan();
            if (sem == null || _edge == null)
            {
                return;
            }
            var effect = sem.GetStatusEffect(_edge.NameHash()) as HonedEdge;
            if (effect == null)
            {
                effect = sem.AddStatusEffect(_edge, resetTime: false, 0, 0f, -1) as HonedEdge;
            }
            effect?.Set(tier, bonus, hits, seconds);
        }

        /// <summary>
        /// Maximum distance, in world units, to a companion that shares the edge.
        /// </summary>
        private const float ShareReach = 8f;

        /// <summary>
        /// Counts only humanoids that Companion.IsYoursNearby accepts, that are within ShareReach
        /// and whose ZNetView this client owns.
        /// </summary>
        private static int ShareWithCompanions(Player player, int tier, float bonus, int hits, float seconds)
        {
            int shared = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!(character is Humanoid) || !Companion.IsYoursNearby(character, player))
                {
                    continue;
                }
                if (Vector3.Distance(character.transform.position, player.transform.position) > ShareReach)
                {
                    continue;
                }
                ZNetView view = character.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }
                Give(character, tier, bonus, hits, seconds);
                shared++;
            }
            return shared;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetActionProgress), new[] { typeof(string), typeof(float), typeof(Player.MinorActionData) }, new[] { ArgumentType.Out, ArgumentType.Out, ArgumentType.Out })]
        private static void ShowProgress(Player __instance, ref string name, ref float progress, ref Player.MinorActionData data)
        {
            // Fills the progress bar only when the game has no other action to show.
            if (!_active || __instance != Player.m_localPlayer || !string.IsNullOrEmpty(name) || _duration <= 0f)
            {
                return;
            }
            name = Progress.m_progressText;
            // Example: 1.2 seconds into a 2.4-second job gives 0.5.
            progress = Mathf.Clamp01((Time.time - _started) / _duration);
            data = Progress;
        }


        // Legendary weapons hold the edge longer.
        private const float LegendHold = 1.5f;

        /// <summary>
        /// White for any id with no row, 0 included.
        /// </summary>
        internal static Color GlintOf(int tier)
        {
            foreach (Tier row in All)
            {
                if (row.Id == tier)
                {
                    return row.Glint;
                }
            }
            return Color.white;
        }

        // A new spawn never resumes work in progress.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Spawned(Player __instance)
        {
            // Only the local player's job state is reset.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            _active = false;
            _after = 0;
            // _active is already false, so this writes straight to the ZDO and replaces a
            // Sharpening marker left by a death mid-job with the edge actually held.
            Publish(__instance, CurrentTier(__instance));
        }
    }
}
