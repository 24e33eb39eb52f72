namespace CysaRa.Content;

using HarmonyLib;
using System;
using UnityEngine;

/// <summary>
/// Keeps Vordr looking like himself while he lives: his body is bound to the creature's skeleton,
/// the creature's own parts stay hidden, and an ember glows in his chest.
/// </summary>
internal sealed class VordrLife : MonoBehaviour
{
    private Character _character;
    private float _nextTidy;
    private int _hidden;

    private bool _bound;
    private bool _tried;
    private bool _said;
    private bool _blaze;
    private Light _hearth;

    // Vertices of the ember mesh below this height make up the glow's centre.
    private const float Ember = 3.4f;

    private void Awake()
    {
        _character = GetComponent<Character>();
        // The display name is replaced on every instance, so every spawn shows the localised name.
        if (_character != null) _character.m_name = Loc.Token("vordr_name");

        float want = Vordr.BodyScale;
        // The 0.001 tolerance avoids rewriting a scale that only differs by float rounding.
        if (Mathf.Abs(transform.localScale.x - want) > 0.001f)
        {
            Plugin.Detail("Vordr stood up at " + transform.localScale.x.ToString("0.000") + " but the setting asks for " + want.ToString("0.000") + ", so it is set here where nothing can undo it.");
            transform.localScale = Vector3.one * want;
        }

        // Hiding runs once in Awake, before the first frame is drawn, and again after binding in
        // Start.
        Tidy();
    }

    private void Start()
    {
        Bind();
    }

    /// <summary>
    /// Binds Vordr's body to the creature's skeleton, once. If that fails he keeps his own rig.
    /// On success every animator is told to keep animating, the ember is lit and the creature's
    /// parts are hidden.
    /// </summary>
    private void Bind()
    {
        if (_bound || _tried) return;
        // The attempt is marked before binding, so a failure or an exception is never retried.
        _tried = true;

        Transform tree = transform.Find("VordrBody");
        // The body may not exist yet, so it is made here.
        if (tree == null) tree = Vordr.Dress(gameObject);
        if (tree == null)
        {
            Plugin.Log.LogWarning("Vordr has no VordrBody to rebind, so the abomination underneath would show. His own parts are hidden instead and he will look like nothing at all. Nothing else is affected.");
            return;
        }

        string worked = "";
        try
        {
            _bound = VordrBind.Retarget(gameObject, tree.gameObject, out worked);
        }
        catch (Exception e)
        {
            _bound = false;
            Plugin.Log.LogWarning($"Vordr could not borrow the abomination's skeleton because it threw: {e.GetType().Name} {e.Message}. He keeps his own rig and will look stiff. Nothing else is affected.");
            return;
        }

        if (!_bound)
        {
            Plugin.Log.LogWarning($"Vordr could not borrow the abomination's skeleton ({worked}), so he keeps his own rig and will stand stiff while he moves.");
            return;
        }

        Plugin.Log.LogInfo($"Vordr wears the abomination's own skeleton now: {worked}");

        // The creature's own body is hidden, so its animators must not cull when it is not drawn.
        int animators = 0;
        foreach (Animator animator in gameObject.GetComponentsInChildren<Animator>(true))
        {
            if (animator == null || animator.cullingMode == AnimatorCullingMode.AlwaysAnimate) continue;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animators++;
        }
        Plugin.Log.LogInfo($"Vordr weights: {VordrBind.Weights(gameObject)} Told {animators} animator(s) to keep animating with the abomination's own body hidden.");

        Kindle();
        Tidy();
    }

    /// <summary>
    /// Lights a point light at the centre of the lower part of the ember mesh, attached to the
    /// spine bone when there is one.
    /// </summary>
    private void Kindle()
    {
        Transform plume = transform.Find(VordrBind.Tag + "EmberGrowth");
        SkinnedMeshRenderer skin = plume != null ? plume.GetComponent<SkinnedMeshRenderer>() : null;
        if (skin == null || skin.sharedMesh == null || skin.bones == null)
        {
            Plugin.Detail("Vordr has no ember to light.");
            return;
        }

        Vector3[] verts = skin.sharedMesh.vertices;
        Vector3 heart = Vector3.zero;
        int below = 0;
        // Example: vertices at y 1, 2 and 5 give a centre of (1+2)/2 = 1.5 on y, because the one
        // at 5 is above the limit.
        for (int i = 0; i < verts.Length; i++)
        {
            if (verts[i].y < Ember)
            {
                heart += verts[i];
                below++;
            }
        }
        // A mesh with nothing below the limit gets no light, which avoids dividing by zero.
        if (below == 0)
        {
            return;
        }

        Transform rib = null;
        foreach (Transform bone in skin.bones)
        {
            if (bone != null && bone.name == "spine1")
            {
                rib = bone;
                break;
            }
        }

        GameObject bed = new GameObject(VordrBind.Tag + "Hearth");
        // Parenting to the spine makes the light follow the chest as he animates;
        // worldPositionStays is false because the position is set right after.
        bed.transform.SetParent(rib != null ? rib : transform, false);
        // Mesh vertices are local to the body, so they are turned into world space with this
        // object's transform.
        Vector3 world = transform.TransformPoint(heart / below);
        bed.transform.position = world;

        Light light = FxCalm.Calm(bed.AddComponent<Light>());
        light.type = LightType.Point;
        light.color = new Color(1.0f, 0.55f, 0.22f, 1f);
        // Range follows the body's scale; at scale 1.5 it reaches 15 units, and 30 after a flare.
        light.range = 10f * transform.localScale.x;
        light.intensity = 1.8f;
        light.shadows = LightShadows.None;
        _hearth = light;

        Plugin.Detail("Vordr's hearth is lit in his chest.");

        // A blaze asked for before the light existed is applied now.
        if (_blaze) Flare();
    }

