/*
 * Runs as a named test suite and checks the mod's Ride prompt and mounting on tame, saddled
 * animals. All saves the Horses and Mounts feature settings and turns both on, then runs four
 * checks in a fixed order before removing the animals and restoring the settings. The checks pass
 * the animals along through two static fields. Hover spawns and saddles the horse, Front and Mount
 * reuse it, and Lox replaces it with a lox. Aim recreates the game's own hover raycast against the
 * player's interact mask, and Points and HeadAim pick the spots it aims at.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Checks on one saddled horse and one saddled lox: the horse shows Ride from
    // every spot a player can aim at, including its head from the front, E on its
    // body mounts it and the rider can get off again, and the lox keeps the game's
    // own line without the mod's Ride line added to it.
    //
    // The suite builds its own two animals rather than taming whatever is nearby.
    internal static class PilotMountReach1117
    {
        /// <summary>
        /// This one key names the suite in TestPilot.Suites and is also passed to every Run call.
        /// </summary>
        const string S = "mountreach1117";
        const string Features = "0 - Features";

        /// <summary>
        /// These fields are shared across the checks. Hover sets _horse, Front and Mount stop early
        /// when it is null, and Lox removes the horse before setting _lox.
        /// </summary>
        static GameObject _horse, _lox;

        internal static void Register()
        {
            // Assigning by key means registering again replaces the earlier entry for this suite.
            TestPilot.Suites[S] = All;
        }

        private static IEnumerator All(TestPilot t)
        {
            // The current values are read before they are changed so the end of All can put them
            // back.
            object horses = PilotKit.CfgGet(Features, "Horses");
            object mounts = PilotKit.CfgGet(Features, "Mounts");

            PilotDev5.Day();
            PilotKit.Cfg(Features, "Horses", true);
            PilotKit.Cfg(Features, "Mounts", true);
            // The one-second wait runs after both settings are turned on and before TameDeer.Sync
            // and Mounts.Apply are called.
            yield return new WaitForSeconds(1f);
            TameDeer.Sync();
            Mounts.Apply();

            // Order matters here: Front and Mount have no horse unless Hover has already spawned
            // and saddled one. The numbers are each check's time limit in seconds.
            yield return t.Run(S, "a tame saddled horse shows Ride from the body, head and legs",
                c => Hover(c), 120f);
            yield return t.Run(S, "aiming straight at the horse's head from the front shows Ride",
                c => Front(c), 60f);
            yield return t.Run(S, "E on the horse body mounts, then the rider gets off",
                c => Mount(c), 60f);
            yield return t.Run(S, "a saddled lox keeps the game's own pet line on its body",
                c => Lox(c), 60f);

            PilotKit.Remove(_horse);
            PilotKit.Remove(_lox);
            _horse = null;
            _lox = null;
            // A null saved value falls back to false for Horses and true for Mounts.
            PilotKit.Cfg(Features, "Horses", horses ?? false);
            PilotKit.Cfg(Features, "Mounts", mounts ?? true);
        }

        // A tame animal wearing a saddle, the way the game puts one there: through Tameable
        // itself, so the zdo and its hover go through the code that always does it.
        private static IEnumerator Saddle(TestPilot.Check c, GameObject go, string saddleItem)
        {
            var p = PilotKit.Me;
            BaseAI ai = go.GetComponent<BaseAI>();
            // With its AI off the animal keeps still, so the side spot worked out below still lies
            // next to it.
            if (ai != null) ai.enabled = false;
            var tame = go.GetComponent<Tameable>();
            // Tame is not public, so it is called through Harmony's Traverse reflection.
            Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(1.5f);

            // The player stands 2.2 m to the animal's right. The ground height is probed from up
            // to 1000 m, and the spot is raised 0.2 m above that ground.
            Vector3 at = go.transform.position + go.transform.right * 2.2f;
            ZoneSystem.instance.GetSolidHeight(at, out float gh, 1000);
            at.y = gh + 0.2f;
            // The look direction is flattened onto the horizontal plane, so the player faces the
            // animal level instead of tilting up or down.
            p.TeleportTo(at, Quaternion.LookRotation(Vector3.ProjectOnPlane(go.transform.position - at, Vector3.up)), false);
            yield return new WaitForSeconds(1.5f);

            PilotKit.ClearBag();
            var item = PilotKit.Give(saddleItem, 1, 1);
            // Expect returns its condition, so UseItem runs only when the saddle was actually
            // given. ClearBag beforehand keeps the bag down to this one item.
            if (c.Expect(item != null, "no saddle item " + saddleItem)) tame.UseItem(p, item);
            yield return new WaitForSeconds(1.5f);
        }

        // The rule Hoverable's own loop uses, against its real mask.
        private static GameObject Aim(Player p, Vector3 point, out string hit)
        {
            hit = "nothing";
            Vector3 eye = p.m_eye.position;
            Vector3 dir = (point - eye).normalized;
            // If the m_interactMask field could not be bound, a mask of -1 lets the ray hit every
            // layer.
            RaycastHit[] hits = Physics.RaycastAll(eye, dir, 50f, InteractMask != null ? InteractMask(p) : -1);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                // The player's own colliders are skipped.
                if (h.collider.attachedRigidbody != null && h.collider.attachedRigidbody.gameObject == p.gameObject) continue;
                hit = h.collider.name + " at " + PilotKit.F(h.distance) + " m";
                // Only the nearest hit that is not the player decides the result. If it lies
                // beyond the player's interact reach, null is returned, but its name is still
                // reported in hit.
                if (Vector3.Distance(eye, h.point) >= p.m_maxInteractDistance) return null;
                // A Hoverable on the collider itself wins. Otherwise the result is the object of
                // the attached rigidbody, or failing that the collider's own object. Callers then
                // search upward with GetComponentInParent.
                if (h.collider.GetComponent<Hoverable>() != null) return h.collider.gameObject;
                return h.collider.attachedRigidbody != null ? h.collider.attachedRigidbody.gameObject : h.collider.gameObject;
            }
            return null;
        }

        // The body collider nearest the head bone, and the point on it to aim at
        // when the head sticks out of it.
        private static Vector3 HeadAim(Player p, GameObject go, Vector3 head, out string how)
        {
            Rigidbody body = go.GetComponent<Rigidbody>();
            int mask = InteractMask != null ? InteractMask(p) : -1;
            Collider meet = null;
            Vector3 at = head;
            float miss = float.MaxValue;
            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                // These filters keep only solid, enabled colliders that belong to the animal's own
                // rigidbody and lie on a layer the interact ray can hit. Non-convex mesh colliders
                // are left out because Collider.ClosestPoint supports only convex ones.
                if (c == null || !c.enabled || c.isTrigger) continue;
                if ((1 << c.gameObject.layer & mask) == 0) continue;
                if (body != null && c.attachedRigidbody != body) continue;
                if (c is MeshCollider mc && !mc.convex) continue;
                // ClosestPoint returns the head position itself when the head lies inside the
                // collider, which makes the distance zero.
                Vector3 q = c.ClosestPoint(head);
                float d = Vector3.Distance(q, head);
                if (d < miss) { miss = d; at = q; meet = c; }
            }
            if (meet == null) { how = "no body collider to aim at, aimed at the head bone"; return head; }
            // A gap under 1 cm counts as the head bone lying inside the body.
            if (miss < 0.01f) { how = "head bone inside " + meet.name + " " + meet.GetType().Name; return head; }
            how = "head bone " + PilotKit.F(miss) + " m outside " + meet.name + " " + meet.GetType().Name
                + ", so the game has nothing to hover there; aimed at the head end of the body instead";
            // The aim point is moved 5 cm from the surface point toward the collider's bounds
            // centre so the ray strikes the collider instead of grazing its edge. For example, a
            // surface point at (0,1,1) with the centre at (0,1,0) gives (0,1,0.95).
            return at + (meet.bounds.center - at).normalized * 0.05f;
        }

        // Every spot the player can stand while looking at the animal.
        private static Dictionary<string, Vector3> Points(GameObject go, Player p, TestPilot.Check c)
        {
            Transform root = go.transform;
            var points = new Dictionary<string, Vector3>();

            points["body"] = go.GetComponent<Character>().GetCenterPoint();

            Transform head = Mounts.Find(root, "Head");
            if (head != null)
            {
                string ray;
                // Only the description is used here. The returned point is dropped, and the head
                // entry below aims at the bone itself.
                HeadAim(p, go, head.position, out ray);
                c.Put("head_bone_vs_body", ray);
                points["head"] = head.position;

                // What the head really hovers as now.
                Collider hc = MountHead.Of(Mounts.Find(go.GetComponent<Tameable>()));
                int mask = InteractMask != null ? InteractMask(p) : -1;
                c.Put("head_hover", hc != null
                    ? hc.GetType().Name + ", active " + hc.gameObject.activeInHierarchy
                        + ", trigger " + hc.isTrigger + ", layer " + LayerMask.LayerToName(hc.gameObject.layer)
                        + ", size " + hc.bounds.size.ToString("F2")
                        + ", excludes " + hc.excludeLayers.value
                        + ", on the interact ray " + ((1 << hc.gameObject.layer & mask) != 0)
                    : "none");
                c.Put("head_hover_made", MountHead.Made + ", measured " + MountHead.Measured + ", round " + MountHead.Rounded);
                // This test depends on the wording of HeadAim's message, where only the case of a
                // head outside the body contains "outside".
                if (ray.Contains("outside"))
                {
                    // A head sticking out of the body needs its own hover collider.
                    if (c.Expect(hc != null && hc.gameObject.activeInHierarchy,
                        "the head pokes out of the body but has no hover collider"))
                    {
                        c.Expect(hc.isTrigger, "the head hover collider is solid, so it would push and block");
                        // A value of -1 sets every bit, meaning the collider excludes all layers.
                        c.Expect(hc.excludeLayers.value == -1,
                            "the head hover collider still touches other layers, so water and traps would count the head as a second body");
                        c.Expect((1 << hc.gameObject.layer & mask) != 0,
                            "the head hover collider sits on a layer the interact ray misses");
                        // Its middle, not the far end raised above it: on a spread head the
                        // raised point can reach the back of the body first.
                        points["head_middle"] = hc.bounds.center;
                    }
                }
            }

            // The legs are aimed at as a point half a metre above the animal's root position.
            points["legs"] = root.position + Vector3.up * 0.5f;

            Sadle saddle = go.GetComponent<Tameable>().m_saddle;
            if (saddle != null && saddle.m_attachPoint != null)
                points["saddle"] = saddle.m_attachPoint.position + Vector3.down * 0.15f;
            return points;
        }

        private static IEnumerator Hover(TestPilot.Check c)
        {
            yield return PilotDev5.OnLand(c);
            var p = PilotKit.Me;
            p.SetGodMode(true);
            PilotDev5.ClearAround(p.transform.position, 20f, p);

            _horse = PilotKit.Spawn("MP_Horse", PilotKit.Ahead(6f, 0f));
            if (!c.Expect(_horse != null, "no horse")) yield break;
            yield return new WaitForSeconds(1f);

            yield return Saddle(c, _horse, "MP_SaddleHorse");
            var tame = _horse.GetComponent<Tameable>();
            c.Put("tamed", tame.IsTamed());
            c.Put("saddled", Mounts.Saddled(tame));
            c.Put("ready", MountReach.Ready(tame, p));
            if (!c.Expect(Mounts.Saddled(tame), "the horse took no saddle")) yield break;

            string ride = Loc.T("mounts_hover_ride"), rename = Localization.instance.Localize("$hud_rename");
            string whole = tame.GetHoverText();
            c.Put("tame_hover", whole.Replace('\n', '|'));
            c.Expect(whole.Contains(ride), "the horse body hover has no Ride line");
            c.Expect(whole.Contains(rename), "the horse body hover lost Shift E rename");

            int shown = 0, total = 0;
            foreach (var kv in Points(_horse, p, c))
            {
                total++;
                string ray;
                GameObject go = Aim(p, kv.Value, out ray);
                Hoverable h = go != null ? go.GetComponentInParent<Hoverable>() : null;
                string text = h != null ? h.GetHoverText() : "";
                // A point counts as showing Ride if its text has the mod's Ride line, or if it
                // hovers the Sadle itself and that saddle gives any text at all.
                bool yes = text.Contains(ride) || (h is Sadle && text.Length > 0);
                c.Put("aim_" + kv.Key, ray + ", " + (h != null ? h.GetType().Name : "none") + ", ride " + yes);
                if (yes) shown++;
            }
            c.Put("aims_showing_ride", shown + " of " + total);
            // Requiring total above zero stops an empty point set from passing, and every single
            // point has to show Ride.
            c.Expect(total > 0 && shown == total, "only " + shown + " of " + total + " aim points show the ride prompt");
        }

        // Stand in front of the head and look straight at it.
        private static IEnumerator Front(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (!c.Expect(_horse != null, "no horse")) yield break;
            Transform head = Mounts.Find(_horse.transform, "Head");
            if (!c.Expect(head != null, "the horse has no head bone")) yield break;

            // The horse's front is the way its head stands out.
            Vector3 forward = _horse.transform.forward;
            forward.y = 0f;
            // If the horse's forward has almost no horizontal part (squared length 0.01 or less,
            // so under 0.1 long), world forward is used instead.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            // The player stands 1.8 m out along that direction from the head, on the ground plus
            // 0.2 m, facing back along -forward toward the horse.
            Vector3 at = head.position + forward * 1.8f;
            ZoneSystem.instance.GetSolidHeight(at, out float gh, 1000);
            at.y = gh + 0.2f;
            p.TeleportTo(at, Quaternion.LookRotation(-forward), false);
            yield return new WaitForSeconds(1.5f);

            string ride = Loc.T("mounts_hover_ride");
            string ray;
            GameObject go = Aim(p, head.position, out ray);
            Hoverable h = go != null ? go.GetComponentInParent<Hoverable>() : null;
            string text = h != null ? h.GetHoverText() : "";
            c.Put("stand", PilotKit.F(Vector3.Distance(p.m_eye.position, head.position)) + " m from the head");
            c.Put("aim_head_front", ray + ", " + (h != null ? h.GetType().Name : "none"));
            c.Put("hover_text", text.Replace('\n', '|'));
            c.Expect(text.Contains(ride), "aiming at the head from in front shows no Ride line");
        }

        private static IEnumerator Mount(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            if (!c.Expect(_horse != null, "no horse")) yield break;
            Character ch = _horse.GetComponent<Character>();

            string ray;
            GameObject go = Aim(p, ch.GetCenterPoint(), out ray);
            c.Put("aim", ray);
            // The Interactable is looked up from the hit object upward, the same way a key press
            // would find it.
            Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
            c.Put("target", interactable != null ? interactable.GetType().Name : "none");
            if (!c.Expect(interactable != null, "nothing to use on the horse body")) yield break;

            // The call passes false for both hold and alt, so this is a single plain press.
            bool took = interactable.Interact(p, false, false);
            yield return new WaitForSeconds(2f);
            Sadle sadle = _horse.GetComponent<Tameable>().m_saddle;
            c.Put("interact", took);
            c.Put("seated", p.IsAttached());
            c.Put("controller", p.GetDoodadController() != null ? p.GetDoodadController().GetType().Name : "none");
            // Casting with as turns any other kind of controller into null, so this passes only
            // when the controller is this horse's own saddle.
            c.Expect(p.IsAttached() && p.GetDoodadController() as Sadle == sadle, "E on the body did not mount the horse");

            // Off again.
            p.StopDoodadControl();
            p.AttachStop();
            yield return new WaitForSeconds(2f);
            c.Put("off", !p.IsAttached());
            c.Expect(!p.IsAttached() && p.GetDoodadController() == null, "the rider did not get off");
        }

        // The lox body must not take the mod's Ride line on top of the game's own.
        private static IEnumerator Lox(TestPilot.Check c)
        {
            var p = PilotKit.Me;
            // The horse is removed and its field cleared before the lox spawns, so only the lox is
            // around for this check.
            PilotKit.Remove(_horse);
            _horse = null;
            yield return new WaitForSeconds(1f);

            _lox = PilotKit.Spawn("Lox", PilotKit.Ahead(7f, 0f));
            if (!c.Expect(_lox != null, "no lox")) yield break;
            yield return new WaitForSeconds(1f);

            yield return Saddle(c, _lox, "SaddleLox");
            var tame = _lox.GetComponent<Tameable>();
            string ride = Loc.T("mounts_hover_ride");
            string text = tame.GetHoverText();
            c.Put("lox_hover", text.Replace('\n', '|'));
            c.Put("lox_ready", MountReach.Ready(tame, p));
            // The check needs MountReach to report the lox as not ready, and the lox's hover text
            // to lack the Ride line.
            c.Expect(!MountReach.Ready(tame, p) && !text.Contains(ride), "the lox body took the Ride line");
        }

        /// <summary>
        /// This is bound by reflection to Player's private interact mask. It may be null, and every
        /// user of it then falls back to -1.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, int> InteractMask = SafeAccess.FieldRef<Player, int>("m_interactMask");
    }
}
