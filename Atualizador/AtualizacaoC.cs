/*
 * Runs SQL scripts and version-tracking statements against a SQL Server database, either directly
 * through SqlClient or through the remote Cliente when the authentication key is "rem". Every
 * public entry point funnels into the private scriptExecutar, which builds the connection, splits
 * the script into batches at "go" lines, points "use acesso" lines at the chosen access database
 * and collects each batch's tables into a list or an XML string. VersaoObter reads the latest
 * version row, VersaoAtualizar records a version and then runs ObjetosAtualizar if it exists, and
 * BancoProducaoAcessoRefSalvar stores the access-database reference. Remote progress is relayed
 * through the static TarefaProgressoRemotoAlterou event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using ConexaoRemota.Negocio;

namespace Atualizador
{
    public class AtualizacaoC
    {
        /// <summary>
        /// Returns the authentication choices as key/description pairs; the keys are the values
        /// scriptExecutar acts on: "win" gives integrated security, "rem" the remote client, and
        /// any other key the SQL login from the settings.
        /// </summary>
        public static KeyValuePair<String, String>[] Antenticacoes()
        {
            Dictionary<String, String> autenticacoes = new Dictionary<String, String>();
            autenticacoes.Add("vip", "Garvetra");
            autenticacoes.Add("win", "Windows Authentication");
            autenticacoes.Add("rem", "Autenticação Remota");
            return autenticacoes.ToArray();
        }
        /// <summary>
        /// Analisa o banco de dados para encontrar os detalhes da versao atual.
        /// </summary>
        /// <returns>
        /// Caso nao de erro no retorno voce tera um conjunto de pares de chave/valor dos campos retornados pelo AtualizacaoVersaoListar
        /// Caso null: nao tem revisao ainda aplicada ao banco de dados.</returns>
        public static Dictionary<string, object> VersaoObter(string Autenticacao, string Servidor, string BancoDados)
        {
            // Asks the procedure for a single row; the call below runs it in a transaction with a
            // 15-second timeout instead of the default 300.
            string sql     = "exec AtualizacaoVersaoListar @quantidade = 1";
            var   retornos = new List<DataTable>();
            ScriptExecutar(Autenticacao, Servidor, BancoDados, ref retornos, sql, null, true, 15);
            // Only the first result table is read; a table with no rows means no version has been
            // recorded yet, so null is returned.
            DataTable tabelaVersoes = retornos.FirstOrDefault();
            if(tabelaVersoes.Rows.Count == 0)
                return null;
            DataRow versaoAtual = tabelaVersoes.Rows[0];
            // Keys follow whatever columns the procedure returns, mapped to that row's values; SQL
            // nulls arrive as DBNull.Value, not null.
            Dictionary<string, object> detalhe = versaoAtual.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => versaoAtual[c]);
            return detalhe;
        }
        public static void BancoProducaoAcessoRefSalvar(string Autenticacao, string Servidor, string BancoProducao, string BancoAcesso)
        {
            // Both exec lines are in one batch because there is no "go" line between them, so they
            // run as one command: first with the literal 'Acesso', then with the BancoAcesso
            // value.
            StringBuilder ts = new StringBuilder();
            ts.AppendLine();
            ts.AppendLine("exec BancoProducaoAcessoRefSalvar 'Acesso'");
            ts.AppendLine("exec BancoProducaoAcessoRefSalvar @para");
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["para"] = BancoAcesso;
            var retornos = new List<DataTable>();
            ScriptExecutar(Autenticacao, Servidor, BancoProducao, ref retornos, ts.ToString(), p);
        }
        public static void VersaoAtualizar(string Autenticacao, string Servidor, string BancoDados, string Versao)
        {
            // The same list receives the tables of both calls below, so after the second call it
            // still holds the result of the existence check first.
            List<DataTable> retornos = new List<DataTable>();
            var             sqlVer   = new StringBuilder();

            var parametros = new Dictionary<string, object> { { "nuVersao", Versao } };

            sqlVer.AppendLine("select   1                       ");
            sqlVer.AppendLine("from     AtualizacaoVersao       ");
            sqlVer.AppendLine("where    nuVersao = @nuVersao    ");
            // Checks whether a row for this version number already exists.
            ScriptExecutar(Autenticacao, Servidor, BancoDados, ref retornos, sqlVer.ToString(), parametros);
            sqlVer.Clear();
            // An existing row only gets its timestamp refreshed; otherwise a new row is inserted
            // with the current time and a fixed user literal.
            if(!(retornos == null || retornos[0].Rows.Count == 0))
            {
                sqlVer.AppendLine("update   AtualizacaoVersao               ");
                sqlVer.AppendLine("set      dhAlteracaoLog  =   getdate()   ");
                sqlVer.AppendLine("where    nuVersao        =   @nuVersao   ");
            }
            else
            {
                sqlVer.AppendLine("insert\tinto AtualizacaoVersao  ");
                sqlVer.AppendLine("\t    (\tnuVersao                ");
                sqlVer.AppendLine("\t    ,\tdhAlteracaoLog          ");
                sqlVer.AppendLine("\t    ,\tcdUsuarioAlteracaoLog   ");
                sqlVer.AppendLine("\t    )                           ");
                sqlVer.AppendLine("values                           ");
                sqlVer.AppendLine("\t    (\t@nuVersao               ");
                sqlVer.AppendLine("\t    ,\tgetdate()               ");
                sqlVer.AppendLine("\t    ,\t'garvetra'               ");
                sqlVer.AppendLine("\t    )                           ");
            }
            // Adds blank lines but no "go" line, so the version write and the ObjetosAtualizar
            // call below are sent as one batch in one command.
            sqlVer.AppendLine(Environment.NewLine);

            // ObjetosAtualizar runs only when an object of that name exists; on a local connection
            // it shares the transaction with the version write, so an error there rolls back the
            // version row as well.
            sqlVer.AppendLine("if object_id('ObjetosAtualizar') is not null");
            sqlVer.AppendLine("     execute ObjetosAtualizar");
            ScriptExecutar(Autenticacao, Servidor, BancoDados, ref retornos, sqlVer.ToString(), parametros);
        }
        /// <summary>
        /// <para>Executa script</para>
        /// </summary>
        /// <param name="Autenticacao">Autenticacao</param>
        /// <param name="Servidor">servidor</param>
        /// <param name="BancoDados">banco de dados</param>
        /// <param name="Resultados">saida do script</param>
        /// <param name="Conteudo">Script</param>
        /// <param name="Parametros">parametros pra substituir</param>
        public static void ScriptExecutar(string Autenticacao, string Servidor, string BancoDados, ref List<DataTable> Resultados, string Conteudo, Dictionary<string, object> Parametros, bool Transacao = true, int? TempoLimite = null)
        {
            // The XML output is discarded here; tables go into the caller's list, which
            // scriptExecutar fills in place.
            string XMLResultado = null;
            scriptExecutar(Autenticacao, Servidor, BancoDados, null, Resultados, Conteudo, ref XMLResultado, Parametros, Transacao, TempoLimite);
        }
        /// <summary>
        /// <para>Executa script</para>
        /// </summary>
        /// <param name="Autenticacao">Autenticacao</param>
        /// <param name="Servidor">servidor</param>
        /// <param name="BancoDados">banco de dados</param>
        /// <param name="Resultados">saida do script</param>
        /// <param name="Conteudo">Script</param>
        public static void ScriptExecutar(string Autenticacao, string Servidor, string BancoDados, ref List<DataTable> Resultados, string Conteudo)
        {
            string XMLResultado = null;
            // Uses the defaults: a transaction and, for local connections, a 300-second timeout.
            scriptExecutar(Autenticacao, Servidor, BancoDados, null, Resultados, Conteudo, ref XMLResultado, null);
        }
        /// <summary>
        /// <para>Executa script</para>
        /// </summary>
        /// <param name="Autenticacao">Autenticacao</param>
        /// <param name="Servidor">servidor</param>
        /// <param name="BancoDados">banco de dados</param>
        /// <param name="Conteudo">Script</param>
        /// <param name="XMLResultado">Saida do script, foi escolhido esse tipo caso a opcao remota esta habilitada</param>
        public static void ScriptExecutar(string Autenticacao, string Servidor, string BancoDados, string Conteudo, ref string XMLResultado)
        {
            // With no result list, each returned table's first-column text is written into
            // XMLResultado instead.
            scriptExecutar(Autenticacao, Servidor, BancoDados, null, null, Conteudo, ref XMLResultado, null);
        }
        /// <summary>
        /// <para>Executa script</para>
        /// </summary>
        /// <param name="Autenticacao">Autenticacao</param>
        /// <param name="Servidor">servidor</param>
        /// <param name="BancoDados">banco de dados</param>
        /// <param name="Arquivo">Arquivo de Script</param>
        /// <param name="Resultados">saída do script</param>
        /// <returns>nome do arquivo</returns>
        public static string ScriptExecutar(string Autenticacao, string Servidor, string BancoDados, string Arquivo, ref List<DataTable> Resultados, string BancoAcesso = null)
        {
            string XMLResultado = null;
            // Reads the script from the Arquivo path and returns that same path; BancoAcesso is
            // the database that "use acesso" lines are redirected to.
            return scriptExecutar(Autenticacao, Servidor, BancoDados, Arquivo, Resultados, null, ref XMLResultado, null, true, null, BancoAcesso);
        }
        private static string scriptExecutar(string Autenticacao, string Servidor, string BancoDados, string Arquivo, List<DataTable> Resultados, string Conteudo, ref string XMLResultado, Dictionary<string, object> Parametros, bool Transacao = true, int? TempoLimite = null, string BancoAcesso = null)
        {
            // The remote path creates no connection, command or transaction; Servidor is then
            // parsed as a key and password instead of a server name.
            bool          isRemote      = Autenticacao == "rem";
            SqlConnection conn          = null;
            SqlTransaction transacao    = null;
            SqlCommand    cmd           = null;

            try
            {
                if(!isRemote)
                {
                    conn = new SqlConnection();
                    // The placeholders are filled by plain text substitution, so Servidor and
                    // BancoDados go into the connection string exactly as given.
                    var csbPadrao = "Data Source={servidor};Initial Catalog={bancoDados};{autenticacaoCompleta}";
                    csbPadrao = csbPadrao.Replace("{servidor}", Servidor);
                    csbPadrao = csbPadrao.Replace("{bancoDados}", BancoDados);
                    switch(Autenticacao)
                    {
                        case "win":
                            csbPadrao = csbPadrao.Replace("{autenticacaoCompleta}", "Integrated Security=SSPI;");
                            break;
                        default:
                            // Any authentication other than "win" (including "vip") uses the SQL
                            // login of the program's settings (appSettings "SQLAutenticacao", as
                            // "User Id=...;Password=...").
                            csbPadrao = csbPadrao.Replace("{autenticacaoCompleta}", ConfigurationManager.AppSettings["SQLAutenticacao"]);
                            break;
                    }

                    conn.ConnectionString = csbPadrao;
                    conn.Open();

                    // One command serves every batch of the script, and the transaction is
                    // attached once, before the first batch.
                    cmd = new SqlCommand(null, conn);
                    if(Transacao)
                        cmd.Transaction = transacao = conn.BeginTransaction();
                    // For example, VersaoObter passes 15, while callers that pass no limit get 300
                    // seconds.
                    cmd.CommandTimeout = TempoLimite ?? 300;
                }

                string SQL = null;
                // A file path takes precedence over Conteudo; the file is decoded with
                // Encoding.Default, so its text depends on the platform's default encoding.
                if(!string.IsNullOrEmpty(Arquivo))
                    SQL = File.ReadAllText(Arquivo, Encoding.Default);
                else
                    SQL = Conteudo;
                // A separator is a line break, lowercase "go" with optional whitespace, and
                // another line break: "a\r\ngo\r\nb" on Windows becomes "a" and "b". The pattern
                // is case-sensitive, and a "go" on the very first or last line is not matched.
                string[] SSQL = Regex.Split(SQL, Environment.NewLine + @"go\s*" + Environment.NewLine);
                DataSet   ds    = null;
                foreach(string ss in SSQL)
                {
                    String s = ss;
                    // Skips empty pieces, such as the one produced when a separator ends the
                    // script.
                    if(!String.IsNullOrWhiteSpace(s))
                    {
                        #region Preparar comando
                        if(!isRemote)
                        {
                            {
                                // Whole lines are compared in lowercase, so only a line that reads
                                // exactly "use acesso" in any casing triggers the rewrite.
                                String[] linhasDoComando = s?.Split(new String[] { Environment.NewLine }, StringSplitOptions.None);

                                if(linhasDoComando.Any(linha => linha.ToLower() == "use acesso"))
                                {
                                    // Points the batch at the bracketed BancoAcesso name, or at
                                    // acesso when none is given; only the two spellings shown,
                                    // each followed by a line break, are replaced.
                                    s = s.Replace("use acesso" + Environment.NewLine, "use " + NomeProtegido(BancoAcesso ?? "acesso") + Environment.NewLine);
                                    s = s.Replace("use Acesso" + Environment.NewLine, "use " + NomeProtegido(BancoAcesso ?? "acesso") + Environment.NewLine);
                                }
                            }
                            // Each batch replaces the command text, while the connection and
                            // transaction stay the same.
                            cmd.CommandText = s;
                        }
                        if(!isRemote && Parametros != null)
                        {
                            // The command is reused for each batch: its parameters are set anew.
                            cmd.Parameters.Clear();
                            foreach(KeyValuePair<string, object> kv in Parametros)
                                cmd.Parameters.Add(new SqlParameter(kv.Key, kv.Value));
                        }
                        #endregion
                        #region Executar
                        if(!isRemote)
                        {
                            // A fresh DataSet per batch holds one table per result set; statements
                            // that return no rows add no tables.
                            ds = new DataSet();
                            using(var da = new SqlDataAdapter(cmd))
                                da.Fill(ds);
                        }
                        else
                        {
                            string chaveRemota = null;
                            string senhaRemota = null;
                            // Servidor is expected in the form "key,password"; the key is the text
                            // before the first comma.
                            var split = Servidor.Split(',');
                            chaveRemota = split[0];
                            // For remote access Servidor holds "key,password"; with no comma the
                            // password of the program's settings (appSettings "ConexaoRemotaSenha") is used.
                            senhaRemota = split.Length > 1 ? split[1] : ConfigurationManager.AppSettings["ConexaoRemotaSenha"];
                            // A new client is created for each batch, using only the key and
                            // password.
                            var cliente = new Cliente((ConexaoRemota.Negocio.Servidor.ConexaoDados)null) { Chave = chaveRemota, Senha = senhaRemota };

                            // The handler is attached before the call and detached on both the
                            // success and the failure path, so the static handler does not stay
                            // attached to the client.
                            cliente.TarefaProgressoAlterou += _Cliente_TarefaProgressoAlterou;
                            // The remote path has no SqlParameter, so the client formats the
                            // parameter values into the SQL text itself.
                            string sqlFormatar = Cliente.SQLComandoFormatar(s, Parametros);
                            // A batch that is, or starts with, "use acesso" changes BancoDados,
                            // and that change stays in effect for the later batches of this call.
                            if(sqlFormatar.ToLower().Trim() == "use acesso" || sqlFormatar.ToLower().StartsWith("use acesso" + Environment.NewLine))
                            {
                                BancoDados = BancoAcesso??"acesso";
                                if(sqlFormatar.ToLower().StartsWith("use acesso" + Environment.NewLine))
                                {
                                    sqlFormatar = sqlFormatar.Replace("use acesso" + Environment.NewLine, "use " + NomeProtegido(BancoAcesso ?? "acesso") + Environment.NewLine);
                                    sqlFormatar = sqlFormatar.Replace("use Acesso" + Environment.NewLine, "use " + NomeProtegido(BancoAcesso ?? "acesso") + Environment.NewLine);
                                }
                            }
                            // Wraps the batch in exec with its quotes doubled, after a use of the
                            // bracketed database; for example, select 'x' is sent as exec ('select
                            // ''x''').
                            string sqlFinal    = String.Format("use {0}", NomeProtegido(BancoDados)) + Environment.NewLine + Environment.NewLine + "exec ('" + sqlFormatar.Replace("'","''") + "')";
                            Cliente.TarefaExecutada te;
                            try
                            {
                                // Runs a single "SQL" task synchronously and passes the caller's
                                // timeout through unchanged.
                                te = cliente.TarefaUnitariaSincronaExecutar("SQL", sqlFinal, TempoLimite, (Cliente.TarefaAdicionouMetodo)null, false, 0.1f);
                                cliente.TarefaProgressoAlterou -= _Cliente_TarefaProgressoAlterou;
                            }
                            catch
                            {
                                cliente.TarefaProgressoAlterou -= _Cliente_TarefaProgressoAlterou;
                                throw;
                            }
                            // The result set returned by the remote task is treated like the
                            // DataSet of a local batch.
                            if(te != null) ds = te.Resultado;
                        }

                        if(ds != null)
                        {
                            // Tables are appended to Resultados; without it (the XML overload) each
                            // table overwrites XMLResultado with the concatenated first column of its
                            // rows, so only the last table of the last batch remains.
                            foreach(DataTable dt in ds.Tables)
                                if(Resultados != null) Resultados.Add(dt);
                                else
                                {
                                    StringBuilder src = new StringBuilder();
                                    // Joins the first column of each non-empty row into one
                                    // string, so text that the server returns split across several
                                    // rows comes back whole.
                                    foreach(DataRow dr in dt.Rows) if(dr.ItemArray.Length != 0) src.Append((string)dr.ItemArray[0]);
                                    XMLResultado = src.ToString();
                                }
                        }
                        #endregion
                    }
                }
                // With Transacao the batches of a local script run in one transaction, committed
                // only after the last one.
                transacao?.Commit();
            }
            finally
            {
                // The connection goes back to the pool; an uncommitted transaction is rolled back.
                transacao?.Dispose();
                cmd?.Dispose();
                conn?.Dispose();
            }
            // Returns the script path unchanged, which is null for the overloads that take the
            // script text.
            return Arquivo;
        }

        private static string NomeProtegido(string nome)
        {
            // Brackets the name and doubles any closing bracket, so a]b becomes [a]]b]; null is
            // passed through.
            return nome == null ? nome : "[" + nome.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Raised with a null sender for each progress change reported by a remote client during a
        /// script run.
        /// </summary>
        public static event EventHandler<Cliente.TarefaProgresso> TarefaProgressoRemotoAlterou;

        private static void _Cliente_TarefaProgressoAlterou(object sender, Cliente.TarefaProgresso e)
        {
            // DoEvents lets the Windows Forms message loop process messages while the remote call
            // keeps the calling thread busy.
            if(TarefaProgressoRemotoAlterou != null)
            {
                TarefaProgressoRemotoAlterou(null, e);
                Application.DoEvents();
            }
        }
    }

}
