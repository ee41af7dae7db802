/*
 * Sends the app the invoices issued for one seller, each with its recipient partner, total and
 * product lines, in two forms. GetAll returns the invoices of the last configured number of
 * months, and GetModify returns the invoices changed since the app's last sync, including
 * cancelled ones. Both actions check the caller's credentials first and take the seller id from
 * the numeric user name. Both then read a shared settings row that can switch the feature off, and
 * map entity rows into the CustomerShopping and ShoppingProducts transfer classes that are sent
 * back.
 */
namespace RalvaRa.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Web.Http;

    using RalvaRa;
    using RalvaRa.Models;

    /// <summary>
    /// Both actions live under this prefix, and Web API binds their complex Configuration parameter
    /// from the request body.
    /// </summary>
    [RoutePrefix("api/CustomerShoppings")]
    public class CustomerShoppingController : ApiController
    {
        /// <summary>
        /// Returns an empty list, not an error, when idnAppSincronizarUltimasCompras is null or
        /// false.
        /// </summary>
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(RalvaRa.Models.Configuration configuracoes)
        {
            // A failed credential check answers 404 Not Found before the database is opened.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
                return NotFound();

            int idVendedor = 0;

            // The user name doubles as the seller id; if it is not a number TryParse leaves 0, and
            // only invoices with idVendedor 0 would then match.
            int.TryParse(configuracoes.usuario, out idVendedor);

            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            // Ties the context's lifetime to the request, so it is disposed along with the request
            // without a using block.
            Request.RegisterForDispose(modelo);
            List<CustomerShopping> customers = new List<CustomerShopping>();

            // Only the first settings row is read; it holds both the feature switch and the month
            // count.
            configuracoes classeConfiguracoes = modelo.configuracoes.FirstOrDefault();

            // A missing month count falls back to 1; with a value of 3 the window starts three
            // months before today.
            int mesesSincronizar = classeConfiguracoes.idnAppQtdMesesUltimasCompras.GetValueOrDefault(1);

            // DateTime.Today has no time part, so the window starts at midnight and covers the
            // whole first day.
            DateTime DataInicialConsulta = DateTime.Today.AddMonths(-mesesSincronizar);

            // With the switch off or null nothing is queried and the empty list is returned.
            if (classeConfiguracoes.idnAppSincronizarUltimasCompras.GetValueOrDefault(false))
            {
                // Obter as notas fiscais
                var lstNotafiscal = modelo.notafiscal
                                    .Where(nf => 
                                                nf.dataEmissao >= DataInicialConsulta &&
                                                nf.idVendedor == idVendedor &&
                                                nf.nfDestinatario != null &&
                                                nf.tipodocumento == 1 &&
                                                nf.nfeTpAmb == 1 &&
                                                (nf.nfeCstat == 100 || nf.nfeCstat == 150) &&
                                                nf.idnDocumentoEmitido == true &&
                                                (nf.idnEmiteNF == true || (nf.idnEmiteNFCe != null && nf.idnEmiteNFCe.Value == true))
                                        ).ToList();

                //Percorrer todas as notas fiscais
                foreach (var item in lstNotafiscal)
                {
                    // Instanciar uma classe de retorno
                    CustomerShopping classe = new CustomerShopping();
                    classe.id = item.id;
                    classe.numero = item.numero.GetValueOrDefault(0);
                    // The invoice's own issue date wins; failing that, dataEmissao is used, and if
                    // both are null the current time is sent.
                    classe.dataEmissao = item.dataEmissaoNotaFiscal.HasValue ? item.dataEmissaoNotaFiscal.Value : item.dataEmissao.GetValueOrDefault(DateTime.Now);
                    // The total comes from the related NFTotal row; a null icmstotalnota becomes
                    // 0.
                    classe.valor = item.NFTotal.icmstotalnota.GetValueOrDefault(0);
                    // nfDestinatario cannot be null here because the query filters such invoices
                    // out.
                    classe.idParceiro = item.nfDestinatario.idParceiro;
                    // Always false in this action, because the query admits only status 100 and
                    // 150, which Modify does not count as cancelled.
                    classe.idnCancelada = false;

                    // Instanciar a lista de produtos
                    classe.shoppingProducts = new List<ShoppingProducts>();

                    // Percorrer os produtos da nota fiscal
                    foreach (var produto in item.NFProduto)
                    {
                        // Instanciar um objeto para ser levado na lista de produtos
                        ShoppingProducts shProducts = new ShoppingProducts();
                        shProducts.Id = produto.id;
                        shProducts.IdNotaFiscal = produto.idNotaFiscal;
                        shProducts.IdProduto = produto.idProduto;
                        // Classification ids stay nullable and are passed through unchanged.
                        shProducts.IdProdutoClassificacao = produto.idProdutoClassificacao;
                        shProducts.SequenciaClassificacao = produto.sequenciaClassificacao;
                        shProducts.DescricaoProduto = produto.descricao;
                        shProducts.UCom = produto.ucom;
                        // Null quantity, unit price, line total and discount are each sent as 0
                        // rather than left out.
                        shProducts.Qtd = produto.qcom.GetValueOrDefault(0);
                        shProducts.Preco = produto.vuncom.GetValueOrDefault(0);
                        shProducts.Total = produto.vprod.GetValueOrDefault(0);
                        shProducts.Desconto = produto.vdesc.GetValueOrDefault(0);

                        // Adicionar o item na lista de produtos
                        classe.shoppingProducts.Add(shProducts);
                    }

                    customers.Add(classe);
                }
            }

            // The list goes back with status 200 whether it has entries or is empty.
            return Ok(customers);
        }

        /// <summary>
        /// Same mapping as All, but rows are chosen by change time instead of a month window, and
        /// statuses 101 and 151 are also admitted and reported as cancelled.
        /// </summary>
        [CompressFilter]
        [Route("GetModify")]
        public IHttpActionResult Modify(RalvaRa.Models.Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
                return NotFound();

            int idVendedor = 0;

            int.TryParse(configuracoes.usuario, out idVendedor);

            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            Request.RegisterForDispose(modelo);
            List<CustomerShopping> customers = new List<CustomerShopping>();

            configuracoes classeConfiguracoes = modelo.configuracoes.FirstOrDefault();

            // Shares the switch with All; no month count is read, because dataUltimaAlteracao
            // bounds the results instead.
            if (classeConfiguracoes.idnAppSincronizarUltimasCompras.GetValueOrDefault(false))
            {
                // Only invoices changed strictly after the app's dataUltimaSincronizacao are
                // returned, with no lower bound on issue date, so an old invoice that changes is
                // sent again.
                var lstNotafiscal = modelo.notafiscal.Where(nf =>
                                                                    nf.idVendedor == idVendedor &&
                                                                    nf.nfDestinatario != null &&
                                                                    nf.tipodocumento == 1 &&
                                                                    nf.nfeTpAmb == 1 &&
                                                                    (nf.nfeCstat == 100 || nf.nfeCstat == 150 || nf.nfeCstat == 101 || nf.nfeCstat == 151) &&
                                                                    nf.idnDocumentoEmitido == true &&
                                                                    (nf.idnEmiteNF == true || (nf.idnEmiteNFCe != null && nf.idnEmiteNFCe.Value == true)) &&
                                                                    nf.dataUltimaAlteracao > configuracoes.dataUltimaSincronizacao
                                        ).ToList();

                //Percorrer todas as notas fiscais
                foreach (var item in lstNotafiscal)
                {
                    // Instanciar uma classe de retorno
                    CustomerShopping classe = new CustomerShopping();
                    classe.id = item.id;
                    classe.numero = item.numero.GetValueOrDefault(0);
                    classe.dataEmissao = item.dataEmissaoNotaFiscal.HasValue ? item.dataEmissaoNotaFiscal.Value : item.dataEmissao.GetValueOrDefault(DateTime.Now);
                    classe.valor = item.NFTotal.icmstotalnota.GetValueOrDefault(0);
                    classe.idParceiro = item.nfDestinatario.idParceiro;
                    // Status 101 or 151 sets idnCancelada; statuses 100 and 150 leave it false.
                    classe.idnCancelada = item.nfeCstat == 101 || item.nfeCstat == 151;

                    // Instanciar a lista de produtos
                    classe.shoppingProducts = new List<ShoppingProducts>();

                    // Percorrer os produtos da nota fiscal
                    foreach (var produto in item.NFProduto)
                    {
                        // Instanciar um objeto para ser levado na lista de produtos
                        ShoppingProducts shProducts = new ShoppingProducts();
                        shProducts.Id = produto.id;
                        shProducts.IdNotaFiscal = produto.idNotaFiscal;
                        shProducts.IdProduto = produto.idProduto;
                        shProducts.IdProdutoClassificacao = produto.idProdutoClassificacao;
                        shProducts.SequenciaClassificacao = produto.sequenciaClassificacao;
                        shProducts.DescricaoProduto = produto.descricao;
                        shProducts.UCom = produto.ucom;
                        shProducts.Qtd = produto.qcom.GetValueOrDefault(0);
                        shProducts.Preco = produto.vuncom.GetValueOrDefault(0);
                        shProducts.Total = produto.vprod.GetValueOrDefault(0);
                        shProducts.Desconto = produto.vdesc.GetValueOrDefault(0);

                        // Adicionar o item na lista de produtos
                        classe.shoppingProducts.Add(shProducts);
                    }

                    customers.Add(classe);
                }
            }

            return Ok(customers);
        }
    }
}

