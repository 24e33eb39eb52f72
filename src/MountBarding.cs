/*
 * Adds two craftable barding items cloned from a game saddle, lets a player buckle one onto a
 * saddled tame ride, draws it as a mesh on the saddle, and reduces hits taken by that ride.
 * Register must run first: it builds the hidden template and the items, filling ByName and each
 * Kind's Item and Made. What is worn lives in one int on the ride's ZDO, written only by the owner
 * through the RPC set up in Listen. Use sends that int, Drop clears it, and Show, Describe and
 * Soak read it each time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Barding: a coat you buckle on a ride, that takes blows so the saddle does not.
    /// </summary>
    [HarmonyPatch]
    internal static class MountBarding
    {
        /// <summary>
        /// On, Describe and Soak all treat a null value as off.
        /// </summary>
        internal static Synced<bool> Allowed;

        internal const string Key = "MP_MountBarding";

        internal const string Rpc = "MP_MountBarding";

        private static readonly int KeyHash = Key.GetStableHashCode();

        private static GameObject _template;
        private static Bounds _templateBox;
        private static Mesh _templateMesh;

        /// <summary>
        /// Use and Apply gate on this; Describe and Soak test only Allowed.
        /// </summary>
        internal static bool On => Mounts.Enabled && Allowed != null && Allowed.Value;

        /// <summary>
        /// Static description of one barding type. Its position in Kinds, not its name, is what
        /// gets stored on a ride.
        /// </summary>
        private sealed class Kind
        {
            internal string Prefab;
            internal string NameKey;
            internal string DescKey;
            internal bool Heavy;
            internal string Station;
            internal int StationLevel;
            internal RequirementConfig[] Recipe;
            internal float Armour;
            internal float PerLevel;
            internal Color Tint;

            // Bound when the items go in.
            internal ItemDrop Item;
            internal Recipe Made;
        }

        /// <summary>
        /// Index plus 1 is written into ZDOs as the tens digit of the worn code. Reordering or
        /// inserting entries therefore changes what rides already wearing barding show and soak.
        /// </summary>
        private static readonly Kind[] Kinds =
        {
            new Kind
            {
                Prefab = "MP_BardingLight", NameKey = "barding_light", DescKey = "barding_light_desc",
                Heavy = false, Station = CraftingStations.Workbench, StationLevel = 3,
                Recipe = new[]
                {
                    new RequirementConfig("LeatherScraps", 8, 4, recover: true),
                    new RequirementConfig("Bronze", 4, 2, recover: true),
                    new RequirementConfig("DeerHide", 4, 2, recover: true)
                },
                Armour = 6f, PerLevel = 4f, Tint = new Color(0.62f, 0.5f, 0.4f)
            },
            new Kind
            {
                Prefab = "MP_BardingHeavy", NameKey = "barding_heavy", DescKey = "barding_heavy_desc",
                Heavy = true, Station = CraftingStations.Forge, StationLevel = 2,
                Recipe = new[]
                {
                    new RequirementConfig("Iron", 10, 5, recover: true),
                    new RequirementConfig("TrollHide", 6, 2, recover: true),
                    new RequirementConfig("LeatherScraps", 10, 4, recover: true)
                },
                Armour = 12f, PerLevel = 6f, Tint = new Color(0.5f, 0.53f, 0.58f)
            },
        };

        /// <summary>
        /// Maps an item's shared name to its Kind so Of can recognise barding in a player's hand;
        /// only Make fills it.
        /// </summary>
        private static readonly Dictionary<string, Kind> ByName = new Dictionary<string, Kind>();

        /// <summary>
        /// Source is tried first; Spare is used when Source is missing or has no attach child.
        /// </summary>
        private const string Source = "SaddleLox";
        private const string Spare = "SaddleAsksvin";

        /// <summary>
        /// Quality is packed into the ones digit of the worn code, so this must stay at 9 or less.
        /// </summary>
        private const int MaxQuality = 3;

        /// <summary>
        /// Builds the body part every coat is copied from, and the coats themselves.
        /// </summary>
        internal static void Register(Transform holder)
        {
            GameObject saddle = PrefabManager.Instance.GetPrefab(Source);
            if (saddle == null || saddle.transform.Find("attach") == null)
            {
                saddle = PrefabManager.Instance.GetPrefab(Spare);
            }

            Transform attach = (saddle != null) ? saddle.transform.Find("attach") : null;
            if (saddle == null || attach == null || saddle.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogWarning("Could not find the game's lox saddle to shape barding from, so barding is left out.");
                return;
            }

            // The attach child is copied under holder and stripped of colliders, so each coat cut
            // from it adds no collision to the ride.
            _template = UnityEngine.Object.Instantiate(attach.gameObject, holder, false);
            _template.name = "MP_BardingLook";
            foreach (Collider c in _template.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            _template.transform.localPosition = Vector3.zero;
            _template.transform.localRotation = Quaternion.identity;
            _template.transform.localScale = Vector3.one;

            MeshFilter part = _template.GetComponentInChildren<MeshFilter>(true);
            // Kept so Twin can find the same mesh on a ride's saddle and place the coat over it.
            _templateMesh = (part != null) ? part.sharedMesh : null;

            if (!MountSeat.Box(_template.transform, out _templateBox, null))
            {
                // Falls back to a unit box at the origin so Dress still has a size to scale from.
                _templateBox = new Bounds(Vector3.zero, Vector3.one);
            }

            // Make runs only after a template was built. If the saddle lookup failed, no barding
            // items exist and ByName stays empty.
            foreach (Kind kind in Kinds)
            {
                Make(kind, saddle);
            }
        }

        private static void Make(Kind kind, GameObject source)
        {
            // On a failed clone the Kind keeps a null Item and Made, so Apply skips it and Of
            // never matches it.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(kind.Prefab, source);
            if (prefab == null)
            {
                return;
            }

            Mounts.Tint(prefab, kind.Tint);

            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_maxQuality = MaxQuality;
            shared.m_weight = kind.Heavy ? 20f : 10f;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 1;

            var custom = new CustomItem(prefab, fixReference: false, new ItemConfig
            {
                Name = Loc.Token(kind.NameKey),
                Description = Loc.Token(kind.DescKey),
                Icons = Mounts.Picture(prefab),
                CraftingStation = kind.Station,
                MinStationLevel = kind.StationLevel,
                Requirements = kind.Recipe
            });
            if (!ItemManager.Instance.AddItem(custom))
            {
                Plugin.Log.LogWarning("Could not add " + kind.Prefab + ".");
                return;
            }
            custom.ItemDrop.m_itemData.m_shared.m_maxQuality = MaxQuality;

            kind.Item = custom.ItemDrop;
            kind.Made = custom.Recipe?.Recipe;
            // Keyed by the name as it reads after registration, which is the name Of compares
            // against.
            ByName[custom.ItemDrop.m_itemData.m_shared.m_name] = kind;
        }

        /// <summary>The makes are turned off when armouring is too.</summary>
        internal static void Apply()
        {
            // On is read once so every recipe gets the same value; a Kind whose Made is null is
            // skipped.
            bool on = On;
            foreach (Kind kind in Kinds)
            {
                if (kind.Made != null)
                {
                    kind.Made.m_enabled = on;
                }
            }
        }

        /// <summary>
        /// Returns null for a null item, an item without shared data or a name, and anything Make
        /// did not register.
        /// </summary>
        private static Kind Of(ItemDrop.ItemData item)
            => (item != null && item.m_shared?.m_name != null && ByName.TryGetValue(item.m_shared.m_name, out Kind kind))
                ? kind
                : null;

        /// <summary>
        /// The ZDO is the same on both ends, so one field answers every client; the RPC exists only so that
        /// whoever buckled it on has the one that owns the ZDO write it where every copy is.
        /// </summary>
        internal static void Listen(Rideable rideable)
        {
            ZNetView view = rideable.View;
            // The handler captures this view, so the write lands on the ride whose view received
            // the call; sender is ignored.
            view.Register(Rpc, (long sender, int worn) => RPC_Wear(view, worn));
        }

        private static void RPC_Wear(ZNetView view, int worn)
        {
            if (view != null && view.IsValid() && view.IsOwner())
            {
                // Non-owners drop the call. Negative codes are stored as 0, which reads as nothing
                // worn.
                view.GetZDO().Set(KeyHash, Mathf.Max(0, worn));
            }
        }

        private static int Worn(ZNetView view)
        {
            ZDO zdo = (view != null && view.IsValid()) ? view.GetZDO() : null;

            // A missing or invalid view, and a ride that never wore barding, both give 0.
            return zdo?.GetInt(KeyHash, 0) ?? 0;
        }

        private static Kind KindOf(int worn)
        {
            // The tens digit selects the kind. Worn 22 gives 2, which is Kinds[1], the heavy coat;
            // 0 to 9, or any tens digit past Kinds.Length, gives null.
            int which = worn / 10;
            return (which >= 1 && which <= Kinds.Length) ? Kinds[which - 1] : null;
        }

        private static float Armour(int worn)
        {
            Kind kind = KindOf(worn);
            if (kind == null)
            {
                return 0f;
            }

            // The ones digit is the quality, pulled into 1 to 3, and each level past 1 adds
            // PerLevel. Worn 22 gives 12 + 6 × 1 = 18, worn 13 gives 6 + 4 × 2 = 14, and worn 20
            // counts as quality 1.
            int q = Mathf.Clamp(worn % 10, 1, MaxQuality);
            return kind.Armour + (kind.PerLevel * (q - 1));
        }

        /// <summary>
        /// Buckles a coat on.
        /// </summary>
        internal static bool Use(Tameable tame, Humanoid user, ItemDrop.ItemData item)
        {
            // Returns false only when the item is not barding or there is no tame or user. Every
            // other path returns true, including each refusal, after telling the user why.
            Kind kind = Of(item);
            if (kind == null || tame == null || user == null)
            {
                return false;
            }

            string name = tame.GetHoverName();

            if (!On)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("barding_off"));
                return true;
            }

            if (!tame.IsTamed())
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("saddles_why_wild", name));
                return true;
            }

            Rideable rideable = Mounts.Find(tame);
            ZNetView view = tame.GetComponent<ZNetView>();
            // The game's own saddle flag on the ZDO must be set, so barding goes on only over a
            // saddle.
            if (rideable == null || view == null || !view.IsValid() || !view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash))
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("barding_saddle_first", name));
                return true;
            }

            // Light coats fit only light rides and heavy coats only heavy ones, judged by the
            // ride's Kind.Heavy.
            if (rideable.Kind.Heavy != kind.Heavy)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T(kind.Heavy ? "barding_too_big" : "barding_too_small", name));
                return true;
            }

            // A second coat is refused rather than swapped; Drop has to clear the field first.
            if (Worn(view) > 0)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("barding_already", name));
                return true;
            }

            int which = Array.IndexOf(Kinds, kind) + 1;
            // A light coat at quality 2 sends 1 × 10 + 2 = 12. The code goes to the view's owner,
            // which stores it in RPC_Wear.
            view.InvokeRPC(Rpc, which * 10 + Mathf.Clamp(item.m_quality, 1, MaxQuality));

            // The item leaves the inventory as soon as the call is sent, without waiting for the
            // owner to store it.
            user.GetInventory().RemoveItem(item);
            user.Message(MessageHud.MessageType.Center, Loc.T("barding_on", name));
            return true;
        }

        /// <summary>
        /// Hands the armour back as the item it was and takes it off.
        /// </summary>
        internal static void Drop(Tameable tame, Vector3 flyDirection)
        {
            ZNetView view = (tame != null) ? tame.GetComponent<ZNetView>() : null;
            int worn = Worn(view);
            Kind kind = KindOf(worn);
            // Only the owner clears and spawns, so one copy of the coat is handed back. A null
            // view never reaches IsOwner, because a zero code already gives no kind.
            if (kind?.Item == null || !view.IsOwner())
            {
                return;
            }

            // Cleared before spawning, so Show hides the coat and Use accepts a new one.
            view.GetZDO().Set(KeyHash, 0);

            GameObject gift = UnityEngine.Object.Instantiate(kind.Item.gameObject,
                tame.transform.TransformPoint(tame.m_dropSaddleOffset) + (Vector3.up * 0.3f), Quaternion.identity);
            var drop = gift.GetComponent<ItemDrop>();
            var giftView = gift.GetComponent<ZNetView>();
            if (drop != null)
            {
                // Quality comes back from the ones digit and is saved into the new item's ZDO
                // along with its other data.
                drop.m_itemData.m_quality = Mathf.Clamp(worn % 10, 1, MaxQuality);
                if (giftView != null && giftView.IsValid())
                {
                    ItemDrop.SaveToZDO(drop.m_itemData, giftView.GetZDO());
                }
            }

            Rigidbody body = gift.GetComponent<Rigidbody>();
            if (body != null)
            {
                flyDirection.y = 0f;
                // The direction is flattened and normalised only when longer than 0.1. The push is
                // straight up plus at most one unit sideways, scaled by the tame's drop velocity.
                Vector3 force = Vector3.up + (flyDirection.sqrMagnitude > 0.01f ? flyDirection.normalized : Vector3.zero);
                body.AddForce(force * tame.m_dropItemVel, ForceMode.VelocityChange);
            }
        }

        internal static void Show(Rideable rideable)
        {
            int worn = Worn(rideable.View);
            // A zero code, an unknown kind or a missing template hides any existing coat without
            // destroying it.
            if (worn <= 0 || KindOf(worn) == null || _template == null)
            {
                if (rideable.Barding != null && rideable.Barding.activeSelf)
                {
                    rideable.Barding.SetActive(false);
                }

                return;
            }

            // Cut again when the coat worn is another kind.
            if (rideable.Barding != null && rideable.BardingWorn / 10 != worn / 10)
            {
                // Only the tens digit is compared, so a change of quality alone keeps the existing
                // coat and its BardingWorn.
                UnityEngine.Object.Destroy(rideable.Barding);
                rideable.Barding = null;
            }

            if (rideable.Barding == null)
            {
                rideable.Barding = Dress(rideable);
                rideable.BardingWorn = worn;
                if (rideable.Barding == null)
                {
                    // When Dress fails, Barding stays null and the next Show call tries again.
                    return;
                }

                Color tint = KindOf(worn).Tint;
                Mounts.Tint(rideable.Barding, tint);
            }

            // Dress leaves the coat inactive; it becomes visible here, after tinting.
            if (!rideable.Barding.activeSelf)
            {
                rideable.Barding.SetActive(true);
            }
        }

        private static GameObject Dress(Rideable rideable)
        {
            Transform saddle = rideable.Saddle.transform;
            // There are two placements: copy the pose of a saddle part that uses the template's
            // own mesh, or fit the template to the saddle's bounding box.
            Transform twin = Twin(saddle);
            GameObject coat = UnityEngine.Object.Instantiate(_template, saddle, false);
            coat.name = "MP_Barding";
            coat.SetActive(false);

            if (twin != null)
            {
                // The coat sits 4% of the template's height below the twin. Its scale is 1.12
                // times the twin's size relative to the saddle, so it wraps slightly outside that
                // part.
                coat.transform.localPosition = saddle.InverseTransformPoint(twin.position) - (Vector3.up * (0.04f * _templateBox.size.y));

                coat.transform.localRotation = Quaternion.Inverse(saddle.rotation) * twin.rotation;

                coat.transform.localScale = Vector3.one * 1.12f * (twin.lossyScale.x / Mathf.Max(0.0001f, saddle.lossyScale.x));
            }
            else
            {
                if (!MountSeat.Box(saddle, out Bounds floor, coat.transform))
                {
                    // With nothing to measure, the coat is destroyed, and the null lets Show try
                    // again later.
                    UnityEngine.Object.Destroy(coat);
                    return null;
                }

                const float Cover = 1.3f;
                float run = floor.size.x * Cover;
                // Width is fitted to 1.3 times the saddle box: a box 2 wide and a template 1 wide
                // give run 2.6 and scale 2.6.
                float scale = run / Mathf.Max(0.01f, _templateBox.size.x);
                coat.transform.localRotation = Quaternion.identity;
                coat.transform.localScale = Vector3.one * scale;

                Vector3 pivot = _templateBox.center * scale;
                // The coat's top edge goes 60% of the way up the saddle box, and its centre sits
                // over the box centre in x and z.
                float top = floor.min.y + (floor.size.y * 0.6f);
                coat.transform.localPosition = new Vector3(
                    floor.center.x - pivot.x,
                    top - (_templateBox.max.y * scale),
                    floor.center.z - pivot.z);
            }
            return coat;
        }

        private static Transform Twin(Transform parent)
        {
            if (_templateMesh == null)
            {
                return null;
            }

            // Returns the first match by shared mesh, inactive children included. Returns null
            // when there is no template mesh or no match.
            foreach (MeshFilter candidate in parent.GetComponentsInChildren<MeshFilter>(true))
            {
                if (candidate.sharedMesh == _templateMesh)
                {
                    return candidate.transform;
                }
            }

            return null;
        }

        internal static string Describe(Rideable rideable)
        {
            if (Allowed == null || !Allowed.Value || rideable == null)
            {
                return "";
            }

            float armour = Armour(Worn(rideable.View));
            // Armour is rounded for display and prefixed by a newline; a ride with no barding adds
            // nothing to the hover text.
            return (armour > 0f) ? "\n" + Loc.T("barding_hover", Mathf.RoundToInt(armour)) : "";
        }

        /// <summary>
        /// Takes the coat's armour off every hit a tamed ride is dealt.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Soak(Character __instance, HitData hit)
        {
            // Runs before Character.RPC_Damage, so the reduction is in the hit before the game
            // applies it. Players and untamed creatures are left alone.
            if (hit == null || Allowed == null || !Allowed.Value || __instance == null ||
                __instance is Player || !__instance.IsTamed())
            {
                return;
            }

            var tame = __instance.GetComponent<Tameable>();
            if (tame == null)
            {
                return;
            }

            // Armour is read from the ride's ZDO on every hit, so a coat buckled on or dropped
            // takes effect from the next blow.
            float armour = Armour(Worn(tame.GetComponent<ZNetView>()));
            if (armour > 0f)
            {
                hit.ApplyArmor(armour);
            }
        }
    }
}
