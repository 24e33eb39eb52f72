using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A cape cloned from the game's deer-hide cape and recoloured with the
    // CysaRa cloth. While it is worn, its status effect speeds up learning
    // of every skill by the server's configured percent.
    //
    // Each character is given one, once, on first login. It is put on only if
    // no cape is worn already; otherwise it stays in the bag.
    [HarmonyPatch]
    internal static class MidgardCape
    {
        internal const string PrefabName = "MP_CapeCysaRa";
        internal const string EffectName = "MP_SE_CapeCysaRa";
        internal const string GivenKey = "mp_cape_given";

        // The game's cape the copy is cloned from.
        internal const string BaseCape = "CapeDeerHide";

        // The picture laid over the cape's cloth.
        internal const string ClothPicture = "MP_CapeCysaRa_cloth";

        internal const int MaxBoost = 10;

        internal static Synced<bool> GiveOnFirstLogin;
        internal static Synced<int> SkillBoost;

        private static SE_Stats _effect;
        private static ItemDrop.ItemData.SharedData _shared;
        private static bool _registered;

        // True if the cloth picture was found and laid on the cape; false means
        // the cape was only tinted.
        internal static bool Painted { get; private set; }

        internal static bool Ready { get { return _shared != null; } }
        internal static bool GiftOn { get { return GiveOnFirstLogin != null && GiveOnFirstLogin.Value; } }

        internal static float Boost
        {
            // The setting is clamped to 0 through 10 percent and returned as a fraction. For
            // example, 7 gives 0.07, and 15 gives 0.10.
            get { return SkillBoost != null ? Mathf.Clamp(SkillBoost.Value, 0, MaxBoost) / 100f : 0f; }
        }

        internal static SE_Stats Effect { get { return _effect; } }

        internal static void Register()
        {
            if (_registered)
            {
                return;
            }
            _registered = true;
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCape);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Plugin.Log.LogWarning("Could not copy the game's CapeDeerHide, so the CysaRa cape is left out. Everything else is unaffected.");
                return;
            }
            GameObject original = PrefabManager.Instance.GetPrefab(BaseCape);
            ItemDrop source = original != null ? original.GetComponent<ItemDrop>() : null;
            // If the clone still shares its item data with the original, it gets
            // its own copy, so renaming it does not rename CapeDeerHide.
            if (source != null && source.m_itemData != null && source.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData held = Thogn.Apart(drop.m_itemData.m_shared);
                if (held == null)
                {
                    Plugin.Log.LogWarning("The CysaRa cape shares its data with CapeDeerHide and a copy could not be made, so it is left out rather than renaming the game's own.");
                    return;
                }
                drop.m_itemData.m_shared = held;
            }
            ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
            data.m_name = Loc.Token("mpcape_name");
            data.m_description = Loc.Token("mpcape_desc");
            data.m_maxQuality = 1;
            data.m_teleportable = true;
            Sprite[] icons = Art.Icons(PrefabName);
            if (icons != null)
            {
                data.m_icons = icons;
            }
            // The drop prefab points at the clone, so a dropped cape comes back as this cape.
            drop.m_itemData.m_dropPrefab = prefab;
            Painted = Paint(prefab);
            _effect = MakeEffect(icons);
            if (!ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            {
                Plugin.Log.LogWarning("The CysaRa cape could not be added to the game's item list, so nobody gets one.");
                return;
            }
            // The shared data is kept only once the item is added. Until then Ready stays false
            // and nothing is given.
            _shared = data;
            // The boost follows the server's settings.
            ConfigSync.Changed += Changed;
            Apply();
            Plugin.Log.LogInfo("The CysaRa cape is ready, built on CapeDeerHide"
                + (Painted ? " with the CysaRa mark on its back." : " in the CysaRa green, without the mark."));
        }

        private static SE_Stats MakeEffect(Sprite[] icons)
        {
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = EffectName;
            effect.m_name = Loc.Token("mpcape_se_name");
            effect.m_tooltip = "";
            effect.m_icon = icons != null && icons.Length > 0 ? icons[0] : null;
            effect.m_ttl = 0f;
            // Every skill; the modifier is the learning boost Apply sets.
            effect.m_raiseSkill = Skills.SkillType.All;
            effect.m_raiseSkillModifier = 0f;
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
            {
                Plugin.Log.LogWarning("The CysaRa cape's learning boost could not be added, so the cape is only a cape.");
                return null;
            }
            return effect;
        }

        // Lays the cloth picture over copies of the cape's materials. Without
        // the picture the cape is only tinted green.
        private static bool Paint(GameObject cape)
        {
            Texture2D cloth = Art.Cloth(ClothPicture);
            if (cloth == null)
            {
                Ideas56.Tint(cape, new Color(0.3f, 0.36f, 0.27f));
                return false;
            }
            foreach (Renderer renderer in cape.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }
                    // Materials are copied, so the deer-hide cape and anything else sharing these
                    // materials keep their look.
                    Material copy = new Material(mats[i]);
                    copy.name = mats[i].name + "_mpcape";
                    if (copy.HasProperty("_MainTex"))
                    {
                        copy.SetTexture("_MainTex", cloth);
                        copy.SetTextureScale("_MainTex", Vector2.one);
                        copy.SetTextureOffset("_MainTex", Vector2.zero);
                    }
                    if (copy.HasProperty("_Color"))
                    {
                        copy.SetColor("_Color", Color.white);
                    }
                    if (copy.HasProperty("_EmissionColor"))
                    {
                        copy.SetColor("_EmissionColor", Color.black);
                    }
                    mats[i] = copy;
                }
                renderer.sharedMaterials = mats;
            }
            return true;
        }

        // Sets the boost on the effect and its tooltip, and on the effect
        // already on the local player.
        internal static void Apply()
        {
            if (_shared == null)
            {
                return;
            }
            float value = Boost;
            if (_effect != null)
            {
                _effect.m_raiseSkillModifier = value;
                _effect.m_tooltip = Loc.T("mpcape_se_tip", Mathf.RoundToInt(value * 100f));
            }
            // The status effect is attached only while the boost is above zero. At zero the cape
            // gives nothing.
            _shared.m_equipStatusEffect = value > 0f ? _effect : null;
            Player me = Player.m_localPlayer;
            SEMan statuses = me != null ? me.GetSEMan() : null;
            if (statuses != null && _effect != null)
            {
                // An effect already on the local player takes the new numbers at once.
                SE_Stats held = statuses.GetStatusEffect(EffectName.GetStableHashCode()) as SE_Stats;
                if (held != null)
                {
                    held.m_raiseSkillModifier = value;
                    held.m_tooltip = _effect.m_tooltip;
                }
            }
        }

        private static void Changed()
        {
            Apply();
            Player me = Player.m_localPlayer;
            // A settings change can hand the cape out mid-game, but not to a dead player.
            if (me != null && !me.IsDead())
            {
                Give(me);
            }
        }

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> CapeSlot =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_shoulderItem");

        internal static bool Given(Player player)
        {
            return player != null && player.m_customData != null && player.m_customData.ContainsKey(GivenKey);
        }

        internal static int Count(Player player)
        {
            int count = 0;
            Inventory bag = player != null ? player.GetInventory() : null;
            if (bag == null)
            {
                return 0;
            }
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (IsCape(item))
                {
                    count++;
                }
            }
            return count;
        }

        internal static bool IsCape(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName)
            {
                return true;
            }
            // This also matches items whose drop prefab is unset but whose data is this cape's.
            return _shared != null && item.m_shared == _shared;
        }

        internal static ItemDrop.ItemData Worn(Player player)
        {
            return player != null && CapeSlot != null ? CapeSlot(player) : null;
        }

        // Once per character, for the local player only, and only with a free
        // slot in the bag. The cape is put on only when no cape is worn. The
        // flag is written whether or not the cape could be put on. Returns 0
        // when nothing was given, 1 for a cape left in the bag, and 2 for a
        // cape put on.
        internal static int Give(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !Ready || !GiftOn || Given(player))
            {
                return 0;
            }
            Inventory bag = player.GetInventory();
            // Without a free slot nothing is flagged, so the gift is tried again on the next spawn
            // or settings change.
            if (bag == null || !bag.HaveEmptySlot())
            {
                return 0;
            }
            // This is true when the cape slot is empty. Later it holds whether the equip
            // succeeded.
            bool worn = Worn(player) == null;
            ItemDrop.ItemData given = bag.AddItem(PrefabName, 1, 1, 0, 0L, "");
            if (given == null)
            {
                return 0;
            }
            // The flag is written before equipping, so a failed equip still counts as given and no
            // second cape follows.
            player.m_customData[GivenKey] = "1";
            if (worn)
            {
                worn = player.EquipItem(given, false);
            }
            player.Message(MessageHud.MessageType.Center, Loc.T(worn ? "mpcape_given_worn" : "mpcape_given_bag"));
            Plugin.Log.LogInfo("Gave " + player.GetPlayerName() + " the CysaRa cape" + (worn ? ", worn." : ", in the bag since a cape was already on."));
            return worn ? 2 : 1;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // The boost is applied before the gift, so a cape equipped here already carries the
            // current numbers.
            Apply();
            Give(__instance);
        }
    }
}
