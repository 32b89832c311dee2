/*
 * A BepInEx plugin that draws a draggable window listing eight boss stages in order, each with a
 * bar built from whether the stage's global key is set and how many of its offering item the local
 * player carries. Update opens and closes the window with a configurable shortcut or Escape and
 * copies its state into the static Aberta flag. Harmony patches installed in Awake read that flag
 * to free the cursor and block the game's mouse and player input while the window is open. OnGUI
 * draws the window through Desenhar and, in key-capture mode, rebinds the shortcut from the next
 * key pressed.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ProgressionTaskBar
{
    [BepInPlugin("renrivo.StoryBar", "Story Bar", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static because the Harmony patch methods are static and cannot reach the plugin
        /// instance. Update recomputes it every frame, and it is true only when the plugin is
        /// enabled and the window is open.
        /// </summary>
        public static bool Aberta;

        private ConfigEntry<bool> ligado;
        private ConfigEntry<KeyboardShortcut> tecla;
        /// <summary>
        /// The Close button clears this inside OnGUI. Aberta only catches up on the next Update, so
        /// input stays blocked for one more frame.
        /// </summary>
        private bool aberto;
        /// <summary>
        /// While true, Update ignores the shortcut and Escape, and OnGUI feeds key events to
        /// CapturarTecla instead.
        /// </summary>
        private bool escolhendo;
        private Rect janela;
        private Vector2 rolagem;
        /// <summary>
        /// The first draw centres the window. After that, the position the user dragged it to is
        /// kept.
        /// </summary>
        private bool posicionado;
        /// <summary>
        /// A 1x1 white texture, tinted through GUI.color, so one texture draws bars of any colour.
        /// </summary>
        private Texture2D branco;
        /// <summary>
        /// These styles are built lazily in GarantirEstilo because GUI.skin can only be read inside
        /// OnGUI.
        /// </summary>
        private GUIStyle texto;
        private GUIStyle titulo;
        private GUIStyle miudo;
        /// <summary>
        /// Limits error logging to the first exception instead of one per GUI event.
        /// </summary>
        private bool avisou;

        /// <summary>
        /// Order matters. ContarProgresso marks the first stage whose key is unset as current, and
        /// the row number shown is the index plus one. chave is the global key ChefeMorto checks,
        /// itemId is counted in the inventory, and precisa is the target count.
        /// </summary>
        private static readonly Etapa[] etapas = new Etapa[] {
            new Etapa("defeated_eikthyr", "Meadows", "Eikthyr",
                "Deer in the meadows.", "TrophyDeer", "deer trophy", 2,
                "Antler pickaxe. The Black Forest truly opens."),
            new Etapa("defeated_gdking", "Black Forest", "The Elder",
                "Greydwarfs, brutes and shamans. Break the nests.", "AncientSeed", "ancient seed", 3,
                "Swamp key. The sunken crypts open."),
            new Etapa("defeated_bonemass", "Swamp", "Bonemass",
                "Draugr, skeletons, leeches and blobs in the crypts.", "WitheredBone", "withered bone", 10,
                "Wishbone. Mountain silver can be found."),
            new Etapa("defeated_dragon", "Mountain", "Moder",
                "Wolves, drakes and golems. The eggs sit in drake nests and do not go through portals.", "DragonEgg", "dragon egg", 3,
                "Dragon tear and the artisan table."),
            new Etapa("defeated_goblinking", "Plains", "Yagluth",
                "Fulings, berserkers and shamans in the villages.", "GoblinTotem", "fuling totem", 5,
                "Torn spirit and the wisp fountain."),
            new Etapa("defeated_queen", "Mistlands", "The Queen",
                "Seekers and seeker soldiers in the infested mines.", "TrophySeekerBrute", "seeker soldier trophy", 3,
                "Majestic carapace. The Ashlands come next."),
            new Etapa("defeated_fader", "Ashlands", "Fader",
                "The creatures and the ash fortresses, where the bells are.", "Bell", "bell", 3,
                "The way to the Deep North."),
            new Etapa("defeated_frozenking_p3", "Deep North", "Kall Fimbulbringer",
                "Open Morkhalla with the intricate key, break the hateful ice and win the jotun raid. Do this three times. Kall has three phases.",
                "HatefulBlood", "hateful blood", 3,
                "Clears the game."),
        };

        private class Etapa
        {
            public string chave;
            public string bioma;
            public string chefe;
            public string matar;
            public string itemId;
            public string itemNome;
            public int precisa;
            public string abre;

            public Etapa(string chave, string bioma, string chefe, string matar, string itemId, string itemNome, int precisa, string abre)
            {
                this.chave = chave;
                this.bioma = bioma;
                this.chefe = chefe;
                this.matar = matar;
                this.itemId = itemId;
                this.itemNome = itemNome;
                this.precisa = precisa;
                this.abre = abre;
            }
        }

        private void Awake()
        {
            ligado = Config.Bind("General", "Enabled", true,
                "Turns the window on in this game. While it is closed, it does not take the mouse. Only your own game needs this mod.");
            tecla = Config.Bind("General", "Key", new KeyboardShortcut(KeyCode.F6),
                "Click this option and press a key. The Choose key button inside the window does the same.");

            // Only the size matters here. The first draw replaces x and y with a centred position.
            janela = new Rect(80f, 60f, 680f, 680f);

            branco = new Texture2D(1, 1);
            branco.SetPixel(0, 0, Color.white);
            branco.Apply();
            // HideAndDontSave keeps the texture out of the hierarchy and stops Unity from
            // unloading it as an unused asset.
            branco.hideFlags = HideFlags.HideAndDontSave;

            LigarMouse();

            Logger.LogInfo("Progress window ready. Key: " + tecla.Value);
        }

        private void Update()
        {
            // Recomputed before the enabled check, so turning Enabled off releases the mouse even
            // if aberto stayed true.
            Aberta = ligado.Value && aberto;
            if (!ligado.Value) return;

            // The wheel is handled before the escolhendo check, so the list still scrolls while a
            // key is being captured.
            if (aberto) AplicarRoda();

            if (escolhendo) return;
            // Escape closes the window only outside capture mode. During capture, CapturarTecla
            // treats Escape as cancel.
            if (aberto && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
            {
                aberto = false;
                Aberta = false;
                return;
            }
            // IsDown fires only on the frame the main key goes down with its modifier, so holding
            // the key does not flicker the window.
            if (!tecla.Value.IsDown()) return;

            aberto = !aberto;
            Aberta = aberto;
        }

        private void OnGUI()
        {
            if (!ligado.Value) return;
            if (!aberto) return;

            // GUI.matrix and GUI.color are saved and reset to identity so the window is laid out
            // in plain screen pixels. The finally block restores them even if drawing throws.
            Matrix4x4 matriz = GUI.matrix;
            Color cor = GUI.color;
            GUI.matrix = Matrix4x4.identity;
            try
            {
                // Capture runs before the window is drawn, so the key event is consumed before any
                // control sees it.
                if (escolhendo) CapturarTecla();

                GarantirEstilo();
                if (!posicionado)
                {
                    // For example, a 1920x1080 screen and a 680x680 window give x = 620 and y =
                    // 200.
                    janela.x = (Screen.width - janela.width) * 0.5f;
                    janela.y = (Screen.height - janela.height) * 0.5f;
                    posicionado = true;
                }
                // GUI.Window returns the rect after any drag, and storing it keeps the new
                // position. The id must differ from any other window drawn in the same frame.
                janela = GUI.Window(48189, janela, Desenhar, "Story Bar");
            }
            catch (Exception erro)
            {
                if (!avisou)
                {
                    avisou = true;
                    Logger.LogError("Window failed: " + erro.Message);
                }
            }
            finally
            {
                GUI.color = cor;
                GUI.matrix = matriz;
            }
        }

        // Hands the wheel movement over the window to the scroll area.
        private void AplicarRoda()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null) return;

            // Tiny readings are ignored. Readings beyond ±10 are treated as raw wheel deltas of
            // 120 per notch, so 120 becomes 1 and moves rolagem.y by 56 pixels toward the top.
            float roda = mouse.scroll.ReadValue().y;
            if (roda > -0.01f && roda < 0.01f) return;
            if (roda > 10f || roda < -10f) roda /= 120f;

            Vector2 ponteiro = mouse.position.ReadValue();
            // Input System positions start at the bottom-left, while IMGUI starts at the top-left,
            // so y is flipped. With a screen height of 1080, a pointer y of 1000 becomes 80.
            ponteiro.y = Screen.height - ponteiro.y;
            if (!janela.Contains(ponteiro)) return;

            rolagem.y -= roda * 56f;
            // Only the lower bound is clamped here.
            if (rolagem.y < 0f) rolagem.y = 0f;
        }

        // The prefixes return true while the window is closed, so the game reads the
        // mouse as usual.
        private void LigarMouse()
        {
            Harmony harmony = new Harmony("renrivo.StoryBar");
            // The patch targets below are this class's private static methods, so they are looked
            // up with these flags.
            const BindingFlags achar = BindingFlags.Static | BindingFlags.NonPublic;

            // A postfix, so it runs after the game has applied its own cursor lock and can
            // override it.
            harmony.Patch(AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture"),
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod("SoltaCursor", achar)));
            harmony.Patch(AccessTools.Method(typeof(Player), "TakeInput"),
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod("SemJogo", achar)));

            // Each of these prefixes skips the game method while the window is open, so the camera
            // and the game ignore the mouse.
            harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseDelta"),
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaDelta", achar)));
            harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel"),
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaRoda", achar)));
            // All three button queries return bool, so they share one prefix.
            harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseButton"),
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaBool", achar)));
            harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseButtonDown"),
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaBool", achar)));
            harmony.Patch(AccessTools.Method(typeof(ZInput), "GetMouseButtonUp"),
                prefix: new HarmonyMethod(typeof(Plugin).GetMethod("BloqueiaBool", achar)));
        }

        /// <summary>
        /// Runs after the game decides the cursor state. While the window is open, it unlocks and
        /// shows the cursor so the window can be clicked.
        /// </summary>
        private static void SoltaCursor()
        {
            if (!Aberta) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }

        /// <summary>
        /// __result is Harmony's handle to the patched method's return value. Forcing it false
        /// while open makes the player ignore input.
        /// </summary>
        private static void SemJogo(ref bool __result)
        {
            if (Aberta) __result = false;
        }

        /// <summary>
        /// Returning false tells Harmony to skip the original method and return __result. Returning
        /// true lets the original run unchanged.
        /// </summary>
        private static bool BloqueiaBool(ref bool __result)
        {
            if (!Aberta) return true;
            __result = false;
            return false;
        }

        private static bool BloqueiaRoda(ref float __result)
        {
            if (!Aberta) return true;
            __result = 0f;
            return false;
        }

        private static bool BloqueiaDelta(ref Vector2 __result)
        {
            if (!Aberta) return true;
            __result = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Unity calls this window callback for each GUI event, such as layout and repaint, so boss
        /// keys and inventory counts are read again on every call.
        /// </summary>
        private void Desenhar(int id)
        {
            // atual stays -1 when every boss is dead, so no row gets "Now".
            ContarProgresso(out int feitos, out int atual);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Valheim story. " + feitos + " of " + etapas.Length + " bosses.", titulo);
            // Clicking only switches the mode. The next KeyDown reaching OnGUI becomes the new
            // shortcut.
            if (GUILayout.Button(escolhendo ? "Press the key" : "Choose key", GUILayout.Width(140f))) escolhendo = true;
            if (GUILayout.Button("Close", GUILayout.Width(90f))) aberto = false;
            GUILayout.EndHorizontal();

            // For example, 3 of 8 bosses fills the top bar to 0.375.
            Barra((float)feitos / etapas.Length, new Color(0.9f, 0.62f, 0.18f));

            if (escolhendo)
                GUILayout.Label("Press the new key now. Esc cancels. Shift, Ctrl or Alt can go with it.", titulo);
            else
                GUILayout.Label(NomeTecla() + " opens and closes. Esc also closes. Outside the window the game works as usual. Choose key saves the next key you press.", miudo);
            GUILayout.Space(6f);

            rolagem = GUILayout.BeginScrollView(rolagem);
            for (int i = 0; i < etapas.Length; i++)
            {
                bool morto = ChefeMorto(etapas[i].chave);
                int tem = Contar(etapas[i].itemId);
                float fator = Fator(morto, tem, etapas[i].precisa);
                string estado = morto ? "Done" : (i == atual ? "Now" : "Later");
                Color cor = morto ? new Color(0.35f, 0.72f, 0.4f) : (i == atual ? new Color(0.9f, 0.72f, 0.28f) : new Color(0.45f, 0.42f, 0.38f));

                GUILayout.Label((i + 1) + ". " + etapas[i].bioma + "  -  " + etapas[i].chefe + "   [" + estado + "]", titulo);
                Barra(fator, cor);
                GUILayout.Label("Kill: " + etapas[i].matar, texto);
                GUILayout.Label("Collect: " + tem + " / " + etapas[i].precisa + " " + etapas[i].itemNome + ". Offer them at the altar and kill the boss.", texto);
                GUILayout.Label("Opens: " + etapas[i].abre, texto);
                GUILayout.Space(8f);
            }
            GUILayout.EndScrollView();

            // The top 28 pixels act as the drag handle. The 10000 width simply exceeds any window
            // width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 28f));
        }

        /// <summary>
        /// feitos counts every killed boss, while atual is the first unkilled stage even if later
        /// ones are done. With only stages 1 and 3 killed, feitos is 2 and atual is 1, the second
        /// stage.
        /// </summary>
        private static void ContarProgresso(out int feitos, out int atual)
        {
            feitos = 0;
            atual = -1;
            for (int i = 0; i < etapas.Length; i++)
            {
                if (ChefeMorto(etapas[i].chave)) feitos++;
                else if (atual < 0) atual = i;
            }
        }

        /// <summary>
        /// A killed boss gives a full bar. Otherwise the item fraction is clamped to 0..1 and
        /// scaled to 0.7, so a bar is full only once the boss is dead. For example, 2 of 3 gives
        /// about 0.467, and 5 of 3 clamps to 0.7. A precisa of 0 or less returns 0 and avoids
        /// dividing by zero.
        /// </summary>
        private static float Fator(bool morto, int tem, int precisa)
        {
            if (morto) return 1f;
            if (precisa <= 0) return 0f;
            float fator = (float)tem / precisa;
            if (fator < 0f) fator = 0f;
            if (fator > 1f) fator = 1f;
            return fator * 0.7f;
        }

        /// <summary>
        /// Reserves a 16-pixel-high layout rect, draws a dark background, and then draws a coloured
        /// fill whose width is the clamped fraction of the rect. GUI.color is restored afterwards
        /// so later controls are not tinted.
        /// </summary>
        private void Barra(float fator, Color cor)
        {
            if (fator < 0f) fator = 0f;
            if (fator > 1f) fator = 1f;

            Rect onde = GUILayoutUtility.GetRect(18f, 16f);
            Color antes = GUI.color;
            GUI.color = new Color(0.12f, 0.1f, 0.08f, 0.95f);
            GUI.DrawTexture(onde, branco);
            GUI.color = cor;
            GUI.DrawTexture(new Rect(onde.x, onde.y, onde.width * fator, onde.height), branco);
            GUI.color = antes;
        }

        /// <summary>
        /// Reacts only to KeyDown events with a real key code. Escape cancels and keeps the old
        /// binding. Presses of a modifier alone are ignored, so the user can hold Shift before
        /// pressing the main key.
        /// </summary>
        private void CapturarTecla()
        {
            Event atual = Event.current;
            if (atual == null || atual.type != EventType.KeyDown || atual.keyCode == KeyCode.None) return;

            if (atual.keyCode == KeyCode.Escape)
            {
                escolhendo = false;
                atual.Use();
                return;
            }
            if (EhModificador(atual.keyCode)) return;

            // Only one modifier is stored, checked in the order Shift, Ctrl, Alt, and always as
            // the left-hand key. For example, Ctrl+Shift+K saves K with LeftShift.
            if (atual.shift)
                tecla.Value = new KeyboardShortcut(atual.keyCode, KeyCode.LeftShift);
            else if (atual.control)
                tecla.Value = new KeyboardShortcut(atual.keyCode, KeyCode.LeftControl);
            else if (atual.alt)
                tecla.Value = new KeyboardShortcut(atual.keyCode, KeyCode.LeftAlt);
            else
                tecla.Value = new KeyboardShortcut(atual.keyCode);

            escolhendo = false;
            // Marks the event as used so no other GUI control acts on the same key press.
            atual.Use();
            Logger.LogInfo("New key: " + tecla.Value);
        }

        private static bool EhModificador(KeyCode codigo)
        {
            return codigo == KeyCode.LeftShift || codigo == KeyCode.RightShift
                || codigo == KeyCode.LeftControl || codigo == KeyCode.RightControl
                || codigo == KeyCode.LeftAlt || codigo == KeyCode.RightAlt;
        }

        private string NomeTecla()
        {
            // When the shortcut has no main key, the help text reads "no key" instead of the
            // shortcut's raw text.
            if (tecla.Value.MainKey == KeyCode.None) return "no key";
            return tecla.Value.ToString();
        }

        private void GarantirEstilo()
        {
            // Only texto is checked because all three styles are always created together.
            if (texto != null) return;
            texto = new GUIStyle(GUI.skin.label);
            Pintar(texto, 14, new Color(0.93f, 0.88f, 0.78f));
            titulo = new GUIStyle(GUI.skin.label);
            Pintar(titulo, 16, new Color(0.96f, 0.84f, 0.55f));
            miudo = new GUIStyle(GUI.skin.label);
            Pintar(miudo, 12, new Color(0.75f, 0.7f, 0.62f));
        }

        private static void Pintar(GUIStyle estilo, int tamanho, Color cor)
        {
            estilo.wordWrap = true;
            estilo.fontSize = tamanho;
            estilo.normal.textColor = cor;
        }

        /// <summary>
        /// Returns false when no world is loaded, so every stage then shows as not done.
        /// </summary>
        private static bool ChefeMorto(string chave)
        {
            if (ZoneSystem.instance == null || chave == null) return false;
            return ZoneSystem.instance.GetGlobalKey(chave);
        }

        /// <summary>
        /// Returns 0 when there is no local player or inventory, for example in the main menu.
        /// </summary>
        private static int Contar(string item)
        {
            Player jogador = Player.m_localPlayer;
            if (jogador == null || item == null) return 0;
            Inventory inventario = jogador.GetInventory();
            if (inventario == null) return 0;
            return inventario.CountItems(item, -1, true);
        }
    }
}
