using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Five new skills: Mining, Foraging, Sailing, Packhorse and Breath holding. They rise with
    /// use while their setting is on and show in the skills list, and each one can be switched
    /// off on its own. Sailing can also be turned on by itself, and then adds a sight bonus while
    /// you sail; Packhorse adds to what you carry, and Breath holding to how long you can hold it.
    /// </summary>
    internal static class MidgardSkills
    {
        internal static Skills.SkillType Mining, Foraging, Sailing, Packhorse, Breathing;

        internal static Synced<bool> MiningOn, ForagingOn, SailingOn, PackhorseOn, BreathingOn;

        private static float _next;
        private const float SailingSight = 0.3f;
        private const float RegrowAt100 = 0.5f;

        private static bool Wanted(Synced<bool> setting)
        {
            // A setting that is not yet bound counts as on, so a skill works before its setting
            // exists.
            return setting == null || setting.Value;
        }
        internal static bool Uses(Skills.SkillType skill)
        {
            // Nothing counts as used until registration is done and the master switch is on.
            if (!Active || skill == Skills.SkillType.None) return false;
            if (skill == Mining) return Wanted(MiningOn);
            if (skill == Foraging) return Wanted(ForagingOn);
            if (skill == Sailing) return Wanted(SailingOn);
            if (skill == Packhorse) return Wanted(PackhorseOn);
            return skill == Breathing && Wanted(BreathingOn);
        }

        private static bool _registered;

        /// <summary>
        /// False before Register has run, whatever the setting says.
        /// </summary>
        internal static bool Active { get { return _registered && Plugin.NewSkillsEnabled != null && Plugin.NewSkillsEnabled.Value; } }

        /// <summary>
        /// Skills are hidden from the list while they are stepped aside or their setting is off.
        /// </summary>
        internal static bool Hidden(Skills.SkillType skill)
        {
            if (skill == Skills.SkillType.None) return false;
            if (StepAside.SkillAside(skill)) return true;
            // Sailing follows its own rule, since it can be on by itself while the other new
            // skills are off.
            if (skill == Sailing) return !SailingActive;
            if (skill == Mining || skill == Foraging || skill == Packhorse || skill == Breathing) return !Uses(skill);
            // Any other skill is hidden only if another part of the mod hides it.
            return LootingSkill.Hidden(skill) || HuntingSkill.Hidden(skill)
                || Blacksmithing.Hidden(skill) || SkillsPack.Hidden(skill);
        }

        internal static float Strength
        {
            // Kept between 0.25 and 3 whatever the setting holds.
            get { return Mathf.Clamp(Plugin.NewSkillStrength.Value, 0.25f, 3f); }
        }

        private static bool SailingOnItsOwn
        {
            get { return Plugin.SailingSkillEnabled != null && Plugin.SailingSkillEnabled.Value; }
        }

        private static bool _sailingRegistered;
        internal static bool SailingActive
        {
            get
            {
                if (!_sailingRegistered) return false;
                // Sailing is on either with the new skills and its own setting, or with its own
                // switch alone.
                return (Plugin.NewSkillsEnabled != null && Plugin.NewSkillsEnabled.Value && Wanted(SailingOn)) || SailingOnItsOwn;
            }
        }

        internal static void Register()
        {
            Mining = Add("cysara.mining", Loc.Token("rest_skill_mining"), Loc.Token("rest_skill_mining_desc"), "MP_SkillMining");
            Foraging = Add("cysara.foraging", Loc.Token("rest_skill_foraging"), Loc.Token("rest_skill_foraging_desc"), "MP_SkillForaging");
            Sailing = Add("cysara.sailing", Loc.Token("rest_skill_sailing"), Loc.Token("rest_skill_sailing_desc"), "MP_SkillSailing");
            Packhorse = Add("cysara.packhorse", Loc.Token("rest_skill_packhorse"), Loc.Token("rest_skill_packhorse_desc"), "MP_SkillPackhorse");
            Breathing = Add("cysara.breathholding", Loc.Token("rest_skill_breath"), Loc.Token("rest_skill_breath_desc"), "MP_SkillBreathHolding");

            _registered = true;
            _sailingRegistered = true;
            // Icons come from item prefabs, which exist only once the game's prefabs are loaded,
            // so they are set then.
            PrefabManager.OnVanillaPrefabsAvailable += SetIcons;
            // Follow the settings whenever they change.
            ConfigSync.Changed += Follow;
            Plugin.Log.LogInfo("New skills are ready: Mining, Foraging, Sailing, Packhorse, Breath holding. They rise and show up in your skills list while their setting is on, and lie dormant while it is off.");
        }

        /// <summary>
        /// Bring the icons and the skills list in line with the settings after they change.
        /// </summary>
        private static void Follow()
        {
            SetIcons();
            ShowInSkillList();
        }

        internal static float SailingExploreBonus()
        {
            Player player = Player.m_localPlayer;
            if (!_sailingRegistered || !SailingOnItsOwn || player == null || Sailing == Skills.SkillType.None || StepAside.SkillAside(Sailing)) return 0f;
            // Applies only while sailing is on by itself; the skill factor is clamped to 0..1
            // before scaling.
            return Mathf.Clamp01(player.GetSkillFactor(Sailing)) * SailingSight * SkillTuning.Of(SkillTuning.Sailing);
        }

        private static bool Riding(Player player)
        {
            Ship ship = Ship.GetLocalShip();
            return ship != null && ship.IsPlayerInBoat(player) && Mathf.Abs(ship.GetSpeed()) > 2f;
        }

        private static Skills.SkillType Add(string id, string name, string description, string icon)
        {
            SkillConfig config = new SkillConfig();
            config.Identifier = id;
            config.Name = name;
            config.Description = description;
            // Each raise adds its amount at full step.
            config.IncreaseStep = 1f;
            Sprite sprite = Art.Sprite(icon);
            if (sprite != null) config.Icon = sprite;
            return SkillManager.Instance.AddSkill(config);
        }

        internal static float Factor(Skills.SkillType skill)
        {
            Player player = Player.m_localPlayer;
            if (!Uses(skill) || player == null || StepAside.SkillAside(skill)) return 0f;
            return player.GetSkillFactor(skill);
        }

        internal static float CarryBonus()
        {
            // At full skill and a tuning of 1 this adds 100 to what can be carried; it is 0 while
            // the skill is off or aside.
            return 100f * SkillTuning.Of(SkillTuning.Packhorse) * Factor(Packhorse);
        }

        internal static float SailMultiplier()
        {
            // At full skill and a tuning of 1 this is 1.3, from the 0.3 sight constant.
            return 1f + SailingSight * SkillTuning.Of(SkillTuning.Sailing) * Factor(Sailing);
        }

        internal static float ForageChance()
        {
            // At full skill and a tuning of 1 this gives 0.5; it can only reach 1 with a tuning of
            // 2 or more.
            return Mathf.Min(1f, 0.5f * SkillTuning.Of(SkillTuning.Foraging, SkillTuning.ForagingPick) * Factor(Foraging));
        }

        internal static float RegrowCut()
        {
            // Capped at 0.75, so regrowth always takes at least a quarter of its normal time; e.g.
            // a tuning of 1 at full skill gives 0.5.
            return Mathf.Min(0.75f, 0.5f * SkillTuning.Of(SkillTuning.Foraging, SkillTuning.ForagingRegrow) * Factor(Foraging));
        }

        /// <summary>
        /// Take ownership of a pickable that can regrow, so its regrowth can be shortened here.
        /// </summary>
        internal static void ClaimToRegrow(Pickable pickable)
        {
            // Claiming ownership first lets Regrow, which only acts for the owner, move this
            // pickable's picked time.
            if (pickable == null || pickable.m_respawnTimeMinutes <= 0f || RegrowCut() <= 0f) return;
            ZNetView view = pickable.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
        }

        /// <summary>
        /// Shorten a picked pickable's regrowth by the foraging skill, by moving its picked time
        /// back. Only the owner does this.
        /// </summary>
        internal static void Regrow(Pickable pickable)
        {
            float cut = RegrowCut();
            if (pickable == null || cut <= 0f || pickable.m_respawnTimeMinutes <= 0f || ZNet.instance == null) return;
            ZNetView view = pickable.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || !pickable.GetPicked()) return;
            ZDO zdo = view.GetZDO();
            long picked = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
            // A picked time of 0 or 1 is not a real pick time, so there is nothing to move back.
            if (picked <= 1L) return;
            // Only a fresh pick is moved back; once moved, it is left alone.
            if (ZNet.instance.GetTime().Ticks - picked > TimeSpan.TicksPerSecond * 5) return;
            // The deduction is respawn minutes times the cut, in ticks: a 300-minute respawn with
            // a cut of 0.5 moves the picked time back 150 minutes, so it regrows in half the time.
            long deduction = (long)((double)TimeSpan.TicksPerMinute * pickable.m_respawnTimeMinutes * cut);
            // Kept at 2 or more, since a picked time of 1 or less is skipped above and would no
            // longer count as a real pick.
            zdo.Set(ZDOVars.s_pickedTime, Math.Max(2L, picked - deduction));
        }

        internal static float MiningMultiplier()
        {
            // At full skill and a tuning of 1 this is 1.5.
            return 1f + 0.5f * SkillTuning.Of(SkillTuning.Mining) * Factor(Mining);
        }

        internal static float BreathMultiplier()
        {
            // Adds at most 1, so breath lasts at most twice as long.
            return 1f + Mathf.Min(1f, SkillTuning.Of(SkillTuning.Breathing) * Factor(Breathing));
        }

        /// <summary>
        /// Raises the new skills from the player's own state, once a second: sailing while you
        /// steer a moving ship and slowly while you ride one, packhorse while you walk carrying
        /// at least half of what you can.
        /// </summary>
        internal static void Tick()
        {
            bool sailing = SailingActive;
            if (!Active && !sailing) return;
            // Runs at most once a second, so the raise amounts below are per second.
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;

            Ship ship = player.GetControlledShip();
            // Steering a ship moving faster than 2 raises sailing and skips the packhorse check
            // for that second.
            if (ship != null && Mathf.Abs(ship.GetSpeed()) > 2f)
            {
                if (sailing && !StepAside.SkillAside(Sailing)) player.RaiseSkill(Sailing, 0.5f);
                return;
            }
            // Riding along raises it slowly, and only while the sailing skill is on by itself.
            if (sailing && SailingOnItsOwn && !StepAside.SkillAside(Sailing) && Riding(player))
            {
                player.RaiseSkill(Sailing, 0.25f);
                return;
            }

            if (Uses(Packhorse) && player.IsOnGround() && player.GetVelocity().magnitude > 1f)
            {
                Inventory inventory = player.GetInventory();
                float limit = player.GetMaxCarryWeight();
                // Raises packhorse only when carrying at least half the limit; a limit of 0 or
                // less never raises it.
                if (inventory != null && limit > 0f && inventory.GetTotalWeight() >= limit * 0.5f && !StepAside.SkillAside(Packhorse))
                    player.RaiseSkill(Packhorse, 0.5f);
            }
        }

        /// <summary>
        /// When the show-every-skill switch is on, put every skill that is not hidden in the
        /// game's skills list, the mod's own and the new skills included.
        /// </summary>
        internal static void ShowEverySkill()
        {
            if (Plugin.ShowEverySkill == null || !Plugin.ShowEverySkill.Value || Player.m_localPlayer == null) return;
            Skills skills = Traverse.Create(Player.m_localPlayer).Field("m_skills").GetValue<Skills>();
            if (skills == null) return;
            Traverse traverse = Traverse.Create(skills);
            List<Skills.SkillDef> all = traverse.Field("m_skills").GetValue<List<Skills.SkillDef>>();
            if (all == null) return;
            int shown = 0;
            foreach (Skills.SkillDef def in all)
            {
                if (def == null || def.m_skill == Skills.SkillType.None || def.m_skill == Skills.SkillType.All) continue;
                if (Hidden(def.m_skill)) continue;
                try
                {
                    // GetSkill adds a skill missing from the list, which is what puts it there;
                    // the count only feeds the log.
                    if (traverse.Method("GetSkill", def.m_skill).GetValue() != null) shown++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Could not put " + def.m_skill + " in the skills list: " + ex.Message);
                }
            }
            // Logs only when the count changes, not every call.
            if (shown != _shownCount)
            {
                _shownCount = shown;
                Plugin.Log.LogInfo("Every skill is in your skills list, game and mod skills alike: " + shown + ".");
            }
        }

        /// <summary>
        /// Start at -1 so the first count, even 0, is logged.
        /// </summary>
        private static int _shownCount = -1;
        private static int _listedCount = -1;

        internal static void ShowInSkillList()
        {
            if (!Active && !SailingActive) return;
            if (Player.m_localPlayer == null) return;
            Skills skills = Traverse.Create(Player.m_localPlayer).Field("m_skills").GetValue<Skills>();
            if (skills == null) return;
            Traverse traverse = Traverse.Create(skills);
            // GetSkill puts a skill in the list, so it is called only for the ones not hidden.
            Skills.SkillType[] all = { Mining, Foraging, Sailing, Packhorse, Breathing };
            int added = 0;
            foreach (Skills.SkillType type in all)
            {
                if (type == Skills.SkillType.None || Hidden(type)) continue;
                try
                {
                    if (traverse.Method("GetSkill", type).GetValue() != null) added++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Could not put a new skill in the skills list: " + ex.Message);
                }
            }
            if (added != _listedCount)
            {
                _listedCount = added;
                Plugin.Log.LogInfo("New skills in your skills list: " + added + " of " + all.Length + ".");
            }
        }

        // A skill without an icon gets one from a fitting item, else the swim skill's.
        internal static void SetIcons()
        {
            if (!_registered && !_sailingRegistered) return;
            Sprite fallback = null;
            Player player = Player.m_localPlayer;
            Skills skills = player != null ? Traverse.Create(player).Field("m_skills").GetValue<Skills>() : null;
            if (skills != null)
            {
                Skills.SkillDef def = skills.m_skills.Find(d => d.m_skill == Skills.SkillType.Swim);
                if (def != null) fallback = def.m_icon;
            }
            Apply(skills, Mining, ItemIcon("PickaxeIron") ?? ItemIcon("PickaxeAntler") ?? fallback);
            Apply(skills, Foraging, ItemIcon("Raspberry") ?? ItemIcon("Mushroom") ?? fallback);
            // Sailing uses the swim icon first, and wood only if that is missing.
            Apply(skills, Sailing, fallback ?? ItemIcon("Wood"));
            Apply(skills, Packhorse, ItemIcon("BeltStrength") ?? ItemIcon("CapeDeerHide") ?? fallback);
            Apply(skills, Breathing, ItemIcon("TrophySerpent") ?? fallback);
        }

        internal static void Apply(Skills skills, Skills.SkillType type, Sprite icon)
        {
            if (icon == null || type == Skills.SkillType.None) return;
            Skills.SkillDef registered = SkillManager.Instance.GetSkill(type);
            // Only fills an empty icon, so one set elsewhere is kept.
            if (registered != null && registered.m_icon == null) registered.m_icon = icon;
            if (skills == null) return;
            foreach (Skills.SkillDef def in skills.m_skills)
                if (def != null && def.m_skill == type && def.m_icon == null) def.m_icon = icon;
        }

        internal static Sprite ItemIcon(string name)
        {
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData == null) return null;
            return item.m_itemData.GetIcon();
        }
    }
}