    /// <summary>
    /// Makes the ember burn brighter, once. If the light is not lit yet it flares when it is.
    /// </summary>
    internal void Blaze()
    {
        if (_blaze) return;
        // The flag is set even without a light, so Kindle can flare it later; further calls do
        // nothing.
        _blaze = true;

        if (_hearth != null) Flare();
    }

    private void Flare()
    {
        if (_hearth != null)
        {
            _hearth.color = new Color(1.0f, 0.62f, 0.28f, 1f);
            _hearth.range = 20f * transform.localScale.x;
            _hearth.intensity = 5f;
        }

        Transform plume = transform.Find(VordrBind.Tag + "EmberGrowth");
        Renderer skin = plume != null ? plume.GetComponent<Renderer>() : null;
        if (skin == null) return;

        // The materials are this instance's own copies, so the shared ones stay untouched.
        foreach (Material material in OwnedLooks.On(gameObject).Own(skin))
        {
            if (material == null || !material.HasProperty("_EmissionColor")) continue;
            material.EnableKeyword("_EMISSION");
            // Each flare multiplies the current emission, so it must not run twice on the same
            // materials.
            material.SetColor("_EmissionColor", material.GetColor("_EmissionColor") * 3.5f);
        }

        Plugin.Detail("Vordr's ember burns bright now.");
    }

    private void Tidy()
    {
        Transform tree = transform.Find("VordrBody");
        int hidden = 0;
        int freed = 0;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;

            // Tagged parts count as his own only once binding succeeded; before that they are
            // hidden like the creature's.
            if (tree != null && renderer.transform.IsChildOf(tree) || (_bound && renderer.gameObject.name.StartsWith(VordrBind.Tag, StringComparison.Ordinal)))
            {
                // Our own parts are shown again if something hid them.
                if (renderer.forceRenderingOff)
                {
                    renderer.forceRenderingOff = false;
                    freed++;
                }
                continue;
            }

            // Skipping hidden renderers keeps the running total from counting the same part twice.
            if (renderer.forceRenderingOff) continue;
            renderer.forceRenderingOff = true;
            hidden++;
        }

        if (hidden > 0 || freed > 0)
        {
            _hidden += hidden;
            Plugin.Detail($"Vordr: hid {hidden} more of the abomination's own parts, including whatever it was holding, and brought {freed} of his own back out, {_hidden} hidden in all.");
        }
    }

    private static readonly int UpdateTiming = Timing.Part("VordrLife.Update, every one of them");

    private void Update()
    {
        long started = Timing.Begin();
        try
        {
            if (_character == null) return;
            // Tidying is throttled to once every 1.5 seconds, which still catches items the
            // creature picks up or equips.
            if (Time.time < _nextTidy) return;

            _nextTidy = Time.time + 1.5f;
            Tidy();

            // The owner message waits for a successful bind and is logged at most once per
            // instance.
            if (_said || !_bound) return;

            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // Said once, and only by his owner.
            _said = true;
            Plugin.Detail($"Vordr of the Reeds is standing here and this machine owns him.");
        }
        finally { Timing.Add(UpdateTiming, started); }
    }
}

/// <summary>
/// Lets Vordr be called at the Drowned Hearth (his summon message, the ember laid
/// on the stone or the use key, the stone's hover line) and dresses his ragdoll in
/// his own body when he dies.
/// </summary>
[HarmonyPatch]
internal static class VordrPatches
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    private static void RegisterSummon()
    {
        // With no routed RPC instance the summon is never registered this session.
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null) return;
        try
        {
            rpc.Register<ZPackage>(VordrAltar.SummonRpc, VordrAltar.OnSummon);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Could not set up the " + VordrAltar.SummonRpc + " message, so Vordr will not answer the Drowned Hearth this session. The rest of CysaRa is set up. " + e.Message);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.UseItem))]
    private static bool LayTheEmberInTheHearth(RuneStone __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        Player player = user as Player;
        if (player == null || player != Player.m_localPlayer) return true;
        if (VordrAltar.Offer(player, __instance, item)) { __result = true; return false; }
        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    private static bool LayTheEmberWithTheUseKey(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        if (hold || alt) return true;
        Player player = character as Player;
        if (player == null || player != Player.m_localPlayer) return true;
        if (VordrAltar.Offer(player, __instance, null)) { __result = true; return false; }
        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.GetHoverText))]
    private static void TellAboutTheEmber(RuneStone __instance, ref string __result)
    {
        if (string.IsNullOrEmpty(__result)) return;
        string line = VordrAltar.HoverLine(__instance);
        if (line.Length > 0) __result += "\n" + line;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    private static void VordrKeepsHisBody(Humanoid __instance, Ragdoll ragdoll)
    {
        if (__instance == null || ragdoll == null) return;
        if (!VordrDeath.IsVordr(__instance)) return;

        // Only the ragdoll's owner dresses it.
        ZNetView view = ragdoll.GetComponent<ZNetView>();
        // A ragdoll with no valid view is dressed locally; only one that is valid and owned
        // elsewhere is skipped.
        if (view != null && view.IsValid() && !view.IsOwner()) return;

        VordrDeath.Dress(__instance, ragdoll);
    }
}
