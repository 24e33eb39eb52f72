// The engine's plain stand-in: what a focused text field does with the characters typed this frame (Input.inputString).
namespace UnityEngine
{
    internal static class InputTyping
    {
        // Applies this frame's typing to text; returns true when Enter ended a single-line field.
        public static bool Apply(ref string text, bool multiLine, int characterLimit)
        {
            string typed = Input.inputString;
            if (string.IsNullOrEmpty(typed))
            {
                return false;
            }
            foreach (char character in typed)
            {
                if (character == '\b')
                {
                    if (text.Length > 0)
                    {
                        text = text.Substring(0, text.Length - 1);
                    }
                }
                else if (character == '\n' || character == '\r')
                {
                    if (!multiLine)
                    {
                        return true;
                    }
                    if (characterLimit <= 0 || text.Length < characterLimit)
                    {
                        text += "\n";
                    }
                }
                else if (!char.IsControl(character) && (characterLimit <= 0 || text.Length < characterLimit))
                {
                    text += character;
                }
            }
            return false;
        }
    }
}
