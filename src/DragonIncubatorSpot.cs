using System;
using System.Globalization;
using UnityEngine;

namespace CysaRa.Content
{
    // The spot on the pillar: stands where an egg sits and carries it - heat keeps one that's
    // still growing, and a full one hatches - and takes an egg off when somebody with
    // building rights uses it.
    internal sealed class DragonIncubatorSpot : MonoBehaviour
    {
        internal ZNetView View;
        internal Fireplace Fire;

        private Transform _eggSpot;
        private Transform _figureSpot;
        private GameObject _egg;
        private GameObject _figure;
        private Light _lamp;
        private MaterialPropertyBlock _block;
        private Renderer[] _shell = new Renderer[0];
        private string _shown = "";
        private Color _glow = Color.white;
        private float _next;
        private static bool _toldLook;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Fire = GetComponent<Fireplace>();
            _eggSpot = transform.Find("MP_IncubatorEggSpot");
            _figureSpot = transform.Find("MP_IncubatorFigureSpot");
            if (View == null || View.GetZDO() == null) return;
            View.Register<ZPackage>("MP_IncubatorEgg", OnEgg);
            WearNTear worn = GetComponent<WearNTear>();
            if (worn != null) worn.m_onDestroyed += OnWrecked;
        }

        // When the pillar is broken the egg on it comes off with it - on the owner, which is
        // the one that writes to the ZDO. The egg keeps the warmth it had.
        private void OnWrecked()
        {
            if (View == null || !View.IsValid() || !View.IsOwner()) return;
            ZDO at = View.GetZDO();
            string egg = at.GetString(DragonIncubator.EggHash, "");
            if (string.IsNullOrEmpty(egg)) return;
            int quality = at.GetInt(DragonIncubator.QualityHash, 1);
            float warm = at.GetFloat(DragonIncubator.WarmHash, 0f);
            at.Set(DragonIncubator.EggHash, "");
            at.Set(DragonIncubator.WarmHash, 0f);
            Drop(egg, quality, warm);
        }

        private void OnDestroy() { Clear(); }

        private void Update()
        {
            if (Time.time < _next || View == null || !View.IsValid()) return;
            _next = Time.time + 1f;
            if (View.IsOwner()) Tick();
            if (!Jotunn.Managers.GUIManager.IsHeadless()) Look();
        }

        private void Tick()
        {
            ZDO at = View.GetZDO();
            DateTime now = ZNet.instance.GetTime();
            long last = at.GetLong(ZDOVars.s_lastTime, now.Ticks);
            at.Set(ZDOVars.s_lastTime, now.Ticks);

            double seconds = Math.Max(0d, (now - new DateTime(last)).TotalSeconds);
            float fuel = at.GetFloat(ZDOVars.s_fuel, 0f);
            // The pillar's own fire is what warms the egg: its fuel is what it counts.
            bool burning = Fire != null && Fire.IsBurning();
            float warmth = 0f;
            if (burning && Fire != null)
            {
                bool praed = Fire.m_infiniteFuel;
                warmth = DragonIncubatorMath.Burn(seconds, fuel, DragonIncubator.PerFuel, praed, out float left);
                if (!praed && !Mathf.Approximately(left, fuel))
                    at.Set(ZDOVars.s_fuel, left);
            }

            string egg = at.GetString(DragonIncubator.EggHash, "");
            if (string.IsNullOrEmpty(egg) || warmth <= 0f || !DragonIncubator.Growing) return;
            float grow = DragonIncubator.GrowTime(egg);
            float plus = DragonIncubatorMath.Grow(at.GetFloat(DragonIncubator.WarmHash, 0f), warmth, grow);
            at.Set(DragonIncubator.WarmHash, plus);
            if (DragonIncubatorMath.Ready(plus, grow))
                Hatch(egg, at.GetInt(DragonIncubator.QualityHash, 1));
        }

