-- Objetos usados pelo Atualizador (VersaoObter, VersaoAtualizar e BancoProducaoAcessoRefSalvar).
-- Executar uma vez no banco de produção: AtualizacaoC.ScriptExecutar(autenticacao, servidor, banco, "Esquema.sql", ref resultados)
create table AtualizacaoVersao
(
    nuVersao                varchar(50)     not null    primary key,
    dhAlteracaoLog          datetime        not null,
    cdUsuarioAlteracaoLog   varchar(50)     not null
)
go
create table BancoProducaoAcessoRef
(
    nmBancoAcesso           varchar(128)    not null
)
go
create procedure AtualizacaoVersaoListar
    @quantidade int = 10
as
select  top (@quantidade) nuVersao, dhAlteracaoLog, cdUsuarioAlteracaoLog
from    AtualizacaoVersao
order by dhAlteracaoLog desc
go
create procedure BancoProducaoAcessoRefSalvar
    @para varchar(128)
as
delete  from BancoProducaoAcessoRef
insert  into BancoProducaoAcessoRef (nmBancoAcesso) values (@para)
go
