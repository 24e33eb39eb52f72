using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Companions earn XP from what they do - fighting, felling, mining, planting, building - and level up
    /// on their own, up to a cap you choose. Each level makes them hit a little harder and work a little
    /// faster, so one that has followed you for a while is genuinely more useful than a fresh one.
    ///
    /// As a companion levels up it is also given better gear - a kit that only exists while it is used, put
    /// on beside what it spawned with and taken off again the moment it is the worse of the two.
    ///
    /// Above level one they also recover a little health on their own. What was reached, and optionally
    /// the gear, is kept per job on the owner's profile for the next companion of that job.
    /// </summary>
    internal static class CompanionLevels
    {
        internal const string XpKey = "MP_CompanionXp";
        internal const string LevelKey = "MP_CompanionLevel";
        internal const string XpRpc = "MP_CompanionXp";
        internal const string LevelUpRpc = "MP_CompanionLevelUp";

        // Marks gear handed out for a level, so it can be told apart from what the companion was given
        // and taken off again when it is no longer wanted.
        internal const string KitKey = "MP_LevelKit";
        internal const string ProgressRpc = "MP_CompanionProgress";
        internal const string GearRpc = "MP_CompanionGear";
        // Stored per job rather than per character, with the job's number on the end of the key.
        const string ProgressPrefix = "MP_CompanionProgress";
        const string GearPrefix = "MP_CompanionGear";
        const int SlotCount = 5;
        const float HealthPerLevel = 0.06f;
        const float MostXpSent = 1e6f;
        const float MostPerCall = 500f;

        // XP needed to go from this level to the next, rounded to fives; it grows faster than the level.
        internal static int Need(int level) =>
            Mathf.Max(5, Mathf.RoundToInt(75f * Mathf.Pow(Mathf.Max(1, level), 1.5f) / 5f) * 5);

        internal static bool On => Plugin.CompanionLevelsEnabled != null && Plugin.CompanionLevelsEnabled.Value;

        internal static bool Keep => On && Plugin.CompanionKeepLevels != null && Plugin.CompanionKeepLevels.Value;

        static float DeathLoss => Mathf.Clamp01((Plugin.CompanionDeathXpLoss != null ? Plugin.CompanionDeathXpLoss.Value : 0) / 100f);

        internal static int MaxLevel =>
            Mathf.Clamp(Plugin.CompanionMaxLevel != null ? Plugin.CompanionMaxLevel.Value : 10, 1, 30);

        static float Multiplier =>
            Mathf.Clamp(Plugin.CompanionXpMultiplier != null ? Plugin.CompanionXpMultiplier.Value : 1f, 0.1f, 10f);

        static ZDO ZdoOf(Component component)
        {
            ZNetView view = component != null ? component.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO() : null;
        }

        internal static int StoredLevel(ZDO zdo) =>
            zdo == null ? 1 : Mathf.Clamp(zdo.GetInt(LevelKey, 1), 1, MaxLevel);

        // 1 exactly when levelling is off, so everything scaled by this is unchanged by default.
        internal static int Level(Component component) => On ? StoredLevel(ZdoOf(component)) : 1;

        // Multiplies the companion's max health, a little more for every level it can fight at.
        internal static float HealthFactor(ZDO zdo) => On ? 1f + HealthPerLevel * (FightLevel(StoredLevel(zdo)) - 1) : 1f;

        internal static int FightLevel(int level)
        {
            int cap = MaxLevel;
            if (cap <= 1)
            {
                return level;
            }

            // The level a companion fights at is held back by how far in the world has been earned: each
            // boss key unlocked raises the highest level whose strength counts.
            int unlocked = 0;
            for (int tier = 1; tier < TierKeys.Length; tier++)
            {
                if (Unlocked(tier))
                {
                    unlocked = tier;
                }
            }
            int reached = 1 + Mathf.CeilToInt((unlocked + 1) * (cap - 1) / (float)Tiers.Length);
            return Mathf.Clamp(level, 1, Mathf.Max(1, reached));
        }

        // Applied to what they deal, not their defence - getting hit harder would be no fun at all. A warrior hits harder
        // with each level, and a gatherer hits at its "Gatherer combat strength" share of that.
        internal static float DamageFactor(Character character)
        {
            if (character == null)
            {
                return 1f;
            }

            Role role = CompanionRole.Read(character.GetComponent<ZNetView>());
            float strength = On && role == Role.Warrior ? 1f + 0.05f * (FightLevel(Level(character)) - 1) : 1f;
            return role == Role.Gatherer && Plugin.GathererCombatStrength != null ? strength * Plugin.GathererCombatStrength.Value : strength;
        }

        // Faster work, capped - at the fastest, taking half as long.
        internal static float WorkSeconds(Component component, float seconds) =>
            seconds * Mathf.Max(0.5f, 1f - 0.04f * (Level(component) - 1));

        internal static float SwingSeconds(Component component, float seconds) =>
            seconds * Mathf.Max(0.55f, 1f - 0.03f * (Level(component) - 1));

        // A small chance, only from level two, that a find should be better than usual. Returns whether it
        // should rather than granting anything itself, so the caller decides what "better" means for it.
        internal static bool LuckyFind(Component component)
        {
            int level = Level(component);
            return level > 1 && UnityEngine.Random.value < 0.02f * (level - 1);
        }

        // A small XP trickle for a Companionable NPC, which has no skills - it earns from what it is already
        // doing for a living.
        internal static void Earn(Character character, float amount)
        {
            if (!On || character == null || amount <= 0f || character.IsDead())
            {
                return;
            }

            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            if (view.IsOwner())
            {
                Add(character, view, amount);
            }
            else
            {
                view.InvokeRPC(XpRpc, Mathf.Min(amount, MostPerCall));
            }
        }

        internal static void Receive(Character character, ZNetView view, float amount)
        {
            if (On && character != null && view != null && view.IsValid() && view.IsOwner() && !character.IsDead() && amount > 0f)
            {
                Add(character, view, Mathf.Min(amount, MostPerCall));
            }
        }

        static void Add(Character character, ZNetView view, float amount)
        {
            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            int max = MaxLevel;
            int start = Mathf.Max(1, zdo.GetInt(LevelKey, 1));
            int level = start;
            float xp = Mathf.Max(0f, zdo.GetFloat(XpKey, 0f)) + amount * Multiplier;
            while (level < max && xp >= Need(level))
            {
                xp -= Need(level);
                level++;
            }

            // At the cap the numbers stop going up - holding a full bar of XP forever changes nothing, so
            // it is not left to grow unbounded.
            if (level >= max)
            {
                xp = Mathf.Min(xp, Need(level));
            }

            zdo.Set(XpKey, xp);
            if (level != start)
            {
                zdo.Set(LevelKey, level);
                LevelledUp(character, view, level);
                Tell(zdo, false);
            }
        }

        // Going up means more max health, and what was gained is healed at once so the bar does not look
        // emptier than before.
        static void LevelledUp(Character character, ZNetView view, int level)
        {
            float before = character.GetMaxHealth();
            CompanionFeeder.ApplyMaxHealth(character, view);
            float gained = character.GetMaxHealth() - before;
            if (gained > 0f)
            {
                character.Heal(gained, false);
            }

            Plugin.Log.LogInfo($"Companion {character.m_name} reached level {level}.");
            view.InvokeRPC(ZNetView.Everybody, LevelUpRpc, level);
        }

        // Purely something to see and hear, played on every machine; the message goes only to the owner.
        internal static void Celebrate(Character character, int level)
        {
            if (character == null || character.IsDead())
            {
                return;
            }

            EffectList effect = Effect();
            effect?.Create(character.transform.position + UnityEngine.Vector3.up * 1.2f, UnityEngine.Quaternion.identity,
                character.transform, 1f, -1, ZDOID.None);

            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return;
            }

            ZDO zdo = ZdoOf(character);
            if (zdo != null && CompanionDismiss.BelongsTo(zdo, local))
            {
                local.Message(MessageHud.MessageType.TopLeft, Loc.T("compb_level_up", character.m_name, level));
            }

            CompanionVoice.Remark(character, Loc.T("compb_level_up_say", level));
        }

        // Taken from the game itself, because a made-up effect is a prefab the client has to find and a
        // missing one fails in whatever way this code was not written for.
        static bool _effectLooked;
        static EffectList _effect;

        internal static EffectList Effect()
        {
            if (_effectLooked)
            {
                return _effect;
            }

            if (ZNetScene.instance == null)
            {
                return null;
            }

            _effectLooked = true;
            List<EffectList.EffectData> found = new List<EffectList.EffectData>();

            // The player's own skill level-up effects are borrowed, leaving out anything networked; the
            // health upgrade effect is the fallback when none of those is usable.
            GameObject genericPlayer = ZNetScene.instance.GetPrefab("Player");
            Player player = genericPlayer != null ? genericPlayer.GetComponent<Player>() : null;
            if (player != null && player.m_skillLevelupEffects != null && player.m_skillLevelupEffects.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData data in player.m_skillLevelupEffects.m_effectPrefabs)
                {
                    if (data != null && data.m_prefab != null && data.m_prefab.GetComponent<ZNetView>() == null)
                    {
                        found.Add(data);
                    }
                }
            }

            if (found.Count == 0)
            {
                GameObject chime = ZNetScene.instance.GetPrefab("vfx_HealthUpgrade");
                if (chime != null && chime.GetComponent<ZNetView>() == null)
                {
                    found.Add(new EffectList.EffectData { m_prefab = chime, m_enabled = true });
                }
            }

            if (found.Count == 0)
            {
                Plugin.Log.LogInfo("No level up effect found for companions; they level up without one.");
                return null;
            }

            _effect = new EffectList { m_effectPrefabs = found.ToArray() };
            return _effect;
        }

        // A little health back every call from level two on; with bed rest on, only while resting.
        internal static void Regen(Character character)
        {
            if (character == null || character.IsDead() || character.GetHealthPercentage() >= 0.999f)
            {
                return;
            }

            bool bedRest = CompanionBedRest.On;
            if (bedRest && !CompanionBedRest.Resting(character))
            {
                return;
            }

            int level = Level(character);
            if (level > 1)
            {
                character.Heal(character.GetMaxHealth() * 0.0012f * (level - 1), false);
            }

            if (bedRest)
            {
                CompanionBedRest.Rest(character);
            }
        }

        // A warrior earns from the damage it deals, more against starred foes, with a bonus for the kill
        // and three times that for a boss.
        internal static void FoughtWith(Character attacker, Character victim, float healthBefore)
        {
            if (attacker == null || victim == null || CompanionRole.Read(attacker.GetComponent<ZNetView>()) != Role.Warrior)
            {
                return;
            }

            float health = Mathf.Max(0f, victim.GetHealth());
            float dealt = healthBefore - health;
            if (dealt <= 0f)
            {
                return;
            }

            float stars = 1f + 0.5f * Mathf.Max(0, victim.GetLevel() - 1);
            float xp = Mathf.Min(dealt * 0.05f, 25f) * stars;
            if (health <= 0f)
            {
                float kill = (5f + victim.GetMaxHealth() * 0.03f) * stars;
                if (victim.IsBoss())
                {
                    kill *= 3f;
                }

                xp += kill;
            }

            xp = TrainingYard.Spar(attacker, victim, xp);
            Earn(attacker, xp);
        }

        internal static bool IsLevelKit(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.ContainsKey(KitKey);

        static bool GearOn => On && Plugin.CompanionGearByLevel != null && Plugin.CompanionGearByLevel.Value;

        // What each level is given when one is found, weakest first. The first tier needs nothing at all,
        // so every companion can wear something from the first level - the tiers after it wait on vanilla
        // boss keys, and nothing below needs another mod to exist.
        static readonly string[] TierKeys = new[]
        {
            string.Empty,
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking",
            "defeated_queen"
        };

        static readonly string[][] Tiers =
        {
            new[] { "SpearFlint", "ShieldWood", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" },
            new[] { "SwordBronze", "ShieldBronzeBuckler", "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" },
            new[] { "SwordIron", "ShieldBanded", "HelmetIron", "ArmorIronChest", "ArmorIronLegs" },
            new[] { "SwordSilver", "ShieldSilver", "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" },
            new[] { "SwordBlackmetal", "ShieldBlackmetal", "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
            new[] { "SwordMistwalker", "ShieldCarapace", "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" },
            new[] { "SwordNiedhogg", "ShieldFlametal", "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" }
        };

        internal static int TierFor(int level)
        {
            int cap = MaxLevel;
            if (cap <= 1)
            {
                return -1;
            }

            int tier = Mathf.Min(Mathf.FloorToInt(((Mathf.Clamp(level, 1, cap) - 1) * (float)Tiers.Length / (cap - 1)) + 0.001f),
                Tiers.Length - 1);
            while (tier > 0 && !Unlocked(tier))
            {
                tier--;
            }

            return tier;
        }

        static bool Unlocked(int tier)
        {
            string key = TierKeys[tier];
            return key.Length == 0 || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        // Where an item goes while being worn, so what a level gives never lands in a hand it was not meant
        // for. -1 is anything the companion has no slot for, which is left exactly as it was.
        static int SlotOf(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return -1;
            }

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if (CompanionCombat.IsWeapon(type))
            {
                return 0;
            }

            return type switch
            {
                ItemDrop.ItemData.ItemType.Shield => 1,
                ItemDrop.ItemData.ItemType.Torch => 1,
                ItemDrop.ItemData.ItemType.Helmet => 2,
                ItemDrop.ItemData.ItemType.Chest => 3,
                ItemDrop.ItemData.ItemType.Legs => 4,
                _ => -1
            };
        }

        // Whether an item takes both hands, so nothing is put in the off hand beside it.
        static bool TwoHanded(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || type == ItemDrop.ItemData.ItemType.Bow;
        }

        // Whether somebody chose what goes in this slot: anything of that kind in the bag, or something
        // given to the companion that is worn there - a two-handed weapon counting for the off hand too.
        static bool PlayerChose(Inventory body, Inventory pack, int slot)
        {
            // Carried but not necessarily held - carrying a sword put away is just as much somebody's
            // decision.
            foreach (ItemDrop.ItemData carried in pack.GetAllItems())
            {
                int theirSlot = SlotOf(carried);
                if (theirSlot == slot || slot == 1 && theirSlot == 0
                    && TwoHanded(carried))
                {
                    return true;
                }
            }

            foreach (ItemDrop.ItemData worn in body.GetAllItems())
            {
                if (!CompanionGear.IsGiven(worn))
                {
                    continue;
                }

                int theirSlot = SlotOf(worn);
                if (theirSlot == slot || slot == 1 && theirSlot == 0
                    && TwoHanded(worn) && worn.m_equipped)
                {
                    return true;
                }
            }

            return false;
        }

        // The set for a tier, clamped to the table so a higher cap just keeps the top of it; null only
        // when there is no table.
        internal static string[] TierSet(int tier) =>
            Tiers == null || Tiers.Length == 0 ? null : Tiers[Mathf.Clamp(tier, 0, Tiers.Length - 1)];

        // Puts each of the five slots where the companion's level says it belongs, leaving anything the
        // player deliberately put there alone - it decides for itself only when nobody else has an
        // opinion. Safe and cheap to call whenever the equipment changes; it notices what is already right
        // and does nothing.
        internal static void Dress(Character character, Humanoid humanoid, Container bag, Role role)
        {
            Inventory body = humanoid != null ? humanoid.GetInventory() : null;
            Inventory pack = bag != null ? bag.GetInventory() : null;
            // Changing a weapon in the middle of an attack would spoil the swing, so dressing waits for
            // the next call rather than risking it.
            if (character == null || body == null || pack == null || character.IsDead() || humanoid.InAttack())
            {
                return;
            }

            int tier = GearOn && !CompanionLoadout.Manual(character) ? TierFor(Level(character)) : -1;
            string[] set = tier >= 0 ? Tiers[tier] : null;

            // The hands are only dressed for a Viking warrior that has not put its weapons away; every
            // other companion is given armour only.
            bool unarm = role == Role.Warrior && VikingBody.IsViking(character)
                && !CompanionUnarm.WeaponsPutAway(character);
            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (CompanionArmoury.Locked(character, LockSlot(slot)))
                {
                    continue;
                }

                string wanted = set != null && (slot >= 2 || unarm) ? set[slot] : null;
                DressSlot(character, humanoid, body, pack, slot, wanted);
            }
        }

        static CompanionLoadout.Slot LockSlot(int slot) => slot switch
        {
            0 => CompanionLoadout.Slot.Right,
            1 => CompanionLoadout.Slot.Left,
            2 => CompanionLoadout.Slot.Helmet,
            3 => CompanionLoadout.Slot.Chest,
            4 => CompanionLoadout.Slot.Legs,
            _ => CompanionLoadout.Slot.None
        };

        // One slot: the kit already there, what else is worn there, and whether the wanted piece should
        // replace them - so replacing one of them is one decision in one place.
        static void DressSlot(Character character, Humanoid humanoid, Inventory body, Inventory pack, int slot, string wanted)
        {
            ItemDrop.ItemData kit = null;
            ItemDrop.ItemData worn = null;
            foreach (ItemDrop.ItemData item in body.GetAllItems())
            {
                if (SlotOf(item) != slot)
                {
                    continue;
                }

                if (IsLevelKit(item))
                {
                    kit = item;
                }
                else if (item.m_equipped)
                {
                    worn = item;
                }
            }

            if (wanted == null || PlayerChose(body, pack, slot))
            {
                TakeOff(humanoid, body, kit);
                return;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(wanted) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData?.m_shared == null)
            {
                return;
            }

            // Already wearing the right tier - nothing to do.
            if (kit != null && kit.m_dropPrefab != null && kit.m_dropPrefab.name == wanted)
            {
                if (!kit.m_equipped && worn == null)
                {
                    humanoid.EquipItem(kit, false);
                }

                return;
            }

            // Something given to it or its own native gear is worn there, so the kit stays off.
            if (worn != null && (CompanionGear.IsGiven(worn) || CompanionCombat.IsNative(worn)))
            {
                TakeOff(humanoid, body, kit);
                return;
            }

            ItemDrop.ItemData give = drop.m_itemData.Clone();
            give.m_dropPrefab = prefab;
            give.m_stack = 1;
            give.m_quality = 1;
            give.m_durability = give.GetMaxDurability();
            give.m_equipped = false;
            give.m_customData[KitKey] = "1";

            ItemDrop.ItemData incumbent = kit ?? worn;
            if (incumbent != null && CompanionGear.Rank(incumbent) >= CompanionGear.Rank(give))
            {
                return;
            }

            TakeOff(humanoid, body, kit);

            // What is worn only ever comes off to make way for something better.
            if (worn != null)
            {
                humanoid.UnequipItem(worn, false);
                if (CompanionGear.IsKit(worn))
                {
                    body.RemoveItem(worn);
                }
            }

            if (!body.AddItem(give))
            {
                if (worn != null && body.ContainsItem(worn))
                {
                    humanoid.EquipItem(worn, false);
                }

                return;
            }

            if (slot == 0)
            {
                CompanionCombat.MakeUsable(character, give, CompanionCombat.NativeWeapons(humanoid));
            }

            humanoid.EquipItem(give, false);
            Plugin.Log.LogInfo($"Companion {character.m_name} put on {wanted} for its level.");
        }

        static void TakeOff(Humanoid humanoid, Inventory body, ItemDrop.ItemData kit)
        {
            if (kit == null)
            {
                return;
            }

            humanoid.UnequipItem(kit, false);
            body.RemoveItem(kit);
        }

        static Role RoleOf(ZDO zdo)
        {
            return zdo.GetInt("MP_CompanionRole", (int)Role.Warrior) switch
            {
                (int)Role.Gatherer => Role.Gatherer,
                (int)Role.Builder => Role.Builder,
                (int)Role.Gardener => Role.Gardener,
                (int)Role.Healer => Role.Healer,
                _ => Role.Warrior,
            };
        }

        internal static bool Saved(Player player, Role role, out int level, out float xp)
        {
            level = 1;
            xp = 0f;
            if (player == null || player.m_customData == null
                || !player.m_customData.TryGetValue(ProgressPrefix + ((int)role).ToString(), out string text)
                || string.IsNullOrEmpty(text))
            {
                return false;
            }

            string[] parts = text.Split('|');
            if (parts.Length != 2 || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int value)
                || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float points))
            {
                return false;
            }

            level = Mathf.Max(1, value);
            xp = Mathf.Max(0f, points);
            return true;
        }

        // When a new companion of this job appears, it starts from what was reached rather than from level
        // one.
        internal static int StartFrom(Player player, Role role, ZDO zdo)
        {
            if (!Keep || zdo == null || !Saved(player, role, out int level, out float xp))
            {
                return 0;
            }

            // The cap can have come down since it was saved, and the XP is held to one bar at it.
            if (level >= MaxLevel)
            {
                xp = Mathf.Min(xp, Need(Mathf.Min(level, MaxLevel)));
            }

            zdo.Set(LevelKey, level);
            zdo.Set(XpKey, xp);
            Plugin.Log.LogInfo($"A new {role.ToString().ToLowerInvariant()} for {player.GetPlayerName()} starts at level {level} with {Mathf.FloorToInt(xp)} XP.");
            return Mathf.Clamp(level, 1, MaxLevel);
        }

        // The best level and XP reached are kept on the player's profile. A death takes the configured
        // share off the XP the record holds towards the next level.
        internal static void Merge(Player player, Role role, int level, float xp, bool died)
        {
            if (!Keep || player == null || player.m_customData == null)
            {
                return;
            }

            level = Mathf.Max(1, level);
            xp = Mathf.Max(0f, xp);

            bool had = Saved(player, role, out int best, out float bestXp);
            bool changed = false;
            if (!had || level > best || (level == best && xp > bestXp + 0.01f))
            {
                best = level;
                bestXp = xp;
                changed = true;
            }

            float loss = died ? DeathLoss : 0f;
            if (loss > 0f && bestXp > 0f)
            {
                bestXp *= 1f - loss;
                changed = true;
                Plugin.Log.LogInfo($"{player.GetPlayerName()}'s {role.ToString().ToLowerInvariant()} died and the record lost {Mathf.RoundToInt(loss * 100f)}% of its XP towards the next level.");
            }

            if (changed)
            {
                player.m_customData[ProgressPrefix + ((int)role).ToString()]
                    = best.ToString(CultureInfo.InvariantCulture) + "|" + bestXp.ToString("0.##", CultureInfo.InvariantCulture);
            }
        }

        internal static void Watch(Character character, ZNetView view)
        {
            if (!Keep || character == null || character.IsDead() || view == null || !view.IsValid())
            {
                return;
            }

            Player local = Player.m_localPlayer;
            ZDO zdo = view.GetZDO();
            if (local != null && zdo != null && CompanionDismiss.BelongsTo(zdo, local))
            {
                Merge(local, RoleOf(zdo), zdo.GetInt(LevelKey, 1), zdo.GetFloat(XpKey, 0f), false);
            }
        }

        // Every level reached, and every death, is told to the owner's own client - the simulator can be
        // another machine, and only the owner's machine holds the owner's profile.
        internal static void Tell(ZDO zdo, bool died)
        {
            if (!Keep || zdo == null)
            {
                return;
            }

            Role role = RoleOf(zdo);
            int level = zdo.GetInt(LevelKey, 1);
            float xp = zdo.GetFloat(XpKey, 0f);

            Player local = Player.m_localPlayer;
            if (local != null && CompanionDismiss.BelongsTo(zdo, local))
            {
                Merge(local, role, level, xp, died);
                return;
            }

            long owner = zdo.GetLong("MP_OwnerId", 0L);
            string name = CompanionDismiss.OwnerOf(zdo);
            if (ZRoutedRpc.instance == null || (owner == 0L && string.IsNullOrEmpty(name)))
            {
                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(owner);
            pkg.Write(name ?? string.Empty);
            pkg.Write((int)role);
            pkg.Write(level);
            pkg.Write(xp);
            pkg.Write(died);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, ProgressRpc, pkg);
        }

        internal static bool GearKeep => Plugin.CompanionKeepGear != null && Plugin.CompanionKeepGear.Value;

        // Equips a new companion with the gear saved for its job, then empties the record, so the gear
        // goes with the next companion instead of existing twice.
        internal static bool StartGear(Player player, Role role, ZDO zdo)
        {
            if (!GearKeep || player == null || player.m_customData == null || zdo == null)
            {
                return false;
            }

            string key = GearPrefix + ((int)role).ToString();
            if (!player.m_customData.TryGetValue(key, out string text) || string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (!Split(text, out string bagText, out string wornText, out string source))
            {
                Plugin.Log.LogWarning($"The saved gear record for {player.GetPlayerName()}'s {role.ToString().ToLowerInvariant()} is not shaped the way it should be, so it was left alone rather than used or thrown away.");
                return false;
            }

            byte[] bag = null;
            try
            {
                if (!string.IsNullOrEmpty(bagText))
                {
                    bag = Convert.FromBase64String(bagText);
                }
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning($"Could not restore saved companion gear, the record is being kept as it is: {exc.Message}");
                return false;
            }

            // An empty record is just removed.
            if (bag == null && string.IsNullOrEmpty(wornText))
            {
                player.m_customData.Remove(key);
                return false;
            }

            // If the companion the record was saved from is still around carrying gear, handing the same
            // again to a new one would put two of everything in the world, so the record is emptied instead.
            if (StillCarried(source, zdo))
            {
                player.m_customData.Remove(key);
                SaveProfileNow();
                Plugin.Log.LogWarning($"The saved gear record for {player.GetPlayerName()}'s {role.ToString().ToLowerInvariant()} belongs to a companion that is still in the world with that gear, most likely because the world was loaded from an older save. The record was emptied and the new one starts without it, so the gear exists once.");
                return false;
            }

            // Whatever in the saved bag is not gear is set down beside the player.
            bag = GearOnly(bag, ((Component)player).transform.position, out int setDown);
            if (setDown > 0)
            {
                Plugin.Log.LogInfo($"The saved gear record for {player.GetPlayerName()}'s {role.ToString().ToLowerInvariant()} also held {setDown} stack(s) of materials, food or other loot from before companions kept gear only, so they were set down beside {player.GetPlayerName()} and the new one starts with weapons, armour, tools and ammo alone.");
            }

            if (bag == null && string.IsNullOrEmpty(wornText))
            {
                player.m_customData.Remove(key);
                SaveProfileNow();
                return false;
            }

            if (bag != null)
            {
                zdo.Set(ZDOVars.s_items, bag);
            }

            if (!string.IsNullOrEmpty(wornText))
            {
                zdo.Set("MP_Worn", wornText);
            }

            // The record goes rather than being left behind to wait for the next companion.
            player.m_customData.Remove(key);
            SaveProfileNow();
            Plugin.Log.LogInfo($"A new {role.ToString().ToLowerInvariant()} for {player.GetPlayerName()} starts with its saved gear, and the record is now empty: that gear is on this one and nowhere else.");
            return true;
        }

        // Sets down what in a saved bag is not gear and returns the rest - or the bag as it was when nothing
        // was set down or it could not be read, and null when nothing is left.
        static byte[] GearOnly(byte[] bagBytes, UnityEngine.Vector3 position, out int setDown)
        {
            setDown = 0;
            if (bagBytes == null || bagBytes.Length == 0)
            {
                return null;
            }

            Inventory bag = new Inventory("read", null, 8, 8);
            try
            {
                bag.Load(new ZPackage(bagBytes));
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning($"Could not read the saved companion bag to sort gear from loot, so it is used as it was: {exc.Message}");
                return bagBytes;
            }

            setDown = CompanionGear.DropLoot(bag, position);
            if (setDown == 0)
            {
                return bagBytes;
            }

            if (bag.GetAllItems().Count == 0)
            {
                return null;
            }

            ZPackage saved = new ZPackage();
            bag.Save(saved);
            return saved.GetArray();
        }

        // A record is bag|worn, or bag|worn|source; the two field form is still understood.
        static bool Split(string value, out string bagText, out string wornText, out string source)
        {
            bagText = string.Empty;
            wornText = string.Empty;
            source = string.Empty;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            string[] parts = value.Split('|');
            if (parts.Length != 2 && parts.Length != 3)
            {
                return false;
            }

            bagText = parts[0];
            wornText = parts[1];
            source = parts.Length == 3 ? parts[2] : string.Empty;
            return true;
        }

        // Which companion a saved gear record came from, as its identity rather than its gear, because
        // equal gear is not evidence that it is the same companion.
        internal static string SourceOf(ZDO zdo)
        {
            return zdo == null || zdo.m_uid.IsNone()
                ? string.Empty
                : zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
        }

        // Whether the companion a record came from is still in the world, other than the new one, and
        // carrying anything.
        static bool StillCarried(string source, ZDO fresh)
        {
            if (string.IsNullOrEmpty(source) || ZDOMan.instance == null)
            {
                return false;
            }

            int split = source.IndexOf(':');
            if (split <= 0
                || !long.TryParse(source.Substring(0, split), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                || !uint.TryParse(source.Substring(split + 1), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
            {
                return false;
            }

            ZDO other = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            if (other == null || other == fresh || !CompanionKeep.IsCompanion(other))
            {
                return false;
            }

            byte[] bag = other.GetByteArray(ZDOVars.s_items, null);
            return (bag != null && bag.Length > 0 ? PackedCount(Convert.ToBase64String(bag)) : 0) + PackedCount(other.GetString("MP_Worn", string.Empty)) > 0;
        }

        // Written straight away rather than whenever the game next saves the character, so a change to
        // the record is not lost; the game's own save timer is left as it was.
        static void SaveProfileNow()
        {
            Game game = Game.instance;
            if (game == null || Player.m_localPlayer == null)
            {
                return;
            }

            float saveTimer = game.m_saveTimer;
            try
            {
                game.SavePlayerProfile(false, false);
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning($"Could not save the character right after the companion gear record was used: {exc.Message}");
            }
            finally
            {
                game.m_saveTimer = saveTimer;
            }
        }

        // How many readable items a packed inventory holds; anything that does not load counts as nothing.
        static int PackedCount(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            try
            {
                Inventory loaded = new Inventory("read", null, 8, 8);
                loaded.Load(new ZPackage(Convert.FromBase64String(text)));
                int count = 0;
                foreach (ItemDrop.ItemData item in loaded.GetAllItems())
                {
                    if (item?.m_shared != null)
                    {
                        count++;
                    }
                }

                return count;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // How many items are still waiting in the gear record for this job.
        static int Held(Player player, Role role)
        {
            if (player == null || player.m_customData == null
                || !player.m_customData.TryGetValue(GearPrefix + ((int)role).ToString(), out string text)
                || !Split(text, out string bagText, out string wornText, out _))
            {
                return 0;
            }

            return PackedCount(bagText) + PackedCount(wornText);
        }

        // Called as a companion dies, on whichever machine is simulating it - which is not always the one
        // that owns it, so it goes to the owner rather than being stored here where nobody would find it.
        // What is carried is its bag plus what it was given and wearing, not its starting kit.
        internal static void SaveGear(ZNetView view, Container bag, Humanoid humanoid)
        {
            if (!GearKeep || view == null || !view.IsValid())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            Player local = Player.m_localPlayer;
            bool owner = local != null && CompanionDismiss.BelongsTo(zdo, local);

            // Loot that is not gear is set down - beside the owner when that is this player, otherwise
            // where the companion fell.
            CompanionGear.DropLoot(bag != null ? bag.GetInventory() : null,
                owner ? ((Component)local).transform.position : ((Component)view).transform.position);

            string bagBytes = Pack(bag != null ? bag.GetInventory() : null);
            string worn = PackGiven(humanoid != null ? humanoid.GetInventory() : null);
            if (PackedCount(bagBytes) + PackedCount(worn) == 0)
            {
                bagBytes = string.Empty;
                worn = string.Empty;
            }

            string companion = SourceOf(zdo);
            Role role = RoleOf(zdo);
            if (owner)
            {
                // When the record already holds a set, this one's gear is added to it rather than
                // replacing it; if the two cannot be put together, this one's things are set down beside
                // the owner.
                if (Held(local, role) > 0)
                {
                    if (bagBytes.Length != 0 || worn.Length != 0)
                    {
                        if (!AddToRecord(local, role, bagBytes, worn))
                        {
                            Plugin.Log.LogWarning($"Another {role.ToString().ToLowerInvariant()} of {local.GetPlayerName()} already has gear waiting in the record and the two could not be put together, so this one's things were set down beside {local.GetPlayerName()}.");
                            CompanionGear.DropAll(bag, humanoid, local.transform.position);
                            return;
                        }

                        CompanionGear.Forget(view, bag, humanoid);
                        return;
                    }

                    // With nothing of its own to add, the record keeps the set it already holds.
                    CompanionGear.Forget(view, bag, humanoid);
                    return;
                }

                StoreGear(local, role, bagBytes, worn, companion);
                CompanionGear.Forget(view, bag, humanoid);
                return;
            }

            long id = zdo.GetLong("MP_OwnerId", 0L);
            string name = CompanionDismiss.OwnerOf(zdo);
            bool someone = ZRoutedRpc.instance != null && (id != 0L || !string.IsNullOrEmpty(name)) && OwnerOnline(name);
            if (!someone)
            {
                if (bagBytes.Length != 0 || worn.Length != 0)
                {
                    Plugin.Log.LogWarning($"A companion died with nobody here to hand its gear to, so it was left on the ground at {((Component)view).transform.position.ToString("F0")} instead of being thrown away.");
                    CompanionGear.DropAll(bag, humanoid, ((Component)view).transform.position);
                }

                return;
            }

            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(name ?? string.Empty);
            pkg.Write((int)role);
            pkg.Write(bagBytes ?? string.Empty);
            pkg.Write(worn ?? string.Empty);
            pkg.Write(companion);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, GearRpc, pkg);
            CompanionGear.Forget(view, bag, humanoid);
        }

        // Whether the owner is among the players online; when that cannot be told, they count as online.
        static bool OwnerOnline(string owner)
        {
            if (string.IsNullOrEmpty(owner) || ZNet.instance == null)
            {
                return true;
            }

            List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
            if (players == null || players.Count == 0)
            {
                return true;
            }

            foreach (ZNet.PlayerInfo player in players)
            {
                if (player.m_name == owner)
                {
                    return true;
                }
            }

            return false;
        }

        static string Pack(Inventory inventory)
        {
            if (inventory == null)
            {
                return string.Empty;
            }

            ZPackage pkg = new ZPackage();
            inventory.Save(pkg);
            return Convert.ToBase64String(pkg.GetArray());
        }

        // What it was wearing, but only what someone gave it - its starting kit is not kept.
        static string PackGiven(Inventory inventory)
        {
            if (inventory == null)
            {
                return string.Empty;
            }

            Inventory given = new Inventory("worn", null, 8, 4);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_shared != null && CompanionGear.IsGiven(item))
                {
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_equipped = false;
                    given.AddItem(copy);
                }
            }

            return Pack(given);
        }

        // Puts a fallen companion's gear in beside the set the record is already holding rather than
        // instead of it. Anything that will not fit is set down beside the player.
        static bool AddToRecord(Player player, Role role, string bagText, string wornText)
        {
            if (player == null || player.m_customData == null
                || !player.m_customData.TryGetValue(GearPrefix + ((int)role).ToString(), out string current)
                || !Split(current, out string recordedBag, out string recordedWorn, out string recordedSource))
            {
                return false;
            }

            UnityEngine.Vector3 spill = ((Component)player).transform.position;
            int stayed = 0;
            string bag = Merge(recordedBag, bagText, 8, 8, spill, ref stayed);
            string worn = Merge(recordedWorn, wornText, 8, 4, spill, ref stayed);
            if (bag == null || worn == null)
            {
                return false;
            }

            StoreGear(player, role, bag, worn, recordedSource);
            SaveProfileNow();
            Plugin.Log.LogInfo($"A {role.ToString().ToLowerInvariant()} of {player.GetPlayerName()} fell while the record already held a set, so its gear went into that record too" + (stayed > 0 ? $", and {stayed} stack(s) with no room left were set down beside {player.GetPlayerName()}" : string.Empty) + ".");
            return true;
        }

        // The record's own set is laid out first and the incoming one gets what is left; what does not fit
        // is set down. A failure comes back as null rather than as a partial set, so the caller leaves both
        // sides exactly as they were.
        static string Merge(string kept, string incoming, int width, int height, UnityEngine.Vector3 spill, ref int spilled)
        {
            if (string.IsNullOrEmpty(incoming) || PackedCount(incoming) == 0)
            {
                return kept ?? string.Empty;
            }

            if (string.IsNullOrEmpty(kept) || PackedCount(kept) == 0)
            {
                return incoming;
            }

            try
            {
                Inventory into = new Inventory("merge", null, width, height);
                into.Load(new ZPackage(kept));
                Inventory fallen = new Inventory("merge", null, 8, 8);
                fallen.Load(new ZPackage(incoming));
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fallen.GetAllItems()))
                {
                    if (item?.m_shared == null)
                    {
                        continue;
                    }

                    item.m_equipped = false;
                    if (!into.AddItem(item))
                    {
                        CompanionGear.Drop(item, spill);
                        spilled++;
                    }
                }

                return Pack(into);
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning($"Could not put a fallen companion's gear together with the record: {exc.Message}");
                return null;
            }
        }

        static void StoreGear(Player player, Role role, string bagBytes, string worn, string source)
        {
            if (player == null || player.m_customData == null)
            {
                return;
            }

            string key = GearPrefix + ((int)role).ToString();
            if (string.IsNullOrEmpty(bagBytes) && string.IsNullOrEmpty(worn))
            {
                player.m_customData.Remove(key);
                return;
            }

            // The third part records which companion the gear came from, so a record can be recognised
            // while that companion is still around with it.
            player.m_customData[key] = bagBytes + "|" + worn + "|" + (source ?? string.Empty);
        }

        // On the owner's machine, keeps a fallen companion's gear sent from wherever it was simulated.
        internal static void OnGear(long sender, ZPackage pkg)
        {
            Player local = Player.m_localPlayer;
            if (!GearKeep || local == null || pkg == null)
            {
                return;
            }

            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            int roleValue = pkg.ReadInt();
            string bag = pkg.ReadString();
            string worn = pkg.ReadString();
            string source = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : string.Empty;
            long localId = local.GetPlayerID();
            bool sameOwner = id != 0L && localId != 0L ? id == localId : !string.IsNullOrEmpty(name) && name == local.GetPlayerName();
            if (!sameOwner || roleValue < 0 || roleValue > (int)Role.Healer)
            {
                return;
            }

            // When the record already holds a set, the incoming gear is added to it; if that fails, the
            // record keeps its set and the incoming gear is set down beside the player.
            if (Held(local, (Role)roleValue) > 0 && (!string.IsNullOrEmpty(bag) || !string.IsNullOrEmpty(worn)))
            {
                if (AddToRecord(local, (Role)roleValue, bag, worn))
                {
                    return;
                }

                if (Held(local, (Role)roleValue) > 0)
                {
                    UnityEngine.Vector3 stay = local.transform.position;
                    int stayed = CompanionKeep.DropPacked(bag, stay) + CompanionKeep.DropPacked(worn, stay);
                    Plugin.Log.LogWarning($"A far away {((Role)roleValue).ToString().ToLowerInvariant()} fell while the record already held another set, so the record keeps the set it had and the {stayed} stack(s) the fallen one carried were set down at {stay.ToString("F0")}.");
                    return;
                }
            }

            // With nothing to add, the record keeps the set it already holds.
            if (Held(local, (Role)roleValue) > 0)
            {
                return;
            }

            StoreGear(local, (Role)roleValue, bag, worn, source);
        }

        // On the owner's machine, merges progress reported from wherever the companion is simulated.
        internal static void OnProgress(long sender, ZPackage pkg)
        {
            Player local = Player.m_localPlayer;
            if (!Keep || local == null || pkg == null)
            {
                return;
            }

            long id = pkg.ReadLong();
            string name = pkg.ReadString();
            int roleValue = pkg.ReadInt();
            int level = pkg.ReadInt();
            float xp = pkg.ReadSingle();
            bool died = pkg.ReadBool();
            long localId = local.GetPlayerID();
            bool sameOwner = id != 0L && localId != 0L ? id == localId : !string.IsNullOrEmpty(name) && name == local.GetPlayerName();
            if (!sameOwner || roleValue < 0 || roleValue > (int)Role.Healer || float.IsNaN(xp))
            {
                return;
            }

            Merge(local, (Role)roleValue, Mathf.Clamp(level, 1, 30), Mathf.Clamp(xp, 0f, MostXpSent), died);
        }

        // The level line shown on hover: the level with the XP towards the next, or only the level at the cap.
        internal static string HoverLine(ZDO zdo)
        {
            if (!On || zdo == null)
            {
                return string.Empty;
            }

            int level = StoredLevel(zdo);
            if (level >= MaxLevel)
            {
                return Loc.T("compb_level_max", level);
            }

            return Loc.T("compb_level_line", level, Mathf.FloorToInt(Mathf.Max(0f, zdo.GetFloat(XpKey, 0f))), Need(level));
        }
    }
}
