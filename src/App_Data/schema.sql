-- Schema of the service's database (SQLite). start.sh creates App_Data/ralvara.db from it when there is none.

CREATE TABLE configuracoes (
    id integer PRIMARY KEY AUTOINCREMENT,
    idnAppSincronizaPedido bit,
    idnAppSincronizaOS bit,
    idnAppSincronizaComanda bit,
    idEmitentePadraoApp integer,
    idOperacaoPadraoApp integer,
    idOperadorPadraoOSApp integer,
    versaoMinimaAppComandas integer,
    versaoMinimaAppPedidos integer,
    versaoMinimaAppOS integer,
    idOperacaoPadraoPreVenda integer,
    idOperacaoDelivery integer,
    idOperacaoPadraoFaturarPreVenda integer,
    idParceiroPadraoPreVenda integer,
    idFormaPadraoPreVenda integer,
    idCondicaoPadraoPreVenda integer,
    numeroMesaInicialPreVenda integer,
    numeroMesaFinalPreVenda integer,
    idnAppUtilizarCoresNasMesas bit,
    idnAppBloquearAlteracaoMesasEmFechamento bit,
    idnAppPesquisarProdutoReferenciaComandas bit,
    idnAppDesativarBotaoNovoPedido bit,
    idnAppSincronizarImagemProdutos bit,
    idnAppBloquearAlteracaoPrecoProdutoPedido bit,
    idnAppSincronizarApenasParceirosDoVendedor bit,
    idnSempreConsiderPrecoECustoDoProdutoSeMaisAtual bit,
    qtdCasasDecimaisPrecoProduto integer,
    ultimoCodigoParceiro integer,
    idnAppQtdMesesUltimasCompras integer,
    idnAppSincronizarUltimasCompras bit,
    idnUtilizarNumeracaoOsPorOperacao bit
);

CREATE TABLE parceiro (
    id integer PRIMARY KEY,
    razaosocial nvarchar,
    fantasia nvarchar,
    tipopessoa nvarchar,
    cpfcnpj nvarchar,
    inscricaoestadual nvarchar,
    logradouro nvarchar,
    complemento nvarchar,
    bairro nvarchar,
    numero nvarchar,
    cep nvarchar,
    idCidade integer,
    idPais integer,
    telefone nvarchar,
    celular nvarchar,
    email nvarchar,
    responsavel nvarchar,
    informacoesAdicionais nvarchar,
    senhaApp nvarchar,
    idnCliente bit NOT NULL,
    idnVendedor bit,
    idnRepresentante bit,
    idnTransportadora bit,
    idnTecnico bit,
    idnFornecedor bit,
    idnMotorista bit,
    idnBaixado bit,
    idnBloquearCancelamentoProdutosComandasApp bit,
    idnSincronizadoApp bit,
    idVendedor integer,
    dataUltimaAlteracao datetime
);

CREATE TABLE cidade (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar,
    uf nvarchar,
    codnacional integer
);

CREATE TABLE produto (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar,
    cean nvarchar,
    ucom nvarchar,
    ncm nvarchar,
    vuncom decimal,
    idMarca integer,
    idGrupo integer,
    refFabrica nvarchar,
    aplicacao nvarchar,
    infComplementar nvarchar,
    pesoProduto decimal,
    idnBaixa bit,
    idnRevenda bit,
    idnPizza bit,
    vuncomPizzaB decimal,
    vuncomPizzaP decimal,
    vuncomPizzaM decimal,
    vuncomPizzaG decimal,
    vuncomPizzaF decimal,
    vuncomPizzaT decimal,
    imagem blob,
    idnSincronizadoApp bit,
    dataUltimaAlteracao datetime
);

CREATE TABLE ProdutoClassificacao (
    id integer PRIMARY KEY AUTOINCREMENT,
    idProduto integer NOT NULL,
    sequencia integer NOT NULL,
    descricao nvarchar,
    vuncom decimal,
    refFabrica nvarchar,
    infComplementar nvarchar,
    cean nvarchar,
    ncm nvarchar,
    ucom nvarchar,
    idMarca integer,
    idnBaixado bit,
    imagem blob,
    idnSincronizadoApp bit,
    dataUltimaAlteracao datetime
);

CREATE TABLE ProdutoPreco (
    id integer PRIMARY KEY AUTOINCREMENT,
    idFilial integer NOT NULL,
    idProduto integer NOT NULL,
    idProdutoClassificacao integer,
    dataVigencia datetime,
    preco decimal
);

CREATE TABLE notafiscal (
    id integer PRIMARY KEY AUTOINCREMENT,
    numero integer,
    dataEmissao datetime,
    dataEmissaoNotaFiscal datetime,
    idVendedor integer,
    tipodocumento integer,
    nfeTpAmb integer,
    nfeCstat integer,
    idnDocumentoEmitido bit,
    idnEmiteNF bit,
    idnEmiteNFCe bit,
    dataUltimaAlteracao datetime
);

