using System;
using System.Linq;
namespace CysaRa.Content;

// Which boss keys each character carries, kept on the character rather than in the world file. A key the
// character earns by its own kill is added to its own unique keys and written with its profile straight away.
internal static class BossProgress
{
    // The defeat keys of Eikthyr, the Elder, Bonemass, Moder, Yagluth, the Queen and Fader, in that order.
    internal static Synced<bool> Enabled;
    /// <summary>
    /// Read through Reach, which holds it between 10 and 400 and uses 100 when it is not set; 5
    /// becomes 10 and 900 becomes 400.
    /// </summary>
    internal static Synced<int> ShareReach;

    private const float TellAfter = 6f;
    private static bool _told;
    private static float _spoke;

    private static readonly string[] Keys =
    {
        "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
        "defeated_goblinking", "defeated_queen", "defeated_fader",
    };

    /// <summary>
    /// Off both when the setting has not been created yet and when it is false.
    /// </summary>
    internal static bool On => Enabled != null && Enabled.Value;

    // While set, Answers gives no answer, so the world file's own keys are read as they are.
    internal static bool Bypass;

    // How many of the boss keys the world file has recorded.
    internal static int WorldCount()
    {
        // Without a zone system there is no world file to read, so nothing counts as recorded.
        if (ZoneSystem.instance == null) return 0;
        // Bypass is forced on so Answers steps aside and the world's own keys are read; the prior
        // value is kept so a caller that already set it finds it unchanged.
        bool keep = Bypass;
        Bypass = true;
        try
        {
            var count = 0;
            foreach (var name in Keys)
            {
                if (ZoneSystem.instance.GetGlobalKey(name)) count++;
            }

            return count;
        }
        catch (Exception)
        {
            // Any failure while reading counts as no keys rather than a partial count.
            return 0;
        }
        finally
        {
            // Restored in finally so a throw never leaves Bypass stuck on, which would stop
            // Answers from ever answering.
            Bypass = keep;
        }
    }

    // How close to the boss the local player has to be for its defeat to count, by distance.
    private static float Reach =>
        ShareReach is not null ? UnityEngine.Mathf.Clamp(ShareReach.Value, 10, 400) : 100f;

    // Lets the catch up note be said again, as when a new world loads.
    internal static void Reset()
    {
        _told = false;
        _spoke = 0f;
    }

    // The key name for a boss's defeat key, where it is one of those watched here.
    internal static bool Named(GlobalKeys key, out string name)
    {
        switch (key)
        {
            // Each case indexes Keys, so reordering that array changes which name each boss maps
            // to.
            case GlobalKeys.defeated_eikthyr: name = Keys[0]; return true;
            case GlobalKeys.defeated_gdking: name = Keys[1]; return true;
            case GlobalKeys.defeated_bonemass: name = Keys[2]; return true;
            case GlobalKeys.defeated_goblinking: name = Keys[4]; return true;
            case GlobalKeys.defeated_dragon: name = Keys[3]; return true;
            case GlobalKeys.defeated_queen: name = Keys[5]; return true;
            case GlobalKeys.defeated_fader: name = Keys[6]; return true;
            // Any other key is not watched here, so it gives false with an empty name.
            default: name = ""; return false;
        }
    }

    // Whether a key name is one of the seven keys watched here, by its text rather than by its enum member.
    // False on anything it is not sure of.
    internal static bool Watched(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var key in Keys)
        {
            // Case is ignored, so a key name written in any case still counts as watched.
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    // Whether a boss key name is answered from the local character's own keys, and that answer.
    internal static bool Answers(string name, out bool has)
    {
        has = false;
        // The world file's answer stands while bypassed, while off, or for any key not in the
        // list.
        if (Bypass || !On || !Watched(name)) return false;

        var player = Player.m_localPlayer;
        // With no local character there is nothing to answer from, so the world's own key is used.
        if (player == null) return false;
        has = player.HaveUniqueKey(name);
        return true;
    }

    // The boss keys the local player's character carries.
    internal static int Carried()
    {
        var player = Player.m_localPlayer;
        if (player == null) return 0;
        var count = 0;
        foreach (var key in Keys)
        {
            if (player.HaveUniqueKey(key)) count++;
        }

        return count;
    }

    // Records the boss's key against the local character on the spot, when the boss died near enough to it.
    internal static void Took(Character who)
    {
        if (!On || who == null) return;

        var key = who.m_defeatSetGlobalKey;
        // Only the bosses whose defeat key is in the list are recorded per character.
        if (!Watched(key)) return;
        var player = Player.m_localPlayer;
        // A dead player earns nothing, even when standing in reach.
        if (player == null || player.IsDead()) return;

        // Measured rather than assuming the local player was at the fight.
        if (Utils.DistanceXZ(player.transform.position, who.transform.position) > Reach) return;

        // Already carrying the key means no second save and no second message.
        if (player.HaveUniqueKey(key)) return;

        // The key is added before the save so the profile written next holds it.
        player.AddUniqueKey(key);
        Keep(player);
        var name = Named(who);
        player.Message(MessageHud.MessageType.Center, Loc.T("progress_own", name));
        Plugin.Log.LogInfo($"Per player boss progress: {name} is now beaten by this character, which carries {Carried()} of {Keys.Length}.");
    }

    // The boss's own name, localized when there is a localization to ask, raw otherwise.
    private static string Named(Character who)
    {
        var raw = who.m_name;
        // With no display name the object's own name is shown instead.
        if (string.IsNullOrEmpty(raw)) return who.name;
        try
        {
            if (Localization.instance is not null) return Localization.instance.Localize(raw);
        }
        catch (Exception)
        {
        }

        return raw;
    }

    // Writes the profile now instead of waiting for the ordinary save. Guarded, because a failure here only means
    // the record is written with the next ordinary save.
    private static void Keep(Player player)
    {
        try
        {
            // Outside a game there is no profile to write, and the record waits for the next
            // ordinary save.
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile is not null) profile.SavePlayerData(player);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Could not write this character's boss progress into its profile straight away, so it is kept with the next ordinary save. {ex.Message}");
        }
    }

    // The catch up note, said once a player has had a few seconds in the world. Started on the first tick with a
    // character, because the character has to be in the world before there is a message to say in it.
    internal static void Tick()
    {
        if (!On || _told) return;

        var player = Player.m_localPlayer;
        if (player == null)
        {
            // Clearing the timer means the delay starts over once a character appears again, as
            // after a death or a load.
            _spoke = 0f;
            return;
        }

        // Zero marks that no wait has started yet; the first tick with a character only sets the
        // due time, six seconds on.
        if (_spoke == 0f)
        {
            _spoke = UnityEngine.Time.time + TellAfter;
            return;
        }

        if (UnityEngine.Time.time < _spoke) return;

        // Set before the message so the note is said once until Reset.
        _told = true;
        var carried = Carried();
        // With no keys carried the note speaks of the world only rather than a count of zero.
        var text = carried == 0 ? Loc.T("progress_world_only") : Loc.Plural("progress_carry", carried);
        player.Message(MessageHud.MessageType.TopLeft, text);
    }
}
