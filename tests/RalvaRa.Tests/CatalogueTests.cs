/*
 * Checks the read-only catalogue sync routes, one fresh Api per test. Each test inserts rows with
 * SQL, calls GetAll and, where there is one, GetModify with Api.Sync, and then compares the JSON
 * fields with the columns they come from. GetModify sends only rows changed strictly after the
 * Since value, and RemovedRegisters sends unit deletions at or after it. Configurations read the
 * single configuracoes row and split it into one reply per app mode.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalvaRa.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// The sync date for the GetModify calls, at ten o'clock on a given day. Rows in the tests
        /// below are dated before it, exactly at it or after it.
        /// </summary>
        static readonly DateTime Since = new DateTime(2026, 6, 1, 10, 0, 0);

        [Fact]
        public void CitiesGetAll()
        {
            using (Api api = new Api())
            {
                // The sync body is needed even for a full list, because these routes check the
                // salesperson's password first.
                api.Sql("INSERT INTO cidade (id, descricao, uf, codnacional) VALUES (1, 'CURITIBA', 'PR', 4106902), (2, 'SANTOS', 'SP', 3548500)");
                JToken cities = api.Call("api/Cities/GetAll", Api.Sync());
                Assert.Equal(new[] { 1, 2 }, Api.Ids(cities));
                // The state column uf is passed through under the same name.
                Assert.Equal("SP", (string)cities.Single(c => (int)c["id"] == 2)["uf"]);
            }
        }

        [Fact]
        public void ConfigurationsGiveEachModeItsSettings()
        {
            using (Api api = new Api())
            {
                // Sets one column for each field that the three configuration replies are expected
                // to carry.
                api.Sql("UPDATE configuracoes SET idnAppSincronizaComanda = 1, idEmitentePadraoApp = 3, versaoMinimaAppComandas = 11, versaoMinimaAppPedidos = 12, " +
                        "versaoMinimaAppOS = 13, idOperacaoPadraoApp = 5, idOperacaoDelivery = 6, idnAppSincronizarApenasParceirosDoVendedor = 1");
                // These routes take no body, so Call sends a GET.
                JToken comanda = api.Call("api/Configurations/GetComanda");
                JToken pedido = api.Call("api/Configurations/GetPedido");
                JToken os = api.Call("api/Configurations/GetOS");

                Assert.True((bool)comanda["idnSincronizaComanda"]);
                Assert.Equal(3, (int)comanda["idFilialApp"]);
                Assert.Equal(6, (int)comanda["idOperacaoDelivery"]);
                // numeroMesaInicial and numeroMesaFinal are not touched by the update above, so
                // these values come from the fresh database and the service.
                Assert.Equal(1, (int)comanda["numeroMesaInicial"]);
                Assert.Equal(10, (int)comanda["numeroMesaFinal"]);
                // Each mode reads its own minimum-version column: 11 for comanda, 12 for pedido
                // and 13 for OS.
                Assert.Equal(new[] { 11, 12, 13 }, new[] { comanda, pedido, os }.Select(c => (int)c["versaoMinimaApp"]));
                Assert.Equal(5, (int)pedido["idOperacaoApp"]);
                // The configuration flag idnAppSincronizarApenasParceirosDoVendedor reaches the
                // app renamed as idnAppListarApenasParceirosDoVendedor.
                Assert.True((bool)os["idnAppListarApenasParceirosDoVendedor"]);
            }
        }

        [Fact]
        public void ObservationsGetAll()
        {
            using (Api api = new Api())
            {
                api.Sql("INSERT INTO ObservacoesPreDefinidas (descricao) VALUES ('SEM CEBOLA'), ('BEM PASSADO')");
                JToken observations = api.Call("api/Observations/GetAll", Api.Sync());
                // Comparing the raw sequence, without sorting, pins the reply order to the order
                // of insertion.
                Assert.Equal(new[] { "SEM CEBOLA", "BEM PASSADO" }, observations.Select(o => (string)o["descricao"]));
            }
        }

        [Fact]
        public void PaymentConditionsSyncOnlyStrictlyLaterChanges()
        {
            using (Api api = new Api())
            {
                // Row 1 is a month before Since, row 2 is exactly at Since and row 3 is one second
                // after it. Their idnUtilizaApp values are 1, NULL and 0.
                api.Sql("INSERT INTO CondicaoPagamento (id, descricao, idnUtilizaApp, dataUltimaAlteracao) VALUES " +
                        "(1, 'A VISTA', 1, '2026-05-01 00:00:00'), (2, '30 DIAS', NULL, '2026-06-01 10:00:00'), (3, '30/60', 0, '2026-06-01 10:00:01')");
                JToken all = api.Call("api/PaymentConditions/GetAll", Api.Sync());
                Assert.Equal(new[] { 1, 2, 3 }, Api.Ids(all));
                // all[0] and all[1] index the reply as sent, so these two assertions assume that
                // it lists id 1 and then id 2.
                Assert.True((bool)all[0]["idnUtilizaApp"]);
                // A NULL idnUtilizaApp comes back as false rather than null.
                Assert.False((bool)all[1]["idnUtilizaApp"]);

                JToken changed = api.Call("api/PaymentConditions/GetModify", Api.Sync(Since));
                // Only row 3 passes: the row changed exactly at Since is left out, so the
                // comparison is strictly later.
                Assert.Equal(new[] { 3 }, Api.Ids(changed));
            }
        }

        [Fact]
        public void PaymentFormsSync()
        {
            using (Api api = new Api())
            {
                // DINHEIRO is dated before Since and PIX the day after it, so GetModify must send
                // PIX alone.
                api.Sql("INSERT INTO FormaPagamento (id, descricao, dataUltimaAlteracao) VALUES (1, 'DINHEIRO', '2026-05-01 00:00:00'), (2, 'PIX', '2026-06-02 00:00:00')");
                Assert.Equal(new[] { 1, 2 }, Api.Ids(api.Call("api/PaymentForms/GetAll", Api.Sync())));
                JToken changed = api.Call("api/PaymentForms/GetModify", Api.Sync(Since));
                Assert.Equal("PIX", (string)changed.Single()["descricao"]);
            }
        }

        [Fact]
        public void ProductComplementsSyncWithTheirGroups()
        {
            using (Api api = new Api())
            {
                // Complement 1 belongs to group 10, and complement 2 belongs to groups 10 and 11,
                // which checks a complement in two groups.
                api.Sql("INSERT INTO ProdutoComplemento (id, descricao, valor, dataUltimaAlteracao) VALUES (1, 'BACON', 3.5, '2026-05-01 00:00:00'), (2, 'QUEIJO', 2, '2026-06-02 00:00:00');" +
                        "INSERT INTO ProdutoComplementoGrupo (idProdutoComplemento, idProdutoGrupo) VALUES (1, 10), (2, 10), (2, 11)");
                JToken all = api.Call("api/ProductComplements/GetAll", Api.Sync());
                // The decimal price comes through exactly as stored.
                Assert.Equal(3.5m, (decimal)all.Single(c => (int)c["id"] == 1)["valor"]);
                // Each complement carries its group links in a nested productComplementGroups
                // list, read here by idProdutoGrupo.
                Assert.Equal(new[] { 10 }, Api.Ids(all.Single(c => (int)c["id"] == 1)["productComplementGroups"], "idProdutoGrupo"));

                JToken changed = api.Call("api/ProductComplements/GetModify", Api.Sync(Since)).Single();
                Assert.Equal(2, (int)changed["id"]);
                Assert.Equal(new[] { 10, 11 }, Api.Ids(changed["productComplementGroups"], "idProdutoGrupo"));
            }
        }

        [Fact]
        public void ProductObservationsSyncWithTheirGroups()
        {
            using (Api api = new Api())
            {
                api.Sql("INSERT INTO ProdutoObservacao (id, descricao, dataUltimaAlteracao) VALUES (1, 'SEM SAL', '2026-05-01 00:00:00'), (2, 'GELADO', '2026-06-02 00:00:00');" +
                        "INSERT INTO ProdutoObservacaoGrupo (idProdutoObservacao, idProdutoGrupo) VALUES (2, 20)");
                JToken all = api.Call("api/ProductObservations/GetAll", Api.Sync());
                // An observation with no group link still carries an empty list rather than null.
                Assert.Empty(all.Single(o => (int)o["id"] == 1)["productObservationGroups"]);

                JToken changed = api.Call("api/ProductObservations/GetModify", Api.Sync(Since)).Single();
                Assert.Equal("GELADO", (string)changed["descricao"]);
                Assert.Equal(20, (int)changed["productObservationGroups"].Single()["idProdutoGrupo"]);
            }
        }

        [Fact]
        public void ProductUnitsSync()
        {
            using (Api api = new Api())
            {
                // Both units belong to product 5. The conversion factors 12 and 0.125 check that
                // fractions survive.
                api.Sql("INSERT INTO produtoUnidade (id, idProduto, unidademedida, fatorConversao, dataUltimaAlteracao) VALUES (1, 5, 'CX', 12, '2026-05-01 00:00:00'), (2, 5, 'FD', 0.125, '2026-06-02 00:00:00')");
                Assert.Equal(new[] { 1, 2 }, Api.Ids(api.Call("api/ProductUnits/GetAll", Api.Sync())));
                JToken changed = api.Call("api/ProductUnits/GetModify", Api.Sync(Since)).Single();
                // The column unidademedida comes back camel-cased as unidadeMedida.
                Assert.Equal("FD", (string)changed["unidadeMedida"]);
                Assert.Equal(0.125m, (decimal)changed["fatorConversao"]);
            }
        }

        [Fact]
        public void ProductGroupsSync()
        {
            using (Api api = new Api())
            {
                api.Sql("INSERT INTO produtoGrupo (id, descricao, idGrupoPai, codigoGrupo, dscAgrupamento, nivel, dataUltimaAlteracao) VALUES " +
                        "(1, 'BEBIDAS', NULL, '01', 'GERAL', 1, '2026-05-01 00:00:00'), (2, 'SUCOS', 1, '01.01', 'GERAL', 2, '2026-06-02 00:00:00')");
                JToken all = api.Call("api/ProductGroups/GetAll", Api.Sync());
                // A top-level group with a NULL parent is sent with idGrupoPai 0.
                Assert.Equal(0, (int)all.Single(g => (int)g["id"] == 1)["idGrupoPai"]);

                JToken changed = api.Call("api/ProductGroups/GetModify", Api.Sync(Since)).Single();
                Assert.Equal(1, (int)changed["idGrupoPai"]);
                Assert.Equal(2, (int)changed["nivel"]);
                // The column dscAgrupamento reaches the app renamed as descricaoAgrupamento.
                Assert.Equal("GERAL", (string)changed["descricaoAgrupamento"]);
            }
        }

        [Fact]
        public void RemovedRegistersSendUnitDeletionsAtOrAfterTheDate()
        {
            using (Api api = new Api())
            {
                // Row 1 is one second before Since's day, row 2 is exactly at Since, row 3 is a
                // later product deletion and row 4 is a later unit deletion.
                api.Sql("INSERT INTO RegistrosRemovidos (idRegistroExcluido, indTipoRegistro, dataExclusao) VALUES " +
                        "(1, 'ProdutoUnidade', '2026-05-31 23:59:59'), (2, 'ProdutoUnidade', '2026-06-01 10:00:00'), (3, 'Produto', '2026-06-02 00:00:00'), (4, 'ProdutoUnidade', '2026-06-02 00:00:00')");
                JToken removed = api.Call("api/RemovedRegisters/GetAll", Api.Sync(Since));
                // The reply is 2 and 4, so this cutoff is inclusive, unlike GetModify's, and
                // records that are not ProdutoUnidade are dropped. The field idRegistroExcluido is
                // sent as idRegistro.
                Assert.Equal(new[] { 2, 4 }, Api.Ids(removed, "idRegistro"));
                Assert.All(removed, r => Assert.Equal("ProdutoUnidade", (string)r["tipoRegistro"]));
            }
        }

        [Fact]
        public void ServicesSync()
        {
            using (Api api = new Api())
            {
                api.Sql("INSERT INTO Servico (id, descricao, valorAVista, dataUltimaAlteracao) VALUES (1, 'INSTALACAO', 80, '2026-05-01 00:00:00'), (2, 'REVISAO', 45.9, '2026-06-02 00:00:00')");
                Assert.Equal(new[] { 1, 2 }, Api.Ids(api.Call("api/Services/GetAll", Api.Sync())));
                JToken changed = api.Call("api/Services/GetModify", Api.Sync(Since)).Single();
                // The cash price valorAVista is sent as preco.
                Assert.Equal(45.9m, (decimal)changed["preco"]);
            }
        }
    }
}
