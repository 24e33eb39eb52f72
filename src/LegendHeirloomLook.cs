using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    // The held weapon itself carries what the record has earned: a trail
    // where the edge swings and, at the higher tiers, some mist along the
    // blade. Nothing is hung off it and nothing floats beside it.
    [HarmonyPatch]
    internal static class LegendHeirloomLook
    {
        internal static ConfigEntry<bool> Wanted;

        private const string RootName = "MP_HeirloomLook";
        private const float Every = 0.25f;

        // Per tier. Below tier 3 nothing is dressed at all, and the mist only
        // starts at tier 4.
        private static readonly float[] TrailWidth = { 0f, 0f, 0f, 0.025f, 0.035f, 0.045f };
        private static readonly float[] TrailTime = { 0f, 0f, 0f, 0.12f, 0.15f, 0.18f };
        private static readonly float[] TrailAlpha = { 0f, 0f, 0f, 0.18f, 0.22f, 0.26f };
        private static readonly float[] MistAlpha = { 0f, 0f, 0f, 0f, 0.14f, 0.18f };
        private static readonly float[] MistSize = { 0f, 0f, 0f, 0f, 0.07f, 0.09f };
        private static readonly int[] MistMost = { 0, 0, 0, 0, 8, 12 };

        private static readonly float[] MistRate = { 0f, 0f, 0f, 0f, 4f, 6f };

        // Reached by name because they are not public.
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance
            = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance
            = SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");

        private static readonly List<Renderer> Shown = new List<Renderer>(16);
        private static readonly Dressed Right = new Dressed();
        private static readonly Dressed Left = new Dressed();

        private sealed class Dressed
        {
            internal GameObject Host;
            internal GameObject Root;
            internal Legend For;
            /// <summary>
            /// -1 marks a hand that is not dressed. TierShown reports it when there is no root.
            /// </summary>
            internal int Tier = -1;
            internal TrailRenderer Trail;

            internal void Clear()
            {
                // The effects are children of Root, so they are destroyed with it. Trail only
                // points into that tree.
                if (Root != null) UnityEngine.Object.Destroy(Root);
                Root = null;
                Host = null;
                For = null;
                Tier = -1;
                Trail = null;
            }
        }

        private static bool On => Wanted != null && Wanted.Value && !LegendFx.Soft && !LegendFx.Blind;

        // The middle of the held weapon in world space, or a point at chest
        // height when nothing is held.
        internal static Vector3 WeaponAt(Player me)
        {
            VisEquipment vis = me != null ? me.GetVisEquipment() : null;
            GameObject right = vis != null && RightInstance != null ? RightInstance(vis) : null;
            GameObject left = vis != null && LeftInstance != null ? LeftInstance(vis) : null;
            // The right hand is preferred. The left is used only when the right holds nothing.
            GameObject rh = right != null ? right : left;
            if (rh != null && Measure(rh, out Vector3 low, out Vector3 high))
                return rh.transform.TransformPoint((low + high) * 0.5f);
            // With no player at all this gives the world origin.
            return me != null ? me.transform.position + Vector3.up * 1.1f : Vector3.zero;
        }

        // Which tier the hand is showing, or -1 when it is not dressed.
        internal static int TierShown(bool right)
        {
            Dressed hand = right ? Right : Left;
            return hand.Root == null ? -1 : hand.Tier;
        }

        // Both hands are checked every quarter of a second.
        internal static void Tick()
        {
            Player me = Player.m_localPlayer;
            // A dead player, a missing player or turned-off effects remove both looks at once.
            if (me == null || me.IsDead() || !On)
            {
                Right.Clear();
                Left.Clear();
                return;
            }

            // The trail is on while the hand is in an attack and not otherwise,
            // so it traces actual swings instead of burning behind every run.
            bool swinging = me.InAttack();
            // This runs every frame so that the trail starts and stops with the attack, and not a
            // quarter of a second late.
            Swing(Right, swinging);
            Swing(Left, swinging);

            // The rebuild check is skipped until _next. A _next more than a second ahead, left
            // over from an earlier clock, is ignored.
            if (Time.time < _next && Time.time > _next - 1f) return;
            _next = Time.time + Every;

            VisEquipment vis = me.GetVisEquipment();
            if (vis == null) return;
            Keep(Right, me.RightItem, RightInstance != null ? RightInstance(vis) : null);
            Keep(Left, me.LeftItem, LeftInstance != null ? LeftInstance(vis) : null);
        }

        private static void Swing(Dressed hand, bool attacking)
        {
            // This is set only when it differs, so an unchanged state does nothing.
            if (hand.Trail != null && hand.Trail.emitting != attacking) hand.Trail.emitting = attacking;
        }

        // Rebuilds the look only when the held object, the legendary or its
        // tier has changed. Gear and worn legendaries are left bare.
        private static void Keep(Dressed hand, ItemDrop.ItemData item, GameObject host)
        {
            Legend legend = item != null && host != null ? SupporterLegendaries.Of(item.m_shared) : null;
            if (legend == null || legend.Gear || legend.Worn)
            {
                hand.Clear();
                return;
            }

            int tier = LegendHeirloom.Tier(item);
            // This returns early when nothing has changed. Without it, the look would be destroyed
            // and rebuilt every quarter second.
            if (hand.Root != null && hand.Host == host && hand.For == legend && hand.Tier == tier) return;

            hand.Clear();
            hand.Host = host;
            hand.For = legend;
            hand.Tier = tier;
            // A hand below tier 1 still records its host, legendary and tier, so it is not checked
            // again, but it has no Root. TierShown reports -1 for it.
            if (tier < 1) return;

            bool shield = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            Build(hand, host, legend, tier, shield);
        }

        // The bounds of every visible mesh under the host, in the host's own
        // space.
        private static bool Measure(GameObject host, out Vector3 low, out Vector3 high)
        {
            low = Vector3.zero;
            high = Vector3.zero;
            bool any = false;
            Shown.Clear();
            // Only active renderers are included, so hidden parts of the model do not widen the
            // box.
            host.GetComponentsInChildren(false, Shown);
            foreach (Renderer r in Shown)
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // Glow added by HeldLooks is left out, so it does not count as part of the
                // weapon's size.
                if (HeldLooks.Aura(r.transform)) continue;
                Bounds bounds;
                if (r is SkinnedMeshRenderer sm && sm.sharedMesh != null) bounds = sm.sharedMesh.bounds;
                else
                {
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    if (f == null || f.sharedMesh == null) continue;
                    bounds = f.sharedMesh.bounds;
                }
                // The eight corners, carried through the mesh and every parent
                // above it up to the host, so the answer is in the host's own
                // space whatever the weapon's model is tilted like.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 part = host.transform.InverseTransformPoint(r.transform.TransformPoint(local));
                    if (!any) { low = part; high = part; any = true; }
                    else { low = Vector3.Min(low, part); high = Vector3.Max(high, part); }
                }
            }
            Shown.Clear();
            return any;
        }

        private static void Build(Dressed hand, GameObject host, Legend legend, int tier, bool shield)
        {
            // Shields and tiers below 3 get nothing. A host with no measurable mesh gets nothing
            // too, and its Root stays null.
            if (tier < 3 || shield || !Measure(host, out Vector3 low, out Vector3 high)) return;
            Transform under = host.transform.parent;

            GameObject fx = new GameObject(RootName);
            // The root sits beside the host, under the same parent, and copies its pose.
            // Host-space points map straight across, and the effects move with the hand.
            fx.transform.SetParent(under, false);
            fx.transform.localPosition = host.transform.localPosition;
            fx.transform.localRotation = host.transform.localRotation;
            fx.transform.localScale = Vector3.one;
            hand.Root = fx;

            Vector3 size = high - low;
            // The longest side of the box is taken as the blade. When sizes are equal, x is chosen
            // before y, and y before z.
            int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            // Whichever end is out the far side, since carried point-up and
            // carried flat are the same sword to every other code path.
            bool invert = Mathf.Abs(low[axis]) > Mathf.Abs(high[axis]);
            float tip = invert ? high[axis] : low[axis];
            float hilt = invert ? low[axis] : high[axis];
            Vector3 centre = (low + high) * 0.5f;
            Color colour = Calm(LegendPresence.ColourOf(legend));

            // Near the far end of the blade, so the trail is left behind by
            // the point and not by a hilt that is hardly moving.
            Vector3 partFar = centre;
            // The point is 90% of the way from tip to hilt, so it sits near the hilt end.
            partFar[axis] = Mathf.Lerp(tip, hilt, 0.9f);
            GameObject dot = new GameObject("tip");
            dot.transform.SetParent(fx.transform, false);
            dot.transform.localPosition = World(host, fx, partFar);
            TrailRenderer burn = LanternLooks.Trail(dot.transform, colour, TrailWidth[tier], TrailTime[tier]);
            burn.sharedMaterial = LanternLooks.Glow(colour, TrailAlpha[tier]);
            // A trail the colour of its own end fades to a grey streak, since
            // fading is a change of alpha and not of hue.
            Color faded = colour; faded.a = 0f;
            Color kept = colour; kept.a = TrailAlpha[tier];
            burn.startColor = kept;
            burn.endColor = faded;

            hand.Trail = burn;

            // Mist only from tier 4 up.
            if (tier < 4) return;
            Vector3 partNear = centre;
            // The point is 62% of the way from tip to hilt, partway along the blade.
            partNear[axis] = Mathf.Lerp(tip, hilt, 0.62f);
            // Along the longest side of the box.
            float reach = Mathf.Abs(hilt - tip) * 0.6f;
            Color soft = colour;
            soft.a = MistAlpha[tier];

            ParticleSystem blue = LanternLooks.Puffs(fx.transform, World(host, fx, partNear), soft,
                1.6f, MistSize[tier], 0.02f, 0.04f, 0.02f, MistMost[tier], MistRate[tier]);
            Vector3 fwd = Vector3.zero;
            fwd[axis] = 1f;
            // The emitter's forward axis is turned to lie along the blade axis, as seen from the
            // root.
            blue.transform.localRotation = Quaternion.FromToRotation(Vector3.forward,
                fx.transform.InverseTransformDirection(host.transform.TransformDirection(fwd)));
            ParticleSystem.ShapeModule fill = blue.shape;
            fill.shapeType = ParticleSystemShapeType.Box;
            // The other two sides follow the sword, the length is out to
            // just short of the tip so the mist does not sit on top of
            // where the edge is.
            fill.scale = new Vector3(
                Mathf.Max(size[(axis + 1) % 3], 0.02f) * 0.6f,
                Mathf.Max(size[(axis + 2) % 3], 0.02f) * 0.6f,
                Mathf.Max(reach, 0.1f));
            ParticleSystem.MainModule start = blue.main;
            // Local, so the emitter's own orientation above is what the mist
            // follows and not a worldspace axis nothing upstream is aligned with.
            start.simulationSpace = ParticleSystemSimulationSpace.Local;
            start.startColor = new ParticleSystem.MinMaxGradient(soft);
        }

        // Less saturated and capped in brightness, so the colour reads calm.
        private static Color Calm(Color tone)
        {
            Color.RGBToHSV(tone, out float h, out float s, out float v);
            // For example, a fully saturated colour at brightness 1 becomes saturation 0.55 and
            // brightness 0.85.
            return Color.HSVToRGB(h, s * 0.55f, Mathf.Min(v, 0.85f));
        }

        private static Vector3 World(GameObject host, GameObject root, Vector3 hostLocal)
        {
            return root.transform.InverseTransformPoint(host.transform.TransformPoint(hostLocal));
        }

        // Takes the collider off a made object and stops it casting or
        // receiving shadows.
        private static void Strip(GameObject made)
        {
            Collider col = made.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);
            Renderer r = made.GetComponent<Renderer>();
            if (r != null)
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        private static float _next;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Update(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { Tick(); }
            catch (Exception ex) { Plugin.Log.LogDebug("Heirloom look: " + ex.Message); Right.Clear(); Left.Clear(); }
        }
    }
}
