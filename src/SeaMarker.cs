/*
 * The visible and interactive half of a sea event marker, reading the kind, tier, end time and
 * survivor state that the marker keeps on its ZDO. Each client builds the look on its own in
 * Update once a nonzero kind can be read: a tilted karve wreck with planks, survivors with a
 * lantern, or a bobbing trading boat. Begin runs only on the client that spawned the marker and
 * sets down the loot crates. The owner destroys the marker after its end time, and the shared
 * Markers list lets SeaEvents find live markers while they exist.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>The marker's own half: the look, and on a survivors or trading marker what there is to do there.</summary>
    internal sealed class SeaMarker : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Cached in Awake; every ZDO read below first checks that this view is valid.
        /// </summary>
        private ZNetView _view;
        /// <summary>
        /// Makes sure Build runs only once per instance, since Update keeps running every frame.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Time.time of the next expiry check, so the check runs only every five seconds.
        /// </summary>
        private float _check;
        private GameObject _looks;
        private Collider _grab;
        /// <summary>
        /// Made on the first trade and reused after that.
        /// </summary>
        private Trader _stall;
        /// <summary>
        /// Makes sure each marker instance greets the local player only once.
        /// </summary>
        private bool _greeted;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            // Listed here so SeaEvents.Busy and ClearAll can find it, and OnDestroy takes it out
            // again.
            SeaEvents.Markers.Add(this);
        }

        /// <summary>
        /// Reads 0 while the view is invalid or no kind has been stored, and Update waits for a
        /// nonzero kind before it builds.
        /// </summary>
        private int Kind => _view != null && _view.IsValid() ? _view.GetZDO().GetInt("MP_lw_kind", 0) : 0;
        /// <summary>
        /// Clamped to 1..3, so a missing tier reads as 1; this also keeps names[tier] in Reward
        /// inside its four entries.
        /// </summary>
        private int Tier => _view != null && _view.IsValid() ? Mathf.Clamp(_view.GetZDO().GetInt("MP_lw_tier", 0), 1, 3) : 1;

        private void OnDestroy() => SeaEvents.Markers.Remove(this);

        /// <summary>The crates, once, when a wreck or survivors marker is set down.</summary>
        internal void Begin()
        {
            var kind = Kind;
            if (kind != SeaEvents.Wreck && kind != SeaEvents.Survivors) return;
            // The int Random.Range leaves out its upper bound, so a wreck gets 2 to 4 crates and
            // survivors get one.
            int count = kind == SeaEvents.Wreck ? UnityEngine.Random.Range(2, 5) : 1;
            // The seed is the hash of the ZDO's uid, so the contents are rolled from the marker's
            // id, while the crate positions and rotations come from UnityEngine.Random.
            var rnd = new System.Random(_view.GetZDO().m_uid.GetHashCode());
            for (int i = 0; i < count; i++)
            {
                var off = UnityEngine.Random.insideUnitCircle * 9f;
                // Each crate lands within 9 m of the marker, 0.5 m above it.
                var go = LivingWater.Spawn("CargoCrate", transform.position + new Vector3(off.x, 0.5f, off.y), UnityEngine.Random.rotation);
                var box = go != null ? go.GetComponent<Container>() : null;
                // Fill gets the tier and 3 + tier as its numbers, so tier 2 passes 2 and 5.
                if (box != null && box.GetInventory() != null) LivingWater.Fill(box.GetInventory(), Tier, 3 + Tier, rnd);
            }
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid()) return;
            // A client that has not yet read a kind keeps trying each frame until one appears.
            if (!_built && Kind != 0) { _built = true; Build(Kind); }
            if (Time.time < _check) return;
            // Only the owner destroys the marker, and a marker with no stored end time reads
            // float.MaxValue and never runs out.
            _check = Time.time + 5f;
            // Every marker goes once its time is served.
            if (_view.IsOwner() && ZNet.instance != null && ZNet.instance.GetTimeSeconds() > _view.GetZDO().GetFloat("MP_lw_until", float.MaxValue))
                ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>The trader and the fisher are the ones that sell.</summary>
        private bool Selling => Kind == SeaEvents.Trader || Kind == SeaEvents.Fisher;

        private void Build(int kind)
        {
            // The two trading boats get their own look.
            if (kind == SeaEvents.Trader || kind == SeaEvents.Fisher) { BuildBoat(kind); return; }
            // Swarm, raid, merchant and kraken markers stay bare with no look of their own.
            if (kind != SeaEvents.Wreck && kind != SeaEvents.Survivors) return;
            _looks = new GameObject("MP_SeaWreck");
            _looks.transform.SetParent(transform, false);
            // A karve's look, sunk low and tilted over, with its sail and mast hidden.
            var hull = new GameObject("hull");
            hull.transform.SetParent(_looks.transform, false);
            hull.transform.localPosition = new Vector3(0f, -0.9f, 0f);
            // Sunk 0.9 m and tilted 14 degrees on x and 38 on z.
            hull.transform.localRotation = Quaternion.Euler(14f, 0f, 38f);
            VehicleLooks.CopyLooks(LivingWater.Prefab("Karve"), hull.transform, 99f, null);
            // Sail and mast pieces are found by a case-blind search of the renderer names.
            foreach (var r in hull.GetComponentsInChildren<Renderer>())
                if (r.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    r.name.IndexOf("mast", StringComparison.OrdinalIgnoreCase) >= 0) r.enabled = false;
            // and planks scattered around it
            for (int i = 0; i < 5; i++)
            {
                var bit = new GameObject("plank");
                bit.transform.SetParent(_looks.transform, false);
                // Planks are spread 72 degrees apart starting at 15, and each lies a metre further
                // out than the last: the first at 15 degrees and 5 m, the fifth at 303 degrees and
                // 9 m.
                float a = i * 72f + 15f;
                bit.transform.localPosition = Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0.05f, 5f + i);
                bit.transform.localRotation = Quaternion.Euler(0f, a * 1.7f, 90f);
                VehicleLooks.CopyLooks(LivingWater.Prefab("wood_beam"), bit.transform, 99f, null);
            }
            if (SeaTime.BusierOn) SeaLife.Gulls(_looks.transform);

            if (kind == SeaEvents.Survivors)
            {
                var grab = new GameObject("survivors");
                grab.transform.SetParent(_looks.transform, false);
                grab.transform.localPosition = new Vector3(0f, 1f, 0f);
                // A solid box on the piece_nonsolid layer, whose proxy points back here so that
                // hover and use reach this marker.
                var box = grab.AddComponent<BoxCollider>();
                box.size = new Vector3(4f, 2.5f, 6f);
                box.isTrigger = false;
                // The layer is looked up by name at runtime.
                grab.layer = LayerMask.NameToLayer("piece_nonsolid");
                grab.AddComponent<SeaMarkerProxy>().Owner = this;
                _grab = box;
                // a lantern to mark the survivors
                var lamp = new GameObject("lantern");
                lamp.transform.SetParent(grab.transform, false);
                lamp.transform.localPosition = new Vector3(0.5f, 0.8f, 1f);
                var light = lamp.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 6f;
                light.intensity = 0.8f;
                light.color = new Color(1f, 0.72f, 0.4f);
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// A trading boat: a karve's look with a deckhouse to trade over and a lantern on it.
        /// </summary>
        private void BuildBoat(int kind)
        {
            _looks = new GameObject("MP_SeaTraderBoat");
            _looks.transform.SetParent(transform, false);
            var hull = new GameObject("hull");
            hull.transform.SetParent(_looks.transform, false);
            hull.transform.localPosition = new Vector3(0f, -0.35f, 0f);
            VehicleLooks.CopyLooks(LivingWater.Prefab("Karve"), hull.transform, 99f, null);
            // and the deckhouse they sell over
            var house = new GameObject("deck");
            house.transform.SetParent(_looks.transform, false);
            house.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            var box = house.AddComponent<BoxCollider>();
            box.size = new Vector3(3.5f, 2.5f, 9f);
            box.isTrigger = false;
            house.layer = LayerMask.NameToLayer("piece_nonsolid");
            house.AddComponent<SeaMarkerProxy>().Owner = this;
            _grab = box;
            var lamp = new GameObject("lantern");
            lamp.transform.SetParent(house.transform, false);
            lamp.transform.localPosition = new Vector3(0f, 1.6f, 3.2f);
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 7f;
            light.intensity = 0.7f;
            light.color = new Color(1f, 0.75f, 0.45f);
            light.shadows = LightShadows.None;
            // Gulls circle the fisher only, and only when the busier sea is on.
            if (SeaTime.BusierOn && kind == SeaEvents.Fisher) SeaLife.Gulls(_looks.transform);
        }

        private void LateUpdate()
        {
            // Only trading boats bob, so a wreck stays still where Build set it.
            if (_looks == null || !Selling) return;
            // A gentle bob and roll on the water, with no rigidbody behind it.
            float t = Time.time;
            // The boat rises and falls 0.18 m and rolls by up to 1.5 and 2.5 degrees, with the
            // sines running at different speeds so the motion does not loop in step.
            _looks.transform.localPosition = new Vector3(0f, Mathf.Sin(t * 0.8f) * 0.18f, 0f);
            _looks.transform.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.6f) * 1.5f, 0f, Mathf.Sin(t * 0.7f + 1f) * 2.5f);
            var me = Player.m_localPlayer;
            if (me == null) return;
            // The same distance governs the greeting at 30 m and the stall following the player at
            // 18 m.
            float dist = Vector3.Distance(me.transform.position, transform.position);
            if (!_greeted && dist < 30f && Chat.instance != null)
            {
                _greeted = true;
                Chat.instance.SetNpcText(_looks, Vector3.up * 4.5f, 40f, 6f, "", Loc.T(Kind == SeaEvents.Fisher ? "sea_fisher_hi" : "sea_trader_hi"), false);
            }
            // keep the stall by him while the store is open
            if (_stall != null && StoreGui.IsVisible() && dist < 18f) _stall.transform.position = me.transform.position;
        }

        /// <summary>
        /// Opens the store on a stall made for this boat once, kept where the player stands.
        /// </summary>
        private bool Trade(Player player)
        {
            // With the busier sea off or no store screen, the player is told so and nothing opens.
            if (!SeaTime.BusierOn || StoreGui.instance == null) { player.Message(MessageHud.MessageType.Center, Loc.T("lw_off")); return false; }
            if (_stall == null) _stall = SeaLife.Stall(transform, Kind == SeaEvents.Fisher, Tier);
            // The stall is put on the player before the store shows, and LateUpdate keeps it there
            // while the store stays open nearby.
            _stall.transform.position = player.transform.position;
            StoreGui.instance.Show(_stall);
            if (Chat.instance != null && _looks != null) Chat.instance.SetNpcText(_looks, Vector3.up * 4.5f, 40f, 5f, "", Loc.T(Kind == SeaEvents.Fisher ? "sea_fisher_deal" : "sea_trader_deal"), false);
            return true;
        }

        /// <summary>
        /// Survivors count as saved once the ZDO's state string reads "saved", so every client sees
        /// the same answer.
        /// </summary>
        private bool Saved => _view != null && _view.IsValid() && _view.GetZDO().GetString("MP_lw_state", "") == "saved";

        // Hoverable / Interactable. A tap trades with a seller or pulls the survivors up.
        public string GetHoverText() => Selling
            ? Localization.instance.Localize(Loc.T(Kind == SeaEvents.Fisher ? "sea_fisher_hover" : "sea_trader_hover") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("sea_trade"))
            : Kind != SeaEvents.Survivors ? "" : Saved ? Loc.T("lw_survivors_gone") : Localization.instance.Localize(Loc.T("lw_survivors_hover") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("lw_survivors_pull"));
        /// <summary>
        /// Every kind that does not sell gets the survivors' name, though a wreck shows empty hover
        /// text.
        /// </summary>
        public string GetHoverName() => Selling ? Loc.T(Kind == SeaEvents.Fisher ? "sea_fisher_name" : "sea_trader_name") : Loc.T("lw_survivors_name");
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            // Only a tap by the local player trades, never a hold.
            if (!hold && player != null && player == Player.m_localPlayer && Selling) return Trade(player);
            // Survivors can be pulled up only once, by a tap from the local player.
            if (hold || player == null || player != Player.m_localPlayer || Kind != SeaEvents.Survivors || Saved) return false;
            // Ownership is taken before the state is written, and the state is set before the
            // reward so a second tap reads Saved.
            if (!_view.IsOwner()) _view.ClaimOwnership();
            _view.GetZDO().Set("MP_lw_state", "saved");
            Reward(player);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void Reward(Player player)
        {
            // Coins come to 40 times the tier plus 0 to 29, so tier 2 pays 80 to 109.
            int tier = Tier;
            // Coins and a gem, both by tier.
            Give(player, ObjectDB.instance.GetItemPrefab("Coins"), 40 * tier + UnityEngine.Random.Range(0, 30));
            // The gem is picked by tier, and the empty first entry is never reached because the
            // tier is at least 1.
            var names = new[] { "", "Amber", "AmberPearl", "Ruby" };
            Give(player, ObjectDB.instance.GetItemPrefab(names[tier]), 1);
            player.Message(MessageHud.MessageType.Center, Loc.T("lw_survivors_thanks"));
            // and some sailing skill, when that skill is active
            if (player.GetSkills() != null && MidgardSkills.SailingActive)
                player.RaiseSkill(MidgardSkills.Sailing, 5f);
        }

        private static void Give(Player player, GameObject prefab, int amount)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var inventory = player.GetInventory();
            // Nothing is given when the prefab has no ItemDrop, the player has no inventory, or
            // the amount is zero or less.
            if (drop == null || inventory == null || amount <= 0) return;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // One stack is given, capped at the item's max stack size.
            item.m_stack = Mathf.Min(amount, item.m_shared.m_maxStackSize);
            item.m_worldLevel = (byte)Game.m_worldLevel;
            // What the inventory will not take is dropped 1 m above the player.
            if (!inventory.AddItem(item) && item.m_stack > 0) ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
        }
    }
}
