using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Tames a wild animal by sheer stubbornness. The catch is that such an animal
    /// was never fed or kept warm and barely trusts you at all: it is softened on
    /// purpose, so it follows and fights beside you but does a fraction of the
    /// damage a properly raised one would, and occasionally turns on you. Nothing
    /// here forces the tame — the game's own checks say whether a creature is willing.
    /// </summary>
    [HarmonyPatch]
    internal static class GrudgeRope
    {
        internal static Synced<bool> Enabled;

        internal const string ItemName = "MP_GrudgeRope";

        private const string GrudgeKey = "MP_Grudge";
        /// <summary>
        /// Worked numbers: a 200 health animal drops to 120; a 50 point bite lands as 35; bites
        /// come on roughly one touch in four; with 100 max health a bite is 8, never under 2.
        /// </summary>
        private const float HealthShare = 0.6f;
        private const float DamageShare = 0.7f;
        private const float BiteChance = 0.25f;
        private const float BiteShare = 0.08f;
        private const float Reach = 6f;

        // Marks an animal as one that was won over rather than raised, so it is never
        // healthier, harder-hitting or less temperamental than the weakness says it is.
        private static readonly int GrudgeHash = GrudgeKey.GetStableHashCode();

        // Tameable.Tame is private, but it carries the game's own taming setup,
        // which calling it avoids duplicating.
        private static readonly System.Action<Tameable> Tame =
            SafeAccess.Call<System.Action<Tameable>>(typeof(Tameable), "Tame");

        /// <summary>
        /// May be null if the field cannot be reached; every use falls back to GetComponent.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> ViewOf =
            SafeAccess.FieldRef<Character, ZNetView>("m_nview");

        private static Recipe _recipe;
        private static string _name;
        private static bool _registered;

        internal static bool On => Enabled != null && Enabled.Value;

        internal static void Register()
        {
            // Guards against a second call adding the item twice and subscribing Apply twice.
            if (_registered) return;
            _registered = true;

            var go = PrefabManager.Instance.CreateClonedPrefab(ItemName, "LeatherScraps");
            var item = go != null ? go.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                Plugin.Log.LogWarning("Could not make the grudge rope, so it will be unavailable.");
                return;
            }

            // Tinted so it can be told apart from its parent at a glance across
            // the inventory and hotbar.
            Ideas56.Tint(go, new Color(0.62f, 0.22f, 0.18f));
            var shared = item.m_itemData.m_shared;
            shared.m_maxStackSize = 5;
            shared.m_weight = 0.5f;

            var custom = new CustomItem(go, false, new ItemConfig
            {
                Name = Loc.Token("ia_grudge"),
                Description = Loc.Token("ia_grudge_desc"),
                Icons = Art.Icons(ItemName) ?? Mounts.Picture(go),
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 2,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig("TrophyFrostTroll", 1, 0, true),
                    new RequirementConfig("TrollHide", 2, 0, true),
                    new RequirementConfig("Bronze", 2, 0, true),
                    new RequirementConfig("Resin", 4, 0, true),
                }
            });
            // On failure nothing is subscribed, so _recipe stays null and Apply does nothing.
            if (!ItemManager.Instance.AddItem(custom))
            {
                Plugin.Log.LogWarning("Could not add the grudge rope.");
                return;
            }
            _recipe = custom.Recipe?.Recipe;

            // Recognized by the item itself, so a renamed stack still counts.
            _name = shared.m_name;

            // Re-applied when settings sync and once items register, since the recipe enabled
            // state follows the synced switch.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();
        }

        private static void Apply()
        {
            if (_recipe != null) _recipe.m_enabled = On;
        }

        private static ZDO ZdoOf(Character character)
        {
            if (character == null) return null;
            // A creature without a valid network view has no mark and counts as not grudged.
            var view = ViewOf != null ? ViewOf(character) : character.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        internal static bool Grudged(Character character)
        {
            if (character == null || character.IsPlayer()) return false;
            var zdo = ZdoOf(character);
            return zdo != null && zdo.GetBool(GrudgeHash, false);
        }

        // The game's own HasItem matches on the shared name, so a stack under that
        // name with different custom data would be eaten without being the rope.
        private static bool IsRope(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == ItemName) return true;
            return _name != null && item.m_shared != null && item.m_shared.m_name == _name;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        [HarmonyPrefix, HarmonyPriority(Priority.High)]
        private static bool Throw(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            // Use from the inventory screen falls through to normal handling; only a hotbar use
            // throws the rope.
            if (fromInventoryGui || !IsRope(item)) return true;

            var player = __instance as Player;
            // Only the local player throws, and only while the network is up, so the mark is
            // written by one client.
            if (player == null || player != Player.m_localPlayer || ZNet.instance == null) return true;
            if (!On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_off"));
                // Returning false skips the game's own UseItem, so the rope is neither consumed
                // nor used as an ordinary item.
                return false;
            }

            var hover = player.GetHoverObject();
            var target = hover != null ? hover.GetComponentInParent<Character>() : null;
            if (target == null || target.IsPlayer() || target.IsDead())
            {
                // The item was not wasted — nothing here to throw it at.
                player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_look"));
                return false;
            }

            // Asked before refused, so bouncing another player's already-tamed
            // creature off it says that rather than blaming the ground.
            var name = target.GetHoverName();
            if (target.IsTamed())
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_tamed", name));
                return false;
            }

            // Reach is measured between transform origins, not to the creature's edge.
            if (Vector3.Distance(player.transform.position, target.transform.position) > Reach)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_far", name));
                return false;
            }

            Tameable can = null;
            // Any one failing check refuses with the same message; the rope is kept.
            if (target.IsBoss()
                || target.GetComponent<MonsterAI>() == null
                || TameAny.Ready(target, out can) != TameAny.Refusal.None
                || can == null || TameAny.Excluded(can)
                || Tame == null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_refused", name));
                return false;
            }

            var view = target.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;

            var held = inventory ?? player.GetInventory();
            // Rechecked just before use so a stack that left the inventory is not consumed.
            if (held == null || !held.ContainsItem(item)) return false;

            // Marked before the tame so the mechanical half releases together with
            // the friendliness: nothing else is written to this creature, and if
            // taming then does not take, it is unmarked again.
            view.ClaimOwnership();
            var zdo = view.GetZDO();
            zdo.Set(GrudgeHash, true);
            // Runs only on this client, which has just claimed ownership so its writes to the ZDO
            // hold.
            Tame(can);
            if (!target.IsTamed())
            {
                // Unmarking on failure keeps a refused creature from getting the weakened health
                // and damage.
                zdo.Set(GrudgeHash, false);
                player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_refused", name));
                return false;
            }

            // Health is cut before the rope is removed, only after a tame that took.
            Weaken(target);
            held.RemoveOneItem(item);
            player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_done", name));
            return false;
        }

        /// <summary>
        /// A won-over animal is softer from the moment it is tamed: its health pool
        /// shrinks and its current health is capped to the new pool.
        /// </summary>
        private static void Weaken(Character animal)
        {
            var max = animal.GetMaxHealth();
            // A zero or negative pool is left alone rather than scaled.
            if (max <= 0f) return;
            var softened = max * HealthShare;
            var health = animal.GetHealth();
            // The current health is read before the new maximum is set, so the cap compares
            // against the old value.
            animal.SetMaxHealth(softened);
            animal.SetHealth(Mathf.Min(health, softened));
        }

        /// <summary>
        /// Character.SetupMaxHealth rebuilds the whole pool every time it runs, which
        /// would quietly talk a won-over animal back up to full strength. This runs
        /// after it, owner only: the mark is per creature, not per species.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
        [HarmonyPostfix, HarmonyPriority(Priority.High)]
        private static void KeepWeak(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            var view = ViewOf != null ? ViewOf(__instance) : __instance.GetComponent<ZNetView>();
            // Only the owner writes health, so non-owners skip it and the cut is not applied twice
            // per client.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (!view.GetZDO().GetBool(GrudgeHash, false)) return;
            var full = __instance.GetMaxHealth();
            // Scales the freshly rebuilt pool, so the cut lands once per rebuild instead of
            // compounding.
            if (full > 0f) __instance.SetMaxHealth(full * HealthShare);
        }

        /// <summary>
        /// Soft-biting: a won-over animal does a fraction of its damage, so it fights
        /// beside you but is nothing you would vanish under.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        [HarmonyPrefix]
        private static void SoftBite(HitData hit)
        {
            if (hit == null) return;
            var attacker = hit.GetAttacker();
            // Applied before the damage lands; it scales every hit whose attacker carries the
            // mark, whoever is struck.
            if (attacker != null && Grudged(attacker)) hit.ApplyModifier(DamageShare);
        }

        /// <summary>
        /// The occasional "in your face": a won-over animal turning on its owner when
        /// touched, for little harm and never when the player is close to dying.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        [HarmonyPostfix]
        private static void BiteBack(Tameable __instance, Humanoid user, bool hold, bool alt, bool __result)
        {
            // Only a plain successful interaction counts; hold or alt uses never bite.
            if (!__result || hold || alt || __instance == null) return;
            var player = user as Player;
            var animal = __instance.GetComponent<Character>();
            if (player == null || player != Player.m_localPlayer
                || animal == null || !animal.IsTamed() || !Grudged(animal)) return;

            // Chance first, so most touches pass without a bite.
            if (Random.value > BiteChance) return;

            var damage = Mathf.Max(2f, player.GetMaxHealth() * BiteShare);
            // The 5 point margin keeps a bite from leaving the player nearly dead; with 100 max
            // and 12 health it only growls.
            if (player.GetHealth() <= damage + 5f)
            {
                // Only a growl when the bite could come close to killing the player.
                player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_growl", animal.GetHoverName()));
                return;
            }

            var hit = new HitData();
            hit.m_damage.m_pierce = damage;
            hit.m_point = player.GetCenterPoint();
            var straight = player.transform.position - animal.transform.position;
            straight.y = 0f;
            // Pushes straight away from the animal on the ground plane; when the two overlap it
            // pushes along the player's facing.
            hit.m_dir = straight.sqrMagnitude > 0.01f ? straight.normalized : player.transform.forward;
            hit.m_pushForce = 4f;

            player.Damage(hit);
            player.Message(MessageHud.MessageType.Center, Loc.T("ia_grudge_bite", animal.GetHoverName()));
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        [HarmonyPostfix]
        private static void Show(Tameable __instance, ref string __result)
        {
            // Empty hover text is left empty, so no marker shows where the game shows nothing.
            if (string.IsNullOrEmpty(__result) || __instance == null) return;
            var animal = __instance.GetComponent<Character>();
            if (animal != null && animal.IsTamed() && Grudged(animal))
                __result = __result + "\n" + "<color=#B5513F>" + Loc.T("ia_grudge_hover") + "</color>";
        }
    }
}
