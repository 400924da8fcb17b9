using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Atualizacao
{
    /// <summary>
    /// Funções de apoio: mensagens, arquivos, rede e identificação da máquina
    /// </summary>
    public static class Util
    {
        public static DialogResult MensagemExibir(string Texto, MessageBoxButtons Botoes, MessageBoxIcon Icone)
        {
            return MessageBox.Show(Texto, Application.ProductName, Botoes, Icone);
        }

        public static void ErroExibir(string Texto, Exception Erro)
        {
            MessageBox.Show(ErroDescricaoObter(Texto, Erro), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Texto seguido da mensagem do erro e das mensagens dos erros internos, uma por linha.
        /// </summary>
        public static string ErroDescricaoObter(string Texto, Exception Erro)
        {
            StringBuilder descricao = new StringBuilder(Texto);
            for (Exception e = Erro; e != null; e = e.InnerException)
            {
                if (descricao.Length > 0)
                    descricao.AppendLine();
                descricao.Append(e.Message);
            }
            return descricao.ToString();
        }

        /// <summary>
        /// Copia o arquivo e remove a marca de arquivo baixado da internet (fluxo Zone.Identifier).
        /// </summary>
        public static void ArquivoCopiarDesbloquear(string Origem, string Destino, bool Sobrescrever)
        {
            File.Copy(Origem, Destino, Sobrescrever);
            DeleteFileA(Destino + ":Zone.Identifier");
        }

        /// <summary>
        /// Indica se esta máquina está na rede do servidor da Garvetra (192.168.9.x), pelos seus próprios endereços.
        /// </summary>
        public static bool GarvetraRedeEsta()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(e => e.Address.AddressFamily == AddressFamily.InterNetwork && e.Address.ToString().StartsWith("192.168.9."));
        }

        /// <summary>
        /// Executa a ação a cada intervalo enquanto a condição for verdadeira, até o tempo limite.
        /// </summary>
        public static void TempoLimiteAguardar(int Segundos, Func<bool> Condicao, Action Acao, float IntervaloSegundos)
        {
            Stopwatch cronometro = Stopwatch.StartNew();
            while (Condicao() && cronometro.Elapsed.TotalSeconds < Segundos)
            {
                Acao?.Invoke();
                Thread.Sleep(TimeSpan.FromSeconds(IntervaloSegundos));
            }
        }

        public static void Descompactar(string ZipArquivo, string Pasta)
        {
            using (ZipArchive zip = ZipFile.OpenRead(ZipArquivo))
                foreach (ZipArchiveEntry entrada in zip.Entries)
                {
                    string destino = Path.Combine(Pasta, entrada.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    if (entrada.Name.Length > 0)
                        entrada.ExtractToFile(destino, true);
                }
        }

        public static string SHA1HashObter(string Texto)
        {
            using (SHA1 sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(Texto)).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Número de série do volume do sistema, em hexadecimal.
        /// </summary>
        public static string VolumeSerialNumberObter()
        {
            string raiz = (Environment.GetEnvironmentVariable("SYSTEMDRIVE") ?? "C:") + @"\";
            if (!GetVolumeInformationA(raiz, null, 0, out uint serial, out uint componenteMaximo, out uint sistemaFlags, null, 0))
                throw new Exception("Não foi possível obter o número de série do volume " + raiz);
            return serial.ToString("X8");
        }

        /// <summary>
        /// Endereço MAC da primeira interface de rede que tenha um.
        /// </summary>
        public static string EnderecoMac1Obter()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(mac => mac.Trim('0').Length > 0) ?? "";
        }

        /// <summary>
        /// Define a emulação do navegador (FEATURE_BROWSER_EMULATION) para este programa; 0 é a versão mais alta (11).
        /// </summary>
        public static void IEVersaoMaiorDefinir(int Versao)
        {
            using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                chave.SetValue(Path.GetFileName(Application.ExecutablePath), (Versao == 0 ? 11 : Versao) * 1000 + 1, RegistryValueKind.DWord);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool DeleteFileA(string Arquivo);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool GetVolumeInformationA(string Raiz, StringBuilder VolumeNome, int VolumeNomeTamanho, out uint Serial,
            out uint ComponenteMaximo, out uint SistemaFlags, StringBuilder SistemaNome, int SistemaNomeTamanho);
    }
}
