using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CysaRa.Content {
    /// <summary>
    /// The title board of the yule tab: a wooden plank with iron bands and red ribbons, hung
    /// on two ropes, holding the yule title in the Norse font where it is installed.
    ///
    /// The textures are looked up by name among those already loaded, and what was found
    /// for each element, or that nothing was, is logged every time the board is made.
    /// </summary>
    internal static class YuleBoard {
        internal const float Wide = 300f;
        internal const float High = 74f;

        /// <summary>
        /// Makes the board under the given parent, in its layer. What it is drawn from is
        /// logged element by element, every run.
        /// </summary>
        internal static RectTransform Make(RectTransform parent) {
            GameObject board = new GameObject("YuleBoard", typeof(RectTransform));
            board.layer = parent.gameObject.layer;
            RectTransform root = (RectTransform)board.transform;
            root.SetParent(parent, false);
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            // The board hangs from its top edge, so the point where the parent places it is where
            // the ropes meet the plank's top.
            root.pivot = new Vector2(0.5f, 1f);
            root.sizeDelta = new Vector2(Wide, High);

            List<string> used = new List<string>();

            Texture panel = Pick(used, "woodwall", "wood_d", "wood", "plank");
            Texture hoop = Pick(used, "iron", "metal");
            // The ribbons have no texture of their own and are drawn in plain red.
            Texture longrib = null;

            Found = string.Join(", ", used.ToArray());

            Piece(root, "Rope", null, new Color(0.36f, 0.27f, 0.17f, 1f),
                  new Vector2(-(Wide * 0.36f), High * 0.5f + 16f), new Vector2(3f, 34f), 0f);
            Piece(root, "Rope", null, new Color(0.36f, 0.27f, 0.17f, 1f),
                  new Vector2(Wide * 0.36f, High * 0.5f + 16f), new Vector2(3f, 34f), 0f);
            // A found wood texture is tinted lighter; without one, a darker flat brown stands in
            // for the wood grain.
            Piece(root, "Wood", panel, panel != null
                    ? new Color(0.62f, 0.45f, 0.30f, 1f)
                    : new Color(0.33f, 0.22f, 0.13f, 1f),
                  Vector2.zero, new Vector2(Wide, High), 0f);
            Piece(root, "IronTop", hoop, new Color(0.38f, 0.38f, 0.40f, 1f),
                  new Vector2(0f, High * 0.5f - 4f), new Vector2(Wide, 7f), 0f);
            Piece(root, "IronBottom", hoop, new Color(0.38f, 0.38f, 0.40f, 1f),
                  new Vector2(0f, -(High * 0.5f - 4f)), new Vector2(Wide, 7f), 0f);
            // The two ribbons sit 120 units either side of the centre and lean in opposite
            // directions, 8 degrees each.
            foreach (float end in new[] { -1f, 1f }) {
                Piece(root, "Ribbon", longrib, new Color(0.62f, 0.07f, 0.06f, 1f),
                      new Vector2(end * (Wide * 0.5f - 30f), -18.5f),
                      new Vector2(9f, 46f), end * -8f);
            }

            GameObject word = new GameObject("Word", typeof(RectTransform)) { layer = board.layer };
            RectTransform wordRect = (RectTransform)word.transform;
            wordRect.SetParent(root, false);
            wordRect.anchorMin = Vector2.zero;
            wordRect.anchorMax = Vector2.one;
            // The title keeps 40 units clear at each end for the ribbons and 6 units at the top
            // and bottom for the iron bands.
            wordRect.offsetMin = new Vector2(40f, 6f);
            wordRect.offsetMax = new Vector2(-40f, -6f);
            TextMeshProUGUI text = word.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = Norse();
            if (font != null) {
                text.font = font;
            }

            text.text = Loc.T("yule_tab").ToUpperInvariant();
            text.fontSize = 42f;
            text.characterSpacing = 12f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(0.95f, 0.86f, 0.64f, 1f);
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            // Found is set before the font is chosen, so the font is added onto the end of the
            // list of textures.
            Found += font != null ? ", font " + font.name : ", no Norse font";

            Plugin.Log?.LogInfo("Yule title board made from: " + Found + ".");
            return root;
        }

        /// <summary>
        /// One image over its own transform. Only as much of the texture's width is shown
        /// as the piece's proportions ask for, so a narrow piece is not squeezed.
        /// </summary>
        private static void Piece(RectTransform parent, string name, Texture texture, Color colour,
                                 Vector2 at, Vector2 size, float turn) {
            GameObject go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            rect.localRotation = Quaternion.Euler(0f, 0f, turn);
            RawImage image = go.AddComponent<RawImage>();
            image.texture = texture;
            image.color = colour;
            image.raycastTarget = false;
            if (texture != null && texture.height > 0) {
                // The width shown is the piece's aspect ratio times the texture's. A 300 by 74
                // plank on a 512 square texture shows 1 of its width after clamping; a 3 by 34
                // rope shows about 0.09, so the grain is not squeezed.
                float coursed = size.x / Mathf.Max(1f, size.y) * texture.height
                                / Mathf.Max(1f, texture.width);
                // The shown share is kept between 0.05 and 1, so a very thin piece still samples a
                // sliver of the texture and a wide one never repeats it.
                image.uvRect = new Rect(0f, 0f, Mathf.Clamp(coursed, 0.05f, 1f), 1f);
            }
        }

        /// <summary>
        /// Looks for a texture whose name holds one of the words, earliest word first,
        /// among the ones that are already loaded on this install. Each element takes its
        /// own list, so one being missing lowers that element rather than the whole
        /// board, and every word failing gives the bare substitute for its own element.
        /// </summary>
        private static Texture Pick(List<string> used, params string[] words) {
            try {
                // Names holding any of the skipped words are never taken.
                Texture2D[] all = Resources.FindObjectsOfTypeAll<Texture2D>();
                // Words are tried in the order given, so an earlier word wins even when a later
                // word matches a texture found sooner in the list.
                foreach (string word in words) {
                    foreach (Texture2D candidate in all) {
                        if (candidate == null || string.IsNullOrEmpty(candidate.name)) {
                            continue;
                        }

                        string name = candidate.name.ToLowerInvariant();
                        // Textures under 64 pixels on a side are passed over.
                        if (name.Contains(word) && !Skip.Any(name.Contains)
                            && candidate.width >= 64 && candidate.height >= 64) {
                            used.Add(word + " " + candidate.name);
                            return candidate;
                        }
                    }
                }
            }
            catch (System.Exception ex) {
                Plugin.Log?.LogDebug("Yule board texture search: " + ex.Message);
            }

            // A failed search is logged under the first word, and the element is drawn in its
            // plain colour.
            used.Add(words[0] + " none");
            return null;
        }

        /// <summary>The Norse font the body text is set in, when it is installed.</summary>
        private static TMP_FontAsset Norse() {
            TMP_FontAsset bold = null;
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) {
                if (font == null || string.IsNullOrEmpty(font.name)) {
                    continue;
                }

                string name = font.name.ToLowerInvariant();
                // A name holding "norsebold" is returned at once; otherwise the first Norse font
                // seen is kept as the fallback.
                if (name.Contains("norsebold")) {
                    return font;
                }

                if (name.Contains("norse") && bold == null) {
                    bold = font;
                }
            }

            return bold;
        }

        internal static string Found = "";

        /// <summary>
        /// Parts of texture names that are never taken for the board.
        /// </summary>
        private static readonly string[] Skip = new[] {
                "glow", "_uw", "mp_", "midgard", "legend", "vault", "firework", "fire_",
                "icon", "cape", "_n", "normal", "mask", "bump"
            };
    }
}
