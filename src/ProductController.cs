/*
 * Serves product catalog data over Web API routes under api/Products, to two kinds of client. The
 * app endpoints check a user and password, read the first configuracoes row for the branch and the
 * image flag, and build a ProductSyncClass of product and variant (ProdutoClassificacao) entries.
 * They also flag each row they send with idnSincronizadoApp before saving. GetAll sends the whole
 * sellable catalog, while GetModify and GetImages send only rows that the
 * ESTOQUE_PRODUTOS_ALTERADOS procedure reports since a date the client supplies. The partner
 * endpoints check an access key from app settings and return flat Product4aw lists of ids, price
 * and stock, writing nothing back. Prices come from Funcoes.obterPrecoVenda, which is called with
 * variant id 0 for product-level prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Data;
using RalvaRa.Models;
using System.Web;
using System.Drawing.Imaging;

namespace RalvaRa.Controllers
{
    /// <summary>
    /// Every action answers a failed credential or key check with NotFound, so the client sees a
    /// 404 rather than an authorization error.
    /// </summary>
    [RoutePrefix("api/Products")]
    public class ProductController : ApiController
    {
        #region Produtos
        /// <summary>
        /// Returns the full sellable catalog with price and stock for one branch. It sends products
        /// that are not written off (idnBaixa false or null) and are flagged idnRevenda, plus their
        /// variants under matching rules. Every row sent is flagged idnSincronizadoApp, and one
        /// SaveChanges at the end stores the flags.
        /// </summary>
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            IHttpActionResult rOper;
            // Credentials come in the request body, and a failed check skips all database work.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
            {
                rOper = NotFound();
            }
            else           
            {
                //Inicio da rotina
                using (TryNFeOnlineEntities banco = new TryNFeOnlineEntities())
                {
                    // Only the first configuracoes row is read. It supplies the branch and decides
                    // whether images are sent.
                    configuracoes confs = banco.configuracoes.FirstOrDefault();

                    // Branch 1 is used when idEmitentePadraoApp is null, whereas GetModify falls
                    // back to 0.
                    int idfilial = 1;
                    if (confs.idEmitentePadraoApp.HasValue)
                        idfilial = confs.idEmitentePadraoApp.Value;

                    // Stock for all products and variants is fetched once, up front, and then
                    // searched in memory for each item. The fifth argument sits where
                    // GetAllProductsInfo passes idContaEstoque, so this call always reads stock
                    // account 1.
                    List<EstoqueProdutos_Result> estqs = banco.EstoqueProdutos(DateTime.Now, idfilial, 0, 0, 1, 0, false, true, 0).ToList();

                    ProductSyncClass retorno = new ProductSyncClass();
                    retorno.products = new List<Product>();
                    retorno.classifications = new List<ProductClassification>();
                    // ToList materializes the products as entities tracked by banco, so the
                    // idnSincronizadoApp changes made in the loop are stored by the later
                    // SaveChanges.
                    List<produto> produtos = banco.produto.Where(c => (c.idnBaixa == false || c.idnBaixa == null) && (c.idnRevenda == true)).ToList();
                    foreach (produto prod in produtos)
                    {
                        Product product = new Product();
                        product.id = prod.id;
                        product.descricao = prod.descricao;
                        // Optional text fields are copied only when they hold non-blank text. An
                        // empty or whitespace value leaves the DTO field unset instead of sending
                        // blanks.
                        if (!string.IsNullOrWhiteSpace(prod.cean))
                            product.cean = prod.cean;
                        if (!string.IsNullOrWhiteSpace(prod.ucom))
                            product.ucom = prod.ucom;
                        if (!string.IsNullOrWhiteSpace(prod.ncm))
                            product.ncm = prod.ncm;
                        // Variant id 0 asks obterPrecoVenda for the product-level price.
                        product.precoVenda = Funcoes.obterPrecoVenda(idfilial, prod.id, 0);
                        product.idMarca = prod.idMarca;
                        product.idGrupo = prod.idGrupo;
                        if (!string.IsNullOrWhiteSpace(prod.refFabrica))
                            product.refFabrica = prod.refFabrica;
                        if (!string.IsNullOrWhiteSpace(prod.aplicacao))
                            product.aplicacao = prod.aplicacao;
                        if (!string.IsNullOrWhiteSpace(prod.infComplementar))
                            product.infComplementar = prod.infComplementar;
                        product.peso = prod.pesoProduto;
                        // GetValueOrDefault turns null flags into false and null pizza size prices
                        // into 0, so these DTO fields never carry nulls.
                        product.idnBaixado = prod.idnBaixa.GetValueOrDefault(false);
                        product.idnPizza = prod.idnPizza.GetValueOrDefault(false);
                        product.precoVendaPizzaB = prod.vuncomPizzaB.GetValueOrDefault(0);
                        product.precoVendaPizzaP = prod.vuncomPizzaP.GetValueOrDefault(0);
                        product.precoVendaPizzaM = prod.vuncomPizzaM.GetValueOrDefault(0);
                        product.precoVendaPizzaG = prod.vuncomPizzaG.GetValueOrDefault(0);
                        product.precoVendaPizzaF = prod.vuncomPizzaF.GetValueOrDefault(0);
                        product.precoVendaPizzaT = prod.vuncomPizzaT.GetValueOrDefault(0);

                        // Product-level stock is the row whose idProdutoClassificacao is null. A
                        // product without such a row keeps the DTO's default qtdEstoque. This is a
                        // linear scan of estqs for every product.
                        EstoqueProdutos_Result estq = estqs.Where(c => c.idProduto == prod.id && c.idProdutoClassificacao == null).FirstOrDefault();
                        if (estq != null)
                            product.qtdEstoque = estq.qtd.GetValueOrDefault(0);

                        // Images are resized and attached only when the configuracoes flag is on;
                        // otherwise the field is left unset.
                        if (confs.idnAppSincronizarImagemProdutos.GetValueOrDefault(false))
                            product.imagem = Funcoes.redimensionarImagemProduto(prod.imagem);
                        retorno.products.Add(product);
                        // This flag is written by the single SaveChanges that runs after both
                        // loops.
                        prod.idnSincronizadoApp = true;
                    }
                    // Each variant is joined to its parent product. The filter keeps variants that
                    // are not written off and whose parent is both idnRevenda and not written off.
                    // Only the variant entities are kept.
                    List<ProdutoClassificacao> classificacoes = banco.ProdutoClassificacao.Join
                        (
                            banco.produto,
                                        pc => pc.idProduto,
                                        pr => pr.id,
                                        (pc, pr) => new
                                        {
                                            pc = pc,
                                            pr = pr
                                        }
                        )
                            .Where(c => ((c.pc.idnBaixado == false || c.pc.idnBaixado == null) && (c.pr.idnRevenda == true) && (c.pr.idnBaixa == false || c.pr.idnBaixa == null)))
                            .Select(c => c.pc)
                            .ToList();
                    foreach (ProdutoClassificacao clas in classificacoes)
                    {
                        ProductClassification classification = new ProductClassification();
                        classification.id = clas.id;
                        classification.idProduto = clas.idProduto;
                        classification.sequencia = clas.sequencia;
                        classification.descricao = clas.descricao;
                        // The price lookup uses both the product id and the variant id.
                        classification.precoVenda = Funcoes.obterPrecoVenda(idfilial, clas.idProduto, clas.id);
                        if (!string.IsNullOrWhiteSpace(clas.refFabrica))
                            classification.refFabrica = clas.refFabrica;
                        if (!string.IsNullOrWhiteSpace(clas.infComplementar))
                            classification.infComplementar = clas.infComplementar;
                        if (!string.IsNullOrWhiteSpace(clas.cean))
                            classification.cean = clas.cean;
                        if (!string.IsNullOrWhiteSpace(clas.ncm))
                            classification.ncm = clas.ncm;
                        if (!string.IsNullOrWhiteSpace(clas.ucom))
                            classification.ucom = clas.ucom;
                        classification.idMarca = clas.idMarca;
                        classification.idnBaixado = clas.idnBaixado.GetValueOrDefault(false);

                        // Variant stock needs both the product id and the variant id to match a
                        // stock row.
                        EstoqueProdutos_Result estq = estqs.Where(c => c.idProduto == clas.idProduto && c.idProdutoClassificacao == clas.id).FirstOrDefault();
                        if (estq != null)
                            classification.qtdEstoque = estq.qtd.GetValueOrDefault(0);

                        if (confs.idnAppSincronizarImagemProdutos.GetValueOrDefault(false))
                            classification.imagem = Funcoes.redimensionarImagemProduto(clas.imagem);

                        retorno.classifications.Add(classification);
                        clas.idnSincronizadoApp = true;
                    }
                    // One save stores every idnSincronizadoApp change from both loops. If it
                    // throws, no Ok result is produced.
                    banco.SaveChanges();
                    
                    // retorno holds Product and ProductClassification objects filled with copied
                    // values, not entities, so it does not depend on banco, which the using block
                    // disposes.
                    rOper = Ok(retorno);
                }
            }
            return rOper;
        }

        /// <summary>
        /// Incremental sync that sends only the products and variants ESTOQUE_PRODUTOS_ALTERADOS
        /// reports since the client's dataUltimaSincronizacao. It maps fields the same way GetAll
        /// does.
        /// </summary>
        [CompressFilter]
        [Route("GetModify")]
        public IHttpActionResult Modify(Configuration configuracoes)
        {
            IHttpActionResult rOper;
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
            {
                rOper = NotFound();
            }
            else           
            {
                //Inicio da rotina
                TryNFeOnlineEntities banco = new TryNFeOnlineEntities();
                // Web API disposes the context when the request ends; there is no using block
                // here.
                Request.RegisterForDispose(banco);
                configuracoes confs = banco.configuracoes.FirstOrDefault();
                // With no idEmitentePadraoApp the branch is 0 here, not 1 as in GetAll.
                int idfilial = confs.idEmitentePadraoApp.GetValueOrDefault(0);

                ProductSyncClass retorno = new ProductSyncClass();
                retorno.products = new List<Product>();
                retorno.classifications = new List<ProductClassification>();


                // A client that has never synced sends DateTime.MinValue. That value is replaced
                // with now because subtracting five minutes from MinValue would throw
                // ArgumentOutOfRangeException. A first call therefore returns only changes from
                // the last five minutes.
                if (configuracoes.dataUltimaSincronizacao == DateTime.MinValue)
                    configuracoes.dataUltimaSincronizacao = DateTime.Now;
                // The window steps back five minutes so it overlaps the previous sync. For
                // example, a last sync at 10:00 queries changes from 09:55.
                configuracoes.dataUltimaSincronizacao = configuracoes.dataUltimaSincronizacao.AddMinutes(-5);

                // The last argument fills the position GetModifyProductsInfo uses for
                // idContaEstoque, so stock account 1 is read. Several rows can name one product:
                // one row without a variant id and rows for its variants.
                List<ESTOQUE_PRODUTOS_ALTERADOS_Result> estqs = banco.ESTOQUE_PRODUTOS_ALTERADOS(configuracoes.dataUltimaSincronizacao, idfilial, 1).ToList();
                if (estqs.Count > 0)
                {
                    foreach (ESTOQUE_PRODUTOS_ALTERADOS_Result prod in estqs)
                    {
                        // A product is built only once per response, even when several rows name
                        // it. When it is already present, a later product-level row (no variant
                        // id) only overwrites its qtdEstoque.
                        if (retorno.products.Where(c => c.id == prod.idProduto.GetValueOrDefault(0)).ToList().Count == 0)
                        {
                            // idProduto.Value is read here, so any row that reaches this point
                            // must carry a product id.
                            produto produt = banco.produto.Where(c => (c.id == prod.idProduto.Value)).FirstOrDefault();
                            // Products not flagged idnRevenda are skipped but not remembered, so
                            // each further row for the same product loads it again and skips it
                            // again.
                            if (produt.idnRevenda == true)
                            {
                                Product product = new Product();
                                product.id = produt.id;
                                product.descricao = produt.descricao;
                                if (!string.IsNullOrWhiteSpace(produt.cean))
                                    product.cean = produt.cean;
                                if (!string.IsNullOrWhiteSpace(produt.ucom))
                                    product.ucom = produt.ucom;
                                if (!string.IsNullOrWhiteSpace(produt.ncm))
                                    product.ncm = produt.ncm;
                                product.precoVenda = Funcoes.obterPrecoVenda(idfilial, produt.id, 0);
                                product.idMarca = produt.idMarca;
                                product.idGrupo = produt.idGrupo;
                                if (!string.IsNullOrWhiteSpace(produt.refFabrica))
                                    product.refFabrica = produt.refFabrica;
                                if (!string.IsNullOrWhiteSpace(produt.aplicacao))
                                    product.aplicacao = produt.aplicacao;
                                if (!string.IsNullOrWhiteSpace(produt.infComplementar))
                                    product.infComplementar = produt.infComplementar;
                                product.peso = produt.pesoProduto;
                                product.idnBaixado = produt.idnBaixa.GetValueOrDefault(false);
                                product.idnPizza = produt.idnPizza.GetValueOrDefault(false);
                                product.precoVendaPizzaB = produt.vuncomPizzaB.GetValueOrDefault(0);
                                product.precoVendaPizzaP = produt.vuncomPizzaP.GetValueOrDefault(0);
                                product.precoVendaPizzaM = produt.vuncomPizzaM.GetValueOrDefault(0);
                                product.precoVendaPizzaG = produt.vuncomPizzaG.GetValueOrDefault(0);
                                product.precoVendaPizzaF = produt.vuncomPizzaF.GetValueOrDefault(0);
                                product.precoVendaPizzaT = produt.vuncomPizzaT.GetValueOrDefault(0);

                                // Product-level stock is taken only from a row with no variant id;
                                // when a variant row came first, the product row sets it below.
                                if (prod.idProdutoClassificacao.GetValueOrDefault(0) == 0)
                                    product.qtdEstoque = prod.qtd.GetValueOrDefault(0);

                                retorno.products.Add(product);
                                // The flag is assigned only when it is not already true. The write
                                // itself happens at the SaveChanges after the loop.
                                if (!produt.idnSincronizadoApp.GetValueOrDefault(false))
                                    produt.idnSincronizadoApp = true;
                            }
                        }
                        else if (prod.idProdutoClassificacao.GetValueOrDefault(0) == 0)
                            retorno.products.First(c => c.id == prod.idProduto.GetValueOrDefault(0)).qtdEstoque = prod.qtd.GetValueOrDefault(0);

                        // This runs for every row whether or not the product branch above added
                        // anything, so a variant row yields a variant entry even when its parent
                        // was not sent. No duplicate check is made for variants.
                        if (prod.idProdutoClassificacao.GetValueOrDefault(0) > 0)
                        {
                            // idProdutoClassificacao has a value here because the enclosing check
                            // requires it to be greater than 0.
                            ProdutoClassificacao clas = banco.ProdutoClassificacao.Where(c => (c.id == prod.idProdutoClassificacao.Value)).FirstOrDefault();
                            // The parent is read through the produto navigation property. The
                            // variant is sent when that parent is idnRevenda, and neither
                            // written-off flag is checked.
                            if (clas.produto.idnRevenda == true)
                            {
                                ProductClassification classification = new ProductClassification();
                                classification.id = clas.id;
                                classification.idProduto = clas.idProduto;
                                classification.sequencia = clas.sequencia;
                                classification.descricao = clas.descricao;
                                classification.precoVenda = Funcoes.obterPrecoVenda(idfilial, clas.idProduto, clas.id);
                                if (!string.IsNullOrWhiteSpace(clas.refFabrica))
                                    classification.refFabrica = clas.refFabrica;
                                if (!string.IsNullOrWhiteSpace(clas.infComplementar))
                                    classification.infComplementar = clas.infComplementar;
                                if (!string.IsNullOrWhiteSpace(clas.cean))
                                    classification.cean = clas.cean;
                                if (!string.IsNullOrWhiteSpace(clas.ncm))
                                    classification.ncm = clas.ncm;
                                if (!string.IsNullOrWhiteSpace(clas.ucom))
                                    classification.ucom = clas.ucom;
                                classification.idMarca = clas.idMarca;
                                classification.idnBaixado = clas.idnBaixado.GetValueOrDefault(false);
                                // Variant stock is taken directly from the current changed row.
                                classification.qtdEstoque = prod.qtd.GetValueOrDefault(0);

                                retorno.classifications.Add(classification);
                                if (!clas.idnSincronizadoApp.GetValueOrDefault(false))
                                    clas.idnSincronizadoApp = true;
                            }
                        }
                    }
                    // SaveChanges runs only when the procedure returned rows; with none, the
                    // response carries two empty lists.
                    banco.SaveChanges();
                }
                rOper = Ok(retorno);
            }
            return rOper;
        }

        /// <summary>
        /// Uses the same incremental walk as GetModify, but keyed on
        /// dataUltimaSincronizacaoImagens, and it attaches a resized image to every product and
        /// variant entry. When the configuracoes image flag is off, it returns Ok with empty lists
        /// and changes nothing.
        /// </summary>
        [CompressFilter]
        [Route("GetImages")]
        public IHttpActionResult Images(Configuration configuracoes)
        {
            IHttpActionResult rOper;
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
            {
                rOper = NotFound();
            }
            else
            {
                // retorno is created before the flag check, so a disabled image sync still returns
                // an empty result.
                ProductSyncClass retorno = new ProductSyncClass();
                retorno.products = new List<Product>();
                retorno.classifications = new List<ProductClassification>();

                //Inicio da rotina
                using (TryNFeOnlineEntities banco = new TryNFeOnlineEntities())
                {
                    configuracoes confs = banco.configuracoes.FirstOrDefault();
                    if (confs.idnAppSincronizarImagemProdutos.GetValueOrDefault(false)) //Só vai sincronizar as imagens se estiver habilitado no banco.
                    {
                        int idfilial = confs.idEmitentePadraoApp.GetValueOrDefault(0);

                        // MinValue is replaced before the five-minute step back, for the same
                        // reason as in GetModify.
                        if (configuracoes.dataUltimaSincronizacaoImagens == DateTime.MinValue)
                            configuracoes.dataUltimaSincronizacaoImagens = DateTime.Now;
                        configuracoes.dataUltimaSincronizacaoImagens = configuracoes.dataUltimaSincronizacaoImagens.AddMinutes(-5);
                        // The change list here is filtered by the image date adjusted above.
                        List<ESTOQUE_PRODUTOS_ALTERADOS_Result> estqs = banco.ESTOQUE_PRODUTOS_ALTERADOS(configuracoes.dataUltimaSincronizacaoImagens, idfilial, 1).ToList();
                        if (estqs.Count > 0)
                        {
                            foreach (ESTOQUE_PRODUTOS_ALTERADOS_Result prod in estqs)
                            {
                                // There is no else branch here. A product's stock is set only from
                                // the row that first adds it, and only when that row has no
                                // variant id.
                                if (retorno.products.Where(c => c.id == prod.idProduto).ToList().Count == 0)
                                {
                                    produto produt = banco.produto.Where(c => (c.id == prod.idProduto)).FirstOrDefault();
                                    if (produt.idnRevenda == true)
                                    {
                                        Product product = new Product();
                                        product.id = produt.id;
                                        product.descricao = produt.descricao;
                                        if (!string.IsNullOrWhiteSpace(produt.cean))
                                            product.cean = produt.cean;
                                        if (!string.IsNullOrWhiteSpace(produt.ucom))
                                            product.ucom = produt.ucom;
                                        if (!string.IsNullOrWhiteSpace(produt.ncm))
                                            product.ncm = produt.ncm;
                                        product.precoVenda = Funcoes.obterPrecoVenda(idfilial, produt.id, 0);
                                        product.idMarca = produt.idMarca;
                                        product.idGrupo = produt.idGrupo;
                                        if (!string.IsNullOrWhiteSpace(produt.refFabrica))
                                            product.refFabrica = produt.refFabrica;
                                        if (!string.IsNullOrWhiteSpace(produt.aplicacao))
                                            product.aplicacao = produt.aplicacao;
                                        if (!string.IsNullOrWhiteSpace(produt.infComplementar))
                                            product.infComplementar = produt.infComplementar;
                                        product.peso = produt.pesoProduto;
                                        product.idnBaixado = produt.idnBaixa.GetValueOrDefault(false);
                                        product.idnPizza = produt.idnPizza.GetValueOrDefault(false);
                                        product.precoVendaPizzaB = produt.vuncomPizzaB.GetValueOrDefault(0);
                                        product.precoVendaPizzaP = produt.vuncomPizzaP.GetValueOrDefault(0);
                                        product.precoVendaPizzaM = produt.vuncomPizzaM.GetValueOrDefault(0);
                                        product.precoVendaPizzaG = produt.vuncomPizzaG.GetValueOrDefault(0);
                                        product.precoVendaPizzaF = produt.vuncomPizzaF.GetValueOrDefault(0);
                                        product.precoVendaPizzaT = produt.vuncomPizzaT.GetValueOrDefault(0);

                                        if (prod.idProdutoClassificacao.GetValueOrDefault(0) == 0)
                                            product.qtdEstoque = prod.qtd.GetValueOrDefault(0);

                                        // Here the image is attached unconditionally, because the
                                        // configuracoes flag was already checked for the whole
                                        // method.
                                        product.imagem = Funcoes.redimensionarImagemProduto(produt.imagem);
                                        retorno.products.Add(product);
                                        if (!produt.idnSincronizadoApp.GetValueOrDefault(false))
                                            produt.idnSincronizadoApp = true;
                                    }
                                }

                                if (prod.idProdutoClassificacao.GetValueOrDefault(0) > 0)
                                {
                                    ProdutoClassificacao clas = banco.ProdutoClassificacao.Where(c => (c.id == prod.idProdutoClassificacao.Value)).FirstOrDefault();
                                    if (clas.produto.idnRevenda == true)
                                    {
                                        ProductClassification classification = new ProductClassification();
                                        classification.id = clas.id;
                                        classification.idProduto = clas.idProduto;
                                        classification.sequencia = clas.sequencia;
                                        classification.descricao = clas.descricao;
                                        classification.precoVenda = Funcoes.obterPrecoVenda(idfilial, clas.idProduto, clas.id);
                                        if (!string.IsNullOrWhiteSpace(clas.refFabrica))
                                            classification.refFabrica = clas.refFabrica;
                                        if (!string.IsNullOrWhiteSpace(clas.infComplementar))
                                            classification.infComplementar = clas.infComplementar;
                                        if (!string.IsNullOrWhiteSpace(clas.cean))
                                            classification.cean = clas.cean;
                                        if (!string.IsNullOrWhiteSpace(clas.ncm))
                                            classification.ncm = clas.ncm;
                                        if (!string.IsNullOrWhiteSpace(clas.ucom))
                                            classification.ucom = clas.ucom;
                                        classification.idMarca = clas.idMarca;
                                        classification.idnBaixado = clas.idnBaixado.GetValueOrDefault(false);
                                        classification.qtdEstoque = prod.qtd.GetValueOrDefault(0);
                                        classification.imagem = Funcoes.redimensionarImagemProduto(clas.imagem);

                                        retorno.classifications.Add(classification);
                                        if (!clas.idnSincronizadoApp.GetValueOrDefault(false))
                                            clas.idnSincronizadoApp = true;
                                    }
                                }
                            }
                            // Saves the idnSincronizadoApp flags set for the entries sent in this
                            // response.
                            banco.SaveChanges();
                        }
                    }
                }
                // Ok is returned whether image sync is enabled or disabled.
                rOper = Ok(retorno);
            }
            return rOper;
        }

        /// <summary>
        /// Partner feed protected by an access key (setting palavraChaveProdutos) instead of a user
        /// login. It returns only ids, price and stock for the requested branch.
        /// </summary>
        [CompressFilter]
        [Route("GetAllProductsInfo")]
        public IHttpActionResult All4aw(Products4aw classe)
        {
            IHttpActionResult rOper;
            //Validação da chave de acesso.
            if (classe.palavraChave != System.Configuration.ConfigurationManager.AppSettings["palavraChaveProdutos"])
            {
                // A wrong key gets NotFound, just as a failed login does in the app endpoints.
                rOper = NotFound();
            }
            else
            {
                //Inicio da rotina
                TryNFeOnlineEntities banco = new TryNFeOnlineEntities();
                Request.RegisterForDispose(banco);
                // A caller value of 0 or less falls back to stock account 1.
                int idContaEstoque = 1;
                if (classe.idContaEstoque > 0)
                    idContaEstoque = classe.idContaEstoque;

                // Stock is read for the caller's idFilial, not the configured branch, and it is
                // fetched once for all products.
                List<EstoqueProdutos_Result> estqs = banco.EstoqueProdutos(DateTime.Now, classe.idFilial, 0, 0, idContaEstoque, 0, false, true, 0).ToList();
                List<Product4aw> retorno = new List<Product4aw>();
                List<produto> produtos = banco.produto.Where(c => (c.idnBaixa == false || c.idnBaixa == null) && (c.idnRevenda == true)).ToList();
                foreach (produto prod in produtos)
                {
                    // A product without variants becomes one entry with product-level price and
                    // stock. A product with variants becomes one entry per variant and no
                    // product-level entry.
                    if (prod.ProdutoClassificacao.Count == 0)
                    {
                        Product4aw p4aw = new Product4aw();
                        p4aw.idProduto = prod.id;
                        p4aw.precoVenda = Funcoes.obterPrecoVenda(classe.idFilial, prod.id, 0);

                        // qtdEstoque stays at the Product4aw default when no product-level stock
                        // row exists.
                        EstoqueProdutos_Result estq = estqs.Where(c => c.idProduto == prod.id && c.idProdutoClassificacao == null).FirstOrDefault();
                        if (estq != null)
                            p4aw.qtdEstoque = estq.qtd.GetValueOrDefault(0);

                        retorno.Add(p4aw);
                    }
                    else
                    {
                        // Every variant in the navigation collection is listed, with no filter on
                        // its idnBaixado flag. ToList copies the collection before the loop walks
                        // it.
                        foreach (ProdutoClassificacao clas in prod.ProdutoClassificacao.ToList())
                        {
                            Product4aw p4aw = new Product4aw();
                            p4aw.idProduto = prod.id;
                            p4aw.idProdutoClassificacao = clas.id;
                            p4aw.precoVenda = Funcoes.obterPrecoVenda(classe.idFilial, prod.id, clas.id);

                            EstoqueProdutos_Result estq = estqs.Where(c => c.idProduto == prod.id && c.idProdutoClassificacao == clas.id).FirstOrDefault();
                            if (estq != null)
                                p4aw.qtdEstoque = estq.qtd.GetValueOrDefault(0);

                            retorno.Add(p4aw);
                        }
                    }
                }
                // Nothing is flagged as synced or saved by this feed.
                rOper = Ok(retorno);
            }
            return rOper;
        }

        /// <summary>
        /// Partner version of the incremental feed, returning one Product4aw per changed row since
        /// dataUltimaSincronizacao. It uses no overlap window and writes nothing back to the
        /// database.
        /// </summary>
        [CompressFilter]
        [Route("GetModifyProductsInfo")]
        public IHttpActionResult Modify4aw(Products4aw classe)
        {
            //Validação da chave de acesso.
            if (classe.palavraChave != System.Configuration.ConfigurationManager.AppSettings["palavraChaveProdutos"])
            {
                return NotFound();
            }

            //Verifica a data dos produtos alterados
            if (classe.dataUltimaSincronizacao == DateTime.MinValue)
            {
                // Unlike GetModify, a missing date is rejected with NotFound rather than replaced
                // by the current time.
                return NotFound();
            }

            //Inicio da rotina
            TryNFeOnlineEntities banco = new TryNFeOnlineEntities();
            Request.RegisterForDispose(banco);
            List<Product4aw> retorno = new List<Product4aw>();

            int idContaEstoque = 1;
            if (classe.idContaEstoque > 0)
                idContaEstoque = classe.idContaEstoque;

            // The date is used exactly as sent, with no five-minute step back. Account 1 is used
            // when the caller gives 0 or less.
            List<ESTOQUE_PRODUTOS_ALTERADOS_Result> estqs = banco.ESTOQUE_PRODUTOS_ALTERADOS(classe.dataUltimaSincronizacao, classe.idFilial, idContaEstoque).ToList();
            if (estqs.Count > 0)
            {
                foreach (ESTOQUE_PRODUTOS_ALTERADOS_Result prod in estqs)
                {
                    // Rows are not merged, so a product with changed variants can appear as a
                    // product-level entry plus one entry per variant row.
                    Product4aw p4aw = new Product4aw();
                    // Null ids become 0. A variant id of 0 marks a product-level entry and asks
                    // obterPrecoVenda for the product price.
                    p4aw.idProduto = prod.idProduto.GetValueOrDefault(0);
                    p4aw.idProdutoClassificacao = prod.idProdutoClassificacao.GetValueOrDefault(0);
                    p4aw.precoVenda = Funcoes.obterPrecoVenda(classe.idFilial, p4aw.idProduto, p4aw.idProdutoClassificacao);

                    // Each entry, product or variant, carries the stock of its own row.
                    p4aw.qtdEstoque = prod.qtd.GetValueOrDefault(0);

                    retorno.Add(p4aw);
                }
            }

            // An empty list is returned when the procedure finds no changed rows.
            return Ok(retorno);
        }
        #endregion

    }
}
