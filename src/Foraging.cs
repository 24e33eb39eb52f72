/*
 * Adds four foraged items. Each is a clone of a vanilla item with no food values, whose consume
 * effect is a timed "rush" ForageEffect that, once it has run its full time, starts an "after"
 * effect. Build also recolours the item, its icon and a cloned vanilla pickable, and adds a
 * plantable sprout. Once at least one kind is built, Register hooks wild vegetation setup and
 * config and piece events to Apply. The Harmony patches all read On: they gate the wild rows, add
 * the items to the BogWitch trader, and give a chance of a bonus drop when the local player picks
 * the matching vanilla pickable.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Because: gives each of four Norse mushrooms and herbs a short effect followed by an aftermath; they grow wild
    //          in their own biomes, now and then turn up beside a vanilla pick, can be planted, and the Bog Witch
    //          sells them.
    // Perf: paints the renderers and icons once at registration, and painted materials are cached per source, so
    //       a material shared between the pickable and its dropped item is painted only once.
    [HarmonyPatch]
    internal static class Foraging
    {
        /// <summary>
        /// Enabled is read through On, which treats a missing setting as off.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static bool On => Enabled is not null && Enabled.Value;
        private const string Category = "mp_forage";
        /// <summary>
        /// This is an 8% chance per successful pick of a matching vanilla pickable.
        /// </summary>
        private const float FindChance = 0.08f;
        private static bool _registered;

        internal static void Register()
        {
            // A second call does nothing, even when the first built no kinds.
            if (_registered) return;
            _registered = true;
            int ok = 0;
            foreach (Kind kind in Kinds)
            {
                try
                {
                    // Each kind is built inside its own try, so a kind that throws or whose clone
                    // lacks an ItemDrop is skipped while the others still register.
                    if (!Build(kind)) continue;
                    ok++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Could not make {kind.Prefab}, so it stays out of the woods this session. {ex.Message}");
                }
            }
            // With no kind built, none of these handlers are attached. The Harmony patches still
            // run, but they find empty maps.
            if (ok <= 0) return;
            ZoneManager.OnVanillaVegetationAvailable += RegisterWild;
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Plugin.Log.LogInfo($"Registered {ok} Norse mushrooms and herbs.");
        }

        /// <summary>
        /// Item and Pickable name the vanilla prefabs to clone. Pickable is also the key picks are
        /// matched on. Rush and After set SE_Stats fields on the two effects, lasting RushSeconds
        /// and AfterSeconds. Max, Group and InForest shape wild spawning, and Stack and Price set
        /// the trader entry.
        /// </summary>
        private static readonly Kind[] Kinds =
        {
            new()
            {
                Prefab = "MP_BerserkersCap", Key = "im_cap", Item = "Mushroom", Pickable = "Pickable_Mushroom",
                Look = new Look { FromHue = 0.00f, Width = 0.08f, ToHue = 0.045f, Saturation = 1.10f, Brightness = 1.05f },
                Scale = 1.15f, Biome = Heightmap.Biome.BlackForest, InForest = true, Max = 1.5f, Group = 2, Stack = 3, Price = 45,
                RushSeconds = 60f, Rush = se => { se.m_attackStaminaUseModifier = -0.30f; se.m_staminaRegenMultiplier = 1.50f; se.m_modifyAttackSkill = Skills.SkillType.All; se.m_damageModifier = 1.10f; },
                AfterSeconds = 90f,  After = se => { se.m_staminaRegenMultiplier = 0.60f; se.m_speedModifier = -0.10f; },
            },
            new()
            {
                Prefab = "MP_HuldersBonnet", Key = "im_bonnet", Item = "MushroomBlue", Pickable = "Pickable_Mushroom_blue",
                Look = new Look { FromHue = 0.60f, Width = 0.12f, ToHue = 0.770f, Saturation = 0.75f, Brightness = 1.05f },
                Scale = 1.00f, Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, InForest = true, Max = 1.0f, Group = 3, Stack = 3, Price = 35,
                RushSeconds = 300f, Rush = se => { se.m_noiseModifier = -0.50f; se.m_stealthModifier = -0.25f; se.m_sneakStaminaUseModifier = -0.25f; },
                AfterSeconds = 120f,  After = se => { se.m_healthRegenMultiplier = 0.75f; },
            },
            new()
            {
                Prefab = "MP_Gravecap", Key = "im_gravecap", Item = "MushroomYellow", Pickable = "Pickable_Mushroom_yellow",
                Look = new Look { FromHue = 0.13f, Width = 0.08f, ToHue = 0.240f, Saturation = 0.35f, Brightness = 0.85f },
                Scale = 1.00f, Biome = Heightmap.Biome.Swamp, InForest = false, Max = 1.5f, Group = 3, Stack = 3, Price = 40,
                RushSeconds = 300f, Rush = se => se.m_mods = new List<HitData.DamageModPair>
                {
                    new() { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant },
                },
                AfterSeconds = 120f, After = se => { se.m_staminaRegenMultiplier = 0.80f; se.m_addMaxCarryWeight = -50f; },
            },
            new()
            {
                Prefab = "MP_Yarrow", Key = "im_yarrow", Item = "Dandelion", Pickable = "Pickable_Dandelion",
                Look = new Look { FromHue = 0.14f, Width = 0.06f, ToHue = 0.140f, Saturation = 0.08f, Brightness = 1.10f },
                Scale = 1.00f, Biome = Heightmap.Biome.Meadows, InForest = false, Max = 2.0f, Group = 3, Stack = 5, Price = 25,
                RushSeconds = 180f, Rush = se => { se.m_healthRegenMultiplier = 1.30f; se.m_fallDamageModifier = -0.20f; },
                AfterSeconds = 60f,  After = se => { se.m_runStaminaDrainModifier = 0.15f; se.m_jumpStaminaUseModifier = 0.15f; },
            },
        };

        // ----- building -----

        private static bool Build(Kind kind)
        {
            // Clones the vanilla Item prefab under the new Prefab name.
            GameObject item = PrefabManager.Instance.CreateClonedPrefab(kind.Prefab, kind.Item);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null) return false;

            // The after effect is made first because the rush needs its NameHash to chain to it.
            // After gets hash 0, so ForageEffect.Stop ends the chain there.
            ForageEffect after = MakeEffect(kind.Prefab + "_After", kind.Key + "_after", kind.AfterSeconds, kind.After, 0, drop);
            ForageEffect rush = MakeEffect(kind.Prefab, kind.Key + "_rush", kind.RushSeconds, kind.Rush, after.NameHash(), drop);

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // Zeroing every food value leaves the rush status effect as what eating it gives.
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_foodRegen = 0f;
            shared.m_consumeStatusEffect = rush;
            // At this point shared.m_icons still holds the vanilla sprite, which PaintIcon
            // recolours.
            Paint(item, kind.Look, 1f);
            Sprite icon = PaintIcon(shared, kind.Look, kind.Prefab);
            if (icon != null)
            {
                // When no painted icon comes back, for example on a headless instance, the item
                // and both effects keep the vanilla icon set in MakeEffect.
                shared.m_icons = new[] { icon };
                rush.m_icon = icon;
                after.m_icon = icon;
            }
            ItemManager.Instance.AddItem(new CustomItem(item, false, new ItemConfig { Name = Loc.Token(kind.Key), Description = Loc.Token(kind.Key + "_desc") }));
            // Items is keyed by the new prefab and serves the trader and find hooks. BySource is
            // keyed by the vanilla pickable and serves BeforePick.
            Items[kind.Prefab] = drop;
            Herbalism.Herbs.Add(kind.Prefab);
            BySource[kind.Pickable] = kind;

            // Substring(3) drops the first three characters, so "MP_BerserkersCap" becomes
            // "MP_Pickable_BerserkersCap".
            GameObject pickable = PrefabManager.Instance.CreateClonedPrefab("MP_Pickable_" + kind.Prefab.Substring(3), kind.Pickable);
            Pickable grow = pickable != null ? pickable.GetComponent<Pickable>() : null;
            // A clone without a Pickable still counts as built, but that kind gets no wild row and
            // no sprout.
            if (grow != null)
            {
                grow.m_itemPrefab = item;
                grow.m_overrideName = Loc.Token(kind.Key);
                Paint(pickable, kind.Look, kind.Scale);
                PrefabManager.Instance.AddPrefab(pickable);
                Pickables[kind.Prefab] = pickable;

                // Here the sapling name is lowercased, giving "MP_sapling_berserkerscap".
                Piece sprout = Plantables.AddOwn("MP_sapling_" + kind.Prefab.Substring(3).ToLowerInvariant(), Loc.Token(kind.Key + "_sprout"), Loc.Token(kind.Key + "_sprout_desc"), pickable.name, kind.Prefab, 2, 1800f, 0.7f);
                if (sprout != null) Sprouts.Add(sprout);
            }
            return true;
        }

        private static ForageEffect MakeEffect(string prefab, string key, float seconds, Action<SE_Stats> fill, int afterHash, ItemDrop drop)
        {
            ForageEffect effect = ScriptableObject.CreateInstance<ForageEffect>();
            // The name drops the first three characters of the prefab, so "MP_Gravecap_After"
            // becomes "MP_SE_Gravecap_After".
            effect.name = "MP_SE_" + prefab.Substring(3);
            effect.m_name = Loc.Token(key);
            effect.m_tooltip = Loc.Token(key + "_tip");
            effect.m_startMessageType = MessageHud.MessageType.TopLeft;
            effect.m_startMessage = Loc.Token(key + "_start");
            effect.m_category = Category;
            effect.m_ttl = seconds;
            effect.m_afterHash = afterHash;
            // This vanilla icon is replaced by the painted one in Build when painting succeeds.
            effect.m_icon = drop.m_itemData.GetIcon();
            fill?.Invoke(effect);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            return effect;
        }

        private static void RegisterWild()
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null || zone.m_vegetation is null) return;
            // Wild is rebuilt on each call. A kind whose pickable already has a vegetation row is
            // skipped and so is not added to Wild again.
            Wild.Clear();
            foreach (Kind kind in Kinds)
            {
                if (!Pickables.TryGetValue(kind.Prefab, out GameObject pickable) || pickable == null) continue;
                try
                {
                    // InForest kinds take forest thresholds 1 to 2.5, and the others 0 to 1.
                    CustomVegetation config = new(pickable, false, new VegetationConfig
                    {
                        Biome = kind.Biome, Min = 0f, Max = kind.Max,
                        GroupSizeMin = 1, GroupSizeMax = kind.Group, GroupRadius = 3f,
                        BlockCheck = true, MinAltitude = 1f, MaxTilt = 30f,
                        InForest = kind.InForest, ForestThresholdMin = kind.InForest ? 1f : 0f, ForestThresholdMax = kind.InForest ? 2.5f : 1f,
                    });
                    ZoneSystem.ZoneVegetation row = config.Vegetation;
                    if (row is null || zone.m_vegetation.Exists(v => v is not null && v.m_prefab == pickable)) continue;
                    // The row starts at the current toggle, and WildOnlyWhenOn keeps it current
                    // before each placement.
                    row.m_enable = On;
                    zone.m_vegetation.Add(row);
                    Wild.Add(row);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"{kind.Prefab} will not grow in the wild this session. {ex.Message}");
                }
            }
        }

        private static void Apply()
        {
            // This runs on config changes and after pieces register, and turns every sprout piece
            // on or off together.
            bool on = On;
            foreach (Piece sprout in Sprouts) if (sprout != null) sprout.m_enabled = on;
        }

        // The toggle is re-read before every placement, which is how it reaches vegetation rows that already exist.
        [HarmonyPrefix, HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
        private static void WildOnlyWhenOn()
        {
            bool on = On;
            foreach (ZoneSystem.ZoneVegetation row in Wild)
            {
                if (row is not null) row.m_enable = on;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        private static void BogWitchSells(Trader __instance, List<Trader.TradeItem> __result)
        {
            // Items are added only while the feature is on and only for a trader whose prefab name
            // is BogWitch.
            if (!On || __instance == null || __result is null || Utils.GetPrefabName(__instance.gameObject) != "BogWitch") return;
            foreach (Kind kind in Kinds)
            {
                if (!Items.TryGetValue(kind.Prefab, out ItemDrop drop) || drop == null) continue;
                // An entry already in the list is not added a second time.
                if (__result.Exists(t => t is not null && t.m_prefab == drop)) continue;
                __result.Add(new Trader.TradeItem
                {
                    m_prefab = drop, m_stack = kind.Stack, m_price = kind.Price, m_requiredGlobalKey = "",
                    m_buyPlayerEffects = new EffectList(),
                    m_name = "", m_tooltip = "", m_buyKey = "", m_incrementKey = "",
                });
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void BeforePick(Pickable __instance, Humanoid character, out Kind __state)
        {
            __state = null;
            // Only an unpicked pickable with the local player picking records a kind in __state,
            // which Harmony hands to AfterPick.
            if (!On || __instance == null || character == null || character != Player.m_localPlayer || __instance.GetPicked()) return;
            if (BySource.TryGetValue(Utils.GetPrefabName(__instance.gameObject), out Kind kind)) __state = kind;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        private static void AfterPick(Pickable __instance, Kind __state)
        {
            // Requiring GetPicked to be true now, after it was false in the prefix, limits this to
            // an interaction that actually picked. Random.value below 0.08 wins the 8% roll.
            if (__state is null || __instance == null || !__instance.GetPicked() || UnityEngine.Random.value >= FindChance) return;
            if (!Items.TryGetValue(__state.Prefab, out ItemDrop drop) || drop == null) return;
            // The bonus item spawns half a metre above the pickable.
            Vector3 at = __instance.transform.position + Vector3.up * 0.5f;
            GameObject spawned = UnityEngine.Object.Instantiate(drop.gameObject, at, Quaternion.identity);
            ItemDrop made = spawned != null ? spawned.GetComponent<ItemDrop>() : null;
            if (made == null) return;
            ItemDrop.OnCreateNew(made, false);
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                Loc.T("im_found", Localization.instance.Localize(Loc.Token(__state.Key))));
        }

        // ----- visuals -----

        // Materials are painted through a per-source cache, so a material shared by several renderers or prefabs
        // is copied and recoloured only once.
        private static void Paint(GameObject root, Look look, float scale)
        {
            if (root == null) return;
            // The scale multiplies the current localScale, and values of 1 or below zero are
            // ignored. It is applied before the headless check, so size changes happen there too.
            if (scale > 0f && !Mathf.Approximately(scale, 1f)) root.transform.localScale *= scale;
            if (GUIManager.IsHeadless()) return;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy, so the array is written back only when at least
                // one slot was replaced.
                Material[] shared = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    Material swapped = PaintMaterial(shared[i], look);
                    if (swapped == null || swapped == shared[i]) continue;
                    shared[i] = swapped;
                    changed = true;
                }
                if (changed) renderer.sharedMaterials = shared;
            }
        }

        private static readonly Dictionary<Material, Material> Painted = new();

        private static Material PaintMaterial(Material source, Look look)
        {
            if (source == null) return null;
            // Failures are cached as null too, so a material that could not be painted is not
            // retried, and Paint keeps the original.
            if (Painted.TryGetValue(source, out Material cached)) return cached;
            Material painted = null;
            Texture main = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
            // A limit of 1024 accepts textures up to 2048 pixels per side.
            Texture2D tint = main != null ? Recolour(main, new Rect(0f, 0f, main.width, main.height), look, 1024) : null;
            if (tint != null)
            {
                painted = new Material(source);
                painted.name = source.name + "_MP";
                painted.SetTexture("_MainTex", tint);
            }
            else if (source.HasProperty("_Color"))
            {
                // Without a texture to recolour, the material's own colour is moved part of the way toward the new hue.
                painted = new Material(source);
                painted.name = source.name + "_MP";
                // For example, with Saturation 0.75 the target colour has saturation 0.375 at full
                // value, and the result lies 35% of the way from the old colour to it.
                painted.color = Color.Lerp(source.color, Color.HSVToRGB(look.ToHue, Mathf.Clamp01(0.5f * look.Saturation), 1f), 0.35f);
            }
            Painted[source] = painted;
            return painted;
        }

        // The icon is cut from its sprite sheet, recoloured and made into a sprite of its own.
        private static Sprite PaintIcon(ItemDrop.ItemData.SharedData shared, Look look, string name)
        {
            if (GUIManager.IsHeadless() || shared.m_icons is null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) return null;
            Sprite source = shared.m_icons[0];
            if (source.texture == null) return null;
            Texture2D tint = Recolour(source.texture, source.textureRect, look, 512);
            if (tint == null) return null;
            // The sprite covers the whole new texture, with a centred pivot and the source's
            // pixels per unit.
            Sprite painted = Sprite.Create(tint, new Rect(0f, 0f, tint.width, tint.height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            painted.name = name + "_Icon";
            return painted;
        }

        private static Texture2D Recolour(Texture sheet, Rect rect, Look look, int largest)
        {
            int width = Mathf.RoundToInt(rect.width);
            int height = Mathf.RoundToInt(rect.height);
            // Empty rects, or sides larger than twice the limit, give null and leave the vanilla
            // look.
            if (width <= 0 || height <= 0 || width > largest * 2 || height > largest * 2) return null;
            RenderTexture before = RenderTexture.active;
            RenderTexture blit = null;
            try
            {
                blit = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The scale and offset are in UV units, so only the sprite's rect of the sheet is
                // copied into the temporary texture.
                Graphics.Blit(sheet, blit, new Vector2(rect.width / sheet.width, rect.height / sheet.height), new Vector2(rect.x / sheet.width, rect.y / sheet.height));
                RenderTexture.active = blit;
                Texture2D output = new(width, height, TextureFormat.RGBA32, true);
                output.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                Color[] pixels = output.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color c = pixels[i];
                    Color.RGBToHSV(c, out float h, out float s, out float v);
                    // The hue distance wraps around the colour wheel. With FromHue 0.00 and a
                    // pixel hue of 0.97, DeltaAngle gives 10.8°, which is 0.03 and within a Width
                    // of 0.08. Then keep = 1 - 0.03 / 0.08 × 0.5 = 0.8125. Pixels at the centre
                    // hue are fully replaced, and those at the edge only half.
                    float distance = Mathf.Abs(Mathf.DeltaAngle(h * 360f, look.FromHue * 360f)) / 360f;
                    // Pixels below 0.25 saturation, such as greys and whites, are left untouched.
                    if (s < 0.25f || distance > look.Width) continue;
                    float keep = Mathf.Clamp01(1f - distance / look.Width * 0.5f);
                    Color tinted = Color.HSVToRGB(look.ToHue, Mathf.Clamp01(s * look.Saturation), Mathf.Clamp01(v * look.Brightness));
                    // Alpha is taken from the source pixel, so the outline stays the same.
                    pixels[i] = new Color(Mathf.Lerp(c.r, tinted.r, keep), Mathf.Lerp(c.g, tinted.g, keep), Mathf.Lerp(c.b, tinted.b, keep), c.a);
                }
                output.SetPixels(pixels);
                // Making it unreadable lets the CPU copy of the pixels be dropped after upload.
                output.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                output.name = sheet.name + "_MP";
                return output;
            }
            catch (Exception ex)
            {
                // An unreadable sheet shows the vanilla colour rather than a broken one - cosmetic, never logged loudly.
                Plugin.Log.LogDebug($"Could not recolour {sheet.name}: {ex.Message}");
                return null;
            }
            finally
            {
                // The previous active render texture is restored and the temporary one released,
                // whether or not recolouring succeeded.
                RenderTexture.active = before;
                if (blit != null) RenderTexture.ReleaseTemporary(blit);
            }
        }

        // ----- state -----

        private sealed class Look
        {
            /// <summary>
            /// Hues run 0 to 1. FromHue and Width pick the source pixels to move, ToHue is where
            /// they go, and Saturation and Brightness scale those pixels.
            /// </summary>
            public float FromHue;
            public float Width;
            public float ToHue;
            public float Saturation;
            public float Brightness;
        }

        private sealed class Kind
        {
            public string Prefab;
            public string Key;
            public string Item;
            public string Pickable;
            public Look Look;
            /// <summary>
            /// Scale is applied only to the pickable, never to the dropped item.
            /// </summary>
            public float Scale;
            public Heightmap.Biome Biome;
            public bool InForest;
            public float Max;
            public int Group;
            public int Stack;
            public int Price;
            public Action<SE_Stats> Rush;
            public float RushSeconds;
            public Action<SE_Stats> After;
            public float AfterSeconds;
        }

        /// <summary>
        /// Maps a vanilla pickable prefab name to its kind, for BeforePick.
        /// </summary>
        private static readonly Dictionary<string, Kind> BySource = new(StringComparer.Ordinal);
        /// <summary>
        /// Rows this class added to ZoneSystem vegetation, toggled by WildOnlyWhenOn.
        /// </summary>
        private static readonly List<ZoneSystem.ZoneVegetation> Wild = new();
        /// <summary>
        /// Sprout pieces enabled or disabled by Apply.
        /// </summary>
        private static readonly List<Piece> Sprouts = new();
        private static readonly Dictionary<string, ItemDrop> Items = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, GameObject> Pickables = new(StringComparer.Ordinal);
    }
}