CREATE TABLE nfDestinatario (
    id integer PRIMARY KEY,
    idParceiro integer NOT NULL
);

CREATE TABLE NFTotal (
    id integer PRIMARY KEY,
    icmstotalnota decimal
);

CREATE TABLE NFProduto (
    id integer PRIMARY KEY AUTOINCREMENT,
    idNotaFiscal integer NOT NULL,
    idProduto integer NOT NULL,
    idProdutoClassificacao integer,
    sequenciaClassificacao integer,
    descricao nvarchar,
    ucom nvarchar,
    qcom decimal,
    vuncom decimal,
    vprod decimal,
    vdesc decimal
);

CREATE TABLE ObservacoesPreDefinidas (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar
);

CREATE TABLE CondicaoPagamento (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar,
    idnUtilizaApp bit,
    dataUltimaAlteracao datetime
);

CREATE TABLE FormaPagamento (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar,
    dataUltimaAlteracao datetime
);

CREATE TABLE ProdutoComplemento (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar,
    valor decimal NOT NULL,
    dataUltimaAlteracao datetime
);

CREATE TABLE ProdutoComplementoGrupo (
    id integer PRIMARY KEY AUTOINCREMENT,
    idProdutoComplemento integer NOT NULL,
    idProdutoGrupo integer NOT NULL
);

CREATE TABLE ProdutoObservacao (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar,
    dataUltimaAlteracao datetime
);

CREATE TABLE ProdutoObservacaoGrupo (
    id integer PRIMARY KEY AUTOINCREMENT,
    idProdutoObservacao integer NOT NULL,
    idProdutoGrupo integer NOT NULL
);

CREATE TABLE produtoUnidade (
    id integer PRIMARY KEY AUTOINCREMENT,
    idProduto integer NOT NULL,
    unidademedida nvarchar,
    fatorConversao decimal NOT NULL,
    dataUltimaAlteracao datetime
);

CREATE TABLE produtoGrupo (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar,
    idGrupoPai integer,
    codigoGrupo nvarchar,
    codigoAgrupamento nvarchar,
    dscAgrupamento nvarchar,
    nivel integer,
    dataUltimaAlteracao datetime
);

CREATE TABLE RegistrosRemovidos (
    id integer PRIMARY KEY AUTOINCREMENT,
    idRegistroExcluido integer NOT NULL,
    indTipoRegistro nvarchar,
    dataExclusao datetime
);

CREATE TABLE Servico (
    id integer PRIMARY KEY AUTOINCREMENT,
    descricao nvarchar,
    valorAVista decimal NOT NULL,
    dataUltimaAlteracao datetime
);

CREATE TABLE operacao (
    id integer PRIMARY KEY AUTOINCREMENT,
    serie nvarchar
);

CREATE TABLE OrdemServico (
    id integer PRIMARY KEY AUTOINCREMENT,
    numeroOS integer,
    serieOS nvarchar,
    idEmitente integer,
    idOperador integer,
    idOperacao integer,
    idParceiro integer,
    idRepresentante integer,
    dataHora datetime NOT NULL,
    valorProdutos decimal NOT NULL,
    valorServicos decimal NOT NULL,
    valorTotal decimal NOT NULL,
    descontoProdutos decimal NOT NULL,
    descontoServicos decimal NOT NULL,
    descontoTotal decimal NOT NULL,
    totalProdutos decimal NOT NULL,
    totalServicos decimal NOT NULL,
    totalGeralLiquido decimal NOT NULL,
    valorAdiantamento decimal,
    status nvarchar,
    tipoOS nvarchar,
    idnCancelada bit,
    observacao nvarchar,
    dataUltimaAlteracao datetime
);

CREATE TABLE OrdemServicoProduto (
    id integer PRIMARY KEY AUTOINCREMENT,
    idOrdemServico integer NOT NULL,
    idProduto integer NOT NULL,
    idProdutoClassificacao integer,
    descricaoProduto nvarchar,
    ucom nvarchar,
    quantidade decimal NOT NULL,
    precoUnitario decimal NOT NULL,
    valor decimal NOT NULL,
    desconto decimal NOT NULL,
    total decimal NOT NULL,
    custoTotal decimal NOT NULL,
    dataHora datetime NOT NULL,
    idOperador integer,
    observacao nvarchar
);

CREATE TABLE OrdemServicoServico (
    id integer PRIMARY KEY AUTOINCREMENT,
    idOrdemServico integer NOT NULL,
    idServico integer NOT NULL,
    descricaoServico nvarchar,
    quantidade decimal NOT NULL,
    precoUnitario decimal NOT NULL,
    valor decimal NOT NULL,
    desconto decimal NOT NULL,
    total decimal NOT NULL,
    custoTotal decimal NOT NULL,
    dataHora datetime NOT NULL,
    idOperador integer,
    observacao nvarchar
);

