/*
 * xUnit tests of AtualizacaoC against the SQL Server at 127.0.0.1. Each test builds a fresh,
 * uniquely named database by running sql/Esquema.sql through BancoNovo and then works only in it.
 * The tests cover the list of authentication modes, recording and reading versions, scripts split
 * by go, switching to the access database, parameters, rollback of a failed script, the "rem"
 * connection with its progress event and the reference to the access database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Atualizador;
using Xunit;

namespace Testes
{
    public class AtualizadorTestes
    {
        private const string Servidor = "127.0.0.1";

        private static string BancoNovo()
        {
            // The "N" format gives 32 hex digits without dashes, so the name is a plain identifier
            // and differs for every test.
            string banco = "teste_" + Guid.NewGuid().ToString("N");
            var resultados = new List<DataTable>();
            string esquema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sql", "Esquema.sql");
            // The test expects a successful run to return the script's own path.
            Assert.Equal(esquema, AtualizacaoC.ScriptExecutar("vip", Servidor, banco, esquema, ref resultados));
            return banco;
        }

        [Fact]
        public void Autenticacoes()
        {
            // Assert.Equal compares sequences in order, so the order of the keys matters as well
            // as the keys themselves.
            Assert.Equal(new[] { "vip", "win", "rem" }, AtualizacaoC.Antenticacoes().Select(a => a.Key));
        }

        [Fact]
        public void VersaoRegistradaELida()
        {
            string banco = BancoNovo();
            Assert.Null(AtualizacaoC.VersaoObter("vip", Servidor, banco));
            AtualizacaoC.VersaoAtualizar("vip", Servidor, banco, "1.0.0");
            AtualizacaoC.VersaoAtualizar("vip", Servidor, banco, "1.0.1");
            // Registering 1.0.1 a second time must add no row: the query below expects exactly the
            // two versions 1.0.0 and 1.0.1.
            AtualizacaoC.VersaoAtualizar("vip", Servidor, banco, "1.0.1");
            Dictionary<string, object> versao = AtualizacaoC.VersaoObter("vip", Servidor, banco);
            Assert.Equal("1.0.1", versao["nuVersao"]);
            Assert.Equal("garvetra", versao["cdUsuarioAlteracaoLog"]);
            var resultados = new List<DataTable>();
            AtualizacaoC.ScriptExecutar("vip", Servidor, banco, ref resultados, "select nuVersao from AtualizacaoVersao order by nuVersao");
            Assert.Equal(new object[] { "1.0.0", "1.0.1" }, resultados.Single().Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void ScriptComLotesEBancoDeAcesso()
        {
            string banco = BancoNovo(), acesso = "acesso_" + Guid.NewGuid().ToString("N");
            string arquivo = Path.GetTempFileName();
            // The script has two batches split by go. The second begins with "use acesso", which
            // the run points at the database given as the last argument, so the final select reads
            // "Acesso" while the production database keeps its 'Producao' row.
            File.WriteAllText(arquivo, string.Join(Environment.NewLine,
                "create table Cidade (nome varchar(50))",
                "insert into Cidade (nome) values ('Producao')",
                "go",
                "use acesso",
                "create table Cidade (nome varchar(50))",
                "insert into Cidade (nome) values ('Acesso')",
                "select nome from Cidade"));
            var resultados = new List<DataTable>();
            AtualizacaoC.ScriptExecutar("vip", Servidor, banco, arquivo, ref resultados, acesso);
            Assert.Equal("Acesso", resultados.Single().Rows[0][0]);
            resultados.Clear();
            // The dictionary key has no @ while the SQL uses @nome, and the test expects the match
            // to succeed anyway.
            AtualizacaoC.ScriptExecutar("vip", Servidor, banco, ref resultados, "select nome from Cidade where nome = @nome", new Dictionary<string, object> { { "nome", "Producao" } });
            Assert.Equal(1, resultados.Single().Rows.Count);
            string xml = null;
            // The two rows must come back joined into one string.
            AtualizacaoC.ScriptExecutar("vip", Servidor, banco, "select '<cidade>' union all select '</cidade>'", ref xml);
            Assert.Equal("<cidade></cidade>", xml);
            var erro = Assert.Throws<System.Data.SqlClient.SqlException>(() => AtualizacaoC.ScriptExecutar("vip", Servidor, banco, ref resultados, "exec NaoExiste"));
            Assert.Contains("NaoExiste", erro.Message);
        }

        [Fact]
        public void ScriptComErroDesfeitoNaTransacao()
        {
            string banco = BancoNovo();
            string script = "insert into AtualizacaoVersao (nuVersao, dhAlteracaoLog, cdUsuarioAlteracaoLog) values ('3.0', getdate(), 'x')" + Environment.NewLine +
                "go" + Environment.NewLine + "exec NaoExiste";
            var resultados = new List<DataTable>();
            // By default the insert of the first batch is undone when the second batch fails, so
            // no version exists afterwards. With false as the last argument the same failure
            // leaves the insert in place, and "3.0" is read back.
            Assert.Throws<System.Data.SqlClient.SqlException>(() => AtualizacaoC.ScriptExecutar("vip", Servidor, banco, ref resultados, script, null));
            Assert.Null(AtualizacaoC.VersaoObter("vip", Servidor, banco));
            Assert.Throws<System.Data.SqlClient.SqlException>(() => AtualizacaoC.ScriptExecutar("vip", Servidor, banco, ref resultados, script, null, false));
            Assert.Equal("3.0", AtualizacaoC.VersaoObter("vip", Servidor, banco)["nuVersao"]);
        }

        [Fact]
        public void ScriptPelaConexaoRemota()
        {
            string banco = BancoNovo(), acesso = "acesso_" + Guid.NewGuid().ToString("N");
            string tabela = "Marca_" + Guid.NewGuid().ToString("N");
            int progressos = 0;
            EventHandler<ConexaoRemota.Negocio.Cliente.TarefaProgresso> contar = (s, e) => progressos++;
            AtualizacaoC.TarefaProgressoRemotoAlterou += contar;
            try
            {
                var resultados = new List<DataTable>();
                // The doubled quote in 'o''remoto' is SQL escaping, so the stored value is
                // o'remoto.
                AtualizacaoC.ScriptExecutar("rem", Servidor + ",senha", banco, ref resultados,
                    "insert into AtualizacaoVersao (nuVersao, dhAlteracaoLog, cdUsuarioAlteracaoLog) values (@v, getdate(), 'o''remoto')" + Environment.NewLine +
                    "go" + Environment.NewLine + "select nuVersao, cdUsuarioAlteracaoLog from AtualizacaoVersao",
                    new Dictionary<string, object> { { "v", "2.0" } });
                Assert.Equal(new object[] { "2.0", "o'remoto" }, resultados.Single().Rows[0].ItemArray);
                // With no access database given, "use acesso" goes to a database literally named
                // acesso. The query below reads that database by name and would throw if the table
                // had not been created there.
                AtualizacaoC.ScriptExecutar("rem", Servidor, banco, ref resultados, "use acesso" + Environment.NewLine + "create table " + tabela + " (nome varchar(10))", null, true, null);
                AtualizacaoC.ScriptExecutar("vip", Servidor, "acesso", ref resultados, "select count(*) from " + tabela);
                // Two remote calls together must raise the progress event six times.
                Assert.Equal(6, progressos);
            }
            finally
            {
                // The event is static, so the handler is removed to keep it from counting during
                // other tests.
                AtualizacaoC.TarefaProgressoRemotoAlterou -= contar;
            }
        }

        [Fact]
        public void BancoDeAcessoReferenciado()
        {
            string banco = BancoNovo();
            // The saved name must come back as the only row of BancoProducaoAcessoRef.
            AtualizacaoC.BancoProducaoAcessoRefSalvar("vip", Servidor, banco, "Acesso_Cliente");
            var resultados = new List<DataTable>();
            AtualizacaoC.ScriptExecutar("vip", Servidor, banco, ref resultados, "select nmBancoAcesso from BancoProducaoAcessoRef");
            Assert.Equal(new object[] { "Acesso_Cliente" }, resultados.Single().Rows.Cast<DataRow>().Select(r => r[0]));
        }
    }
}
