using Atualizacao;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace HTMLForms
{
    [ComVisible(true)]
    public partial class HTMLForm : Form
    {
        private WebBrowser _Navegador = null;

        /// <summary>
        /// Obtenção e definição do arquivo HTML a ser apresentado no navegador.
        /// </summary>
        public string HTMLArquivo { get; set; }

        /// <summary>
        /// Inicialização no formulário.
        /// </summary>
        public HTMLForm()
        {
            InitializeComponent();
            //
            // Até a versão 11 do Internet Explorer, suporta html 5, css 3 e javascript.
            //
            // 11 = Internet Explorer 11 (html 5, css 3 e javascript), segundo microsoft: from https://docs.microsoft.com/pt-br/previous-versions/windows/internet-explorer/ie-developer/general-info/ms537503(v=vs.85)#browsermode
            //
            Util.IEVersaoMaiorDefinir(0);

            _Navegador = new WebBrowser();
            _Navegador.Parent = this;
            _Navegador.Dock = DockStyle.Fill;
            // Exposes this form's public members, including ComandoExecutar, to page scripts as
            // window.external; this requires the ComVisible attribute on the class.
            _Navegador.ObjectForScripting = this;

            Load += HTMLForm_Load;
        }

        /// <summary>
        /// Carregamento do formulário.
        /// </summary>
        private void HTMLForm_Load(object sender, EventArgs e)
        {
            // In the designer, the base directory and resource files do not belong to the
            // application.
            if (DesignMode)
                return;

            var aplicativoDiretorio = AppDomain.CurrentDomain.BaseDirectory;
            var arquivo = $"{aplicativoDiretorio}recursos\\{HTMLArquivo}";

            string htmlArquivoCompletoConteudo = File.ReadAllText(arquivo);
            htmlArquivoCompletoConteudo = htmlArquivoCompletoConteudo.Replace("src=\"./", $"src=\"file:///{aplicativoDiretorio.Replace("\\", "/")}recursos/");
            htmlArquivoCompletoConteudo = htmlArquivoCompletoConteudo.Replace("href=\"./", $"href=\"file:///{aplicativoDiretorio.Replace("\\", "/")}recursos/");

            // The rewritten page goes to a copy in the temporary folder: the original keeps its
            // relative paths, so each load follows the application's folder, which may be read-only.
            string paginaTemporaria = Path.Combine(Path.GetTempPath(), HTMLArquivo);
            File.WriteAllText(paginaTemporaria, htmlArquivoCompletoConteudo);

            string htmlArquivoCompleto = $"file:///{paginaTemporaria.Replace(@"\", @"/")}";
            _Navegador.Navigate(htmlArquivoCompleto);
        }

        private void HTMLForm_Load_1(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Executar um comando.
        /// </summary>
        public void ComandoExecutar(string Acao, Object Valor)
        {
            BackgroundWorker trabalhador = new BackgroundWorker();
            trabalhador.WorkerReportsProgress = true;

            ComandoResultado comandoResultado = new ComandoResultado();

            trabalhador.DoWork += (sender, e) =>
            {
                try
                {
                    var tipo = GetType();
                    // Only a public method named exactly after the action, taking a single
                    // ComandoExecutouArgs parameter, is eligible. Among overloads with that same
                    // shape, the first one found wins.
                    var metodo = tipo.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                        .FirstOrDefault(m => m.Name == Acao
                            && m.GetParameters().Length == 1
                            && m.GetParameters()[0].ParameterType == typeof(ComandoExecutouArgs));

                    if (metodo == null)
                        throw new MissingMethodException(tipo.FullName, Acao);

                    // The method receives the worker so it can send its own script calls while
                    // running. Its return value becomes Resultado; exceptions thrown inside it
                    // arrive wrapped in TargetInvocationException.
                    comandoResultado.Resultado = metodo.Invoke(this, new ComandoExecutouArgs[] { new ComandoExecutouArgs() { Acao = Acao, Valor = Valor, Trabalhador = trabalhador } });

                }
                catch (Exception ex)
                {
                    comandoResultado.Erro = Util.ErroDescricaoObter(null, ex);
                }

                // Runs after both success and failure, so the page always gets a callback that
                // carries either Resultado or Erro.
                htmlScriptExecutar(Acao, trabalhador, comandoResultado);
            };

            // ProgressChanged is raised on the thread that started the worker, here the UI thread,
            // which is where the browser document has to be accessed.
            trabalhador.ProgressChanged += (sender, e) =>
            {
                Tuple<string, object> funcaoParametro = (Tuple<string, object>)e.UserState;
                string funcaoNome = funcaoParametro.Item1;
                object[] parametros = (object[])funcaoParametro.Item2;

                scriptExecutar(funcaoNome, parametros);
            };

            trabalhador.RunWorkerAsync();
        }

        /// <summary>
        /// Executar processamento de script no navegador.
        /// </summary>
        private void scriptExecutar(string FuncaoNome, object[] Argumentos)
        {
            // A worker can report progress after the form has closed, so skip the script call once
            // the browser is gone.
            if (_Navegador.IsDisposed)
                return;

            _Navegador.Document.InvokeScript(FuncaoNome, Argumentos);
        }

        /// <summary>
        /// Executar resultado de processamento HTML script.
        /// </summary>
        public void HTMLScriptExecutar(string FuncaoNome, BackgroundWorker Trabalhador, ComandoResultado comandoResultado)
        {
            // Called from a command method's worker thread; ReportProgress marshals the call so
            // the script runs on the UI thread. The page function ComandoResultadoProcessar
            // receives the JSON result first and the action name second, the reverse of the order
            // used for action callbacks.
            Trabalhador.ReportProgress(0, new Tuple<string, object>("ComandoResultadoProcessar", new object[] { JsonConvert.SerializeObject(comandoResultado), FuncaoNome }));
        }

        /// <summary>
        /// Executar processamento de script.
        /// </summary>
        private void htmlScriptExecutar(string FuncaoNome, BackgroundWorker Trabalhador = null, ComandoResultado ComandoResultado = null)
        {
            // The page function called here has the same name as the action and gets the
            // serialized result as its only argument. Trabalhador defaults to null but is
            // dereferenced, so callers must always pass one.
            Trabalhador.ReportProgress(0, new Tuple<string, object>(FuncaoNome, new object[] { JsonConvert.SerializeObject(ComandoResultado) }));
        }

        /// <summary>
        /// Argumentos de retorno do evento em ComandoExecutar
        /// </summary>
        public class ComandoExecutouArgs : EventArgs
        {
            /// <summary>
            /// Nome da ação.
            /// </summary>
            public string Acao { get; set; }

            /// <summary>
            /// Valor para processar.
            /// </summary>
            public object Valor { get; set; }

            /// <summary>
            /// Retornar o resultado para essa ação.
            /// </summary>
            public string AcaoRetorno { get; set; }

            /// <summary>
            /// Trabalhador.
            /// </summary>
            public BackgroundWorker Trabalhador { get; set; }
        }

        /// <summary>
        /// Contém o resultado do processamento de um comando...
        /// </summary>
        public class ComandoResultado
        {
            /// <summary>
            /// Resultado, caso haja, do processamento da AÇÃO com triguer em COMANDO EXECUTAR.
            /// </summary>
            public object Resultado { get; set; }

            /// <summary>
            /// Resultado, caso haja, de algum erro ocorrido em COMANDO EXECUTAR.
            /// </summary>
            public object Erro { get; set; }
        }
    }
}
