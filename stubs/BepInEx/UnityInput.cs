// The loader's plain stand-in: UnityInput, the loader's view of the engine's keyboard.
using UnityEngine;

namespace BepInEx
{
    public sealed class UnityInput
    {
        private UnityInput()
        {
        }

        public static UnityInput Current { get; } = new UnityInput();

        public bool GetKey(KeyCode key) => Input.GetKey(key);
    }
}
