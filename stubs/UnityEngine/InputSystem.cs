// Stand-in for Unity's Input System: the keyboard's function keys and input actions, set by the host.
using System;

namespace UnityEngine.InputSystem;

public class Keyboard
{
    // There is always a keyboard here.
    public static Keyboard current { get; } = new Keyboard();

    public KeyControl f9Key { get; } = new KeyControl("F9");
    public KeyControl f10Key { get; } = new KeyControl("F10");
    public KeyControl f11Key { get; } = new KeyControl("F11");

    // Stand-in only: the key reads as pressed during the next frame the host runs.
    public void Press(string keyName)
    {
        var key = Array.Find(new[] { f9Key, f10Key, f11Key }, k => string.Equals(k.name, keyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("no key " + keyName);
        key.PressedFrame = Time.frameCount + 1;
    }
}

public class KeyControl
{
    internal KeyControl(string name) => this.name = name;

    public string name { get; }
    internal int PressedFrame;
    public bool wasPressedThisFrame => Time.frameCount == PressedFrame;
}

public class InputAction
{
    private bool _pressed;

    public InputAction(string name = null) => this.name = name;

    public string name { get; }
    public bool enabled { get; private set; }
    public void Enable() => enabled = true;
    public void Disable() => enabled = false;
    // A disabled action reads as not pressed.
    public bool IsPressed() => enabled && _pressed;

    // Stand-in only: the host holds or lets go of the action's binding.
    public void SetPressed(bool pressed) => _pressed = pressed;
}
