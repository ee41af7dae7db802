/*
 * Lets a client app and an external order feed read and write orders in the database through
 * api/Orders. The first configuracoes row picks one of three modes: service orders (OrdemServico),
 * regular orders (pedido), or table, pre-sale and delivery orders (pedido flagged
 * idnPreVendaComanda or idnPedidoDelivery). All returns a full snapshot for that mode. Modify
 * returns only rows changed since the client's last sync, then inserts or updates the orders the
 * client posted. Send, Search and Cancel serve a keyword-guarded feed that creates orders with
 * their customers and spreads an order-level discount over the items. Private helpers pick the
 * next order or OS number, and obterCodigoParceiro hands out partner codes.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Collections.Generic;
using RalvaRa.Models;

namespace RalvaRa.Controllers
{
    /// <summary>
    /// Every action reads only the first configuracoes row and needs one to exist. The mode flags
    /// are checked in a fixed order: OS first, then pedido, then comanda. When several flags are
    /// true, only the first one that is set takes effect. When none is set, All and Modify send
    /// back an empty list.
    /// </summary>
    [RoutePrefix("api/Orders")]
    public class OrdersController : ApiController
    {
        /// <summary>
        /// Builds the full order list for one mode. Each database row is mapped to an Order DTO
        /// with its child items. The client sends its login in the body, and that login also names
        /// the seller to filter by. The OS and pedido branches return only that seller's rows,
        /// while the comanda branch returns every recent open table or delivery order whoever the
        /// seller is.
        /// </summary>
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            // A failed login answers 404 rather than 401, the same answer as an unknown route. A
            // body that reaches here as null is not checked first, unlike Modify.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
            {
                return NotFound();
            }

            // The user name doubles as the seller id. A name that is not a number leaves
            // idVendedor at 0, so the seller filters below then match only rows whose seller
            // column is 0.
            int idVendedor = 0;
            int.TryParse(configuracoes.usuario, out idVendedor);
            // RegisterForDispose keeps the context alive until the response has been sent. The
            // navigation properties read in the loops (parceiro, OrdemServicoProduto,
            // pedidoProduto and so on) load lazily from this context while the DTOs are being
            // built.
            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            Request.RegisterForDispose(modelo);

            var config = modelo.configuracoes.FirstOrDefault();

            List<Order> orders = new List<Order>();
            // The configuracoes flags are nullable, so the code compares them with == true and a
            // null flag counts as off.
            if (config.idnAppSincronizaOS == true)
            {
                // ToList runs the query once. Each order's partner, items and services are then
                // loaded one order at a time as the loop touches them.
                List<OrdemServico> os = modelo.OrdemServico
                    .Where(c => c.idRepresentante == idVendedor)
                    .ToList();

                foreach (OrdemServico ordem in os)
                {
                    Order orderAdd = new Order();

                    orderAdd.idBD = ordem.id;
                    orderAdd.numeroPedido = ordem.numeroOS.GetValueOrDefault();
                    orderAdd.idParceiro = ordem.idParceiro.GetValueOrDefault();
                    // Here parceiro is read without a null check, so every service order returned
                    // must have a partner row. The comanda branches use ?. for the same field.
                    orderAdd.descricaoParceiro = ordem.parceiro.razaosocial;
                    orderAdd.idVendedor = ordem.idRepresentante.GetValueOrDefault();
                    // Splits the stored timestamp into a date at midnight and a time of day cut to
                    // whole seconds. For example, 14:35:07.250 gives horaPedido 14:35:07 and the
                    // milliseconds are lost. Modify joins the two back together when an order is
                    // posted.
                    orderAdd.dataPedido = new DateTime(ordem.dataHora.Year, ordem.dataHora.Month, ordem.dataHora.Day);
                    orderAdd.horaPedido = new TimeSpan(ordem.dataHora.Hour, ordem.dataHora.Minute, ordem.dataHora.Second);

                    // Only the exact string "Aberta" counts as open. Any other status, including
                    // null or a different case, is sent as billed or closed.
                    if (ordem.status == "Aberta")
                        orderAdd.idnFaturadoEncerrado = false;
                    else
                        orderAdd.idnFaturadoEncerrado = true;

                    orderAdd.idnCancelado = ordem.idnCancelada.GetValueOrDefault();

                    // A blank observation leaves the DTO field at its default, so the client never
                    // receives whitespace-only text.
                    if (!string.IsNullOrWhiteSpace(ordem.observacao))
                        orderAdd.observacao = ordem.observacao;

                    // These three flags tell the client which kind of record this is. An OS is
                    // never a pre-sale or a delivery.
                    orderAdd.idnOrdemServico = true;
                    orderAdd.idnPreVenda = false;
                    orderAdd.idnDelivery = false;
                    // OS totals come from the stored header columns as they are. The pedido
                    // branches instead rebuild the totals from the item rows.
                    orderAdd.valorPedido = ordem.totalGeralLiquido;
                    orderAdd.valorDesconto = ordem.descontoTotal;
                    orderAdd.idRepresentante = ordem.idRepresentante.GetValueOrDefault();

                    orderAdd.orderProducts = new List<OrderProducts>();

                    foreach (OrdemServicoProduto produto in ordem.OrdemServicoProduto)
                    {
                        OrderProducts produtoAdd = new OrderProducts();

                        produtoAdd.idBD = produto.id;
                        // idPedidoBD carries the parent id on every item so the client can link
                        // items to orders after a flat sync.
                        produtoAdd.idPedidoBD = ordem.id;

                        produtoAdd.idProduto = produto.idProduto;
                        produtoAdd.idProdutoClasse = produto.idProdutoClassificacao.GetValueOrDefault();
                        // The classification sequence is copied only when the classification row
                        // exists. Otherwise the DTO keeps its default value.
                        if (produto.ProdutoClassificacao != null)
                            produtoAdd.sequenciaClassificacao = produto.ProdutoClassificacao.sequencia;
                        produtoAdd.descricao = produto.descricaoProduto;
                        produtoAdd.qtd = produto.quantidade;
                        produtoAdd.vlrUnitario = produto.precoUnitario;
                        produtoAdd.vlrTotal = produto.total;
                        produtoAdd.vlrDesconto = produto.desconto;
                        produtoAdd.dataHora = produto.dataHora;

                        if (!string.IsNullOrWhiteSpace(produto.observacao))
                            produtoAdd.observacoes = produto.observacao;

                        orderAdd.orderProducts.Add(produtoAdd);
                    }

                    // The service list is always created, even when empty. Only OS orders carry
                    // services; the pedido branches never set orderServices.
                    orderAdd.orderServices = new List<OrderServices>();

                    foreach (OrdemServicoServico serv in ordem.OrdemServicoServico)
                    {
                        OrderServices servicoAdd = new OrderServices();

                        servicoAdd.idBD = serv.id;
                        servicoAdd.idPedidoBD = ordem.id;

                        servicoAdd.idServico = serv.idServico;
                        servicoAdd.descricao = serv.descricaoServico;
                        servicoAdd.qtd = serv.quantidade;
                        servicoAdd.vlrUnitario = serv.precoUnitario;
                        servicoAdd.vlrTotal = serv.total;
                        servicoAdd.vlrDesconto = serv.desconto;

                        if (!string.IsNullOrWhiteSpace(serv.observacao))
                            servicoAdd.observacoes = serv.observacao;

                        orderAdd.orderServices.Add(servicoAdd);
                    }

                    orders.Add(orderAdd);
                }
            }
            else if (config.idnAppSincronizaPedido == true)
            {
                // Returns the seller's regular orders and leaves out pre-sale and delivery ones.
                // Each flag is tested as "== false || == null" because in SQL a NULL column does
                // not match "= false", and rows with the flag unset would otherwise be dropped.
                List<pedido> peds = modelo.pedido
                    .Where(ped => 
                        (ped.idParceiroVendedor == idVendedor) &&
                        (ped.idnPreVendaComanda == false || ped.idnPreVendaComanda == null) &&
                        (ped.idnPedidoDelivery == false || ped.idnPedidoDelivery == null)
                    )
                    .ToList();

                foreach (pedido ped in peds)
                {
                    Order orderAdd = new Order();

                    orderAdd.idBD = ped.id;
                    orderAdd.numeroPedido = ped.numeroPedido.GetValueOrDefault();
                    orderAdd.idOperacao = ped.idOperacao.GetValueOrDefault();
                    orderAdd.idParceiro = ped.idParceiro.GetValueOrDefault();
                    // Like the OS branch, this reads the partner without a null check, so regular
                    // orders are expected to have a partner.
                    orderAdd.descricaoParceiro = ped.parceiro.razaosocial;
                    orderAdd.idVendedor = ped.idParceiroVendedor.GetValueOrDefault();
                    // dataPedido.Value needs the order date to be set. A row with a null date
                    // throws here and the whole request fails.
                    orderAdd.dataPedido = new DateTime(
                        ped.dataPedido.Value.Year, 
                        ped.dataPedido.Value.Month, 
                        ped.dataPedido.Value.Day
                    );
                    orderAdd.horaPedido = new TimeSpan(
                        ped.dataPedido.Value.Hour,
                        ped.dataPedido.Value.Minute,
                        ped.dataPedido.Value.Second
                    );

                    // Payment condition and form ids that are null become 0. On upload, Modify
                    // stores only values above 0 and leaves the rest null.
                    orderAdd.idCondicaoPagamento = ped.idCondicao.GetValueOrDefault();
                    orderAdd.idFormaPagamento = ped.idForma.GetValueOrDefault();

                    orderAdd.idnFaturadoEncerrado = ped.idnFaturado.GetValueOrDefault();
                    orderAdd.idnCancelado = ped.idnCancelado.GetValueOrDefault();
                    orderAdd.idnProducao = ped.idnProducao.GetValueOrDefault();
                    orderAdd.idnExpedicao = ped.idnExpedicao.GetValueOrDefault();

                    if (!string.IsNullOrWhiteSpace(ped.observacao))
                        orderAdd.observacao = ped.observacao;

                    orderAdd.idnOrdemServico = false;
                    orderAdd.idnPreVenda = ped.idnPreVendaComanda.GetValueOrDefault();
                    orderAdd.idnDelivery = ped.idnPedidoDelivery.GetValueOrDefault();

                    // Totals are rebuilt from the item rows. Sum over nullable decimals skips
                    // nulls. For example, vprod 100, 50 and null with vDesc 10, null and 5 give
                    // valorProds 150, valorDesconto 15 and valorPedido 135.
                    decimal valorProds = ped.pedidoProduto
                        .Sum(c => c.vprod)
                        .GetValueOrDefault();

                    orderAdd.valorDesconto = ped.pedidoProduto
                        .Sum(c => c.vDesc)
                        .GetValueOrDefault();

                    orderAdd.valorPedido = valorProds - orderAdd.valorDesconto;

                    orderAdd.idRepresentante = ped.idRepresentante.GetValueOrDefault();

                    orderAdd.orderProducts = new List<OrderProducts>();

                    foreach (pedidoProduto produto in ped.pedidoProduto)
                    {
                        OrderProducts produtoAdd = new OrderProducts();

                        produtoAdd.idBD = produto.id;
                        produtoAdd.idPedidoBD = ped.id;

                        produtoAdd.idProduto = produto.idProduto.GetValueOrDefault();
                        produtoAdd.idProdutoClasse = produto.idProdutoClassificacao.GetValueOrDefault();
                        produtoAdd.sequenciaClassificacao = produto.sequenciaClassificacao.GetValueOrDefault();
                        produtoAdd.descricao = produto.descricao;
                        produtoAdd.ucom = produto.ucom;
                        produtoAdd.qtd = produto.qcom.GetValueOrDefault();
                        produtoAdd.vlrUnitario = produto.vuncom.GetValueOrDefault();
                        produtoAdd.vlrTotal = produto.vprod.GetValueOrDefault();
                        produtoAdd.vlrDesconto = produto.vDesc.GetValueOrDefault();
                        // The item timestamp falls back to the order date, and then to the current
                        // server time, when the item has no timestamp of its own.
                        produtoAdd.dataHora = produto.dataHora.GetValueOrDefault(ped.dataPedido.GetValueOrDefault(DateTime.Now));

                        if (!string.IsNullOrWhiteSpace(produto.observacoes))
                            produtoAdd.observacoes = produto.observacoes;

                        orderAdd.orderProducts.Add(produtoAdd);
                    }

                    orders.Add(orderAdd);
                }
            }
            else if (config.idnAppSincronizaComanda == true)
            {
                // The comanda snapshot covers yesterday and today only. dataAtual is midnight of
                // yesterday, and TruncateTime turns the stored timestamp into a date inside SQL
                // before comparing, so an order made at any hour yesterday is included.
                DateTime dataAtual = DateTime.Today.AddDays(-1);

                // There is no seller filter here. A row qualifies when it is a pre-sale or table
                // order, or a delivery already marked as synced to the app, and is neither
                // cancelled nor billed. Null cancel and billed flags count as false through the
                // explicit null checks.
                List<pedido> peds = modelo.pedido
                    .Where(ped =>
                        (ped.dataPedido.HasValue && DbFunctions.TruncateTime(ped.dataPedido) >= dataAtual) &&
                        (
                            ped.idnPreVendaComanda == true ||
                            (ped.idnPedidoDelivery == true && ped.idnSincronizadoApp == true)
                        ) &&
                        (
                            ped.idnCancelado == false ||
                            ped.idnCancelado == null
                        ) &&
                        (
                            ped.idnFaturado == false ||
                            ped.idnFaturado == null
                        )
                    )
                    .ToList();

                foreach (pedido ped in peds)
                {
                    Order orderAdd = new Order();

                    orderAdd.idBD = ped.id;
                    orderAdd.numeroPedido = ped.numeroPedido.GetValueOrDefault();
                    orderAdd.idParceiro = ped.idParceiro.GetValueOrDefault();
                    // Table and delivery orders may have no partner, so the description is null
                    // when parceiro is missing.
                    orderAdd.descricaoParceiro = ped.parceiro?.razaosocial;
                    orderAdd.idVendedor = ped.idParceiroVendedor.GetValueOrDefault();
                    orderAdd.dataPedido = new DateTime(
                        ped.dataPedido.Value.Year, 
                        ped.dataPedido.Value.Month, 
                        ped.dataPedido.Value.Day
                    );
                    orderAdd.horaPedido = new TimeSpan(
                        ped.dataPedido.Value.Hour,
                        ped.dataPedido.Value.Minute,
                        ped.dataPedido.Value.Second
                    );

                    orderAdd.idCondicaoPagamento = ped.idCondicao.GetValueOrDefault();
                    orderAdd.idFormaPagamento = ped.idForma.GetValueOrDefault();

                    orderAdd.idnFaturadoEncerrado = ped.idnFaturado.GetValueOrDefault();
                    orderAdd.idnCancelado = ped.idnCancelado.GetValueOrDefault();

                    // The table number and the closing flag (comandaEmFechamento) exist only in
                    // this mode. They are what the client needs to show open tables.
                    orderAdd.numeroMesa = ped.numeroMesa;

                    if (!string.IsNullOrWhiteSpace(ped.observacao))
                        orderAdd.observacao = ped.observacao;

                    orderAdd.idnOrdemServico = false;
                    orderAdd.idnPreVenda = ped.idnPreVendaComanda.GetValueOrDefault();
                    orderAdd.idnDelivery = ped.idnPedidoDelivery.GetValueOrDefault();
                    orderAdd.idnEmFechamento = ped.comandaEmFechamento.GetValueOrDefault();

                    decimal valorProds = ped.pedidoProduto
                        .Sum(c => c.vprod)
                        .GetValueOrDefault();

                    orderAdd.valorDesconto = ped.pedidoProduto
                        .Sum(c => c.vDesc)
                        .GetValueOrDefault();

                    orderAdd.valorPedido = valorProds - orderAdd.valorDesconto;

                    orderAdd.orderProducts = new List<OrderProducts>();

                    foreach (pedidoProduto produto in ped.pedidoProduto)
                    {
                        OrderProducts produtoAdd = new OrderProducts();

                        produtoAdd.idBD = produto.id;
                        produtoAdd.idPedidoBD = ped.id;

                        produtoAdd.idProduto = produto.idProduto.GetValueOrDefault();
                        produtoAdd.idProdutoClasse = produto.idProdutoClassificacao.GetValueOrDefault();
                        produtoAdd.sequenciaClassificacao = produto.sequenciaClassificacao.GetValueOrDefault();
                        produtoAdd.descricao = produto.descricao;
                        produtoAdd.ucom = produto.ucom;
                        produtoAdd.qtd = produto.qcom.GetValueOrDefault();
                        produtoAdd.vlrUnitario = produto.vuncom.GetValueOrDefault();
                        produtoAdd.vlrTotal = produto.vprod.GetValueOrDefault();
                        produtoAdd.vlrDesconto = produto.vDesc.GetValueOrDefault();
                        // A cancelled item stays on the order and is sent with idnCancelado true,
                        // so the client can show it as cancelled instead of dropping it.
                        produtoAdd.idnCancelado = produto.idnCancelado.GetValueOrDefault();
                        produtoAdd.idnPizza = produto.idnPizza.GetValueOrDefault();
                        produtoAdd.tamanhoPizza = produto.tamanhoPizza;
                        produtoAdd.dataHora = produto.dataHora.GetValueOrDefault(ped.dataPedido.GetValueOrDefault(DateTime.Now));
                        produtoAdd.idVendedor = produto.idVendedor;

                        if (!string.IsNullOrWhiteSpace(produto.observacoes))
                            produtoAdd.observacoes = produto.observacoes;

                        // Child lists are created only when rows exist. An item with no
                        // observations reaches the client with a null list, not an empty one.
                        if (produto.PedidoProdutoObservacao.Count > 0)
                        {
                            produtoAdd.orderProductObservations = new List<OrderProductObservations>();

                            foreach (PedidoProdutoObservacao observacao in produto.PedidoProdutoObservacao)
                            {
                                OrderProductObservations observacaoAdd = new OrderProductObservations();

                                // In this snapshot each observation, complement and flavor carries
                                // its parent item id. The Modify comanda mapping fills only the
                                // other fields.
                                observacaoAdd.idPedidoProduto = observacao.idPedidoProduto;
                                observacaoAdd.idProdutoObservacao = observacao.idProdutoObservacao;
                                observacaoAdd.descricao = observacao.descricao;

                                produtoAdd.orderProductObservations.Add(observacaoAdd);
                            }
                        }

                        if (produto.PedidoProdutoComplemento.Count > 0)
                        {
                            produtoAdd.orderProductComplements = new List<OrderProductComplements>();

                            foreach (PedidoProdutoComplemento complemento in produto.PedidoProdutoComplemento)
                            {
                                OrderProductComplements complementoAdd = new OrderProductComplements();

                                complementoAdd.idPedidoProduto = complemento.idPedidoProduto;
                                complementoAdd.idProdutoComplemento = complemento.idProdutoComplemento;
                                complementoAdd.descricao = complemento.descricao;
                                complementoAdd.valor = complemento.valor;

                                produtoAdd.orderProductComplements.Add(complementoAdd);
                            }
                        }

                        if (produto.PedidoProdutoPizzaSabores.Count > 0)
                        {
                            produtoAdd.orderProductPizzaFlavors = new List<OrderProductPizzaFlavors>();

                            foreach (PedidoProdutoPizzaSabores sabor in produto.PedidoProdutoPizzaSabores)
                            {
                                OrderProductPizzaFlavors saborAdd = new OrderProductPizzaFlavors();

                                saborAdd.idPedidoProduto = sabor.idPedidoProduto;
                                saborAdd.idProduto = sabor.idProduto;
                                saborAdd.descricao = sabor.descricao;
                                saborAdd.valor = sabor.vuncom;
                                saborAdd.valorParte = sabor.vuncomParte;
                                // A flavor with no partes value counts as one part, so a whole
                                // pizza with a single flavor needs no split data.
                                saborAdd.parte = sabor.partes.GetValueOrDefault(1);
                                saborAdd.parteString = sabor.partesString;
                                saborAdd.idnSaborProdutoPrincipal = sabor.idnSaborProdutoPrincipal.GetValueOrDefault();

                                produtoAdd.orderProductPizzaFlavors.Add(saborAdd);
                            }
                        }

                        orderAdd.orderProducts.Add(produtoAdd);
                    }

                    orders.Add(orderAdd);
                }
            }

            // When no mode flag is set, the response is an empty list with status 200.
            return Ok(orders);
        }

        /// <summary>
        /// Incremental sync for the client app. It first collects the rows of the current mode
        /// changed since dataUltimaSincronizacao. It then writes the orders posted in
        /// classe.Pedidos, each inside its own transaction. The response holds the changed rows
        /// followed by the posted orders, with their new database ids filled in. Any exception ends
        /// the request with a 500.
        /// </summary>
        [CompressFilter]
        [Route("GetModify")]
        public IHttpActionResult Modify(OrderSyncClass classe)
        {
            // Unlike All, a null body is rejected before the credentials are checked, with the
            // same 404 answer.
            if (classe == null || !Funcoes.UsuarioValido(classe.usuario, classe.senha))
            {
                return NotFound();
            }

            // The seller id always comes from the login. Whatever idVendedor the client put in the
            // body is overwritten before any query or insert uses it.
            int idVendedorUsuario = 0;
            int.TryParse(classe.usuario, out idVendedorUsuario);
            classe.idVendedor = idVendedorUsuario;

            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            Request.RegisterForDispose(modelo);

            configuracoes config = modelo.configuracoes.FirstOrDefault();

            List<Order> orders = new List<Order>();
            // Each order sent is saved whole or not at all.
            DbContextTransaction transacao = null;

            // Orders committed before an exception stay in the database. Only the transaction open
            // at the moment of the failure is undone, and the client gets a 500 without the list.
            try
            {
                // DateTime.MinValue means the client has never synced, so the window starts at
                // midnight yesterday instead of covering all history.
                if (classe.dataUltimaSincronizacao == DateTime.MinValue)
                    classe.dataUltimaSincronizacao = DateTime.Today.AddDays(-1);

                // The window is moved five minutes back so that rows changed around the previous
                // sync are not missed. For example, a last sync at 10:00 queries changes after
                // 09:55. Some rows may be sent twice, and the client is expected to match them by
                // idBD.
                classe.dataUltimaSincronizacao = classe.dataUltimaSincronizacao.AddMinutes(-5);

                if (config.idnAppSincronizaOS == true)
                {
                    // Returns only this seller's service orders whose dataUltimaAlteracao is after
                    // the adjusted window.
                    List<OrdemServico> ordens = modelo.OrdemServico.Where(os =>
                             os.idRepresentante == classe.idVendedor
                          && os.dataUltimaAlteracao > classe.dataUltimaSincronizacao
                    ).ToList();

                    foreach (OrdemServico ordem in ordens)
                    {
                        // This mapping repeats the OS mapping in All field for field. A change to
                        // one should be made to both, or the two endpoints will send different
                        // shapes.
                        Order orderAdd = new Order();

                        orderAdd.idBD = ordem.id;
                        orderAdd.numeroPedido = ordem.numeroOS.GetValueOrDefault();
                        orderAdd.idParceiro = ordem.idParceiro.GetValueOrDefault();
                        orderAdd.descricaoParceiro = ordem.parceiro.razaosocial;
                        orderAdd.idVendedor = ordem.idRepresentante.GetValueOrDefault();
                        orderAdd.dataPedido = new DateTime(ordem.dataHora.Year, ordem.dataHora.Month, ordem.dataHora.Day);
                        orderAdd.horaPedido = new TimeSpan(ordem.dataHora.Hour, ordem.dataHora.Minute, ordem.dataHora.Second);

                        if (ordem.status == "Aberta")
                            orderAdd.idnFaturadoEncerrado = false;
                        else
                            orderAdd.idnFaturadoEncerrado = true;

                        orderAdd.idnCancelado = ordem.idnCancelada.GetValueOrDefault();

                        if (!string.IsNullOrWhiteSpace(ordem.observacao))
                            orderAdd.observacao = ordem.observacao;

                        orderAdd.idnOrdemServico = true;
                        orderAdd.idnPreVenda = false;
                        orderAdd.idnDelivery = false;
                        orderAdd.valorPedido = ordem.totalGeralLiquido;
                        orderAdd.valorDesconto = ordem.descontoTotal;
                        orderAdd.idRepresentante = ordem.idRepresentante.GetValueOrDefault();

                        orderAdd.orderProducts = new List<OrderProducts>();

                        foreach (OrdemServicoProduto produto in ordem.OrdemServicoProduto)
                        {
                            OrderProducts produtoAdd = new OrderProducts();

                            produtoAdd.idBD = produto.id;
                            produtoAdd.idPedidoBD = ordem.id;

                            produtoAdd.idProduto = produto.idProduto;
                            produtoAdd.idProdutoClasse = produto.idProdutoClassificacao.GetValueOrDefault();
                            if (produto.ProdutoClassificacao != null)
                                produtoAdd.sequenciaClassificacao = produto.ProdutoClassificacao.sequencia;
                            produtoAdd.descricao = produto.descricaoProduto;
                            produtoAdd.qtd = produto.quantidade;
                            produtoAdd.vlrUnitario = produto.precoUnitario;
                            produtoAdd.vlrTotal = produto.total;
                            produtoAdd.vlrDesconto = produto.desconto;
                            produtoAdd.dataHora = produto.dataHora;

                            if (!string.IsNullOrWhiteSpace(produto.observacao))
                                produtoAdd.observacoes = produto.observacao;

                            orderAdd.orderProducts.Add(produtoAdd);
                        }

                        orderAdd.orderServices = new List<OrderServices>();

                        foreach (OrdemServicoServico serv in ordem.OrdemServicoServico)
                        {
                            OrderServices servicoAdd = new OrderServices();

                            servicoAdd.idBD = serv.id;
                            servicoAdd.idPedidoBD = ordem.id;

                            servicoAdd.idServico = serv.idServico;
                            servicoAdd.descricao = serv.descricaoServico;
                            servicoAdd.qtd = serv.quantidade;
                            servicoAdd.vlrUnitario = serv.precoUnitario;
                            servicoAdd.vlrTotal = serv.total;
                            servicoAdd.vlrDesconto = serv.desconto;

                            if (!string.IsNullOrWhiteSpace(serv.observacao))
                                servicoAdd.observacoes = serv.observacao;

                            orderAdd.orderServices.Add(servicoAdd);
                        }

                        orders.Add(orderAdd);
                    }

                    // INCLUSÃO DE ORDEM OCORRE AQUI

                    if (classe.Pedidos != null && classe.Pedidos.Count > 0)
                    {
                        // The defaults come from the configuration and are 0 when unset. An
                        // emitter of 0 is never stored, while the operation and operator ids are
                        // stored as they are, even when 0.
                        int idEmitentePadrao = config.idEmitentePadraoApp.GetValueOrDefault(0);
                        int idOperacao = config.idOperacaoPadraoApp.GetValueOrDefault(0);
                        int idOperador = config.idOperadorPadraoOSApp.GetValueOrDefault(0);

                        // The operation is read once for the whole batch, only to take its series
                        // for each new OS.
                        operacao operac = modelo.operacao.Where(c => c.id == idOperacao).FirstOrDefault();

                        foreach (Order ped in classe.Pedidos)
                        {
                            // A fresh transaction is opened for every posted OS. Each SaveChanges
                            // below runs inside it until the commit further down.
                            transacao = modelo.Database.BeginTransaction();
                            // Header totals are built from the posted lines. For example, products
                            // 100 and 50 with discounts 10 and 0, and one service of 80 with
                            // discount 5, give valorTotal 230, descontoTotal 15 and
                            // totalGeralLiquido 215.
                            decimal valorProds = 0;
                            decimal valorServs = 0;
                            decimal descProds = 0;
                            decimal descServs = 0;

                            if (ped.orderProducts != null)
                            {
                                valorProds = ped.orderProducts.Sum(c => c.vlrTotal);
                                descProds = ped.orderProducts.Sum(c => c.vlrDesconto);
                            }

                            if (ped.orderServices != null)
                            {
                                valorServs = ped.orderServices.Sum(c => c.vlrTotal);
                                descServs = ped.orderServices.Sum(c => c.vlrDesconto);
                            }

                            OrdemServico os = new OrdemServico();

                            // With per-operation numbering on, the number is the highest for this
                            // emitter, operation and series plus one. Without it, numeroOS stays
                            // null until the OS has been saved.
                            if (config.idnUtilizarNumeracaoOsPorOperacao == true)
                                os.numeroOS = obterNumeroPersonalizadoOS(idEmitentePadrao, idOperacao);

                            // The series falls back to "1". obterNumeroPersonalizadoOS uses the
                            // same fallback, so its maximum is taken over the series the new OS
                            // will really carry.
                            if (operac != null && !string.IsNullOrEmpty(operac.serie))
                                os.serieOS = operac.serie;
                            else
                                os.serieOS = "1";

                            if (idEmitentePadrao > 0)
                                os.idEmitente = idEmitentePadrao;

                            os.idOperador = idOperador;
                            os.idOperacao = idOperacao;
                            os.idParceiro = ped.idParceiro;
                            // The representative defaults to the logged-in seller. A positive
                            // idRepresentante posted with the order overrides it further down.
                            os.idRepresentante = classe.idVendedor; 
                            // Date and time come from two DTO fields. Any time part inside
                            // dataPedido, and any milliseconds in horaPedido, are dropped.
                            os.dataHora = new DateTime(
                                ped.dataPedido.Year,
                                ped.dataPedido.Month,
                                ped.dataPedido.Day,
                                ped.horaPedido.Hours,
                                ped.horaPedido.Minutes,
                                ped.horaPedido.Seconds
                            );
                            os.valorProdutos = valorProds;
                            os.valorServicos = valorServs;
                            os.valorTotal = os.valorProdutos + os.valorServicos;
                            os.descontoProdutos = descProds;
                            os.descontoServicos = descServs;
                            os.descontoTotal = os.descontoProdutos + os.descontoServicos;
                            os.totalProdutos = os.valorProdutos - os.descontoProdutos;
                            os.totalServicos = os.valorServicos - os.descontoServicos;
                            os.totalGeralLiquido = os.totalProdutos + os.totalServicos;
                            // A new OS always starts open with no advance payment, and its type is
                            // fixed to the string shown.
                            os.status = "Aberta";
                            os.tipoOS = "MaquinasEquipamentos";
                            os.valorAdiantamento = 0;

                            if (!string.IsNullOrWhiteSpace(ped.observacao))
                                os.observacao = ped.observacao;
                            if (ped.idRepresentante > 0) os.idRepresentante = ped.idRepresentante;

                            modelo.OrdemServico.Add(os);
                            // The first save assigns the identity id. The fallback numbering and
                            // the item rows both need that id.
                            modelo.SaveChanges();

                            // With no custom number, the OS number becomes its own id. This takes
                            // a second save inside the same transaction.
                            if (os.numeroOS == null || os.numeroOS == 0)
                            {
                                os.numeroOS = os.id;
                                modelo.SaveChanges();
                            }

                            // The new ids are written back onto the posted DTO, which is returned
                            // as it is, so the client can link its local record to the server row.
                            ped.idBD = os.id;
                            ped.numeroPedido = os.numeroOS.GetValueOrDefault();

                            if (ped.orderProducts != null && ped.orderProducts.Count > 0)
                            {
                                List<OrderProducts> produtosRemover = new List<OrderProducts>();

                                foreach (OrderProducts prod in ped.orderProducts)
                                {
                                    // Product ids are checked against the database. An unknown
                                    // product is not stored and is taken out of the order that is
                                    // returned.
                                    produto prd = modelo.produto.Where(c => c.id == prod.idProduto).FirstOrDefault();

                                    if (prd == null)
                                    {
                                        produtosRemover.Add(prod);
                                        continue;
                                    }

                                    OrdemServicoProduto ProdEntry = new OrdemServicoProduto();
                                    // Setting the navigation property links the item to the OS
                                    // without copying its id by hand.
                                    ProdEntry.OrdemServico = os;
                                    ProdEntry.idProduto = prod.idProduto;
                                    ProdEntry.descricaoProduto = prod.descricao;
                                    ProdEntry.ucom = prd.ucom;
                                    if (prod.idProdutoClasse > 0)
                                        ProdEntry.idProdutoClassificacao = prod.idProdutoClasse;
                                    ProdEntry.quantidade = prod.qtd;
                                    ProdEntry.precoUnitario = prod.vlrUnitario;
                                    ProdEntry.valor = prod.vlrTotal;
                                    ProdEntry.desconto = prod.vlrDesconto;
                                    // The stored line total is gross minus discount, for example
                                    // 100 - 10 = 90. The posted vlrTotal is kept in valor.
                                    ProdEntry.total = ProdEntry.valor - ProdEntry.desconto;
                                    ProdEntry.custoTotal = 0;
                                    ProdEntry.dataHora = os.dataHora;
                                    ProdEntry.idOperador = os.idOperador;
                                    if (!string.IsNullOrEmpty(prod.observacoes))
                                        ProdEntry.observacao = prod.observacoes;

                                    modelo.OrdemServicoProduto.Add(ProdEntry);
                                    // Each item is saved on its own so its identity id can be sent
                                    // back in prod.idBD.
                                    modelo.SaveChanges();

                                    prod.idBD = ProdEntry.id;
                                    prod.idPedidoBD = os.id;
                                }

                                // Items cannot be removed from a list while a foreach is walking
                                // it, so rejected items are collected first and removed
                                // afterwards. The reported valorPedido then becomes the gross sum
                                // of the remaining lines, with no discount taken off.
                                if (produtosRemover.Count > 0)
                                {
                                    foreach (OrderProducts prodRemover in produtosRemover)
                                    {
                                        ped.orderProducts.Remove(prodRemover);
                                    }

                                    ped.valorPedido = ped.orderProducts.Sum(c => c.vlrTotal);
                                }
                            }

                            if (ped.orderServices != null && ped.orderServices.Count > 0)
                            {
                                List<OrderServices> servRemover = new List<OrderServices>();

                                foreach (OrderServices serv in ped.orderServices)
                                {
                                    // An unknown service id is skipped and no row is written for
                                    // it.
                                    Servico servicoFind = modelo.Servico.Where(c => c.id == serv.idServico).FirstOrDefault();

                                    if(servicoFind == null)
                                    {
                                        continue;
                                    }

                                    OrdemServicoServico ServEntry = new OrdemServicoServico();
                                    ServEntry.OrdemServico = os;
                                    ServEntry.idServico = serv.idServico;
                                    ServEntry.descricaoServico = serv.descricao;
                                    ServEntry.quantidade = serv.qtd;
                                    ServEntry.precoUnitario = serv.vlrUnitario;
                                    ServEntry.valor = serv.vlrTotal;
                                    ServEntry.desconto = serv.vlrDesconto;
                                    ServEntry.total = ServEntry.valor - ServEntry.desconto;
                                    ServEntry.custoTotal = 0;
                                    ServEntry.dataHora = os.dataHora;
                                    ServEntry.idOperador = os.idOperador;
                                    if (!string.IsNullOrEmpty(serv.observacoes))
                                        ServEntry.observacao = serv.observacoes;

                                    modelo.OrdemServicoServico.Add(ServEntry);
                                    modelo.SaveChanges();

                                    serv.idBD = ServEntry.id;
                                    serv.idPedidoBD = os.id;
                                }

                                if (servRemover.Count > 0)
                                {
                                    foreach (OrderServices servRemove in servRemover)
                                    {
                                        ped.orderServices.Remove(servRemove);
                                    }

                                    ped.valorPedido = ped.orderProducts.Sum(c => c.vlrTotal);
                                }
                            }

                            // The commit happens only after the header and every item have been
                            // saved, so a failure part way leaves nothing of this OS behind.
                            transacao.Commit();
                            orders.Add(ped);
                        }
                    }
                }
                else if (config.idnAppSincronizaPedido == true)
                {
                    // Uses the same filter as the pedido branch of All, limited to rows changed
                    // after the window.
                    List<pedido> peds = modelo.pedido.Where(ped =>
                             ped.idParceiroVendedor == classe.idVendedor
                          && ped.dataUltimaAlteracao > classe.dataUltimaSincronizacao
                          && (ped.idnPreVendaComanda == false || ped.idnPreVendaComanda == null)
                          && (ped.idnPedidoDelivery == false || ped.idnPedidoDelivery == null)
                    ).ToList();

                    foreach (pedido ped in peds)
                    {
                        // This mapping repeats the pedido mapping in All and should be kept the
                        // same as it.
                        Order orderAdd = new Order();

                        orderAdd.idBD = ped.id;
                        orderAdd.numeroPedido = ped.numeroPedido.GetValueOrDefault();
                        orderAdd.idOperacao = ped.idOperacao.GetValueOrDefault();
                        orderAdd.idParceiro = ped.idParceiro.GetValueOrDefault();
                        orderAdd.descricaoParceiro = ped.parceiro.razaosocial;
                        orderAdd.idVendedor = ped.idParceiroVendedor.GetValueOrDefault();
                        orderAdd.dataPedido = new DateTime(
                            ped.dataPedido.Value.Year,
                            ped.dataPedido.Value.Month,
                            ped.dataPedido.Value.Day
                        );
                        orderAdd.horaPedido = new TimeSpan(
                            ped.dataPedido.Value.Hour,
                            ped.dataPedido.Value.Minute,
                            ped.dataPedido.Value.Second
                        );

                        orderAdd.idCondicaoPagamento = ped.idCondicao.GetValueOrDefault();
                        orderAdd.idFormaPagamento = ped.idForma.GetValueOrDefault();

                        orderAdd.idnFaturadoEncerrado = ped.idnFaturado.GetValueOrDefault();
                        orderAdd.idnCancelado = ped.idnCancelado.GetValueOrDefault();
                        orderAdd.idnProducao = ped.idnProducao.GetValueOrDefault();
                        orderAdd.idnExpedicao = ped.idnExpedicao.GetValueOrDefault();

                        if (!string.IsNullOrWhiteSpace(ped.observacao))
                            orderAdd.observacao = ped.observacao;

                        orderAdd.idnOrdemServico = false;
                        orderAdd.idnPreVenda = ped.idnPreVendaComanda.GetValueOrDefault();
                        orderAdd.idnDelivery = ped.idnPedidoDelivery.GetValueOrDefault();

                        decimal valorProds = ped.pedidoProduto
                            .Sum(c => c.vprod)
                            .GetValueOrDefault();

                        orderAdd.valorDesconto = ped.pedidoProduto
                            .Sum(c => c.vDesc)
                            .GetValueOrDefault();

                        orderAdd.valorPedido = valorProds - orderAdd.valorDesconto;

                        orderAdd.idRepresentante = ped.idRepresentante.GetValueOrDefault();

                        orderAdd.orderProducts = new List<OrderProducts>();

                        foreach (pedidoProduto produto in ped.pedidoProduto)
                        {
                            OrderProducts produtoAdd = new OrderProducts();

                            produtoAdd.idBD = produto.id;
                            produtoAdd.idPedidoBD = ped.id;

                            produtoAdd.idProduto = produto.idProduto.GetValueOrDefault();
                            produtoAdd.idProdutoClasse = produto.idProdutoClassificacao.GetValueOrDefault();
                            produtoAdd.sequenciaClassificacao = produto.sequenciaClassificacao.GetValueOrDefault();
                            produtoAdd.descricao = produto.descricao;
                            produtoAdd.ucom = produto.ucom;
                            produtoAdd.qtd = produto.qcom.GetValueOrDefault();
                            produtoAdd.vlrUnitario = produto.vuncom.GetValueOrDefault();
                            produtoAdd.vlrTotal = produto.vprod.GetValueOrDefault();
                            produtoAdd.vlrDesconto = produto.vDesc.GetValueOrDefault();
                            produtoAdd.dataHora = produto.dataHora.GetValueOrDefault(ped.dataPedido.GetValueOrDefault(DateTime.Now));

                            if (!string.IsNullOrWhiteSpace(produto.observacoes))
                                produtoAdd.observacoes = produto.observacoes;

                            orderAdd.orderProducts.Add(produtoAdd);
                        }

                        orders.Add(orderAdd);
                    }

                    // INCLUSÃO DE PEDIDO OCORRE AQUI

                    if (classe.Pedidos != null && classe.Pedidos.Count > 0)
                    {
                        // The emitter id feeds obterNumeroPedidoSaida. With no emitter set, that
                        // helper returns -1 and the order is stored with that number.
                        int idEmitentePadrao = config.idEmitentePadraoApp.GetValueOrDefault(0);

                        foreach (Order ped in classe.Pedidos)
                        {
                            transacao = modelo.Database.BeginTransaction();
                            pedido P = new pedido();

                            // The number is read through the helper's own context, separate from
                            // this transaction. It is the highest number for the emitter plus one.
                            P.numeroPedido = obterNumeroPedidoSaida(idEmitentePadrao);

                            if (idEmitentePadrao > 0)
                                P.idEmitente = idEmitentePadrao;

                            P.idParceiro = ped.idParceiro;
                            // The seller comes from the login, not from the posted order.
                            P.idParceiroVendedor = classe.idVendedor;
                            P.dataPedido = new DateTime(
                                ped.dataPedido.Year,
                                ped.dataPedido.Month,
                                ped.dataPedido.Day,
                                ped.horaPedido.Hours,
                                ped.horaPedido.Minutes,
                                ped.horaPedido.Seconds
                            );
                            // The delivery date is the posted date with no time part, while
                            // dataPedido carries the full time.
                            P.dataEntrega = ped.dataPedido;

                            // Payment ids of 0 mean not chosen and leave the columns null.
                            if (ped.idCondicaoPagamento > 0)
                                P.idCondicao = ped.idCondicaoPagamento;

                            if (ped.idFormaPagamento > 0)
                                P.idForma = ped.idFormaPagamento;

                            P.idOperacao = ped.idOperacao;
                            // A new order starts unbilled, not cancelled, out of production and
                            // out of shipping, with no freight and no payment term.
                            // idnSincronizadoApp marks it as having come from the app.
                            P.tipoPedido = 1;
                            P.idnFaturado = false;
                            P.idnCancelado = false;
                            P.idnProducao = false;
                            P.idnExpedicao = false;
                            P.prazoMedioDias = 0;
                            P.vFrete = 0;
                            P.idnPreVendaComanda = ped.idnPreVenda;
                            P.idnPedidoDelivery = ped.idnDelivery;
                            P.idnSincronizadoApp = true;

                            if (!string.IsNullOrEmpty(ped.numeroMesa))
                                P.numeroMesa = ped.numeroMesa;

                            if (!string.IsNullOrWhiteSpace(ped.observacao))
                                P.observacao = ped.observacao;

                            if (ped.idRepresentante > 0)
                                P.idRepresentante = ped.idRepresentante;

                            // A status row "RECEBIDO" is linked through the navigation property.
                            // The single SaveChanges below writes it together with the order.
                            pedidoStatus pedidoStatus = new pedidoStatus();
                            pedidoStatus.pedido = P;
                            pedidoStatus.situacao = "RECEBIDO";
                            pedidoStatus.dataHora = P.dataPedido;
                            modelo.pedidoStatus.Add(pedidoStatus);

                            modelo.pedido.Add(P);
                            modelo.SaveChanges();

                            ped.idBD = P.id;
                            ped.numeroPedido = P.numeroPedido.GetValueOrDefault();

                            if (ped.orderProducts != null && ped.orderProducts.Count > 0)
                            {
                                List<OrderProducts> produtosRemover = new List<OrderProducts>();

                                foreach (OrderProducts prod in ped.orderProducts)
                                {
                                    // The classification is looked up only for a positive id. A
                                    // missing row leaves prodClassif null and the item is stored
                                    // without a classification.
                                    ProdutoClassificacao prodClassif = null;

                                    if (prod.idProdutoClasse > 0)
                                        prodClassif = modelo.ProdutoClassificacao
                                            .FirstOrDefault(c => c.id == prod.idProdutoClasse);

                                    produto produto = modelo.produto
                                        .FirstOrDefault(c => c.id == prod.idProduto);

                                    if (produto == null)
                                    {
                                        produtosRemover.Add(prod);
                                        continue;
                                    }

                                    pedidoProduto ProdEntry = new pedidoProduto();
                                    ProdEntry.pedido = P;
                                    ProdEntry.idProduto = prod.idProduto;
                                    ProdEntry.descricao = prod.descricao;
                                    // The unit is chosen in this order: the posted ucom, then the
                                    // classification's unit, then the product's unit. For example,
                                    // an empty posted unit with a classification unit "CX" stores
                                    // "CX".
                                    if (prodClassif != null)
                                    {
                                        if (string.IsNullOrEmpty(prod.ucom))
                                        {
                                            if (!string.IsNullOrEmpty(prodClassif.ucom))
                                                ProdEntry.ucom = prodClassif.ucom;
                                            else
                                                ProdEntry.ucom = produto.ucom;
                                        }
                                        else
                                            ProdEntry.ucom = prod.ucom;

                                        ProdEntry.idProdutoClassificacao = prod.idProdutoClasse;
                                        ProdEntry.sequenciaClassificacao = prod.sequenciaClassificacao;
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(prod.ucom))
                                            ProdEntry.ucom = produto.ucom;
                                        else
                                            ProdEntry.ucom = prod.ucom;
                                    }
                                    ProdEntry.qcom = prod.qtd;
                                    ProdEntry.vuncom = prod.vlrUnitario;
                                    ProdEntry.vprod = prod.vlrTotal;
                                    ProdEntry.qtdFaturada = 0;
                                    ProdEntry.qtdProduzida = 0;
                                    ProdEntry.qtdVolumesProduzidos = 0;
                                    ProdEntry.qtdVolumesFaturados = 0;
                                    ProdEntry.vDesc = prod.vlrDesconto;
                                    ProdEntry.percComissao = 0;
                                    ProdEntry.vComissao = 0;
                                    ProdEntry.pesoProduto = produto.pesoProduto.GetValueOrDefault();
                                    // Weight total is unit weight times quantity, for example 0.5
                                    // × 4 = 2. A missing product weight counts as 0.
                                    ProdEntry.pesoTotal = ProdEntry.pesoProduto.GetValueOrDefault() * ProdEntry.qcom.GetValueOrDefault();
                                    ProdEntry.valorCusto = 0;
                                    ProdEntry.totalCusto = 0;
                                    if (!string.IsNullOrEmpty(prod.observacoes))
                                        ProdEntry.observacoes = prod.observacoes;

                                    modelo.pedidoProduto.Add(ProdEntry);
                                    modelo.SaveChanges();

                                    prod.idBD = ProdEntry.id;
                                    prod.idPedidoBD = P.id;
                                }

                                // Works as in the OS branch: rejected items are removed after the
                                // loop and valorPedido is reported as the gross sum of the items
                                // kept.
                                if (produtosRemover.Count > 0)
                                {
                                    foreach (OrderProducts prodRemover in produtosRemover)
                                    {
                                        ped.orderProducts.Remove(prodRemover);
                                    }

                                    ped.valorPedido = ped.orderProducts.Sum(c => c.vlrTotal);
                                }
                            }

                            transacao.Commit();
                            orders.Add(ped);
                        }
                    }
                }
                else if (config.idnAppSincronizaComanda == true)
                {
                    // The comanda window is never allowed to start earlier than midnight
                    // yesterday, even if the client last synced days ago. The check runs after the
                    // five-minute shift.
                    if (classe.dataUltimaSincronizacao.Date < DateTime.Today.AddDays(-1))
                        classe.dataUltimaSincronizacao = DateTime.Today.AddDays(-1);

                    // Here the comparison is >= and there is no seller, cancel or billing filter.
                    // Unlike All, cancelled and billed orders changed in the window are returned,
                    // so their new state reaches the client.
                    List<pedido> peds = modelo.pedido.Where(ped =>
                             ped.dataUltimaAlteracao >= classe.dataUltimaSincronizacao
                          && (
                                ped.idnPreVendaComanda == true 
                             || (ped.idnPedidoDelivery == true && ped.idnSincronizadoApp == true)
                          )
                    ).ToList();

                    foreach (pedido ped in peds)
                    {
                        // This mapping matches the comanda mapping in All, with pizza flavor
                        // observations and complements added below.
                        Order orderAdd = new Order();

                        orderAdd.idBD = ped.id;
                        orderAdd.numeroPedido = ped.numeroPedido.GetValueOrDefault();
                        orderAdd.idParceiro = ped.idParceiro.GetValueOrDefault();
                        orderAdd.descricaoParceiro = ped.parceiro?.razaosocial;
                        orderAdd.idVendedor = ped.idParceiroVendedor.GetValueOrDefault();
                        orderAdd.dataPedido = new DateTime(
                            ped.dataPedido.Value.Year,
                            ped.dataPedido.Value.Month,
                            ped.dataPedido.Value.Day
                        );
                        orderAdd.horaPedido = new TimeSpan(
                            ped.dataPedido.Value.Hour,
                            ped.dataPedido.Value.Minute,
                            ped.dataPedido.Value.Second
                        );

                        orderAdd.idCondicaoPagamento = ped.idCondicao.GetValueOrDefault();
                        orderAdd.idFormaPagamento = ped.idForma.GetValueOrDefault();

                        orderAdd.idnFaturadoEncerrado = ped.idnFaturado.GetValueOrDefault();
                        orderAdd.idnCancelado = ped.idnCancelado.GetValueOrDefault();

                        orderAdd.numeroMesa = ped.numeroMesa;

                        if (!string.IsNullOrWhiteSpace(ped.observacao))
                            orderAdd.observacao = ped.observacao;

                        orderAdd.idnOrdemServico = false;
                        orderAdd.idnPreVenda = ped.idnPreVendaComanda.GetValueOrDefault();
                        orderAdd.idnDelivery = ped.idnPedidoDelivery.GetValueOrDefault();
                        orderAdd.idnEmFechamento = ped.comandaEmFechamento.GetValueOrDefault();

                        decimal valorProds = ped.pedidoProduto
                            .Sum(c => c.vprod)
                            .GetValueOrDefault();

                        orderAdd.valorDesconto = ped.pedidoProduto
                            .Sum(c => c.vDesc)
                            .GetValueOrDefault();

                        orderAdd.valorPedido = valorProds - orderAdd.valorDesconto;

                        orderAdd.orderProducts = new List<OrderProducts>();

                        foreach (pedidoProduto produto in ped.pedidoProduto)
                        {
                            OrderProducts produtoAdd = new OrderProducts();

                            produtoAdd.idBD = produto.id;
                            produtoAdd.idPedidoBD = ped.id;

                            produtoAdd.idProduto = produto.idProduto.GetValueOrDefault();
                            produtoAdd.idProdutoClasse = produto.idProdutoClassificacao.GetValueOrDefault();
                            produtoAdd.sequenciaClassificacao = produto.sequenciaClassificacao.GetValueOrDefault();
                            produtoAdd.descricao = produto.descricao;
                            produtoAdd.ucom = produto.ucom;
                            produtoAdd.qtd = produto.qcom.GetValueOrDefault();
                            produtoAdd.vlrUnitario = produto.vuncom.GetValueOrDefault();
                            produtoAdd.vlrTotal = produto.vprod.GetValueOrDefault();
                            produtoAdd.vlrDesconto = produto.vDesc.GetValueOrDefault();
                            produtoAdd.idnCancelado = produto.idnCancelado.GetValueOrDefault();
                            produtoAdd.idnPizza = produto.idnPizza.GetValueOrDefault();
                            produtoAdd.tamanhoPizza = produto.tamanhoPizza;

                            produtoAdd.dataHora = produto.dataHora.GetValueOrDefault(ped.dataPedido.GetValueOrDefault(DateTime.Now));
                            produtoAdd.idVendedor = produto.idVendedor;

                            if (!string.IsNullOrWhiteSpace(produto.observacoes))
                                produtoAdd.observacoes = produto.observacoes;

                            if (produto.PedidoProdutoObservacao.Count > 0)
                            {
                                produtoAdd.orderProductObservations = new List<OrderProductObservations>();

                                foreach (PedidoProdutoObservacao observacao in produto.PedidoProdutoObservacao)
                                {
                                    OrderProductObservations observacaoAdd = new OrderProductObservations();

                                    observacaoAdd.idProdutoObservacao = observacao.idProdutoObservacao;
                                    observacaoAdd.descricao = observacao.descricao;

                                    produtoAdd.orderProductObservations.Add(observacaoAdd);
                                }
                            }

                            if (produto.PedidoProdutoComplemento.Count > 0)
                            {
                                produtoAdd.orderProductComplements = new List<OrderProductComplements>();

                                foreach (PedidoProdutoComplemento complemento in produto.PedidoProdutoComplemento)
                                {
                                    OrderProductComplements complementoAdd = new OrderProductComplements();

                                    complementoAdd.idProdutoComplemento = complemento.idProdutoComplemento;
                                    complementoAdd.descricao = complemento.descricao;
                                    complementoAdd.valor = complemento.valor;

                                    produtoAdd.orderProductComplements.Add(complementoAdd);
                                }
                            }

                            if (produto.PedidoProdutoPizzaSabores.Count > 0)
                            {
                                produtoAdd.orderProductPizzaFlavors = new List<OrderProductPizzaFlavors>();

                                foreach (PedidoProdutoPizzaSabores sabor in produto.PedidoProdutoPizzaSabores)
                                {
                                    OrderProductPizzaFlavors saborAdd = new OrderProductPizzaFlavors();

                                    saborAdd.idProduto = sabor.idProduto;
                                    saborAdd.descricao = sabor.descricao;
                                    saborAdd.valor = sabor.vuncom;
                                    saborAdd.valorParte = sabor.vuncomParte;
                                    saborAdd.parte = sabor.partes.GetValueOrDefault(1);
                                    saborAdd.parteString = sabor.partesString;
                                    saborAdd.idnSaborProdutoPrincipal = sabor.idnSaborProdutoPrincipal.GetValueOrDefault();

                                    // Flavor observations and complements are nested under each
                                    // flavor. Like the other child lists, they are created only
                                    // when rows exist.
                                    if (sabor.PedidoProdutoPizzaSaborObservacao.Count > 0)
                                    {
                                        saborAdd.orderProductPizzaFlavorsObservations = new List<OrderProductPizzaFlavorsObservations>();

                                        foreach (PedidoProdutoPizzaSaborObservacao observacao in sabor.PedidoProdutoPizzaSaborObservacao.ToList())
                                        {
                                            OrderProductPizzaFlavorsObservations observacaoAdd = new OrderProductPizzaFlavorsObservations();

                                            observacaoAdd.idProdutoObservacao = observacao.idProdutoObservacao;
                                            observacaoAdd.descricao = observacao.descricao;

                                            saborAdd.orderProductPizzaFlavorsObservations.Add(observacaoAdd);
                                        }
                                    }

                                    if (sabor.PedidoProdutoPizzaSaborComplemento.Count > 0)
                                    {
                                        saborAdd.orderProductPizzaFlavorsComplements = new List<OrderProductPizzaFlavorsComplements>();

                                        foreach (PedidoProdutoPizzaSaborComplemento complemento in sabor.PedidoProdutoPizzaSaborComplemento.ToList())
                                        {
                                            OrderProductPizzaFlavorsComplements complementoAdd = new OrderProductPizzaFlavorsComplements();

                                            complementoAdd.idProdutoComplemento = complemento.idProdutoComplemento;
                                            complementoAdd.descricao = complemento.descricao;
                                            complementoAdd.valor = complemento.valor;

                                            saborAdd.orderProductPizzaFlavorsComplements.Add(complementoAdd);
                                        }
                                    }

                                    produtoAdd.orderProductPizzaFlavors.Add(saborAdd);
                                }
                            }

                            orderAdd.orderProducts.Add(produtoAdd);
                        }

                        orders.Add(orderAdd);
                    }

                    // INCLUSÃO DE PRE-VENDA E DELIVERY OCORRE AQUI

                    if (classe.Pedidos != null && classe.Pedidos.Count > 0)
                    {
                        // These pre-sale and delivery defaults fill the partner, operation, form
                        // and condition. A value of 0 leaves the column null.
                        int idEmitentePadrao = config.idEmitentePadraoApp.GetValueOrDefault(0);
                        int idParceiroPadrao = config.idParceiroPadraoPreVenda.GetValueOrDefault(0);
                        int idOperacaoPadraoPreVenda = config.idOperacaoPadraoPreVenda.GetValueOrDefault(0);
                        int idOperacaoDelivery = config.idOperacaoDelivery.GetValueOrDefault(0);
                        int idFormaPadraoPreVenda = config.idFormaPadraoPreVenda.GetValueOrDefault(0);
                        int idCondicaoPadraoPreVenda = config.idCondicaoPadraoPreVenda.GetValueOrDefault(0);

                        foreach (Order ped in classe.Pedidos)
                        {
                            // The client sends back the idBD it got from an earlier sync. So 0 can
                            // only mean a record the server has never stored.
                            if (ped.idBD == 0) // se idBD == 0 entao é inclusão
                            {
                                transacao = modelo.Database.BeginTransaction();
                                pedido P = new pedido();

                                P.numeroPedido = obterNumeroPedidoSaida(idEmitentePadrao);

                                if (idEmitentePadrao > 0)
                                    P.idEmitente = idEmitentePadrao;

                                // New pre-sale and delivery orders always get the configured
                                // default partner. Any idParceiro posted with the order is
                                // ignored.
                                if (idParceiroPadrao > 0)
                                    P.idParceiro = idParceiroPadrao;

                                // Unlike the pedido branch, the seller comes from the posted order
                                // and not from the login.
                                P.idParceiroVendedor = ped.idVendedor;
                                P.dataPedido = new DateTime(
                                    ped.dataPedido.Year,
                                    ped.dataPedido.Month,
                                    ped.dataPedido.Day,
                                    ped.horaPedido.Hours,
                                    ped.horaPedido.Minutes,
                                    ped.horaPedido.Seconds
                                );
                                P.dataEntrega = ped.dataPedido;
                                if (idCondicaoPadraoPreVenda > 0)
                                    P.idCondicao = idCondicaoPadraoPreVenda;
                                if (idFormaPadraoPreVenda > 0)
                                    P.idForma = idFormaPadraoPreVenda;
                                // Pre-sale wins when both flags are set. When neither is set, or
                                // the matching default is 0, idOperacao stays null.
                                if (ped.idnPreVenda)
                                {
                                    if (idOperacaoPadraoPreVenda > 0)
                                        P.idOperacao = idOperacaoPadraoPreVenda;
                                }
                                else if (ped.idnDelivery)
                                {
                                    if (idOperacaoDelivery > 0)
                                        P.idOperacao = idOperacaoDelivery;
                                }
                                P.tipoPedido = 1;
                                P.idnFaturado = false;
                                P.idnCancelado = false;
                                P.idnProducao = false;
                                P.idnExpedicao = false;
                                P.prazoMedioDias = 0;
                                P.vFrete = 0;
                                P.idnPreVendaComanda = ped.idnPreVenda;
                                P.idnPedidoDelivery = ped.idnDelivery;
                                P.idnSincronizadoApp = true;
                                P.comandaEmFechamento = ped.idnEmFechamento;
                                P.numeroMesa = ped.numeroMesa;
                                if (!string.IsNullOrWhiteSpace(ped.observacao))
                                    P.observacao = ped.observacao;
                                modelo.pedido.Add(P);

                                // The order is saved before its items so it has an id. No status
                                // row is created here, unlike the pedido branch.
                                modelo.SaveChanges();

                                ped.idBD = P.id;
                                ped.numeroPedido = P.numeroPedido.GetValueOrDefault();

                                // The order goes back with idnAlterado false, marking in the
                                // response that the server has handled it.
                                ped.idnAlterado = false;

                                if (ped.orderProducts != null && ped.orderProducts.Count > 0)
                                {
                                    List<OrderProducts> produtosRemover = new List<OrderProducts>();

                                    foreach (OrderProducts prod in ped.orderProducts)
                                    {
                                        ProdutoClassificacao prodClassif = null;

                                        if (prod.idProdutoClasse > 0)
                                            prodClassif = modelo.ProdutoClassificacao
                                                .FirstOrDefault(c => c.id == prod.idProdutoClasse);

                                        produto produto = modelo.produto
                                            .FirstOrDefault(c => c.id == prod.idProduto);

                                        if (produto == null)
                                        {
                                            produtosRemover.Add(prod);
                                            continue;
                                        }

                                        pedidoProduto ProdEntry = new pedidoProduto();
                                        ProdEntry.pedido = P;
                                        ProdEntry.idProduto = prod.idProduto;
                                        ProdEntry.descricao = prod.descricao;
                                        if (prodClassif != null)
                                        {
                                            // In this path the posted unit is ignored. The unit
                                            // comes from the classification when it has one, and
                                            // otherwise from the product.
                                            if (!string.IsNullOrEmpty(prodClassif.ucom))
                                                ProdEntry.ucom = prodClassif.ucom;
                                            else
                                                ProdEntry.ucom = produto.ucom;

                                            ProdEntry.idProdutoClassificacao = prod.idProdutoClasse;
                                            ProdEntry.sequenciaClassificacao = prod.sequenciaClassificacao;
                                        }
                                        else
                                            ProdEntry.ucom = produto.ucom;

                                        ProdEntry.qcom = prod.qtd;
                                        ProdEntry.vuncom = prod.vlrUnitario;
                                        ProdEntry.vprod = prod.vlrTotal;
                                        ProdEntry.qtdFaturada = 0;
                                        ProdEntry.qtdProduzida = 0;
                                        ProdEntry.qtdVolumesProduzidos = 0;
                                        ProdEntry.qtdVolumesFaturados = 0;
                                        ProdEntry.vDesc = prod.vlrDesconto;
                                        ProdEntry.percComissao = 0;
                                        ProdEntry.vComissao = 0;
                                        ProdEntry.pesoProduto = produto.pesoProduto.GetValueOrDefault();
                                        ProdEntry.pesoTotal = ProdEntry.pesoProduto * ProdEntry.qcom;
                                        ProdEntry.valorCusto = 0;
                                        ProdEntry.totalCusto = 0;
                                        ProdEntry.idnImpresso = false;
                                        ProdEntry.idnCancelado = false;
                                        ProdEntry.idnPizza = prod.idnPizza;
                                        if (!string.IsNullOrEmpty(prod.tamanhoPizza))
                                            ProdEntry.tamanhoPizza = prod.tamanhoPizza;
                                        if (!string.IsNullOrEmpty(prod.observacoes))
                                            ProdEntry.observacoes = prod.observacoes;
                                        // The item timestamp is the server time at insert, and it
                                        // is sent back in prod.dataHora at the end of this item.
                                        ProdEntry.dataHora = DateTime.Now;
                                        ProdEntry.idVendedor = prod.idVendedor;
                                        // idnIncluidoApp marks items created by this endpoint.
                                        // Items start not printed and not cancelled.
                                        ProdEntry.idnIncluidoApp = true;
                                        modelo.pedidoProduto.Add(ProdEntry);
                                        modelo.SaveChanges();

                                        prod.idBD = ProdEntry.id;
                                        prod.idPedidoBD = P.id;
                                        prod.dataHora = ProdEntry.dataHora;

                                        // Observation and complement rows point to the item
                                        // through ProdEntry.id, which exists only after the item
                                        // save above. Each row is saved on its own.
                                        if (prod.orderProductObservations != null)
                                        {
                                            foreach (OrderProductObservations observacao in prod.orderProductObservations)
                                            {
                                                PedidoProdutoObservacao OP = new PedidoProdutoObservacao();
                                                OP.idPedidoProduto = ProdEntry.id;
                                                OP.idProdutoObservacao = observacao.idProdutoObservacao;
                                                OP.descricao = observacao.descricao;

                                                modelo.PedidoProdutoObservacao.Add(OP);
                                                modelo.SaveChanges();
                                            }
                                        }

                                        if (prod.orderProductComplements != null)
                                        {
                                            foreach (OrderProductComplements complemento in prod.orderProductComplements)
                                            {
                                                PedidoProdutoComplemento OPC = new PedidoProdutoComplemento();
                                                OPC.idPedidoProduto = ProdEntry.id;
                                                OPC.idProdutoComplemento = complemento.idProdutoComplemento;
                                                OPC.descricao = complemento.descricao;
                                                OPC.valor = complemento.valor;

                                                modelo.PedidoProdutoComplemento.Add(OPC);
                                                modelo.SaveChanges();
                                            }
                                        }

                                        if (prod.orderProductPizzaFlavors != null)
                                        {
                                            foreach (OrderProductPizzaFlavors sabor in prod.orderProductPizzaFlavors)
                                            {
                                                // The flavor is saved before its own observations
                                                // and complements, because they store OPPS.id as
                                                // their parent key.
                                                PedidoProdutoPizzaSabores OPPS = new PedidoProdutoPizzaSabores();
                                                OPPS.idPedidoProduto = ProdEntry.id;
                                                OPPS.idProduto = sabor.idProduto;
                                                OPPS.descricao = sabor.descricao;
                                                OPPS.vuncom = sabor.valor;
                                                OPPS.vuncomParte = sabor.valorParte;
                                                OPPS.partes = sabor.parte;
                                                OPPS.partesString = sabor.parteString;
                                                OPPS.idnSaborProdutoPrincipal = sabor.idnSaborProdutoPrincipal;

                                                modelo.PedidoProdutoPizzaSabores.Add(OPPS);
                                                modelo.SaveChanges();

                                                if (sabor.orderProductPizzaFlavorsObservations != null)
                                                {
                                                    foreach (OrderProductPizzaFlavorsObservations observacao in sabor.orderProductPizzaFlavorsObservations)
                                                    {
                                                        PedidoProdutoPizzaSaborObservacao OPPSO = new PedidoProdutoPizzaSaborObservacao();
                                                        OPPSO.idPedidoProdutoPizzaSabor = OPPS.id;
                                                        OPPSO.idProdutoObservacao = observacao.idProdutoObservacao;
                                                        OPPSO.descricao = observacao.descricao;

                                                        modelo.PedidoProdutoPizzaSaborObservacao.Add(OPPSO);
                                                        modelo.SaveChanges();
                                                    }
                                                }

                                                if (sabor.orderProductPizzaFlavorsComplements != null)
                                                {
                                                    foreach (OrderProductPizzaFlavorsComplements complemento in sabor.orderProductPizzaFlavorsComplements)
                                                    {
                                                        PedidoProdutoPizzaSaborComplemento OPPSC = new PedidoProdutoPizzaSaborComplemento();
                                                        OPPSC.idPedidoProdutoPizzaSabor = OPPS.id;
                                                        OPPSC.idProdutoComplemento = complemento.idProdutoComplemento;
                                                        OPPSC.descricao = complemento.descricao;
                                                        OPPSC.valor = complemento.valor;
                                                        modelo.PedidoProdutoPizzaSaborComplemento.Add(OPPSC);
                                                        modelo.SaveChanges();
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (produtosRemover.Count > 0)
                                    {
                                        foreach (OrderProducts prodRemover in produtosRemover)
                                        {
                                            ped.orderProducts.Remove(prodRemover);
                                        }

                                        ped.valorPedido = ped.orderProducts.Sum(c => c.vlrTotal);
                                    }
                                }

                                transacao.Commit();
                                orders.Add(ped);
                            }
                            else // Senao atualiza o pedido do Tryapp.
                            {
                                // Update of an order the server already knows. An unknown idBD is
                                // skipped without opening a transaction, and that order is left
                                // out of the response.
                                pedido PedAlterar = modelo.pedido.Where(c => c.id == ped.idBD).FirstOrDefault();
                                if (PedAlterar == null)
                                    continue;
                                transacao = modelo.Database.BeginTransaction();
                                // The client's table number, cancel flag and closing flag
                                // overwrite the stored ones. The observation is replaced only when
                                // a non-empty one is posted.
                                PedAlterar.numeroMesa = ped.numeroMesa;
                                PedAlterar.idnCancelado = ped.idnCancelado;
                                PedAlterar.idnSincronizadoApp = true;
                                // A null dataUltimaAlteracao never satisfies the >= test in the
                                // change query above. While it stays null, this order is not sent
                                // back to the client as changed.
                                PedAlterar.dataUltimaAlteracao = null;
                                PedAlterar.comandaEmFechamento = ped.idnEmFechamento;
                                if (!string.IsNullOrEmpty(ped.observacao))
                                    PedAlterar.observacao = ped.observacao;

                                modelo.SaveChanges();

                                ped.idnAlterado = false;

                                if (ped.orderProducts != null && ped.orderProducts.Count > 0)
                                {
                                    List<OrderProducts> produtosRemover = new List<OrderProducts>();

                                    foreach (OrderProducts prod in ped.orderProducts)
                                    {
                                        // Inside an update, items with idBD 0 are new and are
                                        // inserted exactly as in the new-order path. An unknown
                                        // product is skipped without being removed from the
                                        // returned list.
                                        if (prod.idBD == 0) // se idBD == 0 entao é inclusão
                                        {
                                            ProdutoClassificacao prodClassif = null;

                                            if (prod.idProdutoClasse > 0)
                                                prodClassif = modelo.ProdutoClassificacao
                                                    .FirstOrDefault(c => c.id == prod.idProdutoClasse);

                                            produto produto = modelo.produto
                                                .FirstOrDefault(c => c.id == prod.idProduto);

                                            if (produto == null)
                                            {
                                                continue;
                                            }

                                            pedidoProduto ProdEntry = new pedidoProduto();
                                            ProdEntry.pedido = PedAlterar;
                                            ProdEntry.idProduto = prod.idProduto;
                                            ProdEntry.descricao = prod.descricao;
                                            if (prodClassif != null)
                                            {
                                                if (!string.IsNullOrEmpty(prodClassif.ucom))
                                                    ProdEntry.ucom = prodClassif.ucom;
                                                else
                                                    ProdEntry.ucom = produto.ucom;

                                                ProdEntry.idProdutoClassificacao = prod.idProdutoClasse;
                                                ProdEntry.sequenciaClassificacao = prod.sequenciaClassificacao;
                                            }
                                            else
                                                ProdEntry.ucom = produto.ucom;

                                            ProdEntry.qcom = prod.qtd;
                                            ProdEntry.vuncom = prod.vlrUnitario;
                                            ProdEntry.vprod = prod.vlrTotal;
                                            ProdEntry.qtdFaturada = 0;
                                            ProdEntry.qtdProduzida = 0;
                                            ProdEntry.qtdVolumesProduzidos = 0;
                                            ProdEntry.qtdVolumesFaturados = 0;
                                            ProdEntry.vDesc = prod.vlrDesconto;
                                            ProdEntry.percComissao = 0;
                                            ProdEntry.vComissao = 0;
                                            ProdEntry.pesoProduto = produto.pesoProduto.GetValueOrDefault();
                                            ProdEntry.pesoTotal = ProdEntry.pesoProduto * ProdEntry.qcom;
                                            ProdEntry.valorCusto = 0;
                                            ProdEntry.totalCusto = 0;
                                            ProdEntry.idnImpresso = false;
                                            ProdEntry.idnCancelado = false;
                                            ProdEntry.idnPizza = prod.idnPizza;
                                            if (!string.IsNullOrEmpty(prod.tamanhoPizza))
                                                ProdEntry.tamanhoPizza = prod.tamanhoPizza;
                                            if (!string.IsNullOrEmpty(prod.observacoes))
                                                ProdEntry.observacoes = prod.observacoes;
                                            ProdEntry.dataHora = DateTime.Now;
                                            ProdEntry.idVendedor = prod.idVendedor;
                                            ProdEntry.idnIncluidoApp = true;
                                            modelo.pedidoProduto.Add(ProdEntry);
                                            modelo.SaveChanges();

                                            prod.idBD = ProdEntry.id;
                                            prod.idPedidoBD = PedAlterar.id;
                                            prod.dataHora = ProdEntry.dataHora;

                                            if (prod.orderProductObservations != null)
                                            {
                                                foreach (OrderProductObservations observacao in prod.orderProductObservations)
                                                {
                                                    PedidoProdutoObservacao OP = new PedidoProdutoObservacao();
                                                    OP.idPedidoProduto = ProdEntry.id;
                                                    OP.idProdutoObservacao = observacao.idProdutoObservacao;
                                                    OP.descricao = observacao.descricao;

                                                    modelo.PedidoProdutoObservacao.Add(OP);
                                                    modelo.SaveChanges();
                                                }
                                            }

                                            if (prod.orderProductComplements != null)
                                            {
                                                foreach (OrderProductComplements complemento in prod.orderProductComplements)
                                                {
                                                    PedidoProdutoComplemento OPC = new PedidoProdutoComplemento();
                                                    OPC.idPedidoProduto = ProdEntry.id;
                                                    OPC.idProdutoComplemento = complemento.idProdutoComplemento;
                                                    OPC.descricao = complemento.descricao;
                                                    OPC.valor = complemento.valor;

                                                    modelo.PedidoProdutoComplemento.Add(OPC);
                                                    modelo.SaveChanges();
                                                }
                                            }

                                            if (prod.orderProductPizzaFlavors != null)
                                            {
                                                foreach (OrderProductPizzaFlavors sabor in prod.orderProductPizzaFlavors)
                                                {
                                                    PedidoProdutoPizzaSabores OPPS = new PedidoProdutoPizzaSabores();
                                                    OPPS.idPedidoProduto = ProdEntry.id;
                                                    OPPS.idProduto = sabor.idProduto;
                                                    OPPS.descricao = sabor.descricao;
                                                    OPPS.vuncom = sabor.valor;
                                                    OPPS.vuncomParte = sabor.valorParte;
                                                    OPPS.partes = sabor.parte;
                                                    OPPS.partesString = sabor.parteString;
                                                    OPPS.idnSaborProdutoPrincipal = sabor.idnSaborProdutoPrincipal;

                                                    modelo.PedidoProdutoPizzaSabores.Add(OPPS);
                                                    modelo.SaveChanges();

                                                    if (sabor.orderProductPizzaFlavorsObservations != null)
                                                    {
                                                        foreach (OrderProductPizzaFlavorsObservations observacao in sabor.orderProductPizzaFlavorsObservations)
                                                        {
                                                            PedidoProdutoPizzaSaborObservacao OPPSO = new PedidoProdutoPizzaSaborObservacao();
                                                            OPPSO.idPedidoProdutoPizzaSabor = OPPS.id;
                                                            OPPSO.idProdutoObservacao = observacao.idProdutoObservacao;
                                                            OPPSO.descricao = observacao.descricao;

                                                            modelo.PedidoProdutoPizzaSaborObservacao.Add(OPPSO);
                                                            modelo.SaveChanges();
                                                        }
                                                    }

                                                    if (sabor.orderProductPizzaFlavorsComplements != null)
                                                    {
                                                        foreach (OrderProductPizzaFlavorsComplements complemento in sabor.orderProductPizzaFlavorsComplements)
                                                        {
                                                            PedidoProdutoPizzaSaborComplemento OPPSC = new PedidoProdutoPizzaSaborComplemento();
                                                            OPPSC.idPedidoProdutoPizzaSabor = OPPS.id;
                                                            OPPSC.idProdutoComplemento = complemento.idProdutoComplemento;
                                                            OPPSC.descricao = complemento.descricao;
                                                            OPPSC.valor = complemento.valor;
                                                            modelo.PedidoProdutoPizzaSaborComplemento.Add(OPPSC);
                                                            modelo.SaveChanges();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else // Senao atualiza o item pedido do Tryapp.
                                        {
                                            // For an item that already exists, only the cancel
                                            // flag is synced. When the flag changes, idnImpresso
                                            // goes back to false so the item counts as not printed
                                            // again.
                                            pedidoProduto itemPedido = modelo.pedidoProduto.Where(c => c.id == prod.idBD).FirstOrDefault();

                                            if (itemPedido != null)
                                            {
                                                if (prod.idnCancelado != itemPedido.idnCancelado.GetValueOrDefault())
                                                {
                                                    itemPedido.idnCancelado = prod.idnCancelado;
                                                    itemPedido.idnImpresso = false;
                                                    modelo.SaveChanges();
                                                }
                                            }
                                        }
                                    }
                                }

                                // The order header and all of its items commit together, or are
                                // undone by the catch block below.
                                transacao.Commit();
                                orders.Add(ped);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Disposing a DbContextTransaction that was never committed rolls it back.
                // Transactions of orders already committed are not affected.
                transacao?.Dispose();
                // The exception is sent back as a 500 response, so the client gets no partial list
                // of orders.
                return InternalServerError(ex);
            }
            
            return Ok(orders);
        }

        /// <summary>
        /// Takes a batch of orders from the keyword-guarded feed. It finds or creates each customer
        /// by tax id, builds the items from "product-classification" codes and spreads the order
        /// discount over the items. Every outcome is reported as a 200 response with a text body:
        /// "true" on success, or a message starting "erro" on failure.
        /// </summary>
        [CompressFilter]
        [Route("SendOrders")]
        public IHttpActionResult Send(Orders4aw classe)
        {
            // The posted keyword must equal the palavraChavePedidos app setting, or the answer is
            // 404.
            if (classe.palavraChave != System.Configuration.ConfigurationManager.AppSettings["palavraChavePedidos"])
            {
                return NotFound();
            }

            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            Request.RegisterForDispose(modelo);

            configuracoes config = modelo.configuracoes.FirstOrDefault();

            try
            {
                // An empty retorno means no error so far. It decides at the end whether the batch
                // is saved.
                string retorno = "";

                if (classe.Pedidos != null && classe.Pedidos.Count > 0)
                {
                    int idEmitente = config.idEmitentePadraoApp.GetValueOrDefault(0);
                    int idOperacao = config.idOperacaoPadraoApp.GetValueOrDefault(0);

                    // A missing emitter or operation stops the batch before anything is written.
                    if (idEmitente == 0)
                        return Ok("erro. Filial nao definida nas configuracoes");

                    if (idOperacao == 0)
                        return Ok("erro. Operacao nao definida nas configuracoes");

                    // The orders of one batch are saved at the end: number them on from the first.
                    int numeroPedido = obterNumeroPedidoSaida(idEmitente);

                    // A duplicate e-commerce code stops the loop. Orders already added to the
                    // context are then never saved, because the final SaveChanges runs only when
                    // retorno is empty. Partners created in earlier passes were already saved.
                    foreach (Order4aw ped in classe.Pedidos)
                    {
                        // Orders without an e-commerce code are never checked for duplicates.
                        if (!string.IsNullOrWhiteSpace(ped.codeOrder))
                        {
                            pedido Pe = modelo.pedido.Where(
                                c => c.numeroPedidoEcommerce == ped.codeOrder
                            ).FirstOrDefault();

                            if (Pe != null)
                            {
                                retorno = "erro. Pedido ja gravado";
                                break;
                            }
                        }

                        pedido P = new pedido();
                        // Numbers rise one per order in the batch. For example, if the current
                        // highest is 41, three orders get 42, 43 and 44.
                        P.numeroPedido = numeroPedido++;
                        if (idEmitente > 0)
                            P.idEmitente = idEmitente;
                        if (!string.IsNullOrWhiteSpace(ped.codeOrder))
                            P.numeroPedidoEcommerce = ped.codeOrder;

                        // Only the first customer entry is used. With no customer the order is
                        // stored with a null partner.
                        if(ped.orderCustomer != null && ped.orderCustomer.Count > 0)
                        {
                            OrderCustomer parc = ped.orderCustomer.FirstOrDefault();

                            // The customer is matched on the tax id with formatting removed, the
                            // same form in which new partners are stored.
                            string cpfCnpj = Funcoes.removeFormatacao(parc.cpfCnpj);
                            parceiro P_Parc = modelo.parceiro.Where(
                                c => c.cpfcnpj == cpfCnpj
                            ).FirstOrDefault();

                            if (P_Parc == null)
                            {
                                parceiro parceiro = new parceiro();

                                // The partner key is assigned here through obterCodigoParceiro
                                // instead of being generated by the database.
                                parceiro.id = obterCodigoParceiro(modelo);

                                if (!string.IsNullOrWhiteSpace(parc.razaoSocial))
                                {
                                    // Name fields are cut to 60 characters, then trimmed and
                                    // upper-cased. A 75-character name keeps its first 60.
                                    if (parc.razaoSocial.Length > 60)
                                        parceiro.razaosocial = parc.razaoSocial.Substring(0, 60).Trim().ToUpper();
                                    else
                                        parceiro.razaosocial = parc.razaoSocial.Trim().ToUpper();
                                }
                                else
                                    parceiro.razaosocial = "NÃO INFORMADA";

                                if (!string.IsNullOrWhiteSpace(parc.fantasia))
                                {
                                    if (parc.fantasia.Length > 60)
                                        parceiro.fantasia = parc.fantasia.Substring(0, 60).Trim().ToUpper();
                                    else
                                        parceiro.fantasia = parc.fantasia.Trim().ToUpper();
                                }
                                else
                                    parceiro.fantasia = parceiro.razaosocial;

                                if (!string.IsNullOrEmpty(parc.cpfCnpj))
                                    parceiro.cpfcnpj = Funcoes.removeFormatacao(parc.cpfCnpj);
                                // A tax id longer than 11 digits marks a company ("J"): a 14-digit
                                // CNPJ gives "J" and an 11-digit CPF gives "F". A missing tax id
                                // also gives "F".
                                if (!string.IsNullOrEmpty(parceiro.cpfcnpj) && parceiro.cpfcnpj.Length > 11)
                                    parceiro.tipopessoa = "J";
                                else
                                    parceiro.tipopessoa = "F";
                                if (!string.IsNullOrEmpty(parc.inscricaoEstadual))
                                    parceiro.inscricaoestadual = parc.inscricaoEstadual;

                                if (!string.IsNullOrWhiteSpace(parc.logradouro))
                                {
                                    if (parc.logradouro.Length > 60)
                                        parceiro.logradouro = parc.logradouro.Substring(0, 60).Trim().ToUpper();
                                    else
                                        parceiro.logradouro = parc.logradouro.Trim().ToUpper();
                                }
                                if (!string.IsNullOrWhiteSpace(parc.bairro))
                                    parceiro.bairro = parc.bairro.Trim().ToUpper();
                                if (!string.IsNullOrWhiteSpace(parc.numero))
                                    parceiro.numero = parc.numero;
                                if (!string.IsNullOrWhiteSpace(parc.cep))
                                    parceiro.cep = Funcoes.removeFormatacao(parc.cep);
                                // The city is matched on its IBGE code. Both the city and the
                                // country are set only when that city exists.
                                if (parc.codCidadeIbge > 0)
                                {
                                    cidade cid = modelo.cidade.Where(c => c.codnacional == parc.codCidadeIbge).FirstOrDefault();

                                    if (cid != null)
                                    {
                                        parceiro.idCidade = cid.id;
                                        parceiro.idPais = 1058;
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(parc.telefone))
                                    parceiro.telefone = Funcoes.removeFormatacao(parc.telefone);
                                if (!string.IsNullOrWhiteSpace(parc.email))
                                    parceiro.email = parc.email.Trim();

                                parceiro.idnCliente = true;
                                parceiro.idnTransportadora = false;
                                parceiro.idnTecnico = false;
                                parceiro.idnVendedor = false;
                                parceiro.idnFornecedor = false;
                                parceiro.idnMotorista = false;
                                parceiro.idnRepresentante = false;
                                parceiro.idnBaixado = false;

                                modelo.parceiro.Add(parceiro);
                                // The new partner is saved at once, separately from the order.
                                // This also saves the counter that obterCodigoParceiro advanced on
                                // the same context, so the partner stays even if the batch is
                                // rejected later.
                                modelo.SaveChanges();

                                P.idParceiro = parceiro.id;
                            }
                            else
                                P.idParceiro = P_Parc.id;
                        }

                        // The feed's timestamp is stored as it arrives, with no split into date
                        // and time.
                        P.dataPedido = ped.dataPedido;
                        P.dataEntrega = ped.dataPedido;
                        if (idOperacao > 0)
                            P.idOperacao = idOperacao;
                        P.tipoPedido = 1;
                        P.idnFaturado = false;
                        P.idnCancelado = false;
                        P.idnProducao = false;
                        P.idnExpedicao = false;
                        P.prazoMedioDias = 0;
                        P.vFrete = 0;
                        P.idnPreVendaComanda = false;
                        P.idnPedidoDelivery = false;
                        // idnSincronizadoApp false keeps these orders out of the comanda delivery
                        // filter, which requires that flag to be true.
                        P.idnSincronizadoApp = false;
                        P.idnPedidoDelivery = false;

                        P.plataforma = "4aw";

                        if (!string.IsNullOrWhiteSpace(ped.observacao))
                            P.observacao = ped.observacao;

                        // The posted freight replaces the 0 set above.
                        P.vFrete = ped.frete;

                        pedidoStatus pedidoStatus = new pedidoStatus();
                        pedidoStatus.pedido = P;
                        pedidoStatus.situacao = "RECEBIDO";
                        pedidoStatus.dataHora = P.dataPedido;
                        modelo.pedidoStatus.Add(pedidoStatus);

                        // The order is only added here. It is written, with its status row and
                        // items, by the single SaveChanges at the end of the batch.
                        modelo.pedido.Add(P);

                        if (ped.orderProducts != null && ped.orderProducts.Count > 0)
                        {
                            int sequencia = 1;

                            foreach (OrderProducts4aw prod in ped.orderProducts)
                            {
                                // codProduto must have the form "product-classification": "15-3"
                                // means product 15 with classification 3, and "15-0" means no
                                // classification. A code without a dash, or with a part that is
                                // not a number, throws and the batch ends with an error message.
                                string[] codProduto = prod.codProduto.Split('-');

                                int idProduto = int.Parse(codProduto[0]);
                                int idClassif = int.Parse(codProduto[1]);

                                ProdutoClassificacao prodClassif = null;

                                if (idClassif > 0)
                                    prodClassif = modelo.ProdutoClassificacao
                                            .Where(c => c.id == idClassif)
                                            .FirstOrDefault();

                                produto produto = modelo.produto
                                    .Where(c => c.id == idProduto)
                                    .FirstOrDefault();
                                
                                // Unknown products are skipped before sequencia is incremented, so
                                // the stored item numbers stay in sequence.
                                if (produto == null)
                                {
                                    continue;
                                }

                                pedidoProduto ProdEntry = new pedidoProduto();
                                ProdEntry.sequenciaItem = sequencia;
                                ProdEntry.pedido = P;
                                ProdEntry.idProduto = idProduto;
                                
                                if (prodClassif != null)
                                {
                                    if (!string.IsNullOrEmpty(prodClassif.ucom))
                                        ProdEntry.ucom = prodClassif.ucom;
                                    else
                                        ProdEntry.ucom = produto.ucom;
                                    
                                    ProdEntry.idProdutoClassificacao = idClassif;
                                    ProdEntry.sequenciaClassificacao = prodClassif.sequencia;
                                    // With a classification, the description is built as product
                                    // description plus " - " plus classification description, and
                                    // the sequence comes from the classification row.
                                    ProdEntry.descricao = produto.descricao + " - " + prodClassif.descricao;
                                }
                                else
                                {
                                    ProdEntry.ucom = produto.ucom;
                                    ProdEntry.descricao = produto.descricao;
                                }

                                ProdEntry.qcom = prod.qtd;
                                ProdEntry.vuncom = prod.preco;
                                // The line value is computed rather than posted, for example 3 ×
                                // 12.50 = 37.50. Items start with no discount until the split
                                // below.
                                ProdEntry.vprod = ProdEntry.qcom * ProdEntry.vuncom;
                                ProdEntry.vDesc = 0;
                                ProdEntry.qtdFaturada = 0;
                                ProdEntry.qtdProduzida = 0;
                                ProdEntry.qtdVolumesProduzidos = 0;
                                ProdEntry.qtdVolumesFaturados = 0;
                                ProdEntry.percComissao = 0;
                                ProdEntry.vComissao = 0;
                                if (produto != null)
                                    ProdEntry.pesoProduto = produto.pesoProduto.GetValueOrDefault();
                                ProdEntry.pesoTotal = ProdEntry.pesoProduto.GetValueOrDefault() * ProdEntry.qcom.GetValueOrDefault();
                                ProdEntry.valorCusto = 0;
                                ProdEntry.totalCusto = 0;
                                if (!string.IsNullOrEmpty(prod.observacoes))
                                    ProdEntry.observacoes = prod.observacoes;

                                modelo.pedidoProduto.Add(ProdEntry);

                                sequencia++;
                            }

                            // Calculo do desconto.
                            {
                                // Splits the order discount in proportion to each item's value.
                                // Each share is rounded to cents, and any rounding difference goes
                                // onto one item, so the item discounts add up exactly to
                                // ped.desconto.
                                List<pedidoProduto> produtos = P.pedidoProduto.ToList();

                                if (ped.desconto > 0 && produtos.Count > 0)
                                {
                                    decimal pesoTotal = produtos.Sum(c => c.vprod).GetValueOrDefault();

                                    for (int i = 0; i < produtos.Count; i++)
                                    {
                                        decimal vProd = produtos[i].vprod.GetValueOrDefault();
                                        // For example, items of 60 and 40 with a discount of 10
                                        // get shares of 60% and 40%, giving 6 and 4. Three items
                                        // of 10 with a discount of 10 get 33.3333% each, or 3.33
                                        // each after rounding, which leaves 0.01 over.
                                        decimal perc = decimal.Round(vProd, 4) / decimal.Round(pesoTotal, 4) * 100;
                                        perc = decimal.Round(perc, 4);
                                        decimal vDesc = perc * decimal.Round(ped.desconto, 4) / 100;

                                        produtos[i].vDesc = decimal.Round(vDesc, 2, MidpointRounding.AwayFromZero);
                                    }

                                    decimal valorDescPedido = ped.desconto;
                                    decimal valorDescItens = produtos.Sum(c => c.vDesc).GetValueOrDefault();
                                    decimal diferencaDesc = valorDescPedido - valorDescItens;

                                    // When rounding gave too much, the excess is taken from the
                                    // last item whose discount is larger than it. For example, two
                                    // items of 50 with a discount of 0.05 each round to 0.03, a
                                    // total of 0.06, so the second item drops to 0.02.
                                    if (diferencaDesc < 0) // Desconto de itens superior ao desconto do pedido.
                                    {
                                        decimal diferencaDescPositivo = diferencaDesc * -1;

                                        pedidoProduto itemEncontrado = produtos.Where(
                                            c => c.vDesc > diferencaDescPositivo
                                            ).Last();

                                        decimal vDesc = produtos.Where(
                                            c => c.vDesc > diferencaDescPositivo
                                            ).Last().vDesc.Value;

                                        itemEncontrado.vDesc = decimal.Round(vDesc + diferencaDesc, 2, MidpointRounding.AwayFromZero);
                                    }
                                    else if (diferencaDesc > 0) // Desconto de itens inferior ao desconto pedido.
                                    {
                                        pedidoProduto itemEncontrado = produtos.Last();

                                        decimal vDesc = produtos.Last().vDesc.Value;

                                        itemEncontrado.vDesc = decimal.Round(vDesc + diferencaDesc, 2, MidpointRounding.AwayFromZero);
                                    }
                                }
                            }
                        }
                    }

                    // One SaveChanges writes every order, status row and item of the batch
                    // together, and only when no duplicate was found.
                    if (string.IsNullOrEmpty(retorno))
                    {
                        modelo.SaveChanges();
                        retorno = "true";
                    }
                }

                // An empty or null Pedidos list answers with an empty string, since no save or
                // "true" is reached.
                return Ok(retorno);
            }
            catch (Exception ex)
            {
                // Errors are returned as a 200 response with text, not as an HTTP error. Partners
                // saved earlier in the batch stay in the database.
                return Ok("erro ao salvar pedido. Detalhes: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports whether an order with the given e-commerce code exists for the configured
        /// emitter, as the text "true" or "false".
        /// </summary>
        [CompressFilter]
        [Route("SearchOrder")]
        public IHttpActionResult Search(Order4awCancel classe)
        {
            if (classe.palavraChave != System.Configuration.ConfigurationManager.AppSettings["palavraChavePedidos"])
            {
                return NotFound();
            }

            try
            {
                // This action uses a using block instead of RegisterForDispose, because no lazy
                // loading is needed after it returns.
                using (TryNFeOnlineEntities modelo = new TryNFeOnlineEntities())
                {
                    configuracoes config = modelo.configuracoes.FirstOrDefault();
                    int idFilial = config.idEmitentePadraoApp.GetValueOrDefault(0);

                    // Both the emitter and the code must match, so a code used by another emitter
                    // is not found.
                    pedido P = modelo.pedido.Where(
                        c => c.idEmitente == idFilial
                        && c.numeroPedidoEcommerce == classe.codeOrder
                    ).FirstOrDefault();

                    if (P != null)
                    {
                        return Ok("true");
                    }
                    else
                    {
                        return Ok("false");
                    }
                }
            }
            catch (Exception ex)
            {
                // The inner exception is appended when present, because data access errors often
                // carry their real cause there.
                if (ex.InnerException != null)
                {
                    return Ok("erro. Detalhes: " + ex.Message + "\r\ninner: " + ex.InnerException.Message);
                }
                else
                {
                    return Ok("erro. Detalhes: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Marks the matching order as cancelled. An order that is already cancelled still answers
        /// "true", and a missing one answers "nao encontrado".
        /// </summary>
        [CompressFilter]
        [Route("CancelOrder")]
        public IHttpActionResult Cancel(Order4awCancel classe)
        {
            if (classe.palavraChave != System.Configuration.ConfigurationManager.AppSettings["palavraChavePedidos"])
            {
                return NotFound();
            }

            try
            {
                using (TryNFeOnlineEntities modelo = new TryNFeOnlineEntities())
                {
                    configuracoes config = modelo.configuracoes.FirstOrDefault();
                    int idFilial = config.idEmitentePadraoApp.GetValueOrDefault(0);

                    // The order is matched the same way as in Search, by configured emitter and
                    // e-commerce code.
                    pedido P = modelo.pedido.Where(
                        c =>    c.idEmitente == idFilial
                             && c.numeroPedidoEcommerce == classe.codeOrder
                    ).FirstOrDefault();

                    if (P != null)
                    {
                        P.idnCancelado = true;
                        modelo.SaveChanges();
                        return Ok("true");
                    }
                    else
                    {
                        return Ok("nao encontrado");
                    }
                }
            }
            catch(Exception ex)
            {
                return Ok("erro. Detalhes: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the next order number for an emitter: the highest numeroPedido among its orders
        /// with tipoPedido 1, plus one. For example, 57 gives 58, and an emitter with no orders
        /// gives 1. A non-positive emitter gives -1.
        /// </summary>
        private int obterNumeroPedidoSaida(int idEmitente)
        {
            if(idEmitente > 0)
            {
                // A separate context reads the maximum, so it sees only rows already saved. Orders
                // still waiting in another context are not counted, which is why Send numbers its
                // batch itself.
                TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
                Request.RegisterForDispose(modelo);

                int numeroPedido = modelo.pedido
                    .Where(ped => ped.idEmitente == idEmitente && ped.tipoPedido == 1)
                    .Max(ped => ped.numeroPedido)
                    .GetValueOrDefault();

                if (numeroPedido > 0)
                    return (numeroPedido + 1);
                else
                    return 1;
            }

            return -1;
        }

        /// <summary>
        /// Returns the next OS number within one emitter, operation and series: the highest
        /// numeroOS plus one, or 1 when none exist. The series falls back to "1", matching the
        /// series stored on new OS rows in Modify.
        /// </summary>
        private int obterNumeroPersonalizadoOS(int idEmitente, int idOperacao)
        {
            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            Request.RegisterForDispose(modelo);

            string serie = modelo.operacao.Where(c => c.id == idOperacao).FirstOrDefault()?.serie;

            if (string.IsNullOrWhiteSpace(serie))
                serie = "1";

            // Max on the nullable column returns null when no row matches, and that null is what
            // leads to the return of 1.
            int? numeroPedido = modelo.OrdemServico
                .Where(os => os.idEmitente == idEmitente && os.idOperacao == idOperacao && os.serieOS == serie)
                .Max(os => os.numeroOS);

            if (numeroPedido != null)
                return (numeroPedido.Value + 1);
            else
                return 1;
        }

        /// <summary>
        /// Hands out the next partner code. While the configured counter is positive, it is raised
        /// by one on the tracked configuracoes row and that value is returned. For example, 120
        /// becomes 121 and 121 is returned. The raised counter is stored only when the caller saves
        /// this same context. With no counter set, the code is the highest partner id plus one, and
        /// the counter is left unchanged.
        /// </summary>
        public static int obterCodigoParceiro(TryNFeOnlineEntities modelo)
        {
            configuracoes config = modelo.configuracoes.FirstOrDefault();

            if (config.ultimoCodigoParceiro.GetValueOrDefault(0) > 0)
                return (++config.ultimoCodigoParceiro).Value;
            else
                return modelo.parceiro.Select(c => c.id).Max() + 1;
        }
    }
}
