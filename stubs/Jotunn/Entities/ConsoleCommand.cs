// A small working replacement of the modding library Jotunn: a console command a plug-in adds to the game's console.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args);

        public virtual List<string> CommandOptionList()
        {
            return new List<string>();
        }

        public override string ToString()
        {
            return Name + " - " + Help;
        }
    }
}
