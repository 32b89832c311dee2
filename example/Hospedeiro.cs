// The example host: it does what the mod loader and the engine do for the plugin, and no more. It
// loads the plugin, then runs one frame for each command and returns what the window drew.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ProgressionTaskBar
{
    public class Hospedeiro
    {
        public readonly Plugin plugin;
        /// <summary>
        /// One camera lasts the host's whole life; each frame its UpdateMouseCapture runs after the
        /// plugin's Update and before OnGUI, so the plugin draws against the cursor state the game
        /// just set.
        /// </summary>
        private readonly GameCamera camera = new GameCamera();

        /// <summary>
        /// The statics are reset before the Plugin is built because its base constructor reads
        /// Paths.ConfigPath to place its settings file; Awake then runs once, after construction.
        /// </summary>
        public Hospedeiro(string pastaConfig)
        {
            // Starts in the main menu, with no world and no player.
            ZoneSystem.instance = null;
            Player.m_localPlayer = null;
            Mouse.current = new Mouse();
            Paths.ConfigPath = pastaConfig;
            plugin = new Plugin();
            Chamar("Awake");
        }

        public static void Main()
        {
            Hospedeiro hospedeiro = new Hospedeiro(System.IO.Path.Combine("BepInEx", "config"));
            string linha;
            // Input ends at end of stream or at a line that is "quit" once trimmed.
            while ((linha = Console.ReadLine()) != null && linha.Trim() != "quit")
            {
                try
                {
                    Console.WriteLine(hospedeiro.Comando(linha));
                }
                catch (Exception erro)
                {
                    // Invoke wraps what a plugin method throws, so the inner exception's message
                    // is printed; bad arguments to a command land here too.
                    Console.WriteLine("Cannot do that: " + (erro.InnerException ?? erro).Message);
                }
            }
        }

        // Runs one command. Each one but "game" runs a frame with its input and returns what was drawn.
        public string Comando(string linha)
        {
            string[] partes = linha.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Mouse mouse = Mouse.current;
            // The last frame's buttons move to heldBefore, so a button held in one frame and
            // released in the next reads as down in the first and up in the second; every other
            // input is cleared, so each command's input lasts one frame.
            mouse.heldBefore = mouse.held;
            mouse.held = new bool[3];
            mouse.delta.value = Vector2.zero;
            mouse.scroll.value = Vector2.zero;
            Input.pressed = KeyCode.None;
            Input.held = new KeyCode[0];
            Event evento = new Event { type = EventType.Layout };

            switch (partes.Length > 0 ? partes[0] : "")
            {
                case "":
                    break;
                case "key":
                    // Names are matched ignoring case; the first is pressed this frame and the
                    // rest are held, so "key k leftshift" gives K down with shift set. A bare
                    // "key" throws at teclas[0].
                    KeyCode[] teclas = partes.Skip(1).Select(nome => (KeyCode)Enum.Parse(typeof(KeyCode), nome, true)).ToArray();
                    Input.pressed = teclas[0];
                    Input.held = teclas.Skip(1).ToArray();
                    evento = new Event
                    {
                        type = EventType.KeyDown,
                        keyCode = teclas[0],
                        shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                        control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
                        alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt),
                    };
                    break;
                case "click":
                    GUI.clicked = string.Join(" ", partes.Skip(1));
                    break;
                case "point":
                    // Typed from the top-left corner, as the window's place is printed.
                    Vector2 antes = mouse.position.value;
                    // With a screen 1080 high, "point 100 200" puts the mouse at y 880.
                    mouse.position.value = new Vector2(float.Parse(partes[1]), Screen.height - float.Parse(partes[2]));
                    // The delta is measured from where the previous point command left the mouse.
                    mouse.delta.value = new Vector2(mouse.position.value.x - antes.x, mouse.position.value.y - antes.y);
                    break;
                case "wheel":
                    mouse.scroll.value = new Vector2(0f, float.Parse(partes[1]));
                    break;
                case "button":
                    // Only 0, 1 and 2 are valid; other numbers throw.
                    mouse.held[int.Parse(partes[1])] = true;
                    break;
                case "drag":
                    GUI.dragFrom = new Vector2(float.Parse(partes[1]), float.Parse(partes[2]));
                    GUI.dragBy = new Vector2(float.Parse(partes[3]), float.Parse(partes[4]));
                    break;
                case "world":
                    // From now on the camera locks and hides the cursor every frame.
                    ZoneSystem.instance = new ZoneSystem();
                    Player.m_localPlayer = new Player();
                    break;
                case "beat":
                    // These commands need "world" first; before it they throw a
                    // NullReferenceException, which Main prints.
                    ZoneSystem.instance.SetGlobalKey(partes[1]);
                    break;
                case "give":
                    Player.m_localPlayer.GetInventory().AddItem(partes[1], int.Parse(partes[2]));
                    break;
                case "game":
                    // Reports state without running a frame, so it consumes no input.
                    return "cursor " + ZCursor.LockState + (ZCursor.visible ? " visible; " : " hidden; ")
                        + (Player.m_localPlayer == null ? "no player" : Player.m_localPlayer.read);
                default:
                    return "Unknown command. See the README.";
            }

            // The engine's frame: every Update, the game's own frame, then OnGUI for the input event
            // and again to draw.
            Chamar("Update");
            camera.UpdateMouseCapture();
            if (Player.m_localPlayer != null) Player.m_localPlayer.Update();
            // OnGUI runs first with the frame's input event, then the drawn lines are cleared and
            // it runs again to repaint, so only the repaint pass is returned.
            Event.current = evento;
            Chamar("OnGUI");
            GUI.drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Chamar("OnGUI");
            // A click or drag that no control took is dropped here, so it cannot act in a later
            // frame.
            GUI.clicked = null;
            GUI.dragFrom = null;
            return GUI.drawn.Count == 0 ? "(no window)" : string.Join(Environment.NewLine, GUI.drawn);
        }

        // As the engine does, by name.
        private void Chamar(string metodo)
        {
            // Only non-public instance methods are found; a name Plugin lacks makes GetMethod
            // return null and the call throw.
            typeof(Plugin).GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }
    }
}
