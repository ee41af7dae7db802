/*
 * Covers the Orders routes in the app's three modes (service orders, sales orders and tabs) and
 * for the web shop routes. xUnit builds a new class instance for each test, and each instance
 * holds its own fresh Api. Helpers seed the configuration and catalogue, build request bodies and
 * flatten database rows or JSON paths into "a|b" strings, so that each assertion compares a whole
 * record at once. The sync tests trace which rows GetAll and GetModify list, how new orders are
 * numbered and what is written for their items.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalvaRa.Tests
{
    /// <summary>
    /// Disposing the Api after each test deletes that test's database folder.
    /// </summary>
    public class OrderTests : IDisposable
    {
        readonly Api api = new Api();

        public void Dispose() { api.Dispose(); }

        /// <summary>
        /// The invariant culture keeps the text in the form the SQLite date columns are compared
        /// in, whatever the machine's culture.
        /// </summary>
        static string D(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>The columns (space separated) of the rows of a table, as "a|b" joined by ';'.</summary>
        string Get(string cols, string from)
        {
            // For "id numeroMesa" this builds ifnull(id, '')||'|'||ifnull(numeroMesa, ''), so NULL
            // columns show as empty fields. group_concat then joins the rows with ';'.
            string row = string.Join("||'|'||", cols.Split(' ').Select(c => "ifnull(" + c + ", '')"));
            // With no rows group_concat gives NULL, and Convert.ToString turns that into an empty
            // string.
            return Convert.ToString(api.Sql("SELECT group_concat(" + row + ", ';') FROM " + from), CultureInfo.InvariantCulture);
        }

        /// <summary>JSON values at the paths (space separated), as "a|b".</summary>
        static string J(JToken t, string paths) { return string.Join("|", paths.Split(' ').Select(p => (string)t.SelectToken(p))); }

        /// <summary>
        /// Unlike Api.Ids, this keeps the reply order, which the tests assert on.
        /// </summary>
        static int[] Ids(JToken orders) { return orders.Select(o => (int)o["idBD"]).ToArray(); }

        /// <summary>Service orders with the columns given, after the NOT NULL dates and values.</summary>
        void Os(string cols, params string[] rows)
        {
            // The fixed values for each row: products 20 less a discount of 2 gives 18, services
            // 50, a total of 70 less 2 gives 68. The caller's columns and values are added after
            // them.
            api.Sql("INSERT INTO OrdemServico (dataHora, valorProdutos, valorServicos, valorTotal, descontoProdutos, descontoServicos, descontoTotal, totalProdutos, totalServicos, totalGeralLiquido, " + cols + ") VALUES " +
                string.Join(",", rows.Select(r => "('2025-03-10 14:20:30', 20, 50, 70, 2, 0, 2, 18, 50, 68, " + r + ")")));
        }

        JToken GetAll() { return api.Call("api/Orders/GetAll", Api.Sync()); }

        JToken GetModify(DateTime since, params object[] pedidos)
        {
            // Pedidos carries the orders the app is saving. With none, the call only lists changes
            // since the date.
            return api.Call("api/Orders/GetModify", new { usuario = "7", senha = "s3nha", dataUltimaSincronizacao = since, Pedidos = pedidos });
        }

        /// <summary>Configuration, customer 20, products 1 (variant 4) and 2, service 3.</summary>
        void Seed(string config)
        {
            // The configuration change is run with the seed inserts in one Sql call.
            api.Sql("UPDATE configuracoes SET " + config + ";" +
                "INSERT INTO parceiro (id, razaosocial, cpfcnpj, idnCliente) VALUES (20, 'CLIENTE', '12345678901', 1);" +
                "INSERT INTO produto (id, descricao, ucom) VALUES (1, 'PARAFUSO', 'CX'), (2, 'PIZZA', 'UN');" +
                "INSERT INTO ProdutoClassificacao (id, idProduto, sequencia, descricao, ucom) VALUES (4, 1, 2, 'INOX', 'PC');" +
                "INSERT INTO Servico (id, descricao, valorAVista) VALUES (3, 'MONTAGEM', 50)");
        }

        /// <summary>
        /// Three screws of variant 4 at 10 give 30, and with a discount of 3 the stored total is
        /// 27.
        /// </summary>
        static readonly object Screws = new { idProduto = 1, idProdutoClasse = 4, descricao = "PARAFUSO", qtd = 3, vlrUnitario = 10, vlrTotal = 30, vlrDesconto = 3 };

        static object NewOs(params object[] products)
        {
            // The date and the time are sent apart and stored together as dataHora. The single
            // service line is 50 with a discount of 5.
            return new { idParceiro = 20, dataPedido = new DateTime(2025, 3, 11), horaPedido = new TimeSpan(9, 15, 0), orderProducts = products,
                orderServices = new[] { new { idServico = 3, descricao = "MONTAGEM", qtd = 1, vlrUnitario = 50, vlrTotal = 50, vlrDesconto = 5 } } };
        }

        [Fact]
        public void ServiceOrderSyncListsTheSalespersonsOrdersAndCreatesOrdersWithProductsAndServices()
        {
            Seed("idnAppSincronizaOS = 1");
            // Order 5 belongs to salesperson 7 and order 6 to salesperson 8. Both changed within
            // the last minute.
            Os("id, numeroOS, idParceiro, idRepresentante, status, dataUltimaAlteracao", "5, 15, 20, 7, 'Aberta', '" + D(DateTime.Now.AddMinutes(-1)) + "'", "6, 16, 20, 8, 'Aberta', '" + D(DateTime.Now) + "'");
            api.Sql("INSERT INTO OrdemServicoProduto (idOrdemServico, idProduto, idProdutoClassificacao, descricaoProduto, quantidade, precoUnitario, valor, desconto, total, custoTotal, dataHora) " +
                "VALUES (5, 1, 4, 'PARAFUSO', 2, 10, 20, 2, 18, 0, '2025-03-10 14:20:30');" +
                "INSERT INTO OrdemServicoServico (idOrdemServico, idServico, descricaoServico, quantidade, precoUnitario, valor, desconto, total, custoTotal, dataHora) " +
                "VALUES (5, 3, 'MONTAGEM', 2, 25, 50, 0, 50, 0, '2025-03-10 14:20:30')");

            JToken all = GetAll();
            // Only salesperson 7's order is listed.
            Assert.Equal(new[] { 5 }, Ids(all));
            // numeroOS becomes numeroPedido, horaPedido is the time part of dataHora, and
            // valorPedido is totalGeralLiquido (68).
            Assert.Equal("15|CLIENTE|14:20:30|True|False|68", J(all[0], "numeroPedido descricaoParceiro horaPedido idnOrdemServico idnFaturadoEncerrado valorPedido"));
            // The item row has no sequence, so sequenciaClassificacao 2 comes from variant 4.
            // vlrTotal is the net total of 18.
            Assert.Equal("1|4|2|2|10|2|18|5", J(all[0]["orderProducts"][0], "idProduto idProdutoClasse sequenciaClassificacao qtd vlrUnitario vlrDesconto vlrTotal idPedidoBD"));
            Assert.Equal("3|MONTAGEM|25|50", J(all[0]["orderServices"][0], "idServico descricao vlrUnitario vlrTotal"));

            // The sync date is now, so order 5, changed a minute ago, is listed again before the
            // new order.
            JToken reply = GetModify(DateTime.Now, NewOs(Screws));
            // The new order gets id 7, after the highest existing id 6.
            Assert.Equal(new[] { 5, 7 }, Ids(reply));
            Assert.Equal("10|25", J(reply[0], "orderProducts[0].vlrUnitario orderServices[0].vlrUnitario"));
            // With numbering per operation off, numeroPedido is the new id, and every item points
            // back to it.
            Assert.Equal("7|7|7", J(reply[1], "numeroPedido orderProducts[0].idPedidoBD orderServices[0].idPedidoBD"));
            // Worked totals: products 30 plus services 50 gives 80, the discounts 3 plus 5 give 8,
            // and the net total is 72. The salesperson becomes idRepresentante.
            Assert.Equal("7|1|7|20|2025-03-11 09:15:00|30|50|80|8|72|Aberta", Get("numeroOS serieOS idRepresentante idParceiro dataHora valorProdutos valorServicos valorTotal descontoTotal totalGeralLiquido status", "OrdemServico WHERE id = 7"));
            // For service orders the unit, CX, is taken from product 1 and not from variant 4's
            // PC. The total is 30 − 3 = 27.
            Assert.Equal(reply[1]["orderProducts"][0]["idBD"] + "|4|CX|3|10|30|3|27", Get("id idProdutoClassificacao ucom quantidade precoUnitario valor desconto total", "OrdemServicoProduto WHERE idOrdemServico = 7"));
            // 50 less the discount of 5 leaves a service total of 45.
            Assert.Equal(reply[1]["orderServices"][0]["idBD"] + "|3|MONTAGEM|50|5|45", Get("id idServico descricaoServico valor desconto total", "OrdemServicoServico WHERE idOrdemServico = 7"));
        }

        [Fact]
        public void ServiceOrderGetModifyListsOrdersChangedStrictlyAfterFiveMinutesBeforeTheDateOrYesterday()
        {
            Seed("idnAppSincronizaOS = 1");
            // The rows changed relative to since are: 1 at −4 minutes, 2 at −5, 3 at −6, 4 at
            // since but for salesperson 8, 5 at −4 minutes before yesterday's start and 6 at −6
            // minutes before it.
            DateTime since = new DateTime(2025, 3, 10, 12, 0, 0), yesterday = DateTime.Today.AddDays(-1);
            DateTime[] changed = { since.AddMinutes(-4), since.AddMinutes(-5), since.AddMinutes(-6), since, yesterday.AddMinutes(-4), yesterday.AddMinutes(-6) };
            Os("id, idParceiro, idRepresentante, dataUltimaAlteracao", changed.Select((c, i) => (i + 1) + ", 20, " + (i == 3 ? 8 : 7) + ", '" + D(c) + "'").ToArray());

            // The cutoff is since less five minutes and is strict, so row 2, exactly five minutes
            // before, is left out. Rows 5 and 6 are far later than since.
            Assert.Equal(new[] { 1, 5, 6 }, Ids(GetModify(since)));
            // With no date the cutoff becomes the start of yesterday less five minutes: row 5 at
            // −4 minutes passes and row 6 at −6 minutes does not.
            Assert.Equal(new[] { 5 }, Ids(GetModify(DateTime.MinValue)));
        }

        [Fact]
        public void ServiceOrderNumberIsItsIdOrTheNextOfItsBranchOperationAndSeries()
        {
            Seed("idnAppSincronizaOS = 1");
            // Both operations 3 and 4 use series B. Operator 9 is the default that is written to
            // new service orders.
            api.Sql("UPDATE configuracoes SET idnUtilizarNumeracaoOsPorOperacao = 1, idEmitentePadraoApp = 1, idOperacaoPadraoApp = 3, idOperadorPadraoOSApp = 9;" +
                "INSERT INTO operacao (id, serie) VALUES (3, 'B'), (4, 'B')");
            // The existing numbers are 10 for branch 1, operation 3, series B; 50 for operation 4;
            // 70 for branch 2; and 80 for series 1.
            Os("idEmitente, idOperacao, serieOS, numeroOS", "1, 3, 'B', 10", "1, 4, 'B', 50", "2, 3, 'B', 70", "1, 3, '1', 80");
            JToken made = GetModify(DateTime.Now, NewOs(Screws))[0];
            // Only the row that matches branch, operation and series (10) counts, so the new
            // number is 11 rather than 51, 71 or 81.
            Assert.Equal(11, (int)made["numeroPedido"]);
            Assert.Equal("11|B|1|3|9", Get("numeroOS serieOS idEmitente idOperacao idOperador", "OrdemServico WHERE id = " + made["idBD"]));

            // An operation that does not exist numbers in series 1.
            api.Sql("UPDATE configuracoes SET idOperacaoPadraoApp = 99");
            made = GetModify(DateTime.Now, NewOs(Screws))[0];
            // Unknown operation 99 gives series 1 and number 1. The row numbered 80 in series 1 is
            // not counted, because it belongs to operation 3.
            Assert.Equal("1|1", Get("numeroOS serieOS", "OrdemServico WHERE id = " + made["idBD"]));
        }

        [Fact]
        public void ServiceOrderSkipsUnknownProducts()
        {
            Seed("idnAppSincronizaOS = 1");
            object unknown = new { idProduto = 99, descricao = "SUMIU", qtd = 1, vlrUnitario = 100, vlrTotal = 100, vlrDesconto = 0 };
            JToken made = GetModify(DateTime.Now, NewOs(Screws, unknown))[0];
            // Product 99 is not in the produto table, so it is dropped from both the reply and the
            // stored items while the rest of the order is kept.
            Assert.Equal(new[] { 1 }, made["orderProducts"].Select(p => (int)p["idProduto"]));
            Assert.Equal("1", Get("idProduto", "OrdemServicoProduto"));
        }

        [Fact]
        public void SalesOrderSyncListsTheSalespersonsOrdersAndCreatesOrdersNumberedAfterTheBranchsHighest()
        {
            Seed("idnAppSincronizaPedido = 1, idEmitentePadraoApp = 1");
            // 1 listed by both routes, 2 another branch and seller, 3 a tab, 4 changed exactly 5 minutes before the date
            api.Sql("INSERT INTO pedido (id, numeroPedido, tipoPedido, idEmitente, idParceiro, idParceiroVendedor, dataPedido, observacao, idnPreVendaComanda, dataUltimaAlteracao) VALUES " +
                "(1, 41, 1, 1, 20, 7, '2025-03-10 08:30:00', 'URGENTE', 0, '2025-03-10 09:01:00'), (2, 99, 1, 2, 20, 8, '2025-03-10 08:30:00', null, null, null)," +
                "(3, 7, 1, 1, 20, 7, '2025-03-10 09:00:00', null, 1, null), (4, 8, 1, 1, 20, 7, '2025-03-10 09:00:00', null, null, '2025-03-10 09:00:00');" +
                "INSERT INTO pedidoProduto (idPedido, idProduto, descricao, qcom, vuncom, vprod, vDesc) VALUES (1, 1, 'PARAFUSO', 2, 15, 30, 3)");

            // Order 1 is listed. Order 4 is listed too: GetAll does not apply the change-date
            // cutoff.
            JToken all = GetAll();
            Assert.Equal(new[] { 1, 4 }, Ids(all));
            // valorPedido is the item value less its discount, 30 − 3 = 27, and horaPedido is the
            // time part of dataPedido.
            Assert.Equal("41|URGENTE|08:30:00|27|3|1|2|15|30", J(all[0], "numeroPedido observacao horaPedido valorPedido valorDesconto orderProducts[0].idProduto orderProducts[0].qtd orderProducts[0].vlrUnitario orderProducts[0].vlrTotal"));

            object order = new { idParceiro = 20, idOperacao = 2, idCondicaoPagamento = 3, idFormaPagamento = 4, dataPedido = new DateTime(2025, 3, 11), horaPedido = new TimeSpan(10, 0, 0),
                orderProducts = new[] { new { idProduto = 1, idProdutoClasse = 4, sequenciaClassificacao = 2, descricao = "PARAFUSO", qtd = 2, vlrUnitario = 15, vlrTotal = 30, vlrDesconto = 1 } } };
            // The sync date is 09:05, so the cutoff is 09:00. Order 1, changed at 09:01, is listed
            // again, and order 4, changed exactly at 09:00, is not.
            JToken reply = GetModify(new DateTime(2025, 3, 10, 9, 5, 0), order);
            Assert.Equal(new[] { 1, 5 }, Ids(reply));
            // The new number is 42: branch 1's highest is 41, while order 2's 99 belongs to branch
            // 2.
            Assert.Equal("42|" + Get("id", "pedidoProduto WHERE idPedido = 5"), J(reply[1], "numeroPedido orderProducts[0].idBD"));
            // The branch comes from configuration, the seller from usuario, and the operation,
            // payment condition and payment form from the body. The order is flagged as synced.
            Assert.Equal("42|1|20|7|2|3|4|2025-03-11 10:00:00|1", Get("numeroPedido idEmitente idParceiro idParceiroVendedor idOperacao idCondicao idForma dataPedido idnSincronizadoApp", "pedido WHERE id = 5"));
            // A new sales order gets a RECEBIDO status row stamped with its date and time.
            Assert.Equal("RECEBIDO|2025-03-11 10:00:00", Get("situacao dataHora", "pedidoStatus WHERE idPedido = 5"));
            // Unlike service orders, the sales item takes its unit, PC, from variant 4.
            Assert.Equal("4|2|PC|2|30|1", Get("idProdutoClassificacao sequenciaClassificacao ucom qcom vprod vDesc", "pedidoProduto WHERE idPedido = 5"));

            // The database fails on the item: the call answers an error and the order is not left without its items.
            api.Sql("CREATE TRIGGER falha BEFORE INSERT ON pedidoProduto BEGIN SELECT RAISE(FAIL, 'disco cheio'); END");
            Assert.Equal(HttpStatusCode.InternalServerError, api.Send("api/Orders/GetModify", new { usuario = "7", senha = "s3nha", Pedidos = new[] { order } }).StatusCode);
            // The highest id is still 5, so the failed item insert also undid the new order row.
            Assert.Equal(5L, api.Count("SELECT MAX(id) FROM pedido"));
        }

        [Fact]
        public void ModeSwitchPrefersServiceOrdersOverSalesOrdersAndWithNoModeSyncsNothing()
        {
            Seed("idnAppSincronizaOS = 1, idnAppSincronizaPedido = 1, idEmitentePadraoApp = 1");
            Os("id, idParceiro, idRepresentante", "5, 20, 7");
            api.Sql("INSERT INTO pedido (id, tipoPedido, idEmitente, idParceiro, idParceiroVendedor, dataPedido) VALUES (1, 1, 1, 20, 7, '2025-03-10 08:30:00')");
            // With both modes on, only the service order is listed.
            JToken all = GetAll();
            Assert.Equal("5|True", J(all.Single(), "idBD idnOrdemServico"));
            GetModify(DateTime.Now, NewOs(Screws));
            // The posted order was saved as a second service order, and no sales order was added.
            Assert.Equal("2|1", api.Count("SELECT COUNT(*) FROM OrdemServico") + "|" + api.Count("SELECT COUNT(*) FROM pedido"));

            api.Sql("UPDATE configuracoes SET idnAppSincronizaOS = 0, idnAppSincronizaPedido = 0, idnAppSincronizaComanda = 0");
            Assert.Empty(GetAll());
            // With every mode off, nothing is listed and the posted order is neither saved nor
            // returned.
            Assert.Empty(GetModify(DateTime.Now, NewOs(Screws)));
            Assert.Equal("2|1", api.Count("SELECT COUNT(*) FROM OrdemServico") + "|" + api.Count("SELECT COUNT(*) FROM pedido"));
        }

        /// <summary>
        /// Tab mode with branch 1 and operation 6 as the default pre-sale operation.
        /// </summary>
        const string TabMode = "idnAppSincronizaComanda = 1, idEmitentePadraoApp = 1, idOperacaoPadraoPreVenda = 6";

        static object NewTab(string mesa)
        {
            // One pizza item with a complement, an observation and a half flavour. The flavour has
            // its own complement and observation, so the test can check every nested table.
            return new { idVendedor = 7, numeroMesa = mesa, idnPreVenda = true, dataPedido = DateTime.Today, horaPedido = new TimeSpan(20, 0, 0),
                orderProducts = new[] { new { idProduto = 2, descricao = "PIZZA", qtd = 1, vlrUnitario = 50, vlrTotal = 50, idnPizza = true, tamanhoPizza = "G", idVendedor = 7,
                    orderProductComplements = new[] { new { idProdutoComplemento = 5, descricao = "BORDA", valor = 8 } },
                    orderProductObservations = new[] { new { idProdutoObservacao = 6, descricao = "BEM ASSADA" } },
                    orderProductPizzaFlavors = new[] { new { idProduto = 2, descricao = "CALABRESA", valor = 50, valorParte = 25, parte = 2, parteString = "1/2", idnSaborProdutoPrincipal = true,
                        orderProductPizzaFlavorsComplements = new[] { new { idProdutoComplemento = 5, descricao = "CATUPIRY", valor = 4 } },
                        orderProductPizzaFlavorsObservations = new[] { new { idProdutoObservacao = 6, descricao = "SEM CEBOLA" } } } } } } };
        }

        [Fact]
        public void TabSyncListsTodaysTabsCreatesATabAndAddsAndCancelsItemsOfAnExistingTab()
        {
            Seed(TabMode + ", idParceiroPadraoPreVenda = 20");
            // Tab 1, number 30 and table 12, is dated now. Its pizza item has one flavour, one
            // complement and one observation.
            api.Sql("INSERT INTO pedido (id, numeroPedido, tipoPedido, idEmitente, idParceiro, idParceiroVendedor, dataPedido, idnPreVendaComanda, numeroMesa) VALUES (1, 30, 1, 1, 20, 7, '" + D(DateTime.Now) + "', 1, '12');" +
                "INSERT INTO pedidoProduto (id, idPedido, idProduto, descricao, qcom, vuncom, vprod, idnPizza, tamanhoPizza) VALUES (1, 1, 2, 'PIZZA', 1, 40, 40, 1, 'G');" +
                "INSERT INTO PedidoProdutoPizzaSabores (idPedidoProduto, idProduto, descricao, vuncom, vuncomParte, partes, partesString) VALUES (1, 2, 'CALABRESA', 40, 20, 2, '1/2');" +
                "INSERT INTO PedidoProdutoComplemento (idPedidoProduto, idProdutoComplemento, descricao, valor) VALUES (1, 5, 'BORDA', 8);" +
                "INSERT INTO PedidoProdutoObservacao (idPedidoProduto, idProdutoObservacao, descricao) VALUES (1, 6, 'SEM CEBOLA')");

            JToken tab = GetAll().Single(), pizza = tab["orderProducts"][0];
            // idnPreVendaComanda is sent as idnPreVenda.
            Assert.Equal("1|12|True|1|True|G", J(tab, "idBD numeroMesa idnPreVenda orderProducts[0].idBD orderProducts[0].idnPizza orderProducts[0].tamanhoPizza"));
            // The flavour's partes and vuncomParte come back as parte and valorParte.
            Assert.Equal("CALABRESA|2|20|BORDA|8|SEM CEBOLA", J(pizza, "orderProductPizzaFlavors[0].descricao orderProductPizzaFlavors[0].parte orderProductPizzaFlavors[0].valorParte " +
                "orderProductComplements[0].descricao orderProductComplements[0].valor orderProductObservations[0].descricao"));

            // Last is the new tab, because the existing tab 1 is listed before it.
            JToken made = GetModify(DateTime.MinValue, NewTab("15")).Last;
            string id = (string)made["idBD"], item = (string)made["orderProducts"][0]["idBD"];
            // The tab number continues the branch's highest number, 30 + 1.
            Assert.Equal(31, (int)made["numeroPedido"]);
            // The customer comes from idParceiroPadraoPreVenda and the operation from
            // idOperacaoPadraoPreVenda.
            Assert.Equal("31|20|7|6|1|1|15", Get("numeroPedido idParceiro idParceiroVendedor idOperacao idnPreVendaComanda idnSincronizadoApp numeroMesa", "pedido WHERE id = " + id));
            // An item added by the app is flagged idnIncluidoApp = 1.
            Assert.Equal(item + "|2|G|1|50|1", Get("id idProduto tamanhoPizza idnPizza vprod idnIncluidoApp", "pedidoProduto WHERE idPedido = " + id));
            Assert.Equal("BORDA|8", Get("descricao valor", "PedidoProdutoComplemento WHERE idPedidoProduto = " + item));
            Assert.Equal("BEM ASSADA", Get("descricao", "PedidoProdutoObservacao WHERE idPedidoProduto = " + item));
            // The flavour is stored with its own complement and observation rows, linked through
            // the flavour's id.
            Assert.Equal("CALABRESA|25|2|CATUPIRY|4|SEM CEBOLA", Get("s.descricao s.vuncomParte s.partes c.descricao c.valor o.descricao", "PedidoProdutoPizzaSabores s " +
                "JOIN PedidoProdutoPizzaSaborComplemento c ON c.idPedidoProdutoPizzaSabor = s.id JOIN PedidoProdutoPizzaSaborObservacao o ON o.idPedidoProdutoPizzaSabor = s.id WHERE s.idPedidoProduto = " + item));

            // This update names tab 1. It cancels item 1 and adds a new item, which is marked by
            // idBD 0.
            object update = new { idBD = 1, numeroMesa = "12", idnEmFechamento = true, orderProducts = new object[] {
                new { idBD = 1, idProduto = 2, idnCancelado = true }, new { idBD = 0, idProduto = 1, descricao = "PARAFUSO", qtd = 2, vlrUnitario = 6, vlrTotal = 12 } } };
            JToken updated = GetModify(DateTime.Now, update).Last;
            // idnEmFechamento is stored as comandaEmFechamento.
            Assert.Equal("1|12|1", Get("id numeroMesa comandaEmFechamento", "pedido WHERE id = 1"));
            // The old item is only flagged as cancelled and keeps its value of 40. The new item
            // takes the unit CX from product 1 and has a value of 12.
            Assert.Equal("1|1|0||40;" + updated["orderProducts"][1]["idBD"] + "|0|0|CX|12", Get("id idnCancelado idnImpresso ucom vprod", "pedidoProduto WHERE idPedido = 1"));

            // A tab the server no longer has is passed over, and the rest of the call goes on.
            Assert.Equal("16", (string)GetModify(DateTime.Now, new { idBD = 99, numeroMesa = "3" }, NewTab("16")).Last["numeroMesa"]);
            // No tab was made for the unknown id 99 or its table 3.
            Assert.Equal("12;15;16", Get("numeroMesa", "pedido"));
        }

        [Fact]
        public void TabSyncWithNoDefaultCustomerListsTabsWithoutCustomer()
        {
            // No default customer is configured for tabs here.
            Seed(TabMode);
            GetModify(DateTime.MinValue, NewTab("15"));
            // First is tab 15, made by the previous call and listed again in this reply.
            JToken tab = GetModify(DateTime.MinValue, NewTab("16")).First;
            // A tab without a customer has an empty descricaoParceiro.
            Assert.Equal("15|", J(tab, "numeroMesa descricaoParceiro"));
            Assert.Equal(new[] { "15", "16" }, GetAll().Select(t => (string)t["numeroMesa"]));
        }

        [Fact]
        public void TabSyncListsOpenTabsFromYesterdayOnAndTabsChangedFromYesterdayOn()
        {
            // Every other tab test sets a default customer in the same way.
            Seed(TabMode + ", idParceiroPadraoPreVenda = 20");
            // 1 open, 2 yesterday, 3 the day before, 4 cancelled, 5 invoiced, 6 delivery not synced, 7 delivery synced, 8 plain sales order
            api.Sql(("INSERT INTO pedido (id, idParceiro, dataPedido, idnPreVendaComanda, idnPedidoDelivery, idnSincronizadoApp, idnCancelado, idnFaturado, dataUltimaAlteracao) VALUES " +
                "(1, 20, 'N', 1, 0, 1, 0, 0, 'N'), (2, 20, 'Y', 1, null, null, null, null, 'Y0'), (3, 20, 'B', 1, 0, 1, 0, 0, 'B'), (4, 20, 'N', 1, 0, 1, 1, 0, 'N'), " +
                "(5, 20, 'N', 1, 0, 1, 0, 1, 'N'), (6, 20, 'N', 0, 1, 0, 0, 0, 'N'), (7, 20, 'N', 0, 1, 1, 0, 0, 'N'), (8, 20, 'N', 0, 0, 1, 0, 0, 'N')")
                .Replace("'N'", "'" + D(DateTime.Now) + "'").Replace("'Y'", "'" + D(DateTime.Today.AddSeconds(-1)) + "'")
                .Replace("'Y0'", "'" + D(DateTime.Today.AddDays(-1)) + "'").Replace("'B'", "'" + D(DateTime.Today.AddDays(-1).AddSeconds(-1)) + "'"));

            // Listed are open tabs dated from yesterday on, and the delivery order already synced.
            // Left out are the tab from the day before (3), cancelled (4), invoiced (5), the
            // unsynced delivery (6) and the plain sales order (8). The NULL flags of row 2 count
            // as not set.
            Assert.Equal(new[] { 1, 2, 7 }, Ids(GetAll()));
            // Changed tabs are sent even when they are cancelled or invoiced. Row 3 changed after
            // the date three days ago, yet it is left out, so changes count only from yesterday
            // on.
            Assert.Equal(new[] { 1, 2, 4, 5, 7 }, Ids(GetModify(DateTime.Now.AddDays(-3))));
        }

        /// <summary>
        /// Web orders take branch 1 and operation 2 from configuration.
        /// </summary>
        const string WebMode = "idEmitentePadraoApp = 1, idOperacaoPadraoApp = 2";

        static object Key(string code, string key = Api.Key4aw) { return new { codeOrder = code, palavraChave = key }; }

        static object Batch(params object[] pedidos) { return new { palavraChave = Api.Key4aw, Pedidos = pedidos }; }

        static object Web(string code, object customer = null, decimal desconto = 0, params object[] items)
        {
            // When no items are given, one item is sent: product code 1-0, quantity 1, price 10.
            // The customer, if any, goes in a one-element orderCustomer list.
            return new { codeOrder = code, dataPedido = new DateTime(2025, 3, 12, 10, 0, 0), desconto, orderCustomer = customer == null ? null : new[] { customer },
                orderProducts = items.Length > 0 ? items : new[] { Item("1-0", 1, 10) } };
        }

        static object Item(string cod, decimal qtd, decimal preco) { return new { codProduto = cod, qtd, preco }; }

        string SendOrders(params object[] pedidos) { return (string)api.Call("api/Orders/SendOrders", Batch(pedidos)); }

        [Fact]
        public void SendOrdersStoresTheOrderThenSearchAndCancelFindItByItsCode()
        {
            Seed(WebMode);
            // City 9 carries the national code that the customer sends. Existing order 41 sets the
            // branch's highest number.
            api.Sql("INSERT INTO cidade (id, descricao, codnacional) VALUES (9, 'RECIFE', 2611606); INSERT INTO pedido (id, numeroPedido, tipoPedido, idEmitente) VALUES (1, 41, 1, 1)");
            object customer = new { razaoSocial = " loja nova ltda ", cpfCnpj = "12.345.678/0001-90", logradouro = "rua a", cep = "50.000-000", telefone = "(81)3333-4444", codCidadeIbge = 2611606 };
            object order = new { codeOrder = "W-1", dataPedido = new DateTime(2025, 3, 12, 10, 0, 0), observacao = "ENTREGAR", frete = 7.5m, desconto = 4m,
                orderCustomer = new[] { customer }, orderProducts = new[] { Item("1-4", 2, 15), Item("2-0", 1, 10) } };
            Assert.Equal("true", SendOrders(order));

            // The number is 41 + 1. The shop code is kept in numeroPedidoEcommerce, plataforma is
            // set to 4aw, and the new customer is 21. Web orders are not flagged as synced.
            Assert.Equal("42|W-1|4aw|1|2|21|7.5|ENTREGAR|0|0|2025-03-12 10:00:00", Get("numeroPedido numeroPedidoEcommerce plataforma idEmitente idOperacao idParceiro vFrete observacao idnSincronizadoApp idnCancelado dataPedido", "pedido WHERE id = 2"));
            Assert.Equal("RECEBIDO", Get("situacao", "pedidoStatus WHERE idPedido = 2"));
            // The name is trimmed and uppercased and is also used as fantasia. Punctuation is
            // stripped from the tax id, postcode and phone, and 14 digits give the type J. The
            // city is found by its national code.
            Assert.Equal("LOJA NOVA LTDA|LOJA NOVA LTDA|12345678000190|J|RUA A|50000000|8133334444|9|1058|1", Get("razaosocial fantasia cpfcnpj tipopessoa logradouro cep telefone idCidade idPais idnCliente", "parceiro WHERE id = 21"));
            // The discount of 4 is split by item value, 30 and 10 out of 40, giving 3 and 1. The
            // variant item joins the product and variant names.
            Assert.Equal("1|PARAFUSO - INOX|PC|2|30|3;2|PIZZA|UN||10|1", Get("sequenciaItem descricao ucom sequenciaClassificacao vprod vDesc", "pedidoProduto WHERE idPedido = 2"));

            Assert.Equal("true", (string)api.Call("api/Orders/SearchOrder", Key("W-1")));
            Assert.Equal("false", (string)api.Call("api/Orders/SearchOrder", Key("W-9")));
            // An unknown code gives the text nao encontrado rather than false.
            Assert.Equal("nao encontrado", (string)api.Call("api/Orders/CancelOrder", Key("W-9")));
            Assert.Equal("true", (string)api.Call("api/Orders/CancelOrder", Key("W-1")));
            // Only order 2 is cancelled; order 1's NULL flag shows as an empty field.
            Assert.Equal(";1", Get("idnCancelado", "pedido"));
        }

        [Fact]
        public void SendOrdersRefusesAMissingBranchOrOperationARepeatedCodeAndAWrongKey()
        {
            Seed("idEmitentePadraoApp = null");
            // The branch check comes first and answers with an error text, not an HTTP error.
            Assert.Equal("erro. Filial nao definida nas configuracoes", SendOrders(Web("W-1")));
            api.Sql("UPDATE configuracoes SET idEmitentePadraoApp = 1");
            Assert.Equal("erro. Operacao nao definida nas configuracoes", SendOrders(Web("W-1")));
            // Neither refusal stored an order.
            Assert.Equal(0L, api.Count("SELECT COUNT(*) FROM pedido"));

            api.Sql("UPDATE configuracoes SET idOperacaoPadraoApp = 2");
            Assert.Equal("true", SendOrders(Web("W-1")));
            // A repeated code refuses the whole batch: W-2, which came first, is not stored
            // either.
            Assert.Equal("erro. Pedido ja gravado", SendOrders(Web("W-2"), Web("W-1")));
            Assert.Equal("W-1|0", Get("numeroPedidoEcommerce idnCancelado", "pedido"));

            // A wrong key answers 404 on all three routes.
            Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Orders/SendOrders", new { palavraChave = "x", Pedidos = new[] { Web("W-3") } }).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Orders/SearchOrder", Key("W-1", "x")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Orders/CancelOrder", Key("W-1", "x")).StatusCode);
            Assert.Equal("W-1|0", Get("numeroPedidoEcommerce idnCancelado", "pedido"));
        }

        [Fact]
        public void SendOrdersFindsTheCustomerByTaxIdOrCreatesAPersonOrCompany()
        {
            Seed(WebMode);
            Func<string, object, long> send = (code, customer) =>
            {
                Assert.Equal("true", SendOrders(Web(code, customer)));
                // The order's customer id is read back as a number through Count.
                return api.Count("SELECT idParceiro FROM pedido WHERE numeroPedidoEcommerce = '" + code + "'");
            };
            // The punctuated tax id matches customer 20's unformatted one.
            Assert.Equal(20L, send("W-1", new { cpfCnpj = "123.456.789-01" }));  // stored unformatted
            Assert.Equal(21L, send("W-2", new { cpfCnpj = "98765432100" }));
            // A customer sent with only a tax id gets placeholder names, and 11 digits give the
            // type F.
            Assert.Equal("NÃO INFORMADA|NÃO INFORMADA|F", Get("razaosocial fantasia tipopessoa", "parceiro WHERE id = 21"));

            // One batch: each order numbered after the previous, each new customer after the set last partner code.
            api.Sql("UPDATE configuracoes SET ultimoCodigoParceiro = 100");
            Assert.Equal("true", SendOrders(Web("W-3", new { cpfCnpj = "111" }), Web("W-4", new { cpfCnpj = "222" })));
            // The orders are numbered 1 to 4, since no order had a number before. Only the
            // customers created in the batch use the counter, giving 101 and 102.
            Assert.Equal("1|20;2|21;3|101;4|102", Get("numeroPedido idParceiro", "pedido"));
        }

        [Fact]
        public void SendOrdersSpreadsTheDiscountByItemValueAndCorrectsTheRemainderOnAnItem()
        {
            Seed(WebMode);
            Func<string, decimal, string> spread = (code, desconto) =>
            {
                // Three items worth 1 each, so each carries a third of the discount.
                Assert.Equal("true", SendOrders(Web(code, null, desconto, Item("1-0", 1, 1), Item("2-0", 1, 1), Item("1-4", 1, 1))));
                return Get("i.vDesc", "pedidoProduto i JOIN pedido p ON p.id = i.idPedido WHERE p.numeroPedidoEcommerce = '" + code + "'");
            };
            // A discount of 1: 0.33 twice, and the item listed last takes 1 − 0.66 = 0.34.
            Assert.Equal("0.33;0.33;0.34", spread("W-2", 1));
            // A discount of 2: 0.67 twice, and the item listed last takes 2 − 1.34 = 0.66.
            Assert.Equal("0.67;0.67;0.66", spread("W-3", 2));
        }
    }
}
