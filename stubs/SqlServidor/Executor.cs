// Part of the SQL Server stand-in (see Tds.cs): runs the T-SQL that the project sends on SQLite.
// Only what the project's code and schema use: several statements in one batch without semicolons,
// exec/execute of a stored procedure (named or positional arguments) or of a string, create procedure
// (kept in a table and run with its parameters), if <condition> <statement>, object_id('name'),
// getdate(), select top (n), use [name]. Everything else goes to SQLite as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServidor
{
    public class Variaveis : Dictionary<string, object>
    {
        public Variaveis() : base(StringComparer.OrdinalIgnoreCase) { }
    }

    /// <summary>An error that reaches the client as an ERROR token with its SQL Server number.</summary>
    public class SqlErro : Exception
    {
        public int Numero { get; }
        public SqlErro(int Numero, string Mensagem) : base(Mensagem) { this.Numero = Numero; }
    }

    /// <summary>A token of T-SQL: p word, v @variable, s string, n number, i [identifier], o symbol.</summary>
    public class Ficha
    {
        public char Tipo;
        public string Texto;
        public int Inicio, Fim;
        public string Minusculo => Texto.ToLowerInvariant();
    }

    public class Instrucao
    {
        public List<Ficha> Fichas;
        public Instrucao Corpo;         // of an if: the statement it guards
        public string Fonte;
    }

    /// <summary>Splits a batch into statements.</summary>
    public class Analisador
    {
        private static readonly HashSet<string> Inicios = new HashSet<string> { "select", "insert", "update", "delete", "create", "drop", "alter", "exec", "execute", "use", "if" };
        private readonly string _fonte;
        private readonly List<Ficha> _f;
        private int _i;

        public Analisador(string Fonte)
        {
            _fonte = Fonte;
            _f = Fichas(Fonte);
        }

        public static List<Ficha> Fichas(string s)
        {
            var r = new List<Ficha>();
            for (int i = 0; i < s.Length;)
            {
                char c = s[i], proximo = i + 1 < s.Length ? s[i + 1] : '\0';
                int inicio = i;
                char tipo;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && proximo == '-') { i = s.IndexOf('\n', i) is int n && n >= 0 ? n : s.Length; continue; }
                if (c == '/' && proximo == '*') { i = s.IndexOf("*/", i + 2) is int n && n >= 0 ? n + 2 : s.Length; continue; }
                if (c == '\'' || (c == 'N' || c == 'n') && proximo == '\'')
                {
                    i += c == '\'' ? 1 : 2;
                    while (i < s.Length && !(s[i] == '\'' && (i + 1 >= s.Length || s[i + 1] != '\'')))
                        i += s[i] == '\'' ? 2 : 1;
                    i++;
                    tipo = 's';
                }
                else if (c == '[' || c == '"')
                {
                    char fecha = c == '[' ? ']' : '"';
                    i++;
                    while (i < s.Length && !(s[i] == fecha && (i + 1 >= s.Length || s[i + 1] != fecha)))
                        i += s[i] == fecha ? 2 : 1;
                    i++;
                    tipo = 'i';
                }
                else if (c == '@' || c == '_' || c == '#' || char.IsLetter(c))
                {
                    for (i++; i < s.Length && (char.IsLetterOrDigit(s[i]) || "_@#$".IndexOf(s[i]) >= 0); i++) { }
                    tipo = c == '@' ? 'v' : 'p';
                }
                else if (char.IsDigit(c))
                {
                    for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++) { }
                    tipo = 'n';
                }
                else
                {
                    i += "<>!".IndexOf(c) >= 0 && "=<>".IndexOf(proximo) >= 0 ? 2 : 1;
                    tipo = 'o';
                }
                r.Add(new Ficha { Tipo = tipo, Texto = s.Substring(inicio, Math.Min(i, s.Length) - inicio), Inicio = inicio, Fim = Math.Min(i, s.Length) });
            }
            return r;
        }

        public List<Instrucao> Todas()
        {
            var r = new List<Instrucao>();
            while (PontoVirgulaPular())
                r.Add(Proxima());
            return r;
        }

        private bool PontoVirgulaPular()
        {
            while (_i < _f.Count && _f[_i].Texto == ";")
                _i++;
            return _i < _f.Count;
        }

        private Instrucao Proxima()
        {
            int inicio = _i;
            string primeira = _f[_i++].Minusculo;
            if (primeira == "if")
            {
                AteProximoInicio(null);
                var condicao = new Instrucao { Fichas = _f.GetRange(inicio, _i - inicio), Fonte = _fonte };
                if (!PontoVirgulaPular())
                    throw new SqlErro(102, "Incorrect syntax near 'if'.");
                condicao.Corpo = Proxima();
                return condicao;
            }
            // SQL Server rejects a create procedure that is not the first statement of its batch
            // (error 111), but earlier statements are accepted here.
            if (primeira == "create" && _i < _f.Count && (_f[_i].Minusculo == "procedure" || _f[_i].Minusculo == "proc"))
                _i = _f.Count;          // the procedure's body is the rest of the batch
            else
                AteProximoInicio(primeira);
            return new Instrucao { Fichas = _f.GetRange(inicio, _i - inicio), Fonte = _fonte };
        }

        private void AteProximoInicio(string Primeira)
        {
            bool valores = false;
            for (int nivel = 0; _i < _f.Count; _i++)
            {
                Ficha t = _f[_i];
                valores |= nivel == 0 && t.Minusculo == "values";
                if (t.Texto == "(") nivel++;
                else if (t.Texto == ")") nivel--;
                else if (nivel == 0 && t.Texto == ";") return;
                else if (nivel == 0 && t.Tipo == 'p' && Inicios.Contains(t.Minusculo))
                {
                    bool continua = t.Minusculo == "select" && (Primeira == "insert" && !valores || new[] { "union", "all", "except", "intersect" }.Contains(_f[_i - 1].Minusculo));
                    if (!continua)
                        return;
                }
            }
        }
    }

    /// <summary>The databases of one connection and the statements run on them.</summary>
    public class Executor : IDisposable
    {
        private static readonly string[] TiposInteiros = { "int", "bigint", "smallint", "tinyint", "bit" };
        private readonly string _pasta;
        private SqliteConnection _conexao;
        private string _banco;
        public string BancoLogin;
        /// <summary>The databases used while a transaction is open: each one takes part in it.</summary>
        private readonly Dictionary<string, SqliteConnection> _transacionadas = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        public long TransacaoNumero;

        public Executor(string Pasta)
        {
            _pasta = Pasta;
        }

        public void Dispose()
        {
            TransacaoEncerrar(false);
            _conexao?.Dispose();
        }

        public void BancoUsar(string Nome, Tokens Saida)
        {
            if (_conexao != null && string.Equals(Nome, _banco, StringComparison.OrdinalIgnoreCase))
                return;
            if (!_transacionadas.ContainsValue(_conexao))
                _conexao?.Dispose();
            if (!_transacionadas.TryGetValue(Nome, out _conexao))
            {
                // In SQL Server, use of an unknown database fails. Here a missing database becomes
                // a new empty SQLite file, named by the lowercased name and created on first use.
                _conexao = new SqliteConnection("Data Source=" + Path.Combine(_pasta, Nome.ToLowerInvariant() + ".db"));
                _conexao.Open();
                Comando(_conexao, "create table if not exists sqlserver_procedimentos (nome text primary key collate nocase, parametros text, corpo text)");
                if (_transacionadas.Count > 0)
                    TransacaoJuntar(Nome);
            }
            Saida?.BancoAlterado(Nome, _banco ?? "");
            _banco = Nome;
        }

        private static void Comando(SqliteConnection Conexao, string Sql)
        {
            using (var cmd = Conexao.CreateCommand())
            {
                cmd.CommandText = Sql;
                cmd.ExecuteNonQuery();
            }
        }

        private void TransacaoJuntar(string Nome)
        {
            Comando(_conexao, "begin");
            _transacionadas[Nome] = _conexao;
        }

        public void TransacaoIniciar()
        {
            TransacaoNumero++;
            TransacaoJuntar(_banco);
        }

        /// <summary>Commits or rolls back the open transaction in every database it used.</summary>
        public void TransacaoEncerrar(bool Confirmar)
        {
            // Each database commits or rolls back on its own connection, one after another. So,
            // unlike a SQL Server transaction across databases, the outcome is not atomic if one
            // of these commands fails.
            foreach (SqliteConnection conexao in _transacionadas.Values)
            {
                Comando(conexao, Confirmar ? "commit" : "rollback");
                if (conexao != _conexao)
                    conexao.Dispose();
            }
            _transacionadas.Clear();
        }

        /// <summary>Runs a batch; the first error ends it and goes to the client.</summary>
        public void Lote(string Sql, Variaveis Variaveis, Tokens Saida)
        {
            // In SQL Server many errors end only their statement and the batch goes on. Here any
            // error ends the batch, and an error that is not a SqlErro reaches the client as
            // number 50000.
            try
            {
                Instrucoes(Sql, Variaveis, Saida);
            }
            catch (SqlErro e) { Saida.Erro(e.Numero, e.Message); }
            catch (Exception e) { Saida.Erro(50000, e.Message); }
        }

        private void Instrucoes(string Sql, Variaveis Variaveis, Tokens Saida)
        {
            foreach (Instrucao instrucao in new Analisador(Sql).Todas())
                Executar(instrucao, Variaveis, Saida);
        }

        private void Executar(Instrucao Instrucao, Variaveis v, Tokens Saida)
        {
            List<Ficha> f = Instrucao.Fichas;
            switch (f[0].Minusculo)
            {
                // The if guards only the one statement after its condition; else and begin...end
                // are not handled as SQL Server handles them. SQLite evaluates the condition
                // inside case when ... then 1 else 0 end, so a null condition counts as false.
                case "if":
                    var condicao = new List<Ficha> { new Ficha { Tipo = 'p', Texto = "case" }, new Ficha { Tipo = 'p', Texto = "when" } };
                    condicao.AddRange(f.Skip(1));
                    condicao.AddRange(Analisador.Fichas("then 1 else 0 end"));
                    if (Convert.ToInt64(Escalar(condicao, v)) == 1)
                        Executar(Instrucao.Corpo, v, Saida);
                    return;
                case "use":
                    BancoUsar(Nome(f[1]), Saida);
                    Saida.Instrucao(null);
                    return;
                case "exec":
                case "execute":
                    Exec(f, v, Saida);
                    return;
                case "create" when f.Count > 1 && (f[1].Minusculo == "procedure" || f[1].Minusculo == "proc"):
                    ProcedimentoCriar(Instrucao);
                    Saida.Instrucao(null);
                    return;
            }
            using (SqliteCommand cmd = _conexao.CreateCommand())
            {
                cmd.CommandText = Traduzir(f, v, cmd);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (r.FieldCount == 0)
                    {
                        Saida.Instrucao(r.RecordsAffected >= 0 ? r.RecordsAffected : (long?)null);
                        return;
                    }
                    string[] colunas = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                    var linhas = new List<object[]>();
                    while (r.Read())
                    {
                        object[] linha = new object[r.FieldCount];
                        r.GetValues(linha);
                        linhas.Add(linha);
                    }
                    Saida.Resultado(colunas, linhas);
                    Saida.Instrucao(linhas.Count);
                }
            }
        }

        /// <summary>T-SQL tokens to SQLite text; the @variables used become the command's parameters.</summary>
        private string Traduzir(List<Ficha> f, Variaveis v, SqliteCommand Cmd)
        {
            var sb = new StringBuilder();
            string limite = null;
            for (int i = 0; i < f.Count; i++)
            {
                Ficha t = f[i];
                bool chamada = t.Tipo == 'p' && i + 1 < f.Count && f[i + 1].Texto == "(";
                if (chamada && t.Minusculo == "getdate")
                {
                    // Gives local time as text with milliseconds, not as a datetime value.
                    sb.Append(" strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')");
                    i = Fechamento(f, i + 1);
                }
                else if (chamada && t.Minusculo == "object_id")
                {
                    int fim = Fechamento(f, i + 1);
                    string nome = Traduzir(f.GetRange(i + 2, fim - i - 2), v, Cmd);
                    // Gives 1 when any sqlite_master entry or stored procedure has that name, and
                    // null otherwise, instead of the object's id number.
                    sb.Append($" (select 1 from sqlite_master where name = {nome} collate nocase union all select 1 from sqlserver_procedimentos where nome = {nome})");
                    i = fim;
                }
                else if (t.Tipo == 'p' && t.Minusculo == "top" && i + 1 < f.Count)
                {
                    int fim = f[i + 1].Texto == "(" ? Fechamento(f, i + 1) : i + 1;
                    limite = fim == i + 1 ? f[fim].Texto : Traduzir(f.GetRange(i + 2, fim - i - 2), v, Cmd);
                    i = fim;
                }
                else if (t.Tipo == 'p' && t.Minusculo == "dbo" && i + 1 < f.Count && f[i + 1].Texto == ".")
                    i++;
                else
                {
                    if (t.Tipo == 'v')
                    {
                        if (!v.TryGetValue(t.Texto, out object valor))
                            throw new SqlErro(137, $"Must declare the scalar variable \"{t.Texto}\".");
                        if (!Cmd.Parameters.Contains(t.Texto))
                            Cmd.Parameters.AddWithValue(t.Texto, valor ?? DBNull.Value);
                    }
                    sb.Append(' ').Append(t.Tipo == 's' && t.Texto[0] != '\'' ? t.Texto.Substring(1) : t.Texto);
                }
            }
            if (limite != null)
                sb.Append(" limit ").Append(limite);
            return sb.ToString();
        }

        private static int Fechamento(List<Ficha> f, int Abertura)
        {
            for (int i = Abertura, nivel = 0; i < f.Count; i++)
                if (f[i].Texto == "(") nivel++;
                else if (f[i].Texto == ")" && --nivel == 0) return i;
            throw new SqlErro(102, "Incorrect syntax near '('.");
        }

        private static string Nome(Ficha t)
        {
            return t.Tipo == 'i' ? t.Texto.Substring(1, t.Texto.Length - 2).Replace(t.Texto[0] == '[' ? "]]" : "\"\"", t.Texto[0] == '[' ? "]" : "\"") : t.Texto;
        }

        /// <summary>The last part of a name written as schema.name or [db].[schema].[name].</summary>
        private static int NomeUltimaParte(List<Ficha> f, int Inicio)
        {
            while (Inicio + 2 < f.Count && f[Inicio + 1].Texto == ".")
                Inicio += 2;
            return Inicio;
        }

        private object Escalar(List<Ficha> Expressao, Variaveis v)
        {
            using (SqliteCommand cmd = _conexao.CreateCommand())
            {
                cmd.CommandText = "select" + Traduzir(Expressao, v, cmd);
                return cmd.ExecuteScalar() ?? DBNull.Value;
            }
        }

        /// <summary>Splits on the commas outside parentheses.</summary>
        private static List<List<Ficha>> Separar(List<Ficha> f)
        {
            var partes = new List<List<Ficha>>();
            for (int i = 0, nivel = 0; i < f.Count; i++)
            {
                if (i == 0 || nivel == 0 && f[i].Texto == ",")
                    partes.Add(new List<Ficha>());
                if (f[i].Texto == "(") nivel++;
                if (f[i].Texto == ")") nivel--;
                if (nivel != 0 || f[i].Texto != ",")
                    partes[partes.Count - 1].Add(f[i]);
            }
            return partes;
        }

        private void ProcedimentoCriar(Instrucao Instrucao)
        {
            List<Ficha> f = Instrucao.Fichas;
            int i = NomeUltimaParte(f, 2);
            string nome = Nome(f[i]);
            int como = f.FindIndex(i + 1, t => t.Minusculo == "as");
            if (como < 0)
                throw new SqlErro(156, "Incorrect syntax near the keyword 'procedure'.");
            using (SqliteCommand cmd = _conexao.CreateCommand())
            {
                cmd.CommandText = "insert into sqlserver_procedimentos (nome, parametros, corpo) values (@nome, @parametros, @corpo)";
                cmd.Parameters.AddWithValue("@nome", nome);
                cmd.Parameters.AddWithValue("@parametros", Instrucao.Fonte.Substring(f[i].Fim, f[como].Inicio - f[i].Fim));
                cmd.Parameters.AddWithValue("@corpo", Instrucao.Fonte.Substring(f[como].Fim));
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqliteException)
                {
                    throw new SqlErro(2714, $"There is already an object named '{nome}' in the database.");
                }
            }
        }

        private void Exec(List<Ficha> f, Variaveis v, Tokens Saida)
        {
            if (f.Count > 1 && f[1].Texto == "(")      // exec ('batch')
            {
                int fim = Fechamento(f, 1);
                Instrucoes(Convert.ToString(Escalar(f.GetRange(2, fim - 2), v)), new Variaveis(), Saida);
                return;
            }
            int i = NomeUltimaParte(f, 1);
            string nome = Nome(f[i]);
            string parametros, corpo;
            using (SqliteCommand cmd = _conexao.CreateCommand())
            {
                cmd.CommandText = "select parametros, corpo from sqlserver_procedimentos where nome = @nome";
                cmd.Parameters.AddWithValue("@nome", nome);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        throw new SqlErro(2812, $"Could not find stored procedure '{nome}'.");
                    parametros = r.GetString(0);
                    corpo = r.GetString(1);
                }
            }
            List<Ficha> declaracao = Analisador.Fichas(parametros);
            if (declaracao.Count > 0 && declaracao[0].Texto == "(" && Fechamento(declaracao, 0) == declaracao.Count - 1)
                declaracao = declaracao.GetRange(1, declaracao.Count - 2);
            List<List<Ficha>> declarados = declaracao.Count == 0 ? new List<List<Ficha>>() : Separar(declaracao);
            var locais = new Variaveis();
            List<List<Ficha>> argumentos = Separar(f.GetRange(i + 1, f.Count - i - 1));
            for (int a = 0; a < argumentos.Count; a++)
            {
                List<Ficha> argumento = argumentos[a];
                string alvo;
                if (argumento.Count > 2 && argumento[0].Tipo == 'v' && argumento[1].Texto == "=")
                {
                    alvo = argumento[0].Texto;
                    argumento = argumento.GetRange(2, argumento.Count - 2);
                }
                else if (a < declarados.Count)
                    alvo = declarados[a][0].Texto;
                else
                    throw new SqlErro(8144, $"Procedure or function {nome} has too many arguments specified.");
                locais[alvo] = Escalar(argumento, v);
            }
            foreach (List<Ficha> d in declarados)
            {
                string parametro = d[0].Texto;
                int igual = d.FindIndex(t => t.Texto == "=");
                if (!locais.ContainsKey(parametro))
                {
                    if (igual < 0)
                        throw new SqlErro(201, $"Procedure or function '{nome}' expects parameter '{parametro}', which was not supplied.");
                    locais[parametro] = Escalar(d.GetRange(igual + 1, d.Count - igual - 1).Where(t => t.Minusculo != "output" && t.Minusculo != "out").ToList(), locais);
                }
                // Only integer-typed parameters are converted, to long. Values of other declared
                // types stay as SQLite returned them, whereas SQL Server converts them to the
                // declared type.
                if (d.Count > 1 && TiposInteiros.Contains(d[1].Minusculo) && !(locais[parametro] is DBNull))
                    locais[parametro] = Convert.ToInt64(locais[parametro]);
            }
            // Output parameters are not written back to the caller's variables.
            Instrucoes(corpo, locais, Saida);
        }
    }
}
