/*
 * Tests the plugin end to end through the Hospedeiro host, where each text command runs one frame
 * and returns the screen it drew, or what the game read for the "game" command. Each test gets its
 * own temporary folder for the plugin's config file and captures console output in a StringWriter
 * so log lines can be asserted. Dispose puts the console back and deletes the folder. Building a
 * second host on the same folder checks what the config file keeps. Reflection reaches the private
 * Fator method and the private ligado entry directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plugin's state is static (its patches, its open flag), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProgressionTaskBar
{
    // Each test drives the real plugin through the example's host, one frame a command.
    public class PluginTestes : IDisposable
    {
        /// <summary>
        /// What a frame returns when the window is not drawn.
        /// </summary>
        private const string Fechada = "(no window)";
        /// <summary>
        /// The game's reading on the wheel frame of Mexer when it has the mouse: locked hidden
        /// cursor, input on and the -1 turn passed through.
        /// </summary>
        private const string JogoLivre = "cursor Locked hidden; input True, delta (0, 0), wheel -1, left button False/False/False";
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with a fresh, empty config
        /// folder.
        /// </summary>
        private readonly string pasta = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Kept so Dispose can restore the real console after redirecting it.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        public PluginTestes()
        {
            Console.SetOut(log);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            // Recursive, because the plugin writes its config file inside.
            Directory.Delete(pasta, true);
        }

        private string Arquivo => Path.Combine(pasta, "renrivo.StoryBar.cfg");

        /// <summary>
        /// A new host on this test's folder with the window opened by the default F6 key.
        /// </summary>
        private Hospedeiro Aberta()
        {
            Hospedeiro hospedeiro = new Hospedeiro(pasta);
            hospedeiro.Comando("key F6");
            return hospedeiro;
        }

        // The line drawn right after the given one, such as a row's bar.
        private static string Seguinte(string tela, string linha)
        {
            // If the line is absent, IndexOf gives -1 and the first line is returned, so the
            // assertion fails on that text instead.
            string[] linhas = tela.Split(Environment.NewLine);
            return linhas[Array.IndexOf(linhas, linha) + 1];
        }

        // Moves the mouse, turns the wheel and presses the left button, a frame each, and returns
        // what the game read in each.
        private static string[] Mexer(Hospedeiro hospedeiro, int x = 701)
        {
            // Results are ordered move, wheel, button; the default x of 701 sits one pixel right
            // of the 700 used elsewhere, which gives the delta (1, 0).
            return new[] { "point " + x + " 300", "wheel -1", "button 0" }
                .Select(comando => { hospedeiro.Comando(comando); return hospedeiro.Comando("game"); }).ToArray();
        }

        [Fact]
        public void CarregarGuardaAsOpcoesLigaOsPatchesEAvisa()
        {
            // Only constructing the host must write the defaults, log the ready line and apply the
            // patches.
            new Hospedeiro(pasta);

            Assert.Contains("Enabled = True", File.ReadAllText(Arquivo));
            Assert.Contains("Key = F6", File.ReadAllText(Arquivo));
            Assert.Contains("[Story Bar] Progress window ready. Key: F6", log.ToString());
            // Counts the methods patched by Harmony that list the plugin's id among their owners.
            Assert.Equal(7, Harmony.GetAllPatchedMethods().Count(metodo => Harmony.GetPatchInfo(metodo).Owners.Contains("renrivo.StoryBar")));
        }

        [Fact]
        public void ATeclaEscEFecharAbremEFechamAJanela()
        {
            Hospedeiro hospedeiro = new Hospedeiro(pasta);
            // F6 opens and closes the window, and Escape and the Close button also close it.
            Assert.Equal(Fechada, hospedeiro.Comando(""));
            Assert.StartsWith("== Story Bar", hospedeiro.Comando("key F6"));
            Assert.Equal(Fechada, hospedeiro.Comando("key F6"));
            hospedeiro.Comando("key F6");
            Assert.Equal(Fechada, hospedeiro.Comando("key Escape"));
            hospedeiro.Comando("key F6");
            Assert.Equal(Fechada, hospedeiro.Comando("click Close"));
        }

        [Fact]
        public void ComEnabledFalseNadaAbreEOJogoTomaORato()
        {
            new Hospedeiro(pasta);
            // The first host writes the default file, and the second host loads this edited copy.
            File.WriteAllText(Arquivo, File.ReadAllText(Arquivo).Replace("Enabled = True", "Enabled = false"));
            Hospedeiro hospedeiro = new Hospedeiro(pasta);
            hospedeiro.Comando("world");

            Assert.Equal(Fechada, hospedeiro.Comando("key F6"));
            // Even with F6 pressed, a disabled plugin leaves the wheel frame to the game.
            Assert.Equal(JogoLivre, Mexer(hospedeiro)[1]);
        }

        [Fact]
        public void AJanelaMostraOProgressoEOInventario()
        {
            Hospedeiro hospedeiro = new Hospedeiro(pasta);
            string menu = hospedeiro.Comando("key F6");
            Assert.Contains("Valheim story. 0 of 8 bosses.", menu);
            Assert.Contains("Collect: 0 / 2 deer trophy. Offer them at the altar and kill the boss.", menu);

            hospedeiro.Comando("world");
            hospedeiro.Comando("beat defeated_eikthyr");
            hospedeiro.Comando("give AncientSeed 1");
            string tela = hospedeiro.Comando("");
            Assert.Contains("Valheim story. 1 of 8 bosses.", tela);
            // The overall bar follows the first drawn line: 1 of 8 bosses is 0.125, shown as 12%
            // with 2 of 20 cells.
            Assert.Equal("[##..................] 12%", Seguinte(tela, "[Close]"));
            Assert.Equal("[####################] 100%", Seguinte(tela, "1. Meadows  -  Eikthyr   [Done]"));
            // 1 of 3 seeds with The Elder alive is 0.7 × 1/3 ≈ 0.233, shown as 23%.
            Assert.Equal("[#####...............] 23%", Seguinte(tela, "2. Black Forest  -  The Elder   [Now]"));
            Assert.Contains("Collect: 1 / 3 ancient seed.", tela);
            Assert.Contains("3. Swamp  -  Bonemass   [Later]", tela);
        }

        [Fact]
        public void EscolherTeclaGuardaAProximaTecla()
        {
            Hospedeiro hospedeiro = Aberta();
            Assert.Contains("[Press the key]", hospedeiro.Comando("click Choose key"));
            // A modifier on its own is not taken as the key, and Escape cancels the choice.
            Assert.Contains("[Press the key]", hospedeiro.Comando("key LeftShift"));
            Assert.Contains("[Choose key]", hospedeiro.Comando("key Escape"));

            hospedeiro.Comando("click Choose key");
            // Both keys in one frame store the combination and close the choice.
            hospedeiro.Comando("key K LeftShift");
            Assert.Contains("[Story Bar] New key: LeftShift + K", log.ToString());
            // F6 no longer toggles, so the window stays drawn until the new combination closes it.
            Assert.StartsWith("== Story Bar", hospedeiro.Comando("key F6"));
            Assert.Equal(Fechada, hospedeiro.Comando("key K LeftShift"));
            // A fresh host on the same folder opens with the saved combination.
            Assert.StartsWith("== Story Bar", new Hospedeiro(pasta).Comando("key K LeftShift"));
        }

        [Fact]
        public void ARodaSoRolaSobreAJanela()
        {
            Hospedeiro hospedeiro = Aberta();
            hospedeiro.Comando("point 700 300");
            Assert.Contains("-- list scrolled to 56 --", hospedeiro.Comando("wheel -1"));
            hospedeiro.Comando("point 100 300");
            // With the pointer off the window, the turn is ignored and the list stays at 56.
            Assert.Contains("-- list scrolled to 56 --", hospedeiro.Comando("wheel -1"));
        }

        [Fact]
        public void ComAJanelaAbertaOJogoNaoTomaORato()
        {
            Hospedeiro hospedeiro = new Hospedeiro(pasta);
            hospedeiro.Comando("world");
            hospedeiro.Comando("key F6");
            // While the window is open, the game sees no cursor lock, no input, no movement, no
            // wheel and no button.
            Assert.All(Mexer(hospedeiro, 700), lido => Assert.Equal("cursor None visible; input False, delta (0, 0), wheel 0, left button False/False/False", lido));

            hospedeiro.Comando("key F6");
            string[] lidos = Mexer(hospedeiro);
            Assert.Contains("delta (1, 0)", lidos[0]);
            Assert.Equal(JogoLivre, lidos[1]);
            // After closing, the press frame reads the left button as True/True/False.
            Assert.EndsWith("wheel 0, left button True/True/False", lidos[2]);
        }

        [Fact]
        public void AJanelaAbreAoCentroEMoveSoPelaFaixaDeCima()
        {
            Hospedeiro hospedeiro = new Hospedeiro(pasta);
            Assert.StartsWith("== Story Bar at 620, 200 ==", hospedeiro.Comando("key F6"));
            // A drag that starts 100 pixels below the window's top edge does not move it.
            Assert.StartsWith("== Story Bar at 620, 200 ==", hospedeiro.Comando("drag 700 300 100 50"));
            // Starting 10 pixels below the top edge, the window moves by the drag's 100, 50.
            Assert.StartsWith("== Story Bar at 720, 250 ==", hospedeiro.Comando("drag 700 210 100 50"));

            hospedeiro.Comando("point 1350 870");
            // This point lies inside the moved window, so the wheel scrolls the list.
            Assert.Contains("-- list scrolled to 56 --", hospedeiro.Comando("wheel -1"));
        }

        [Fact]
        public void ABarraEnchePeloQueFoiColetadoAteMatarOChefe()
        {
            MethodInfo metodo = typeof(Plugin).GetMethod("Fator", BindingFlags.Static | BindingFlags.NonPublic);
            Func<bool, int, int, float> fator = (morto, tem, precisa) => (float)metodo.Invoke(null, new object[] { morto, tem, precisa });

            Assert.Equal(1f, fator(true, 0, 2));
            // While the boss lives, the fill is 0.7 × have/need: 1 of 2 gives 0.35, and 5 of 2
            // caps at 0.7; a need of 0 gives 0.
            Assert.Equal(0.35f, fator(false, 1, 2), 4);
            Assert.Equal(0.7f, fator(false, 5, 2), 4);
            Assert.Equal(0f, fator(false, 1, 0));
        }

        [Fact]
        public void OAtualEOPrimeiroChefeVivoENenhumQuandoTodosMorreram()
        {
            Hospedeiro hospedeiro = new Hospedeiro(pasta);
            hospedeiro.Comando("world");
            hospedeiro.Comando("beat defeated_gdking");
            string tela = hospedeiro.Comando("key F6");
            // Only The Elder is dead, so the first live boss, Eikthyr, is current and Bonemass is
            // still later.
            Assert.Contains("1. Meadows  -  Eikthyr   [Now]", tela);
            Assert.Contains("3. Swamp  -  Bonemass   [Later]", tela);

            // With defeated_gdking already set, these make all eight bosses dead.
            foreach (string chefe in new[] { "eikthyr", "bonemass", "dragon", "goblinking", "queen", "fader", "frozenking_p3" })
                hospedeiro.Comando("beat defeated_" + chefe);
            Assert.DoesNotContain("[Now]", hospedeiro.Comando(""));
        }

        [Fact]
        public void ARodaDivideLeiturasGrandesENaoPassaDoTopo()
        {
            Hospedeiro hospedeiro = Aberta();
            hospedeiro.Comando("point 700 300");
            // A reading of -120 counts as one 56-pixel step, while -10 counts as ten: 56 + 10 × 56
            // = 616.
            Assert.Contains("-- list scrolled to 56 --", hospedeiro.Comando("wheel -120"));
            Assert.Contains("-- list scrolled to 616 --", hospedeiro.Comando("wheel -10"));
            // Twenty steps up would pass the top, so the list stops at 0.
            Assert.Contains("-- list scrolled to 0 --", hospedeiro.Comando("wheel 2400"));
        }

        [Fact]
        public void ShiftVenceCtrlQueVenceAltGuardadosComoATeclaDaEsquerda()
        {
            Hospedeiro hospedeiro = Aberta();
            // Shift wins over Ctrl, which wins over Alt, and right-hand modifiers are saved as the
            // left ones.
            foreach (string[] caso in new[]
            {
                new[] { "K RightShift RightControl RightAlt", "LeftShift + K" },
                new[] { "K RightControl RightAlt", "LeftControl + K" },
                new[] { "K RightAlt", "LeftAlt + K" },
                new[] { "J", "J" },
            })
            {
                hospedeiro.Comando("click Choose key");
                Assert.Contains(caso[1] + " opens and closes.", hospedeiro.Comando("key " + caso[0]));
            }
        }

        [Fact]
        public void DesligarComAJanelaAbertaDevolveORatoAoJogo()
        {
            Hospedeiro hospedeiro = Aberta();
            hospedeiro.Comando("world");
            ((ConfigEntry<bool>)typeof(Plugin).GetField("ligado", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(hospedeiro.plugin)).Value = false;

            // With the private ligado entry switched off on the live plugin, the next frame draws
            // nothing and the game gets the mouse back.
            Assert.Equal(Fechada, hospedeiro.Comando(""));
            Assert.Equal(JogoLivre, Mexer(hospedeiro)[1]);
        }

        [Fact]
        public void UmaFalhaAoDesenharEAvisadaUmaVezSo()
        {
            // A null skin makes drawing fail on both the opening frame and the next one.
            GUI.skin = null;
            Hospedeiro hospedeiro = Aberta();
            hospedeiro.Comando("");
            // Restores a skin before the assertion, so later tests can draw.
            GUI.skin = new GUISkin();
            Assert.Single(log.ToString().Split(Environment.NewLine), linha => linha.StartsWith("[Story Bar] Error: Window failed: "));
        }
    }
}
