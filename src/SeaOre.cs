using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Spots on the sea floor where ore is put down.
    //
    // A spot is an empty networked object: which ore it put down, and the day its
    // ore was last found gone, are kept on it, so whichever copy of it owns it
    // gives the same answer. The kind of ore is decided by how deep the ground is
    // under it, and one ore lies at a spot at a time.
    internal static class SeaOre
    {
        internal const string Spot = "MP_UW_OreSpot";
        internal const string OreUser = "MP_UW_ore_u";
        internal const string OreId = "MP_UW_ore_i";
        internal const string GoneKey = "MP_UW_oregone";

        internal static Synced<bool> Enabled;
        internal static int Spawned;

        internal static bool On
        {
            get { return Enabled != null && Enabled.Value && UnderwaterGear.On; }
        }

        internal static void Register()
        {
            // Registering twice does nothing, as the prefab is only made the first time.
            if (PrefabManager.Instance.GetPrefab(Spot) != null) return;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(Spot, true);
            if (prefab == null) return;

            // nothing to hit and nothing to see
            foreach (Collider collider in prefab.GetComponents<Collider>())
                Object.DestroyImmediate(collider);
            MeshRenderer drawn = prefab.GetComponent<MeshRenderer>();
            if (drawn != null) Object.DestroyImmediate(drawn);
            MeshFilter mesh = prefab.GetComponent<MeshFilter>();
            if (mesh != null) Object.DestroyImmediate(mesh);

            ZNetView view = prefab.GetComponent<ZNetView>();
            // The spot is made persistent so the ore id and the day it went are saved along with
            // the world.
            view.m_persistent = true;

            prefab.AddComponent<SeaOreSpot>();

            GameObject glint = new GameObject("MPUW_OreGlint");
            glint.transform.SetParent(prefab.transform, false);
            glint.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            UnderwaterHalo halo = glint.AddComponent<UnderwaterHalo>();
            halo.Colour = new Color(0.95f, 0.85f, 0.6f, 0.12f);
            halo.Size = 1.6f;
            // The glint starts hidden and is only turned on while the spot holds ore.
            glint.SetActive(false);

            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        // Whether the player may be shown the ore of a strand at all yet.
        internal static bool Unlocked(int kind)
        {
            return kind >= 0 && kind < SeaOreMath.Keys.Length
                   && ZoneSystem.instance != null
                   && ZoneSystem.instance.GetGlobalKey(SeaOreMath.Keys[kind]);
        }

        internal static int KindAt(Vector3 at)
        {
            // Before the world and zones are ready every spot is taken as copper.
            if (WorldGenerator.instance == null || ZoneSystem.instance == null) return SeaOreMath.Copper;
            float depth = ZoneSystem.instance.m_waterLevel
                          - WorldGenerator.instance.GetHeight(at.x, at.z);
            return SeaOreMath.Pick(
                SeaOreMath.Roll(WorldGenerator.instance.GetSeed(), at.x, at.z),
                depth);
        }

        internal static GameObject Deposit(int kind)
        {
            if (kind < 0 || kind >= SeaOreMath.Prefabs.Length || ZNetScene.instance == null)
                return null;
            foreach (string name in SeaOreMath.Prefabs[kind])
            {
                GameObject found = ZNetScene.instance.GetPrefab(name);
                if (found != null) return found;
            }
            return null;
        }

        // How many places there are with something at them, within reach of a
        // point.
        internal static int Within(Vector3 at, float reach)
        {
            int count = 0;
            // The list is walked from the end so destroyed spots can be removed in place without
            // skipping any.
            for (int i = SeaOreSpot.Live.Count - 1; i >= 0; i--)
            {
                SeaOreSpot spot = SeaOreSpot.Live[i];
                if (spot == null) { SeaOreSpot.Live.RemoveAt(i); continue; }
                if (spot.HasOre && Utils.DistanceXZ(spot.transform.position, at) <= reach) count++;
            }
            return count;
        }
    }

    // Puts ore down at its place, its strand decided by how deep the ground is
    // under it. A place is looked at every few seconds rather than every frame,
    // and only the owner of it puts anything down.
    internal sealed class SeaOreSpot : MonoBehaviour
    {
        internal static readonly List<SeaOreSpot> Live = new List<SeaOreSpot>();

        private const float Every = 5f;
        private const float Settle = 15f;

        private ZNetView _view;
        private GameObject _glint;
        private float _next;
        private float _born;
        private int _missing;

        internal bool HasOre { get; private set; }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            Transform glint = transform.Find("MPUW_OreGlint");
            _glint = glint != null ? glint.gameObject : null;
            _born = Time.time;
            // The first look is spread over one to five seconds, so spots that load together do
            // not all check in the same frame.
            _next = Time.time + Random.Range(1f, 5f);
        }

        private void OnEnable() { Live.Add(this); }
        private void OnDisable() { Live.Remove(this); }

        internal ZDOID Ore()
        {
            if (_view == null || !_view.IsValid()) return ZDOID.None;
            ZDO zdo = _view.GetZDO();
            long user = zdo.GetLong(SeaOre.OreUser, 0L);
            long id = zdo.GetLong(SeaOre.OreId, 0L);
            // The id is stored as two longs and 0 and 0 means no ore; the second long is cut back
            // to the uint it was stored from.
            return user != 0L || id != 0L ? new ZDOID(user, (uint)id) : ZDOID.None;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Every;
            Check(false);
        }

        internal bool Check(bool force)
        {
            ZDOID ore = Ore();
            // HasOre and the glint are updated on every copy, owner or not, so everyone sees the
            // same state.
            HasOre = SeaOre.On && !ore.IsNone();
            if (_glint != null && _glint.activeSelf != HasOre) _glint.SetActive(HasOre);

            if (!SeaOre.On || _view == null || !_view.IsValid() || !_view.IsOwner()
                || ZDOMan.instance == null)
                return false;
            // For its first 15 seconds a spot does nothing without force, giving the ore nearby
            // time to load before it counts as missing.
            if (!force && Time.time - _born < Settle) return false;

            ZDO zdo = _view.GetZDO();
            int now = UnderwaterGuardians.Day();

            if (!ore.IsNone())
            {
                if (ZDOMan.instance.GetZDO(ore) != null) { _missing = 0; return false; }
                // Ore has to be missing on two checks in a row, about five seconds apart, before
                // it counts as taken; force skips the second check.
                if (!force && ++_missing < 2) return false; // one look can miss it
                _missing = 0;
                zdo.Set(SeaOre.OreUser, 0L);
                zdo.Set(SeaOre.OreId, 0L);
                // The day the ore went is written down, and a new ore waits until Due says the
                // time has passed.
                zdo.Set(SeaOre.GoneKey, now);
                HasOre = false;
                return false;
            }

            int gone = zdo.GetInt(SeaOre.GoneKey, -1);
            // A gone value of -1 means nothing has been taken yet, so ore can be put down straight
            // away.
            if (!force && gone >= 0 && !UnderwaterGuardians.Due(gone, now)) return false;

            Vector3 at = transform.position;
            int kind = SeaOre.KindAt(at);
            if (!SeaOre.Unlocked(kind)) return false; // still behind a boss

            GameObject prefab = SeaOre.Deposit(kind);
            if (prefab == null) return false;

            // The ore is sunk 0.3 units below the ground so it sits in the sea floor and does not
            // float.
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at) - 0.3f;
            // The turn comes from a fixed seed and the place, so every copy gives a spot the same
            // rotation.
            float spin = SeaOreMath.Roll(17, at.x, at.z) * 360f;
            GameObject clone = Object.Instantiate(prefab, at, Quaternion.Euler(0f, spin, 0f));
            ZNetView cloned = clone != null ? clone.GetComponent<ZNetView>() : null;
            if (cloned == null || !cloned.IsValid()) return false;

            ZDOID made = cloned.GetZDO().m_uid;
            zdo.Set(SeaOre.OreUser, made.UserID);
            zdo.Set(SeaOre.OreId, (long)made.ID);
            // Once new ore is down the gone day is reset, so the wait starts again from when it is
            // next taken.
            zdo.Set(SeaOre.GoneKey, -1);

            SeaOre.Spawned++;
            HasOre = true;
            if (_glint != null) _glint.SetActive(true);
            return true;
        }
    }
}
