/*
 * Installs the running program into a target folder or, when it already runs from that folder,
 * checks a download server for a newer packaged build. Instalar resolves the target folder and the
 * source executable, then either calls trabalhar directly or runs it on a BackgroundWorker. The
 * install path copies dependencies, the executable and the config, can patch DPI settings, and
 * creates shortcuts. The update path builds the package URL and compares the server's
 * Last-Modified with the local file time. It downloads asynchronously while static fields link the
 * progress form and the event handlers, then extracts the package. When a new executable results
 * it is started, and on the update path the current application then exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using System.ServiceProcess;
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Xml.Serialization;
namespace Atualizacao
{
    public class Instalacao
    {
        /// <summary>
        /// Progress form shared between downloadVerificarBaixar and the download event handlers;
        /// the progress handler reassigns it from the event's user state.
        /// </summary>
        private static frmProgresso _progresso;
        /// <summary>
        /// Set only by cliente_DownloadFileCompleted; downloadVerificarBaixar polls it to learn
        /// that the asynchronous download ended before the time limit.
        /// </summary>
        private static bool _progressoFinalizou;
        /// <summary>
        /// Error reported by the completed event (null on success); it is rethrown after the wait
        /// so trabalhar's catch shows it.
        /// </summary>
        private static Exception _downloadErro;

        /// <summary>
        /// Instalar ou atualizar software
        /// </summary>
        /// <param name="PastaPrincipal">Pasta de destino da instalação</param>
        /// <param name="DependenciasArquivos">Arquivos de dependência relativos, ex: ICSharpCode.SharpZipLib.dll</param>
        /// <param name="ZipNomeOuUriCompleta">Ex: Autenticador.rar ou http://www.updates.example/downloads/autenticador/autenticador.rar</param>
        /// <param name="DPIAltoReconfigurar">Configurar o .exe.config para reconhecer de fato o DPI alto</param>
        /// <param name="MinutosCompensacaoDownVerificacao">Compensação de Data GMT</param>
        public static bool Instalar(string PastaPrincipal, string[] DependenciasArquivos, string ZipNomeOuUriCompleta, List<Atalho> Atalhos, ConfigMetodo ConfigAcao, bool DPIAltoReconfigurar = false, int MinutosCompensacaoDownVerificacao = 0)
        {
            string caminhoFerramenta;
            System.IO.FileInfo exeOrigemInfo;
            Form form1 = new Form();
            // A blank folder, or one without a backslash, is treated as a bare name under the
            // system drive; e.g. "Autenticador" with SYSTEMDRIVE unset gives
            // C:\Vipsoft\Autenticador. Only a null name falls back to the process name.
            if (string.IsNullOrWhiteSpace(PastaPrincipal) || !PastaPrincipal.Contains("\\"))
            {
                string systemDrive = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("SYSTEMDRIVE")) ? Environment.GetEnvironmentVariable("SYSTEMDRIVE") : "C:";
                caminhoFerramenta = systemDrive + @"\Vipsoft" + @"\" + (PastaPrincipal ?? Process.GetCurrentProcess().ProcessName);
            }
            else
                caminhoFerramenta = PastaPrincipal;
            // Only the first shortcut is consulted here; its executable, next to the running
            // program, is what gets installed and compared.
            if (Atalhos != null && Atalhos.Count > 0 && !string.IsNullOrWhiteSpace(Atalhos[0].ExeArquivoNome))					// pegar arquivo de atalho, se fornecido
                exeOrigemInfo = new FileInfo(Path.GetDirectoryName(Application.ExecutablePath) + @"\" + Atalhos[0].ExeArquivoNome); 	// parte do real
            else
                exeOrigemInfo = new FileInfo(Application.ExecutablePath); 																							// parte do real
            // The case-insensitive path comparison picks the mode. A different folder means the
            // program is installed synchronously. The same folder means it runs from the
            // installation, so updates are checked in the background and Instalar returns false at
            // once.
            bool caminhoDiferente = (caminhoFerramenta.ToLower() != exeOrigemInfo.DirectoryName.ToLower());
            if (caminhoDiferente)
                return trabalhar(DependenciasArquivos, ZipNomeOuUriCompleta, Atalhos, ConfigAcao, caminhoFerramenta, exeOrigemInfo, caminhoDiferente, null, DPIAltoReconfigurar, MinutosCompensacaoDownVerificacao);
            else
            {
                BackgroundWorker trabalhador = new BackgroundWorker();
                // The worker's result is discarded; trabalhar itself starts the new version and
                // exits the application when an update is applied.
                trabalhador.DoWork += new DoWorkEventHandler((sender, e) => { trabalhar(DependenciasArquivos, ZipNomeOuUriCompleta, Atalhos, ConfigAcao, caminhoFerramenta, exeOrigemInfo, caminhoDiferente, trabalhador, DPIAltoReconfigurar, MinutosCompensacaoDownVerificacao); });
                trabalhador.RunWorkerAsync();
                return false;
            }
        }

        /// <summary>
        /// Returns true when the install path ends (cancelled, failed, or the installed copy was
        /// started). The update path ends with false, because Instalar always passes it a worker.
        /// </summary>
        private static bool trabalhar(string[] DependenciasArquivos, string ZipNomeOuUriCompleta, List<Atalho> Atalhos, ConfigMetodo ConfigAcao, string CaminhoFerramenta, FileInfo ExeOrigemInfo, bool CaminhoDiferente, BackgroundWorker Trabalhador, bool DPIAltoReconfigurar = false, int MinutosCompensacaoDownVerificacao = 0)
        {
            string exeDestinoInfo = null;
            if (CaminhoDiferente)
            {
                // The "version" shown is the executable's last write time; no assembly version is
                // read.
                DialogResult resp = Util.MensagemExibir("O software será instalado em: \"" + CaminhoFerramenta + "\"" + Environment.NewLine + "Versão atual: v" + ExeOrigemInfo.LastWriteTime.ToString("yyyy.MM.dd.HH.mm") + Environment.NewLine + "Execução atual: " + ExeOrigemInfo.FullName, MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (resp == DialogResult.Cancel)
                    return true;
                if (!System.IO.Directory.Exists(CaminhoFerramenta))	// executavel instalado em outro lugar
                    System.IO.Directory.CreateDirectory(CaminhoFerramenta);
                exeDestinoInfo = CaminhoFerramenta + @"\" + ExeOrigemInfo.Name;
                string configExeOrigem = ExeOrigemInfo.FullName + ".config";
                string configExeDestino = CaminhoFerramenta + @"\" + ExeOrigemInfo.Name + ".config";
                try
                {
                    string[] dependenciasDoGarvetra = new string[] { "Atualizacao.dll" };
                    // Atualizacao.dll is always copied; Union also drops duplicate entries, and a
                    // null list yields just that file.
                    DependenciasArquivos = DependenciasArquivos == null ? dependenciasDoGarvetra : dependenciasDoGarvetra.Union(DependenciasArquivos).ToArray();
                    foreach (string arqParcial in DependenciasArquivos)
                    {
                        string[] arquivos;
                        string arqOrigem = ExeOrigemInfo.DirectoryName + @"\" + arqParcial;
                        // A wildcard entry is split at its last backslash into a folder and a
                        // pattern; e.g. "lib\*.dll" lists the matching files in the source lib
                        // folder only, not in its subfolders.
                        if (arqOrigem.Contains("*"))
                        {
                            int ultimaBarra = arqOrigem.LastIndexOf(@"\");
                            string dir = arqOrigem.Substring(0, ultimaBarra);
                            string nome = arqOrigem.Substring(ultimaBarra + 1);
                            arquivos = Directory.GetFiles(dir, nome);
                        }
                        else
                            arquivos = new string[] { arqOrigem };
                        foreach (var arqAnalise in arquivos)
                        {
                            // The destination mirrors the relative layout by replacing the source
                            // folder text with the target folder, so lib\x.dll lands in
                            // CaminhoFerramenta\lib\x.dll.
                            string arqDestino = arqAnalise.Replace(ExeOrigemInfo.DirectoryName, CaminhoFerramenta);
                            string arqDestDir = new System.IO.FileInfo(arqDestino).DirectoryName;
                            if (!System.IO.Directory.Exists(arqDestDir))
                                System.IO.Directory.CreateDirectory(arqDestDir);
                            Util.ArquivoCopiarDesbloquear(arqAnalise, arqDestino, true);
                        }
                    }
                    if (System.IO.File.Exists(exeDestinoInfo))	// à parte para poder ignorar caso o .exe esteja aberto
                        System.IO.File.Delete(exeDestinoInfo);
                    Util.ArquivoCopiarDesbloquear(ExeOrigemInfo.FullName, exeDestinoInfo, true);
                    // A supplied ConfigAcao fully replaces the default handling and receives the
                    // source and destination .config paths. The default copies only when no
                    // destination config exists, which keeps an installed one.
                    if (ConfigAcao != null)
                        ConfigAcao(configExeOrigem, configExeDestino);
                    else
                    {
                        if (!System.IO.File.Exists(configExeDestino))		// default / por padrão copiar
                            Util.ArquivoCopiarDesbloquear(configExeOrigem, configExeDestino, true);
                    }
                    // Runs after the config step, so it patches whatever file ended up at the
                    // destination; a file that already contains the section is left alone.
                    if (DPIAltoReconfigurar && System.IO.File.Exists(configExeDestino))
                    {
                        // parche para o .exe.config reconhecer DPI alto, depois de copiado
                        List<string> linhas = File.ReadAllLines(configExeDestino, Encoding.UTF8).ToList();
                        if (!linhas.Any(linha => linha.Contains("<System.Windows.Forms.ApplicationConfigurationSection>")))
                        {
                            // The section is inserted before the last line, which is expected to
                            // be the closing root element; the file is then deleted and rewritten
                            // as UTF-8.
                            linhas.Insert(linhas.Count - 1, "\r\n" + @"  <System.Windows.Forms.ApplicationConfigurationSection>
    <add key=""DpiAwareness"" value=""PerMonitorV2""/>
  </System.Windows.Forms.ApplicationConfigurationSection>");
                            File.Delete(configExeDestino);
                            File.WriteAllLines(configExeDestino, linhas, Encoding.UTF8);
                        }
                    }
                    var exeInfo = new FileInfo(exeDestinoInfo);
                    // One ShellLink instance is reused; each shortcut overwrites its properties
                    // before saving.
                    ShellLink link = new ShellLink();
                    string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    string StartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
                    foreach (var atalho in Atalhos ?? new List<Atalho>())
                    {
                        // Each shortcut targets its own executable in the installed folder, or the
                        // installed main executable when none is named.
                        link.Path = !string.IsNullOrWhiteSpace(atalho.ExeArquivoNome) ? exeInfo.DirectoryName + @"\" + atalho.ExeArquivoNome : exeInfo.FullName;
                        link.WorkingDirectory = exeInfo.DirectoryName;
                        link.Description = atalho.Nome ?? Application.ProductName;
                        link.Arguments = atalho.Argumentos;
                        // The description doubles as the .lnk file name, both on the desktop and
                        // in the Start Menu folder, which defaults to the product name.
                        link.Save(Desktop + @"\" + link.Description + ".lnk");
                        string startMenuPasta = StartMenu + @"\" + (atalho.MenuIniciarPastaNome ?? Application.ProductName);
                        if (!Directory.Exists(startMenuPasta))
                            Directory.CreateDirectory(startMenuPasta);
                        link.Save(startMenuPasta + @"\" + link.Description + ".lnk");
                    }
                }
                catch (Exception exc)
                {
                    // Any copy, config or shortcut failure aborts with a message; files already
                    // copied stay in place.
                    Util.ErroExibir("Ocorreu um erro na cópia dos arquivos, é provavel que algum arquivo de destino esteja sendo usado no momento ou haja restrições de segurança definidas nos arquivos, pastas ou no sistema operacional! A instalação será abortada.", exc);
                    return true;
                }
            }
            else
            {
                string link = null;
                try
                {
                    // A value containing a slash is taken as a full URL. A bare file name is
                    // appended to the server base plus a folder named after the install folder, or
                    // after the executable when that folder name has a space, all lowercased. E.g.
                    // C:\Vipsoft\Autenticador with Autenticador.rar gives
                    // base/autenticador/autenticador.rar.
                    if (ZipNomeOuUriCompleta.Contains("/"))
                        link = ZipNomeOuUriCompleta;
                    else
                    {
                        string tipoDir = new DirectoryInfo(CaminhoFerramenta).Name.ToLower();
                        if (tipoDir.Contains(" "))
                            tipoDir = Path.GetFileNameWithoutExtension(ExeOrigemInfo.Name).ToLower();
                        link = GarvetraUrlBaseObter() + "/" + tipoDir + @"/" + ZipNomeOuUriCompleta.ToLower();
                    }
                    exeDestinoInfo = downloadVerificarBaixar(CaminhoFerramenta, ExeOrigemInfo, link, MinutosCompensacaoDownVerificacao);
                }
                catch (Exception exc)
                {
                    // Errors here, including a failed download rethrown from
                    // downloadVerificarBaixar, are shown and the run continues with false.
                    Util.ErroExibir("Não foi possível verificar ou baixar a atualização do software: \"" + link + "\"", exc);
                    return false;
                }
            }
            // Set on install, or when an update was downloaded and extracted; null when the user
            // declined, nothing newer exists, or the wait timed out.
            if (!string.IsNullOrWhiteSpace(exeDestinoInfo))
            {
                Process.Start(exeDestinoInfo);
                // On the install path the caller gets true after the installed copy starts; on the
                // update path the running instance exits instead.
                if (Trabalhador == null)
                    return true;
                Application.Exit();
            }
            return false;
        }

        /// <summary>
        /// Reads a ';'-separated settings text and takes the part after the approta: prefix,
        /// lowercased, plus /downloads; e.g. "x; Approta: ABC ;y" gives "abc/downloads". The last
        /// matching part wins; with none, the base stays null.
        /// </summary>
        private static string GarvetraUrlBaseObter()
        {
            string conteudo = new WebClient().DownloadString("https://www.updates.example/conteudo?assunto=conexaoremotarota");
            string[] partes = conteudo.Split(';');
            string prefixo = "approta:";
            string urlBase = null;
            foreach (string parte in partes)
            {
                if (parte.Trim().ToLower().StartsWith(prefixo))
                    urlBase = parte.Trim().ToLower().Split(new string[] { prefixo }, StringSplitOptions.None)[1].Trim() + "/downloads";
            }
            // On the internal network, the known public host names in the base are swapped for a
            // local address.
            if (Util.GarvetraRedeEsta())
            {
                urlBase = urlBase.Replace("ddns.updates.example", "192.168.9.240");
                urlBase = urlBase.Replace("203.0.113.10", "192.168.9.240");
            }
            return urlBase;
        }

        /// <summary>
        /// Returns the extracted executable's path, or null when nothing is newer, the user
        /// declines, or the wait times out; download errors are thrown.
        /// </summary>
        private static string downloadVerificarBaixar(string CaminhoFerramenta, FileInfo ExeInfo, string link, int MinutosCompensacaoDownVerificacao = 0)
        {
            if (string.IsNullOrWhiteSpace(link))
                throw new Exception("Não foi possível determinar a URL de download do software.");
            // The package file name is the URL's last segment and is reused as the local download
            // name.
            string[] urlDecompor = link.Split(new string[] { "/" }, StringSplitOptions.None);
            string arqNome = urlDecompor[urlDecompor.Length - 1];
            WebClient cliente = new WebClient();
            // Opening and closing a read stream fills ResponseHeaders for the freshness check
            // without saving the body.
            cliente.OpenRead(link).Close();
            string DateHeader = cliente.ResponseHeaders["Date"];
            string LastModifiedHeader = cliente.ResponseHeaders["Last-Modified"];
            // A missing or unparsable header leaves DateTime.MinValue, which never exceeds the
            // local time, so no update is offered.
            DateTime.TryParse(DateHeader, out DateTime XFileDate);
            DateTime.TryParse(LastModifiedHeader, out DateTime XFileModified);
            // This gives one minute of tolerance. E.g. a server time of 10:30 becomes 10:29, and a
            // local file written at 10:00 with 0 compensation is older, so an update is offered.
            // With 60 minutes of compensation the local time becomes 11:00 and the update is
            // suppressed.
            if (XFileModified != DateTime.MinValue)
                XFileModified = XFileModified.AddMinutes(-1);
            if (XFileModified > ExeInfo.LastWriteTime.AddMinutes(MinutosCompensacaoDownVerificacao))
            {
                // The tolerance minute is added back for display.
                DialogResult resp = Util.MensagemExibir("Há uma nova versão do software disponível, deseja baixá-la automaticamente?" + Environment.NewLine +
                    "Versão atual: v" + ExeInfo.LastWriteTime.ToString("yyyy.MM.dd.HH.mm") + Environment.NewLine +
                    "Versão nova: v" + XFileModified.AddMinutes(1).ToString("yyyy.MM.dd.HH:mm") + Environment.NewLine +
                    "Execução atual: " + ExeInfo.FullName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (resp == DialogResult.No)
                    return null;
                // The Download folder is emptied on every update, so files from an earlier package
                // don't remain.
                string ArqDir = CaminhoFerramenta + @"\Download";
                if (Directory.Exists(ArqDir))
                    Directory.Delete(ArqDir, true);
                Directory.CreateDirectory(ArqDir);
                string ZipLocal = ArqDir + @"\" + arqNome;
                cliente.DownloadProgressChanged += new DownloadProgressChangedEventHandler(cliente_DownloadProgressChanged);
                cliente.DownloadFileCompleted += new AsyncCompletedEventHandler(cliente_DownloadFileCompleted);
                _progresso = new frmProgresso();
                _progresso.Tag = ZipLocal;
                _progresso.Show();
                // The progress form is passed as user state so the progress handler can retrieve
                // it.
                cliente.DownloadFileAsync(new Uri(link), ZipLocal, _progresso);		// começar o download
                int minutosTimeout = 10;
                // Checks the flag every 0.1 and pumps UI messages with DoEvents in between, which
                // lets the form repaint and the WebClient events run. The limit of 60 ×
                // minutosTimeout is what the message reports as minutes.
                Util.TempoLimiteAguardar(60 * minutosTimeout, () => !_progressoFinalizou,
                    () => Application.DoEvents(), 0.1f);
                if (!_progressoFinalizou)	// timeout
                {
                    cliente.CancelAsync();
                    _progresso.Close();
                    Util.MensagemExibir("O tempo limite de " + minutosTimeout.ToString() + " minutos para o download foi atingido! O download foi abortado.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                _progresso.Close();
                // Checked only after the wait; the exception reaches trabalhar's catch.
                if (_downloadErro != null)	// download interrompido ou recusado pelo servidor
                    throw _downloadErro;
                // The package is expected to hold, at its root, an executable with the same name
                // as the current one; its path is returned after extraction into the Download
                // folder.
                string Exe = ArqDir + @"\" + ExeInfo.Name;
                Util.Descompactar(ZipLocal, ArqDir);
                return Exe;
            }
            else
                return null;
        }

		/// <summary>
		/// Runs when the async download ends, whether it succeeded, failed or was cancelled; the
		/// error is stored before the flag so the waiting loop sees both.
		/// </summary>
		private static void cliente_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _downloadErro = e.Error;
            _progressoFinalizou = true;
        }

        /// <summary>
        /// Shows progress as a 0–100 percentage and the received and total sizes in MB; e.g.
        /// 5,242,880 of 10,485,760 bytes shows 5.00/10.00 MB, formatted for the current culture.
        /// </summary>
        private static void cliente_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            _progresso = (frmProgresso)e.UserState;
            _progresso.Progresso.Minimum = 0;
            _progresso.Progresso.Maximum = 100;
            _progresso.Progresso.Value = e.ProgressPercentage;
            string ZipLocal = (string)_progresso.Tag;
            _progresso.Mensagem.Text = ZipLocal + " (" + (e.BytesReceived / 1024d / 1024d).ToString("N") + "/" + (e.TotalBytesToReceive / 1024d / 1024d).ToString("N") + " MB)";
        }

        /// <summary>
        /// Called instead of the default config copy, with the source and destination .config
        /// paths.
        /// </summary>
        public delegate void ConfigMetodo(string ConfigOrigem, string ConfigDestino);
        /// <summary>
        /// Describes one shortcut; the first entry's ExeArquivoNome also selects which executable
        /// Instalar installs and compares.
        /// </summary>
        public class Atalho
        {
            public string ExeArquivoNome { get; set; }
            public string Argumentos { get; set; }
            public string Nome { get; set; }
            public string MenuIniciarPastaNome { get; set; }
        }
    }
}
