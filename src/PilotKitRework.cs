using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content
{
    /// A new armour kit and a vanilla one on the same character, worn the same
    /// way, at the same hour. The weapon held for a close look, then the real
    /// swing it produces. Everything here is measured: textures named with their
    /// sizes, the set identity, the LOD levels, which renderer actually draws —
    /// so what is judged is the asset the players get.
    internal static class PilotKitRework
    {
        private const string S = "kitrework";

        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
        }

        private static string[] List(string name, string fallback)
        {
            var raw = Environment.GetEnvironmentVariable(name);
            // An unset or empty variable falls back to the default list.
            if (string.IsNullOrEmpty(raw)) raw = fallback;
            // Empty entries are dropped before trimming. An entry of only spaces therefore
            // survives and becomes an empty string.
            return raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }

        private static IEnumerator Suite(TestPilot t)
        {
            yield return t.Run(S, "a reworked kit and a vanilla set on one character at golden hour, the weapon held and cast", c => Shots(c), 420f);
        }

        private static IEnumerator Wear(TestPilot.Check c, Player p, string[] pieces,
            List<ItemDrop.ItemData> worn)
        {
            // Only what an earlier call recorded in worn is taken off. The list is shared between
            // calls, so each Wear replaces the previous set.
            foreach (var it in worn) p.UnequipItem(it, true);
            worn.Clear();
            foreach (var pc in pieces)
            {
                var it = PilotKit.Give(pc);
                // A piece that cannot be given is recorded as a failure and skipped, and the rest
                // of the set is still worn.
                if (!c.Expect(it != null, "could not give " + pc)) continue;
                LegendGrowth.Set(it, 1f);
                p.EquipItem(it, true);
                worn.Add(it);
            }
            yield return new WaitForSeconds(2.0f);
        }

        private static IEnumerator Turnaround(TestPilot.Check c, Player p, string tag)
        {
            yield return PilotSoak.Vista("kit_" + tag + "_front", Vector3.zero, 0f, 1.9f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("kit_" + tag + "_side", Vector3.zero, 90f, 1.9f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("kit_" + tag + "_back", Vector3.zero, 180f, 1.9f, 0.15f, c, p.transform);
            yield return PilotSoak.Vista("kit_" + tag + "_head", Vector3.zero, 30f, 1.0f, 0.05f, c, p.transform, 1.6f);
            yield return PilotSoak.Vista("kit_" + tag + "_chest", Vector3.zero, 20f, 1.1f, 0.05f, c, p.transform, 1.25f);
            yield return PilotSoak.Vista("kit_" + tag + "_legs", Vector3.zero, 25f, 1.2f, 0.0f, c, p.transform, 0.55f);
            // Moving forward shows whether the mesh deforms with the skeleton the
            // animator drives. A still man cannot tell either way.
            float until = Time.time + 1.4f;
            while (Time.time < until)
            {
                // Controls apply per frame, so they are re-sent every frame until 1.4 s have
                // passed.
                p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                yield return null;
            }
            yield return PilotSoak.Vista("kit_" + tag + "_moving", Vector3.zero, 35f, 2.3f, 0.3f, c, p.transform);
            // The forward input is cleared before the pause, or the character would keep walking.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            yield return new WaitForSeconds(0.8f);
            // And into the sun: turned to face the light, one more look.
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (sun != null)
            {
                var toSun = -sun.transform.forward;
                // Only the horizontal part of the sun direction is kept, so the character turns in
                // yaw alone.
                toSun.y = 0;
                // With the sun almost straight overhead, the flattened vector is close to zero and
                // gives no heading. A squared length of 0.0001 is a length of 0.01.
                if (toSun.sqrMagnitude > 0.0001f)
                {
                    p.SetLookDir(toSun.normalized);
                    p.transform.rotation = Quaternion.LookRotation(toSun.normalized);
                    yield return new WaitForSeconds(0.6f);
                    c.Put("sun_yaw_" + tag, p.transform.eulerAngles.y);
                    yield return PilotSoak.Vista("kit_" + tag + "_sun", Vector3.zero, 0f, 1.9f, 0.15f, c, p.transform);
                }
            }
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            PilotKit.ClearBag();
            PilotDev5.ClearAround(p.transform.position, 30f, p);
            PilotDev5.ClearGrowth(p.transform.position, 20f);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                // The hour is parsed with the invariant culture, so "0.5" reads the same on any
                // locale. An unset or unreadable value gives 0.68, and the result is clamped to
                // 0.2–0.8, so 0.95 becomes 0.8.
                EnvMan.instance.m_debugTime = Mathf.Clamp(float.TryParse(
                    Environment.GetEnvironmentVariable("MP_KIT_TIME") ?? "", NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var t)
                    ? t : 0.68f, 0.2f, 0.8f);
            }
            yield return new WaitForSeconds(3f);
            // Both sets get the SAME treatment: each piece reinforced to level 1,
            // which is what a returning player with a reforged kit actually wears.
            var newSet = List("MP_KIT_WEAR", "MP_Vault_Helm13,MP_Vault_Chest13,MP_Vault_Legs13,MP_Vault_Cape13");
            var vanilla = List("MP_KIT_VANILLA", "HelmetTrollLeather,ArmorTrollLeatherChest,ArmorTrollLeatherLegs,CapeTrollHide");
            var held = List("MP_KIT_HELD", "MP_Legend_Slot13");
            var worn = new List<ItemDrop.ItemData>();

            // New kit first, then straight into vanilla, back to back, so the
            // difference is one man turning around and not two different light
            // readings.
            yield return Wear(c, p, newSet, worn);
            c.Put("kit_armour", p.GetBodyArmor());
            c.Put("kit_set", string.Join(",", worn.Select(x => x.m_shared.m_setName + ":" + x.m_shared.m_setSize)));
            // Structural, not a picture: every texture every mesh on this man is
            // using, by name and width. A chest that still has the old prefab's
            // material left at its default gets shared rather than its own, and
            // the picture cannot say that. The names can.
            var texInfo = new List<string>();
            foreach (var r in p.GetComponentsInChildren<Renderer>(false))
            {
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                // sharedMaterial is read instead of material so that no per-renderer copy is made.
                // Only the first material of each renderer is inspected.
                var m = r.sharedMaterial;
                var mainTex = m != null && m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                var chestTex = m != null && m.HasProperty("_ChestTex") ? m.GetTexture("_ChestTex") : null;
                var legsTex = m != null && m.HasProperty("_LegsTex") ? m.GetTexture("_LegsTex") : null;
                texInfo.Add(r.name + "=" + (mainTex != null ? mainTex.name + " " + mainTex.width : "-")
                    + (chestTex != null ? " chest " + chestTex.name + " " + chestTex.width : "")
                    + (legsTex != null ? " legs " + legsTex.name + " " + legsTex.width : ""));
            }
            // Repeated entries are merged and the list is capped at 40 so the value stays bounded.
            c.Put("kit_renderers", string.Join("; ", texInfo.Distinct().Take(40)));

            // The renderer details above describe the new kit only; the vanilla set gets pictures
            // but no texture list.
            yield return Turnaround(c, p, "new");
            yield return Wear(c, p, vanilla, worn);
            yield return Turnaround(c, p, "vanilla");

            // Put the new kit back on for the weapons.
            yield return Wear(c, p, newSet, worn);

            // And now the weapons, one at a time, each held and then swung.
            foreach (var h in held)
            {
                var it = PilotKit.Give(h);
                if (!c.Expect(it != null, "could not give " + h)) continue;
                LegendWaking.Wake(p, it);
                LegendGrowth.Set(it, 1f);
                p.EquipItem(it, true);
                yield return new WaitForSeconds(1.5f);

                // What is actually drawn, with its mesh, its triangles and the
                // texture it binds — and, separately, the LOD groups and which
                // renderers are visible right now.
                var drawn = new List<string>();
                foreach (var r in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (r.sharedMesh == null) continue;
                    // Only hand-side renderers, or meshes named as gauntlets or claws, are kept in
                    // this list.
                    if (!r.name.StartsWith("Left") && !r.name.StartsWith("Right")
                        && !r.sharedMesh.name.Contains("Gauntlet") && !r.sharedMesh.name.Contains("Claw")) continue;
                    var mat = r.sharedMaterial;
                    var mainTex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                    // Each triangle takes three indices, so 3600 indices are 1200 tris.
                    drawn.Add(r.name + " " + r.sharedMesh.name + " " + (r.sharedMesh.triangles.Length / 3) + " tris "
                        + (mainTex != null ? mainTex.name + " " + mainTex.width : "-"));
                }
                c.Put("held_" + h, string.Join("; ", drawn.ToArray()));
                c.Put("held_lodgroups_" + h, string.Join("; ", p.GetComponentsInChildren<LODGroup>(false)
                    .Select(g => g.name + ":" + g.lodCount).ToArray()));
                c.Put("held_visible_" + h, string.Join("; ", p.GetComponentsInChildren<Renderer>(false)
                    .Where(r => r.isVisible && (r.name.Contains("_LOD") || r.name.StartsWith("Left")
                        || r.name.StartsWith("Right") || r.name.Contains("Xiuhcoatl"))).Select(r => r.name).ToArray()));
                yield return PilotSoak.Vista("kit_held_" + h + "_front", Vector3.zero, 35f, 1.9f, 0.1f, c, p.transform, 1.15f);
                // The weapon itself, close, from just above the hand holding it.
                var hand = p.GetComponentsInChildren<Transform>(false).FirstOrDefault(x => x.name == "RightHand");
                if (hand != null)
                {
                    yield return PilotSoak.Vista("kit_held_" + h + "_hand", hand.position,
                        p.transform.eulerAngles.y + 40f, 1.4f, 0.12f, c, null, 1.25f);
                    yield return PilotSoak.Vista("kit_held_" + h + "_hand_back", hand.position,
                        p.transform.eulerAngles.y + 110f, 1.4f, 0.12f, c, null, 1.25f);
                }
                // Close on the man and his hands: man above, blade across the middle.
                yield return PilotSoak.Vista("kit_held_" + h + "_close", Vector3.zero, 60f, 1.4f, 0.05f, c, p.transform, 1.1f);

                // And the hit it is supposed to throw: a target put in front of
                // him, the swing aimed at it, and the frame it lands on.
                var foe = PilotDev5.Foe("Greydwarf_Elite", 4f);
                if (foe != null)
                {
                    // The foe is given a very large health pool so that neither swing kills it
                    // before its frame is taken.
                    foe.SetMaxHealth(1000000f);
                    foe.SetHealth(1000000f);
                }
                yield return new WaitForSeconds(0.8f);
                // With no foe there are no swings. Otherwise there are two, each photographed 0.32
                // s after it starts and followed by 0.9 s to let it finish.
                for (int rep = 0; rep < 2 && foe != null; rep++)
                {
                    // The aim is taken again before each swing because the foe may have moved.
                    p.SetLookDir((foe.GetCenterPoint() - p.GetCenterPoint()).normalized);
                    p.StartAttack(foe, false);
                    yield return new WaitForSeconds(0.32f);
                    yield return PilotSoak.Vista("kit_cast_" + h + "_" + rep, Vector3.zero, 60f, 4.2f, 1.2f, c, p.transform, 1.1f);
                    yield return new WaitForSeconds(0.9f);
                }

                // Each weapon gets its own fresh target.
                if (foe != null) PilotDev5.Kill(foe, p);
                yield return new WaitForSeconds(1.0f);
            }
            // Debug time is switched off again only when the whole sequence reaches this point.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = false;
            }
        }
    }
}
