using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

[HarmonyPatch]
internal static class ItemMagnet {
    internal static Synced<float>? Radius;
    internal static ConfigEntry<BepInEx.Configuration.KeyboardShortcut>? Key;
    internal static PlayerOption<bool>? OnlyCarried;

    /// <summary>
    /// Clamped to 0..40 metres; zero or no setting turns the magnet off entirely.
    /// </summary>
    private static float RadiusNow => Radius == null ? 0 : Mathf.Clamp(Radius.Value, 0, 40);

    private const float Speed = 7f;   // metres a second towards you
    private const float Every = 0.25f;  // how often the area is scanned

    private static readonly Collider[] Hits = new Collider[256];
    private static readonly List<ItemDrop> Pulled = new();
    private static readonly List<Rigidbody> Bodies = new();

    private static readonly AccessTools.FieldRef<bool> AutoPickupOn = SafeAccess.StaticFieldRef<bool>(typeof(Player), "m_enableAutoPickup");

    /// <summary>
    /// Looked up once and cached; -1 marks it as not yet fetched.
    /// </summary>
    private static int Mask => _mask == -1 ? (_mask = LayerMask.GetMask("item")) : _mask;
    private static int _mask = -1;

    private static float _scanAt;
    private static bool _off, _failed;

    [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyPostfix]
    private static void Pull(Player __instance) {
        // Only the local player pulls; other players' updates are ignored.
        if (__instance != Player.m_localPlayer || RadiusNow <= 0) return;

        try {
            if (Key != null && Key.Value.MainKey != KeyCode.None
                && !Ui.Busy() && Shortcuts.Down(Key.Value)) {
                _off = !_off;
                Pulled.Clear();
                Bodies.Clear();
                __instance.Message(MessageHud.MessageType.TopLeft, Loc.T(_off ? "magnet_off" : "magnet_on"));
            }

            // Turned off, dead, teleporting or with auto pickup disabled, the marked items are
            // dropped so nothing keeps moving.
            if (_off || __instance.IsDead() || __instance.IsTeleporting()
                      || (AutoPickupOn != null && !AutoPickupOn())) {
                Pulled.Clear();
                Bodies.Clear();
                return;
            }

            // Scanning happens at most every 0.25 s, while moving happens every frame.
            if (Time.time >= _scanAt) {
                _scanAt = Time.time + Every;
                Scan(__instance);
            }

            Move(__instance, Time.deltaTime);
        } catch (System.Exception ex) {
            Pulled.Clear();
            Bodies.Clear();
            // Logs only the first failure; later ones are swallowed quietly but still clear the
            // lists.
            if (!_failed) {
                _failed = true;
                Plugin.Log.LogError("The item magnet tripped up. The game carries on, and this is only logged once. " + ex);
            }
        }
    }

    // Looks for things lying about near the player that they could have
    // picked up anyway, and marks them to be moved. The list is rebuilt
    // on every scan.
    private static void Scan(Player player) {
        Pulled.Clear();
        Bodies.Clear();

        Vector3 mid = player.transform.position + Vector3.up;
        float range = RadiusNow;
        // Below or at the game's own pickup range there is nothing to pull, since everything in
        // reach is already taken.
        if (range <= player.m_autoPickupRange) return;

        Inventory inv = player.GetInventory();
        bool carriedOnly = OnlyCarried != null && OnlyCarried.Value;

        // Reuses one buffer of 256; with more colliders in range, only those written into it are
        // considered.
        int n = Physics.OverlapSphereNonAlloc(mid, range, Hits, Mask);
        for (int i = 0; i < n; i++) {
            Rigidbody body = Hits[i].attachedRigidbody;
            ItemDrop item = body != null ? body.GetComponent<ItemDrop>() : null;
            // Several colliders can share one body, so the same item may turn up more than once in
            // a scan.
            if (item == null || Pulled.Contains(item)) continue;
            if (!item.m_autoPickup || item.IsPiece()) continue;     // not things on their way to be built
            if (item.m_itemData?.m_shared == null) continue;

            ZNetView view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;          // someone else's problem
            if (player.HaveUniqueKey(item.m_itemData.m_shared.m_name)) continue;    // already have it, won't pick it
            if (item.InTar()) continue;                             // bound up in tar

            float distance = Vector3.Distance(item.transform.position, mid);
            if (distance <= player.m_autoPickupRange) continue;     // already being picked up
            if (SomeoneCloser(player, item.transform.position, distance)) continue;

            if (carriedOnly && !inv.ContainsItemByName(item.m_itemData.m_shared.m_name)) continue;
            if (!inv.CanAddItem(item.m_itemData, -1)) continue;
            // Counts the item's own weight on top of what is carried; anything that would go past
            // the limit is left lying.
            if (item.m_itemData.GetWeight(-1) + inv.GetTotalWeight() > player.GetMaxCarryWeight())
                continue;                                           // over-encumbered, it wouldn't be taken

            Pulled.Add(item);
            Bodies.Add(body);
        }
    }

    // Moves each marked thing a step towards the player every frame and
    // stops its body's velocity. Once it is within the pickup range it is
    // let go and the game picks it up. We only have control of it while it
    // is outside the pickup range.
    private static void Move(Player player, float dt) {
        if (Pulled.Count == 0) return;

        Vector3 hand = player.transform.position + Vector3.up;
        // Walks backwards so RemoveAt keeps later indices valid; Pulled and Bodies must stay the
        // same length and in the same order.
        for (int i = Pulled.Count - 1; i >= 0; i--) {
            ItemDrop item = Pulled[i];
            if (item == null) { Pulled.RemoveAt(i); Bodies.RemoveAt(i); continue; }
            // Without pickup rights the item is not moved this frame; ownership is requested and
            // it stays marked, so it moves once ownership arrives or the next scan drops it.
            if (!item.CanPickup(true)) { item.RequestOwn(); continue; }

            Vector3 to = hand - item.transform.position;
            float left = to.magnitude;
            if (left <= player.m_autoPickupRange) { Pulled.RemoveAt(i); Bodies.RemoveAt(i); continue; } // close enough now

            // The step is capped at the distance left, so a long frame never carries the item past
            // the hand. At 7 m/s and 60 fps one step is about 0.12 m.
            Vector3 step = to / left * Mathf.Min(Speed * dt, left);
            item.transform.position += step;

            // Keep gravity out of it, or what goes around comes around
            Rigidbody body = Bodies[i];
            if (body != null) body.linearVelocity = Vector3.zero;
        }
    }

    // Someone else nearer, and it is them who picks it up, not us.
    private static bool SomeoneCloser(Player me, Vector3 at, float mine) {
        foreach (Player other in Player.GetAllPlayers()) {
            if (other == null || other == me || other.IsDead()) continue;
            if (Vector3.Distance(other.transform.position + Vector3.up, at) < mine) return true;
        }
        return false;
    }
}
