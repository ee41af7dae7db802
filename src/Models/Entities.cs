/*
 * Plain entity classes with no logic of their own, mapped by the service's one context. Foreign
 * keys appear as id-named int properties next to virtual navigation properties, and the
 * relationships joining them are configured in the context's OnModelCreating rather than on these
 * classes. Nullable property types follow nullable columns, so readers must expect null for most
 * flags, amounts and dates. produto and ProdutoClassificacao carry dataUltimaAlteracao, which the
 * context's changed-stock query compares against a given date.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace RalvaRa.Models
{
    // Entity classes of the data model, one per table; table and column names are the class and
    // property names (see App_Data/schema.sql).
    public class configuracoes
    {
        /// <summary>
        /// Every setting in this class is nullable, so an unset column reads as null rather than
        /// false or 0.
        /// </summary>
        public int id { get; set; }
        public bool? idnAppSincronizaPedido { get; set; }
        public bool? idnAppSincronizaOS { get; set; }
        public bool? idnAppSincronizaComanda { get; set; }
        public int? idEmitentePadraoApp { get; set; }
        public int? idOperacaoPadraoApp { get; set; }
        public int? idOperadorPadraoOSApp { get; set; }
        /// <summary>
        /// Three separate minimum app versions, one each for comandas, pedidos and OS.
        /// </summary>
        public int? versaoMinimaAppComandas { get; set; }
        public int? versaoMinimaAppPedidos { get; set; }
        public int? versaoMinimaAppOS { get; set; }
        public int? idOperacaoPadraoPreVenda { get; set; }
        public int? idOperacaoDelivery { get; set; }
        public int? idOperacaoPadraoFaturarPreVenda { get; set; }
        public int? idParceiroPadraoPreVenda { get; set; }
        public int? idFormaPadraoPreVenda { get; set; }
        public int? idCondicaoPadraoPreVenda { get; set; }
        public int? numeroMesaInicialPreVenda { get; set; }
        public int? numeroMesaFinalPreVenda { get; set; }
        public bool? idnAppUtilizarCoresNasMesas { get; set; }
        public bool? idnAppBloquearAlteracaoMesasEmFechamento { get; set; }
        public bool? idnAppPesquisarProdutoReferenciaComandas { get; set; }
        public bool? idnAppDesativarBotaoNovoPedido { get; set; }
        public bool? idnAppSincronizarImagemProdutos { get; set; }
        public bool? idnAppBloquearAlteracaoPrecoProdutoPedido { get; set; }
        /// <summary>
        /// Named differently from Configuration.idnAppListarApenasParceirosDoVendedor, which it
        /// stands beside.
        /// </summary>
        public bool? idnAppSincronizarApenasParceirosDoVendedor { get; set; }
        public bool? idnSempreConsiderPrecoECustoDoProdutoSeMaisAtual { get; set; }
        public int? qtdCasasDecimaisPrecoProduto { get; set; }
        public int? ultimoCodigoParceiro { get; set; }
        public int? idnAppQtdMesesUltimasCompras { get; set; }
        public bool? idnAppSincronizarUltimasCompras { get; set; }
        public bool? idnUtilizarNumeracaoOsPorOperacao { get; set; }
    }

    public class parceiro
    {
        /// <summary>
        /// With DatabaseGeneratedOption.None, EF sends the id set on a new parceiro as-is instead
        /// of expecting the database to assign it. Two inserts with the same id therefore collide.
        /// The other entities keep EF's convention, under which an int key named id is
        /// database-generated.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int id { get; set; }
        public string razaosocial { get; set; }
        public string fantasia { get; set; }
        public string tipopessoa { get; set; }
        public string cpfcnpj { get; set; }
        public string inscricaoestadual { get; set; }
        public string logradouro { get; set; }
        public string complemento { get; set; }
        public string bairro { get; set; }
        public string numero { get; set; }
        public string cep { get; set; }
        public int? idCidade { get; set; }
        public int? idPais { get; set; }
        public string telefone { get; set; }
        public string celular { get; set; }
        public string email { get; set; }
        public string responsavel { get; set; }
        public string informacoesAdicionais { get; set; }
        public string senhaApp { get; set; }
        /// <summary>
        /// idnCliente is the only role flag that cannot be null; the other role flags below are
        /// bool? and may read as null.
        /// </summary>
        public bool idnCliente { get; set; }
        public bool? idnVendedor { get; set; }
        public bool? idnRepresentante { get; set; }
        public bool? idnTransportadora { get; set; }
        public bool? idnTecnico { get; set; }
        public bool? idnFornecedor { get; set; }
        public bool? idnMotorista { get; set; }
        public bool? idnBaixado { get; set; }
        public bool? idnBloquearCancelamentoProdutosComandasApp { get; set; }
        public bool? idnSincronizadoApp { get; set; }
        public int? idVendedor { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
    }

    public class cidade
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public string uf { get; set; }
        public int? codnacional { get; set; }
    }

    public class produto
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public string cean { get; set; }
        public string ucom { get; set; }
        public string ncm { get; set; }
        /// <summary>
        /// Nullable, so a produto with no price reads as null rather than 0.
        /// </summary>
        public decimal? vuncom { get; set; }
        public int? idMarca { get; set; }
        public int? idGrupo { get; set; }
        public string refFabrica { get; set; }
        public string aplicacao { get; set; }
        public string infComplementar { get; set; }
        public decimal? pesoProduto { get; set; }
        public bool? idnBaixa { get; set; }
        public bool? idnRevenda { get; set; }
        /// <summary>
        /// idnPizza and the six per-letter prices below are all nullable on their own; nothing in
        /// the class ties a price's presence to the flag.
        /// </summary>
        public bool? idnPizza { get; set; }
        public decimal? vuncomPizzaB { get; set; }
        public decimal? vuncomPizzaP { get; set; }
        public decimal? vuncomPizzaM { get; set; }
        public decimal? vuncomPizzaG { get; set; }
        public decimal? vuncomPizzaF { get; set; }
        public decimal? vuncomPizzaT { get; set; }
        /// <summary>
        /// EF maps byte[] as an ordinary column, so the image is loaded by every produto query
        /// unless the query projects it away.
        /// </summary>
        public byte[] imagem { get; set; }
        public bool? idnSincronizadoApp { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
        /// <summary>
        /// Filled through the required produto-to-ProdutoClassificacao relationship keyed by
        /// ProdutoClassificacao.idProduto. It is virtual so EF6 can lazy-load it on first access.
        /// </summary>
        public virtual ICollection<ProdutoClassificacao> ProdutoClassificacao { get; set; }
    }

    public class ProdutoClassificacao
    {
        public int id { get; set; }
        /// <summary>
        /// Required foreign key to produto, so a variant cannot be saved without an existing
        /// product.
        /// </summary>
        public int idProduto { get; set; }
        public int sequencia { get; set; }
        public string descricao { get; set; }
        public decimal? vuncom { get; set; }
        public string refFabrica { get; set; }
        public string infComplementar { get; set; }
        public string cean { get; set; }
        public string ncm { get; set; }
        public string ucom { get; set; }
        public int? idMarca { get; set; }
        public bool? idnBaixado { get; set; }
        /// <summary>
        /// Loaded with every ProdutoClassificacao query, like produto.imagem.
        /// </summary>
        public byte[] imagem { get; set; }
        public bool? idnSincronizadoApp { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
        public virtual produto produto { get; set; }
    }

    public class ProdutoPreco
    {
        /// <summary>
        /// ProdutoPreco has no navigation properties and no configured relationships. idFilial,
        /// idProduto and idProdutoClassificacao are plain ints that queries must join by hand.
        /// </summary>
        public int id { get; set; }
        public int idFilial { get; set; }
        public int idProduto { get; set; }
        public int? idProdutoClassificacao { get; set; }
        public DateTime? dataVigencia { get; set; }
        public decimal? preco { get; set; }
    }

    public class notafiscal
    {
        public int id { get; set; }
        public int? numero { get; set; }
        public DateTime? dataEmissao { get; set; }
        public DateTime? dataEmissaoNotaFiscal { get; set; }
        public int? idVendedor { get; set; }
        public int? tipodocumento { get; set; }
        public int? nfeTpAmb { get; set; }
        public int? nfeCstat { get; set; }
        public bool? idnDocumentoEmitido { get; set; }
        public bool? idnEmiteNF { get; set; }
        public bool? idnEmiteNFCe { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
        /// <summary>
        /// Zero or one destination row, whose own id equals this invoice's id. It is found by the
        /// shared key, not through a separate foreign key column.
        /// </summary>
        public virtual nfDestinatario nfDestinatario { get; set; }
        /// <summary>
        /// Zero or one totals row, sharing this invoice's id the same way nfDestinatario does.
        /// </summary>
        public virtual NFTotal NFTotal { get; set; }
        /// <summary>
        /// Invoice lines, joined through NFProduto.idNotaFiscal.
        /// </summary>
        public virtual ICollection<NFProduto> NFProduto { get; set; }
    }

    // Keyed by the invoice's id (one row per invoice).
    public class nfDestinatario
    {
        /// <summary>
        /// Both the primary key and the foreign key to notafiscal.id. Saving a row needs an invoice
        /// with the same id.
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// A plain int with no navigation to parceiro.
        /// </summary>
        public int idParceiro { get; set; }
    }

    // Keyed by the invoice's id (one row per invoice).
    public class NFTotal
    {
        /// <summary>
        /// Both the primary key and the foreign key to notafiscal.id, the same as in
        /// nfDestinatario.
        /// </summary>
        public int id { get; set; }
        public decimal? icmstotalnota { get; set; }
    }

    public class NFProduto
    {
        public int id { get; set; }
        /// <summary>
        /// Required: a line whose idNotaFiscal names no invoice breaks the configured relationship.
        /// </summary>
        public int idNotaFiscal { get; set; }
        /// <summary>
        /// idProduto and idProdutoClassificacao have no navigations here, unlike on
        /// OrdemServicoProduto.
        /// </summary>
        public int idProduto { get; set; }
        public int? idProdutoClassificacao { get; set; }
        public int? sequenciaClassificacao { get; set; }
        public string descricao { get; set; }
        public string ucom { get; set; }
        public decimal? qcom { get; set; }
        public decimal? vuncom { get; set; }
        public decimal? vprod { get; set; }
        public decimal? vdesc { get; set; }
    }

    public class ObservacoesPreDefinidas
    {
        public int id { get; set; }
        public string descricao { get; set; }
    }

    public class CondicaoPagamento
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public bool? idnUtilizaApp { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
    }

    public class FormaPagamento
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
    }

    public class ProdutoComplemento
    {
        public int id { get; set; }
        public string descricao { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is stored as 0.
        /// </summary>
        public decimal valor { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
        /// <summary>
        /// Rows linking this complement to product groups. Each row names its group only by
        /// idProdutoGrupo.
        /// </summary>
        public virtual ICollection<ProdutoComplementoGrupo> ProdutoComplementoGrupo { get; set; }
    }

    public class ProdutoComplementoGrupo
    {
        public int id { get; set; }
        /// <summary>
        /// Required key back to the owning ProdutoComplemento.
        /// </summary>
        public int idProdutoComplemento { get; set; }
        /// <summary>
        /// A plain int with no navigation to produtoGrupo.
        /// </summary>
        public int idProdutoGrupo { get; set; }
    }

    public class ProdutoObservacao
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
        /// <summary>
        /// Group links for this observation, kept the same way as
        /// ProdutoComplemento.ProdutoComplementoGrupo.
        /// </summary>
        public virtual ICollection<ProdutoObservacaoGrupo> ProdutoObservacaoGrupo { get; set; }
    }

    public class ProdutoObservacaoGrupo
    {
        public int id { get; set; }
        /// <summary>
        /// Required key back to the owning ProdutoObservacao.
        /// </summary>
        public int idProdutoObservacao { get; set; }
        public int idProdutoGrupo { get; set; }
    }

    public class produtoUnidade
    {
        public int id { get; set; }
        /// <summary>
        /// A plain int with no navigation to produto.
        /// </summary>
        public int idProduto { get; set; }
        public string unidademedida { get; set; }
        public decimal fatorConversao { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
    }

    public class produtoGrupo
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public int? idGrupoPai { get; set; }
        public string codigoGrupo { get; set; }
        public string codigoAgrupamento { get; set; }
        public string dscAgrupamento { get; set; }
        public int? nivel { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
    }

    public class RegistrosRemovidos
    {
        public int id { get; set; }
        /// <summary>
        /// A plain int with no relationship, so the row it names need not still exist.
        /// </summary>
        public int idRegistroExcluido { get; set; }
        public string indTipoRegistro { get; set; }
        public DateTime? dataExclusao { get; set; }
    }

    public class Servico
    {
        public int id { get; set; }
        public string descricao { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is stored as 0.
        /// </summary>
        public decimal valorAVista { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
    }

    public class operacao
    {
        public int id { get; set; }
        public string serie { get; set; }
    }

    public class OrdemServico
    {
        public int id { get; set; }
        public int? numeroOS { get; set; }
        public string serieOS { get; set; }
        public int? idEmitente { get; set; }
        public int? idOperador { get; set; }
        public int? idOperacao { get; set; }
        /// <summary>
        /// Optional foreign key behind the parceiro navigation. A null value leaves parceiro null.
        /// </summary>
        public int? idParceiro { get; set; }
        public int? idRepresentante { get; set; }
        /// <summary>
        /// dataHora and the money columns below are non-nullable. Unset values are stored as
        /// DateTime.MinValue or 0, not null.
        /// </summary>
        public DateTime dataHora { get; set; }
        public decimal valorProdutos { get; set; }
        public decimal valorServicos { get; set; }
        public decimal valorTotal { get; set; }
        public decimal descontoProdutos { get; set; }
        public decimal descontoServicos { get; set; }
        public decimal descontoTotal { get; set; }
        public decimal totalProdutos { get; set; }
        public decimal totalServicos { get; set; }
        public decimal totalGeralLiquido { get; set; }
        /// <summary>
        /// The only nullable amount in OrdemServico.
        /// </summary>
        public decimal? valorAdiantamento { get; set; }
        public string status { get; set; }
        public string tipoOS { get; set; }
        public bool? idnCancelada { get; set; }
        public string observacao { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
        public virtual parceiro parceiro { get; set; }
        /// <summary>
        /// Product lines, joined through OrdemServicoProduto.idOrdemServico.
        /// </summary>
        public virtual ICollection<OrdemServicoProduto> OrdemServicoProduto { get; set; }
        /// <summary>
        /// Service lines, joined through OrdemServicoServico.idOrdemServico.
        /// </summary>
        public virtual ICollection<OrdemServicoServico> OrdemServicoServico { get; set; }
    }

    public class OrdemServicoProduto
    {
        public int id { get; set; }
        /// <summary>
        /// Required foreign key behind the OrdemServico navigation.
        /// </summary>
        public int idOrdemServico { get; set; }
        public int idProduto { get; set; }
        /// <summary>
        /// Optional foreign key behind the ProdutoClassificacao navigation. Null means the line
        /// names no variant.
        /// </summary>
        public int? idProdutoClassificacao { get; set; }
        public string descricaoProduto { get; set; }
        public string ucom { get; set; }
        public decimal quantidade { get; set; }
        public decimal precoUnitario { get; set; }
        public decimal valor { get; set; }
        public decimal desconto { get; set; }
        public decimal total { get; set; }
        public decimal custoTotal { get; set; }
        public DateTime dataHora { get; set; }
        public int? idOperador { get; set; }
        public string observacao { get; set; }
        public virtual OrdemServico OrdemServico { get; set; }
        public virtual ProdutoClassificacao ProdutoClassificacao { get; set; }
    }

    public class OrdemServicoServico
    {
        public int id { get; set; }
        public int idOrdemServico { get; set; }
        /// <summary>
        /// A plain int with no navigation to Servico.
        /// </summary>
        public int idServico { get; set; }
        public string descricaoServico { get; set; }
        public decimal quantidade { get; set; }
        public decimal precoUnitario { get; set; }
        public decimal valor { get; set; }
        public decimal desconto { get; set; }
        public decimal total { get; set; }
        public decimal custoTotal { get; set; }
        public DateTime dataHora { get; set; }
        public int? idOperador { get; set; }
        public string observacao { get; set; }
        public virtual OrdemServico OrdemServico { get; set; }
    }

    public class pedido
    {
        public int id { get; set; }
        public int? numeroPedido { get; set; }
        public string numeroPedidoEcommerce { get; set; }
        public string plataforma { get; set; }
        public int? tipoPedido { get; set; }
        public int? idEmitente { get; set; }
        public int? idOperacao { get; set; }
        /// <summary>
        /// Optional foreign key behind the parceiro navigation. Null leaves parceiro null.
        /// </summary>
        public int? idParceiro { get; set; }
        public int? idParceiroVendedor { get; set; }
        public int? idRepresentante { get; set; }
        public int? idCondicao { get; set; }
        public int? idForma { get; set; }
        public DateTime? dataPedido { get; set; }
        public DateTime? dataEntrega { get; set; }
        public int? prazoMedioDias { get; set; }
        public decimal? vFrete { get; set; }
        public bool? idnFaturado { get; set; }
        public bool? idnCancelado { get; set; }
        public bool? idnProducao { get; set; }
        public bool? idnExpedicao { get; set; }
        public bool? idnPreVendaComanda { get; set; }
        public bool? idnPedidoDelivery { get; set; }
        public bool? idnSincronizadoApp { get; set; }
        public bool? comandaEmFechamento { get; set; }
        public string numeroMesa { get; set; }
        public string observacao { get; set; }
        public DateTime? dataUltimaAlteracao { get; set; }
        public virtual parceiro parceiro { get; set; }
        /// <summary>
        /// Item rows, joined through pedidoProduto.idPedido.
        /// </summary>
        public virtual ICollection<pedidoProduto> pedidoProduto { get; set; }
    }

    public class pedidoStatus
    {
        public int id { get; set; }
        /// <summary>
        /// Required: each status row must point at an existing pedido. pedido has no collection of
        /// its statuses, so they are read from pedidoStatus directly.
        /// </summary>
        public int idPedido { get; set; }
        public string situacao { get; set; }
        public DateTime? dataHora { get; set; }
        public virtual pedido pedido { get; set; }
    }

    public class pedidoProduto
    {
        public int id { get; set; }
        /// <summary>
        /// Required foreign key behind the pedido navigation.
        /// </summary>
        public int idPedido { get; set; }
        public int? sequenciaItem { get; set; }
        /// <summary>
        /// Nullable here, unlike the non-nullable idProduto on NFProduto and OrdemServicoProduto.
        /// </summary>
        public int? idProduto { get; set; }
        public int? idProdutoClassificacao { get; set; }
        public int? sequenciaClassificacao { get; set; }
        public string descricao { get; set; }
        public string ucom { get; set; }
        public decimal? qcom { get; set; }
        public decimal? vuncom { get; set; }
        public decimal? vprod { get; set; }
        public decimal? vDesc { get; set; }
        public decimal? qtdFaturada { get; set; }
        public decimal? qtdProduzida { get; set; }
        public decimal? qtdVolumesProduzidos { get; set; }
        public decimal? qtdVolumesFaturados { get; set; }
        public decimal? percComissao { get; set; }
        public decimal? vComissao { get; set; }
        public decimal? pesoProduto { get; set; }
        public decimal? pesoTotal { get; set; }
        public decimal? valorCusto { get; set; }
        public decimal? totalCusto { get; set; }
        public string observacoes { get; set; }
        public bool? idnCancelado { get; set; }
        public bool? idnImpresso { get; set; }
        public bool? idnIncluidoApp { get; set; }
        public bool? idnPizza { get; set; }
        public string tamanhoPizza { get; set; }
        public DateTime? dataHora { get; set; }
        public int? idVendedor { get; set; }
        public virtual pedido pedido { get; set; }
        /// <summary>
        /// Each of these three collections is joined through its own idPedidoProduto column, and
        /// each child row requires an existing item.
        /// </summary>
        public virtual ICollection<PedidoProdutoObservacao> PedidoProdutoObservacao { get; set; }
        public virtual ICollection<PedidoProdutoComplemento> PedidoProdutoComplemento { get; set; }
        public virtual ICollection<PedidoProdutoPizzaSabores> PedidoProdutoPizzaSabores { get; set; }
    }

    public class PedidoProdutoObservacao
    {
        public int id { get; set; }
        public int idPedidoProduto { get; set; }
        public int idProdutoObservacao { get; set; }
        public string descricao { get; set; }
    }

    public class PedidoProdutoComplemento
    {
        public int id { get; set; }
        public int idPedidoProduto { get; set; }
        public int idProdutoComplemento { get; set; }
        public string descricao { get; set; }
        public decimal valor { get; set; }
    }

    public class PedidoProdutoPizzaSabores
    {
        public int id { get; set; }
        public int idPedidoProduto { get; set; }
        /// <summary>
        /// A plain int with no navigation to produto.
        /// </summary>
        public int idProduto { get; set; }
        public string descricao { get; set; }
        public decimal vuncom { get; set; }
        public decimal vuncomParte { get; set; }
        public int? partes { get; set; }
        public string partesString { get; set; }
        public bool? idnSaborProdutoPrincipal { get; set; }
        /// <summary>
        /// Children keyed by idPedidoProdutoPizzaSabor: they hang off a flavour row, not off the
        /// pedidoProduto item.
        /// </summary>
        public virtual ICollection<PedidoProdutoPizzaSaborObservacao> PedidoProdutoPizzaSaborObservacao { get; set; }
        public virtual ICollection<PedidoProdutoPizzaSaborComplemento> PedidoProdutoPizzaSaborComplemento { get; set; }
    }

    public class PedidoProdutoPizzaSaborObservacao
    {
        public int id { get; set; }
        /// <summary>
        /// Required key to PedidoProdutoPizzaSabores.id, not to pedidoProduto.
        /// </summary>
        public int idPedidoProdutoPizzaSabor { get; set; }
        public int idProdutoObservacao { get; set; }
        public string descricao { get; set; }
    }

    public class PedidoProdutoPizzaSaborComplemento
    {
        public int id { get; set; }
        /// <summary>
        /// Required key to PedidoProdutoPizzaSabores.id, the same as for the flavour's
        /// observations.
        /// </summary>
        public int idPedidoProdutoPizzaSabor { get; set; }
        public int idProdutoComplemento { get; set; }
        public string descricao { get; set; }
        public decimal valor { get; set; }
    }
}
