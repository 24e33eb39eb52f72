/*
 * Turns the rune's attack button into a lift-and-carry tool, driven once per frame from the local
 * player's Update postfix through Tick: Tick settles old requests, then grabs a target, steers
 * what is held, or releases it. Free rigidbodies are steered by force through an UltrahandGrip
 * component, asking for ownership and sending hold targets over the "MP_Ultrahand" routed RPC when
 * another peer owns them. Static pieces have their colliders switched off and are moved by
 * transform; on release a move or glue request goes out and is parked in Waits until Answer or
 * Settle resolves it. Recall, ascend and fuse share the same hold and cooldown state, any
 * exception in Tick sets _broken so On stays false from then on, and a fused weapon carries an
 * "MP_fuse" custom-data code that the damage and tooltip postfixes read.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Ultrahand. With the rune in hand, the attack button lifts a loose body or piece and carries it in
    /// front of the camera until the button is let go. On release it is set down, or glued onto the piece
    /// or contraption it touches. The rune also recalls a moving body along its trail, lifts the player
    /// onto the roof overhead, and fuses a monster trophy into a melee weapon.
    /// </summary>
    [HarmonyPatch]
    internal static class Ultrahand
    {
        /// <summary>
        /// Master switch, read through On together with the contraption system and the broken flag;
        /// while this entry is null, On stays false.
        /// </summary>
        internal static Synced<bool> Enabled;
        /// <summary>
        /// Lift limit passed to UltrahandMath.Liftable with the measured mass and size; when it is
        /// null, Grab uses 800 instead.
        /// </summary>
        internal static Synced<float> Weight;
        /// <summary>
        /// Stamina setting passed to UltrahandMath.StaminaCost for each held frame; a null entry
        /// counts as 0, and Steer drains stamina only when the cost comes out above 0.
        /// </summary>
        internal static Synced<float> Stamina;
        /// <summary>
        /// Turn bindings read by Steer: held for a smooth turn, pressed for a step, both combined
        /// in UltrahandMath.TurnStep; a binding whose main key is None counts as unbound everywhere
        /// and KeyText shows it as a dash.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> TurnLeftKey;
        internal static ConfigEntry<KeyboardShortcut> TurnRightKey;
        /// <summary>
        /// Held with a turn key it makes TurnStep snap, and it also rounds the held rotation to the
        /// snap angles on every frame it is down.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> SnapKey;
        /// <summary>
        /// While held, mouse movement turns the held thing and Freezing is raised so HoldTheLook
        /// zeroes the camera look for that frame.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> FreeKey;
        /// <summary>
        /// Recall, ascend and fuse are checked in Tick only when nothing has the text input, after
        /// the lift and release logic has run.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> RecallKey;
        internal static ConfigEntry<KeyboardShortcut> AscendKey;
        internal static ConfigEntry<KeyboardShortcut> FuseKey;

        /// <summary>What is held, or null.</summary>
        private class Hold
        {
            /// <summary>
            /// The held object and its network view; Tick releases the hold without glue as soon as
            /// either is destroyed or the view stops being valid.
            /// </summary>
            public GameObject Go;
            public ZNetView View;
            /// <summary>
            /// The ZDO id taken at grab time; move and glue requests in Release name the object by
            /// it.
            /// </summary>
            public ZDOID Id;
            /// <summary>
            /// Set for free bodies, which are steered through Grip; when it is null the object is a
            /// piece moved by its transform, and Piece is filled instead.
            /// </summary>
            public Rigidbody Body;
            public Piece Piece;
            public UltrahandGrip Grip;
            /// <summary>
            /// Pose at grab time: Release compares the final pose with it to skip a move that
            /// changed nothing, and sends it as the from-pose so a refused move can be put back.
            /// </summary>
            public Vector3 From;
            public Quaternion FromTurn;
            /// <summary>
            /// The grabbed point in the object's own rotated frame, so Steer can place the object
            /// with pivot = aim point - Turn * Grab and keep that point under the crosshair
            /// whatever the turn.
            /// </summary>
            public Vector3 Grab;
            /// <summary>
            /// Distance from the eye to the aim point, changed by the wheel and kept no shorter
            /// than the gap derived from Extent.
            /// </summary>
            public float Distance;
            /// <summary>
            /// Target rotation, built up by TurnBy, FreeTurn and snapping; the object is moved
            /// toward it rather than set to it.
            /// </summary>
            public Quaternion Turn;
            /// <summary>
            /// Physics mass for a body, an estimate for a piece; it sets the stamina cost per
            /// frame.
            /// </summary>
            public float Mass;
            /// <summary>
            /// Half the diagonal of the measured box (box.extents.magnitude); a 2 by 1 by 1 box
            /// gives about 1.22. It sizes the gap to the player and the glow range.
            /// </summary>
            public float Extent;
            public string Name;
            /// <summary>
            /// Earliest times for the next remote hold update (every 0.1 s) and the next ownership
            /// request (every 1 s) while another peer owns the body.
            /// </summary>
            public float NextSend;
            public float NextAsk;
            public Light Glow;
            /// <summary>
            /// The piece's wear component and its m_noSupportWear value at grab time; Unfreeze
            /// writes the saved value back.
            /// </summary>
            public WearNTear Wear;
            public bool WasSupportWear;
            /// <summary>
            /// Colliders switched off at grab time for a piece; only ones that were enabled are
            /// listed, so Unfreeze turns back on exactly these and leaves ones that were already
            /// off.
            /// </summary>
            public readonly List<Collider> Off = new List<Collider>();
        }

        /// <summary>
        /// A move or glue request sent and not yet answered. Answer removes it when a reply with
        /// the same Request arrives; Settle removes it once Until has passed. Go is null for a
        /// piece glued into a held contraption, so putting it back does nothing.
        /// </summary>
        private class Wait
        {
            /// <summary>
            /// Local request number taken from _request; replies are matched on it alone.
            /// </summary>
            public int Request;
            public GameObject Go;
            public Vector3 From;
            public Quaternion FromTurn;
            public float Until;
            public string Name;
            public bool Glue;
            public ZDOID Id;
            /// <summary>
            /// The pose asked for; Settle treats an unanswered move as done when the ZDO already
            /// stands here.
            /// </summary>
            public Vector3 To;
            public Quaternion ToTurn;
        }

        /// <summary>
        /// A fusion whose part could not be taken at once; FuseRetry keeps trying RemoveOne until
        /// Until, two seconds after the first try, then drops it without a message.
        /// </summary>
        private class FuseWait
        {
            public ItemDrop Part;
            public ItemDrop.ItemData Weapon;
            public int Element;
            public int Percent;
            /// <summary>
            /// Prefab name of the part, written into the weapon's fuse code together with element
            /// and percent.
            /// </summary>
            public string Source;
            public string PartName;
            public float Until;
        }

        /// <summary>
        /// The one thing currently held, or null; Holding, Held, HeldTurn and HeldDistance all read
        /// it, and Release and Forget clear it.
        /// </summary>
        private static Hold _hold;
        private static FuseWait _fuse;
        /// <summary>
        /// Request numbers count up from here and are incremented before use, so the first request
        /// is 1000001; Answer logs stray replies only when their number is at or above this base.
        /// </summary>
        private const int FirstRequest = 1000000;
        private static int _request = FirstRequest;
        /// <summary>
        /// Unanswered move and glue requests, in the order they were sent.
        /// </summary>
        private static readonly List<Wait> Waits = new List<Wait>();
        /// <summary>
        /// Scratch list reused by Ridden; it is cleared before and after each search so no
        /// characters stay referenced between calls.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        /// <summary>
        /// Layer masks built on first use; a value of 0 means not built yet.
        /// </summary>
        private static int _aimMask;
        private static int _glueMask;
        private static int _solidMask;
        /// <summary>
        /// Set by Break after an exception in Tick; On then reads false and Tick returns at once,
        /// and no code in this class clears it again.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Whether Sources has been filled; Index runs once, the first time a part is checked after
        /// the scene exists.
        /// </summary>
        private static bool _indexed;
        /// <summary>
        /// The last melee weapon the local player equipped, kept by RememberWeapon and cleared on
        /// network shutdown; Weapon prefers it while it is still in the inventory.
        /// </summary>
        private static ItemDrop.ItemData _lastWeapon;

        /// <summary>
        /// Hooks for outside steering: PilotHold keeps a hold alive without the attack button, and
        /// PilotPoint, when set, replaces the camera aim in Point. Forget clears both.
        /// </summary>
        internal static bool PilotHold;
        internal static Vector3? PilotPoint;
        /// <summary>
        /// Counters read from outside: Ascents counts finished lifts, LastFlush the length of the
        /// last gap Flush closed, Flushed how many flushes reached the measuring step.
        /// </summary>
        internal static int Ascents;
        /// <summary>
        /// Raised by Steer on each frame the free-turn key is down and lowered at the start of
        /// every Tick, so the camera freeze lasts only while the key is held.
        /// </summary>
        internal static bool Freezing;
        internal static float LastFlush;
        internal static int Flushed;

        internal static bool On => !_broken && Contraptions.On && Enabled != null && Enabled.Value;
        internal static bool Holding => _hold != null;
        internal static GameObject Held => _hold?.Go;
        /// <summary>
        /// True while the last glue look found something to glue to; each look clears it first.
        /// </summary>
        internal static bool GlueReady => _anchor != ZDOID.None;

        internal static Quaternion HeldTurn => _hold == null ? Quaternion.identity : _hold.Turn;
        internal static float HeldDistance => _hold == null ? 0f : _hold.Distance;

        /// <summary>
        /// The attack belongs to the hand whenever the hand is on and the rune is in this player's
        /// hand, whether or not anything is held.
        /// </summary>
        internal static bool TakesAttack(Player player)
        {
            return On && RuneHand.Held(player);
        }

        private static int AimMask()
        {
            if (_aimMask == 0)
            {
                // Everything the crosshair may land on, characters included, so a creature in
                // front blocks the aim and is refused by Candidate rather than looked through.
                _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "piece_nonsolid", "terrain", "vehicle", "item", "character", "character_net",
                    "character_ghost", "character_noenv");
            }
            return _aimMask;
        }

        private static int GlueMask()
        {
            if (_glueMask == 0)
            {
                // Layers searched for a glue target around the held thing.
                _glueMask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle", "Default");
            }
            return _glueMask;
        }

        private static int SolidMask()
        {
            if (_solidMask == 0)
            {
                // Solid layers only, without items or characters; used for finding floors, roofs
                // and a clear space to stand.
                _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "terrain", "vehicle");
            }
            return _solidMask;
        }

        /// <summary>
        /// A fresh press of the full shortcut through Shortcuts.Down; unbound entries never count.
        /// </summary>
        private static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry != null && entry.Value.MainKey != KeyCode.None && Shortcuts.Down(entry.Value);
        }

        /// <summary>
        /// Whether the main key is down right now, ignoring the shortcut's modifiers; used for
        /// continuous turning and for the snap and free keys.
        /// </summary>
        private static bool Down(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry != null && entry.Value.MainKey != KeyCode.None && Keys.Held(entry.Value.MainKey);
        }

        /// <summary>
        /// True while any menu, the console, chat, build selection, a radial or a text entry has
        /// the input; Tick then passes the wheel as 0 and skips every key binding.
        /// </summary>
        private static bool Typing()
        {
            return Ui.Busy() || Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus()
                || Hud.IsPieceSelectionVisible() || Hud.InRadial() || Keys.Typing();
        }

        internal static string KeyText(ConfigEntry<KeyboardShortcut> entry)
        {
            return entry != null && entry.Value.MainKey != KeyCode.None ? entry.Value.ToString() : "-";
        }

        /// <summary>
        /// A null text gives an empty string, and with no localization instance the text comes back
        /// unchanged.
        /// </summary>
        private static string Local(string text)
        {
            return Localization.instance == null || text == null ? (text ?? "") : Localization.instance.Localize(text);
        }

        /// <summary>
        /// The last message passed to Say, kept even when there was no player to show it to or the
        /// text was empty.
        /// </summary>
        internal static string LastSaid = "";

        private static void Say(Player player, string text)
        {
            LastSaid = text ?? "";
            if (player != null && !string.IsNullOrEmpty(text))
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }

        private static void Break(Exception ex)
        {
            // The flag is set before Forget runs, so if Forget itself throws the hand is already
            // off and the empty catch keeps that second error inside Break.
            _broken = true;
            Plugin.Log.LogError("The Ultrahand tripped up and is off until the game restarts. " + ex);
            try
            {
                Forget();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Puts a held body's blocking colliders and wear check back the way they were.</summary>
        private static void Unfreeze(Hold hold)
        {
            // A collider destroyed while the piece was held shows up as null and is skipped.
            foreach (Collider col in hold.Off)
            {
                if (col != null)
                {
                    col.enabled = true;
                }
            }
            if (hold.Wear != null)
            {
                hold.Wear.m_noSupportWear = hold.WasSupportWear;
            }
        }

        /// <summary>Drops whatever is held and forgets everything waiting, standing where it is.</summary>
        internal static void Forget()
        {
            // Unlike Release, nothing is sent and no pose is restored: a held piece keeps its
            // current transform with its colliders back on, and any later reply to a cleared wait
            // finds no match in Answer.
            if (_hold != null)
            {
                Unfreeze(_hold);
                if (_hold.Glow != null)
                {
                    UnityEngine.Object.Destroy(_hold.Glow.gameObject);
                }
            }
            _hold = null;
            _fuse = null;
            _anchor = ZDOID.None;
            _anchorPiece = null;
            Waits.Clear();
            Freezing = false;
            PilotHold = false;
            PilotPoint = null;
            ShowGlue(false, Vector3.zero);
        }

        // ---------- the light ----------------------------------------------------

        internal static Light MakeLight(Transform parent, Color colour, float intensity, float range)
        {
            // SetParent with worldPositionStays false puts the light at the parent's origin;
            // callers move it afterwards when needed. Shadows are off.
            var go = new GameObject("MP_UltrahandLight");
            go.transform.SetParent(parent, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = colour;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;
            return light;
        }

        private static GameObject _glueLight;

        private static void ShowGlue(bool on, Vector3 at)
        {
            // Headless servers get no lights.
            if (Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }
            // One glue light is made on first need and kept across scene loads; later calls only
            // move it and switch it on or off.
            if (on && _glueLight == null)
            {
                _glueLight = new GameObject("MP_UltrahandGlue");
                UnityEngine.Object.DontDestroyOnLoad(_glueLight);
                MakeLight(_glueLight.transform, new Color(0.45f, 0.9f, 1.0f), 1.4f, 2.5f);
            }
            if (_glueLight != null)
            {
                _glueLight.SetActive(on);
                if (on)
                {
                    _glueLight.transform.position = at;
                }
            }
        }

        // ---------- what can be lifted ------------------------------------------

        /// <summary>A thing's own name if it has one, else the prefab name with the clone bit off.</summary>
        private static string NameOf(GameObject go)
        {
            if (go == null)
            {
                return "";
            }
            // Checked in this order: contraption, dropped item, hover name, piece name, then the
            // prefab name; an empty hover name falls through to the piece name.
            if (go.GetComponent<Contraption>() != null)
            {
                return Loc.T("ct_name");
            }
            ItemDrop item = go.GetComponent<ItemDrop>();
            if (item != null && item.m_itemData?.m_shared != null)
            {
                return Local(item.m_itemData.m_shared.m_name);
            }
            Hoverable hover = go.GetComponent<Hoverable>();
            if (hover != null)
            {
                string name = Local(hover.GetHoverName());
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }
            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                return Local(piece.m_name);
            }
            return Utils.GetPrefabName(go);
        }

        /// <summary>The whole thing's box, from its solid colliders, else its renderers.</summary>
        private static bool Measure(GameObject go, out Bounds box)
        {
            // Returns false only when neither pass found anything and the box is a 0.5 m cube at
            // the object's position. Disabled colliders are skipped, so a held piece, whose
            // colliders Grab switched off, is measured from its renderers instead.
            bool found = false;
            box = new Bounds();
            foreach (Collider col in go.GetComponentsInChildren<Collider>())
            {
                if (col == null || !col.enabled || col.isTrigger)
                {
                    continue;
                }
                if (!found)
                {
                    box = col.bounds;
                    found = true;
                }
                else
                {
                    box.Encapsulate(col.bounds);
                }
            }
            if (found)
            {
                return true;
            }
            // Particle renderers are left out so smoke or sparks do not swell the box.
            foreach (Renderer rend in go.GetComponentsInChildren<Renderer>())
            {
                if (rend == null || !rend.enabled || rend is ParticleSystemRenderer)
                {
                    continue;
                }
                if (!found)
                {
                    box = rend.bounds;
                    found = true;
                }
                else
                {
                    box.Encapsulate(rend.bounds);
                }
            }
            if (!found)
            {
                box = new Bounds(go.transform.position, Vector3.one * 0.5f);
            }
            return found;
        }

        private static Bounds Outline(Hold hold)
        {
            // The box is used whether or not Measure found anything, so a bare object gets the 0.5
            // m fallback cube.
            Bounds box;
            Measure(hold.Go, out box);
            return box;
        }

        /// <summary>
        /// Returns null when the lift started and also when it did nothing without a reason (no
        /// player, already holding, or a carry in progress); otherwise a message key for Say, with
        /// _whyName supplying the thing's name.
        /// </summary>
        internal static string Grab(Player player, GameObject target)
        {
            if (!On)
            {
                return "uh_off";
            }
            if (player == null || _hold != null || GrabCarry.Carrying || GrabCarry.Waiting)
            {
                return null;
            }
            string why = "uh_nothing";
            Vector3 point = Vector3.zero;
            GameObject go;
            // With a target given, the grab point is the centre of its box; otherwise the
            // crosshair ray picks the object and its exact hit point.
            if (target != null)
            {
                go = Candidate(player, target.transform, out why);
                if (go != null)
                {
                    Bounds aimed;
                    Measure(go, out aimed);
                    point = aimed.center;
                }
            }
            else
            {
                go = Aim(player, out point, out why);
            }
            if (go == null)
            {
                return why;
            }
            _whyName = NameOf(go);
            why = Allowed(player, go);
            if (why != null)
            {
                return why;
            }

            // Allowed has already returned grab_gone for a missing or invalid view, so view is
            // usable below.
            ZNetView view = go.GetComponent<ZNetView>();
            Rigidbody body = go.GetComponent<Rigidbody>();
            Bounds box;
            Measure(go, out box);
            // Bodies use their physics mass; pieces get an estimate from box volume and a density
            // looked up by prefab name.
            float mass = body != null ? body.mass : PieceMass(go, box);
            // The longest side decides how a refusal reads: over 20 m it is uh_big, else uh_heavy.
            // Hold.Extent below uses the half diagonal instead.
            float extent = Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z));
            if (!UltrahandMath.Liftable(mass, extent, Weight != null ? Weight.Value : 800f))
            {
                return extent > 20f ? "uh_big" : "uh_heavy";
            }
            // Nothing a character stands on may be lifted.
            if (Ridden(go, null))
            {
                return "uh_ridden";
            }

            Quaternion from = go.transform.rotation;
            var hold = new Hold
            {
                Go = go,
                View = view,
                Id = view.GetZDO().m_uid,
                Body = body,
                Piece = body == null ? go.GetComponent<Piece>() : null,
                From = go.transform.position,
                FromTurn = from,
                Turn = from,
                Mass = mass,
                Extent = box.extents.magnitude,
                Name = NameOf(go),
            };
            // Grab point and distance are worked out before the colliders go.
            hold.Grab = Quaternion.Inverse(from) * (point - go.transform.position);
            // The hold distance starts from the eye-to-grab-point distance, adjusted by
            // HoldDistance with a gap sized from Extent.
            hold.Distance = UltrahandMath.HoldDistance(Vector3.Distance(player.GetEyePoint(), point),
                UltrahandMath.Gap(hold.Extent));

            if (body != null)
            {
                // An existing grip is reused, so a body grabbed again keeps a single grip
                // component.
                var grip = go.GetComponent<UltrahandGrip>();
                if (grip == null)
                {
                    grip = go.AddComponent<UltrahandGrip>();
                }
                hold.Grip = grip;
                UltrahandTrail trail = Track(go);
                // A body being recalled stops rewinding before the hand takes it.
                if (trail != null && trail.Rewinding)
                {
                    trail.Stop(false);
                }
                // When another peer owns the body, ownership is asked for now and again each
                // second from Push; until it arrives, hold positions are sent to the owner.
                if (!view.IsOwner())
                {
                    AskOwn(view);
                    hold.NextAsk = Time.time + 1f;
                }
            }
            else
            {
                // A piece has no body to steer, so its enabled colliders are switched off while
                // carried and listed in Off for Unfreeze; with them off, Measure falls back to
                // this piece's renderers.
                foreach (Collider col in go.GetComponentsInChildren<Collider>())
                {
                    if (col != null && col.enabled)
                    {
                        col.enabled = false;
                        hold.Off.Add(col);
                    }
                }
                // m_noSupportWear is saved and set false while held; Unfreeze puts the saved value
                // back.
                hold.Wear = go.GetComponent<WearNTear>();
                if (hold.Wear != null)
                {
                    hold.WasSupportWear = hold.Wear.m_noSupportWear;
                    hold.Wear.m_noSupportWear = false;
                }
            }

            if (!Jotunn.Managers.GUIManager.IsHeadless())
            {
                // Glow range grows with size and is clamped to 2..6 m; an Extent of 1.22 gives
                // 2.72.
                hold.Glow = MakeLight(go.transform, new Color(0.45f, 0.9f, 1.0f), 0.8f,
                    Mathf.Clamp(hold.Extent + 1.5f, 2f, 6f));
                hold.Glow.transform.position = box.center;
            }
            _hold = hold;
            // Marks the click as used so EatPlace clears the build placement press on the next
            // placement update.
            _eat = true;
            // Any anchor from before is cleared; LookForGlue finds a fresh one while steering.
            _anchor = ZDOID.None;
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("uh_hint", hold.Name,
                KeyText(TurnLeftKey), KeyText(TurnRightKey)));
            Plugin.Detail("Ultrahand lifted " + Utils.GetPrefabName(go) + " " + hold.Id + ".");
            ZeldaTutorial.Lifted(go);
            return null;
        }

        /// <summary>
        /// Cooldown and throttle timestamps, each compared with Time.time.
        /// </summary>
        private static float _nextRecall;
        private static float _nextAscend;
        private static float _nextTrack;
        private static float _nextGlueLook;
        /// <summary>
        /// The glue target from the last look: the ZDO to glue onto, its display name, and for a
        /// held piece the touched collider and the transform Flush squares up to. When a
        /// contraption is held, _anchor is its own id and _anchorPiece the piece to be taken into
        /// it.
        /// </summary>
        private static ZDOID _anchor = ZDOID.None;
        private static string _anchorName = "";
        private static Piece _anchorPiece;
        private static Collider _anchorShape;
        private static Transform _anchorFrame;

        private static float PieceMass(GameObject go, Bounds box)
        {
            // Example: a 2 by 1 by 0.5 box has volume 1, so the mass is ContraptionMath.Mass(1,
            // density) for the prefab's kind.
            string prefab = Utils.GetPrefabName(go);
            float density = ContraptionMath.Density(ContraptionMath.KindOf(prefab), prefab);
            return ContraptionMath.Mass(box.size.x * box.size.y * box.size.z, density);
        }

        // ---------- aiming -------------------------------------------------------

        private static GameObject Aim(Player player, out Vector3 point, out string why)
        {
            point = Vector3.zero;
            why = "uh_nothing";
            if (GameCamera.instance == null)
            {
                return null;
            }
            Transform cam = GameCamera.instance.transform;
            Vector3 eye = player.GetEyePoint();
            // The ray reaches 12 m past the camera-to-eye distance, so with the camera behind the
            // player it still covers about 12 m from the eyes.
            float range = 12f + Vector3.Distance(cam.position, eye);
            RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, range, AimMask(),
                QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                // The player's own colliders are skipped.
                if (hit.collider == null || hit.collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }
                // What it is already holding has to fall through to the thing behind it.
                if (_hold != null && hit.collider.transform.IsChildOf(_hold.Go.transform))
                {
                    continue;
                }
                // The first usable hit decides alone; if it lies more than 12 m from the eye,
                // nothing is aimed at.
                if (Vector3.Distance(eye, hit.point) > 12f)
                {
                    return null;
                }
                // The point is set before Candidate, so it holds the hit point even when Candidate
                // refuses.
                point = hit.point;
                return Candidate(player, hit.collider.transform, out why);
            }
            return null;
        }

        private static GameObject Candidate(Player player, Transform hit, out string why)
        {
            why = "uh_nothing";
            if (hit == null)
            {
                return null;
            }
            // The name for refusal messages comes from the nearest networked parent before any
            // check, so even a refused thing is named.
            ZNetView near = hit.GetComponentInParent<ZNetView>();
            _whyName = near != null ? NameOf(near.gameObject) : "";
            // A hit on anything inside a character is refused before the contraption check.
            if (hit.GetComponentInParent<Character>() != null)
            {
                why = "uh_creature";
                return null;
            }
            Contraption contraption = hit.GetComponentInParent<Contraption>();
            if (contraption != null)
            {
                // A contraption is returned without the body and piece checks below; an invalid
                // view gives null with the reason left at uh_nothing.
                return contraption.View == null || !contraption.View.IsValid() ? null : contraption.gameObject;
            }
            ZNetView view = hit.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                why = "uh_cant";
                return null;
            }
            // A networked object with a character anywhere below it, or a tameable, counts as a
            // creature.
            if (view.GetComponentInChildren<Character>() != null || view.GetComponent<Tameable>() != null)
            {
                why = "uh_creature";
                return null;
            }
            Rigidbody body = view.GetComponent<Rigidbody>();
            // Only free bodies qualify here; a kinematic body falls through and, having a body,
            // also fails the piece test, ending at uh_cant.
            if (body != null && !body.isKinematic)
            {
                return view.gameObject;
            }
            Piece piece = view.GetComponent<Piece>();
            if (piece != null && body == null)
            {
                // Static pieces must pass the carry rules; the carry refusal key becomes the
                // reason.
                string ward = GrabCarry.Refused(player, piece, false);
                if (ward == null)
                {
                    return view.gameObject;
                }
                why = ward;
                return null;
            }
            why = "uh_cant";
            return null;
        }

        private static string _whyName = "";
        /// <summary>What the crosshair reads while the rune is in hand and nothing is held.</summary>
        private static string _hoverText = "";
        private static float _nextHover;

        private static string Allowed(Player player, GameObject go)
        {
            // Checks run in this order: ward, missing view, in-use flag, the admin pass, then the
            // glue mode.
            if (!PrivateArea.CheckAccess(go.transform.position, 0f, false, false))
            {
                return "grab_ward";
            }
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return "grab_gone";
            }
            if (view.GetZDO().GetBool(ZDOVars.s_inUse, false))
            {
                return "grab_in_use";
            }
            // A local admin skips the ownership checks unless PilotNotAdmin is set.
            if (!Glue.PilotNotAdmin && AdminPanel.LocalAdmin())
            {
                return null;
            }
            long creator = 0;
            Contraption contraption = go.GetComponent<Contraption>();
            Piece piece = go.GetComponent<Piece>();
            // Only contraptions and pieces with a body are subject to the glue mode; any other
            // networked thing passes here.
            if (contraption != null)
            {
                creator = contraption.Creator;
            }
            else if (piece != null && go.GetComponent<Rigidbody>() != null)
            {
                creator = piece.GetCreator();
            }
            else
            {
                return null;
            }
            // In Admins only mode every non-admin is refused, whoever built the thing.
            if (Glue.Mode == "Admins only")
            {
                return "grab_admins";
            }
            // A creator of 0 counts as nobody's, so any player may move it; otherwise only its
            // builder.
            if (Glue.Mode == "Your own pieces" && creator != 0L && creator != player.GetPlayerID())
            {
                return "grab_not_yours";
            }
            return null;
        }

        /// <summary>Whether a character stands on it. With <paramref name="only" /> set, only that
        /// one counts.</summary>
        private static bool Ridden(GameObject go, Player only)
        {
            Bounds box;
            Measure(go, out box);
            Near.Clear();
            // Characters within the box's half diagonal plus 3 m of its centre are checked; one
            // counts when it is on the ground and its last ground collider belongs to this object.
            Character.GetCharactersInRange(box.center, box.extents.magnitude + 3f, Near);
            bool ridden = false;
            foreach (Character hit in Near)
            {
                if (hit == null || only != null && hit != only)
                {
                    continue;
                }
                Collider ground = hit.GetLastGroundCollider();
                if (hit.IsOnGround() && ground != null && ground.transform.IsChildOf(go.transform))
                {
                    ridden = true;
                    break;
                }
            }
            Near.Clear();
            return ridden;
        }

        /// <summary>Puts the trail on a body, so it can be recalled later.</summary>
        internal static UltrahandTrail Track(GameObject go)
        {
            // Only networked bodies get a trail; the component is added once and reused.
            if (go == null || go.GetComponent<Rigidbody>() == null || go.GetComponent<ZNetView>() == null)
            {
                return null;
            }
            UltrahandTrail trail = go.GetComponent<UltrahandTrail>();
            if (trail == null)
            {
                trail = go.AddComponent<UltrahandTrail>();
            }
            return trail;
        }

        private static void TrackBodies(Player player)
        {
            // Runs at most every 2 s; each contraption within 60 m of the player gets a trail, so
            // Recall has a record of its recent path.
            if (Time.time < _nextTrack)
            {
                return;
            }
            _nextTrack = Time.time + 2f;
            foreach (Contraption item in Contraption.All)
            {
                if (item != null && item.View != null && item.View.IsValid()
                    && Vector3.Distance(item.transform.position, player.transform.position) < 60f)
                {
                    Track(item.gameObject);
                }
            }
        }

        // ---------- the move -----------------------------------------------------

        internal static void AskOwn(ZNetView view)
        {
            // Kind 1 packet with the ZDO id. With no owner yet it goes to everyone, and Heard
            // accepts it only on the server; otherwise it goes straight to the owner.
            if (view == null || !view.IsValid() || view.IsOwner() || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(zdo.m_uid);
            if (!zdo.HasOwner())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC("MP_Ultrahand", pkg);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), "MP_Ultrahand", pkg);
        }

        private static void SendHold(ZNetView view, Vector3 at, Quaternion turn)
        {
            // Nothing is sent for a body nobody owns.
            if (view == null || !view.IsValid() || ZRoutedRpc.instance == null || !view.GetZDO().HasOwner())
            {
                return;
            }
            var pkg = new ZPackage();
            // Kind 2 carries the target pose; the receiver's grip keeps it for 0.5 s, and Push
            // resends every 0.1 s.
            pkg.Write(2);
            pkg.Write(view.GetZDO().m_uid);
            pkg.Write(at);
            pkg.Write(turn);
            ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), "MP_Ultrahand", pkg);
        }

        private static void SendLet(ZNetView view)
        {
            if (view == null || !view.IsValid() || ZRoutedRpc.instance == null || !view.GetZDO().HasOwner())
            {
                return;
            }
            var pkg = new ZPackage();
            // Kind 3 sets the owner's grip expiry to 0 instead of letting the 0.5 s window run
            // out.
            pkg.Write(3);
            pkg.Write(view.GetZDO().m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), "MP_Ultrahand", pkg);
        }

        // ---------- connecting the body -----------------------------------------

        [HarmonyPatch(typeof(Game), "Start"), HarmonyPostfix]
        private static void Listen()
        {
            // Each game start clears leftover hold state before the handler is registered.
            Forget();
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            try
            {
                // A registration failure is logged and not thrown, so the remote messages are
                // simply not handled this session.
                ZRoutedRpc.instance.Register<ZPackage>("MP_Ultrahand", Heard);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The Ultrahand could not talk to the server this session: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown"), HarmonyPostfix]
        private static void ForgetOnShutdown()
        {
            // Shutdown also forgets the remembered weapon, whose inventory is gone with the
            // session.
            Forget();
            _lastWeapon = null;
        }

        /// <summary>On the server, whether the sender's player stands near enough to the point.</summary>
        private static bool CloseTo(long sender, Vector3 point)
        {
            // Only the server checks distance; clients, and senders the server cannot match to a
            // player position, pass. A sender standing 50 m from the point is refused, one at 48 m
            // is not.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return true;
            }
            if (!ServerFar.PlayerIdOf(sender, out long playerId, out Vector3 at))
            {
                return true;
            }
            return Vector3.Distance(at, point) <= 48f;
        }

        /// <summary>
        /// Ask (1), hold (2) and let go (3) of a body, handled by its owner, or by the server when it
        /// has none.
        /// </summary>
        private static void Heard(long sender, ZPackage pkg)
        {
            try
            {
                // The whole packet is read before any check, since only kind 2 carries a pose
                // after the id.
                int kind = pkg.ReadInt();
                ZDOID id = pkg.ReadZDOID();
                Vector3 at = Vector3.zero;
                Quaternion turn = Quaternion.identity;
                if (kind == 2)
                {
                    at = pkg.ReadVector3();
                    turn = pkg.ReadQuaternion();
                }
                if (!On || ZDOMan.instance == null || ZNetScene.instance == null)
                {
                    return;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !zdo.IsValid())
                {
                    return;
                }
                // Handled by the owner, or by the server for a ZDO nobody owns; every other peer
                // ignores the message.
                bool mine = zdo.IsOwner() || ZNet.instance != null && ZNet.instance.IsServer() && !zdo.HasOwner();
                GameObject go = ZNetScene.instance.FindInstance(id);
                // Only bodies without characters are handled, the same rule Candidate applies when
                // lifting.
                if (!mine || go == null || go.GetComponent<Rigidbody>() == null || go.GetComponentInChildren<Character>() != null)
                {
                    return;
                }
                if (kind == 1)
                {
                    // Ownership goes to the sender only if the server sees them within 48 m of the
                    // body.
                    if (!CloseTo(sender, zdo.GetPosition()))
                    {
                        return;
                    }
                    zdo.SetOwner(sender);
                    // The ownership change is pushed out at once instead of waiting for the next
                    // sync.
                    ZDOMan.instance.ForceSendZDO(id);
                }
                else if (kind == 2)
                {
                    // A pose with non-finite numbers, a quaternion that GlueMath.Unit rejects, or
                    // a target far from the sender is dropped.
                    if (!GlueMath.Finite(new[] { at.x, at.y, at.z }) || !GlueMath.Unit(turn.x, turn.y, turn.z, turn.w)
                        || !CloseTo(sender, at))
                    {
                        return;
                    }
                    UltrahandGrip grip = go.GetComponent<UltrahandGrip>();
                    if (grip == null)
                    {
                        grip = go.AddComponent<UltrahandGrip>();
                    }
                    grip.Target = at;
                    grip.Turn = turn;
                    // Until is pushed 0.5 s ahead, the same window Push uses locally; kind 3 sets
                    // it to 0.
                    grip.Until = Time.time + 0.5f;
                }
                else if (kind == 3)
                {
                    UltrahandGrip grip = go.GetComponent<UltrahandGrip>();
                    if (grip != null)
                    {
                        grip.Until = 0f;
                    }
                }
            }
            catch (Exception ex)
            {
                ServerFar.Warn("An Ultrahand message could not be read", ex);
            }
        }

        internal static void Drive(Rigidbody body, Vector3 target, Quaternion turn)
        {
            // Pull3 turns position, velocity and target into an acceleration per axis; for a body
            // under gravity, gravity is subtracted first, so the net acceleration is the pull
            // alone.
            Vector3 at = body.position;
            Vector3 speed = body.linearVelocity;
            UltrahandMath.Pull3(at.x, at.y, at.z, speed.x, speed.y, speed.z, target.x, target.y, target.z,
                out float pullX, out float pullY, out float pullZ);
            Vector3 pull = new Vector3(pullX, pullY, pullZ);
            if (body.useGravity)
            {
                pull -= Physics.gravity;
            }
            body.AddForce(pull, ForceMode.Acceleration);
            // delta is the rotation still needed from the current pose to the target; Spin turns
            // it into an angular velocity that is set directly.
            Quaternion delta = turn * Quaternion.Inverse(body.rotation);
            UltrahandMath.Spin(delta.x, delta.y, delta.z, delta.w, out float spinX, out float spinY, out float spinZ);
            body.angularVelocity = new Vector3(spinX, spinY, spinZ);
            // WakeUp keeps a sleeping body from ignoring the new force and spin.
            body.WakeUp();
        }

        internal static void Tick(Player player)
        {
            if (_broken)
            {
                return;
            }
            try
            {
                // Pending requests and fuse retries are settled every frame, even when the rune is
                // not in hand.
                Settle(player);
                FuseRetry(player);
                Freezing = false;
                bool ready = On && RuneHand.Held(player) && !player.IsDead();
                if (_hold != null)
                {
                    // A hold ends without glue when the hand is off, the rune put away, the player
                    // dead, a carry started or the object gone.
                    if (!ready || GrabCarry.Carrying || _hold.Go == null || _hold.View == null || !_hold.View.IsValid())
                    {
                        Release(player, false);
                    }
                }
                // Without the rune in hand the glue light goes out and nothing below runs.
                if (!ready)
                {
                    ShowGlue(false, Vector3.zero);
                    return;
                }
                TrackBodies(player);
                bool typing = Typing();
                // The wheel is always read, but Steer gets 0 while typing.
                float wheel = ReadWheel();
                if (_hold != null)
                {
                    // Letting go of attack is the normal release and the only one that tries to
                    // glue; PilotHold keeps the hold without the button.
                    if (!PilotHold && !Keys.Button("Attack"))
                    {
                        Release(player, true);
                    }
                    else
                    {
                        Steer(player, typing ? 0f : wheel, typing, Time.deltaTime);
                    }
                }
                else if (!typing && Keys.ButtonDown("Attack") && !GrabCarry.Carrying && !GrabCarry.Waiting)
                {
                    // A fresh press with nothing held grabs whatever the crosshair is on; a
                    // refusal key is shown with the thing's name, a null result shows nothing.
                    string why = Grab(player, null);
                    if (why != null)
                    {
                        Say(player, Loc.T(why, _whyName));
                    }
                }
                else if (!typing && Keys.ButtonDown("Block") && !GrabCarry.Carrying && !GrabCarry.Waiting && !Autobuild.Placing)
                {
                    // Block with nothing held tries to take a piece off a contraption, unless a
                    // carry or an automatic build is in progress.
                    Contraptions.TryUnglue(player);
                }
                // The key bindings below stay idle while typing, even with something held.
                if (typing)
                {
                    return;
                }
                if (Pressed(RecallKey))
                {
                    // Recall needs a body under the crosshair; with none it reports nothing to
                    // recall, and a null result means it started and is shown as uh_recall_go.
                    GameObject body = AimBody(player);
                    string recalled = Recall(player, body);
                    Say(player, Loc.T(recalled ?? "uh_recall_go", NameOf(body)));
                }
                if (Pressed(AscendKey))
                {
                    string ascended = Ascend(player);
                    if (ascended != null)
                    {
                        Say(player, Loc.T(ascended));
                    }
                }
                if (Pressed(FuseKey))
                {
                    Fuse(player, null, null);
                }
            }
            catch (Exception ex)
            {
                Break(ex);
            }
        }

        private static float ReadWheel()
        {
            // _reading lets KeepTheWheel pass the real value through for this one read; finally
            // resets it even if the read throws.
            _reading = true;
            try
            {
                return ZInput.GetMouseScrollWheel();
            }
            finally
            {
                _reading = false;
            }
        }

        private static void Steer(Player player, float wheel, bool typing, float dt)
        {
            Hold hold = _hold;
            // Shift turns the wheel into tilt instead of distance.
            bool shift = Keys.Held(KeyCode.LeftShift) || Keys.Held(KeyCode.RightShift);
            if (wheel != 0f)
            {
                if (shift)
                {
                    TurnBy(0f, UltrahandMath.Tilt(wheel));
                }
                else
                {
                    // Scroll changes the distance but keeps it at least the gap for this size.
                    hold.Distance = UltrahandMath.Scroll(hold.Distance, wheel, UltrahandMath.Gap(hold.Extent));
                }
            }
            if (!typing)
            {
                bool snap = Down(SnapKey);
                // TurnStep combines held keys, fresh presses, the snap key and the frame time into
                // one yaw step in degrees.
                float step = UltrahandMath.TurnStep(Down(TurnLeftKey), Down(TurnRightKey), snap,
                    Pressed(TurnLeftKey), Pressed(TurnRightKey), dt);
                if (step != 0f)
                {
                    TurnBy(step, 0f);
                }
                if (Down(FreeKey))
                {
                    Freezing = true;
                    Vector2 mouse = ZInput.GetMouseDelta();
                    FreeTurn(mouse.x, mouse.y);
                }
                if (snap)
                {
                    hold.Turn = Snapped(hold.Turn);
                }
            }
            // Stamina drain depends on mass and frame time; if the player cannot pay this frame's
            // cost, the thing is dropped without glue and the bar flashes.
            float cost = UltrahandMath.StaminaCost(hold.Mass, Stamina != null ? Stamina.Value : 0f, dt);
            if (cost > 0f)
            {
                if (!player.HaveStamina(cost))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    Release(player, false);
                    Say(player, Loc.T("uh_tired", hold.Name));
                    return;
                }
                player.UseStamina(cost);
            }
            // Unlike the check at grab time, only this player counts here: a held body the player
            // is standing on is dropped with a message.
            if (hold.Body != null && Ridden(hold.Go, player))
            {
                Release(player, false);
                Say(player, Loc.T("uh_ridden_me", hold.Name));
                return;
            }
            // pivot is where the object's origin must go so the grabbed point lands on the aim
            // point under the current turn. Example: Grab (0,0,1) with identity turn and aim point
            // (5,2,5) gives pivot (5,2,4).
            Vector3 pivot = Point(player, hold) - hold.Turn * hold.Grab;
            if (hold.Body != null)
            {
                // Bodies are moved by forces through the grip; pieces have no physics and ease
                // their transform toward the pivot and turn by a fraction that Follow derives from
                // the frame time.
                Push(hold, pivot);
            }
            else
            {
                Transform t = hold.Go.transform;
                float follow = UltrahandMath.Follow(dt);
                t.SetPositionAndRotation(Vector3.Lerp(t.position, pivot, follow), Quaternion.Slerp(t.rotation, hold.Turn, follow));
            }
            // The glue look runs after the move, so it measures the new position.
            LookForGlue(player, hold);
        }

        internal static void TurnBy(float yaw, float tilt)
        {
            if (_hold == null)
            {
                return;
            }
            // Tilt turns about the camera's right axis flattened onto the ground, so it always
            // tips toward or away from the viewer; if that axis is nearly vertical, world right
            // stands in.
            Vector3 axis = GameCamera.instance != null ? GameCamera.instance.transform.right : Vector3.right;
            axis.y = 0f;
            if (axis.sqrMagnitude < 0.0001f)
            {
                axis = Vector3.right;
            }
            axis.Normalize();
            // The tilt is applied on top of the current turn, then the yaw about world up.
            _hold.Turn = Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(tilt, axis) * _hold.Turn;
        }

        private static void FreeTurn(float x, float y)
        {
            if (_hold == null || GameCamera.instance == null)
            {
                return;
            }
            Transform cam = GameCamera.instance.transform;
            // Horizontal mouse turns about the camera's up axis, vertical about its right axis,
            // both in the camera's frame.
            _hold.Turn = Quaternion.AngleAxis(UltrahandMath.Free(x), cam.up)
                * Quaternion.AngleAxis(UltrahandMath.Free(y), cam.right) * _hold.Turn;
        }

        internal static Quaternion Snapped(Quaternion turn)
        {
            Vector3 angles = turn.eulerAngles;
            // Each Euler angle is snapped on its own and the three are recombined in Unity's Euler
            // order.
            return Quaternion.Euler(UltrahandMath.Snap(angles.x), UltrahandMath.Snap(angles.y), UltrahandMath.Snap(angles.z));
        }

        internal static void SnapNow()
        {
            if (_hold != null)
            {
                _hold.Turn = Snapped(_hold.Turn);
            }
        }

        private static Vector3 Point(Player player, Hold hold)
        {
            // An outside steering point overrides the camera.
            if (PilotPoint.HasValue)
            {
                return PilotPoint.Value;
            }
            Vector3 eye = player.GetEyePoint();
            Vector3 forward = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.transform.forward;
            Vector3 point = eye + forward * hold.Distance;
            Vector3 centre = player.GetCenterPoint();
            float gap = UltrahandMath.Gap(hold.Extent);
            Vector3 away = point - centre;
            // A point nearer the player's centre than the gap is pushed out along the same
            // direction to the gap. Example: gap 1.5 and a point 0.5 m away give a point 1.5 m
            // away; a point right at the centre uses the view direction.
            if (away.magnitude < gap)
            {
                point = centre + (away.sqrMagnitude > 0.0001f ? away.normalized : forward) * gap;
            }
            return point;
        }

        private static void Push(Hold hold, Vector3 pivot)
        {
            // The local grip is refreshed every frame with a 0.5 s expiry, so it lapses shortly
            // after steering stops.
            hold.Grip.Target = pivot;
            hold.Grip.Turn = hold.Turn;
            hold.Grip.Until = Time.time + 0.5f;
            // As owner, the local grip drives the body and nothing needs sending.
            if (hold.View.IsOwner())
            {
                return;
            }
            // Remote updates are limited to ten a second, and ownership is asked for again once a
            // second until it arrives.
            if (Time.time >= hold.NextSend)
            {
                hold.NextSend = Time.time + 0.1f;
                SendHold(hold.View, pivot, hold.Turn);
            }
            if (Time.time >= hold.NextAsk)
            {
                hold.NextAsk = Time.time + 1f;
                AskOwn(hold.View);
            }
        }

        // ---------- glue ---------------------------------------------------------

        private static bool GlueablePiece(Piece other)
        {
            // A glue target piece must be static, networked, of a prefab Glue allows to move, and
            // not busy in another glue.
            if (other == null || other.GetComponent<Rigidbody>() != null)
            {
                return false;
            }
            ZNetView view = other.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }
            return Glue.Movable(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab()) : null)
                && !Glue.Busy(view.GetZDO());
        }

        private static void LookForGlue(Player player, Hold hold)
        {
            // Looks happen at most every 0.1 s; between looks the last result stays.
            if (Time.time < _nextGlueLook)
            {
                return;
            }
            _nextGlueLook = Time.time + 0.1f;
            // The anchor is cleared on each look, so it holds only while something is still
            // touching.
            _anchor = ZDOID.None;
            _anchorPiece = null;
            Contraption held = hold.Go.GetComponent<Contraption>();
            // Only held pieces and contraptions can be glued; other bodies get no light.
            if (!Contraptions.On || hold.Piece == null && held == null)
            {
                ShowGlue(false, Vector3.zero);
                return;
            }
            Bounds box = Outline(hold);
            // The box is grown by 0.6 m on every side so near misses are found too; BoxGap then
            // measures the true gap and the smallest one that CloseEnough accepts wins.
            Collider[] touching = Physics.OverlapBox(box.center, box.extents + Vector3.one * 0.6f, Quaternion.identity,
                GlueMask(), QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 spot = Vector3.zero;
            foreach (Collider col in touching)
            {
                if (col == null || col.transform.IsChildOf(hold.Go.transform))
                {
                    continue;
                }
                Bounds other = col.bounds;
                float gap = UltrahandMath.BoxGap(box.min.x, box.min.y, box.min.z, box.max.x, box.max.y, box.max.z,
                    other.min.x, other.min.y, other.min.z, other.max.x, other.max.y, other.max.z);
                if (!UltrahandMath.CloseEnough(gap) || gap >= best)
                {
                    continue;
                }
                Contraption contraption = col.GetComponentInParent<Contraption>();
                Piece piece = contraption == null ? col.GetComponentInParent<Piece>() : null;
                // A held piece glues onto a contraption or another glueable piece, recording the
                // collider and transform Flush squares up to.
                if (hold.Piece != null)
                {
                    if (contraption != null && contraption.View != null && contraption.View.IsValid())
                    {
                        best = gap;
                        _anchor = contraption.View.GetZDO().m_uid;
                        _anchorName = Loc.T("ct_name");
                        _anchorShape = col;
                        _anchorFrame = contraption.transform;
                        spot = other.ClosestPoint(box.center);
                    }
                    else if (piece != null && piece != hold.Piece && GlueablePiece(piece))
                    {
                        best = gap;
                        _anchor = piece.GetComponent<ZNetView>().GetZDO().m_uid;
                        _anchorName = Local(piece.m_name);
                        _anchorShape = col;
                        _anchorFrame = piece.transform;
                        spot = other.ClosestPoint(box.center);
                    }
                }
                else if (piece != null && GlueablePiece(piece) && GrabCarry.Refused(player, piece, false) == null)
                {
                    // A held contraption takes the touched piece into itself instead: the anchor
                    // is its own id and the piece goes to _anchorPiece, subject to the same carry
                    // rules as a lift.
                    best = gap;
                    _anchor = held.View.GetZDO().m_uid;
                    _anchorPiece = piece;
                    _anchorName = Local(piece.m_name);
                    spot = other.ClosestPoint(box.center);
                }
            }
            // The light sits at the point of the winning collider's box nearest the held box's
            // centre.
            ShowGlue(_anchor != ZDOID.None, spot);
        }

        // ---------- letting go ---------------------------------------------------

        internal static void Release(Player player, bool glue)
        {
            // Shared state is cleared first, so the anchor used below is the local copy and a
            // nested call finds nothing held.
            Hold hold = _hold;
            _hold = null;
            Freezing = false;
            ZDOID anchor = _anchor;
            Piece anchorPiece = _anchorPiece;
            _anchor = ZDOID.None;
            _anchorPiece = null;
            ShowGlue(false, Vector3.zero);
            if (hold == null)
            {
                return;
            }
            if (hold.Glow != null)
            {
                UnityEngine.Object.Destroy(hold.Glow.gameObject);
            }
            // Gluing needs the release to ask for it, an anchor from the last look, contraptions
            // on and the network up.
            bool glued = glue && anchor != ZDOID.None && Contraptions.On && ZRoutedRpc.instance != null;
            if (hold.Body != null)
            {
                // A body without a grip has nothing to let go of.
                if (hold.Grip == null)
                {
                    return;
                }
                // A held contraption glued to a piece: the body is pinned where it is for 1 s
                // while the piece is asked into it. The wait has no object, so a refusal moves
                // nothing; from and to are both the piece's current pose.
                if (glued && anchorPiece != null && hold.Go != null)
                {
                    ZNetView pieceView = anchorPiece.GetComponent<ZNetView>();
                    if (pieceView != null && pieceView.IsValid())
                    {
                        hold.Grip.Target = hold.Body.position;
                        hold.Grip.Turn = hold.Body.rotation;
                        hold.Grip.Until = Time.time + 1f;
                        Vector3 at = anchorPiece.transform.position;
                        Quaternion turn = anchorPiece.transform.rotation;
                        int pieceRequest = ++_request;
                        Waits.Add(new Wait
                        {
                            Request = pieceRequest, Go = null, From = at, FromTurn = turn, Until = Time.time + 6f,
                            Name = Local(anchorPiece.m_name), Glue = true, Id = pieceView.GetZDO().m_uid, To = at, ToTurn = turn,
                        });
                        Contraptions.AskGlue(pieceRequest, pieceView.GetZDO().m_uid, at, turn, at, turn, anchor);
                        return;
                    }
                }
                // Otherwise the grip ends at once, and a remote owner is told to end its own.
                hold.Grip.Until = 0f;
                if (hold.View != null && hold.View.IsValid() && !hold.View.IsOwner())
                {
                    SendLet(hold.View);
                }
                return;
            }
            // Pieces get their colliders and wear flag back before any measuring, which is why
            // Dropped skips the piece's own colliders.
            Unfreeze(hold);
            if (hold.Go == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            Transform t = hold.Go.transform;
            // Flush squares the piece to its anchor before the pose is read.
            if (glued && RuneFeel.On)
            {
                Flush(hold, t);
            }
            Vector3 to = t.position;
            Quaternion toTurn = t.rotation;
            // An unglued piece is lowered onto the solid ground below; if it ends up where it
            // started, it is set exactly back and no request is sent.
            if (!glued)
            {
                to = Dropped(hold, to);
                t.position = to;
                if (GlueMath.Same(to.x, to.y, to.z, toTurn.x, toTurn.y, toTurn.z, toTurn.w,
                    hold.From.x, hold.From.y, hold.From.z, hold.FromTurn.x, hold.FromTurn.y, hold.FromTurn.z, hold.FromTurn.w))
                {
                    t.SetPositionAndRotation(hold.From, hold.FromTurn);
                    return;
                }
            }
            // Every sent move gets a 6 s wait; the piece already stands at its new pose, and
            // Restore moves it back if the request is refused or never answered.
            int request = ++_request;
            Waits.Add(new Wait
            {
                Request = request, Go = hold.Go, From = hold.From, FromTurn = hold.FromTurn, Until = Time.time + 6f,
                Name = hold.Name, Glue = glued, Id = hold.Id, To = to, ToTurn = toTurn,
            });
            if (glued)
            {
                Contraptions.AskGlue(request, hold.Id, hold.From, hold.FromTurn, to, toTurn, anchor);
                return;
            }
            Glue.Send(request, hold.Id, hold.From, hold.FromTurn, to, toTurn);
        }

        /// <summary>Squares a piece up to what it is glued onto and closes a small gap to it.</summary>
        private static void Flush(Hold hold, Transform t)
        {
            Transform frame = _anchorFrame;
            // Needs the collider and frame recorded for a held-piece anchor; otherwise the pose is
            // left as it is.
            if (frame == null || _anchorShape == null)
            {
                return;
            }
            // Rotation is squared to the anchor first; SyncTransforms then updates collider bounds
            // so the boxes are measured at the new rotation.
            t.rotation = RuneFeel.Squared(t.rotation, frame.rotation);
            Physics.SyncTransforms();
            // Both boxes are measured in the anchor's frame, so the closing vector is in that
            // frame and is rotated back to world space when applied.
            if (!RuneFeel.Box(hold.Go, frame, out Bounds mine) || !RuneFeel.Box(_anchorShape, frame, out Bounds theirs))
            {
                return;
            }
            Vector3 closing = RuneFeel.Closing(mine, theirs);
            // Gaps up to about 1.04 m (squared length 1.08) are closed and larger ones left;
            // Flushed counts every attempt that got this far, LastFlush only closed ones.
            if (closing.sqrMagnitude <= 1.08f)
            {
                t.position += frame.rotation * closing;
                LastFlush = closing.magnitude;
            }
            Flushed++;
        }

        /// <summary>Where a piece comes to rest on the solid ground below it.</summary>
        private static Vector3 Dropped(Hold hold, Vector3 at)
        {
            Bounds box = Outline(hold);
            // The ray starts 5 cm above the bottom of the box at its centre and reaches 60 m down;
            // the nearest hit that is not part of the piece and not on any rigidbody is the floor.
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(box.center.x, box.min.y + 0.05f, box.center.z), Vector3.down,
                60f, SolidMask(), QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            float floor = float.NaN;
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(hold.Go.transform)
                    || hit.collider.attachedRigidbody != null || hit.distance >= nearest)
                {
                    continue;
                }
                nearest = hit.distance;
                floor = hit.point.y;
            }
            // With no floor found the piece stays where it was let go.
            if (float.IsNaN(floor))
            {
                return at;
            }
            // It is only ever lowered: a box bottom at 3.2 and a floor at 1.0 move it down 2.2,
            // and a bottom already below the floor hit moves it by 0.
            return at + Vector3.down * Mathf.Max(0f, box.min.y - floor);
        }

        internal static bool Answer(int request, string why, ZDOID id)
        {
            // Matched by request number: a refusal puts the object back and names the reason, a
            // glue success is announced, a plain move success stays quiet. Returns false when no
            // wait matched.
            for (int i = 0; i < Waits.Count; i++)
            {
                Wait wait = Waits[i];
                if (wait.Request != request)
                {
                    continue;
                }
                Waits.RemoveAt(i);
                Player player = Player.m_localPlayer;
                if (why != null)
                {
                    Restore(wait);
                    Say(player, Loc.T(why, wait.Name));
                    Plugin.Log.LogInfo("Ultrahand move of " + id + " was refused: " + why + ".");
                }
                else if (wait.Glue)
                {
                    Say(player, Loc.T("uh_glued", wait.Name));
                    ZeldaTutorial.Mark(2);
                }
                return true;
            }
            if (request >= FirstRequest)
            {
                Plugin.Log.LogInfo("Ultrahand got an answer for request " + request + " it was no longer waiting for, said '" + why + "'.");
            }
            return false;
        }

        private static bool Landed(ZDO zdo, Wait wait)
        {
            Vector3 at = zdo.GetPosition();
            Quaternion turn = zdo.GetRotation();
            // GlueMath.Same compares the ZDO's stored pose with the pose that was asked for.
            return GlueMath.Same(at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w,
                wait.To.x, wait.To.y, wait.To.z, wait.ToTurn.x, wait.ToTurn.y, wait.ToTurn.z, wait.ToTurn.w);
        }

        private static void Restore(Wait wait)
        {
            // Waits with no object, such as a piece glued into a held contraption, restore
            // nothing.
            if (wait.Go != null)
            {
                wait.Go.transform.SetPositionAndRotation(wait.From, wait.FromTurn);
            }
        }

        /// <summary>Gives up on requests that had no answer in time.</summary>
        private static void Settle(Player player)
        {
            // Walks backwards so removing a timed-out wait does not skip the next one.
            for (int i = Waits.Count - 1; i >= 0; i--)
            {
                if (Time.time <= Waits[i].Until)
                {
                    continue;
                }
                Wait wait = Waits[i];
                Waits.RemoveAt(i);
                // An unanswered request is judged from the world: a glued object whose ZDO has
                // gone means it was taken in, a moved object standing at its target means it
                // moved, and anything else is put back.
                ZDO zdo = ZDOMan.instance != null && wait.Id != ZDOID.None ? ZDOMan.instance.GetZDO(wait.Id) : null;
                bool there = zdo != null && zdo.IsValid();
                if (wait.Glue && !there && wait.Id != ZDOID.None)
                {
                    Plugin.Log.LogInfo("Ultrahand had no answer for glue request " + wait.Request + " after " + 6f
                        + " s, but " + wait.Id + " is gone into the contraption, so it glued.");
                    Say(player, Loc.T("uh_glued", wait.Name));
                    ZeldaTutorial.Mark(2);
                }
                else if (!wait.Glue && there && Landed(zdo, wait))
                {
                    Plugin.Log.LogInfo("Ultrahand had no answer for move request " + wait.Request + ", but "
                        + wait.Id + " stands where it was put, so it moved.");
                }
                else
                {
                    Plugin.Log.LogInfo("Ultrahand had no answer for " + (wait.Glue ? "glue" : "move") + " request "
                        + wait.Request + " on " + wait.Id + " after " + 6f + " s, so it goes back.");
                    Restore(wait);
                    Say(player, Loc.T("grab_no_answer"));
                }
            }
        }

        // ---------- recall -------------------------------------------------------

        internal static void Lost(UltrahandTrail trail)
        {
            // Reports a lost recall, naming the trail's object, or an empty name when the trail is
            // null.
            Say(Player.m_localPlayer, Loc.T("uh_recall_lost", NameOf(trail != null ? trail.gameObject : null)));
        }

        private static GameObject AimBody(Player player)
        {
            // Uses the same aim as lifting but accepts only things with a rigidbody.
            GameObject go = Aim(player, out Vector3 point, out string why);
            if (go == null || go.GetComponent<Rigidbody>() == null)
            {
                return null;
            }
            return go;
        }

        internal static string Recall(Player player, GameObject target)
        {
            if (!On)
            {
                return "uh_off";
            }
            if (player == null || target == null)
            {
                return "uh_recall_nothing";
            }
            UltrahandTrail trail = target.GetComponent<UltrahandTrail>();
            // Pressing recall on a body already rewinding stops it, even during the cooldown.
            if (trail != null && trail.Rewinding)
            {
                trail.Stop(false);
                return "uh_recall_stopped";
            }
            // Recalls are at least 4 s apart.
            if (!UltrahandMath.Ready(Time.time, _nextRecall))
            {
                return "uh_recall_wait";
            }
            // The trail must hold at least two points and have moved recently.
            if (trail == null || trail.Count < 2 || !UltrahandMath.Fresh(Time.time, trail.LastMoved))
            {
                return "uh_recall_still";
            }
            string why = Allowed(player, target);
            if (why != null)
            {
                return why;
            }
            // A recall costs 10 stamina; a body currently held is dropped first.
            if (!player.HaveStamina(10f))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return "uh_tired";
            }
            if (_hold != null && _hold.Go == target)
            {
                Release(player, false);
            }
            player.UseStamina(10f);
            _nextRecall = Time.time + 4f;
            // Marks this peer as the one driving the rewind, and ownership is asked for if another
            // peer owns the body.
            trail.Mine = true;
            trail.Begin();
            ZNetView view = target.GetComponent<ZNetView>();
            if (view != null && !view.IsOwner())
            {
                AskOwn(view);
            }
            return null;
        }

        // ---------- ascend -------------------------------------------------------

        /// <summary>A free spot to stand on top of the roof right above the player.</summary>
        internal static bool Spot(Player player, out Vector3 to, out string why)
        {
            to = Vector3.zero;
            why = "uh_ascend_open";
            // The ray starts at head height, just under the player's height and at least 1 m above
            // the feet; the roof must be hit within 12 m and be near enough for RoofNear.
            Vector3 head = player.transform.position + Vector3.up * Mathf.Max(1f, player.GetHeight() - 0.1f);
            if (!Physics.Raycast(head, Vector3.up, out RaycastHit roof, 12f, SolidMask(), QueryTriggerInteraction.Ignore)
                || !UltrahandMath.RoofNear(head.y, roof.point.y))
            {
                return false;
            }
            why = "uh_ascend_blocked";
            // Casts down from ProbeHeight above the roof's underside back to it, collecting every
            // surface in between.
            float probe = UltrahandMath.ProbeHeight();
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(head.x, roof.point.y + probe, head.z), Vector3.down, probe,
                SolidMask(), QueryTriggerInteraction.Ignore);
            // Sorted by height, lowest first, so the lowest standable surface on top of the roof
            // is tried first.
            Array.Sort(hits, (a, b) => a.point.y.CompareTo(b.point.y));
            foreach (RaycastHit hit in hits)
            {
                // Surfaces on bodies, too steep to stand on, or not on top of the roof are
                // skipped.
                if (hit.collider == null || hit.collider.attachedRigidbody != null
                    || !UltrahandMath.Standable(hit.normal.y) || !UltrahandMath.OnTop(roof.point.y, hit.point.y))
                {
                    continue;
                }
                Vector3 feet = hit.point + Vector3.up * 0.05f;
                // A capsule of radius 0.35 from 0.45 m to 1.8 m above the feet must be clear of
                // solids; the first spot that fits wins.
                if (!Physics.CheckCapsule(feet + Vector3.up * 0.45f, feet + Vector3.up * 1.8000001f, 0.35f,
                    SolidMask(), QueryTriggerInteraction.Ignore))
                {
                    to = feet;
                    why = null;
                    return true;
                }
            }
            return false;
        }

        internal static string Ascend(Player player)
        {
            if (!On)
            {
                return "uh_off";
            }
            if (player == null || player.IsDead())
            {
                return "uh_ascend_open";
            }
            // Lifts are at least 3 s apart, and the cooldown starts only once a spot is found.
            if (!UltrahandMath.Ready(Time.time, _nextAscend))
            {
                return "uh_ascend_wait";
            }
            if (player.InInterior() || player.IsAttached() || player.IsTeleporting())
            {
                return "uh_ascend_inside";
            }
            Vector3 to;
            string why;
            if (!Spot(player, out to, out why))
            {
                return why;
            }
            _nextAscend = Time.time + 3f;
            if (_hold != null)
            {
                Release(player, false);
            }
            Quaternion turn = player.transform.rotation;
            // The move happens inside the fade, with the rotation taken now; the player's state is
            // checked again when it runs.
            UltrahandFade.Run(() => Lift(player, to, turn));
            return null;
        }

        private static void Lift(Player player, Vector3 to, Quaternion turn)
        {
            if (player == null || player.IsDead())
            {
                return;
            }
            // Transform and body are both set and the velocity zeroed, so no old momentum carries
            // over.
            player.transform.SetPositionAndRotation(to, turn);
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = to;
                body.linearVelocity = Vector3.zero;
            }
            // The recorded highest air altitude is reset to the new height.
            if (MaxAir != null)
            {
                MaxAir(player) = to.y;
            }
            Ascents++;
        }

        // ---------- fuse ---------------------------------------------------------

        private static bool MeleeItem(ItemDrop.ItemData item)
        {
            // Melee is decided by UltrahandMath from the item type and skill type.
            return item?.m_shared != null
                && UltrahandMath.Melee((int)item.m_shared.m_itemType, (int)item.m_shared.m_skillType);
        }

        /// <summary>The last melee weapon equipped, else the first one in the inventory.</summary>
        internal static ItemDrop.ItemData Weapon(Player player)
        {
            Inventory inventory = player?.GetInventory();
            if (inventory == null)
            {
                return null;
            }
            // The remembered weapon wins while it is still melee and still in the inventory.
            if (_lastWeapon != null && MeleeItem(_lastWeapon) && inventory.ContainsItem(_lastWeapon))
            {
                return _lastWeapon;
            }
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!MeleeItem(item))
                {
                    continue;
                }
                // Otherwise the top-most row wins, then the left-most slot: a weapon at (3,0)
                // beats one at (0,1).
                if (best == null || item.m_gridPos.y < best.m_gridPos.y
                    || item.m_gridPos.y == best.m_gridPos.y && item.m_gridPos.x < best.m_gridPos.x)
                {
                    best = item;
                }
            }
            return best;
        }

        /// <summary>The held item, else the nearest fusable one on the ground within reach.</summary>
        private static ItemDrop NearPart(Player player)
        {
            // A held dropped item is used first, whatever its distance.
            if (_hold != null && _hold.Go != null)
            {
                ItemDrop held = _hold.Go.GetComponent<ItemDrop>();
                if (held != null)
                {
                    return held;
                }
            }
            ItemDrop nearest = null;
            // Compared as squared distances: 9 is 3 m squared, the same radius as the sphere.
            float best = 9f;
            // Trigger colliders count too; only items that Source accepts as parts are kept.
            foreach (Collider col in Physics.OverlapSphere(player.transform.position, 3f, LayerMask.GetMask("item"),
                QueryTriggerInteraction.Collide))
            {
                ItemDrop drop = col != null ? col.GetComponentInParent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData == null)
                {
                    continue;
                }
                float distance = (drop.transform.position - player.transform.position).sqrMagnitude;
                if (distance <= best && Source(drop.m_itemData, null, out int element, out int percent))
                {
                    nearest = drop;
                    best = distance;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Drop prefab names that never count as monster parts, even when a monster drops them.
        /// </summary>
        private static readonly HashSet<string> NotMonster = new HashSet<string>(StringComparer.Ordinal)
        {
            "Coins", "Wood", "Stone", "Resin", "Flint", "Amber", "AmberPearl", "Ruby", "SilverNecklace",
            "Feathers", "Crystal", "Obsidian", "BlackMetalScrap", "IronScrap", "CopperScrap", "TinOre",
            "CopperOre", "IronOre", "SilverOre", "Tar",
        };

        /// <summary>
        /// For a part's prefab name: the health of the weakest monster seen dropping it and that
        /// monster's element.
        /// </summary>
        private struct PartSource
        {
            public float Health;
            public int Element;
        }

        private static readonly Dictionary<string, PartSource> Sources = new Dictionary<string, PartSource>(StringComparer.Ordinal);

        private static void Index()
        {
            // Runs once, after the scene exists, filling Sources from every non-player monster
            // prefab with a drop table.
            if (_indexed || ZNetScene.instance == null)
            {
                return;
            }
            _indexed = true;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                Character character = prefab.GetComponent<Character>();
                CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                if (character == null || drop == null || character is Player || drop.m_drops == null)
                {
                    continue;
                }
                // The element comes from the monster's own weapons and applies to every part it
                // drops.
                int element = ElementOf(prefab.GetComponent<Humanoid>());
                foreach (CharacterDrop.Drop part in drop.m_drops)
                {
                    if (part == null || part.m_prefab == null)
                    {
                        continue;
                    }
                    string name = part.m_prefab.name;
                    PartSource had;
                    if (!Sources.TryGetValue(name, out had) || character.m_health < had.Health)
                    {
                        // Lowest health the monster was ever seen with.
                        Sources[name] = new PartSource { Health = character.m_health, Element = element };
                    }
                }
            }
        }

        /// <summary>The strongest elemental damage on a humanoid's own weapons, or 0.</summary>
        private static int ElementOf(Humanoid who)
        {
            if (who == null)
            {
                return 0;
            }
            // Damages are summed per type over default items and random weapons; entries without
            // item data add nothing, and UltrahandMath.Element picks from the totals.
            float fire = 0f, frost = 0f, lightning = 0f, poison = 0f, spirit = 0f;
            var gear = new List<GameObject>();
            if (who.m_defaultItems != null)
            {
                gear.AddRange(who.m_defaultItems);
            }
            if (who.m_randomWeapon != null)
            {
                gear.AddRange(who.m_randomWeapon);
            }
            foreach (GameObject entry in gear)
            {
                ItemDrop drop = entry != null ? entry.GetComponent<ItemDrop>() : null;
                HitData.DamageTypes hit = drop?.m_itemData?.m_shared != null ? drop.m_itemData.m_shared.m_damages : new HitData.DamageTypes();
                fire += hit.m_fire;
                frost += hit.m_frost;
                lightning += hit.m_lightning;
                poison += hit.m_poison;
                spirit += hit.m_spirit;
            }
            return UltrahandMath.Element(fire, frost, lightning, poison, spirit);
        }

        /// <summary>What <paramref name="part" /> counts as and how strong its bonus is.</summary>
        private static bool Source(ItemDrop.ItemData part, ItemDrop.ItemData weapon, out int element, out int percent)
        {
            element = 0;
            percent = 0;
            if (part?.m_shared == null)
            {
                return false;
            }
            // Index runs here, so Sources is filled before the first lookup.
            Index();
            string prefab = part.m_dropPrefab != null ? part.m_dropPrefab.name : "";
            bool trophy = part.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
            bool material = part.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
            // Only trophies and materials can be parts, and never the listed common drops.
            if (NotMonster.Contains(prefab) || (!trophy && !material))
            {
                return false;
            }
            PartSource from;
            // A material must come from a known monster; an unknown trophy still counts, with
            // health 0 and no element.
            if (!Sources.TryGetValue(prefab, out from))
            {
                if (!trophy)
                {
                    return false;
                }
                from = new PartSource { Health = 0f, Element = 0 };
            }
            element = from.Element;
            // With no element from the monster, the weapon's own physical damages decide; with no
            // weapon given, all three are 0.
            if (element == 0)
            {
                HitData.DamageTypes hit = weapon?.m_shared != null ? weapon.m_shared.m_damages : new HitData.DamageTypes();
                element = UltrahandMath.Physical(hit.m_blunt, hit.m_slash, hit.m_pierce);
            }
            // The percent depends on the weakest dropper's health and on whether the part is a
            // trophy.
            percent = UltrahandMath.Percent(from.Health, trophy);
            return true;
        }

        internal static string ElementName(int element)
        {
            // Codes 1 to 5 are elements, 6 blunt, 8 pierce; every other code, 0 and 7 included,
            // reads as slash, matching FusedDamage.
            switch (element)
            {
                case 1: return Local("$inventory_fire");
                case 2: return Local("$inventory_frost");
                case 3: return Local("$inventory_lightning");
                case 4: return Local("$inventory_poison");
                case 5: return Local("$inventory_spirit");
                case 6: return Local("$inventory_blunt");
                case 8: return Local("$inventory_pierce");
                default: return Local("$inventory_slash");
            }
        }

        /// <summary>Fuses a monster part into the weapon, or takes an existing fusion off it, and
        /// says how it went.</summary>
        internal static string Fuse(Player player, ItemDrop.ItemData weapon, ItemDrop part)
        {
            string why = FuseWhy(player, weapon, part, out string weaponName, out string partName,
                out int percent, out int element);
            // The reply key is shown with weapon name, part name, percent and element name; values
            // not reached stay empty or 0.
            Say(player, Loc.T(why, weaponName, partName, percent, ElementName(element)));
            return why;
        }

        private static string FuseWhy(Player player, ItemDrop.ItemData weapon, ItemDrop part, out string weaponName, out string partName, out int percent, out int element)
        {
            weaponName = partName = "";
            percent = element = 0;
            if (!On)
            {
                return "uh_off";
            }
            if (player == null)
            {
                return "uh_fuse_no_weapon";
            }
            if (weapon == null)
            {
                weapon = Weapon(player);
            }
            if (!MeleeItem(weapon))
            {
                return "uh_fuse_no_weapon";
            }
            weaponName = Local(weapon.m_shared.m_name);
            // Pressing fuse on a fused weapon takes the fusion off, before any part is looked for.
            if (weapon.m_customData.ContainsKey("MP_fuse"))
            {
                weapon.m_customData.Remove("MP_fuse");
                return "uh_fuse_removed";
            }
            if (part == null)
            {
                part = NearPart(player);
            }
            if (part == null || part.m_itemData == null)
            {
                return "uh_fuse_no_part";
            }
            partName = Local(part.m_itemData.m_shared.m_name);
            if (!Source(part.m_itemData, weapon, out element, out percent))
            {
                return "uh_fuse_not_part";
            }
            string prefab = Utils.GetPrefabName(part.gameObject);
            // A held part is dropped first, so the hold does not outlive the item.
            if (_hold != null && _hold.Go == part.gameObject)
            {
                Release(player, false);
            }
            // If the part cannot be taken now, the fusion waits up to 2 s in _fuse for FuseRetry;
            // a newer wait replaces an older one.
            if (!part.RemoveOne())
            {
                _fuse = new FuseWait
                {
                    Part = part, Weapon = weapon, Element = element, Percent = percent,
                    Source = prefab, PartName = partName, Until = Time.time + 2f,
                };
                return "uh_fuse_wait";
            }
            // The code is stored on the weapon item itself.
            weapon.m_customData["MP_fuse"] = UltrahandMath.Encode(element, percent, prefab);
            return "uh_fuse_done";
        }

        /// <summary>Tries again to take a part that could not be removed at once, for a short while.</summary>
        private static void FuseRetry(Player player)
        {
            FuseWait wait = _fuse;
            if (wait == null)
            {
                return;
            }
            // Gives up when the part is gone, time has run out or the hand was turned off.
            if (wait.Part == null || Time.time > wait.Until || !On)
            {
                _fuse = null;
                return;
            }
            if (!wait.Part.RemoveOne())
            {
                return;
            }
            _fuse = null;
            wait.Weapon.m_customData["MP_fuse"] = UltrahandMath.Encode(wait.Element, wait.Percent, wait.Source);
            Say(player, Loc.T("uh_fuse_done", Local(wait.Weapon.m_shared.m_name), wait.PartName,
                wait.Percent, ElementName(wait.Element)));
        }

        internal static bool Fused(ItemDrop.ItemData item, out int element, out int percent)
        {
            element = 0;
            percent = 0;
            // Only a code that Decode accepts counts as fused.
            return item?.m_customData != null && item.m_customData.TryGetValue("MP_fuse", out string code)
                && UltrahandMath.Decode(code, out element, out percent, out _);
        }

        internal static string HoverText(Player player)
        {
            if (!On)
            {
                return null;
            }
            string use = RuneHand.AttackName();
            if (_hold != null)
            {
                // While holding: the glue hint when an anchor is ready, else the hold hint, plus a
                // glue tip for pieces and contraptions.
                if (_anchor != ZDOID.None)
                {
                    return Loc.T("uh_hover_glue", _hold.Name, _anchorName, use);
                }
                string text = Loc.T("uh_hover_hold", _hold.Name, use, KeyText(TurnLeftKey), KeyText(TurnRightKey));
                if (_hold.Piece != null || _hold.Go != null && _hold.Go.GetComponent<Contraption>() != null)
                {
                    text += "\n" + Loc.T("zx_hold_glue_tip");
                }
                return text;
            }
            if (GrabCarry.Carrying || GrabCarry.Waiting)
            {
                return null;
            }
            // Aiming is redone at most every 0.25 s; between refreshes the cached text is
            // returned.
            if (Time.time >= _nextHover)
            {
                _nextHover = Time.time + 0.25f;
                GameObject go = Aim(player, out Vector3 point, out string why);
                if (go != null)
                {
                    Contraption contraption = go.GetComponent<Contraption>();
                    _hoverText = Loc.T("uh_hover_lift", contraption != null ? contraption.GetHoverText() : NameOf(go), use);
                    if (contraption != null && Contraptions.AimedPart(player) != null)
                    {
                        _hoverText += "\n" + Loc.T("zx_body_apart", RuneHand.BackName());
                    }
                }
                else
                {
                    // Plain nothing-there results show a tutorial nudge or nothing; real refusals
                    // show their reason with the thing's name.
                    _hoverText = why == "uh_nothing" || why == "uh_cant" ? ZeldaTutorial.Nudge(player) ?? "" : Loc.T(why, _whyName);
                }
            }
            return _hoverText;
        }

        /// <summary>
        /// Accessors for private game fields; each is null when the field cannot be found, and the
        /// code checks for that before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> PlacePressed =
            SafeAccess.FieldRef<Player, float>("m_placePressedTime");
        private static readonly AccessTools.FieldRef<Character, float> MaxAir =
            SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");

        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        private static void Watch(Player __instance)
        {
            // Only the local player drives the hand.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            Tick(__instance);
        }

        /// <summary>No crouch or auto-run while something is held.</summary>
        [HarmonyPatch(typeof(Player), "SetControls"), HarmonyPrefix]
        private static void NoRunWhileHolding(Player __instance, ref bool crouch, ref bool autoRun)
        {
            // Crouch and auto-run are cleared for the local player while something is held.
            if (_hold != null && __instance == Player.m_localPlayer)
            {
                crouch = false;
                autoRun = false;
            }
        }

        /// <summary>Keeps the build placement from taking the same click as a lift.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement"), HarmonyPostfix]
        private static void EatPlace(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || PlacePressed == null)
            {
                return;
            }
            // Runs on every frame while holding, and once right after a grab through _eat, so the
            // lift click never places a build piece.
            if (_hold != null || _eat)
            {
                _eat = false;
                // -9999 makes the placement press look long past.
                PlacePressed(__instance) = -9999f;
            }
        }

        private static bool _reading;
        private static bool _eat;

        /// <summary>
        /// Zeroes the mousewheel for everyone else while something is held; the hand's own read
        /// still sees it.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel"), HarmonyPostfix]
        private static void KeepTheWheel(ref float __result)
        {
            // With nothing held, or while the hand itself is reading, the wheel passes through;
            // otherwise every other reader sees 0.
            if (_reading || __result == 0f || _hold == null)
            {
                return;
            }
            __result = 0f;
        }

        /// <summary>Holds the camera still while the held thing is turned freely.</summary>
        [HarmonyPatch(typeof(Player), "SetMouseLook"), HarmonyPrefix]
        private static void HoldTheLook(Player __instance, ref Vector2 mouseLook)
        {
            // Only while the free-turn key is down and something is held.
            if (Freezing && _hold != null && __instance == Player.m_localPlayer)
            {
                mouseLook = Vector2.zero;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "EquipItem"), HarmonyPostfix]
        private static void RememberWeapon(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only successful equips of melee weapons by the local player are remembered.
            if (__result && __instance != null && __instance == Player.m_localPlayer && MeleeItem(item))
            {
                _lastWeapon = item;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) }), HarmonyPostfix]
        private static void FusedDamage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            // Fused weapons add nothing while the hand is off; the tooltip then says so.
            if (!On || !Fused(__instance, out int element, out int percent))
            {
                return;
            }
            // The bonus is worked from the total of all eight damage types and the percent, then
            // added to the single type given by the fusion's element.
            float bonus = UltrahandMath.Bonus(__result.m_blunt + __result.m_slash + __result.m_pierce + __result.m_fire
                + __result.m_frost + __result.m_lightning + __result.m_poison + __result.m_spirit, percent);
            switch (element)
            {
                case 1: __result.m_fire += bonus; return;
                case 2: __result.m_frost += bonus; return;
                case 3: __result.m_lightning += bonus; return;
                case 4: __result.m_poison += bonus; return;
                case 5: __result.m_spirit += bonus; return;
                case 6: __result.m_blunt += bonus; return;
                case 8: __result.m_pierce += bonus; return;
                default: __result.m_slash += bonus; return;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }), HarmonyPostfix]
        private static void FusedTip(ItemDrop.ItemData item, bool appending, ref string __result)
        {
            // Nothing is added when appending is set.
            if (appending || !Fused(item, out int element, out int percent))
            {
                return;
            }
            // The weapon's shown name comes from a per-element key wrapped around its own name.
            string name = Loc.T("uh_fuse_name_" + element, Local(item.m_shared.m_name));
            string tip = Loc.T("uh_fuse_tip", name, percent, ElementName(element));
            if (!On)
            {
                tip += " " + Loc.T("uh_fuse_sleeping");
            }
            // The fuse line is appended after a blank line, in its own colour.
            __result += "\n\n<color=#7FDFFF>" + tip + "</color>";
        }
    }
}
