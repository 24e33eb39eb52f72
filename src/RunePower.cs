using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    // The numbers behind the Rune Gust: what it carries, how far it reaches,
    // how hard it pushes and how much it costs the owner.
    internal static class RuneGustMath
    {
        internal const string GustKey = "MP_rd_gust";

        internal const float Reach = 8f;                       // how far the gust carries
        internal const float ConeCos = 0.866f;                 // spread: a 30 degree cone
        internal const float Close = 1.2f;                     // within this, direction stops mattering
        internal const float Tick = 0.25f;
        internal const float FeedTick = 1f;
        internal const float FeedReach = 3f;
        internal const float Watch = 64f;                      // distant runs are left alone
        internal const float Shove = 30f;                      // push at the middle of the cone
        internal const float ItemKick = 4f;                    // a loose item reaches this speed at the middle
        internal const float BodyKick = 0.8f;                  // a creature, scaled by what it weighs
        internal const float BodyMass = 60f;                   // and a creature this heavy counts as one
        internal const float PushScale = 2.5f;
        internal const float CarryShare = 0.5f;
        internal const float SoundEvery = 2.5f;

        internal const int None = 0;
        internal const int Fire = 1, Frost = 2, Shock = 4, Light = 8, Wet = 16;

        // The element kinds a gust can carry.
        internal static readonly int[] Elements = { 23, 24, 25, 26 };

        // A kind as a bit.
        internal static int Bit(int kind)
        {
            switch (kind)
            {
                case 23: return Fire;
                case 24: return Frost;
                // Kind 8 maps to the same bit as 25, so both read as Shock.
                case 8:
                case 25: return Shock;
                case 26: return Light;
                case 7: return Wet;
                default: return None;
            }
        }

        internal static int ArmBit(int armKind)
        {
            // Kind 6 is not an emitter arm but still feeds the Wet bit.
            if (armKind == 6) return Wet;
            return RuneEmitMath.IsArm(armKind) ? Bit(RuneEmitMath.Element(armKind)) : None;
        }

        // What an arranging feeds the blow, read off the deck itself.
        internal static int Feeds(int packed)
        {
            int mask = None;
            foreach (int direction in RuneArmsMath.ArmSlots)
                mask |= ArmBit(RuneDeckMath.KindAt(packed, direction));
            return mask;
        }

        // Held by what stands: an element needs an emitter, and Wet needs
        // water.
        internal static int Allowed(int mask, bool emitters, bool water)
        {
            // Without emitters every element bit is dropped; the final mask also strips any bits
            // outside the five known ones.
            if (!emitters) mask &= ~(Fire | Frost | Shock | Light);
            if (!water) mask &= ~Wet;
            return mask & (Fire | Frost | Shock | Light | Wet);
        }

        internal static bool Has(int mask, int bit) { return (mask & bit) != 0; }
        internal static bool Carries(int mask) { return (mask & (Fire | Frost | Shock | Light | Wet)) != 0; }

        // How much faster the wind spends the owner, read off what it carries:
        // a plain one costs one, and each thing put into it adds a share of
        // what that thing costs on its own.
        internal static float Cost(int mask)
        {
            float extra = 0f;
            foreach (int element in Elements)
                if (Has(mask, Bit(element))) extra += RuneEmitMath.Cost(element);
            if (Has(mask, Wet)) extra += 2f;
            // Each carried thing adds half its own cost: a gust carrying only Wet costs 1 + 2 *
            // 0.5 = 2 per second.
            return 1f + extra * CarryShare;
        }

        // What the owner is still owed after a spell. A broken reading adds
        // nothing.
        internal static float Owed(float owed, float seconds, int mask)
        {
            // A NaN, zero or negative span leaves the debt as it was, only clamped so a negative
            // debt never carries forward as credit.
            if (Single.IsNaN(seconds) || seconds <= 0f) return Math.Max(0f, owed);
            return Math.Max(0f, owed) + Cost(mask) * seconds;
        }

        // How long the stock would carry the gust.
        internal static float Seconds(float units, int mask)
        {
            if (Single.IsNaN(units) || units <= 0f) return 0f;
            // Cost is always at least 1, so the division is safe; NaN or empty stock carries
            // nothing.
            return units / Cost(mask);
        }

        // Inside the blow: ahead of the eye, within the reach, and either
        // inside the cone or near enough that spread does not count.
        internal static bool InGust(float dx, float dy, float dz,
            float px, float py, float pz)
        {
            float far = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            float away = (float)Math.Sqrt(px * px + py * py + pz * pz);
            // A zero-length eye direction or a body sitting on the eye has no direction to test,
            // and a NaN distance would slip past the comparisons below, so all three count as
            // outside.
            if (far < 0.0001f || away < 0.0001f || Single.IsNaN(away)) return false;
            // The distance along the eye's line: the body's offset projected onto the normalised
            // eye direction, so dx, dy, dz need not be unit length.
            float along = (px * dx + py * dy + pz * dz) / far;
            if (along <= 0f || along > Reach) return false;
            // along / away is the cosine of the angle off the eye's line; 0.866 is about cos 30
            // degrees. Within Close (1.2) any body ahead of the eye counts, however wide the
            // angle.
            return along / away >= ConeCos || away <= Close;
        }

        // Harder nearer the eye and easing toward the edge.
        internal static float Falloff(float along)
        {
            if (Single.IsNaN(along) || along <= 0f || along > Reach) return 0f;
            // Falls linearly from 1 at the eye to 0.5 at the reach: at 4 of 8 units the push is
            // 0.75 of full.
            return 1f - 0.5f * along / Reach;
        }

        internal static float Strong(float strength)
        {
            if (Single.IsNaN(strength)) return 1f;
            // Strength is held to 0.25..2; a NaN reading counts as plain strength 1.
            return Math.Max(Tick, Math.Min(2f, strength));
        }

        // The push a body feels: the gust's push, held to what the cap allows
        // for the mass.
        internal static float PushFor(float along, float strength, float mass, float cap)
        {
            float push = Shove * Falloff(along) * Strong(strength);
            // The cap limits push per unit of mass: with cap 2 and mass 5 the push is at most 2 *
            // 5 / 2.5 = 4. A zero or negative mass or cap leaves the push uncapped.
            if (mass > 0f && cap > 0f) push = Math.Min(push, cap * mass / PushScale);
            return Math.Max(0f, push);
        }

        internal static float ItemKickFor(float along, float strength,
            float speed, float cap)
        {
            return RuneDeckMath.Allowed(speed, cap, ItemKick * Falloff(along) * Strong(strength));
        }

        // A creature resists by what it weighs: a heavy one takes a share of
        // the gust, a small one takes it in full.
        internal static float BodyKickFor(float along, float strength, float mass,
            float speed, float cap)
        {
            // NaN or non-positive mass gives no kick, which also keeps the division below from
            // running on zero.
            if (Single.IsNaN(mass) || mass <= 0f) return 0f;
            // Bodies up to 60 take the full kick; heavier ones take 60 / mass, so a 120 mass
            // creature takes half.
            float share = Math.Min(1f, BodyMass / mass);
            return RuneDeckMath.Allowed(speed, cap,
                BodyKick * Falloff(along) * Strong(strength) * share);
        }

        // How far a stock of the given element carries the gust, told apart
        // when Wet stands with it.
        internal static float ElementReach(int element, bool wet)
        {
            if (element == 25 && wet)
                return 6f * ContraptionMath.ShockReach(true) / ContraptionMath.ShockReach(false);
            if (element == 26) return 8f;
            return RuneEmitMath.Reach(element, true);
        }

        internal static bool Quenched(int mask)
        {
            return RuneEmitMath.Quenched(Has(mask, Fire) ? 1 : 0,
                Has(mask, Wet) ? 1 : 0);
        }

        // Only runs somebody is there to look at get timed.
        internal static bool Watched(float distance)
        {
            // NaN distance is treated as unwatched.
            return !Single.IsNaN(distance) && distance <= Watch;
        }

        internal static bool Due(float now, float next)
        {
            // NaN time is never due, so a broken clock stops the tick instead of firing every
            // frame.
            return !Single.IsNaN(now) && now >= next;
        }
    }

    // The Rune Hand: a tool cloned from the hammer that offers only the piece
    // it is aimed at.
    [HarmonyPatch]
    internal static class RuneHand
    {
        // The item is a clone of the hammer, recognised by its prefab name.
        internal const string PrefabName = "MP_RuneHand";
        internal const string TipKey = "MP_RuneHandTip"; // keeps the hint to once per character

        private const string Source = "Hammer";           // what there already is to build the hand from
        private const string BossKey = "defeated_eikthyr"; // the boss that opens the recipe

        private static Recipe _recipe;
        private static PieceTable _table;
        private static float _nextGate;
        private static float _nextHover;
        private static bool _broken;

        internal static bool Ready { get { return _recipe != null && _table != null; } }

        internal static bool Owns(PieceTable table)
        {
            return table != null && table == _table;
        }

        internal static bool Is(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null
                && item.m_dropPrefab.name == PrefabName;
        }

        internal static bool Held(Player player)
        {
            return player != null && Is(GameAccess.RightItem(player));
        }

        internal static void Register()
        {
            // Registering twice would clone a second prefab under the same name, so a known prefab
            // ends the call.
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName) != null) return;
            GameObject source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Source);
            ItemDrop hammer = source != null ? source.GetComponent<ItemDrop>() : null;
            PieceTable build = hammer?.m_itemData?.m_shared?.m_buildPieces;
            if (build == null)
            {
                Plugin.Log.LogWarning("The game has no hammer to shape the Rune Hand from, so it is left out.");
                return;
            }

            GameObject copy = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, source);
            ItemDrop drop = copy != null ? copy.GetComponent<ItemDrop>() : null;
            if (drop?.m_itemData?.m_shared == null)
            {
                Plugin.Log.LogWarning("The hammer could not be reshaped into the Rune Hand, so it is left out.");
                // The clone is destroyed when it cannot be used, so no half-built prefab is left
                // under the hand's name.
                if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
                return;
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // The hand gets its own table so clearing and refilling it in Offer never touches the
            // hammer's pieces.
            _table = MakeTable(build);
            shared.m_buildPieces = _table;
            shared.m_name = Loc.Token("runehand_name");
            shared.m_description = Loc.Token("runehand_desc");
            shared.m_useDurability = false;
            // The hand is one thing, so the copied quality ladder goes.
            shared.m_maxQuality = 1;
            shared.m_teleportable = true;
            // Is recognises the hand by the drop prefab's name, so the item data must point at the
            // copy rather than the hammer.
            drop.m_itemData.m_dropPrefab = copy;

            Glowing(copy);

            CustomItem item;
            Sprite source_icon = shared.m_icons != null && shared.m_icons.Length > 0
                ? shared.m_icons[0] : null;
            if (source_icon != null)
            {
                Sprite tinted = Tinted(source_icon);
                if (tinted != null) shared.m_icons = new[] { tinted };
            }
            {
                GameObject prefab = copy;
                Jotunn.Configs.ItemConfig config = new Jotunn.Configs.ItemConfig();
                config.CraftingStation = Jotunn.Configs.CraftingStations.Workbench;
                config.MinStationLevel = 1;
                config.Amount = 1;
                config.Requirements = new[]
                {
                    new Jotunn.Configs.RequirementConfig { Item = "Wood", Amount = 5 },
                    new Jotunn.Configs.RequirementConfig { Item = "Copper", Amount = 2 },
                    new Jotunn.Configs.RequirementConfig { Item = "GreydwarfEye", Amount = 2 },
                };
                item = new CustomItem(prefab, false, config);
            }
            // Taken before AddItem so Gate can switch it; cleared again if the item is refused,
            // which makes Ready false.
            _recipe = item.Recipe?.Recipe;
            if (!Jotunn.Managers.ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning("The Rune Hand could not be added to the game's item list.");
                _recipe = null;
                return;
            }
            // Applies the boss gate at once rather than waiting for the first timed check in
            // Watch.
            Gate();
        }

        // A piece table of the hand's own, which cannot remove pieces.
        private static PieceTable MakeTable(PieceTable hammer)
        {
            GameObject holder = new GameObject("_MP_RuneHandPieceTable");
            // The table must outlive scene loads, because the item's shared data keeps pointing at
            // it.
            UnityEngine.Object.DontDestroyOnLoad(holder);
            PieceTable table = holder.AddComponent<PieceTable>();
            table.m_pieces = new List<GameObject>();
            table.m_categories = new List<Piece.PieceCategory>();
            table.m_categoryLabels = new List<string>();
            // Every real category is listed up front so whichever piece is offered later finds its
            // tab; All and Max are not real categories.
            foreach (Piece.PieceCategory category in Enum.GetValues(typeof(Piece.PieceCategory)))
            {
                if (category == Piece.PieceCategory.All) continue;
                if (category == Piece.PieceCategory.Max) continue;
                table.m_categories.Add(category);
                table.m_categoryLabels.Add(category.ToString());
            }
            table.m_canRemovePieces = false;
            table.m_canRemoveFeasts = false;
            table.m_skill = Skills.SkillType.None;
            table.m_hideAdvancedMenu = true;
            return table;
        }

        // The blue the hand is tinted with, on copies of its materials so the
        // hammer keeps its own.
        private static readonly Color Glow = new Color(0.45f, 0.9f, 1f, 1f);

        private static void Glowing(GameObject copy)
        {
            try
            {
                foreach (Renderer source in copy.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] materials = source.sharedMaterials;
                    Material[] tinted = new Material[materials.Length];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        // A null slot stays null in the new array, keeping the renderer's slot
                        // count unchanged.
                        if (materials[i] == null) continue;
                        // Each material is copied before tinting, since changing a shared material
                        // would recolour every hammer too.
                        Material material = new Material(materials[i]);
                        if (material.HasProperty("_Color"))
                        {
                            Color color = material.GetColor("_Color");
                            material.SetColor("_Color", new Color(
                                color.r * Mathf.Lerp(1f, Glow.r, 0.3f),
                                color.g * Mathf.Lerp(1f, Glow.g, 0.3f),
                                color.b * Mathf.Lerp(1f, Glow.b, 0.3f), color.a));
                        }
                        tinted[i] = material;
                    }
                    source.sharedMaterials = tinted;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The Rune Hand keeps the hammer's colours: " + e.Message);
            }
        }

        // The item's own icon, tinted by its alpha.
        internal static Sprite Tinted(Sprite from)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture target = null;
            try
            {
                Texture2D source = from.texture;
                Rect rect = from.textureRect;
                // The icon's texture may not be readable, so it is drawn into a temporary render
                // texture and read back from there.
                target = RenderTexture.GetTemporary(source.width, source.height,
                    0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                Texture2D copy = new Texture2D((int)rect.width, (int)rect.height,
                    TextureFormat.RGBA32, false);
                // Only the sprite's own rectangle is read, so an icon from a shared atlas comes
                // out alone.
                copy.ReadPixels(rect, 0, 0);
                Color[] pixels = copy.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color p = pixels[i];
                    // Keeps 45% of the colour and adds 55% of the blue weighted by alpha, so
                    // transparent pixels stay clear instead of turning blue.
                    pixels[i] = new Color(
                        p.r * 0.45f + Glow.r * 0.55f * p.a,
                        p.g * 0.45f + Glow.g * 0.55f * p.a,
                        p.b * 0.45f + Glow.b * 0.55f * p.a, p.a);
                }
                copy.SetPixels(pixels);
                copy.Apply(false, false);
                return Sprite.Create(copy, new Rect(0, 0, copy.width, copy.height),
                    new Vector2(0.5f, 0.5f), 100f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The Rune Hand keeps the hammer's icon: " + e.Message);
                return null;
            }
            finally
            {
                // The previously active render texture is restored and the temporary one released
                // on every path, including failure.
                RenderTexture.active = previous;
                if (target != null) RenderTexture.ReleaseTemporary(target);
            }
        }

        // The recipe opens once the feature is on and the boss is beaten.
        internal static void Gate()
        {
            if (_recipe != null)
                _recipe.m_enabled = Glue.On && BossGates.Beaten(BossKey);
        }

        // What the hand puts on offer is the aimed piece's own prefab, never
        // the whole table.
        internal static GameObject Offer(PieceTable table, Piece aimed)
        {
            if (!Owns(table) || aimed == null) return null;
            ZNetView view = aimed.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null) return null;
            Piece piece = prefab.GetComponent<Piece>();
            // Repair and remove tools are never offered as pieces.
            if (piece == null || piece.m_repairPiece || piece.m_removePiece) return null;
            // The table holds at most the one aimed piece; each offer replaces the last.
            table.m_pieces.Clear();
            table.m_pieces.Add(prefab);
            // A piece in a category the table lacks gets that category added, so it stays
            // placeable.
            if (!table.m_categories.Contains(piece.m_category))
            {
                table.m_categories.Add(piece.m_category);
                table.m_categoryLabels.Add(piece.m_category.ToString());
            }
            return prefab;
        }

        internal static void Clear()
        {
            if (_table != null && _table.m_pieces.Count > 0) _table.m_pieces.Clear();
        }

        // $KEY_Attack and $KEY_Block through the language the player has,
        // falling back to the button's name.
        private static string KeyName(string button)
        {
            string localized = Localization.instance != null
                ? Localization.instance.Localize("$KEY_" + button) : null;
            // A lookup that comes back empty or still starting with "$" is treated as
            // untranslated, and the raw button name is shown.
            return !string.IsNullOrEmpty(localized) && !localized.StartsWith("$", StringComparison.Ordinal)
                ? localized : button;
        }

        internal static string AttackName() { return KeyName("Attack"); }
        internal static string BackName() { return KeyName("Block"); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Watch(Player __instance)
        {
            // Only the local player is watched; after any failure the whole patch stays off rather
            // than throwing every frame.
            if (_broken || __instance == null || __instance != Player.m_localPlayer) return;
            try
            {
                // Checked every two seconds, so the recipe opens once the
                // boss falls.
                if (Time.time >= _nextGate)
                {
                    _nextGate = Time.time + 2f;
                    Gate();
                    if (Glue.On && Ultrahand.On && Held(__instance)
                        && !__instance.IsDead() && ZeldaTutorial.TellHandTip(__instance))
                        __instance.m_customData[TipKey] = "1";
                }

                if (Glue.On && !Ultrahand.On && Held(__instance)
                    && !__instance.m_customData.ContainsKey(TipKey) && !__instance.IsDead())
                {
                    // Recorded before the message so the tip shows once per character even if
                    // showing it throws.
                    __instance.m_customData[TipKey] = "1";
                    __instance.Message(MessageHud.MessageType.Center,
                        Loc.T("runehand_tip", AttackName(), BackName()));
                }
            }
            catch (Exception e)
            {
                // Set in both patches so one failure silences Watch and Hover alike.
                _broken = true;
                Plugin.Log.LogError("The Rune Hand tripped up and is off until the game restarts. " + e);
            }
        }

        // The hand's table never asks for materials.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        private static void AlwaysKnown(PieceTable __instance, ref bool noPlacementCost)
        {
            // Without this the table would gray out pieces the player lacks materials for.
            if (Owns(__instance)) noPlacementCost = true;
        }

        // The hand opens no build menu.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Hud), "TogglePieceSelection")]
        private static bool NoMenuForTheHand()
        {
            // Returning false skips the game's menu toggle whenever the hand is in the right hand.
            return !Held(Player.m_localPlayer);
        }

        // The crosshair tells what the hand would do.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static void Hover(Hud __instance, Player player)
        {
            if (_broken || player == null || player != Player.m_localPlayer
                || __instance == null || __instance.m_hoverName == null
                || !Glue.On || !Held(player)) return;
            try
            {
                string text = HoverText(player);
                // An empty hint leaves the game's own hover text and crosshair colour untouched.
                if (!string.IsNullOrEmpty(text))
                {
                    __instance.m_hoverName.text = text;
                    if (__instance.m_crosshair != null) __instance.m_crosshair.color = Color.yellow;
                }
            }
            catch (Exception e)
            {
                _broken = true;
                Plugin.Log.LogError("The Rune Hand tripped up and is off until the game restarts. " + e);
            }
        }

        // The boxes the hud keeps show the player's language rather than the
        // underlying text.
        private static string Local(string text)
        {
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        internal static string HoverText(Player player)
        {
            string ultra = Ultrahand.HoverText(player);
            if (ultra != null)
            {
                // LastHover keeps whatever was last shown, whichever branch produced it.
                LastHover = ultra;
                return ultra;
            }
            string click = AttackName();
            string back = BackName();
            if (GrabCarry.Carrying)
            {
                Piece carried = GrabCarry.Carried;
                LastHover = Local(Loc.T("runehand_hover_carry",
                    Local(carried != null ? carried.m_name : ""), click, back));
                return LastHover;
            }
            // While a grab is pending the crosshair shows nothing from the hand.
            if (GrabCarry.Waiting) return "";
            // The aim and refusal checks run at most every 0.25 seconds; between runs the last
            // text is reused.
            if (Time.time >= _nextHover)
            {
                _nextHover = Time.time + HoverEvery;
                Piece aimed = HammerCopy.Aimed(player);
                if (aimed == null)
                {
                    // Nothing aimed at, so the tutorial may have a nudge instead.
                    _hoverText = ZeldaTutorial.Nudge(player) ?? "";
                }
                else
                {
                    string name = Local(aimed.m_name);
                    string refused = GrabCarry.Refused(player, aimed, false);
                    _hoverText = refused == null
                        ? Local(Loc.T("runehand_hover_pick", name, click))
                        : Local(Loc.T("runehand_hover_no", name, Loc.T(refused, name)));
                }
                LastHover = _hoverText;
            }
            return _hoverText;
        }

        private const float HoverEvery = 0.25f;
        private static string _hoverText = "";
        internal static string LastHover = "";
    }
}
