/*
 * Registers a buildable light cloned from the dvergr lantern pole and runs each placed copy.
 * Register removes every light from the clone along with its flicker and LOD components. It then
 * restyles the clone, adds one disabled point light at a height taken from the model's bounds, and
 * attaches RuneLight. Apply enables the piece only while the feature is on and the boss gate is
 * beaten. Each RuneLight keeps its state as an int under MP_rl_state in its ZDO. Once a second,
 * the owner draws power from nearby battery posts and writes the new state, and every copy then
 * shows or hides its glow and sparks from that shared value.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class RuneLights
    {
        /// <summary>
        /// Stays null until assigned, and On reads false until then.
        /// </summary>
        internal static Synced<bool> Enabled;
        private const string From = "piece_dvergr_lantern_pole";
        private const string Gate = "defeated_bonemass";

        internal const string GlowName = "runaljos_glow";
        /// <summary>
        /// Target height handed to ContraptionLooks.Replace when the look is swapped.
        /// </summary>
        internal const float LampHeight = 1.6f;
        /// <summary>
        /// The fraction of the bounds height where the glow sits when Replace reports a tall model.
        /// </summary>
        internal const float LampAt = 0.62f;

        private static Piece _piece;
        private static bool _registered;

        internal static bool On => DeviceBattery.On && Enabled != null && Enabled.Value;

        /// Cloned from the dvergr lantern pole, with its own lights replaced by one glow.
        internal static void Register()
        {
            // The flag is set before the lookup, so a failed registration is not retried on later
            // calls.
            if (_registered) return;
            _registered = true;
            var from = PrefabManager.Instance.GetPrefab(From);
            if (from == null)
            {
                Plugin.Log.LogWarning("Could not find '" + From + "', so the Runaljos light is left out.");
                return;
            }
            var prefab = PrefabManager.Instance.CreateClonedPrefab("MP_Rune_Runaljos", From);
            if (prefab == null || prefab.GetComponent<Piece>() == null) return;
            // Includes inactive children, so disabled lights are removed too.
            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                foreach (var flicker in light.GetComponents<LightFlicker>()) Object.DestroyImmediate(flicker);
                foreach (var lod in light.GetComponents<LightLod>()) Object.DestroyImmediate(lod);
                Object.DestroyImmediate(light);
            }
            var tall = ContraptionLooks.Replace(prefab, "Runaljos", LampHeight);
            var bounds = VehicleLooks.Measure(prefab.transform);
            // Bounds count as measured only when their squared size exceeds 0.01; otherwise a
            // fixed height of 2 is used.
            var saved = bounds.size.sqrMagnitude > 0.01f;
            // Example: min.y 0 and size.y 3 give 1.86 for a tall model; a max.y of 3 gives 2.7
            // otherwise.
            var top = saved ? (tall ? bounds.min.y + bounds.size.y * LampAt : bounds.max.y - 0.3f) : 2f;
            var glow = new GameObject(GlowName);
            glow.transform.SetParent(prefab.transform, false);
            glow.transform.localPosition = new Vector3(0f, top, 0f);
            var fromGlow = glow.AddComponent<Light>();
            fromGlow.type = LightType.Point;
            fromGlow.color = new Color(1f, 0.82f, 0.6f);
            fromGlow.range = 16f;
            fromGlow.intensity = 1.1f;
            fromGlow.shadows = LightShadows.None;
            // Starts off; RuneLight.Show switches it on when the light is lit.
            fromGlow.enabled = false;
            prefab.AddComponent<RuneLight>();
            prefab.GetComponent<Piece>().m_allowedInDungeons = false;

            const bool local = false;
            var config = new PieceConfig
            {
                Name = Loc.Token("rune_light_name"),
                Description = Loc.Token("rune_light_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Icon = from.GetComponent<Piece>() != null ? from.GetComponent<Piece>().m_icon : null,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Bronze", Amount = 1, Recover = true },
                    new RequirementConfig { Item = "FineWood", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 2, Recover = true }
                }
            };
            var custom = new CustomPiece(prefab, local, config);
            // Open is handed to Features.TrackGated as this piece's gate.
            Features.TrackGated(custom, Open);
            // _piece is set only when AddPiece succeeds, so Apply does nothing otherwise.
            if (PieceManager.Instance.AddPiece(custom))
            {
                _piece = custom.Piece;
                Apply();
                Plugin.Log.LogInfo("Registered the Runaljos light.");
            }
        }

        private static bool Open() => On && BossGates.Beaten(Gate);

        internal static void Apply()
        {
            // Can be called again to refresh the piece's build availability after the setting or
            // the boss state changes.
            if (_piece != null) _piece.m_enabled = Open();
        }
    }

    internal sealed class RuneLight : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Holds every awake instance; OnDestroy removes them again.
        /// </summary>
        internal static readonly System.Collections.Generic.List<RuneLight> All =
            new System.Collections.Generic.List<RuneLight>();
        private ZNetView _view;
        private Piece _piece;
        private Light _glow;
        private ParticleSystem[] _sparks;
        /// <summary>
        /// _next is when the next once-a-second pass runs, and _last is when the previous one ran.
        /// </summary>
        private float _next, _last;
        /// <summary>
        /// _first forces the first Show to apply even when lit matches the default false.
        /// </summary>
        private bool _shown, _first = true;

        internal float Drawn { get; private set; }
        /// <summary>
        /// Reads 0 when the view is missing or invalid.
        /// </summary>
        internal int State => _view != null && _view.IsValid() ? _view.GetZDO().GetInt("MP_rl_state", 0) : 0;
        internal bool Lit => RuneLights.On && RuneW1Math.Lit(State);
        internal bool Shown => _shown;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            var glow = transform.Find(RuneLights.GlowName);
            _glow = glow != null ? glow.GetComponent<Light>() : null;
            _sparks = GetComponentsInChildren<ParticleSystem>(true);
            _last = Time.time;
            // A random offset of up to a second spreads the instances' passes across frames.
            _next = Time.time + Random.Range(0f, 1f);
            All.Add(this);
        }

        private void OnDestroy() => All.Remove(this);

        private void Update()
        {
            if (Time.time < _next || _view == null || !_view.IsValid()) return;
            _next = Time.time + 1f;
            // Usually about one second, but shorter after Interact resets _next to zero.
            var dt = Time.time - _last;
            _last = Time.time;
            // Only the owner, and never a dedicated server, computes and writes state; other
            // copies just display it.
            if (_view.IsOwner() && !Headless()) Tick(dt);
            Show(Lit);
        }

        internal void Tick(float seconds)
        {
            var zdo = _view.GetZDO();
            var state = zdo.GetInt("MP_rl_state", 0);
            var off = RuneW1Math.HandOff(state);
            var feeding = false;
            // Power is requested only when WantsPower allows it; Drawn accumulates only draws that
            // were fed.
            if (RuneW1Math.WantsPower(RuneLights.On, state))
            {
                var draw = RuneW1Math.LightDraw(seconds);
                feeding = BatteryPosts.PowerNear(transform.position, draw);
                if (feeding) Drawn += draw;
            }
            var should = RuneW1Math.LightState(off, feeding);
            // The ZDO is written only on a change.
            if (should != state) zdo.Set("MP_rl_state", should);
        }

        private static bool Headless() => ZNet.instance != null && ZNet.instance.IsDedicated();

        /// Called every Update; act only on a change.
        private void Show(bool lit)
        {
            // Returns early unless the lit value changed, except on the first call.
            if (lit == _shown && !_first) return;
            _first = false;
            _shown = lit;
            if (_glow != null)
            {
                _glow.intensity = RuneW1Math.LightIntensity(1.1f);
                _glow.shadows = LightShadows.None;
                _glow.enabled = lit;
            }
            if (_sparks == null) return;
            foreach (var spark in _sparks)
            {
                if (spark == null) continue;
                // StopEmittingAndClear also removes particles already alive, so the sparks vanish
                // at once.
                if (lit) spark.Play(false);
                else spark.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Falls back to the name token when there is no Piece.
        /// </summary>
        public string GetHoverName() => _piece != null ? global::Localization.instance.Localize(_piece.m_name) : Loc.T("rune_light_name");

        public string GetHoverText()
        {
            var name = GetHoverName();
            // When the feature is off, only that line is shown after the name.
            if (!RuneLights.On) return name + "\n" + Loc.T("rune_light_off_server");
            var state = State;
            if (RuneW1Math.HandOff(state)) name += "\n" + Loc.T("rune_light_dark");
            else if (RuneW1Math.Lit(state)) name += "\n" + Loc.T("rune_light_lit");
            else name += "\n" + Loc.T("rune_light_nopower", Mathf.RoundToInt(8f));
            // The use hint appears only when the ward check passes, which is checked here without
            // the flag Interact sets.
            if (PrivateArea.CheckAccess(transform.position, 0f, false, false))
                name += "\n" + global::Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") +
                    Loc.T(RuneW1Math.HandOff(state) ? "rune_light_turn_on" : "rune_light_turn_off");
            return name;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses, non-player users, remote players and invalid views are not handled.
            if (hold || !(user is Player player) || player != Player.m_localPlayer ||
                _view == null || !_view.IsValid()) return false;
            if (!RuneLights.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("rune_light_off_server"));
                return true;
            }
            // Access denied still reports the interaction as handled, but changes nothing.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            if (!_view.IsOwner()) _view.ClaimOwnership();
            // If ownership could not be claimed yet, nothing is written.
            if (!_view.IsOwner()) return true;
            var zdo = _view.GetZDO();
            var state = zdo.GetInt("MP_rl_state", 0);
            // The new hand-off value is the inverse of the old one.
            var off = !RuneW1Math.HandOff(state);
            // Switching off never stays lit, and switching on keeps the previous lit value until
            // the next Tick re-evaluates power.
            zdo.Set("MP_rl_state", RuneW1Math.LightState(off, !off && RuneW1Math.Lit(state)));
            // Forces the next Update to tick and show the change immediately.
            _next = 0f;
            player.Message(MessageHud.MessageType.Center,
                Loc.T(off ? "rune_light_switched_off" : "rune_light_switched_on"));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;
    }
}
