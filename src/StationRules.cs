using System; // for StringComparer and Math
using System.Collections.Generic; // for Dictionary
using UnityEngine; // for Component, Mathf

namespace CysaRa.Content
{
    // How far stations reach, from the server's config sheet. It takes only what the server set; a
    // kind the sheet doesn't name keeps the range it had before, which came from the prefab.
    internal static class StationRuleMath
    {
        // The entry that applies to every kind the sheet doesn't name on its own.
        internal const string Every = "all";

        // The sheet's entries as a table by kind token, run through `alias` so two spellings of one
        // kind are one entry and not two. The later entry wins when a kind is named twice; an entry
        // that doesn't read stays in `unread`, which the caller logs.
        internal static Dictionary<string, int> Kinds(string raw, Func<string, string> alias, List<string> unread)
        {
            Dictionary<string, int> table = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> entry in ReserveMath.Parse(raw, unread))
            {
                string kind = alias != null ? alias(entry.Key) : entry.Key;
                if (!string.IsNullOrEmpty(kind)) table[kind] = entry.Value;
            }

            return table;
        }

        // The amount the sheet gives a kind, falling back to the one it gives everything else, or to
        // `fallback` when it names neither - which is the range the prefab set.
        internal static int ForKind(Dictionary<string, int> table, string kind, int fallback)
        {
            if (table == null || table.Count == 0) return fallback;

            if (!string.IsNullOrEmpty(kind) && table.TryGetValue(kind, out int named)) return named;

            return table.TryGetValue(Every, out int every) ? every : fallback;
        }

        // The reach a valid sheet gives, clamped into `least`..`most`; `fallback` when there is none.
        internal static float Reach(Dictionary<string, int> table, string kind, float fallback, float least, float most)
        {
            int amount = ForKind(table, kind, -1);
            if (amount <= 0) return fallback;

            return Math.Max(least, Math.Min(most, amount));
        }

