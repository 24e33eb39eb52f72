using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// The whelp grows on a nominal 3 game days per stage. One float (ZDO "MP_whelp_raise", the old
// "MP_wdb_grown" migrated) stores how long she has been raised, and a second one her bond.
// Bond is earned by feeding and by one pet per game day, and gates growth and riding.
[HarmonyPatch]
internal static class DragonRaise
{
    /// <summary>
    /// The string is the ZDO key, so renaming it orphans every saved raised clock.
    /// </summary>
    internal static readonly int RaiseHash = "MP_whelp_raise".GetStableHashCode();
    internal static readonly int BondHash = "MP_whelp_bond".GetStableHashCode();
    internal static readonly int FlightHash = "MP_whelp_flight".GetStableHashCode();
    internal static readonly int PetHash = "MP_whelp_pet".GetStableHashCode();
    internal static readonly int StarveHash = "MP_whelp_starve".GetStableHashCode();

    internal const string PetRpc = "MP_WhelpPet";
    internal const string HuginName = "mp_dragonraise";

    internal static Synced<bool> Enabled;
    internal static Synced<float> Speed;
    /// <summary>
    /// Added to every day count, so a shift moves the pet-day check along with the shown day.
    /// </summary>
    internal static int TestDayShift; // day testing only (debug_time / the admin command), never saved

    internal static bool On => WildDragonBabies.On && Enabled != null && Enabled.Value;

    // 1.0 until the setting exists.
    internal static float SpeedSetting => Speed == null ? 1f : DragonRaiseMath.Speed(Speed.Value);

    // The world's day length, or the default 1800 s when there is no world yet.
    internal static float DayLength =>
        EnvMan.instance == null ? DragonRaiseMath.DayLength : DragonRaiseMath.Day(EnvMan.instance.m_dayLengthSec);

    internal static float StageTime => DragonRaiseMath.StageTime(DayLength);
    internal static float GrowTime => DragonRaiseMath.GrowTime(DayLength);