        // A clear step in front of the pillar for the little dragon to walk onto.
        private Vector3 Front()
        {
            Vector3 at = transform.position + transform.forward * 1.4f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float y))
                at.y = Mathf.Max(y, transform.position.y) + 0.1f;
            return at;
        }

        private Vector3 NestPoint => _eggSpot != null ? _eggSpot.position : transform.position + Vector3.up;

        private void Hatch(string egg, int quality)
        {
            EggGrow grow = DragonIncubator.GrowOf(egg);
            if (grow == null || grow.m_grownPrefab == null) return;
            // Clear the nest first so the same egg can't hatch twice.
            ZDO at = View.GetZDO();
            at.Set(DragonIncubator.EggHash, "");
            at.Set(DragonIncubator.QualityHash, 0);
            at.Set(DragonIncubator.WarmHash, 0f);

            Quaternion facing = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            GameObject baby = UnityEngine.Object.Instantiate(grow.m_grownPrefab, Front(), facing);
            if (grow.m_hatchEffect != null)
                grow.m_hatchEffect.Create(NestPoint, facing);

            // The hatchling takes the egg's tameness and level.
            Character character = baby != null ? baby.GetComponent<Character>() : null;
            if (character == null) return;
            character.SetTamed(grow.m_tamed);
            TameFamily.Egg = grow;
            try { character.SetLevel(Mathf.Max(1, quality)); }
            finally { TameFamily.Egg = null; }
            // Its owner is the closest player.
            if (TamerSteward.On)
                TamerSteward.MakeOwner(AnimalLabels.Zdo(character), TamerSteward.Closest(character.transform.position));
        }

        // ---- laying an egg on the pillar, and taking it off ---------------------------------

        // Called on the client that uses the pillar: checks the item, takes it out, and tells
        // the owner.
        internal bool Lay(Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null || item == null || View == null || !View.IsValid()) return false;
            if (!DragonIncubator.Hatches(item))
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("incubator_wont_hatch"));
                return true;
            }
            // One egg at a time: swapping needs the old one off first.
            if (!string.IsNullOrEmpty(View.GetZDO().GetString(DragonIncubator.EggHash, "")))
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("incubator_has_egg"));
                return true;
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            if (!View.HasOwner()) View.ClaimOwnership();

            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_quality);
            pkg.Write(DragonIncubator.WarmOf(item));
            user.GetInventory().RemoveItem(item, 1);
            View.InvokeRPC("MP_IncubatorEgg", pkg);
            user.Message(MessageHud.MessageType.Center, Loc.T("incubator_laid", item.m_shared.m_name));
            return true;
        }

        internal bool Take(Humanoid user)
        {
            if (user == null || View == null || !View.IsValid()
                || string.IsNullOrEmpty(View.GetZDO().GetString(DragonIncubator.EggHash, ""))) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            if (!View.HasOwner()) View.ClaimOwnership();
            ZPackage pkg = new ZPackage();
            pkg.Write(2);
            View.InvokeRPC("MP_IncubatorEgg", pkg);
            return true;
        }

        // On the owner: lays a new egg on an empty nest, or hands back what was there.
        private void OnEgg(long sender, ZPackage pkg)
        {
            if (View == null || !View.IsValid() || !View.IsOwner() || pkg == null) return;
            ZDO at = View.GetZDO();
            int cmd = pkg.ReadInt();
            if (cmd == 1)
            {
                string egg = pkg.ReadString();
                int quality = pkg.ReadInt();
                float warm = pkg.ReadSingle();
                // The nest is already taken: the egg that arrived is dropped back out.
                if (!string.IsNullOrEmpty(at.GetString(DragonIncubator.EggHash, "")))
                {
                    Drop(egg, quality, warm);
                    return;
                }
                at.Set(DragonIncubator.EggHash, egg);
                at.Set(DragonIncubator.QualityHash, quality);
                at.Set(DragonIncubator.WarmHash, Mathf.Clamp(warm, 0f, DragonIncubator.GrowTime(egg)));
                if (Fire != null && Fire.m_fuelAddedEffects != null)
                    Fire.m_fuelAddedEffects.Create(NestPoint, transform.rotation);
            }
            else if (cmd == 2)
            {
                string egg = at.GetString(DragonIncubator.EggHash, "");
                if (string.IsNullOrEmpty(egg)) return;
                int quality = at.GetInt(DragonIncubator.QualityHash, 1);
                float warm = at.GetFloat(DragonIncubator.WarmHash, 0f);
                at.Set(DragonIncubator.EggHash, "");
                at.Set(DragonIncubator.QualityHash, 0);
                at.Set(DragonIncubator.WarmHash, 0f);
                Drop(egg, quality, warm);
            }
        }

        // Hand an egg back out, with the warmth it had.
        private void Drop(string egg, int quality, float warm)
        {
            GameObject prefab = DragonIncubator.EggPrefab(egg);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogWarning("The dragon egg incubator held " + egg + ", which this game no longer knows, so it could not give it back.");
                return;
            }
            ItemDrop.ItemData back = drop.m_itemData.Clone();
            back.m_dropPrefab = prefab;
            back.m_stack = 1;
            back.m_quality = Mathf.Max(1, quality);
            if (warm > 0f) back.m_customData["MP_incub_warm"] = warm.ToString("0.#", CultureInfo.InvariantCulture);
            else back.m_customData.Remove("MP_incub_warm");

            Vector3 out_ = NestPoint + transform.forward * 0.7f + Vector3.up * 0.2f;
            ItemDrop.DropItem(back, 1, out_, transform.rotation);
        }

        // ---- the mesh the egg is carried on --------------------------------------------------

        // Each client reads the nest's own word and builds what it shows.
        private void Look()
        {
            try
            {
                ZDO at = View.GetZDO();
                string egg = at.GetString(DragonIncubator.EggHash, "");
                if (egg != _shown) Show(egg);
                if (_egg == null) return;

                float share = DragonIncubatorMath.Share(at.GetFloat(DragonIncubator.WarmHash, 0f), DragonIncubator.GrowTime(egg));
                bool burning = Fire != null && Fire.IsBurning() && DragonIncubator.Growing;
                // Brighter as it nears the hatch, dimmer without a fire.
                Color glow = _glow * DragonIncubatorMath.Glow(share, burning);
                if (_block == null) _block = new MaterialPropertyBlock();
                foreach (Renderer shell in _shell)
                {
                    if (shell == null) continue;
                    shell.GetPropertyBlock(_block);
                    _block.SetColor(LegendLit.Emission, glow);
                    shell.SetPropertyBlock(_block);
                }
                if (_lamp != null) _lamp.intensity = DragonIncubatorMath.Lamp(share, burning);
            }
            catch (Exception error)
            {
                // A nest that can't show its light still hatches, and says so once rather
                // than every second it fails to show.
                if (!_toldLook)
                {
                    _toldLook = true;
                    Plugin.Log.LogWarning("The dragon egg incubator could not show its egg, so it stays plain. Hatching still works. " + error.Message);
                }
                _shown = View.GetZDO().GetString(DragonIncubator.EggHash, "");
            }
        }

        private void Clear()
        {
            if (_egg != null) UnityEngine.Object.Destroy(_egg);
            if (_figure != null) UnityEngine.Object.Destroy(_figure);
            if (_lamp != null) UnityEngine.Object.Destroy(_lamp.gameObject);
            _egg = null;
            _figure = null;
            _lamp = null;
            _shell = new Renderer[0];
        }

        private void Show(string egg)
        {
            Clear();
            _shown = egg;
            if (string.IsNullOrEmpty(egg) || _eggSpot == null) return;
            Transform shell = PaintTable.Prop(_eggSpot, egg, Vector3.zero, 0.34f, 0f, out float radius);
            if (shell == null) return;
            _egg = shell.gameObject;
            _shell = _egg.GetComponentsInChildren<Renderer>(true);
            WildDragonKind kind = DragonIncubator.KindOfEgg(egg);
            _glow = kind != null ? kind.Glow : new Color(1f, 0.55f, 0.2f);

            // A faint light inside the egg.
            GameObject lamp = new GameObject("MP_IncubatorGlow");
            lamp.transform.SetParent(_eggSpot, false);
            lamp.transform.localPosition = Vector3.up * Mathf.Max(0.15f, radius * 0.5f);
            _lamp = lamp.AddComponent<Light>();
            _lamp.type = LightType.Point;
            _lamp.color = _glow;
            _lamp.range = 2.5f;
            _lamp.intensity = 0.1f;
            _lamp.shadows = LightShadows.None;

            // The little dragon the egg becomes: a copy of the grown kind's own mesh, sized
            // against the pillar.
            if (kind != null && _figureSpot != null)
                _figure = IncubatorFigure.Build(_figureSpot, kind, 0.62f);
        }
    }

    // The tooltip over the nest itself, and what using it does.
    internal sealed class IncubatorNest : MonoBehaviour, Hoverable, Interactable
    {
        private DragonIncubatorSpot _spot;

        private DragonIncubatorSpot Spot
        {
            get { if (_spot == null) _spot = GetComponentInParent<DragonIncubatorSpot>(); return _spot; }
        }

        public string GetHoverText() { return Localization.instance.Localize(DragonIncubator.Status(Spot, true)); }
        public string GetHoverName() { return Loc.T("incubator_name"); }

        public float GetHoverOffset() { return 0f; }

        // Empty nest with an egg in the bag: put it on. An egg already on it comes off.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            DragonIncubatorSpot spot = Spot;
            if (hold || user == null || spot == null || spot.View == null || !spot.View.IsValid()) return false;
            if (!string.IsNullOrEmpty(spot.View.GetZDO().GetString(DragonIncubator.EggHash, ""))) return spot.Take(user);
            if (!DragonIncubator.On) { user.Message(MessageHud.MessageType.Center, Loc.T("incubator_off")); return false; }
            ItemDrop.ItemData egg = DragonIncubator.FirstEgg(user.GetInventory());
            if (egg == null) { user.Message(MessageHud.MessageType.Center, Loc.T("incubator_needs_egg")); return false; }
            return spot.Lay(user, egg);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return DragonIncubator.Use(Spot, user, item); }
    }

    internal static class DragonIncubatorMath
    {
        internal static readonly string[] Fuels = { "Wood", "Coal", "SurtlingCore" };
        internal const float MaxFuel = 10f;
        internal const float SecondsPerFuel = 360f;

        internal static float Units(string prefab)
        {
            switch (prefab)
            {
                case "Wood":
                case "Coal": return 1f;
                case "SurtlingCore": return 4f;
            }
            return 0f;
        }

        internal static bool Fits(float fuel, float units, float max)
        {
            return units > 0f && fuel + units <= max + 0.01f;
        }

        // Warmth the egg gets over `seconds`, and the fuel left after burning that long.
        internal static float Burn(double seconds, float fuel, float perFuel, bool endless, out float left)
        {
            left = Math.Max(0f, fuel);
            if (seconds <= 0d) return 0f;
            if (endless) return (float)seconds;
            if (perFuel <= 0f || left <= 0f) return 0f;
            double lastsAt = left * perFuel;
            double burnt = Math.Min(seconds, lastsAt);
            left = (float)Math.Max(0d, left - seconds / perFuel);
            return (float)burnt;
        }

        internal static float Grow(float warm, float added, float growTime)
        {
            return Math.Min(Math.Max(0f, warm) + Math.Max(0f, added), Math.Max(1f, growTime));
        }

        internal static bool Ready(float warm, float growTime)
        {
            return warm >= growTime - 0.01f;
        }

        internal static float Share(float warm, float growTime)
        {
            if (growTime <= 0f) return 1f;
            return Math.Min(1f, Math.Max(0f, warm / growTime));
        }

        internal static int Minutes(double seconds)
        {
            if (seconds <= 0d) return 0;
            return (int)Math.Ceiling(seconds / 60d);
        }

        internal static int Percent(float warm, float growTime)
        {
            return (int)Math.Floor(Share(warm, growTime) * 100f);
        }

        // How bright an egg glows: the closer to ready it is, the more it shows, and dimmer
        // without a fire under it.
        internal static float Glow(float share, bool burning)
        {
            float warmth = 0.2f + 1.0f * Math.Min(1f, Math.Max(0f, share));
            return burning ? warmth : warmth * 0.35f;
        }

        // The egg's lamp: brighter as it grows while the fire burns, faint otherwise.
        internal static float Lamp(float share, bool burning)
        {
            return burning ? Math.Min(1.1f, 0.2f + 0.8f * Math.Min(1f, Math.Max(0f, share))) : 0.1f;
        }
    }
}
