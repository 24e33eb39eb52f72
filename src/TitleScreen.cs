using System;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace CysaRa.Content
{
    /// <summary>
    /// The game's own title screen, dressed in a still picture. Outside Yule a short looping film
    /// plays over it. From the 1st of December to the 6th of January a Yule picture and scene are
    /// used instead. The menu's logo and its button list are moved onto the picture.
    /// </summary>
    internal static class TitleScreen
    {
        internal const string Prefix = "CysaRa.Backdrops.";

        /// <summary>
        /// Lets a test judge the Yule look on any day it likes. Nothing sets it in a normal run,
        /// bar the MP_YULE_DATE environment variable.
        /// </summary>
        internal static DateTime? ForcedDate;
        private static bool _envRead;

        /// <summary>
        /// Whether there should be a title screen at all: always when the themed title screen is
        /// switched on, otherwise only while the Yule dressing is in season.
        /// </summary>
        internal static bool Wanted
        {
            get
            {
                if (Plugin.ThemedTitleScreen != null && Plugin.ThemedTitleScreen.Value) { return true; }
                return YuleNow;
            }
        }

        internal static DateTime Today
        {
            get
            {
                if (ForcedDate.HasValue) { return ForcedDate.Value; }
                // The environment is read once per run; after that only ForcedDate or the clock is
                // used, so changing MP_YULE_DATE mid run has no effect.
                if (!_envRead)
                {
                    _envRead = true;
                    string raw = Environment.GetEnvironmentVariable("MP_YULE_DATE");
                    DateTime day;
                    // Only an exact yyyy-MM-dd date is taken; anything else falls back to the real
                    // clock.
                    if (!string.IsNullOrEmpty(raw) &&
                        DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                    {
                        ForcedDate = day;
                        return day;
                    }
                }
                return DateTime.Now;
            }
        }

        /// <summary>
        /// The Yule dressing is worn from the 1st of December to the 6th of January, and not in
        /// any other month at all. A test date can stand in for the real clock through ForcedDate
        /// and MP_YULE_DATE.
        /// </summary>
        internal static bool YuleWindow(DateTime day)
        {
            // Every December day counts, since the day of the month is never below one.
            if (day.Month == 12) { return day.Day >= 1; }
            return day.Month == 1 && day.Day <= 6;
        }

        /// <summary>The same judgement, taken of today, when the Yule title screen is switched on.</summary>
        internal static bool YuleNow
        {
            get
            {
                if (Plugin.YuleTitleScreen == null || !Plugin.YuleTitleScreen.Value) { return false; }
                return YuleWindow(Today);
            }
        }

        /// <summary>
        /// Takes down whatever screen stands and puts a fresh one up in its place.
        /// </summary>
        internal static void Rebuild(FejdStartup menu)
        {
            // Rebuild may run while the menu is already up; without a menu there is nothing to
            // hang a screen on.
            if (menu == null || menu.m_mainMenu == null) { return; }

            Canvas canvas = menu.m_mainMenu.GetComponentInParent<Canvas>();
            Transform old = canvas != null ? canvas.rootCanvas.transform.Find("CysaRa_TitleScreen") : null;

            if (old != null)
            {
                // Release gives the logo its own scale back and clears Menu before the new keeper
                // halves the logo again; otherwise the halving would stack on every rebuild.
                old.GetComponent<TitleScreenKeeper>()?.Release();
                // Destroy only takes effect at the end of the frame, so the old screen would still
                // be found by name and Attach would return early; the rename lets a fresh one go
                // up in the same frame.
                old.name = "CysaRa_TitleScreen_Old";
                // Hidden at once so the old and new screens are never drawn together for that last
                // frame.
                old.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(old.gameObject);
            }

            Attach(menu);
        }

        internal static void Attach(FejdStartup menu)
        {
            if (menu == null || menu.m_mainMenu == null || !Wanted) { return; }

            try
            {
                Canvas canvas = menu.m_mainMenu.GetComponentInParent<Canvas>();
                if (canvas == null) { return; }

                // The screen goes under the root canvas, behind everything the game puts there.
                Transform root = canvas.rootCanvas.transform;

                // Only one screen per root canvas; a second Attach, for example from Start running
                // again, leaves the standing one alone.
                if (root.Find("CysaRa_TitleScreen") != null) { return; }

                // The Yule picture is used only in season and when the mod carries it; otherwise the
                // themed title screen has to be switched on.
                bool yule = YuleNow && typeof(TitleScreen).Assembly.GetManifestResourceInfo("CysaRa.Backdrops.title_yule.jpg") != null;
                // Reached when Wanted was true only through Yule but the Yule picture is missing
                // from the mod; the base picture is then not shown either.
                if (!yule && (Plugin.ThemedTitleScreen == null || !Plugin.ThemedTitleScreen.Value)) { return; }
                Texture2D picture = Load(yule ? "title_yule.jpg" : "title_base.jpg", false);
                if (picture == null) { return; }

                GameObject host = new GameObject("CysaRa_TitleScreen", typeof(RectTransform));
                host.layer = menu.m_mainMenu.layer;

                RectTransform bed = (RectTransform)host.transform;
                bed.SetParent(root, false);
                // First sibling under the root canvas is drawn first, so the game's own menu stays
                // on top of the picture.
                bed.SetAsFirstSibling();
                Stretch(bed);

                // - Sides envelopes the whole screen with a dimmed copy of the picture.
                // - Fit keeps the picture's own proportions and is the frame everything else is
                //   laid into and judged against.
                // - Stage holds the picture itself and the snow.
                RectTransform sides = Child(bed, "Sides");
                AspectRatioFitter sidesFit = sides.gameObject.AddComponent<AspectRatioFitter>();
                sidesFit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                // Width over height, with the height held at one or more so an empty texture
                // cannot divide by zero; a 1920 by 1080 picture gives about 1.78.
                sidesFit.aspectRatio = (float)picture.width / Mathf.Max(1, picture.height);
                Layer(sides, "SidesPicture", picture).color = new Color(0.32f, 0.32f, 0.36f, 1f);

                RectTransform crop = Child(bed, "Fit");
                AspectRatioFitter fitter = crop.gameObject.AddComponent<AspectRatioFitter>();
                fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                fitter.aspectRatio = (float)picture.width / Mathf.Max(1, picture.height);

                RectTransform stage = Child(crop, "Stage");

                RawImage backdrop = Layer(stage, "Backdrop", picture);

                RectTransform snow = Child(stage, "Snow");

                // The mod's name and version, in a small block on the frame.
                GameObject plate = new GameObject("Title", typeof(RectTransform)) { layer = host.layer };
                RectTransform block = (RectTransform)plate.transform;
                block.SetParent(crop, false);
                block.anchorMin = new Vector2(0.81f, 0.56f);
                block.anchorMax = new Vector2(0.81f, 0.56f);
                block.pivot = new Vector2(0.5f, 0.5f);
                block.sizeDelta = new Vector2(420f, 90f);
                block.anchoredPosition = Vector2.zero;

                VerticalLayoutGroup stack = plate.AddComponent<VerticalLayoutGroup>();
                stack.childAlignment = TextAnchor.LowerCenter;
                stack.childControlHeight = true;
                stack.childControlWidth = true;
                stack.childForceExpandHeight = false;
                stack.spacing = 0f;

                Line(block, "CysaRa", BodyFont(), 34, new Color(0.86f, 0.93f, 1f, 0.95f));
                Line(block, Loc.T("titlescreen_subtitle", "1.66.1"), BodyFont(), 19, new Color(0.72f, 0.86f, 0.95f, 0.9f));

                TitleScreenKeeper keeper = host.AddComponent<TitleScreenKeeper>();
                keeper.Menu = menu;
                keeper.Textures = new Texture2D[] { picture };
                keeper.Label = block;
                keeper.Fit = crop;
                keeper.Fitter = fitter;
                keeper.Frame = bed;
                keeper.Stage = stage;
                keeper.Backdrop = backdrop;
                keeper.MakeSnow(snow);
                // The Yule look brings its own board in place of the film; the film plays only
                // over the base picture.
                if (yule)
                {
                    keeper.Board = YuleBoard.Make(crop);
                }
                else
                {
                    keeper.StartLoop(ExtractLoop());
                }
                // Set the shown state at once rather than waiting for the first LateUpdate, so the
                // screen does not flash up over a character or loading screen.
                keeper.Refresh();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("CysaRa could not put up the themed title screen: " + ex.Message + ". " +
                    "The game's own menu is shown and nothing else is affected.");
            }
        }

        private static RectTransform Child(RectTransform parent, string name)
        {
            GameObject made = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            RectTransform rect = (RectTransform)made.transform;
            rect.SetParent(parent, false);
            Stretch(rect);
            return rect;
        }

        private static RawImage Layer(RectTransform parent, string name, Texture2D texture)
        {
            RawImage image = Child(parent, name).gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = false;
            return image;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static void Line(RectTransform parent, string words, Font font, int size, Color colour)
        {
            GameObject made = new GameObject("Line", typeof(RectTransform));
            made.layer = parent.gameObject.layer;
            made.transform.SetParent(parent, false);

            Text text = made.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.color = colour;
            text.alignment = TextAnchor.LowerCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            text.text = words;

            Outline outline = made.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.6f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
        }

        /// <summary>
        /// Pulls the loop out of the mod and onto the disc, because the video player opens files
        /// rather than taking a stream - and the file it writes is named for this release, so a new
        /// build never picks up the cut of an old one that is still sitting there.
        /// </summary>
        private static string ExtractLoop()
        {
            try
            {
                using (Stream source = typeof(TitleScreen).Assembly.GetManifestResourceStream(Prefix + "title_loop.webm"))
                {
                    if (source == null) { return null; }

                    string folder = Path.Combine(Paths.CachePath, "CysaRa");
                    Directory.CreateDirectory(folder);
                    // The release in the file name keeps builds from sharing one cached cut.
                    string path = Path.Combine(folder, "title_loop_1.66.1.webm");

                    // An existing file is kept only when its length matches the resource; a file
                    // of the same length is not compared further.
                    if (!File.Exists(path) || new FileInfo(path).Length != source.Length)
                    {
                        using (FileStream target = File.Create(path)) { source.CopyTo(target); }
                    }
                    return path;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("CysaRa could not unpack the title screen video: " + ex.Message + ". " +
                    "The still picture is shown.");
                return null;
            }
        }

        private static Texture2D Load(string file, bool alpha)
        {
            try
            {
                using (Stream source = typeof(TitleScreen).Assembly.GetManifestResourceStream(Prefix + file))
                {
                    if (source == null)
                    {
                        Plugin.Log?.LogWarning("CysaRa could not find the title screen picture " + file + " inside the mod. " +
                            "The game's own menu is shown.");
                        return null;
                    }

                    byte[] encoded;
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        source.CopyTo(buffer);
                        encoded = buffer.ToArray();
                    }

                    // The 2 by 2 size is a placeholder; LoadImage resizes the texture to the
                    // picture it decodes.
                    Texture2D picture = new Texture2D(2, 2, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, false);

                    // LoadImage is looked up rather than called outright, so a changed signature
                    // becomes a missing picture rather than an error in the game's own start up.
                    Func<Texture2D, byte[], bool> loadImage = SafeAccess.Call<Func<Texture2D, byte[], bool>>(
                        typeof(ImageConversion), "LoadImage", typeof(Texture2D), typeof(byte[]));

                    if (loadImage == null || !loadImage(picture, encoded))
                    {
                        // The unused texture is freed here because no keeper will ever own it.
                        UnityEngine.Object.Destroy(picture);
                        Plugin.Log?.LogWarning("CysaRa could not read the title screen picture " + file + ". " +
                            "The game's own menu is shown.");
                        return null;
                    }

                    picture.name = "CysaRa_TitleScreen_" + file;
                    // Clamped so the bilinear filter does not bleed the opposite edge into the
                    // picture's borders.
                    picture.wrapMode = TextureWrapMode.Clamp;
                    picture.filterMode = FilterMode.Bilinear;
                    return picture;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("CysaRa could not read the title screen picture " + file + ": " + ex.Message + ". " +
                    "The game's own menu is shown.");
                return null;
            }
        }

        private static Font BodyFont()
        {
            Font averia = GUIManager.Instance != null ? GUIManager.Instance.AveriaSerif : null;
            return PickFont(averia, "AveriaSerifLibre-Regular", "AveriaSerifLibre-Bold", "AveriaSerif");
        }

        private static Font PickFont(Font preferred, params string[] names)
        {
            // Jotunn's own serif font comes first, then any loaded font whose name holds one of
            // the names, in the order given, then Unity's built in fonts, then whatever font is
            // loaded.
            if (preferred != null) { return preferred; }

            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            foreach (string wanted in names)
            {
                foreach (Font font in fonts)
                {
                    if (font != null && font.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) { return font; }
                }
            }
            foreach (string builtin in new string[] { "LegacyRuntime.ttf", "Arial.ttf" })
            {
                try
                {
                    Font found = Resources.GetBuiltinResource<Font>(builtin);
                    if (found != null) { return found; }
                }
                catch { /* the Unity the game was compiled against may not carry this name */ }
            }
            // Null only when no font at all is loaded; the lines are then made with no font.
            return fonts.Length > 0 ? fonts[0] : null;
        }
    }

    /// <summary>
    /// Watches the menu for the rest of its life: putting the screen behind it while it is the menu
    /// on show, taking it away when the world is being loaded or made, moving the snow around, and
    /// letting go of the textures when the screen goes and takes this with it.
    /// </summary>
    internal sealed class TitleScreenKeeper : MonoBehaviour
    {
        // none
        private const int Flakes = 0;
        private const float Tau = 6.2831855f;

        internal FejdStartup Menu;
        internal Texture2D[] Textures;
        internal RectTransform Stage;
        internal RawImage Backdrop;
        private VideoPlayer _video;
        private RenderTexture _frames;

        internal RectTransform Label;
        internal RectTransform Fit;
        internal AspectRatioFitter Fitter;
        internal RectTransform Frame;
        private bool _placed;
        private Vector3 _logoScale;
        private RectTransform _logo;
        internal RectTransform Board;
        private CanvasGroup _labelGroup;
        private CanvasGroup _group;
        private RectTransform _snow;
        private RectTransform[] _flakes;
        private Vector2[] _spot;
        private float[] _fall, _sway, _phase;
        private Texture2D _dot;
        private float _time;
        private bool _shown;

        internal void MakeSnow(RectTransform parent)
        {
            _snow = parent;
            _dot = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            _dot.name = "CysaRa_TitleScreen_Flake";
            _dot.wrapMode = TextureWrapMode.Clamp;

            Color32[] pixels = new Color32[16 * 16];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // Distance from the centre of the 16 by 16 grid, scaled so the edge midpoints
                    // sit at one.
                    float dx = (x - 7.5f) / 7.5f;
                    float dy = (y - 7.5f) / 7.5f;
                    float core = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Squaring the falloff softens the edge: halfway out the core is 0.5 and the
                    // alpha 63; at the rim and beyond it is 0.
                    pixels[y * 16 + x] = new Color32(255, 255, 255, (byte)(core * core * 255f));
                }
            }
            _dot.SetPixels32(pixels);
            _dot.Apply(false, true);

            _flakes = new RectTransform[Flakes]; _spot = new Vector2[Flakes]; _fall = new float[Flakes];
            _sway = new float[Flakes]; _phase = new float[Flakes];
            // A fixed seed gives the same flakes on every start.
            System.Random make = new System.Random(1007);

            for (int i = 0; i < Flakes; i++)
            {
                int kind = i % 3;
                GameObject made = new GameObject("Flake", typeof(RectTransform)) { layer = parent.gameObject.layer };
                RectTransform rect = (RectTransform)made.transform;
                rect.SetParent(parent, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                // Three kinds by index: kind 0 small and slow, kind 1 middling, kind 2 large, fast
                // and swaying most.
                float kindSize = kind == 1 ? 3.5f : (kind == 0 ? 2f : 6f);
                float size = kindSize * (0.8f + 0.4f * (float)make.NextDouble());
                rect.sizeDelta = new Vector2(size, size);

                RawImage image = made.AddComponent<RawImage>();
                image.texture = _dot;
                image.raycastTarget = false;
                float strength = kind == 1 ? 0.55f : (kind == 0 ? 0.4f : 0.5f);
                image.color = new Color(1f, 0.62f, 0.25f, strength);

                _flakes[i] = rect;
                // Positions are fractions of the snow area, here across the right hand part and
                // the lower two thirds.
                _spot[i] = new Vector2(0.56f + 0.2f * (float)make.NextDouble(), 0.1f + 0.6f * (float)make.NextDouble());
                _fall[i] = (kind == 1 ? 0.045f : (kind == 0 ? 0.025f : 0.08f)) * (0.75f + 0.5f * (float)make.NextDouble());
                _sway[i] = (kind == 1 ? 9f : (kind == 0 ? 4f : 16f)) * (0.6f + 0.8f * (float)make.NextDouble());
                _phase[i] = (float)make.NextDouble() * Tau;
            }
        }

        /// <summary>
        /// Only listens to what the game is doing with its own screens; that it is never its
        /// business to change them is what lets the character screen, the loading screen and the
        /// world itself have their say about their own space.
        /// </summary>
        internal void Refresh()
        {
            if (_group == null)
            {
                // The screen is faded rather than deactivated so this component keeps getting
                // LateUpdate and can bring it back.
                _group = GetComponent<CanvasGroup>();
                if (_group == null) { _group = gameObject.AddComponent<CanvasGroup>(); }
                // The screen never takes clicks, so the game's buttons above and around it keep
                // working.
                _group.blocksRaycasts = false;
                _group.interactable = false;
            }

            bool was = _shown;
            _shown = TitleScreen.Wanted
                && Menu != null
                && Menu.m_mainMenu != null && Menu.m_mainMenu.activeInHierarchy
                && (Menu.m_characterSelectScreen == null || !Menu.m_characterSelectScreen.activeInHierarchy)
                && (Menu.m_loading == null || !Menu.m_loading.activeInHierarchy);
            _group.alpha = _shown ? 1f : 0f;

            // Play and pause only on a change of state and only once prepared; before that the
            // prepareCompleted handler starts playback itself.
            if (_video != null && _video.isPrepared && was != _shown)
            {
                if (_shown) { _video.Play(); }
                else { _video.Pause(); }
            }
        }

        internal void StartLoop(string path)
        {
            if (string.IsNullOrEmpty(path) || Backdrop == null) { return; }
            try
            {
                // The film draws into its own texture; the still picture stays on the backdrop
                // until the first frame is ready.
                _frames = new RenderTexture(1920, 1072, 0);
                _video = gameObject.AddComponent<VideoPlayer>();
                _video.playOnAwake = false;
                _video.isLooping = true;
                _video.skipOnDrop = true;
                _video.audioOutputMode = VideoAudioOutputMode.None;
                _video.renderMode = VideoRenderMode.RenderTexture;
                _video.targetTexture = _frames;
                _video.source = VideoSource.Url;
                _video.url = path;
                _video.prepareCompleted += player =>
                {
                    if (Backdrop != null) { Backdrop.texture = _frames; }
                    player.Play();
                };
                _video.errorReceived += (player, message) =>
                    Plugin.Log?.LogWarning("CysaRa title screen video could not play: " + message + ". The still picture is shown.");
                _video.Prepare();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("CysaRa title screen video could not start: " + ex.Message + ". The still picture is shown.");
            }
        }

        private void Place()
        {
            // Where the space is wider than the picture, the frame fits inside it; otherwise it
            // envelopes it.
            if (Fitter != null && Frame != null && Frame.rect.height > 1f)
            {
                // The 0.01 margin keeps a space of nearly the picture's proportions from flipping
                // between the two modes.
                AspectRatioFitter.AspectMode mode = (Frame.rect.width / Frame.rect.height) > Fitter.aspectRatio + 0.01f
                    ? AspectRatioFitter.AspectMode.FitInParent
                    : AspectRatioFitter.AspectMode.EnvelopeParent;
                if (Fitter.aspectMode != mode) { Fitter.aspectMode = mode; }
            }

            // Nothing is placed until layout has given the frame a real size.
            if (Fit == null || Fit.rect.width < 2f) { return; }
            Rect r = Fit.rect;

            // The menu's logo is shrunk to half its size once and carried to a fixed point on the
            // frame.
            RectTransform logo = Menu.m_mainMenu.transform.Find("Logo") as RectTransform;
            if (logo != null)
            {
                Vector3[] corners = new Vector3[4];
                logo.GetWorldCorners(corners);

                const float ColumnY = 0.725f;   // counted from the bottom of the frame
                Vector3 want = Fit.TransformPoint(new Vector3(r.xMin + r.width * 0.2f, r.yMin + r.height * ColumnY, 0f));

                // The logo's own scale is kept once, so it can be restored, and halved only on the
                // first placing.
                if (!_placed)
                {
                    _placed = true;
                    _logo = logo;
                    _logoScale = logo.localScale;
                    logo.localScale = logo.localScale * 0.5f;
                }
                // Corners are read again after the scaling, because halving changes where the
                // logo's middle lies.
                logo.GetWorldCorners(corners);
                Vector3 middle = (corners[0] + corners[2]) * 0.5f;
                // The logo is moved in world space by the gap between its middle and the wanted
                // point, so its own anchors need not be touched.
                logo.position += new Vector3(want.x - middle.x, want.y - middle.y, 0f);
            }

            if (Board != null)
            {
                // The board sits at fixed fractions of the frame's size, so it follows the picture
                // at any resolution.
                Board.anchoredPosition = new Vector2(r.width * -0.3f, r.height * 0.265f);
            }

            // The menu list's centre is carried to a fixed point on the frame, which moves all of
            // its buttons the same distance.
            if (Menu.m_menuList != null)
            {
                Rect fitted = Fit.rect;
                // The list centre goes to 22.75% across and 46% up the frame.
                Vector3 target = Fit.TransformPoint(new Vector3(fitted.xMin + fitted.width * 0.2275f, fitted.yMin + fitted.height * 0.46f, 0f));
                RectTransform list = Menu.m_menuList.transform as RectTransform;
                Vector3[] corners = new Vector3[4];
                list.GetWorldCorners(corners);
                Vector3 centre = (corners[0] + corners[2]) * 0.5f;
                list.position = list.position + new Vector3(target.x - centre.x, target.y - centre.y, 0f);
            }
        }

        internal void Release()
        {
            if (_logo != null)
            {
                _logo.localScale = _logoScale;
                _logo = null;
            }
            Menu = null;
        }

        private void LateUpdate()
        {
            // Menu is cleared by Release or lost with the menu; the keeper then removes its whole
            // screen.
            if (Menu == null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            Refresh();
            if (!_shown) { return; }

            Place();

            // Unscaled time keeps the snow moving when the game is paused; the 0.1 second cap
            // stops a long stall from throwing every flake forward at once.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            _time += dt;
            float t = _time;

            // The stage is drawn slightly larger than the frame, so its edges never show.
            if (Stage != null)
            {
                // Drawn 1.5% larger than the frame.
                float scale = 1.015f;
                Stage.localScale = new Vector3(scale, scale, 1f);
            }

            if (Label != null)
            {
                if (_labelGroup == null)
                {
                    _labelGroup = Label.gameObject.AddComponent<CanvasGroup>();
                    _labelGroup.blocksRaycasts = false;
                    _labelGroup.interactable = false;
                }
                _labelGroup.alpha = 0.9f;
            }

            if (_flakes == null || _snow == null) { return; }

            Rect bounds = _snow.rect;
            float width = Mathf.Max(1f, bounds.width);
            float height = Mathf.Max(1f, bounds.height);

            for (int i = 0; i < _flakes.Length; i++)
            {
                Vector2 spot = _spot[i];
                spot.y += _fall[i] * dt;
                // A flake past three quarters of the height starts again near the bottom, at a
                // height set by its phase and the time so they do not all restart together.
                if (spot.y > 0.75f)
                {
                    spot.y = 0.08f + 0.1f * Mathf.Abs(Mathf.Sin(_phase[i] + t));
                }
                _spot[i] = spot;
                // Sideways sway is in canvas units around the flake's fixed x fraction; fall is in
                // fractions of the height.
                _flakes[i].anchoredPosition = new Vector2(
                    spot.x * width + Mathf.Sin(t * 0.8f + _phase[i]) * _sway[i],
                    spot.y * height);
            }
        }

        private void OnDestroy()
        {
            if (Textures != null)
            {
                foreach (Texture2D picture in Textures)
                {
                    if (picture != null) { UnityEngine.Object.Destroy(picture); }
                }
                Textures = null;
            }
            if (_dot != null) { UnityEngine.Object.Destroy(_dot); _dot = null; }
            // The logo belongs to the game's menu and outlives this screen, so its own scale is
            // put back.
            if (_logo != null) { _logo.localScale = _logoScale; }
            if (_video != null) { _video.Stop(); }
            // The render texture's memory is released before the object itself is destroyed.
            if (_frames != null) { _frames.Release(); UnityEngine.Object.Destroy(_frames); _frames = null; }
        }
    }

    /// <summary>
    /// Called at the end of the menu's own start up. A patch and nothing else - the screen is put
    /// up by <see cref="TitleScreen.Attach"/> and looked after by the keeper above.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class TitleScreenOnMenu
    {
        /// <summary>
        /// Runs after the menu's Start, when its main menu, list and logo exist.
        /// </summary>
        private static void Postfix(FejdStartup __instance)
        {
            TitleScreen.Attach(__instance);
        }
    }
}
