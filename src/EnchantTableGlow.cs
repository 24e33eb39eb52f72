using System;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Dresses a built enchanting table. It gives the table a rune blue glow, lays a chalk rune circle with candles and
    ///     ingredient stands, and raises ambient runes above it. Every part is a child of the table, so it goes when the
    ///     table goes.
    /// </summary>
    internal sealed class EnchantTableGlow : MonoBehaviour
    {
        /// <summary>
        ///     Height above the table at which the ambient runes sit.
        /// </summary>
        private const float Lift = 1.1f;

        /// <summary>
        ///     The one ambient rune instance this component owns. Start does not raise a second while it exists.
        /// </summary>
        private GameObject _live;

        /// <summary>The radius of the rune circle and of the ring the candles and stands sit on, in metres.</summary>
        private const float Reach = 1.6f;

        private static bool _toldDress;

        private static bool _toldTint;

        private GameObject _dress;

        /// <summary>
        ///     Tints and furnishes a built table once, then raises the ambient runes. Nothing happens on a dedicated server.
        ///     The dress is built before the effect and apart from it, so an effect that fails leaves the rest of the
        ///     table standing.
        /// </summary>
        private void Start()
        {
            // _live guards against a second instance of the ambient runes. A dedicated server
            // never reaches Tint or Dress, so no dress is built there.
            if (_live != null || ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            // Tint and Dress run outside the try below, so a failing ambient-rune prefab cannot
            // undo the glow or the chalk circle.
            Tint(gameObject);
            Dress();
            try
            {
                // A null prefab leaves the table with its glow and dress but no runes, and nothing
                // is logged.
                var prefab = EnchantEffects.Ambient();
                if (prefab == null)
                {
                    return;
                }

                _live = Instantiate(prefab, transform);
                _live.name = "MP_EnchantRunes";
                // Local values are reset after Instantiate so the runes sit Lift above the table's
                // pivot whatever transform the prefab carries.
                _live.transform.localPosition = Vector3.up * Lift;
                _live.transform.localRotation = Quaternion.identity;
                _live.transform.localScale = Vector3.one;
                _live.SetActive(true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    "The enchanting table could not raise its ambient runes, so it stands plain: " + ex.Message);
            }
        }

        /// <summary>
        /// Both children are destroyed here as well as going with the table, and each field is
        /// cleared.
        /// </summary>
        private void OnDestroy()
        {
            if (_live != null)
            {
                Destroy(_live);
                _live = null;
            }

            if (_dress != null)
            {
                Destroy(_dress);
                _dress = null;
            }
        }

        /// <summary>
        ///     Gives the piece its blue glow through <c>MaterialMan</c>. The highlight patch below also calls it after
        ///     WearNTear resets its highlight.
        /// </summary>
        internal static void Tint(GameObject table)
        {
            if (table == null || MaterialMan.instance == null)
            {
                return;
            }

            try
            {
                MaterialMan.instance.SetValue(table, GlowId, RuneBlue);
            }
            catch (Exception ex)
            {
                // _toldTint is static, so across all tables only the first failure is logged. The
                // patch retries Tint on every highlight reset, and without this flag the log would
                // fill.
                if (!_toldTint)
                {
                    _toldTint = true;
                    Plugin.Log.LogWarning(
                        "The enchanting table could not take its rune blue glow, so it keeps the plain wood look: "
                        + ex.Message);
                }
            }
        }

        /// <summary>
        ///     The furnishing the player sees: a rune circle and star, four candles and two ingredient stands, all under
        ///     the table's own child. It is best-effort piece by piece, so a source that does not resolve leaves only that
        ///     piece out. On low-spec settings only the line work is laid.
        /// </summary>
        private void Dress()
        {
            // _dress is kept when a later step throws, so a Dress that failed partway is not laid
            // a second time.
            if (_dress != null)
            {
                return;
            }

            try
            {
                _dress = new GameObject("MP_EnchantDress");
                _dress.transform.SetParent(transform, false);
                _dress.transform.localPosition = Vector3.zero;
                _dress.transform.localRotation = Quaternion.identity;

                var sprites = Shader.Find("Sprites/Default");
                // Without the sprite shader the circle and star are skipped, but the candles and
                // stands can still be placed.
                if (sprites != null)
                {
                    Circle(sprites, Reach, 64);
                    EnchantDisplay.Star(Line(sprites, "MP_EnchantStar"), 1.45f, 0.72f);
                }

                // Line work is laid before this check, so low-spec settings and a missing
                // ZNetScene still keep the circle and star.
                if (LowSpec.Lighter || ZNetScene.instance == null)
                {
                    return;
                }

                var candle = ZNetScene.instance.GetPrefab("Candle_resin");
                // The candles go at 45, 135, 225 and 315 degrees, and the stands go at 0 and 180.
                for (var i = 0; i < 4; i++)
                {
                    Place(candle, 45f + i * 90f); // between the ingredient stands
                }

                // The stands show the attach object that an item stand would display for this
                // item. Without ObjectDB or the item, no stands are placed.
                var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Thunderstone") : null;
                var attach = item != null ? ItemStand.GetAttachPrefab(item) : null;
                if (attach != null)
                {
                    Place(ItemStand.GetAttachGameObject(attach), 0f);
                    Place(ItemStand.GetAttachGameObject(attach), 180f);
                }
            }
            catch (Exception ex)
            {
                // Like _toldTint, this static flag limits the warning to one per session.
                if (!_toldDress)
                {
                    _toldDress = true;
                    Plugin.Log.LogWarning(
                        "The enchanting table could not lay out its rune circle and candles, so it stands without them: "
                        + ex.Message);
                }
            }
        }

        /// <summary>
        ///     One stand or candle, set on a ring of <see cref="Reach" /> at <paramref name="degrees" />.
        /// </summary>
        private void Place(GameObject source, float degrees)
        {
            if (source == null)
            {
                return;
            }

            // Zero degrees lies on local +X and angles turn toward +Z. At 45 degrees a piece sits
            // about (1.13, 0, 1.13) from the centre.
            var angle = degrees * Mathf.Deg2Rad;
            var copy = EnchantDisplay.Copy(source, _dress.transform);
            if (copy != null)
            {
                copy.transform.localPosition = new Vector3(
                    Mathf.Cos(angle) * Reach,
                    0f,
                    Mathf.Sin(angle) * Reach);
            }
        }

        private LineRenderer Line(Shader shader, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_dress.transform, false);
            // The y offset lifts the lines so they are not lost in the table's base.
            go.transform.localPosition = Vector3.up * 0.04f; // laid just clear above the ground
            var line = go.AddComponent<LineRenderer>();
            // Local space keeps the lines with the table when it moves or rotates.
            line.useWorldSpace = false;
            // With loop on, the last point joins the first, so the circle needs no repeated
            // closing point.
            line.loop = true;
            line.material = new Material(shader);
            line.startWidth = 0.03f;
            line.endWidth = 0.03f;
            line.startColor = Chalk;
            line.endColor = Chalk;
            return line;
        }

        private void Circle(Shader shader, float radius, int points)
        {
            var line = Line(shader, "MP_EnchantCircle");
            line.positionCount = points;
            for (var i = 0; i < points; i++)
            {
                // With 64 points the step is about 5.6 degrees, and i never reaches points, so the
                // closing point is not doubled.
                var angle = i * Mathf.PI * 2f / points;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
        }

        // The emission colour of the table's glow, and the colour of the chalked rune lines.
        private static readonly int GlowId = Shader.PropertyToID("_EmissionColor");
        private static readonly Color RuneBlue = new Color(0.07f, 0.17f, 0.46f, 1f);
        private static readonly Color Chalk = new Color(0.62f, 0.48f, 1f, 0.55f);
    }

    /// <summary>
    ///     Puts the enchanting table's glow back on after WearNTear resets a piece's highlight.
    /// </summary>
    [HarmonyPatch]
    internal static class EnchantTableTint
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(WearNTear), "ResetHighlight")]
        private static void GlowAgain(WearNTear __instance)
        {
            // Only tables that carry EnchantTableGlow are tinted again. Every other piece keeps
            // its highlight reset untouched.
            if (__instance != null && __instance.GetComponent<EnchantTableGlow>() != null)
            {
                EnchantTableGlow.Tint(__instance.gameObject);
            }
        }
    }
}
