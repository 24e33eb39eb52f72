// The game's plain stand-in: ZInput, the game's input layer: named buttons mapped to keys, answered from the engine's Input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum InputLayout
{
    Default,
    Alternative1,
    Alternative2
}

public partial class ZInput
{
    public class ButtonDef
    {
        public string m_name;
        public KeyCode m_key;

        public ButtonDef(string name, KeyCode key)
        {
            m_name = name;
            m_key = key;
        }
    }

    public static ZInput m_instance;
    public static InputLayout InputLayout = InputLayout.Default;
    public static bool m_gamepadActive;
    public static float m_mouseSensitivity = 1f;

    public static readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static ZInput instance
    {
        get
        {
            if (m_instance == null)
            {
                Initialize();
            }
            return m_instance;
        }
    }

    public static void Initialize()
    {
        if (m_instance != null)
        {
            return;
        }
        m_instance = new ZInput();
        m_instance.Reset();
    }

    public void Reset()
    {
        m_buttons.Clear();
        AddButton("Attack", KeyCode.Mouse0);
        AddButton("SecondaryAttack", KeyCode.Mouse2);
        AddButton("Block", KeyCode.Mouse1);
        AddButton("Use", KeyCode.E);
        AddButton("Hide", KeyCode.R);
        AddButton("Jump", KeyCode.Space);
        AddButton("Crouch", KeyCode.LeftControl);
        AddButton("Run", KeyCode.LeftShift);
        AddButton("ToggleWalk", KeyCode.C);
        AddButton("AutoRun", KeyCode.Q);
        AddButton("Sit", KeyCode.X);
        AddButton("GPower", KeyCode.F);
        AddButton("AltPlace", KeyCode.LeftShift);
        AddButton("Forward", KeyCode.W);
        AddButton("Backward", KeyCode.S);
        AddButton("Left", KeyCode.A);
        AddButton("Right", KeyCode.D);
        AddButton("Inventory", KeyCode.Tab);
        AddButton("Map", KeyCode.M);
        AddButton("MapZoomOut", KeyCode.Comma);
        AddButton("MapZoomIn", KeyCode.Period);
        AddButton("BuildPrev", KeyCode.Q);
        AddButton("BuildNext", KeyCode.E);
        AddButton("BuildMenu", KeyCode.Mouse1);
        AddButton("Remove", KeyCode.Mouse2);
        AddButton("Chat", KeyCode.Return);
        AddButton("Console", KeyCode.F5);
        AddButton("Escape", KeyCode.Escape);
        AddButton("Menu", KeyCode.Escape);
        AddButton("Hotbar1", KeyCode.Alpha1);
        AddButton("Hotbar2", KeyCode.Alpha2);
        AddButton("Hotbar3", KeyCode.Alpha3);
        AddButton("Hotbar4", KeyCode.Alpha4);
        AddButton("Hotbar5", KeyCode.Alpha5);
        AddButton("Hotbar6", KeyCode.Alpha6);
        AddButton("Hotbar7", KeyCode.Alpha7);
        AddButton("Hotbar8", KeyCode.Alpha8);
    }

    public void AddButton(string name, KeyCode key)
    {
        m_buttons[name] = new ButtonDef(name, key);
    }

    public static bool TryGetButtonKey(string name, out KeyCode key)
    {
        if (m_instance == null)
        {
            Initialize();
        }
        if (name != null && m_buttons.TryGetValue(name, out ButtonDef button))
        {
            key = button.m_key;
            return true;
        }
        key = KeyCode.None;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        return TryGetButtonKey(name, out KeyCode key) && Input.GetKey(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        return TryGetButtonKey(name, out KeyCode key) && Input.GetKeyDown(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        return TryGetButtonKey(name, out KeyCode key) && Input.GetKeyUp(key);
    }

    /// <summary>
    /// logWarning is ignored here and in the two key readers below; each reads the key straight
    /// from Unity's Input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Input.GetKey(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyUp(key);
    }

    public static bool GetMouseButton(int button)
    {
        return Input.GetMouseButton(button);
    }

    public static bool GetMouseButtonDown(int button)
    {
        return Input.GetMouseButtonDown(button);
    }

    public static bool GetMouseButtonUp(int button)
    {
        return Input.GetMouseButtonUp(button);
    }

    public static float GetMouseScrollWheel()
    {
        return Internal_GetMouseScrollWheel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float Internal_GetMouseScrollWheel()
    {
        return Input.mouseScrollDelta.y;
    }

    public static Vector3 pointerPosition => Internal_GetPointerPosition();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 Internal_GetPointerPosition()
    {
        return Input.mousePosition;
    }

    public static Vector2 GetMouseDelta()
    {
        return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")) * m_mouseSensitivity;
    }

    /// <summary>
    /// The smooth flag is ignored here and in the two stick readers below; each returns
    /// Input.GetAxis for its named axis unchanged.
    /// </summary>
    public static float GetJoyLeftStickX(bool smooth = false)
    {
        return Input.GetAxis("JoyAxis 1");
    }

    public static float GetJoyLeftStickY(bool smooth = true)
    {
        return Input.GetAxis("JoyAxis 2");
    }

    public static float GetJoyRightStickY(bool smooth = true)
    {
        return Input.GetAxis("JoyAxis 5");
    }

    /// <summary>
    /// Both gamepad checks only return m_gamepadActive, which this file never sets, so they stay
    /// false unless other code sets it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsGamepadActive()
    {
        return m_gamepadActive;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsExclusiveGamepadActive()
    {
        return m_gamepadActive;
    }

    /// <summary>
    /// Always false in this stub, so touch input is never reported.
    /// </summary>
    public static bool IsTouchActive()
    {
        return false;
    }

    public static bool IsNonClassicFunctionality()
    {
        return InputLayout != InputLayout.Default;
    }
}