    // Civil days, as EnvMan.GetDay counts them.
    internal static int Today =>
        EnvMan.instance == null || ZNet.instance == null ? TestDayShift : EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) + TestDayShift;

    // The raised clock. Without it, the old growth value is read through the migration.
    internal static float Progress(ZDO zdo)
    {
        if (zdo == null)
        {
            return 0f;
        }

        float raised = zdo.GetFloat(RaiseHash, 0f);
        // A zero or negative raised value means not yet migrated, so the old growth value is
        // converted on every read until Migrate writes the new key.
        return raised > 0f ? raised : DragonRaiseMath.Migrate(zdo.GetFloat(WildDragonBabies.GrownHash, 0f), WildDragonBabies.GrowTime, DayLength);
    }

    internal static int StageOf(ZDO zdo)
    {
        return DragonRaiseMath.StageOf(Progress(zdo), DayLength);
    }

    internal static float BondOf(ZDO zdo)
    {
        return zdo == null ? 0f : DragonRaiseMath.Bond(zdo.GetFloat(BondHash, 0f));
    }

    internal static float HoursOf(ZDO zdo)
    {
        return zdo == null ? 0f : Mathf.Max(0f, zdo.GetFloat(FlightHash, 0f));
    }

    internal static ZDO ZdoOf(Component part)
    {
        var view = part != null ? part.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() ? view.GetZDO() : null;
    }

    internal static string KindOf(GameObject go)
    {
        string name = go != null ? Utils.GetPrefabName(go) : "";
        // Kinds follow the shared prefix, so "MP_WildDragonBabyFrost" yields "Frost"; any other
        // prefab yields "" and Comfort treats it as fine.
        return WildDragonBabies.IsBaby(name) ? name.Substring("MP_WildDragonBaby".Length) : "";
    }

    // Converts the old growth value once into the raised clock, and gives a migrated whelp the
    // bond her stage implies, keeping any higher bond the ZDO already holds.
    internal static void Migrate(ZDO zdo)
    {
        if (zdo == null || zdo.GetFloat(RaiseHash, 0f) > 0f)
        {
            return;
        }

        float oldGrown = zdo.GetFloat(WildDragonBabies.GrownHash, 0f);
        if (oldGrown <= 0f)
        {
            return;
        }

        float migrated = DragonRaiseMath.Migrate(oldGrown, WildDragonBabies.GrowTime, DayLength);
        // Stored at least 0.01 so the raised value stays above zero and Migrate never runs a
        // second time.
        zdo.Set(RaiseHash, Mathf.Max(0.01f, migrated));

        float migratedBond = DragonRaiseMath.MigratedBond(DragonRaiseMath.StageOf(migrated, DayLength));
        // Bond is only raised here, never lowered, so a whelp fed or petted before the migration
        // keeps her higher bond.
        if (zdo.GetFloat(BondHash, 0f) < migratedBond)
        {
            zdo.Set(BondHash, migratedBond);
        }
    }

    // Cold, freezing and wet come from EnvMan; heat is a heat effect area, shelter is a roof or a
    // dragon nest, and the biome tells whether she stands in the Ashlands.
    internal static int Comfort(GameObject go)
    {
        if (go == null || EnvMan.instance == null)
        {
            return DragonRaiseMath.Fine;
        }

        var posn = go.transform.position;
        bool heat = EffectArea.IsPointInsideArea(posn, EffectArea.Type.Heat, 1f) != null;

        // Cover is sampled a metre above her feet, and counts as a roof only with more than half
        // the area covered.
        Cover.GetCoverForPoint(posn + Vector3.up, out var area, out bool underRoof, 0.5f);
        bool roof = underRoof && area > 0.5f;

        return DragonRaiseMath.Comfort(KindOf(go), EnvMan.IsCold(), EnvMan.IsFreezing(), EnvMan.IsWet(), heat, roof || DragonNest.Holds(posn), WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(posn) == Heightmap.Biome.AshLands);
    }

    internal static bool SaddleOk(Tameable tame)
    {
        var zdo = ZdoOf(tame);
        return zdo != null && DragonRaiseMath.SaddleOk(StageOf(zdo), BondOf(zdo));
    }

    // Why the saddle is refused: too young, or old enough but not bonded enough.
    internal static string Refusal(Tameable tame)
    {
        var zdo = ZdoOf(tame);
        string name = tame != null ? tame.GetHoverName() : "";
        // Old enough yet refused means bond is what she lacks; anything younger gets the too-young
        // message.
        if (zdo != null && StageOf(zdo) >= DragonRaiseMath.Young)
        {
            return Loc.T("dragonraise_saddle_bond", name, Mathf.FloorToInt(DragonRaiseMath.BondToGrow).ToString());
        }

        return Loc.T("dragonraise_saddle_young", name);
    }

    // Extra hover lines: stage, bond, time to the next stage, and for a tame whelp her needs
    // and her flight.
    internal static string Hover(Tameable tame, bool hungry, bool tamed)
    {
        var zdo = ZdoOf(tame);
        if (zdo == null)
        {
            return "";
        }

        float progress = Progress(zdo);
        int stage = DragonRaiseMath.StageOf(progress, DayLength);
        float bond = BondOf(zdo);

        var sb = new StringBuilder();
        sb.Append(Loc.T(DragonRaiseMath.StageKey(stage)));
        sb.Append('\n').Append(Loc.T("dragonraise_bond", Mathf.FloorToInt(bond).ToString()));

        if (stage < DragonRaiseMath.Grown)
        {
            // Time left is divided by the speed setting, so at speed 2 a 5400 s gap shows as 2700
            // s; comfort and petting pace are not counted here.
            string gap = CysaRa.Patches.FermenterTimerPatches.Spell(DragonRaiseMath.Left(progress, DayLength) / SpeedSetting);
            sb.Append('\n').Append(Loc.T("dragonraise_next", gap));
            // Shown only below the juvenile stage, where growth stops for lack of bond.
            if (DragonRaiseMath.Held(progress, bond, DayLength))
            {
                sb.Append('\n').Append(Loc.T("dragonraise_needs_bond", Mathf.FloorToInt(DragonRaiseMath.BondToGrow).ToString()));
            }
        }

        if (!tamed)
        {
            return sb.ToString();
        }

        // Hunger hides the comfort and petting lines, since a hungry whelp refuses petting anyway.
        if (hungry)
        {
            sb.Append('\n').Append(Loc.T("dragonraise_hungry"));
        }
        else
        {
            string why = DragonRaiseMath.ComfortKey(CachedComfort(tame));
            if (why.Length > 0)
            {
                sb.Append('\n').Append(Loc.T(why));
            }

            if (DragonRaiseMath.PetDue(zdo.GetInt(PetHash, 0), Today))
            {
                sb.Append('\n').Append(Loc.T("dragonraise_pet_due", Localization.instance.Localize("$KEY_Use")));
            }
        }

        if (stage >= DragonRaiseMath.Young)
        {
            float hours = HoursOf(zdo);
            // The ceiling is shown rounded, e.g. 2.5 hours of flight gives 20 + 60 × 0.5 = 50.
            sb.Append('\n').Append(Loc.T("dragonraise_flight", Hours(hours), Mathf.RoundToInt(DragonRaiseMath.Ceiling(hours)).ToString()));
            if (bond < DragonRaiseMath.BondToFly)
            {
                sb.Append('\n').Append(Loc.T("dragonraise_fly_bond", Mathf.FloorToInt(DragonRaiseMath.BondToFly).ToString()));
            }
        }

        return sb.ToString();
    }

    // InvariantCulture and one decimal.
    private static string Hours(float hours)
    {
        return hours.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private static int CachedComfort(Tameable tame)
    {
        var grown = tame != null ? tame.GetComponent<WhelpGrowth>() : null;
        return grown != null ? grown.ComfortNow() : Comfort(tame != null ? tame.gameObject : null);
    }

    // A plain, successful interaction by the local player counts as petting.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    private static void Pet(Tameable __instance, Humanoid user, bool hold, bool alt, bool __result)
    {
        // Hold and alt uses, failed interactions and other players' clicks are ignored, so only a
        // plain use by this client can send the pet RPC.
        if (!__result || hold || alt || !On || __instance == null || user == null || user != Player.m_localPlayer)
        {
            return;
        }

        try
        {
            // Interact has already succeeded, so an exception here is logged rather than passed
            // back into the game's interaction.
            TryPet(__instance, (Player)user);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Whelp pet: " + e.Message);
        }
    }

    internal static bool TryPet(Tameable tame, Player player)
    {
        if (!On || tame == null || player == null || !WildDragonBabies.IsBaby(Utils.GetPrefabName(tame.gameObject)))
        {
            return false;
        }

        var character = tame.GetComponent<Character>();
        var view = tame.GetComponent<ZNetView>();
        if (character == null || !character.IsTamed() || character.IsDead() || view == null || !view.IsValid())
        {
            return false;
        }

        string name = tame.GetHoverName();

        // A hungry whelp accepts no petting.
        if (tame.IsHungry())
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("dragonraise_pet_hungry", name));
            return false;
        }

        int day = Today;
        // A local pre-check stops the message and effect when today's pet is already stored; the
        // owner checks again on receipt.
        if (!DragonRaiseMath.PetDue(view.GetZDO().GetInt(PetHash, 0), day))
        {
            return false;
        }

        // The ZDO is changed only by its owner, so the day goes out by RPC instead of being
        // written here.
        view.InvokeRPC(PetRpc, day);

        tame.m_sootheEffect.Create(character.GetCenterPoint(), Quaternion.identity);
        player.Message(MessageHud.MessageType.Center, Loc.T("dragonraise_pet", name));

        try
        {
            BossHugin.Show(player, HuginName, Loc.T("dragonraise_hugin_body"), Loc.T("dragonraise_hugin_label"), Loc.T("dragonraise_hugin_topic"));
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Whelp Hugin: " + e.Message);
        }

        return true;
    }

    // Owner only, once per civil day: the mark stored is day + 1, so day zero is never
    // "done today".
    internal static void RpcPet(ZNetView view, int day)
    {
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        var zdo = view.GetZDO();
        // The second check on the owner catches two players petting the same day, so bond rises
        // once per day.
        if (!DragonRaiseMath.PetDue(zdo.GetInt(PetHash, 0), day))
        {
            return;
        }

        zdo.Set(PetHash, DragonRaiseMath.PetMark(day));
        zdo.Set(BondHash, DragonRaiseMath.Petted(zdo.GetFloat(BondHash, 0f)));
    }

    // Every meal the owner's whelp eats adds to her bond.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
    private static void Meal(Tameable __instance)
    {
        if (!On || __instance == null)
        {
            return;
        }

        try
        {
            var view = __instance.GetComponent<ZNetView>();
            // Only the owner writes, so a meal seen on several clients adds bond once.
            if (view == null || !view.IsValid() || !view.IsOwner() || !WildDragonBabies.IsBaby(Utils.GetPrefabName(__instance.gameObject)))
            {
                return;
            }

            var zdo = view.GetZDO();
            zdo.Set(BondHash, DragonRaiseMath.Fed(zdo.GetFloat(BondHash, 0f)));
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Whelp meal: " + e.Message);
        }
    }
}
