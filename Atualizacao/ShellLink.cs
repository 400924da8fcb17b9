using System;
using System.IO;
using System.Text;

namespace Atualizacao
{
    /// <summary>
    /// Atalho do Windows (.lnk), gravado no formato de arquivo Shell Link: caminho local do programa,
    /// pasta de trabalho, descrição e argumentos.
    /// </summary>
    public class ShellLink
    {
        private const uint TemLinkInfo = 0x02, TemNome = 0x04, TemPastaTrabalho = 0x10, TemArgumentos = 0x20, EUnicode = 0x80;
        private static readonly byte[] LinkCLSID = new Guid("00021401-0000-0000-C000-000000000046").ToByteArray();

        public string Path { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string Arguments { get; set; }

        public void Save(string Arquivo)
        {
            uint flags = TemLinkInfo | EUnicode;
            if (!string.IsNullOrEmpty(Description)) flags |= TemNome;
            if (!string.IsNullOrEmpty(WorkingDirectory)) flags |= TemPastaTrabalho;
            if (!string.IsNullOrEmpty(Arguments)) flags |= TemArgumentos;
            using (BinaryWriter w = new BinaryWriter(File.Create(Arquivo)))
            {
                // ShellLinkHeader
                w.Write(0x4C);
                w.Write(LinkCLSID);
                w.Write(flags);
                w.Write(0);                 // atributos do arquivo
                w.Write(new byte[24]);      // datas de criação, acesso e gravação
                w.Write(0);                 // tamanho do arquivo
                w.Write(0);                 // índice do ícone
                w.Write(1);                 // SW_SHOWNORMAL
                w.Write(new byte[12]);      // tecla de atalho e reservados
                // LinkInfo: VolumeID de um disco fixo e o caminho local
                byte[] caminho = Encoding.Default.GetBytes(Path + "\0");
                const int cabecalho = 0x1C, volumeId = 17;
                w.Write(cabecalho + volumeId + caminho.Length + 1);
                w.Write(cabecalho);
                w.Write(1);                 // VolumeIDAndLocalBasePath
                w.Write(cabecalho);
                w.Write(cabecalho + volumeId);
                w.Write(0);
                w.Write(cabecalho + volumeId + caminho.Length);
                w.Write(volumeId);
                w.Write(3);                 // DRIVE_FIXED
                w.Write(0);
                w.Write(0x10);
                w.Write((byte)0);           // rótulo vazio
                w.Write(caminho);
                w.Write((byte)0);           // sufixo comum vazio
                // StringData, na ordem do formato
                foreach (string texto in new[] { Description, WorkingDirectory, Arguments })
                    if (!string.IsNullOrEmpty(texto))
                    {
                        w.Write((ushort)texto.Length);
                        w.Write(Encoding.Unicode.GetBytes(texto));
                    }
                w.Write(0);                 // TerminalBlock
            }
        }
    }
}
