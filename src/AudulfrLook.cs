/*
 * Loads Auðúlfr's bundled art and applies it to a creature and its items. Ready checks for the
 * bundle once, and Asset loads its prefabs; loading the body prefab also preloads the paint
 * textures that Dye and AudulfrCloth use. Wear instantiates that body under the creature,
 * retargets it onto the creature's skeleton through Joints, dyes the player body underneath and
 * hangs the cape. Hide then forces off the player's other renderers. Dress, Wield and Brandish
 * swap an item's visuals for a bundle prefab, with a tint as fallback. Groom writes fixed looks to
 * the ZDO.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace CysaRa.Content
{
    internal static class AudulfrLook
    {
        #region assets
        internal const string BundleName = "cysara_audulfr.bundle";
        internal const string BodyAsset = "MP_Audulfr";
        internal const string SceptreAsset = "MP_AudulfrGullsproti";
        internal const string SwordAsset = "MP_AudulfrUlfbrandr";
        internal const string TrophyAsset = "MP_AudulfrTrophy";
        internal const string PeltAsset = "MP_AudulfrPelt";
        internal const string StoneAsset = "MP_AudulfrTollsteinn";

        internal const string TrophyIcon = "MP_AudulfrIconTrophy";
        internal const string PeltIcon = "MP_AudulfrIconPelt";

        internal const string BodyName = "AudulfrBody";

        /// <summary>
        /// -1 means not yet checked, 0 absent and 1 present. The first check is cached for the rest
        /// of the process.
        /// </summary>
        private static int _present = -1;

        internal static bool Ready
        {
            get
            {
                if(_present < 0) _present = Bundles.Present(BundleName) ? 1 : 0;
                return _present == 1;
            }
        }

        internal static GameObject Asset(string name)
        {
            GameObject found = Ready ? Bundles.Prefab(BundleName, name) : null;
            // Paints are loaded only once the body prefab is requested. Wear asks for it before
            // calling Dye and Hang, so the paints exist by then.
            if(found != null && name == BodyAsset) Preload();
            return found;
        }

        // Auðúlfr's clothing as baked textures.

        internal const string ChestPaint = "MP_AudulfrBodyChest";
        internal const string LegsPaint = "MP_AudulfrBodyLegs";

        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> Paints = new();

        private static void Preload()
        {
            // Only returns early after at least one paint loaded, so if every load failed, the
            // next body request tries again.
            if(Paints.Count > 0) return;

            AssetBundle bundle = Bundles.Open(BundleName);
            if(bundle == null) return;

            foreach(string name in new[] { ChestPaint, LegsPaint, CapePaint })
            {
                Texture2D picture = null;
                try { picture = bundle.LoadAsset<Texture2D>(name); }
                catch(System.Exception ex)
                { Plugin.Log.LogWarning("Auðúlfr's " + name + " paint could not be read from his bundle: " + ex.Message); }
                // A paint that failed is left out, so Painted returns null for it.
                if(picture != null) Paints[name] = picture;
            }
        }

        internal static Texture2D Painted(string name) => Paints.TryGetValue(name, out Texture2D found) ? found : null;

        /// <summary>
        /// The player body renderer as VisEquipment reports it, or null when the component is
        /// absent.
        /// </summary>
        internal static SkinnedMeshRenderer OwnBody(GameObject creature)
        {
            VisEquipment vis = creature != null ? creature.GetComponent<VisEquipment>() : null;
            return vis != null ? vis.m_bodyModel : null;
        }

        /// <summary>
        /// Cleared so the player armour's normal and metal maps do not show through the painted
        /// clothing.
        /// </summary>
        private static readonly string[] Bare = new[]
        {
            "_ChestBumpMap", "_ChestMetal", "_LegsBumpMap", "_LegsMetal",
        };

        /// <summary>
        /// Puts the chest and leg paints on the player body's material. It returns false when the
        /// body, a paint or the shader slots are missing, and true when the paints are already in
        /// place, so repeated calls from Hide make no further changes.
        /// </summary>
        internal static bool Dye(GameObject creature)
        {
            SkinnedMeshRenderer body = OwnBody(creature);
            Texture2D chest = Painted(ChestPaint);
            Texture2D legs = Painted(LegsPaint);
            if(body == null || chest == null || legs == null) return false;

            // Keeps the player body drawn even if something had forced it off. Hide skips this
            // renderer.
            body.forceRenderingOff = false;
            // Reading material gives this renderer its own instance, so other players' bodies keep
            // their textures.
            Material material = body.material;
            if(material == null || !material.HasProperty("_ChestTex") || !material.HasProperty("_LegsTex")) return false;
            if(material.GetTexture("_ChestTex") == chest && material.GetTexture("_LegsTex") == legs) return true;

            material.SetTexture("_ChestTex", chest);
            material.SetTexture("_LegsTex", legs);
            foreach(string bare in Bare)
                if(material.HasProperty(bare)) material.SetTexture(bare, null);
            return true;
        }

        /// <summary>
        /// Gold is the fallback tint for the sceptre and sword. Lamp colours the light that
        /// AudulfrLife adds.
        /// </summary>
        internal static readonly Color Gold = new(0.84f, 0.64f, 0.30f, 1f);
        internal static readonly Color Iron = new(0.30f, 0.29f, 0.28f, 1f);
        internal static readonly Color Cloth = new(0.46f, 0.11f, 0.08f, 1f);
        internal static readonly Color Pelt = new(0.78f, 0.78f, 0.76f, 1f);
        internal static readonly Color Spirit = new(0.92f, 0.88f, 0.74f, 1f);
        internal static readonly Color Lamp = new(1.0f, 0.78f, 0.42f, 1f);

        internal static readonly Color Rune = new(1.0f, 0.72f, 0.30f, 1f);

        #region check
        /// <summary>
        /// Stored as vectors because the appearance ZDO fields take Vector3.
        /// </summary>
        internal static readonly Vector3 Skin = new(0.78f, 0.68f, 0.58f);
        internal static readonly Vector3 Hair = new(0.42f, 0.34f, 0.22f);

        /// <summary>
        /// Preference order for Pick. The first one the game offers is chosen.
        /// </summary>
        internal static readonly string[] Beards = { "Beard5", "Beard10", "Beard3", "Beard2" };
        internal static readonly string[] Hairs = { "Hair5", "Hair3", "Hair2" };

        /// <summary>
        /// Pairs of bones passed to the retarget. Here each name maps to the same name.
        /// </summary>
        internal static readonly string[,] Joints =
        {
            {"Hips", "Hips"}, {"Spine", "Spine"}, {"Spine1", "Spine1"}, {"Spine2", "Spine2"},
            {"Neck", "Neck"}, {"Head", "Head"},
            {"LeftShoulder", "LeftShoulder"}, {"LeftArm", "LeftArm"}, {"LeftForeArm", "LeftForeArm"}, {"LeftHand", "LeftHand"},
            {"RightShoulder", "RightShoulder"}, {"RightArm", "RightArm"}, {"RightForeArm", "RightForeArm"}, {"RightHand", "RightHand"},
            {"LeftUpLeg", "LeftUpLeg"}, {"LeftLeg", "LeftLeg"}, {"LeftFoot", "LeftFoot"}, {"LeftToeBase", "LeftToeBase"},
            {"RightUpLeg", "RightUpLeg"}, {"RightLeg", "RightLeg"}, {"RightFoot", "RightFoot"}, {"RightToeBase", "RightToeBase"},
            {"Jaw", "Jaw"},
        };
        #endregion
        #endregion

        #region structure
        /// <summary>
        /// When the bundle prefab cannot be placed, the sceptre is tinted gold instead.
        /// </summary>
        internal static void Wield(GameObject sceptre)
        {
            if(!Dress(sceptre, SceptreAsset, false)) Tint(sceptre, Gold);
        }

        internal static void Brandish(GameObject sword)
        {
            if(!Dress(sword, SwordAsset, false)) Tint(sword, Gold);
        }

        /// <summary>
        /// Returns the first active transform named after the sword prefab that is not inside an
        /// ItemDrop, or null.
        /// </summary>
        internal static Transform Drawn(GameObject creature)
        {
            if(creature == null) return null;

            foreach(Transform part in creature.GetComponentsInChildren<Transform>(false))
                if(part.name == SwordAsset && part.GetComponentInParent<ItemDrop>() == null) return part;
            return null;
        }

        /// <summary>
        /// Hides every renderer on the copy and disables its LOD groups, so the original object
        /// remains only as an anchor. It then instantiates the bundle prefab under the copy's
        /// "attach" child if there is one, otherwise under the root, with an identity local pose.
        /// It returns false, changing nothing, when the copy or prefab is missing.
        /// </summary>
        internal static bool Dress(GameObject copy, string asset, bool centred = false)
        {
            GameObject item = Asset(asset);
            if(copy == null || item == null) return false;

            // Kept as an anchor only; not drawn.
            foreach(Renderer part in copy.GetComponentsInChildren<Renderer>(true))
            {
                if(part == null) continue;
                part.enabled = false;
                part.forceRenderingOff = true;
            }
            foreach(LODGroup group in copy.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;

            Transform hand = copy.transform.Find("attach");
            GameObject live = UnityEngine.Object.Instantiate(item, hand != null ? hand : copy.transform);
            live.name = asset;
            live.transform.localPosition = Vector3.zero;
            live.transform.localRotation = Quaternion.identity;
            live.transform.localScale = Vector3.one;

            if(centred && hand != null)
            {
                // Cancels the attach child's own offset so the prefab sits at the copy's origin.
                // For example, attach at (0, 0.1, 0) with no rotation puts the prefab at (0, -0.1,
                // 0) relative to attach.
                Quaternion fit = Quaternion.Inverse(hand.localRotation);
                live.transform.localRotation = fit;
                live.transform.localPosition = fit * -hand.localPosition;
            }

            return true;
        }

        /// <summary>
        /// Replaces the item's icon list with the single bundle sprite. It does nothing if the
        /// sprite or any part of the item data is missing.
        /// </summary>
        internal static void Picture(GameObject copy, string asset)
        {
            Sprite picture = Icon(asset);
            ItemDrop item = copy != null ? copy.GetComponent<ItemDrop>() : null;
            if(picture == null || item == null || item.m_itemData == null || item.m_itemData.m_shared == null) return;
            item.m_itemData.m_shared.m_icons = new[] { picture };
        }

        internal static Sprite Icon(string name) => Ready ? Bundles.Sprite(BundleName, name) : null;

        /// <summary>
        /// Returns 0 for a null copy and otherwise whatever count Recolour reports.
        /// </summary>
        internal static int Tint(GameObject copy, Color tint)
        {
            if(copy == null) return 0;
            return SupporterLegendaries.Recolour(copy, new[] { tint });
        }

        /// <summary>
        /// Writes model index 0, the fixed skin and hair colours, and the chosen beard and hair as
        /// stable name hashes. A beard or hair with no option is left as it was. It returns false,
        /// writing nothing, while ObjectDB is not loaded.
        /// </summary>
        internal static bool Groom(ZDO zdo)
        {
            if(zdo == null || ObjectDB.instance == null) return false;

            zdo.Set(ZDOVars.s_modelIndex, 0, false);
            zdo.Set(ZDOVars.s_skinColor, Skin);
            zdo.Set(ZDOVars.s_hairColor, Hair);

            string beard = Pick("Beard", Beards);
            if(beard != null) zdo.Set(ZDOVars.s_beardItem, beard.GetStableHashCode(), false);

            string hair = Pick("Hair", Hairs);
            if(hair != null) zdo.Set(ZDOVars.s_hairItem, hair.GetStableHashCode(), false);
            return true;
        }
        #endregion

        #region action
        /// <summary>
        /// Returns the first wanted name the game offers. Otherwise it returns the first option
        /// without "None" in its name, and null when there is none.
        /// </summary>
        internal static string Pick(string prefix, string[] wanted)
        {
            System.Collections.Generic.List<string> options = VikingBody.Customizations(prefix);
            foreach(string best in wanted)
                if(options.Contains(best)) return best;

            foreach(string other in options)
                if(other.IndexOf("None", StringComparison.OrdinalIgnoreCase) < 0) return other;

            return null;
        }

        /// <summary>
        /// Returns true, without changing anything, when a child named BodyName already exists.
        /// When retargeting fails or throws, the new body is destroyed and why holds the reason.
        /// </summary>
        internal static bool Wear(GameObject creature, out string why)
        {
            why = "";
            GameObject body = Asset(BodyAsset);
            if(creature == null || body == null)
            {
                why = "no model in this build";
                return false;
            }

            if(creature.transform.Find(BodyName) != null)
            {
                why = "already worn";
                return true;
            }

            GameObject worn = UnityEngine.Object.Instantiate<GameObject>(body, creature.transform);
            worn.name = BodyName;
            worn.transform.localPosition = Vector3.zero;
            worn.transform.localRotation = Quaternion.identity;
            worn.transform.localScale = Vector3.one;

            bool bonesOk;
            try { bonesOk = GravejarlBind.RetargetCarryingWeights(creature, worn, Joints, out why); }
            catch(Exception ex) { bonesOk = false; why = ex.GetType().Name + " " + ex.Message; }

            if(!bonesOk)
            {
                UnityEngine.Object.Destroy(worn);
                return false;
            }

            // The dye and cape results are appended to why without changing the return value.
            why += Dye(creature)
                ? ", the player body under him dyed in his cloth"
                : ", the player body under him left in its own colours";

            why += ", " + AudulfrCloth.Hang(creature);
            return true;
        }

        /// <summary>
        /// True when t or any ancestor is the sceptre or sword prefab instance.
        /// </summary>
        private static bool Held(UnityEngine.Transform t)
        {
            for(UnityEngine.Transform cur = t; cur != null; cur = cur.parent)
                if(cur.name == SceptreAsset || cur.name == SwordAsset) return true;
            return false;
        }

        /// <summary>
        /// Returns how many renderers it newly forced off. Ones already off are skipped, so a call
        /// that finds nothing new returns 0. Before hiding, Dye reapplies the paint. Particles, the
        /// worn body, the player body itself, names starting with Tag or Rebound (the cape holder),
        /// held weapons and anything under AudulfrSpark stay visible.
        /// </summary>
        internal static int Hide(GameObject creature)
        {
            Transform worn = creature.transform.Find(BodyName);
            if(worn == null) return 0;

            Dye(creature);
            SkinnedMeshRenderer own = OwnBody(creature);
            int hidden = 0;
            foreach(Renderer part in creature.GetComponentsInChildren<Renderer>(true))
            {
                if(part == null || part == own || part.forceRenderingOff) continue;

                if(part is ParticleSystemRenderer) continue;
                if(part.transform.IsChildOf(worn)) continue;

                string name = part.gameObject.name;
                if(name.StartsWith(Tag, StringComparison.Ordinal) || name.StartsWith(Rebound, StringComparison.Ordinal)) continue;
                if(Held(part.transform) || part.GetComponentInParent<AudulfrSpark>() != null) continue;

                part.forceRenderingOff = true;
                hidden++;
            }
            return hidden;
        }
        #endregion

        /// <summary>
        /// Loaded by Preload and read by AudulfrCloth.Dress.
        /// </summary>
        internal const string CapePaint = "MP_AudulfrCape_Albedo";
        internal const string Tag = "AudulfrOn_";
        private const string Rebound = "MosskinOn_";
    }
}
