// A small working replacement of the modding library Jotunn: its own console command, listing what the plug-ins added.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn.ConsoleCommands
{
    public class ListAddedCommand : ConsoleCommand
    {
        public override string Name => "jotunn_added";

        public override string Help => "Lists what plug-ins added through Jotunn: items, pieces, creatures, prefabs, commands (or one of these)";

        public override void Run(string[] args)
        {
            string kind = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
            foreach (string line in Lines(kind)) Print(line);
        }

        public override List<string> CommandOptionList()
        {
            return new List<string> { "items", "pieces", "creatures", "prefabs", "commands" };
        }

        internal static IEnumerable<string> Lines(string kind)
        {
            List<string> lines = new List<string>();
            if (kind.Length == 0 || kind == "items") lines.Add("items: " + string.Join(", ", ItemManager.Instance.Items.Keys.OrderBy(k => k, StringComparer.Ordinal)));
            if (kind.Length == 0 || kind == "pieces") lines.Add("pieces: " + string.Join(", ", PieceManager.Instance.Pieces.Keys.OrderBy(k => k, StringComparer.Ordinal)));
            if (kind.Length == 0 || kind == "creatures") lines.Add("creatures: " + string.Join(", ", CreatureManager.Instance.Creatures.Where(c => c.Prefab != null).Select(c => c.Prefab.name)));
            if (kind.Length == 0 || kind == "prefabs") lines.Add("prefabs: " + string.Join(", ", PrefabManager.Instance.Prefabs.Keys.OrderBy(k => k, StringComparer.Ordinal)));
            if (kind.Length == 0 || kind == "commands") lines.Add("commands: " + string.Join(", ", CommandManager.Instance.CustomCommands.Select(c => c.Name)));
            return lines;
        }

        private static void Print(string line)
        {
            if (global::Console.instance != null) global::Console.instance.Print(line);
            else Jotunn.Logger.LogInfo(line);
        }
    }
}
