// The keep-everything sweep's discovery: what CysaRa registers, and which server on/off setting owns each thing, read from the code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Reads CysaRa's compiled method bodies through reflection to tie each server on/off setting
    /// to the prefabs its code names. Discover drives it: Kinds lists the prefabs, Settings finds
    /// the on/off fields, Scan hands each method body to Read, which records names, setting reads,
    /// calls and used types per outermost type, and the results are then joined into a
    /// PilotKeepMap.
    /// </summary>
    internal static class PilotKeepScan
    {
        /// <summary>
        /// DeclaredOnly keeps inherited members out, so each method body is read once, under the
        /// type that declares it.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
            | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// The opcode table, built on the first call to Codes and reused by every later Read.
        /// </summary>
        private static Dictionary<short, OpCode> _codes;

        /// <summary>Every CysaRa and Megin prefab the game knows now, by name, with its kind.</summary>
        internal static Dictionary<string, string> Kinds()
        {
            // Ordinal keys make every later name lookup exact and case-sensitive.
            var kinds = new Dictionary<string, string>(StringComparer.Ordinal);
            if (ZNetScene.instance != null)
            {
                // A prefab name seen twice keeps the kind of the last one listed.
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null || !PilotKeepAll1126.Ours(go.name)) continue;
                    kinds[go.name] = KindOf(go);
                }
            }
            if (ZoneSystem.instance != null)
            {
                // Prefabs are read first, so a name that is both a prefab and a location keeps its
                // prefab kind.
                foreach (ZoneSystem.ZoneLocation l in ZoneSystem.instance.m_locations)
                    if (l != null && PilotKeepAll1126.Ours(l.m_prefabName) && !kinds.ContainsKey(l.m_prefabName))
                        kinds[l.m_prefabName] = "location";
            }
            return kinds;
        }

        private static string KindOf(GameObject go)
        {
            // The checks run in order, so a prefab with both an ItemDrop and a Piece counts as an
            // item.
            if (go.GetComponent<ItemDrop>() != null) return "item";
            if (go.GetComponent<Piece>() != null) return "piece";
            if (go.GetComponent<Character>() != null) return "creature";
            if (go.GetComponent<Location>() != null) return "location";
            // Anything else with a network view is saved with the world; the rest are effects.
            return go.GetComponent<ZNetView>() != null ? "object" : "effect";
        }

        /// <summary>
        /// Reads the code of CysaRa (and Megin when it is loaded): the server on/off settings, the prefab names each
        /// type names, the settings it reads and the types it calls; a feature claims the things named by the
        /// types that read its setting, directly or through the types they use, hubs aside.
        /// </summary>
        internal static PilotKeepMap Discover()
        {
            // The elapsed time ends up in map.Seconds.
            Stopwatch watch = Stopwatch.StartNew();
            var map = new PilotKeepMap();
            foreach (KeyValuePair<string, string> kv in Kinds()) map.Kinds[kv.Key] = kv.Value;

            // Maps each setting field to its feature Id; Read uses it to turn field references
            // into setting reads.
            var bySetting = new Dictionary<FieldInfo, string>();
            Settings(typeof(Plugin).Assembly, map, bySetting);
            // Megin is optional; when it is absent, only CysaRa's own assembly is read.
            Assembly megin = PilotKeepAll1126.LodgeAssembly();
            if (megin != null)
            {
                map.Megin = PilotKeepAll1126.LodgeVersion();
                Settings(megin, map, bySetting);
            }

            // Keyed by outermost type, so lambdas and iterators add their facts to the type that
            // holds them.
            var facts = new Dictionary<Type, PilotKeepFacts>();
            Scan(typeof(Plugin).Assembly, map, facts, bySetting, false);
            if (megin != null) Scan(megin, map, facts, bySetting, true);

            // Hubs read or register so much that following them would hand everything to everyone.
            var hubs = new List<string>();
            foreach (PilotKeepFacts f in facts.Values)
            {
                if (f.Registers) map.Registering++;
                // A type becomes a hub if it reads at least HubSettings settings, names at least
                // ten times HubRegistering things directly, or both registers and reads at least
                // HubRegistering settings.
                if (f.Reads.Count >= PilotKeepAll1126.HubSettings || f.Direct.Count >= PilotKeepAll1126.HubRegistering * 10
                    || (f.Registers && f.Reads.Count >= PilotKeepAll1126.HubRegistering))
                {
                    f.Hub = true;
                    hubs.Add(f.Type.Name);
                }
            }
            // Sorted so the list reads the same from run to run.
            map.Hubs = string.Join(", ", hubs.OrderBy(h => h, StringComparer.Ordinal).ToArray());

            foreach (PilotKeepFacts f in facts.Values)
            {
                // Types that read no setting claim nothing themselves; their names count only when
                // a reader reaches them.
                if (f.Hub || f.Reads.Count == 0) continue;
                // Everything the reader reaches goes to each setting it reads, so a type reading
                // two settings hands its things to both features.
                foreach (KeyValuePair<string, string> named in Reached(f, facts))
                {
                    foreach (string setting in f.Reads)
                    {
                        if (!map.Features.TryGetValue(setting, out PilotKeepFeature feature)) continue;
                        feature.Things.Add(named.Key);
                        f.Claims.Add(named.Key);
                        // Via keeps the first naming type recorded, so a later feature does not
                        // overwrite it.
                        if (!map.Via.ContainsKey(named.Key)) map.Via[named.Key] = named.Value;
                    }
                }
            }
            foreach (PilotKeepFeature feature in map.Features.Values)
            {
                foreach (string thing in feature.Things)
                {
                    // Things come from Kinds keys, so the lookup always finds a kind; unsavable
                    // kinds such as effects are left out of Claims.
                    if (!PilotKeepMap.Savable(map.Kinds[thing])) continue;
                    if (!map.Claims.TryGetValue(thing, out List<string> list)) map.Claims[thing] = list = new List<string>();
                    list.Add(feature.Id);
                }
            }
            // Unclaimed is built in ordinal name order and leaves out conjured things.
            foreach (KeyValuePair<string, string> kv in map.Kinds.OrderBy(k => k.Key, StringComparer.Ordinal))
                if (PilotKeepMap.Savable(kv.Value) && !map.Claims.ContainsKey(kv.Key) && !PilotKeepAll1126.IsConjured(kv.Key))
                    map.Unclaimed.Add(kv.Key);

            map.Seconds = (float)watch.Elapsed.TotalSeconds;
            return map;
        }

        // The server on/off settings an assembly declares as static Synced<bool> fields or choice fields with an "Off".
        private static void Settings(Assembly assembly, PilotKeepMap map, Dictionary<FieldInfo, string> bySetting)
        {
            foreach (Type type in Types(assembly))
            {
                foreach (FieldInfo field in type.GetFields(All))
                {
                    // Instance fields and open generic field types are skipped, since
                    // GetValue(null) only works on a closed static field.
                    if (!field.IsStatic || field.FieldType.IsGenericTypeDefinition || field.FieldType.ContainsGenericParameters) continue;
                    ConfigEntryBase entry;
                    // A field whose read throws, for example from a failing static initializer, is
                    // skipped and does not stop the scan.
                    try { entry = EntryOf(field); }
                    catch { continue; }
                    if (entry == null) continue;
                    var feature = new PilotKeepFeature { Section = entry.Definition.Section, Key = entry.Definition.Key };
                    // A bool setting is a plain on/off; any other type counts only if "Off" is one
                    // of its options, matched case-sensitively.
                    if (entry.SettingType == typeof(bool))
                    {
                        feature.Choice = false;
                    }
                    else
                    {
                        string[] options = Options(entry);
                        if (!options.Contains("Off")) continue;
                        feature.Choice = true;
                        feature.Options = options;
                    }
                    // Two fields that share a section and key map to one feature, because the
                    // first entry added under an Id is kept.
                    bySetting[field] = feature.Id;
                    if (!map.Features.ContainsKey(feature.Id)) map.Features[feature.Id] = feature;
                }
            }
        }

        private static ConfigEntryBase EntryOf(FieldInfo field)
        {
            Type t = field.FieldType;
            // Only Synced<T> fields count; a bare ConfigEntry field gives null.
            bool synced = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Synced<>);
            if (!synced) return null;
            object value = field.GetValue(null);
            if (value == null) return null;
            // Entry is looked up whether or not it is public.
            return t.GetProperty("Entry", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(value) as ConfigEntryBase;
        }

        private static string[] Options(ConfigEntryBase entry)
        {
            // Enum settings offer their names; otherwise an accepted-value list is turned into its
            // TOML strings, and a range or no list gives an empty array, which leaves the setting
            // out.
            if (entry.SettingType.IsEnum) return Enum.GetNames(entry.SettingType);
            AcceptableValueBase accepted = entry.Description?.AcceptableValues;
            PropertyInfo values = accepted?.GetType().GetProperty("AcceptableValues");
            if (values?.GetValue(accepted) is Array list)
                return list.Cast<object>().Select(o => TomlTypeConverter.ConvertToString(o, entry.SettingType)).ToArray();
            return new string[0];
        }

        private static void Scan(Assembly assembly, PilotKeepMap map, Dictionary<Type, PilotKeepFacts> facts,
            Dictionary<FieldInfo, string> bySetting, bool megin)
        {
            foreach (Type type in Types(assembly))
            {
                // Nested and compiler-made types (lambdas, iterators) count as their outermost type.
                Type owner = type;
                while (owner.DeclaringType != null) owner = owner.DeclaringType;
                if (!facts.TryGetValue(owner, out PilotKeepFacts f)) facts[owner] = f = new PilotKeepFacts { Type = owner };
                // Only outermost types are counted, split by assembly; nested types add methods
                // but not type counts.
                if (owner == type)
                {
                    if (megin) map.MeginTypes++;
                    else map.Types++;
                }
                foreach (MethodBase method in type.GetMethods(All).Cast<MethodBase>().Concat(type.GetConstructors(All)))
                {
                    byte[] il;
                    // Abstract and extern methods have no body and give null; a body that throws
                    // on read is skipped.
                    try { il = method.GetMethodBody()?.GetILAsByteArray(); }
                    catch { continue; }
                    if (il == null) continue;
                    map.Methods++;
                    Read(method, il, map, f, bySetting);
                }
            }
        }

        private static void Read(MethodBase method, byte[] il, PilotKeepMap map, PilotKeepFacts f, Dictionary<FieldInfo, string> bySetting)
        {
            Dictionary<short, OpCode> codes = Codes();
            Module module = method.Module;
            int i = 0;
            while (i < il.Length)
            {
                // Two-byte opcodes start with 0xFE, so FE 01 becomes 0xFE01, which as a short
                // matches OpCodes.Ceq.Value.
                short value = il[i] == 0xFE && i + 1 < il.Length ? (short)(0xFE00 | il[i + 1]) : il[i];
                // An unknown byte ends the reading of this method, since the offset of the next
                // instruction can no longer be known.
                if (!codes.TryGetValue(value, out OpCode code)) break;
                i += code.Size;
                // The operand size is read from the operand's start; a switch with 3 targets takes
                // 4 + 3 × 4 = 16 bytes.
                int size = OperandSize(code, il, i);
                if (code.OperandType == OperandType.InlineString)
                {
                    string s = null;
                    // A string that fails to resolve is ignored, as is an empty one.
                    try { s = module.ResolveString(BitConverter.ToInt32(il, i)); }
                    catch { }
                    if (!string.IsNullOrEmpty(s)) Named(s, map, f);
                }
                else if (code.OperandType == OperandType.InlineField || code.OperandType == OperandType.InlineMethod
                    || code.OperandType == OperandType.InlineTok)
                {
                    MemberInfo member = null;
                    try { member = module.ResolveMember(BitConverter.ToInt32(il, i)); }
                    catch { }
                    // Any field token counts, loads, stores and ldtoken alike, so writing a
                    // setting field also counts as reading it.
                    if (member is FieldInfo field && bySetting.TryGetValue(field, out string setting)) f.Reads.Add(setting);
                    if (member is MethodBase called)
                    {
                        f.Calls.Add(called);
                        // Registration is judged only by the called method's name, whichever type
                        // declares it.
                        if (called.Name == "RegisterPrefab" || called.Name == "AddItem" || called.Name == "AddPiece"
                            || called.Name == "AddCreature" || called.Name == "AddCustomLocation") f.Registers = true;
                    }
                    // Used types are folded to their outermost type as in Scan, so they match the
                    // keys of facts.
                    Type other = member?.DeclaringType;
                    while (other != null && other.DeclaringType != null) other = other.DeclaringType;
                    // Only types from CysaRa or from the assembly being read are kept, and a type
                    // never uses itself.
                    if (other != null && other != f.Type && (other.Assembly == typeof(Plugin).Assembly || other.Assembly == method.Module.Assembly))
                        f.Uses.Add(other);
                }
                // Steps past the operand to the next opcode.
                i += size;
            }
        }

        // A string names a thing exactly, or starts the names of things when it is long enough to mean it.
        private static void Named(string s, PilotKeepMap map, PilotKeepFacts f)
        {
            // An exact name also counts toward Direct, which feeds the hub test.
            if (map.Kinds.ContainsKey(s))
            {
                f.Names.Add(s);
                f.Direct.Add(s);
                return;
            }
            // A string that is long enough and passes Ours is read as a prefix and names every
            // known prefab that starts with it.
            if (s.Length >= PilotKeepAll1126.PrefixMin && PilotKeepAll1126.Ours(s))
            {
                foreach (string name in map.Kinds.Keys)
                    if (name.StartsWith(s, StringComparison.Ordinal)) f.Names.Add(name);
                return;
            }
            // Short words without spaces may be ZDO keys: the sweep reads them back by hash.
            if (s.Length <= 40 && s.IndexOf(' ') < 0 && !s.Contains("/")) map.KeyNames.Add(s);
        }

        // The things a type names, itself or through the CysaRa types it uses (hubs stop the walk), each with the type that named it.
        private static Dictionary<string, string> Reached(PilotKeepFacts start, Dictionary<Type, PilotKeepFacts> facts)
        {
            // Breadth-first, so each name keeps the type nearest the start that names it.
            var found = new Dictionary<string, string>(StringComparer.Ordinal);
            // The start is marked seen at once, so a cycle back to it does not enqueue it again.
            var seen = new HashSet<Type> { start.Type };
            var queue = new Queue<PilotKeepFacts>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                PilotKeepFacts f = queue.Dequeue();
                foreach (string name in f.Names)
                    if (!found.ContainsKey(name)) found[name] = f.Type.Name;
                foreach (Type used in f.Uses)
                {
                    // Types already seen, unknown types and hubs end the walk along that edge.
                    if (!seen.Add(used) || !facts.TryGetValue(used, out PilotKeepFacts next) || next.Hub) continue;
                    // A type that reads settings of its own answers to them, not to its caller's.
                    if (next.Reads.Count > 0) continue;
                    queue.Enqueue(next);
                }
            }
            return found;
        }

        private static int OperandSize(OpCode code, byte[] il, int at)
        {
            switch (code.OperandType)
            {
                // Sizes follow the CIL operand encodings; the default of 4 covers tokens, 32-bit
                // constants, long branches and signatures.
                case OperandType.InlineNone: return 0;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar: return 1;
                case OperandType.InlineVar: return 2;
                case OperandType.InlineI8:
                case OperandType.InlineR: return 8;
                case OperandType.InlineSwitch: return 4 + 4 * BitConverter.ToInt32(il, at);
                default: return 4;
            }
        }

        private static Dictionary<short, OpCode> Codes()
        {
            // Built once from the public static fields of OpCodes, keyed by OpCode.Value.
            if (_codes != null) return _codes;
            var codes = new Dictionary<short, OpCode>();
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (field.GetValue(null) is OpCode code) codes[code.Value] = code;
            return _codes = codes;
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            // If some types fail to load, the ones that did load are still scanned.
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
