using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The CysaRa cape: a clone of the game's <c>CapeDeerHide</c> with its
    /// own cloth art (or a green tint when the art is missing) that makes one
    /// skill learn faster while worn, by <see cref="SkillBoost"/> percent.
    /// A new character gets one once (<see cref="GiveOnFirstLogin"/>): worn when
    /// the shoulder is free, in the bag otherwise.
    /// </summary>
    [HarmonyPatch]
    internal static class MidgardCape
    {
        internal const string PrefabName = "MP_CapeCysaRa";
        internal const string EffectName = "MP_SE_CapeCysaRa";
        internal const string GivenKey = "mp_cape_given";
        internal const string BaseCape = "CapeDeerHide";
        internal const string ClothPicture = "MP_CapeCysaRa_cloth";

        /// <summary>The upper end of <see cref="SkillBoost"/>, in percent.</summary>
        internal const int MaxBoost = 10;

        /// <summary>Whether a new character is given the cape.</summary>
        internal static Synced<bool> GiveOnFirstLogin;

        /// <summary>How much quicker the cape's wearer learns, in percent,
        /// clamped to [0, MaxBoost]. Zero makes the cape teach nothing.</summary>
        internal static Synced<int> SkillBoost;

        private static SE_Stats _effect;
        private static ItemDrop.ItemData.SharedData _shared;
        private static bool _registered;

        /// <summary>True while the cape carries its cloth art rather than the
        /// fallback tint.</summary>
        internal static bool Painted { get; private set; }

        /// <summary>
        /// Set only after the item list accepted the cape, so the gift and IsCape's shared check
        /// wait for a cape that really exists.
        /// </summary>
        internal static bool Ready => _shared != null;
        internal static bool GiftOn => GiveOnFirstLogin != null && GiveOnFirstLogin.Value;

        /// <summary>The skill modifier while this cape is worn — zero when the
        /// config gives none. Fresh on every read.</summary>
        internal static float Boost
        {
            get
            {
                if (SkillBoost == null) return 0f;
                // Whole percent to a fraction: 10 gives 0.1, 25 is clamped to 0.1, and a negative
                // value gives 0.
                return Mathf.Clamp(SkillBoost.Value, 0, MaxBoost) / 100f;
            }
        }

        internal static SE_Stats Effect => _effect;

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            // Built on the game's own deer cape, so it equips, holds and looks
            // like any cape.
            GameObject cape = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCape);
            ItemDrop drop = cape != null ? cape.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Plugin.Log.LogWarning("Could not copy the game's CapeDeerHide, so the CysaRa cape is left out. Everything else is unaffected.");
                return;
            }

            // A cloned prefab can still share the deer cape's shared data. Give
            // the clone its own copy only when they really do share one, so
            // renaming it never renames the game's deer cape.
            GameObject deer = PrefabManager.Instance.GetPrefab(BaseCape);
            ItemDrop deerDrop = deer != null ? deer.GetComponent<ItemDrop>() : null;
            if (deerDrop != null && deerDrop.m_itemData != null
                && deerDrop.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                // The copy is what receives the new name, icons and effect from here on.
                ItemDrop.ItemData.SharedData own = Thogn.Apart(drop.m_itemData.m_shared);
                if (own == null)
                {
                    Plugin.Log.LogWarning("The CysaRa cape shares its data with CapeDeerHide and a copy could not be made, so it is left out rather than renaming the game's own.");
                    return;
                }
                // From here on d is the clone's own data whenever the two had been shared.
                drop.m_itemData.m_shared = own;
            }
            ItemDrop.ItemData.SharedData d = drop.m_itemData.m_shared;
            d.m_name = Loc.Token("mpcape_name");
            d.m_description = Loc.Token("mpcape_desc");
            d.m_maxQuality = 1;
            d.m_teleportable = true;

            Sprite[] icons = Art.Icons(PrefabName);
            if (icons != null) d.m_icons = icons;

            // Any model that is shown — worn, held, dropped — reads as the
            // CysaRa cape rather than the deer cape beneath it.
            drop.m_itemData.m_dropPrefab = cape;

            // The cloth art when it can be found, the tint otherwise: the cape
            // is one or the other, never both.
            Painted = Paint(cape);

            _effect = MakeEffect(icons);

            if (!ItemManager.Instance.AddItem(new CustomItem(cape, false)))
            {
                Plugin.Log.LogWarning("The CysaRa cape could not be added to the game's item list, so nobody gets one.");
                return;
            }
            // Assigned only after a successful add, so a failed add leaves Ready false and nobody
            // is given a cape.
            _shared = d;
            // Subscribed once, because Register returns early after its first run.
            ConfigSync.Changed += Changed;
            Apply();

            Plugin.Log.LogInfo("The CysaRa cape is ready, built on CapeDeerHide"
                + (Painted ? " with the CysaRa mark on its back." : " in the CysaRa green, without the mark."));
        }

        private static SE_Stats MakeEffect(Sprite[] icons)
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = EffectName;
            se.m_name = Loc.Token("mpcape_se_name");
            se.m_tooltip = "";
            se.m_icon = icons != null && icons.Length > 0 ? icons[0] : null;
            // A ttl of zero keeps the effect for as long as the cape stays equipped.
            se.m_ttl = 0;

            // Skill 999 and a zero modifier until Apply sets the boost.
            se.m_raiseSkill = (Skills.SkillType)999;
            se.m_raiseSkillModifier = 0f;

            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)))
            {
                Plugin.Log.LogWarning("The CysaRa cape's learning boost could not be added, so the cape is only a cape.");
                return null;
            }
            return se;
        }

        /// <summary>
        /// Puts the cloth art onto the cape's fabric, renderer by renderer,
        /// using copies of the materials so the game's own stay untouched.
        /// Particle renderers are left out. Without the art the cape is tinted
        /// green instead.
        /// </summary>
        /// <returns>True when the cloth art was applied.</returns>
        private static bool Paint(GameObject cape)
        {
            Texture2D cloth = Art.Cloth(ClothPicture);
            if (cloth == null)
            {
                Ideas56.Tint(cape, new Color(0.30f, 0.36f, 0.27f));
                return false;
            }

            foreach (Renderer r in cape.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Empty material slots are left empty.
                    if (mats[i] == null) continue;
                    // A copy per slot, never the shared material itself.
                    Material m = new Material(mats[i]);
                    m.name = mats[i].name + "_mpcape";
                    if (m.HasProperty("_MainTex"))
                    {
                        m.SetTexture("_MainTex", cloth);
                        m.SetTextureScale("_MainTex", Vector2.one);
                        m.SetTextureOffset("_MainTex", Vector2.zero);
                    }
                    if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                    mats[i] = m;
                }
                // Unity's sharedMaterials getter returns a copy of the array, so the edited array
                // has to be assigned back.
                r.sharedMaterials = mats;
            }
            return true;
        }

        /// <summary>Makes the boost true now, for the item's equip effect and
        /// the effect the local player already carries.</summary>
        internal static void Apply()
        {
            if (_shared == null) return;
            float boost = Boost;

            if (_effect != null)
            {
                _effect.m_raiseSkillModifier = boost;
                _effect.m_tooltip = Loc.T("mpcape_se_tip", Mathf.RoundToInt(boost * 100f));
            }
            // A zero boost removes the equip effect altogether rather than showing a status that
            // does nothing.
            _shared.m_equipStatusEffect = boost > 0f ? _effect : null;

            // An effect already active on the player is its own instance, so
            // bring it up to the current value too.
            Player player = Player.m_localPlayer;
            SEMan se = player != null ? player.GetSEMan() : null;
            if (se != null && _effect != null)
            {
                // Effects are looked up by the stable hash of their name, the same name MakeEffect
                // gave.
                SE_Stats carried = se.GetStatusEffect(EffectName.GetStableHashCode()) as SE_Stats;
                if (carried != null)
                {
                    carried.m_raiseSkillModifier = boost;
                    carried.m_tooltip = _effect.m_tooltip;
                }
            }
        }

        /// <summary>The humanoid's shoulder slot, where a cape is worn.</summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> CapeSlot =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        /// <summary>The config changed: the boost is applied again, and a living
        /// local player who has not had the cape yet goes round the gift
        /// again.</summary>
        private static void Changed()
        {
            Apply();
            Player player = Player.m_localPlayer;
            // A dead player is skipped. The next spawn runs Give again anyway.
            if (player != null && !player.IsDead()) Give(player);
        }

        /// <summary>Has the character already had his cape, so the gift cannot
        /// arrive twice?</summary>
        internal static bool Given(Player player)
        {
            return player != null && player.m_customData != null
                && player.m_customData.ContainsKey(GivenKey);
        }

        /// <summary>How many of our capes the player is holding.</summary>
        internal static int Count(Player player)
        {
            int n = 0;
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null) return 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (IsCape(item)) n++;
            }
            return n;
        }

        /// <summary>True for our cape by its drop prefab or, once the prefab is
        /// built, by its shared data.</summary>
        internal static bool IsCape(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName) return true;
            // Falls back to the shared data, which catches a cape item whose drop prefab is not
            // set.
            return _shared != null && item.m_shared == _shared;
        }

        /// <summary>The cape the player wears, at his shoulder, or null.</summary>
        internal static ItemDrop.ItemData Worn(Player player)
        {
            if (player == null || CapeSlot == null) return null;
            return CapeSlot(player);
        }

        /// <summary>
        /// Gives the cape to a local character who has never had one: worn when
        /// his shoulder is free, in the bag otherwise. Nothing happens while the
        /// bag has no empty slot. Records the gift once made, so it is not given
        /// again. Returns 2 when worn, 1 when in the bag, 0 when not given.
        /// </summary>
        internal static int Give(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !Ready || !GiftOn
                || Given(player))
                return 0;

            Inventory inv = player.GetInventory();
            // Requires a free bag slot even when the cape will be worn, since the cape goes into
            // the bag before it is equipped.
            if (inv == null || !inv.HaveEmptySlot()) return 0;

            // Onto an empty shoulder only, so a cape already worn stays on.
            bool emptySlot = Worn(player) == null;
            ItemDrop.ItemData copy = inv.AddItem(PrefabName, 1, 1, 0, 0, "", false, false);
            if (copy == null) return 0;
            // The gift is recorded as soon as the item exists, so a failed equip still never leads
            // to a second cape.
            player.m_customData[GivenKey] = "1";
            // Reports the cape as worn only when EquipItem succeeded, and otherwise it stays in
            // the bag.
            if (emptySlot) emptySlot = player.EquipItem(copy, false);

            player.Message(MessageHud.MessageType.Center,
                Loc.T(emptySlot ? "mpcape_given_worn" : "mpcape_given_bag"));
            Plugin.Log.LogInfo("Gave " + player.GetPlayerName() + " the CysaRa cape"
                + (emptySlot ? ", worn." : ", in the bag since a cape was already on."));
            return emptySlot ? 2 : 1;
        }

        /// <summary>The boost and the gift on each spawn of the local player.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Spawned(Player __instance)
        {
            // Other players' spawns also run this postfix. They are left to their own clients.
            if (__instance != Player.m_localPlayer) return;
            Apply();
            Give(__instance);
        }
    }
}
