/*
 * Tests HTMLForm on page loading and on page commands. The load test runs in a separate AppDomain
 * whose base directory ends with a separator. It then checks the rewritten copy in the temp
 * folder, the untouched original and a registry value. The command test installs a
 * SynchronizationContext that records posts instead of running them. BackgroundWorker posts its
 * progress through that context, so each command's reply to the page can be read as
 * ProgressChangedEventArgs.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using HTMLForms;
using Microsoft.Win32;
using Xunit;

namespace Testes
{
    public class HTMLFormTestes
    {
        public class FormTeste : HTMLForm
        {
            /// <summary>
            /// Convert.ToInt32 takes whatever Valor holds; 21 gives 42, as asserted below.
            /// </summary>
            public int Dobrar(ComandoExecutouArgs Args) => Convert.ToInt32(Args.Valor) * 2;
            /// <summary>
            /// Throws so the error reply, carrying "falhou aqui", can be checked.
            /// </summary>
            public void Falhar(ComandoExecutouArgs Args) => throw new InvalidOperationException("falhou aqui");
        }

        /// <summary>Keeps what the worker posts towards the page instead of running it.</summary>
        private class ContextoGravador : SynchronizationContext
        {
            /// <summary>
            /// BackgroundWorker posts ProgressChanged and completion through the context captured
            /// at start; Post stores the state here instead, for the test thread to take.
            /// </summary>
            public readonly BlockingCollection<object> Estados = new BlockingCollection<object>();
            public override void Post(SendOrPostCallback d, object state) => Estados.Add(state);
        }

        /// <summary>
        /// Static, so DoCallBack can run it in the other domain without marshalling an instance.
        /// DoEvents lets the page load before the form is disposed.
        /// </summary>
        private static void PaginaCarregar()
        {
            using (var form = new HTMLForm { HTMLArquivo = "teste.html" })
            {
                form.Show();
                Application.DoEvents();
            }
        }

        [Fact]
        public void PaginaReescritaAoCarregar()
        {
            // a program's base directory ends with its separator; the test host's does not
            string pasta = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            Directory.CreateDirectory(pasta + "recursos");
            string pagina = "<script src=\"./a.js\"></script><link href=\"./a.css\" /><img src=\"http://x/b.png\" />";
            File.WriteAllText(pasta + "recursos/teste.html", pagina);
            // The new domain's ApplicationBase ends with "/", like a program's own base directory.
            AppDomain dominio = AppDomain.CreateDomain("pagina", null, new AppDomainSetup { ApplicationBase = pasta });
            dominio.DoCallBack(PaginaCarregar);
            AppDomain.Unload(dominio);
            string inicio = "file:///" + pasta + "recursos/";
            Assert.Equal($"<script src=\"{inicio}a.js\"></script><link href=\"{inicio}a.css\" /><img src=\"http://x/b.png\" />", File.ReadAllText(Path.Combine(Path.GetTempPath(), "teste.html")));
            // the page itself is left as it was, for the next load from wherever the program then is
            Assert.Equal(pagina, File.ReadAllText(pasta + "recursos/teste.html"));
            // The page load leaves this value under the executable's file name.
            using (RegistryKey chave = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                Assert.Equal(11001, chave.GetValue(Path.GetFileName(Application.ExecutablePath)));
        }

        private static Tuple<string, object> ChamadaDaPagina(ContextoGravador Contexto)
        {
            // Skips other posted states, such as completion, and returns the first progress
            // UserState: the script name and its argument array. Waits up to 10 s for each state.
            while (Contexto.Estados.TryTake(out object estado, 10000))
                if (estado is ProgressChangedEventArgs progresso)
                    return (Tuple<string, object>)progresso.UserState;
            throw new TimeoutException("o comando não respondeu à página");
        }

        [Fact]
        public void ComandoRespondeAPagina()
        {
            using (var form = new FormTeste())
            {
                // The previous context is restored in finally, so the recorder doesn't stay on
                // this thread.
                SynchronizationContext anterior = SynchronizationContext.Current;
                var contexto = new ContextoGravador();
                SynchronizationContext.SetSynchronizationContext(contexto);
                try
                {
                    // Dobrar with 21 answers the page with the script "Dobrar" and one argument,
                    // {"Resultado":42,"Erro":null}.
                    form.ComandoExecutar("Dobrar", 21);
                    Tuple<string, object> chamada = ChamadaDaPagina(contexto);
                    Assert.Equal("Dobrar", chamada.Item1);
                    Assert.Equal(new object[] { "{\"Resultado\":42,\"Erro\":null}" }, (object[])chamada.Item2);
                    form.ComandoExecutar("Falhar", null);
                    Assert.Matches("\"Resultado\":null,\"Erro\":\".*falhou aqui\"", (string)((object[])ChamadaDaPagina(contexto).Item2)[0]);
                    // An unknown command still answers under its own name, with an error that
                    // mentions that name.
                    form.ComandoExecutar("NaoExiste", null);
                    chamada = ChamadaDaPagina(contexto);
                    Assert.Equal("NaoExiste", chamada.Item1);
                    Assert.Matches("\"Resultado\":null,\"Erro\":\".*NaoExiste", (string)((object[])chamada.Item2)[0]);
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(anterior);
                }
                // The worker is never started, so ReportProgress raises ProgressChanged on this
                // thread at once and enviado is set before the assertions.
                var trabalhador = new BackgroundWorker { WorkerReportsProgress = true };
                object enviado = null;
                trabalhador.ProgressChanged += (s, e) => enviado = e.UserState;
                // A result of 1 is reported as a call to ComandoResultadoProcessar with the
                // serialized result followed by the command name.
                form.HTMLScriptExecutar("Dobrar", trabalhador, new HTMLForm.ComandoResultado { Resultado = 1 });
                Assert.Equal("ComandoResultadoProcessar", ((Tuple<string, object>)enviado).Item1);
                Assert.Equal(new object[] { "{\"Resultado\":1,\"Erro\":null}", "Dobrar" }, (object[])((Tuple<string, object>)enviado).Item2);
            }
        }
    }
}
