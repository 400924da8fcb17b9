// Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1 (port 1433 unless given) that speaks what
// Mono's SqlClient sends (PRELOGIN without encryption, LOGIN7 with any SQL login, SQL batches, RPC
// sp_executesql, begin/commit/rollback of a local transaction) and hands the statements to SQLite,
// one database file per database name.
// Usage: dotnet SqlServidor.dll [port] [folder of the database files]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServidor
{
    /// <summary>
    /// Binds only the loopback address, whereas a SQL Server instance listens on whichever
    /// addresses it is configured for.
    /// </summary>
    public static class Programa
    {
        public static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string pasta = Path.GetFullPath(args.Length > 1 ? args[1] : "bancos");
            Directory.CreateDirectory(pasta);
            var ouvinte = new TcpListener(IPAddress.Loopback, porta);
            ouvinte.Start();
            Console.WriteLine($"SQL Server (substituto) em 127.0.0.1:{porta}, bancos em {pasta}");
            while (true)
            {
                TcpClient cliente = ouvinte.AcceptTcpClient();
                new Thread(() => new Sessao(cliente, pasta).Atender()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: TDS packets in, token streams out.</summary>
    public class Sessao
    {
        private const byte Resposta = 0x04;
        private readonly TcpClient _cliente;
        private readonly Stream _fluxo;
        private readonly Executor _executor;

        public Sessao(TcpClient Cliente, string Pasta)
        {
            _cliente = Cliente;
            _fluxo = Cliente.GetStream();
            _executor = new Executor(Pasta);
        }

        public void Atender()
        {
            try
            {
                while (MensagemLer(out byte tipo, out byte situacao, out byte[] dados))
                {
                    var saida = new Tokens();
                    if ((situacao & 0x18) != 0)     // RESETCONNECTION: back to the login's database, open transaction rolled back
                    {
                        _executor.TransacaoEncerrar(false);
                        _executor.BancoUsar(_executor.BancoLogin, null);
                    }
                    switch (tipo)
                    {
                        case 0x12: Enviar(PreLoginResposta()); continue;
                        case 0x10: Login(dados, saida); break;
                        case 0x01: _executor.Lote(Encoding.Unicode.GetString(dados.AsSpan(CabecalhosPular(dados))), new Variaveis(), saida); saida.Fechar(); break;
                        case 0x03: Rpc(dados, saida); saida.Fechar(); break;
                        // An attention gets its acknowledging DONE (status 0x20) at once. SQL
                        // Server would also cancel the running request, but here each request has
                        // already finished before the next packet is read.
                        case 0x06: saida.Done(0xFD, 0x20, 0); break;
                        case 0x0E: Transacao(dados, saida); break;
                        default: saida.Erro(50000, "Pedido TDS não suportado: " + tipo); saida.Done(0xFD, 0x02, 0); break;
                    }
                    Enviar(saida.Bytes());
                }
            }
            catch (IOException) { }
            finally
            {
                _executor.Dispose();
                _cliente.Close();
            }
        }

        private bool MensagemLer(out byte Tipo, out byte Situacao, out byte[] Dados)
        {
            var mensagem = new MemoryStream();
            Tipo = Situacao = 0;
            byte[] cabecalho = new byte[8];
            do
            {
                if (!Ler(cabecalho))
                {
                    Dados = null;
                    return false;
                }
                Tipo = cabecalho[0];
                Situacao |= cabecalho[1];
                byte[] parte = new byte[(cabecalho[2] << 8 | cabecalho[3]) - 8];
                if (!Ler(parte))
                    throw new IOException("conexão encerrada no meio de um pacote");
                mensagem.Write(parte, 0, parte.Length);
            } while ((cabecalho[1] & 0x01) == 0);
            Dados = mensagem.ToArray();
            return true;
        }

        private bool Ler(byte[] Buffer)
        {
            for (int lidos = 0, n; lidos < Buffer.Length; lidos += n)
                if ((n = _fluxo.Read(Buffer, lidos, Buffer.Length - lidos)) == 0)
                    return false;
            return true;
        }

        private void Enviar(byte[] Dados)
        {
            // Replies are always cut into packets of 4096 bytes, ignoring the packet size the
            // client asks for in LOGIN7, which SQL Server honours.
            const int maximo = 4096 - 8;
            byte numero = 1;
            for (int inicio = 0; ; inicio += maximo)
            {
                int tamanho = Math.Min(maximo, Dados.Length - inicio);
                bool ultimo = inicio + tamanho >= Dados.Length;
                byte[] pacote = new byte[tamanho + 8];
                pacote[0] = Resposta;
                pacote[1] = (byte)(ultimo ? 1 : 0);
                pacote[2] = (byte)((tamanho + 8) >> 8);
                pacote[3] = (byte)(tamanho + 8);
                pacote[6] = numero++;
                Buffer.BlockCopy(Dados, inicio, pacote, 8, tamanho);
                _fluxo.Write(pacote, 0, pacote.Length);
                if (ultimo)
                    break;
            }
        }

        private static byte[] PreLoginResposta()
        {
            // VERSION 15.0.2000, ENCRYPTION = not supported, INSTOPT = 0, MARS = off
            byte[][] opcoes = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] fichas = { 0, 1, 2, 4 };
            var r = new MemoryStream();
            int deslocamento = opcoes.Length * 5 + 1;
            for (int i = 0; i < opcoes.Length; i++)
            {
                r.Write(new[] { fichas[i], (byte)(deslocamento >> 8), (byte)deslocamento, (byte)0, (byte)opcoes[i].Length });
                deslocamento += opcoes[i].Length;
            }
            r.WriteByte(0xFF);
            foreach (byte[] o in opcoes)
                r.Write(o);
            return r.ToArray();
        }

        private void Login(byte[] d, Tokens Saida)
        {
            int inicio = BitConverter.ToUInt16(d, 68), tamanho = BitConverter.ToUInt16(d, 70);
            // An empty database field always selects master here, while SQL Server falls back to
            // the login's default database.
            string banco = tamanho > 0 ? Encoding.Unicode.GetString(d, inicio, tamanho * 2) : "master";
            _executor.BancoLogin = banco;
            _executor.BancoUsar(banco, Saida);
            Saida.Ambiente(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[0]);   // SQL_Latin1_General_CP1_CI_AS
            Saida.LoginAck();
            Saida.Done(0xFD, 0, 0);
        }

        private static int CabecalhosPular(byte[] Dados)
        {
            return (int)BitConverter.ToUInt32(Dados, 0);      // ALL_HEADERS: its total length comes first
        }

        /// <summary>Transaction manager request: begin (5), commit (7) or rollback (8) of a local transaction.</summary>
        private void Transacao(byte[] d, Tokens Saida)
        {
            ushort pedido = BitConverter.ToUInt16(d, CabecalhosPular(d));
            byte[] descritor = BitConverter.GetBytes(_executor.TransacaoNumero);
            if (pedido == 5)
            {
                _executor.TransacaoIniciar();
                Saida.Ambiente(8, BitConverter.GetBytes(_executor.TransacaoNumero), new byte[0]);
            }
            else if (pedido == 7 || pedido == 8)
            {
                _executor.TransacaoEncerrar(pedido == 7);
                Saida.Ambiente((byte)(pedido == 7 ? 9 : 10), new byte[0], descritor);
            }
            else
                Saida.Erro(50000, "Pedido de transação não suportado: " + pedido);
            Saida.Done(0xFD, (ushort)(Saida.Falhou ? 0x02 : 0), 0);
        }

        private void Rpc(byte[] d, Tokens Saida)
        {
            Saida.EmProcedimento = true;
            var leitor = new Leitor(d, CabecalhosPular(d));
            ushort nome = leitor.U16();
            bool executeSql = nome == 0xFFFF ? leitor.U16() == 10 : string.Equals(leitor.Texto(nome), "sp_executesql", StringComparison.OrdinalIgnoreCase);
            leitor.U16();   // option flags
            var valores = new List<KeyValuePair<string, object>>();
            while (!leitor.Fim)
            {
                string parametro = leitor.Texto(leitor.Byte());
                leitor.Byte();  // status
                valores.Add(new KeyValuePair<string, object>(parametro, leitor.Valor()));
            }
            if (!executeSql || valores.Count == 0)
            {
                // Any procedure other than sp_executesql is refused with this error, where SQL
                // Server would run it.
                Saida.Erro(50000, "Somente sp_executesql é suportado por RPC.");
                return;
            }
            var variaveis = new Variaveis();
            // The declaration string in the second parameter is skipped and the remaining values
            // are bound by name without type checks, while SQL Server validates them against that
            // declaration.
            for (int i = 2; i < valores.Count; i++)
                variaveis[valores[i].Key] = valores[i].Value;
            _executor.Lote(valores[0].Value.ToString(), variaveis, Saida);
        }
    }

    /// <summary>Reads the typed values of an RPC request.</summary>
    public class Leitor
    {
        private readonly byte[] _d;
        private int _p;

        public Leitor(byte[] Dados, int Posicao)
        {
            _d = Dados;
            _p = Posicao;
        }

        public bool Fim => _p >= _d.Length;
        public byte Byte() => _d[_p++];
        public ushort U16() { _p += 2; return BitConverter.ToUInt16(_d, _p - 2); }
        public string Texto(int Caracteres) { _p += Caracteres * 2; return Encoding.Unicode.GetString(_d, _p - Caracteres * 2, Caracteres * 2); }

        private byte[] Bytes(int Tamanho)
        {
            _p += Tamanho;
            return _d.AsSpan(_p - Tamanho, Tamanho).ToArray();
        }

        /// <summary>Partially length-prefixed (max) value: total length, then chunks up to a zero one.</summary>
        private byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(_d, _p);
            _p += 8;
            if (total == ulong.MaxValue)
                return null;
            var r = new MemoryStream();
            for (int parte; (parte = (int)BitConverter.ToUInt32(_d, (_p += 4) - 4)) > 0;)
                r.Write(Bytes(parte));
            return r.ToArray();
        }

        public object Valor()
        {
            byte tipo = Byte();
            switch (tipo)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    ushort maximo = U16();
                    if (tipo != 0xA5 && tipo != 0xAD)
                        _p += 5;                        // collation
                    byte[] b;
                    if (maximo == 0xFFFF)
                        b = Plp();
                    else
                    {
                        ushort tamanho = U16();
                        b = tamanho == 0xFFFF ? null : Bytes(tamanho);
                    }
                    if (b == null) return DBNull.Value;
                    if (tipo == 0xA5 || tipo == 0xAD) return b;
                    return tipo == 0xE7 || tipo == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                    Byte();                             // maximum length
                    byte[] v = Bytes(Byte());
                    if (v.Length == 0) return DBNull.Value;
                    if (tipo == 0x6D) return v.Length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
                    // A datetime argument reaches the statement as text with millisecond
                    // precision, not as a datetime value as in SQL Server.
                    if (tipo == 0x6F)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(BitConverter.ToUInt32(v, 4) * 10 / 3d).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    return v.Length == 1 ? v[0] : v.Length == 2 ? BitConverter.ToInt16(v) : v.Length == 4 ? BitConverter.ToInt32(v) : BitConverter.ToInt64(v);
                default:
                    throw new NotSupportedException("Tipo de parâmetro TDS não suportado: 0x" + tipo.ToString("X2"));
            }
        }
    }

    /// <summary>Writes the token stream of a response.</summary>
    public class Tokens
    {
        private readonly MemoryStream _m = new MemoryStream();
        private readonly BinaryWriter _w;
        public bool EmProcedimento;
        public bool Falhou;

        public Tokens() { _w = new BinaryWriter(_m, Encoding.Unicode); }

        private void BTexto(string Texto) { _w.Write((byte)Texto.Length); _w.Write(Encoding.Unicode.GetBytes(Texto)); }
        private void USTexto(string Texto) { _w.Write((ushort)Texto.Length); _w.Write(Encoding.Unicode.GetBytes(Texto)); }

        public void Ambiente(byte Tipo, byte[] Novo, byte[] Antigo)
        {
            _w.Write((byte)0xE3);
            _w.Write((ushort)(3 + Novo.Length + Antigo.Length));
            _w.Write(Tipo);
            _w.Write((byte)Novo.Length); _w.Write(Novo);
            _w.Write((byte)Antigo.Length); _w.Write(Antigo);
        }

        public void BancoAlterado(string Novo, string Antigo)
        {
            _w.Write((byte)0xE3);
            _w.Write((ushort)(3 + 2 * (Novo.Length + Antigo.Length)));
            _w.Write((byte)1);
            BTexto(Novo);
            BTexto(Antigo);
        }

        public void LoginAck()
        {
            const string programa = "SqlServidor";
            _w.Write((byte)0xAD);
            _w.Write((ushort)(1 + 4 + 1 + programa.Length * 2 + 4));
            _w.Write((byte)1);
            _w.Write(new byte[] { 0x74, 0, 0, 0x04 });      // TDS 7.4
            BTexto(programa);
            _w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        }

        public void Erro(int Numero, string Mensagem)
        {
            Falhou = true;
            _w.Write((byte)0xAA);
            _w.Write((ushort)(4 + 1 + 1 + 2 + Mensagem.Length * 2 + 1 + 2 * "SqlServidor".Length + 1 + 4));
            _w.Write(Numero);
            // Every error goes out with state 1, class 16 and, last, line number 1, while SQL
            // Server sends the real state, severity and line.
            _w.Write((byte)1);
            _w.Write((byte)16);
            USTexto(Mensagem);
            BTexto("SqlServidor");
            BTexto("");
            _w.Write(1);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF).</summary>
        public void Done(byte Ficha, ushort Situacao, long Linhas)
        {
            _w.Write(Ficha);
            _w.Write(Situacao);
            _w.Write((ushort)0xC1);
            _w.Write(Linhas);
        }

        /// <summary>The DONE of one statement: more follows, with its row count when it has one.</summary>
        public void Instrucao(long? Linhas)
        {
            Done(EmProcedimento ? (byte)0xFF : (byte)0xFD, (ushort)(0x01 | (Linhas.HasValue ? 0x10 : 0)), Linhas ?? 0);
        }

        /// <summary>A result set: nvarchar(max), bigint, float or varbinary(max) columns, picked from the values.</summary>
        public void Resultado(string[] Colunas, List<object[]> Linhas)
        {
            byte[] tipos = new byte[Colunas.Length];
            for (int c = 0; c < Colunas.Length; c++)
            {
                object exemplo = Linhas.Find(l => !(l[c] is DBNull))?[c];
                // Column types come from the first non-null value in each column, and a column
                // that is null in every row is sent as nvarchar(max). SQL Server instead sends
                // each column's declared type.
                tipos[c] = exemplo is long ? (byte)0x26 : exemplo is double ? (byte)0x6D : exemplo is byte[] ? (byte)0xA5 : (byte)0xE7;
            }
            _w.Write((byte)0x81);
            _w.Write((ushort)Colunas.Length);
            for (int c = 0; c < Colunas.Length; c++)
            {
                _w.Write(0);                    // user type
                _w.Write((ushort)0x0001);       // nullable
                _w.Write(tipos[c]);
                if (tipos[c] == 0x26 || tipos[c] == 0x6D)
                    _w.Write((byte)8);
                else
                {
                    _w.Write((ushort)0xFFFF);
                    if (tipos[c] == 0xE7)
                        _w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                BTexto(Colunas[c]);
            }
            foreach (object[] linha in Linhas)
            {
                _w.Write((byte)0xD1);
                for (int c = 0; c < Colunas.Length; c++)
                {
                    object v = linha[c];
                    if (tipos[c] == 0x26 || tipos[c] == 0x6D)
                    {
                        if (v is DBNull) { _w.Write((byte)0); continue; }
                        _w.Write((byte)8);
                        if (tipos[c] == 0x26) _w.Write(Convert.ToInt64(v)); else _w.Write(Convert.ToDouble(v));
                        continue;
                    }
                    if (v is DBNull) { _w.Write(ulong.MaxValue); continue; }
                    byte[] b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    _w.Write((ulong)b.Length);
                    if (b.Length > 0) { _w.Write(b.Length); _w.Write(b); }
                    _w.Write(0);
                }
            }
        }

        /// <summary>The final DONE of a batch, or RETURNSTATUS and DONEPROC of an RPC.</summary>
        public void Fechar()
        {
            if (EmProcedimento)
            {
                _w.Write((byte)0x79);
                _w.Write(0);
            }
            Done(EmProcedimento ? (byte)0xFE : (byte)0xFD, (ushort)(Falhou ? 0x02 : 0), 0);
        }

        public byte[] Bytes() => _m.ToArray();
    }
}
