// Stand-in for the game's own classes that the plugin reads and patches, in the global namespace as
// the plugin names them. They do the game's part on the state that the host sets. The methods that
// the plugin patches are never inlined, so that each patch takes effect wherever the game calls it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

// The world: a boss's global key is set when it is beaten.
public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<string> globalKeys = new HashSet<string>();

    public void SetGlobalKey(string name) => globalKeys.Add(name);

    public bool GetGlobalKey(string name) => globalKeys.Contains(name);
}

public class Inventory
{
    private readonly Dictionary<string, int> items = new Dictionary<string, int>();

    public void AddItem(string name, int amount) => items[name] = CountItems(name, -1, true) + amount;

    // Items here have no quality or world level, so only the name counts.
    public int CountItems(string name, int quality, bool matchWorldLevel)
    {
        items.TryGetValue(name, out int count);
        return count;
    }
}

public class Player
{
    public static Player m_localPlayer;
    // What the player read in its last frame, for the host to print.
    public string read = "";
    private readonly Inventory inventory = new Inventory();

    public Inventory GetInventory() => inventory;

    // Nothing else here takes the player's input, such as a menu or the chat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    // The player's frame: it acts on the keys only when TakeInput allows, while the camera and the
    // hands read the mouse every frame.
    public void Update()
    {
        read = "input " + TakeInput() + ", delta " + ZInput.GetMouseDelta() + ", wheel " + ZInput.GetMouseScrollWheel()
            + ", left button " + ZInput.GetMouseButton(0) + "/" + ZInput.GetMouseButtonDown(0) + "/" + ZInput.GetMouseButtonUp(0);
    }
}

// The game's mouse readings, taken from the engine's mouse.
public static class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta() => Mouse.current.delta.ReadValue();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Mouse.current.scroll.ReadValue().y;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButton(int button) => Mouse.current.held[button];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonDown(int button) => Mouse.current.held[button] && !Mouse.current.heldBefore[button];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonUp(int button) => !Mouse.current.held[button] && Mouse.current.heldBefore[button];
}

public static class ZCursor
{
    public static CursorLockMode LockState;
    public static bool visible = true;

    public static void Show() => visible = true;
}

public class GameCamera
{
    // Every frame, in a world, the game takes the mouse: it locks and hides the cursor. In the main
    // menu it leaves it free.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool inWorld = Player.m_localPlayer != null;
        ZCursor.LockState = inWorld ? CursorLockMode.Locked : CursorLockMode.None;
        ZCursor.visible = !inWorld;
    }
}