namespace RalvaRa.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Classe que representa o model de retorno das últimas compras de um cliente
    /// </summary>
    public class CustomerShopping
    {
        /// <summary>
        /// Invoice id, repeated as IdNotaFiscal on each of its product lines.
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// Invoice number, 0 when the row has none.
        /// </summary>
        public int numero { get; set; }
        public DateTime dataEmissao { get; set; }
        /// <summary>
        /// Invoice total, 0 when the total row has no value.
        /// </summary>
        public decimal valor { get; set; }
        /// <summary>
        /// Id of the invoice's recipient partner.
        /// </summary>
        public int idParceiro { get; set; }
        /// <summary>
        /// True only in Modify results whose status is 101 or 151.
        /// </summary>
        public bool idnCancelada { get; set; }

        /// <summary>
        /// One entry per product line; an invoice without lines gives an empty list rather than
        /// null.
        /// </summary>
        public List<ShoppingProducts> shoppingProducts { get; set; }
    }

    /// <summary>
    /// One product line of an invoice, with nullable amounts already turned into 0.
    /// </summary>
    public class ShoppingProducts
    {
        public int Id { get; set; }
        public int IdNotaFiscal { get; set; }
        public int IdProduto { get; set; }
        public int? IdProdutoClassificacao { get; set; }
        public int? SequenciaClassificacao { get; set; }
        public string DescricaoProduto { get; set; }
        public string UCom { get; set; }
        public decimal Qtd { get; set; }
        public decimal Preco { get; set; }
        public decimal Total { get; set; }
        public decimal Desconto { get; set; }
    }
}
