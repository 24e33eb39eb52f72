/*
 * Puts a pack on a tamed creature. Whether it is worn is kept as a flag in the creature's ZDO, and
 * its contents are kept as that ZDO's item bytes. Setup registers two RPCs and a Check that runs
 * every second. Check builds a Container on the creature once the flag is set, and shows or hides
 * two crate meshes sized from the measured body. PetPackBag on each crate turns use into Open and
 * alt-use into TakeOff. Only the owner changes the flag, drops items or empties the store on
 * death.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The box that sits on a tamed creature.
    /// </summary>
    internal sealed class PetPack : MonoBehaviour
    {
        internal Tameable Tame;
        internal Character Body;
        internal ZNetView View;

        /// <summary>
        /// Grid width and height; Slots, Stored, Build and Died all size their inventories from it.
        /// </summary>
        private Vector2Int _size;
        /// <summary>
        /// The two crate objects, made by MakeBags and afterwards only switched on or off.
        /// </summary>
        private readonly List<GameObject> _bags = new List<GameObject>();
        /// <summary>
        /// Null until Build runs; while null, Current falls back to the ZDO bytes.
        /// </summary>
        private Container _box;
        /// <summary>
        /// What Show last applied, so Check only touches the crates when the worn flag has changed.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Time.time of the last accepted Open, used for a 0.7 second guard against repeated use.
        /// </summary>
        private float _lastOpen;

        internal void Setup(Tameable tame, Character body, ZNetView view, Vector2Int size)
        {
            Tame = tame;
            Body = body;
            View = view;
            _size = size;
            // Both handlers check validity and ownership themselves before acting.
            View.Register(RPCName, new Action<long>(RPC_Wear));
            View.Register<long>(TakeRPC, new Action<long, long>(RPC_Take));
            Body.m_onDeath += Died;
            PetPacks.Live.Add(this);
            Check();
            // Checked once now so an already worn pack appears at once, then every second after a
            // random 0.5 to 1.5 second delay so many creatures are not all checked on the same
            // frame.
            InvokeRepeating(nameof(Check), UnityEngine.Random.Range(0.5f, 1.5f), 1f);
        }

        /// <summary>
        /// Keeps PetPacks.Live limited to packs whose objects still exist.
        /// </summary>
        private void OnDestroy() => PetPacks.Live.Remove(this);

        internal bool Worn()
        {
            ZDO zdo = View != null && View.IsValid() ? View.GetZDO() : null;
            // Worn means the flag is above zero; a missing or invalid view or ZDO counts as not
            // worn.
            return zdo != null && zdo.GetInt(PetPacks.WornHash, 0) > 0;
        }

        internal int Slots() => _size.x * _size.y;

        /// <summary>What is recorded down in the ZDO.</summary>
        private Inventory Stored()
        {
            // A fresh inventory of the pack's size on every call, filled from the ZDO bytes only
            // when there are any, so a missing or empty array gives an empty inventory; changes to
            // it are not written back.
            Inventory inventory = new Inventory(Loc.Token("petpack_name"), null, _size.x, _size.y);
            ZDO zdo = View != null && View.IsValid() ? View.GetZDO() : null;
            byte[] data = zdo?.GetByteArray(ZDOVars.s_items);
            if (data != null && data.Length > 0) inventory.Load(new ZPackage(data));
            return inventory;
        }

        /// <summary>
        /// The box's own inventory once it is built, otherwise what is stored.
        /// </summary>
        private Inventory Current()
        {
            Inventory shared = _box != null ? _box.GetInventory() : null;
            return shared ?? Stored();
        }

        internal float Weight() => Current().GetTotalWeight();

        /// <summary>
        /// A pack that is not worn never blocks; otherwise PetPacks.Portable judges the current
        /// contents.
        /// </summary>
        internal bool Portable(int level, bool allowAll) => !Worn() || PetPacks.Portable(Current(), level, allowAll);

        internal string Line()
        {
            Inventory inventory = Current();
            // Items held, slots, and weight rounded to a whole number; 3 items weighing 12.6 in 8
            // slots give 3, 8 and 13.
            return Loc.T("petpack_hover", inventory.NrOfItems(), Slots(), Mathf.RoundToInt(inventory.GetTotalWeight()));
        }

        private void Check()
        {
            // Nothing can be read without a live view.
            if (View == null || !View.IsValid()) return;
            bool worn = Worn();
            // The container is built the first time the pack is seen worn and is kept after it
            // comes off.
            if (worn && _box == null) Build();
            if (worn != _shown) Show(worn);
        }

        private void Build()
        {
            // Inactive while the container's fields are written, so its Awake sees them.
            GameObject box = new GameObject("MP_PetPack");
            box.SetActive(false);
            box.transform.SetParent(transform, false);
            // One metre above the creature's root.
            box.transform.localPosition = Vector3.up;
            Container inventory = box.AddComponent<Container>();
            inventory.m_name = Loc.Token("petpack_name");
            inventory.m_width = _size.x;
            inventory.m_height = _size.y;
            inventory.m_privacy = Container.PrivacySetting.Public;
            inventory.m_checkGuardStone = true;
            // Points the container at the creature's ZNetView instead of a view of its own.
            inventory.m_rootObjectOverride = View;
            // Optional looks from PetPacks; each stays at the Container default when null.
            if (PetPacks.CrateBackground != null) inventory.m_bkg = PetPacks.CrateBackground;
            if (PetPacks.OpenEffects != null) inventory.m_openEffects = PetPacks.OpenEffects;
            if (PetPacks.CloseEffects != null) inventory.m_closeEffects = PetPacks.CloseEffects;
            box.SetActive(true);
            _box = inventory;
        }

        private void Show(bool on)
        {
            _shown = on;
            // MakeBags returns early without a crate mesh, leaving the list empty, so it is tried
            // again on the next show.
            if (on && _bags.Count == 0) MakeBags();
            foreach (GameObject bag in _bags) if (bag != null) bag.SetActive(on);
        }

        /// <summary>
        /// Two crates on the creature's flanks, placed and sized from the body it actually has.
        /// </summary>
        private void MakeBags()
        {
            // Without a crate mesh there is nothing to place.
            if (PetPacks.CrateMesh == null) return;
            Transform body = transform;
            bool measured = false;
            Vector3 low = Vector3.zero, high = Vector3.zero;
            Vector3 area = Vector3.zero;
            List<Transform> bones = new List<Transform>();
            // The biggest skinned mesh by the volume of its bounds.
            SkinnedMeshRenderer main = null;
            // Largest bounds volume so far; a mesh must beat it strictly, so the first of equal
            // meshes wins.
            float area3 = 0;
            foreach (Renderer mesh in GetComponentsInChildren<Renderer>())
            {
                SkinnedMeshRenderer skin = mesh as SkinnedMeshRenderer;
                // Only enabled skinned meshes that have a mesh count; plain MeshRenderers are
                // skipped.
                if (skin == null || !mesh.enabled || skin.sharedMesh == null) continue;
                Vector3 size = skin.sharedMesh.bounds.size;
                float volume = size.x * size.y * size.z;
                if (volume <= area3) continue;
                area3 = volume;
                main = skin;
            }

            // Every vertex of the posed mesh in the root's space, and the bones it is posed with.
            List<Vector3> shape = new List<Vector3>();
            if (main != null)
            {
                // Null bone entries are dropped so Nearest can read every entry.
                if (main.bones != null) foreach (Transform bone in main.bones) if (bone != null) bones.Add(bone);
                Shape(main, body, shape);
                foreach (Vector3 point in shape)
                {
                    // The first point seeds both corners and later points widen them.
                    if (!measured) { low = point; high = point; measured = true; }
                    else { low = Vector3.Min(low, point); high = Vector3.Max(high, point); }
                }
                // An empty shape, as when Shape caught an error, leaves measured false.
                if (!measured)
                {
                    // The mesh's bounding box when the bake answered nothing.
                    Bounds moving = main.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; ++corner)
                    {
                        // Bits 0, 1 and 2 of the corner index choose min or max on x, y and z, so
                        // 0 to 7 covers all eight corners; corner 5 is max x, min y, max z.
                        Vector3 world = new Vector3((corner & 1) == 0 ? moving.min.x : moving.max.x, (corner & 2) == 0 ? moving.min.y : moving.max.y, (corner & 4) == 0 ? moving.min.z : moving.max.z);
                        // Mesh space to world through the mesh's transform, then into the root's
                        // space.
                        Vector3 inRoot = body.InverseTransformPoint(main.transform.TransformPoint(world));
                        if (!measured) { low = inRoot; high = inRoot; measured = true; }
                        else { low = Vector3.Min(low, inRoot); high = Vector3.Max(high, inRoot); }
                    }
                }
            }

            // The collider only when the meshes said nothing, so a load without the skin still gets a box.
            if (!measured)
            {
                CapsuleCollider body2 = GetComponent<CapsuleCollider>();
                // With no capsule, radius 0.5, height 1 and a centre half a metre up are used.
                float radius = body2 != null ? body2.radius : 0.5f;
                float height = body2 != null ? body2.height : 1f;
                Vector3 center = body2 != null ? body2.center : Vector3.up * 0.5f;
                // The box reaches 1.6 radii each way along z, so a radius of 0.5 gives a depth of
                // 1.6.
                low = center - new Vector3(radius, height * 0.5f, radius * 1.6f);
                high = center + new Vector3(radius, height * 0.5f, radius * 1.6f);
            }
            Vector3 span = high - low;
            // Depth at which the crates hang: the body's middle less 12 per cent of its depth, so
            // z from -1 to 1 gives 0 - 0.24 = -0.24.
            float z = (low.z + high.z) * 0.5f - span.z * 0.12f;
            // Width and height start from the whole body, at least 0.2 each, and Torso may replace
            // them with the band's.
            area = new Vector3(Mathf.Max(0.2f, span.x), Mathf.Max(0.2f, span.y), 0);
            // The band reaches a tenth of the depth each way, at least 0.05.
            Torso(shape, z, Mathf.Max(0.05f, span.z * 0.1f), low.y, ref area.x, ref area.y);
            // Crate edge is the smaller of 42 per cent of the width and 30 per cent of the height,
            // held between 0.18 and 1.4; a body 1 wide and 1.5 tall gives min(0.42, 0.45) = 0.42.
            float side = Mathf.Clamp(Mathf.Min(area.x * 0.42f, area.y * 0.3f), 0.18f, 1.4f);
            float scale = side / PetPacks.CrateSide();
            Bounds extent = PetPacks.CrateMesh.bounds;
            Vector3 half = extent.extents * scale;
            // Hangs 60 per cent up the height, but low enough to leave half a crate plus 0.05
            // under the top.
            float y = Mathf.Min(low.y + area.y * 0.6f, low.y + area.y - half.y - 0.05f);
            // Offsets from the centre line used when Flanks finds nothing; width 1 and edge 0.42
            // give 0.36 + 0.147 = 0.507.
            float right = area.x * 0.36f + side * 0.35f, left = area.x * 0.36f + side * 0.35f;
            if (Flanks(shape, z, half, low.y, ref y, out float wideRight, out float wideLeft))
            {
                // Each crate sinks a quarter of its half width into the flank so it sits against
                // the body.
                float grip = half.x * 0.25f;
                right = wideRight + half.x - grip;
                left = wideLeft + half.x - grip;
            }
            // NameToLayer returns -1 for an unknown name, and the default layer is then kept.
            int crateLayer = LayerMask.NameToLayer("piece_nonsolid");
            // The bags follow the bone nearest to where they hang.
            Transform shoulders = Nearest(bones, body.TransformPoint(new Vector3(0, y, z))) ?? body;
            // side2 is -1 and then 1, giving one crate on the left and one on the right.
            for (int side2 = -1; side2 <= 1; side2 += 2)
            {
                // Each side uses its own offset, and the scaled centre of the crate mesh is
                // subtracted so the mesh's middle lands on the hang point.
                Vector3 target = body.TransformPoint(new Vector3(side2 * (side2 > 0 ? right : left), y, z) - extent.center * scale);
                GameObject bag = new GameObject("MP_PetPackBag");
                if (crateLayer >= 0) bag.layer = crateLayer;
                bag.transform.SetParent(shoulders, false);
                bag.transform.position = target;
                // Aligned to the body as it is now, not to the bone.
                bag.transform.rotation = body.rotation;
                // Divided back down through the parent's own scale.
                float under = Mathf.Max(0.0001f, shoulders.lossyScale.x);
                // The world size is the edge over CrateSide times the root's scale, so an edge of
                // 0.42 with a CrateSide of 0.5 and scale 1 gives 0.84; dividing by the bone's
                // scale keeps the bone from scaling it again.
                bag.transform.localScale = Vector3.one * (side * body.lossyScale.x / PetPacks.CrateSide() / under);
                bag.AddComponent<MeshFilter>().sharedMesh = PetPacks.CrateMesh;
                bag.AddComponent<MeshRenderer>().sharedMaterials = PetPacks.CrateMaterials;
                // The collider uses the crate mesh's own bounds, so the local scale sizes it along
                // with the mesh and gives hover and use something to hit.
                BoxCollider shape2 = bag.AddComponent<BoxCollider>();
                shape2.center = PetPacks.CrateMesh.bounds.center;
                shape2.size = PetPacks.CrateMesh.bounds.size;
                // Links the crate back to this pack for hover text and use.
                bag.AddComponent<PetPackBag>().Pack = this;
                _bags.Add(bag);
            }
        }

        /// <summary>
        /// The width and height of the body in a band around one depth, left alone when the band holds too few points.
        /// </summary>
        private static void Torso(List<Vector3> shape, float z, float reach, float floor, ref float width, ref float tall)
        {
            // Extremes of the points within reach of depth z; the bottom comes from floor, not
            // from the band.
            float left = float.MaxValue, right = float.MinValue, top = float.MinValue;
            int rows = 0;
            foreach (Vector3 point in shape)
            {
                if (Mathf.Abs(point.z - z) > reach) continue;
                left = Mathf.Min(left, point.x);
                right = Mathf.Max(right, point.x);
                top = Mathf.Max(top, point.y);
                ++rows;
            }
            // With fewer than 12 points in the band, the caller's width and height stay as they
            // were.
            if (rows < 12) return;
            width = Mathf.Max(0.2f, right - left);
            tall = Mathf.Max(0.2f, top - floor);
        }

        /// <summary>
        /// How far out the body is on either side at the height the crate hangs, and that height kept between the floor and the top of the body.
        /// </summary>
        private static bool Flanks(List<Vector3> shape, float z, Vector3 half, float floor, ref float y, out float right, out float left)
        {
            right = float.MinValue;
            left = float.MinValue;
            // With no points, the caller keeps its default offsets.
            if (shape.Count == 0) return false;
            float across = float.MinValue;
            foreach (Vector3 point in shape)
            {
                if (Mathf.Abs(point.z - z) > half.z) continue;
                // Highest point in a depth band as thick as the crate.
                across = Mathf.Max(across, point.y);
            }
            if (across == float.MinValue) return false;
            // Keeps y at least half a crate under that top and half a crate over the floor, with
            // the floor winning when the two cross; floor 0, top 1, half height 0.2 and y 0.9 give
            // 0.8.
            y = Mathf.Max(floor + half.y, Mathf.Min(y, across - half.y));
            float wide = float.MinValue, far = float.MinValue;
            foreach (Vector3 point in shape)
            {
                // Only points in the crate's depth and height band count; left is stored as a
                // positive distance by negating x.
                if (Mathf.Abs(point.z - z) > half.z || Mathf.Abs(point.y - y) > half.y) continue;
                right = Mathf.Max(right, point.x);
                left = Mathf.Max(left, -point.x);
            }
            // Widest reach in the depth band at any height, used for a side that has no points at
            // the crate's height.
            foreach (Vector3 point in shape)
            {
                if (Mathf.Abs(point.z - z) > half.z) continue;
                wide = Mathf.Max(wide, point.x);
                far = Mathf.Max(far, -point.x);
            }
            if (right == float.MinValue) right = wide;
            if (left == float.MinValue) left = far;
            // A side that does not reach past the centre line counts as 0.
            right = Mathf.Max(0, right);
            left = Mathf.Max(0, left);
            return true;
        }

        /// <summary>
        /// The bone nearest a point.
        /// </summary>
        private static Transform Nearest(List<Transform> bones, Vector3 at)
        {
            Transform best = null;
            float range = float.MaxValue;
            foreach (Transform bone in bones)
            {
                // Squared distance keeps the same order without a square root; on a tie the
                // earlier bone is kept, and an empty list returns null.
                float distance = (bone.position - at).sqrMagnitude;
                if (distance >= range) continue;
                range = distance;
                best = bone;
            }
            return best;
        }

        /// <summary>
        /// The mesh as currently posed, every vertex in the root's space.
        /// </summary>
        private static void Shape(SkinnedMeshRenderer body, Transform root, List<Vector3> into)
        {
            // Temporary mesh, destroyed in finally whether or not baking succeeds.
            Mesh baked = new Mesh();
            try
            {
                body.BakeMesh(baked);
                Vector3[] vertices = baked.vertices;
                // The matrix takes position and rotation only, leaving scale out.
                Matrix4x4 toWorld = Matrix4x4.TRS(body.transform.position, body.transform.rotation, Vector3.one);
                foreach (Vector3 vertex in vertices) into.Add(root.InverseTransformPoint(toWorld.MultiplyPoint3x4(vertex)));
            }
            catch (Exception e)
            {
                // A partial list is dropped so the caller falls back to the mesh bounds.
                into.Clear();
                Plugin.Log.LogDebug("Pet pack measured the body from its bounds: " + e.Message);
            }
            finally { Destroy(baked); }
        }

        internal void Open(Humanoid user)
        {
            // Only the local player, with the box built and the pack worn.
            if (_box == null || user is not Player player || player != Player.m_localPlayer || !Worn()) return;
            // Not while a container window is already open.
            if (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen()) return;
            // A second use within 0.7 seconds of the last is ignored.
            if (Time.time - _lastOpen < 0.7f) return;
            _lastOpen = Time.time;
            _box.Interact(user, false, false);
        }

        /// <summary>
        /// Refused while the pack still holds anything.
        /// </summary>
        internal void TakeOff(Humanoid user)
        {
            // This check spares an RPC and shows the message; RPC_Take checks again on the owner.
            if (user is not Player player || !Worn()) return;
            if (Current().NrOfItems() > 0)
            {
                user.Message(MessageHud.MessageType.Center, Loc.T("petpack_not_empty"));
                return;
            }
            // Sends the player's ID so the owner can throw the dropped pack towards them.
            View.InvokeRPC(TakeRPC, player.GetPlayerID());
        }

        private const string RPCName = "MP_PetPackWear";

        private const string TakeRPC = "MP_PetPackTake";

        private void RPC_Wear(long sender)
        {
            // Only the owner writes the flag.
            if (!View.IsValid() || !View.IsOwner()) return;
            if (Worn())
            {
                // When the pack is already worn the flag stays as it is, and PetPacks.Drop is
                // called a metre above the creature with no direction.
                PetPacks.Drop(transform.position + Vector3.up, Vector3.zero);
                return;
            }
            View.GetZDO().Set(PetPacks.WornHash, 1);
            // Runs Check now rather than waiting for the next tick, so the box and crates appear
            // at once on the owner.
            Check();
        }

        /// <summary>
        /// Refused while the box is in use or still holds anything.
        /// </summary>
        private void RPC_Take(long sender, long playerID)
        {
            // Also refused while the built box is in use.
            if (!View.IsValid() || !View.IsOwner() || !Worn() || (_box != null && _box.IsInUse())) return;
            if (Current().NrOfItems() > 0) return;
            View.GetZDO().Set(PetPacks.WornHash, 0);
            Vector3 at = transform.position + Vector3.up;
            Player player = Player.GetPlayer(playerID);
            // Thrown from a metre above the creature towards the player when that player is found,
            // with no direction otherwise.
            PetPacks.Drop(at, player != null ? player.transform.position - at : Vector3.zero);
            Check();
        }

        /// <summary>
        /// The stored contents go into a crate where the body fell, the store is emptied and the pack itself is dropped.
        /// </summary>
        private void Died()
        {
            // Only the owner of a worn pack does this.
            if (View == null || !View.IsValid() || !View.IsOwner() || !Worn()) return;
            Vector3 at = Body.GetCenterPoint();
            // Reads the ZDO bytes, not the container.
            PetPacks.Crate(Stored(), at);
            ZPackage save = new ZPackage();
            // Saves an empty inventory of the same size over the stored bytes, so the crated
            // contents are not also kept in the pack.
            new Inventory("", null, _size.x, _size.y).Save(save);
            View.GetZDO().Set(ZDOVars.s_items, save.GetArray());
            View.GetZDO().Set(PetPacks.WornHash, 0);
            PetPacks.Drop(at, Vector3.zero);
        }
    }

    /// <summary>
    /// The hover text and clicks of a crate the creature is wearing: use opens the box, alt-use takes the pack off.
    /// </summary>
    internal sealed class PetPackBag : MonoBehaviour, Hoverable, Interactable
    {
        internal PetPack Pack;

        public string GetHoverText()
        {
            if (Pack == null || !Pack.Worn()) return "";
            // A gamepad under non-classic input uses the AltKeys binding and everything else uses
            // AltPlace; the key names stay as tokens for Localize.
            string altUse = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
            return Loc.T("petpack_name") + "\n" + Pack.Line() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] ") + Loc.T("petpack_open") + Localization.instance.Localize("\n[<color=yellow><b>" + altUse + "</b></color>] ") + Loc.T("petpack_take_off");
        }

        public string GetHoverName() => Loc.T("petpack_name");

        /// <summary>A held key does nothing.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Returns false for a held key, a missing pack or one not worn, and true otherwise,
            // even when Open or TakeOff then refuses.
            if (hold || Pack == null || !Pack.Worn()) return false;
            if (alt) Pack.TakeOff(user); else Pack.Open(user);
            return true;
        }

        /// <summary>
        /// No item can be used on a crate.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public float GetHoverOffset() => 0;
    }
}
