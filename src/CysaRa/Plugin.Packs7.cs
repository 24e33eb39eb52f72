// The plug-in's own binding of settings declared in other classes that no other Bind method binds (part 7).
using BepInEx;

namespace CysaRa
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>Binds the settings of the classes in this part, one method a class.</summary>
        private void BindPacks7()
        {
        }
    }
}