        // Whether `made` has reached the cap `most`; a cap of 0 or less means no limit.
        internal static bool Reached(int made, int most)
        {
            return most > 0 && made >= most;
        }
    }

    // Per-kind station settings: how far a station reaches, what it keeps from chests, how much it
    // makes, and which kinds are on, from the server's sheets and the player's own.
    internal static class StationRules
    {
        internal const string Collector = "collector";

        internal static Synced<string> Ranges;
        internal static Synced<string> Keeps;
        internal static Synced<string> MostMade;
        internal static Synced<string> ByKind;

        // The player's own sheet of station choices by kind, beside the server's `ByKind`.
        internal static PlayerOption<string> YourByKind;

        private const float Least = 1f;
        private const float Most = 100f;

        // The raw values the tables below were last read from.
        private static string _rangesFrom;
        private static string _mostFrom;
        private static string _keepsFrom;
        private static Dictionary<string, int> _ranges = new Dictionary<string, int>(StringComparer.Ordinal);
        private static Dictionary<string, int> _most = new Dictionary<string, int>(StringComparer.Ordinal);
        private static Dictionary<string, int> _keeps = new Dictionary<string, int>(StringComparer.Ordinal);

        private static Dictionary<string, StationChoice> _server = new Dictionary<string, StationChoice>(StringComparer.Ordinal);
        private static Dictionary<string, StationChoice> _yours = new Dictionary<string, StationChoice>(StringComparer.Ordinal);
        private static string _serverFrom;
        private static string _yoursFrom;

        // Collector spellings map to one kind; every other token goes through the fill rules' alias
        // table, so a kind behaves the same in both.
        private static string KindName(string token)
        {
            switch (token)
            {
                case Collector:
                case "collectors":
                case "tar":
                case "tarcollector":
                case "feather":
                case "feathers":
                case "feathercollector":
                case "guck":
                case "guckcollector":
                    return Collector;

                default:
                    return CysaRa.Patches.StationFillPatches.Alias(token);
            }
        }

        private static readonly Func<string, string> Kind = KindName;

        private static Dictionary<string, int> Read(Synced<string> setting, string name, ref string from,
            Dictionary<string, int> table)
        {
            string raw = setting != null ? setting.Value ?? "" : "";
            if (string.Equals(raw, from, StringComparison.Ordinal)) return table;
            from = raw;

            List<string> unread = new List<string>();
            Dictionary<string, int> read = StationRuleMath.Kinds(raw, Kind, unread);

            foreach (string entry in unread)
                Plugin.Log.LogWarning(name + ": couldn't read \"" + entry + "\". Write it like kiln:15, with a whole number.");

            return read;
        }

        // How far a station of this kind may reach, between 1 and 100; `fallback` when the sheet
        // doesn't name the kind.
        internal static float Range(string kind, float fallback)
        {
            _ranges = Read(Ranges, "Station chest range", ref _rangesFrom, _ranges);
            return StationRuleMath.Reach(_ranges, kind, fallback, Least, Most);
        }

        // The most of a product a station of this kind may make, 0 for no limit.
        internal static int MostFor(string kind)
        {
            _most = Read(MostMade, "Station max production", ref _mostFrom, _most);
            return Mathf.Max(0, StationRuleMath.ForKind(_most, kind, 0));
        }

        private static readonly Dictionary<string, int> KeepCache = new Dictionary<string, int>(StringComparer.Ordinal);

        // What may be kept of a product: the sheet's amount where it names the product, else
        // `fallback`, never below 0.
        internal static int Keep(string sharedName, int fallback)
        {
            int listed = KeepListed(sharedName);
            return listed >= 0 ? listed : Mathf.Max(0, fallback);
        }

        private static int KeepListed(string sharedName)
        {
            string raw = Keeps != null ? Keeps.Value ?? "" : "";
            if (!string.Equals(raw, _keepsFrom, StringComparison.Ordinal))
            {
                _keepsFrom = raw;
                KeepCache.Clear();

                List<string> unread = new List<string>();
                _keeps = ReserveMath.Parse(raw, unread);

                foreach (string entry in unread)
                    Plugin.Log.LogWarning("Station keeps in chests: couldn't read \"" + entry + "\". Write it like Wood:50, with a whole number.");
            }

            if (_keeps.Count == 0 || string.IsNullOrEmpty(sharedName)) return -1;

            int cached;
            if (KeepCache.TryGetValue(sharedName, out cached)) return cached;

            // The product's names, each squashed onto the keys Parse made the table by. The answer
            // is cached only once localization and the object database are ready.
            int amount = -1;
            foreach (string name in CraftReserve.Names(sharedName))
            {
                string key = ReserveMath.Squash(name);
                if (key.Length > 0 && _keeps.TryGetValue(key, out int listed)) { amount = listed; break; }
            }

            if (Localization.instance != null && ObjectDB.instance != null) KeepCache[sharedName] = amount;

            return amount;
        }

        private static readonly Dictionary<int, string> KindByPrefab = new Dictionary<int, string>();

        // Which kind a station is for the range and production sheets. Stations not known by their
        // component are resolved through the fill rules, once per prefab.
        internal static string KindOf(Component station)
        {
            if (station is Fireplace) return "fires";
            if (station is CookingStation) return "cookingstation";
            if (station is Fermenter) return "fermenter";
            if (station is Beehive) return "beehive";
            if (station is SapCollector) return "sapcollector";

            ZNetView view = station != null ? station.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return "smelter";

            ZDO zdo = view.GetZDO();
            if (zdo == null) return CysaRa.Patches.StationFillPatches.KindOf(view);

            int prefab = zdo.GetPrefab();
            if (!KindByPrefab.TryGetValue(prefab, out string cached))
            {
                cached = CysaRa.Patches.StationFillPatches.KindOf(view);
                KindByPrefab[prefab] = cached;
            }

            return cached;
        }

        private static Dictionary<string, StationChoice> Choices(string raw, string name,
            ref string from, Dictionary<string, StationChoice> table)
        {
            raw = raw ?? "";
            if (string.Equals(raw, from, StringComparison.Ordinal)) return table;
            from = raw;

            List<string> unread = new List<string>();
            Dictionary<string, StationChoice> read = StationChoiceMath.Parse(raw, unread);

            foreach (string entry in unread)
                Plugin.Log.LogWarning(name + ": couldn't read \"" + entry + "\". Write it like Smelter=on 20, Cooking station=off, Oven=on !RawMeat.");

            return read;
        }

        // The sheet everyone shares, re-read when its value changes.
        internal static Dictionary<string, StationChoice> ServerChoices()
        {
            _server = Choices(ByKind != null ? ByKind.Value : "", "Stations fuel themselves by kind",
                ref _serverFrom, _server);
            return _server;
        }

        // The player's own sheet, re-read when its value changes.
        internal static Dictionary<string, StationChoice> YourChoices()
        {
            _yours = Choices(YourByKind != null ? YourByKind.Value : "", "Your stations by kind",
                ref _yoursFrom, _yours);
            return _yours;
        }

        private static readonly Dictionary<int, string> TypeByPrefab = new Dictionary<int, string>();

        // Which type a station is for the choice sheets: fireplaces and cooking stations by their
        // prefab name, others by their component or the fill rules, cached per prefab.
        internal static string TypeOf(Component station)
        {
            if (station == null) return "smelter";

            if (station is Beehive) return "beehive";
            if (station is SapCollector) return "sapcollector";
            if (station is Fermenter) return "fermenter";

            ZNetView view = station.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;

            int prefab = zdo != null ? zdo.GetPrefab() : 0;
            if (prefab != 0 && TypeByPrefab.TryGetValue(prefab, out string cached)) return cached;

            string type = TypeByName(station, view);
            if (prefab != 0) TypeByPrefab[prefab] = type;
            return type;
        }

        private static string TypeByName(Component station, ZNetView view)
        {
            string prefab = global::Utils.GetPrefabName(station.gameObject).ToLowerInvariant();

            if (station is Fireplace)
            {
                if (prefab.Contains("bathtub") || prefab.Contains("hottub")) return "hottub";
                if (prefab.Contains("hearth")) return "hearth";
                if (prefab.Contains("bonfire")) return "bonfire";
                if (prefab.Contains("fire_pit") || prefab.Contains("firepit") || prefab.Contains("campfire")) return "campfire";
                return "torch";
            }

            if (station is CookingStation)
            {
                if (prefab.Contains("oven")) return "oven";
                return prefab.Contains("iron") ? "ironcookingstation" : "cookingstation";
            }

            return view != null ? CysaRa.Patches.StationFillPatches.KindOf(view) : "smelter";
        }

        // A station's queued plan.
        private static StationQueue.Plan PlanOf(Component station, ZNetView view)
        {
            if (view == null && station != null) view = station.GetComponent<ZNetView>();
            return StationQueue.Read(view);
        }

        // Whether a station's type is allowed by the sheets; with neither sheet set every station is.
        internal static bool Allowed(Component station, ZNetView view = null)
        {
            Dictionary<string, StationChoice> server = ServerChoices();
            Dictionary<string, StationChoice> yours = YourChoices();
            if (server.Count == 0 && yours.Count == 0) return true;

            // The plan is only read when the player has a sheet.
            StationQueue.Plan plan = yours.Count > 0 ? PlanOf(station, view) : null;

            return StationChoiceMath.Allowed(server, yours, TypeOf(station), plan != null && plan.Always);
        }

        // Whether a type is on: off when either sheet turns it off, with `byServer` telling whether
        // the server's sheet did.
        internal static bool KindAllowed(string type, out bool byServer)
        {
            byServer = StationChoiceMath.OnFor(ServerChoices(), type) == false;
            if (byServer) return false;

            return StationChoiceMath.OnFor(YourChoices(), type) != false;
        }

        // Whether the sheets let this drop leave a station of its type, and whether the server's
        // sheet said so.
        internal static bool KindLeaves(Component station, ItemDrop item, out bool byServer)
        {
            byServer = false;
            if (item == null) return false;

            string type = TypeOf(station);
            string shared = item.m_itemData?.m_shared?.m_name;

            string[] names =
            {
                ReserveMath.Squash(item.gameObject.name),
                ReserveMath.Squash(shared),
                ReserveMath.Squash(Localization.instance != null && !string.IsNullOrEmpty(shared)
                    ? Localization.instance.Localize(shared) : ""),
            };

            byServer = StationChoiceMath.Leaves(ServerChoices(), type, names);
            return byServer || StationChoiceMath.Leaves(YourChoices(), type, names);
        }

        internal static bool Leaves(Component station, ZNetView view, ItemDrop item)
        {
            if (item == null) return false;

            return Leaves(station, view, item.gameObject.name, item.m_itemData?.m_shared?.m_name);
        }

        internal static bool Leaves(Component station, ZNetView view, string prefab, string shared)
        {
            if (string.IsNullOrEmpty(prefab) && string.IsNullOrEmpty(shared)) return false;

            if (view == null && station != null) view = station.GetComponent<ZNetView>();
            if (StationQueue.Skips(view, prefab)) return true;

            Dictionary<string, StationChoice> server = ServerChoices();
            Dictionary<string, StationChoice> yours = YourChoices();
            if (server.Count == 0 && yours.Count == 0) return false;

            string type = TypeOf(station);

            // The item is matched by its prefab name, its shared name and its localized name.
            string[] names =
            {
                ReserveMath.Squash(prefab),
                ReserveMath.Squash(shared),
                ReserveMath.Squash(Localization.instance != null && !string.IsNullOrEmpty(shared)
                    ? Localization.instance.Localize(shared) : ""),
            };

            return StationChoiceMath.Leaves(server, type, names) ||
                   StationChoiceMath.Leaves(yours, type, names);
        }

        // The station's reach: the kind's range, adjusted by the choice sheets and the station's plan.
        internal static float Reach(Component station, float fallback, ZNetView view = null)
        {
            float found = Range(KindOf(station), fallback);
            Dictionary<string, StationChoice> server = ServerChoices();
            Dictionary<string, StationChoice> yours = YourChoices();
            StationQueue.Plan plan = PlanOf(station, view);
            int stamina = plan != null ? plan.Reach : 0;

            if (server.Count == 0 && yours.Count == 0 && stamina <= 0) return found;
            return StationChoiceMath.Reach(server, yours, TypeOf(station), stamina, found);
        }

        // The station's reach as capped by the server's sheet.
        internal static float Cap(Component station, float fallback)
        {
            return StationChoiceMath.Cap(ServerChoices(), TypeOf(station), Range(KindOf(station), fallback));
        }

        // The station's reach by the choice sheets alone, without a plan.
        internal static float KindReach(Component station, float fallback)
        {
            return StationChoiceMath.Reach(ServerChoices(), YourChoices(), TypeOf(station),
                0, Range(KindOf(station), fallback));
        }
    }
}
