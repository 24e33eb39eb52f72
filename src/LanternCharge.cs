using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content {

    /// <summary>
    /// The ring's reserve, how much of it is left and the bar that shows it.
    /// Spent by the ring's powers and refilled through `Fill`; it changes
    /// nothing about the colour one wears.
    /// </summary>
    [HarmonyPatch]
    internal static class LanternCharge {
        internal const string ChargeKey = "mp_lr_charge";

        // Most a ring carries, set on the server and synced; the bar is drawn against it.
        internal static Synced<float> Most;
        /// <summary>
        /// The synced value is held between 10 and 1000; without a sync it is 200.
        /// </summary>
        internal static float Full => Most == null ? FullDefault : Mathf.Clamp(Most.Value, 10f, MostCeiling);

        private const float FullDefault = 200f;
        private const float MostCeiling = 1000f;

        // Each level of the ring raises its top by this share of `Full`.
        internal const float PerLevel = 0.1f;
        /// <summary>
        /// Level 1 or lower gives `Full`; with a top of 200, level 3 gives 200 * 1.2 = 240.
        /// </summary>
        internal static float FullAt(int level) { return Full * (1f + PerLevel * (Mathf.Max(1, level) - 1)); }
        internal static float FullOf(ItemDrop.ItemData item) { return item == null ? Full : FullAt(LanternGrowth.LevelOf(item)); }
        // Growing the ring keeps its share of the reserve: a share against a larger
        // top is a larger charge.
        internal static void Grew(ItemDrop.ItemData ring, int before, int after) {
            if (ring == null || after <= before) return;
            float v = Of(ring);
            // Saved at once. With a top of 200, 100 at level 1 becomes 100 * 220 / 200 = 110 at
            // level 2.
            Set(ring, v * FullAt(after) / FullAt(before), true);
        }

        private static ItemDrop.ItemData _item;
        private static Player _player;
        private static float _value = -1f;
        private static int _shownWhole = -1;
        private static float _shownShare = -1f;
        private static float _savedAt;
        private static float _flashUntil;
        private static float _saidEmptyAt;
        private static GameObject _bar;
        private static RectTransform _barRect, _fill;
        private static UnityEngine.UI.Image _fillImage;
        private static UnityEngine.UI.Text _word;
        private static bool _failed;
        private static float _wordAt;

        // The charge saved on the item itself, or -1 when it holds none.
        private static float Stored(ItemDrop.ItemData item) {
            string s;
            float v;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(ChargeKey, out s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : -1f;
        }

        // The working value of the reserve. It is read once per local player, first
        // from the player's profile, then from the worn ring, and a ring with
        // nothing saved starts full; after that the value kept here is used.
        private static float Pool(ItemDrop.ItemData item) {
            // A different local player must not be valued by what the last one spent.
            Player now = Player.m_localPlayer;
            // Switching player also forgets the item, so a save cannot write to the old player's
            // ring.
            if (now != _player) { _player = now; _item = null; _value = -1f; }

            if (_value >= 0f) return _value;

            // The profile copy wins over the ring's, so the reserve follows the player rather than
            // the ring.
            if (now != null && now.m_customData != null && now.m_customData.TryGetValue(ChargeKey, out string cached)
                && float.TryParse(cached, NumberStyles.Float, CultureInfo.InvariantCulture, out float global)) {
                // A negative saved value reads as empty rather than as "not read yet".
                _value = Mathf.Max(0f, global);
                return _value;
            }

            ItemDrop.ItemData keeper = LanternRing.WornRing(now) ?? item;
            float stored = Stored(keeper);
            // Read from the worn ring when there is one, not from the item asked about.
            _value = stored >= 0f ? stored : FullOf(keeper);
            return _value;
        }

        internal static float Of(ItemDrop.ItemData item) {
            // One shared reserve is reported for any ring, capped at that ring's own top.
            return item == null ? 0f : Mathf.Clamp(Pool(item), 0f, FullOf(item));
        }

        // What the worn ring has left at this moment.
        internal static float Now(Player player) { return Of(LanternRing.WornRing(player)); }

        // Whether the worn ring holds at least this much, asked before anything is paid.
        internal static bool Has(Player player, float cost)
        {
            ItemDrop.ItemData ring = LanternRing.WornRing(player);
            return ring != null && Of(ring) >= cost && Of(ring) > 0f;
        }
        
        // Returns false when no ring is worn, it is empty, or it holds less than the cost.
        internal static bool Spend(Player player, float cost, bool flight = false) {
            ItemDrop.ItemData ring = LanternRing.WornRing(player);
            if (ring == null) return false;
            float now = Of(ring);
            if (now <= 0f || now < cost) return false;
            // Saves at most once a second while spending, but always when the ring runs dry.
            Set(ring, now - Mathf.Max(0f, cost), Time.time - _savedAt > 1f || now - cost <= 0f);
            LanternGrowth.Spent(player, ring, Mathf.Max(0f, cost), flight);
            return true;
        }

        // Put back into a ring up to its top; a ring already above its top keeps
        // what it has.
        internal static void Fill(ItemDrop.ItemData ring, float amount) {
            if (ring == null) return;
            float now = Pool(ring);
            // The outer Max keeps a reserve above the top from being cut down by a refill.
            Set(ring, Mathf.Max(now, Mathf.Min(FullOf(ring), Of(ring) + Mathf.Max(0f, amount))), true);
        }

        // The value a ring's charge may be written at: never below zero, and never
        // above the larger of its top and what it already held.
        internal static float Kept(float had, float value, float full) {
            // A value above the top is allowed only down to what was already held, so a shrunken
            // top never takes charge away.
            return Mathf.Clamp(value, 0f, Mathf.Max(full, had));
        }

        private static void Set(ItemDrop.ItemData ring, float value, bool save) {
            // Read before `_item` is replaced, so a first call still loads the stored value.
            float had = Pool(ring);
            _item = ring;
            _value = Kept(had, value, FullOf(ring));
            if (save) Save();
        }

        // Written to the player profile and to the ring item.
        internal static void Save() {
            // Nothing has been read yet, so nothing is written over the saved value.
            if (_value < 0f) return;
            string s = _value.ToString("0.##", CultureInfo.InvariantCulture);

            Player player = Player.m_localPlayer;
            // Only the player whose reserve this is; a newly joined player is left alone until it
            // is read.
            if (player != null && player == _player && player.m_customData != null) {
                player.m_customData[ChargeKey] = s;
            }

            if (_item != null) {
                if (_item.m_customData == null) _item.m_customData = new Dictionary<string, string>();
                _item.m_customData[ChargeKey] = s;
            }
            _savedAt = Time.time;
        }

        // Flashes the bar red and, no more than once every few seconds, tells the
        // player the ring is empty.
        internal static void Flash() {
            _flashUntil = Time.time + 0.4f;
            Player player = Player.m_localPlayer;
            // The bar flashes on every call; the message waits six seconds between repeats.
            if (player != null && Time.time - _saidEmptyAt > 6f) {
                _saidEmptyAt = Time.time;
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lantern_ring_empty"), 0, null);
            }
        }

        // Saved before every character save, so leaving never loses what was spent.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
        private static void SaveFirst() { Save(); }

        // Shows the worn ring's charge just above the stamina bar, and hides it
        // when no ring is worn or the Hud is hidden.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Hud), "Update")]
        private static void Draw(Hud __instance) {
            try {
                Player me = Player.m_localPlayer;
                ItemDrop.ItemData ring = LanternRing.On && me != null && !me.IsDead()
                    ? LanternRing.WornRing(me) : null;

                if (ring == null || __instance == null || __instance.m_rootObject == null
                    || !__instance.m_rootObject.activeInHierarchy) {
                    if (_bar != null && _bar.activeSelf) _bar.SetActive(false);
                    return;
                }

                if (_bar == null) {
                    Make(__instance);
                    // If building failed the bar is tried again on the next frame.
                    if (_bar == null) return;
                }
                if (!_bar.activeSelf) _bar.SetActive(true);

                // Kept just above the stamina bar.
                RectTransform stam = __instance.m_staminaBar2Root;
                if (stam != null) {
                    // 52 units along the stamina bar's up direction, scaled with it, so it follows
                    // a moved or scaled Hud.
                    Vector3 goal = stam.position + stam.up * (52f * stam.lossyScale.y);
                    if ((_barRect.position - goal).sqrMagnitude > 0.0001f) _barRect.position = goal;
                }

                float v = Of(ring);
                float share = Mathf.Clamp01(v / FullOf(ring));
                // Anchors are touched only on a visible change, so the layout is not dirtied every
                // frame.
                if (Mathf.Abs(share - _shownShare) > 0.0005f) {
                    _shownShare = share;
                    _fill.anchorMax = new Vector2(share, 1f);
                }

                Color c = LanternRing.Tone(LanternRing.ColourOf(ring));
                // Red for half of each 1/8 second while the flash lasts, which makes it blink.
                if (Time.time < _flashUntil && Mathf.Repeat(Time.time * 8f, 1f) < 0.5f) {
                    c = new Color(1f, 0.3f, 0.2f, 1f);
                }
                c.a = 0.95f;
                _fillImage.color = c;

                int whole = Mathf.FloorToInt(v);
                // The label is also rewritten every two seconds, picking up a change of language.
                if (_word != null && (whole != _shownWhole || Time.time >= _wordAt)) {
                    _shownWhole = whole;
                    _wordAt = Time.time + 2f;
                    _word.text = Loc.T("lantern_ring_charge_label",
                        whole.ToString(CultureInfo.InvariantCulture));
                }
            } catch (System.Exception ex) {
                if (!_failed) {
                    _failed = true;
                    Plugin.Log.LogWarning("The Lantern Ring charge bar tripped up and stays hidden. " +
                        "This is only logged once. " + ex.Message);
                }
                // From then on the bar is hidden again on every frame that throws.
                if (_bar != null) _bar.SetActive(false);
            }
        }

        private static void Make(Hud hud) {
            // Reset so the first frame after building always writes the fill and label.
            _shownWhole = -1;
            _shownShare = -1f;

            _bar = new GameObject("CysaRaRingCharge", typeof(RectTransform));
            _barRect = (RectTransform)_bar.transform;
            _barRect.SetParent(hud.m_rootObject.transform, false);
            _barRect.anchorMin = new Vector2(0.5f, 0f);
            _barRect.anchorMax = new Vector2(0.5f, 0f);
            _barRect.pivot = new Vector2(0.5f, 0.5f);
            _barRect.sizeDelta = new Vector2(180f, 10f);
            _barRect.anchoredPosition = new Vector2(0f, 190f);
            PanelScale.Attach(_barRect, Vector2.zero);

            UnityEngine.UI.Image bg = _bar.AddComponent<UnityEngine.UI.Image>();
            bg.color = new Color(0f, 0f, 0f, 0.6f);
            bg.raycastTarget = false;

            GameObject fillObj = new GameObject("Fill", typeof(RectTransform));
            _fill = (RectTransform)fillObj.transform;
            _fill.SetParent(_barRect, false);
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = Vector2.one;
            _fill.offsetMin = new Vector2(2f, 2f);
            _fill.offsetMax = new Vector2(-2f, -2f);
            _fillImage = fillObj.AddComponent<UnityEngine.UI.Image>();
            _fillImage.color = LanternLooks.Green;
            _fillImage.raycastTarget = false;

            // The label to the left of the bar.
            var gui = Jotunn.Managers.GUIManager.Instance;
            if (gui != null) {
                GameObject t = gui.CreateText(Loc.T("lantern_ring_charge_label", "0"), _barRect,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(-34f, 0f),
                    gui.AveriaSerif, 14, gui.ValheimBeige, true, Color.black, 60f, 20f, false);
                _word = t != null ? t.GetComponent<UnityEngine.UI.Text>() : null;
                if (_word != null) {
                    _word.alignment = TextAnchor.MiddleRight;
                    _word.raycastTarget = false;
                }
            }
        }
    }
}
