/*
 * Raises the support value of building pieces whose prefab names mark them as thin 67 degree
 * parts, and of pieces resting on them. It does this through two postfixes on
 * WearNTear.UpdateSupport, which run after the game has computed support. HoldLikeAPole handles
 * the steep piece itself, taking the strongest supporting piece below it. RestOnThePole handles
 * every other piece, scoring each steep piece it touches with AsOnAPole. Both only ever raise
 * m_support, the owner also writes the new value into the piece's ZDO, and nothing happens while
 * On is false or any reflected game member failed to bind.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    [HarmonyPatch]
    internal static class SteepBeams
    {
        /// <summary>
        /// Null until assigned; On treats a null setting as off.
        /// </summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// One-time log flags, static, so each of these messages is written at most once while the
        /// game runs.
        /// </summary>
        private static bool _toldRest;
        private static bool _told;
        private static bool _toldEmpty;
        private static bool _toldState;

        internal const string AsideId="steep_beams";

        private const string BetterBuildGuid="brivovel.astafaraios.BrivovelBetterBuild";

        /// <summary>
        /// Filled the first time the plugin is found; while it is not installed, the Chainloader
        /// lookup is repeated on every call.
        /// </summary>
        private static BaseUnityPlugin _betterBuild;
        private static PropertyInfo _betterBuildMode;

        internal static bool On { get { return Enabled!=null && Enabled.Value && !OtherModHoldsPieces(); } }

        private static readonly AccessTools.FieldRef<WearNTear, float> Support =
            SafeAccess.FieldRef<WearNTear, float>("m_support");

        private static readonly FieldInfo HoldersField=AccessTools.Field(typeof(WearNTear), "m_supportColliders");

        private static readonly AccessTools.FieldRef<WearNTear, ZNetView> View =
            SafeAccess.FieldRef<WearNTear, ZNetView>("m_nview");

        private delegate void Props(
            WearNTear wear, out float maxSupport, out float minSupport,
            out float horizontalLoss, out float verticalLoss);

        /// <summary>
        /// Bound once to the game's GetMaterialProperties; null when binding fails, which makes
        /// both postfixes return early.
        /// </summary>
        private static readonly Props Material=MakeProps();

        private static Props MakeProps()
        {
            try { return AccessTools.MethodDelegate<Props>(AccessTools.Method(typeof(WearNTear), "GetMaterialProperties")); }
            catch(Exception error)
            {
                Plugin.Log.LogWarning("Sturdy steep beams could not read how pieces hold each other up, so steep beams keep the game's own strength. "+error.Message);
                return null;
            }
        }

        internal static bool OtherModHoldsPieces()
        {
            return StepAside.Pretending(AsideId) || BetterBuildReplaces();
        }

        /// <summary>
        /// Reports whether the plugin with BetterBuildGuid runs its integrity mode as "Replace",
        /// compared case-insensitively. The RuntimeMode property is read first, and the "0 General"
        /// / "Integrity Mode" config entry is read only when that gives null. Any exception counts
        /// as not replacing.
        /// </summary>
        internal static bool BetterBuildReplaces()
        {
            try
            {
                if(_betterBuild==null)
                {
                    PluginInfo info;
                    if(!Chainloader.PluginInfos.TryGetValue(BetterBuildGuid, out info) || info==null || info.Instance==null)return false;

                    _betterBuild=info.Instance;
                    _betterBuildMode=AccessTools.Property(_betterBuild.GetType(), "RuntimeMode");
                }

                // A null target means RuntimeMode is read as a static property.
                object value=_betterBuildMode!=null ? _betterBuildMode.GetValue(null, null) : null;

                if(value==null)
                {
                    ConfigDefinition definition=new ConfigDefinition("0 General", "Integrity Mode");
                    value=_betterBuild.Config!=null && _betterBuild.Config.ContainsKey(definition)?_betterBuild.Config[definition].BoxedValue:null;
                }

                return value!=null && string.Equals(value.ToString(), "Replace", StringComparison.OrdinalIgnoreCase);
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Decides from the name alone and caches each answer: the lower-cased name must end in 67
        /// or contain _67_, and must contain one of the thin-part words. For example "wood_pole_67"
        /// gives true, "wood_floor_67" false (no thin word) and "wood_pole" false (no 67). Null or
        /// empty names are false and are not cached.
        /// </summary>
        internal static bool IsSteep(string prefab)
        {
            if(string.IsNullOrEmpty(prefab))return false;

            bool steep;
            if(!Steep.TryGetValue(prefab, out steep))
            {
                string name=prefab.ToLowerInvariant();
                bool sixtySeven=name.EndsWith("_67", StringComparison.Ordinal)
                    || name.EndsWith("67", StringComparison.Ordinal)
                    || name.Contains("_67_");
                bool thin=name.Contains("beam")
                    || name.Contains("wall_roof_top")
                    || name.Contains("log")
                    || name.Contains("cross")
                    || name.Contains("pillar")
                    || name.Contains("pole");

                steep=sixtySeven && thin;
                Steep[prefab]=steep;
            }

            return steep;
        }

        private static readonly Dictionary<string, bool> Steep=new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Holders is a scratch list reused by every HoldLikeAPole call, so its contents are only
        /// valid within one call.
        /// </summary>
        private static readonly Dictionary<int, bool> SteepByHash=new Dictionary<int, bool>();
        private static readonly List<WearNTear> Holders=new List<WearNTear>();

        /// <summary>
        /// When the network view is valid, the ZDO prefab hash is the cache key, and the first name
        /// checked for a hash decides it for every piece with that hash; pieces without a valid
        /// view fall back to the name check each time.
        /// </summary>
        private static bool IsSteep(WearNTear piece)
        {
            ZNetView view=View(piece);
            ZDO zdo=view!=null && view.IsValid()?view.GetZDO():null;
            if(zdo==null)return IsSteep(Utils.GetPrefabName(piece.gameObject));

            int hash=zdo.GetPrefab();
            bool steep;
            if(!SteepByHash.TryGetValue(hash, out steep))
            {
                steep=IsSteep(Utils.GetPrefabName(piece.gameObject));
                SteepByHash[hash]=steep;
            }
            return steep;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        private static void HoldLikeAPole(WearNTear __instance)
        {
            // Only steep pieces are handled here, and any unbound reflection member stops the
            // postfix before it would be called.
            if(!On || __instance==null || Material==null || Support==null || HoldersField==null || View==null || !IsSteep(__instance))return;

            if(!_toldState)
            {
                _toldState=true;
                Plugin.Log.LogInfo("Sturdy steep beams check: on "+On+", steep true, material "+(Material!=null)+", support "+(Support!=null)+", holders "+(HoldersField!=null)+", view "+(View!=null)+", name "+__instance.name);
            }

            // Cleared first because it still holds the pieces from the previous call.
            List<WearNTear> pieces=Holders;
            pieces.Clear();

            // Read through FieldInfo and cast, so a field of another type gives null and is
            // treated like a missing list.
            List<Collider> holders=HoldersField.GetValue(__instance) as List<Collider>;
            if(holders!=null)
            {
                foreach(Collider holder in holders)
                {
                    WearNTear piece=holder!=null?holder.GetComponentInParent<WearNTear>():null;
                    // A collider on the piece itself is skipped so a beam cannot count as its own
                    // support.
                    if(piece!=null && piece!=__instance)pieces.Add(piece);
                }
            }

            if(pieces.Count==0)
            {
                if(!_toldEmpty)
                {
                    _toldEmpty=true;
                    Plugin.Log.LogInfo("Sturdy steep beams: "+Utils.GetPrefabName(__instance.gameObject)+" found nothing holding it from below this time ("+(holders==null?"no list":"empty list")+").");
                }
                return;
            }

            // Only pieces flagged m_supports count; if none is, strongest stays 0, given is at
            // most 0 and the raise below is skipped for any non-negative current support.
            float strongest=0f;
            foreach(WearNTear piece in pieces)
            {
                if(piece!=null && piece.m_supports)strongest=Mathf.Max(strongest, Support(piece));
            }

            float max;
            float min;
            float horizontal;
            float vertical;
            Material(__instance, out max, out min, out horizontal, out vertical);

            // Strength handed down as if over a short pole: the support below, minus 1.1 times the
            // vertical loss share of it, capped by the material maximum. With strongest 100 and
            // vertical 0.1 this gives 100 - 0.1*1.1*100 = 89, then min(max, 89).
            float given=Mathf.Min(max, strongest-vertical*1.1f*strongest);
            // Support is only raised, never lowered below what the game computed.
            if(given<=Support(__instance))return;

            Support(__instance)=given;

            ZNetView view=View(__instance);
            // Only the owner writes the value into the ZDO; other clients keep only the locally
            // set field.
            if(view!=null && view.IsValid() && view.IsOwner())view.GetZDO().Set(ZDOVars.s_support, given);

            if(!_told)
            {
                _told=true;
                Plugin.Log.LogInfo("Sturdy steep beams: a 67 degree beam held up like a 1 m pole ("+Utils.GetPrefabName(__instance.gameObject)+").");
            }
        }

        private static readonly AccessTools.FieldRef<WearNTear, List<WearNTear>> Resting=
            SafeAccess.FieldRef<WearNTear, List<WearNTear>>("m_supportWearNTear");

        private static readonly AccessTools.FieldRef<WearNTear, Collider[]> OwnColliders=
            SafeAccess.FieldRef<WearNTear, Collider[]>("m_colliders");

        /// <summary>
        /// Bound once through Make; any that fails is null, and RestOnThePole then does nothing.
        /// </summary>
        private static readonly Func<WearNTear, float> SupportOf=Make<Func<WearNTear, float>>("GetSupport");
        private static readonly Func<WearNTear, Vector3> CentreOf=Make<Func<WearNTear, Vector3>>("GetCOM");
        private static readonly Func<Vector3, WearNTear, Collider, Vector3> TouchOf=
            Make<Func<Vector3, WearNTear, Collider, Vector3>>("FindSupportPoint");

        private static T Make<T>(string name) where T : Delegate
        {
            try { return AccessTools.MethodDelegate<T>(AccessTools.Method(typeof(WearNTear), name)); }
            catch(Exception error)
            {
                Plugin.Log.LogWarning("Sturdy steep beams could not read "+name+", so pieces on steep beams keep the game's own strength. "+error.Message);
                return default(T);
            }
        }

        /// <summary>
        /// Distance from the centre to a point half a metre below the touch point, plus 0.1. With
        /// the centre 1 m straight above the touch point this is 1.5 + 0.1 = 1.6.
        /// </summary>
        internal static float PoleDistance(Vector3 centre, Vector3 touch)
        {
            return Vector3.Distance(centre, touch-Vector3.up*0.5f)+0.1f;
        }

        /// <summary>
        /// Support the piece would get from one steep beam at the collider where. It is zero when
        /// the beam does not carry weight or the touch point is not below the centre (0.05
        /// tolerance). Otherwise the loss blends from horizontal to vertical by how far downward
        /// the touch lies, and is then scaled by PoleDistance and by the beam's own support.
        /// </summary>
        private static float AsOnAPole(WearNTear piece, WearNTear beam, Collider where, Vector3 centre)
        {
            if(beam==null || !beam.m_supports || where==null)return 0f;

            Vector3 touch=TouchOf(centre, beam, where);
            if(touch.y>=centre.y+0.05f)return 0f;

            float max;
            float min;
            float horizontal;
            float vertical;
            Material(piece, out max, out min, out horizontal, out vertical);

            Vector3 direction=(touch-centre).normalized;
            // Runs from 0 for a sideways or upward direction to 1 straight down: direction.y = -1
            // gives acos(0)/(pi/2) = 1, so the loss equals the vertical value.
            float angle=direction.y<0f?Mathf.Acos(1f-Mathf.Abs(direction.y))/(Mathf.PI*0.5f):0f;
            float loss=Mathf.Lerp(horizontal, vertical, angle);
            float supports=SupportOf(beam);

            // Example: beam support 100, touch 1 m straight down, vertical loss 0.1 gives 100 -
            // 0.1*1.6*100 = 84, capped by the piece's max.
            return Mathf.Min(max, supports-loss*PoleDistance(centre, touch)*supports);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        private static void RestOnThePole(WearNTear __instance)
        {
            if(!On || __instance==null || Material==null || Support==null || View==null || Resting==null
                || HoldersField==null || SupportOf==null || CentreOf==null || TouchOf==null)return;

            // Steep pieces are left to HoldLikeAPole, so each piece gets at most one of the two
            // raises.
            if(IsSteep(__instance))return;

            List<WearNTear> pieces=Resting(__instance);
            float best=0f;
            Vector3 centre=CentreOf(__instance);
            List<Collider> holders=HoldersField.GetValue(__instance) as List<Collider>;

            // The resting list is paired with m_supportColliders by index. When the collider list
            // is missing or its length differs, the pairing cannot be used, so the surroundings
            // are scanned instead.
            if(pieces!=null && pieces.Count>0 && (holders==null || holders.Count!=pieces.Count))
            {
                if(OwnColliders==null)return;

                best=Scan(__instance, centre);
            }
            else if(pieces!=null && pieces.Count>0)
            {
                // Both lists have the same length here, so holders[i] is the collider belonging to
                // pieces[i].
                for(int i=0; i<pieces.Count; i++)
                {
                    WearNTear piece=pieces[i];
                    if(piece!=null && piece!=__instance && IsSteep(piece))
                        best=Mathf.Max(best, AsOnAPole(__instance, piece, holders[i], centre));
                }
            }
            else
            {
                // With nothing in the resting list, the touching pieces are looked at,
                // but only while the piece is below its full strength.
                float max;
                float min;
                float horizontal;
                float vertical;
                Material(__instance, out max, out min, out horizontal, out vertical);

                // A piece already at full material strength cannot gain anything, so the scan is
                // skipped.
                if(Support(__instance)>=max || OwnColliders==null)return;

                best=Scan(__instance, centre);
            }

            // Same rule as for the beams: only raise, and only the owner writes the ZDO.
            if(best<=Support(__instance))return;

            Support(__instance)=best;

            ZNetView view=View(__instance);
            if(view!=null && view.IsValid() && view.IsOwner())view.GetZDO().Set(ZDOVars.s_support, best);

            if(!_toldRest)
            {
                _toldRest=true;
                Plugin.Log.LogInfo("Sturdy steep beams: "+Utils.GetPrefabName(__instance.gameObject)+" rests on a 67 degree beam and is held like on a 1 m pole.");
            }
        }

        /// <summary>
        /// Shared result buffer for the overlap queries; OverlapBoxNonAlloc fills at most its 64
        /// slots, so further colliders around one box are not seen.
        /// </summary>
        private static readonly Collider[] Near=new Collider[64];

        /// <summary>
        /// -1 means not yet computed; the mask is built on the first scan and kept.
        /// </summary>
        private static int _mask=-1;

        /// <summary>
        /// Looks for steep pieces overlapping any of the piece's own solid, non-rigidbody
        /// colliders, with each axis-aligned bounds box grown by 0.15 on every side. It returns the
        /// best AsOnAPole result, or 0 when none is found or the collider array is null.
        /// </summary>
        private static float Scan(WearNTear piece, Vector3 centre)
        {
            Collider[] own=OwnColliders(piece);
            if(own==null)return 0f;

            if(_mask==-1)
            {
                _mask=LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            }

            float best=0f;

            foreach(Collider collider in own)
            {
                if(collider==null || collider.isTrigger || collider.attachedRigidbody!=null)continue;

                Bounds bounds=collider.bounds;
                int found=Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents+Vector3.one*0.15f, Near, Quaternion.identity, _mask);

                for(int j=0; j<found; j++)
                {
                    Collider other=Near[j];
                    if(other==null || other.isTrigger || other.attachedRigidbody!=null)continue;
                    // The piece's other colliders also show up in the overlap and are excluded.
                    if(Array.IndexOf(own, other)>=0)continue;

                    WearNTear beam=other.GetComponentInParent<WearNTear>();
                    if(beam==null || beam==piece || !IsSteep(beam))continue;

                    best=Mathf.Max(best, AsOnAPole(piece, beam, other, centre));
                }
            }

            return best;
        }
    }
}
