/*
 * Runs the built example program as separate processes, the way a user would, and checks what it
 * leaves on disk. Executar and Iniciar start processes, either capturing their output or adding
 * environment variables. Responder waits for the visible window whose caption is exactly
 * "Exemplo", lists the running copies with pgrep, and then sends a key. CopiasAguardarFim waits
 * until no copy is left. Each test uses its own temp folder as HOME and SYSTEMDRIVE, so install
 * and download paths land inside it. The update test also starts a Python server on a free
 * loopback port and points http_proxy at it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Testes
{
    /// <summary>
    /// The example program run as a user runs it; its dialogs are answered with xdotool.
    /// </summary>
    public class ExemploTestes
    {
        /// <summary>
        /// Goes four levels above the test binaries: run from &lt;root&gt;/testes/bin/Debug/net48,
        /// this resolves to &lt;root&gt;.
        /// </summary>
        private static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private static readonly string Exemplo = Path.Combine(Raiz, "exemplo", "bin", "Debug", "net48");

        /// <summary>
        /// Reads all of stdout before WaitForExit, so a child that fills the pipe buffer can't
        /// block both sides; returns the whole output.
        /// </summary>
        private static string Executar(string Programa, string Argumentos)
        {
            using (Process p = Iniciar(Programa, Argumentos, new Dictionary<string, string>(), true))
            {
                string saida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return saida;
            }
        }

        /// <summary>
        /// UseShellExecute must be false for output redirection and EnvironmentVariables to take
        /// effect. The entries given override or add to the inherited environment. The caller owns
        /// and disposes the returned Process.
        /// </summary>
        private static Process Iniciar(string Programa, string Argumentos, Dictionary<string, string> Ambiente, bool Saida = false)
        {
            var inicio = new ProcessStartInfo(Programa, Argumentos) { UseShellExecute = false, RedirectStandardOutput = Saida };
            foreach (var variavel in Ambiente)
                inicio.EnvironmentVariables[variavel.Key] = variavel.Value;
            return Process.Start(inicio);
        }

        /// <summary>Answers the next dialog of the example (its caption is the product name); returns the
        /// copies that were running while it was shown.</summary>
        private static string Responder(string Tecla)
        {
            string janela = "";
            // Tries up to 600 times, about 60 s in all, because the Sleep sits in the loop's
            // iterator and runs after every pass. Only the first matching window id is kept.
            for (int i = 0; i < 600 && janela.Length == 0; i++, Thread.Sleep(100))
                janela = Executar("xdotool", "search --onlyvisible --name ^Exemplo$").Split('\n')[0].Trim();
            Assert.NotEmpty(janela);
            // The copies are listed before the key is sent, while the dialog is still up, so the
            // result shows which copy raised it.
            string copias = Copias();
            Executar("xdotool", "key --window " + janela + " " + Tecla);
            return copias;
        }

        /// <summary>The command lines of the example's running copies.</summary>
        private static string Copias() => Executar("pgrep", "-af exemplo[.]exe");

        private static void CopiasAguardarFim()
        {
            // Polls for about 30 s, then fails the test if any copy is still running.
            for (int i = 0; i < 300 && Copias().Length > 0; i++)
                Thread.Sleep(100);
            Assert.Empty(Copias());
        }

        private static string PastaTemporaria()
        {
            // Format "N" gives 32 hex digits with no hyphens, so every call makes a new folder.
            string pasta = Path.Combine(Path.GetTempPath(), "exemplo_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        [Fact]
        public void InstalacaoForaDaPastaDoPrograma()
        {
            // origem is a copy of the build, so the program starts from outside instalada, the
            // folder it is expected to install into under SYSTEMDRIVE.
            string pasta = PastaTemporaria(), origem = Path.Combine(pasta, "origem"), instalada = Path.Combine(pasta, "sistema", "Vipsoft", "Exemplo");
            Executar("cp", $"-r \"{Exemplo}\" \"{origem}\"");
            Directory.CreateDirectory(Path.Combine(pasta, "Desktop"));
            // MONO_IOMAP=all has Mono map Windows-style paths (backslashes, case) onto the file
            // system.
            var ambiente = new Dictionary<string, string> { { "HOME", pasta }, { "SYSTEMDRIVE", Path.Combine(pasta, "sistema") }, { "MONO_IOMAP", "all" } };
            using (Process programa = Iniciar("mono", $"\"{origem}/exemplo.exe\"", ambiente))
            {
                // Return accepts the dialog of the copy started from origem, which must then exit
                // with code 0 within 60 s.
                Responder("Return");
                Assert.True(programa.WaitForExit(60000));
                Assert.Equal(0, programa.ExitCode);
            }
            // the installed copy was started: under Mono its path never reads as the install folder, so it asks again
            Assert.Contains(Path.Combine(pasta, "sistema"), Responder("Escape"));
            CopiasAguardarFim();
            // The file name is the failure message, so a missing file is named.
            foreach (string arquivo in new[] { "exemplo.exe", "Atualizacao.dll", "HTMLForms.dll", "Newtonsoft.Json.dll", "recursos/pagina.html", "recursos/pagina.js" })
                Assert.True(File.Exists(Path.Combine(instalada, arquivo)), arquivo);
            // the .exe.config is copied, then patched for high DPI
            string config = File.ReadAllText(Path.Combine(instalada, "exemplo.exe.config"));
            Assert.Contains("<supportedRuntime", config);
            Assert.Contains("<add key=\"DpiAwareness\" value=\"PerMonitorV2\"/>", config);
            // StartMenu is an empty folder name under Mono: the menu folder lands at the root
            foreach (string atalho in new[] { Path.Combine(pasta, "Desktop", "Exemplo.lnk"), "/Exemplo/Exemplo.lnk" })
            {
                byte[] lnk = File.ReadAllBytes(atalho);
                // A shell link begins with its header size, 0x4C, read as a little-endian Int32.
                Assert.Equal(0x4C, BitConverter.ToInt32(lnk, 0));
                string texto = Encoding.Default.GetString(lnk);
                // Backslashes become slashes before the search, and the trailing \0 checks that
                // the target path ends at exemplo.exe.
                Assert.Contains("Vipsoft/Exemplo/exemplo.exe\0", texto.Replace('\\', '/'));
                // ASCII text in UTF-16LE has a zero after each byte, so this searches for
                // "E\0x\0e\0m\0p\0l\0o".
                Assert.Contains(string.Join("\0", "Exemplo".ToCharArray()), texto);     // description, in UTF-16
            }
            // Removes the menu folder written at the file-system root, which lies outside the temp
            // folder.
            Directory.Delete("/Exemplo", true);
        }

        [Fact]
        public void AtualizacaoNaPastaDoPrograma()
        {
            string pasta = PastaTemporaria(), sistema = Path.Combine(pasta, "d");
            // the update server serves /downloads/<install folder name>/exemplo.zip
            string downloads = Path.Combine(pasta, "servidor", "downloads", "d", "vipsoft", "exemplo");
            Directory.CreateDirectory(downloads);
            ZipFile.CreateFromDirectory(Exemplo, Path.Combine(downloads, "exemplo.zip"));
            // Dates the zip an hour after now, later than the build it was made from.
            File.SetLastWriteTime(Path.Combine(downloads, "exemplo.zip"), DateTime.Now.AddHours(1));
            // Port 0 lets the OS pick a free port; the listener is stopped so the server can bind
            // it.
            var livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // If TESTE_CERTIFICADO or TESTE_CHAVE is unset, GetEnvironmentVariable returns null,
            // which interpolates as an empty quoted argument.
            using (Process servidor = Iniciar("python3", $"\"{Raiz}/stubs/servidor_atualizacao.py\" {porta} \"{pasta}/servidor\" \"{Environment.GetEnvironmentVariable("TESTE_CERTIFICADO")}\" \"{Environment.GetEnvironmentVariable("TESTE_CHAVE")}\"", new Dictionary<string, string>()))
            {
                try
                {
                    // http_proxy names the local server as the proxy.
                    var ambiente = new Dictionary<string, string> { { "HOME", pasta }, { "SYSTEMDRIVE", sistema }, { "http_proxy", "http://127.0.0.1:" + porta } };
                    using (Process programa = Iniciar("bash", $"\"{Raiz}/exemplo/iniciar.sh\"", ambiente))
                    {
                        Responder("Return");        // download the newer version
                        Assert.True(programa.WaitForExit(60000));
                    }
                    // The download is unpacked under SYSTEMDRIVE/Vipsoft/Exemplo/Download, with
                    // the zip's recursos subfolder.
                    Assert.True(File.Exists(sistema + "/Vipsoft/Exemplo/Download/exemplo.exe"));
                    Assert.True(File.Exists(sistema + "/Vipsoft/Exemplo/Download/recursos/pagina.html"));
                    // the downloaded copy was started
                    Assert.Contains(@"Exemplo\Download\exemplo.exe", Responder("Escape"));
                    CopiasAguardarFim();
                }
                finally
                {
                    // Stops the server whether the assertions pass or fail.
                    servidor.Kill();
                }
            }
        }
    }
}
