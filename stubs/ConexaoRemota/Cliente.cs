// Stand-in for the maker's remote connection client (ConexaoRemota.Negocio), which hands tasks to a
// server that commands other machines. Only what AtualizacaoC calls is here: a task of kind "SQL"
// runs its content on the SQL Server that Chave names as data source (SQL login, password Senha),
// raises TarefaProgressoAlterou before and after, and stops at the time limit.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ConexaoRemota.Negocio
{
    public class Servidor
    {
        public class ConexaoDados
        {
        }
    }

    public class Cliente
    {
        public delegate void TarefaAdicionouMetodo(Guid TarefaId);

        public class TarefaExecutada
        {
            public Guid TarefaId { get; set; }
            public DataSet Resultado { get; set; }
        }

        public class TarefaProgresso : EventArgs
        {
            public Guid TarefaId { get; set; }
            public int Percentual { get; set; }
            public string Situacao { get; set; }
        }

        public Cliente(Servidor.ConexaoDados ConexaoDados)
        {
        }

        public string Chave { get; set; }
        public string Senha { get; set; }

        public event EventHandler<TarefaProgresso> TarefaProgressoAlterou;

        /// <summary>
        /// Writes each @parameter of the SQL as a T-SQL literal.
        /// </summary>
        public static string SQLComandoFormatar(string SQL, Dictionary<string, object> Parametros)
        {
            if (Parametros == null)
                return SQL;
            return Regex.Replace(SQL, @"@(\w+)", m =>
            {
                foreach (var p in Parametros)
                    if (string.Equals(p.Key.TrimStart('@'), m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                        return Literal(p.Value);
                return m.Value;
            });
        }

        private static string Literal(object Valor)
        {
            if (Valor == null || Valor is DBNull) return "null";
            if (Valor is bool b) return b ? "1" : "0";
            if (Valor is DateTime d) return "'" + d.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "'";
            if (Valor is IFormattable f && !(Valor is Enum)) return f.ToString(null, CultureInfo.InvariantCulture);
            return "'" + Valor.ToString().Replace("'", "''") + "'";
        }

        public TarefaExecutada TarefaUnitariaSincronaExecutar(string Tipo, string Conteudo, int? TempoLimite, TarefaAdicionouMetodo TarefaAdicionou, bool Opcao, float IntervaloSegundos)
        {
            if (Tipo != "SQL")
                throw new NotSupportedException("Tipo de tarefa não suportado: " + Tipo);
            var tarefa = new TarefaExecutada { TarefaId = Guid.NewGuid(), Resultado = new DataSet() };
            TarefaAdicionou?.Invoke(tarefa.TarefaId);
            var dados = new SqlConnectionStringBuilder { DataSource = Chave, UserID = "remota", Password = Senha ?? "" };
            using (var conexao = new SqlConnection(dados.ConnectionString))
            {
                conexao.Open();
                var comando = new SqlCommand(Conteudo, conexao) { CommandTimeout = TempoLimite ?? 0 };
                ProgressoInformar(tarefa, 0, "Executando");
                new SqlDataAdapter(comando).Fill(tarefa.Resultado);
                ProgressoInformar(tarefa, 100, "Concluída");
            }
            return tarefa;
        }

        private void ProgressoInformar(TarefaExecutada Tarefa, int Percentual, string Situacao)
        {
            TarefaProgressoAlterou?.Invoke(this, new TarefaProgresso { TarefaId = Tarefa.TarefaId, Percentual = Percentual, Situacao = Situacao });
        }
    }
}
