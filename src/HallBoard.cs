using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// One thing a Hall Board tells the steward to keep doing.
    ///
    /// Four kinds of these are counted, which is why each carries a target,
    /// how many have been counted so far, and the place the steward is
    /// currently working towards.
    /// </summary>
    internal sealed class HallJob
    {

        /// <summary>The job's number on its board.</summary>
        internal int Id;
        /// <summary>
        /// Written and read back as its number, so the numbers of existing kinds must not change.
        /// </summary>
        internal HallKind Kind;

        /// <summary>Whether the steward is to do this one at all.</summary>
        internal bool On = true;

        /// <summary>Where in the deck it runs.</summary>
        internal int Priority = 1;
        /// <summary>
        /// Stored as 0 to 2 and clamped into that range when read back.
        /// </summary>
        internal HallTime Time;

        /// <summary>The item a job works with, as a prefab name.</summary>
        internal string Item = "";
        /// <summary>
        /// How many to count before the job is finished; 0 means it never finishes.
        /// </summary>
        internal int Target;
        /// <summary>
        /// How many to leave behind or keep on hand, never below 0 once stored.
        /// </summary>
        internal int Keep;

        /// <summary>Counted so far, for the kinds that are counted.</summary>
        internal int Done;

        /// <summary>The place being worked towards right now, if any.</summary>
        internal ZDOID From = ZDOID.None;
        internal ZDOID To = ZDOID.None;

        /// <summary>Why it cannot run right now, empty when it can.</summary>
        internal string Need = "";

        /// <summary>Whether this kind of job counts its way to a target.</summary>
        internal bool Counted
        {
            get
            {
                return Kind == HallKind.Furnace || Kind == HallKind.Kitchen
                    || Kind == HallKind.Haul || Kind == HallKind.Fields;
            }
        }
        /// <summary>
        /// An uncounted job, or a target of 0, never finishes.
        /// </summary>
        internal bool Finished { get { return Counted && Target > 0 && Done >= Target; } }
        /// <summary>
        /// Fields are copied one for one, which is enough because strings and ids cannot be changed
        /// in place.
        /// </summary>
        internal HallJob Copy() { return (HallJob)MemberwiseClone(); }
    }

    /// <summary>
    /// Everything the board owner has written down, kept as one string so it
    /// rides the board's own save with nothing extra to look after.
    /// </summary>
    internal sealed class HallPlan
    {
        /// <summary>
        /// Kept between SmallestRadius and LargestRadius whenever the plan is written or read.
        /// </summary>
        internal float Radius = 20f;

        internal bool Companions = true;

        internal readonly List<HallJob> Jobs = new List<HallJob>();
        /// <summary>
        /// Always above every job id read back, so a new job never repeats an id.
        /// </summary>
        internal int NextId = 1;

        internal HallJob Find(int id)
        {
            foreach (HallJob job in Jobs)
            {
                if (job.Id == id) { return job; }
            }
            return null;
        }
    }

    /// <summary>
    /// The Hall Board, and the copies of it that are already built.
    /// </summary>
    internal static class HallBoard
    {
        /// <summary>
        /// The board switch.
        /// </summary>
        internal static Synced<bool> Allowed;
        internal static bool On
        {
            get { return Allowed != null && Allowed.Value; }
        }

        /// <summary>What the board prefab is called.</summary>
        internal const string PrefabName = "MP_HallBoard";

        /// <summary>What it is cloned from.</summary>
        private const string BasePrefab = "sign";

        /// <summary>The key the board's plan is stored under.</summary>
        internal const string DataKey = "MP_HallJobs";

        /// <summary>The board prefab's hash.</summary>
        internal static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode("MP_HallBoard");

        internal const float StartRadius = 20f;
        internal const float SmallestRadius = 8f;
        internal const float LargestRadius = 40f;
        internal const int MostJobs = 16;

        /// <summary>Every live board.</summary>
        internal static readonly List<HallBoardPost> All = new List<HallBoardPost>();

        private static bool _hooked;
        private static bool _registered;

        // ------------------------------------------------------------------
        // Registering the piece
        // ------------------------------------------------------------------

        /// <summary>
        /// Hooked to run once the vanilla prefabs are available, rather than
        /// run straight away.
        /// </summary>
        internal static void Init()
        {
            // Hooked once, however often this is called.
            if (_hooked) { return; }
            _hooked = true;
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private static void Register()
        {
            if (_registered) { return; }
            _registered = true;

            try
            {
                RegisterPiece();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not make the Hall Board, so it is left out. " + e.Message);
            }

            try
            {
                Bryti.Register();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not make the Bryti, so he is left out. " + e.Message);
            }
        }

        private static void RegisterPiece()
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab);
            if (prefab == null || prefab.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Could not clone '" + BasePrefab + "', so the Hall Board is left out.");
                return;
            }

            // The sign's own behaviour is dropped; HallBoardPost takes its place.
            Sign sign = prefab.GetComponent<Sign>();
            // Removing it from the prefab itself means no built board carries the sign's
            // behaviour.
            if (sign != null) { UnityEngine.Object.DestroyImmediate(sign, true); }

            // The board's own model when it builds, the sign doubled in size
            // when it does not.
            if (!HallBoardModel.Build(prefab))
            {
                prefab.transform.localScale *= 2f;
            }

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_groundPiece = false;
            piece.m_noInWater = true;
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;

            ZNetView view = prefab.GetComponent<ZNetView>();
            // Persistent, so the board and the plan kept on it are saved with the world.
            if (view != null) { view.m_persistent = true; }

            prefab.AddComponent<HallBoardPost>();

            var custom = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token("hall_piece_name"),
                Description = Loc.Token("hall_piece_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 12, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 2, Recover = true },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 2, Recover = true }
                }
            });
            // The piece can be built only while the board switch is on.
            Features.TrackGated(custom, () => On);

            if (PieceManager.Instance.AddPiece(custom))
            {
                Plugin.Log.LogInfo("Registered the Hall Board.");
            }
        }

        // ------------------------------------------------------------------
        // The plan's own text, one line under the board's
        // ------------------------------------------------------------------

        /// <summary>
        /// Char.IsControl covers FS, GS, RS and US, so what is left cannot
        /// wreck the '|' and ';' splitting below.
        /// </summary>
        internal static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            var kept = new StringBuilder();
            foreach (char letter in text)
            {
                if (letter != '|' && letter != '\n' && letter != '\r' && letter != ';'
                    && !char.IsControl(letter))
                {
                    kept.Append(letter);
                }
            }
            string trimmed = kept.ToString().Trim();
            // Cut to 48 characters after trimming, so one field cannot grow a board's saved text
            // without bound.
            return trimmed.Length <= 48 ? trimmed : trimmed.Substring(0, 48);
        }

        internal static string Pack(HallPlan plan)
        {
            var text = new StringBuilder();
            // The head line is format 1, radius, companions and next id; for example radius 20,
            // companions on and next id 3 give "1|20|1|3".
            text.Append("1")
                .Append('|').Append(Mathf.Clamp(plan.Radius, SmallestRadius, LargestRadius).ToString("0.#", CultureInfo.InvariantCulture))
                .Append('|').Append(plan.Companions ? '1' : '0')
                .Append('|').Append(plan.NextId.ToString(CultureInfo.InvariantCulture));

            int written = 0;
            foreach (HallJob job in plan.Jobs)
            {
                // Empty jobs are dropped and at most MostJobs are written; later ones are lost.
                if (job == null || job.Kind == HallKind.None || written >= MostJobs) { continue; }
                written++;
                text.Append('\n');
                text.Append(job.Id.ToString(CultureInfo.InvariantCulture)).Append('|');
                text.Append(((int)job.Kind).ToString(CultureInfo.InvariantCulture)).Append('|');
                text.Append(job.On ? '1' : '0').Append('|');
                text.Append(Mathf.Clamp(job.Priority, 0, 2).ToString(CultureInfo.InvariantCulture)).Append('|');
                text.Append(((int)job.Time).ToString(CultureInfo.InvariantCulture)).Append('|');
                // Item and Need go through Clean because they are free text and must not contain
                // the separators.
                text.Append(Clean(job.Item)).Append('|');
                text.Append(Mathf.Max(0, job.Target).ToString(CultureInfo.InvariantCulture)).Append('|');
                text.Append(Mathf.Max(0, job.Keep).ToString(CultureInfo.InvariantCulture)).Append('|');
                text.Append(WorkAreas.IdText(job.From)).Append('|');
                text.Append(WorkAreas.IdText(job.To)).Append('|');
                text.Append(Mathf.Max(0, job.Done).ToString(CultureInfo.InvariantCulture)).Append('|');
                text.Append(Clean(job.Need));
            }
            return text.ToString();
        }

        internal static HallPlan Unpack(string raw)
        {
            var plan = new HallPlan();
            // A missing or empty string gives a new plan with its defaults.
            if (string.IsNullOrEmpty(raw)) { return plan; }

            string[] lines = raw.Split('\n');
            string[] head = lines[0].Split('|');
            if (head.Length > 1 && float.TryParse(head[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
            {
                plan.Radius = Mathf.Clamp(radius, SmallestRadius, LargestRadius);
            }
            // Companions count as on unless the field holds exactly 0, so an older, shorter head
            // keeps them on.
            plan.Companions = head.Length <= 2 || head[2] != "0";
            if (head.Length > 3 && int.TryParse(head[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int next))
            {
                plan.NextId = Mathf.Max(1, next);
            }

            for (int i = 1; i < lines.Length && plan.Jobs.Count < MostJobs; i++)
            {
                string[] part = lines[i].Split('|');
                // A line with fewer than 12 fields is skipped rather than half read.
                if (part.Length < 12) { continue; }

                var job = new HallJob();
                job.Id = Int(part[0]);
                int kind = Int(part[1]);
                // Lines with a bad id or a kind outside 1 to 8 are skipped, so None or an unknown
                // number never comes back.
                if (job.Id <= 0 || kind <= 0 || kind > 8) { continue; }
                job.Kind = (HallKind)kind;
                job.On = part[2] != "0";
                job.Priority = Mathf.Clamp(Int(part[3]), 0, 2);
                job.Time = (HallTime)Mathf.Clamp(Int(part[4]), 0, 2);
                job.Item = part[5];
                job.Target = Mathf.Max(0, Int(part[6]));
                job.Keep = Mathf.Max(0, Int(part[7]));
                job.From = WorkAreas.ParseId(part[8]);
                job.To = WorkAreas.ParseId(part[9]);
                job.Done = Mathf.Max(0, Int(part[10]));
                job.Need = part[11];
                plan.Jobs.Add(job);
                // NextId is raised past every id read, even when the stored next id is lower.
                plan.NextId = Mathf.Max(plan.NextId, job.Id + 1);
            }
            return plan;
        }

        private static int Int(string text)
        {
            // Anything that does not parse reads as 0.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        }

        // ------------------------------------------------------------------
        // The deck
        // ------------------------------------------------------------------

        internal static HallJob NewJob(HallPlan plan, HallKind kind)
        {
            // Kinds not listed keep 0 for target and keep.
            var job = new HallJob { Id = plan.NextId++, Kind = kind };
            switch (kind)
            {
                case HallKind.Furnace: job.Target = 40; job.Keep = 0; break;
                case HallKind.Kitchen: job.Target = 20; job.Keep = 10; break;
                case HallKind.Fuel:    job.Keep = 20; break;
                case HallKind.Tames:   job.Target = 20; break;
                // A Haul job starts with no target, so it runs until it is switched off.
                case HallKind.Haul:    job.Target = 0; break;
            }
            return job;
        }

        internal static string KindName(HallKind kind)
        {
            return Loc.T("hall_kind_" + kind.ToString().ToLowerInvariant());
        }

        internal static string TimeName(HallTime time)
        {
            return Loc.T("hall_time_" + time.ToString().ToLowerInvariant());
        }

        internal static string PriorityName(int priority)
        {
            return Loc.T("hall_prio_" + Mathf.Clamp(priority, 0, 2).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Whether it is daytime, for the times a job can be pinned to.</summary>
        internal static bool Daytime()
        {
            // With no environment yet, it counts as day, so day jobs are not held back.
            return EnvMan.instance == null || EnvMan.IsDaylight();
        }

        /// <summary>Whether a job is switched on and this is its part of the day.</summary>
        internal static bool Runs(HallJob job)
        {
            if (job == null || !job.On || job.Kind == HallKind.None || job.Finished) { return false; }
            switch (job.Time)
            {
                case HallTime.Day: return Daytime();
                case HallTime.Night: return !Daytime();
                // Any time other than Day or Night runs at all hours.
                default: return true;
            }
        }

        // ------------------------------------------------------------------
        // Helpers the posts use
        // ------------------------------------------------------------------

        /// <summary>An item prefab's own name, for a line that should not show prefab talk.</summary>
        internal static string ItemName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return ""; }
            GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = obj != null ? obj.GetComponent<ItemDrop>() : null;
            string key = item?.m_itemData?.m_shared?.m_name;
            // Falls back to the prefab name when the item is not known.
            if (string.IsNullOrEmpty(key)) { return prefab; }
            return Localization.instance != null ? Localization.instance.Localize(key) : key;
        }

        /// <summary>The shared name a job's item counts against, vanilla's way.</summary>
        internal static string SharedOf(string prefab)
        {
            GameObject obj = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop item = obj != null ? obj.GetComponent<ItemDrop>() : null;
            return item?.m_itemData?.m_shared?.m_name ?? "";
        }

        /// <summary>Why a job cannot run, as text to show.</summary>
        internal static string NeedText(string need)
        {
            if (string.IsNullOrEmpty(need)) { return ""; }
            int at = need.IndexOf(':');
            // A need is stored as a key, or a key then ':' then an item prefab; a colon at the
            // very start is not taken as a split.
            string key = at > 0 ? need.Substring(0, at) : need;
            string item = at > 0 ? need.Substring(at + 1) : "";
            return item.Length > 0 ? Loc.T(key, ItemName(item)) : Loc.T(key);
        }

        /// <summary>The standing board nearest a point, within the given reach.</summary>
        internal static HallBoardPost Nearest(Vector3 at, float reach)
        {
            HallBoardPost best = null;
            // Only boards strictly closer than the reach are returned, or null when none is.
            float bestDist = reach;
            foreach (HallBoardPost post in All)
            {
                if (post == null || !post.Standing) { continue; }
                float dist = Vector3.Distance(post.transform.position, at);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = post;
                }
            }
            return best;
        }

        /// <summary>The nearest board whose radius covers a point, among those the owner or nobody made.</summary>
        internal static HallBoardPost Covering(Vector3 at, long owner)
        {
            if (!On) { return null; }
            HallBoardPost best = null;
            float bestDist = float.MaxValue;
            foreach (HallBoardPost post in All)
            {
                if (post == null || !post.Standing) { continue; }
                // With an owner given, boards made by someone else are passed over; boards with no
                // creator serve anyone.
                if (owner != 0L && post.Creator != owner && post.Creator != 0L) { continue; }
                post.Area(out Vector3 center, out float radius);
                // Distance is flat on the ground, so height does not count.
                float dist = Utils.DistanceXZ(center, at);
                // A point right on the edge of a board's radius still counts as covered.
                if (dist <= radius && dist < bestDist)
                {
                    bestDist = dist;
                    best = post;
                }
            }
            return best;
        }
    }
}