CREATE TABLE pedido (
    id integer PRIMARY KEY AUTOINCREMENT,
    numeroPedido integer,
    numeroPedidoEcommerce nvarchar,
    plataforma nvarchar,
    tipoPedido integer,
    idEmitente integer,
    idOperacao integer,
    idParceiro integer,
    idParceiroVendedor integer,
    idRepresentante integer,
    idCondicao integer,
    idForma integer,
    dataPedido datetime,
    dataEntrega datetime,
    prazoMedioDias integer,
    vFrete decimal,
    idnFaturado bit,
    idnCancelado bit,
    idnProducao bit,
    idnExpedicao bit,
    idnPreVendaComanda bit,
    idnPedidoDelivery bit,
    idnSincronizadoApp bit,
    comandaEmFechamento bit,
    numeroMesa nvarchar,
    observacao nvarchar,
    dataUltimaAlteracao datetime
);

CREATE TABLE pedidoStatus (
    id integer PRIMARY KEY AUTOINCREMENT,
    idPedido integer NOT NULL,
    situacao nvarchar,
    dataHora datetime
);

CREATE TABLE pedidoProduto (
    id integer PRIMARY KEY AUTOINCREMENT,
    idPedido integer NOT NULL,
    sequenciaItem integer,
    idProduto integer,
    idProdutoClassificacao integer,
    sequenciaClassificacao integer,
    descricao nvarchar,
    ucom nvarchar,
    qcom decimal,
    vuncom decimal,
    vprod decimal,
    vDesc decimal,
    qtdFaturada decimal,
    qtdProduzida decimal,
    qtdVolumesProduzidos decimal,
    qtdVolumesFaturados decimal,
    percComissao decimal,
    vComissao decimal,
    pesoProduto decimal,
    pesoTotal decimal,
    valorCusto decimal,
    totalCusto decimal,
    observacoes nvarchar,
    idnCancelado bit,
    idnImpresso bit,
    idnIncluidoApp bit,
    idnPizza bit,
    tamanhoPizza nvarchar,
    dataHora datetime,
    idVendedor integer
);

CREATE TABLE PedidoProdutoObservacao (
    id integer PRIMARY KEY AUTOINCREMENT,
    idPedidoProduto integer NOT NULL,
    idProdutoObservacao integer NOT NULL,
    descricao nvarchar
);

CREATE TABLE PedidoProdutoComplemento (
    id integer PRIMARY KEY AUTOINCREMENT,
    idPedidoProduto integer NOT NULL,
    idProdutoComplemento integer NOT NULL,
    descricao nvarchar,
    valor decimal NOT NULL
);

CREATE TABLE PedidoProdutoPizzaSabores (
    id integer PRIMARY KEY AUTOINCREMENT,
    idPedidoProduto integer NOT NULL,
    idProduto integer NOT NULL,
    descricao nvarchar,
    vuncom decimal NOT NULL,
    vuncomParte decimal NOT NULL,
    partes integer,
    partesString nvarchar,
    idnSaborProdutoPrincipal bit
);

CREATE TABLE PedidoProdutoPizzaSaborObservacao (
    id integer PRIMARY KEY AUTOINCREMENT,
    idPedidoProdutoPizzaSabor integer NOT NULL,
    idProdutoObservacao integer NOT NULL,
    descricao nvarchar
);

CREATE TABLE PedidoProdutoPizzaSaborComplemento (
    id integer PRIMARY KEY AUTOINCREMENT,
    idPedidoProdutoPizzaSabor integer NOT NULL,
    idProdutoComplemento integer NOT NULL,
    descricao nvarchar,
    valor decimal NOT NULL
);
-- Stock movements; the stock of a product or variant in a branch and stock account at a date is
-- the sum of qtd up to that date (TryNFeOnlineEntities.EstoqueProdutos).
CREATE TABLE estoque (
    id integer PRIMARY KEY AUTOINCREMENT,
    idFilial integer NOT NULL,
    idContaEstoque integer NOT NULL,
    idProduto integer NOT NULL,
    idProdutoClassificacao integer,
    qtd decimal NOT NULL,
    dataMovimento datetime NOT NULL
);

-- Users of api/Account.
CREATE TABLE AspNetUsers (
    Id nvarchar PRIMARY KEY,
    UserName nvarchar NOT NULL UNIQUE,
    PasswordHash nvarchar
);

-- An order saved with no change time gets the current time, so the order sync sends it.
CREATE TRIGGER pedido_inserido AFTER INSERT ON pedido WHEN NEW.dataUltimaAlteracao IS NULL
BEGIN
    UPDATE pedido SET dataUltimaAlteracao = strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime') WHERE id = NEW.id;
END;
CREATE TRIGGER pedido_alterado AFTER UPDATE ON pedido WHEN NEW.dataUltimaAlteracao IS NULL
BEGIN
    UPDATE pedido SET dataUltimaAlteracao = strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime') WHERE id = NEW.id;
END;

INSERT INTO configuracoes (id) VALUES (1);
