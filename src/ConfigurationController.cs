/*
 * Serves app settings for three modes, comanda, pedido and OS, each read from the first row of
 * configuracoes and copied into a Configuration object. Every endpoint repeats the same steps:
 * create a context, register it for disposal at request end, load the row, map nullable columns to
 * plain values with fixed fallbacks, and return the object. All three share the idnSincroniza
 * flags, idFilialApp and image sync. They differ in which version column feeds versaoMinimaApp and
 * in the extra mode settings. Fields a method does not set keep whatever Configuration initializes
 * them to.
 */
using RalvaRa.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace RalvaRa.Controllers
{
    [RoutePrefix("api/Configurations")]
    public class ConfigurationController : ApiController
    {

        [Route("GetComanda")]
        public IHttpActionResult GetComanda()
        {

            TryNFeOnlineEntities lanriLinEntities = new TryNFeOnlineEntities();
            Request.RegisterForDispose(lanriLinEntities);

            // Reads a single row without ordering; when several rows exist, which one is used
            // depends on the database.
            configuracoes configuracao = lanriLinEntities.configuracoes.FirstOrDefault();

            Configuration sincronizarNfe = new Configuration();
            // Nullable flags fall back to false and nullable ids and versions to 0, so an unset
            // column turns a feature off or leaves an id at 0.
            sincronizarNfe.idnSincronizaPedido = configuracao.idnAppSincronizaPedido.GetValueOrDefault(false);
            sincronizarNfe.idnSincronizaOS = configuracao.idnAppSincronizaOS.GetValueOrDefault(false);
            sincronizarNfe.idnSincronizaComanda = configuracao.idnAppSincronizaComanda.GetValueOrDefault(false);
            sincronizarNfe.idFilialApp = configuracao.idEmitentePadraoApp.GetValueOrDefault(0);
            // Comanda reads versaoMinimaAppComandas; GetPedido and GetOS fill the same property
            // from their own version columns.
            sincronizarNfe.versaoMinimaApp = configuracao.versaoMinimaAppComandas.GetValueOrDefault(0);
            // The comanda operation, partner, form and condition ids come from the PadraoPreVenda
            // columns, while idOperacaoDelivery has its own column.
            sincronizarNfe.idOperacaoComanda = configuracao.idOperacaoPadraoPreVenda.GetValueOrDefault(0);
            sincronizarNfe.idOperacaoDelivery = configuracao.idOperacaoDelivery.GetValueOrDefault(0);
            sincronizarNfe.idOperacaoFaturarComanda = configuracao.idOperacaoPadraoFaturarPreVenda.GetValueOrDefault(0);
            sincronizarNfe.idParceiroComanda = configuracao.idParceiroPadraoPreVenda.GetValueOrDefault(0);
            sincronizarNfe.idFormaComanda = configuracao.idFormaPadraoPreVenda.GetValueOrDefault(0);
            sincronizarNfe.idCondicaoComanda = configuracao.idCondicaoPadraoPreVenda.GetValueOrDefault(0);
            // The table range falls back to 1 through 10; when only one end is stored, it is mixed
            // with the default, e.g. initial 5 with no final gives 5 to 10.
            sincronizarNfe.numeroMesaInicial = configuracao.numeroMesaInicialPreVenda.GetValueOrDefault(1);
            sincronizarNfe.numeroMesaFinal = configuracao.numeroMesaFinalPreVenda.GetValueOrDefault(10);
            // These four flags are sent only by GetComanda, together with the image sync flag
            // shared by all modes.
            sincronizarNfe.idnAppUtilizarCoresNasMesas = configuracao.idnAppUtilizarCoresNasMesas.GetValueOrDefault(false);
            sincronizarNfe.idnAppBloquearAlteracaoMesasEmFechamento = configuracao.idnAppBloquearAlteracaoMesasEmFechamento.GetValueOrDefault(false);
            sincronizarNfe.idnAppPesquisarProdutoReferenciaComandas = configuracao.idnAppPesquisarProdutoReferenciaComandas.GetValueOrDefault(false);
            sincronizarNfe.idnAppDesativarBotaoNovoPedido = configuracao.idnAppDesativarBotaoNovoPedido.GetValueOrDefault(false);
            sincronizarNfe.idnAppSincronizarImagemProdutos = configuracao.idnAppSincronizarImagemProdutos.GetValueOrDefault(false);
            return Ok(sincronizarNfe);

        }

        /// <summary>
        /// Uses the same loading steps as GetComanda for the order mode, adding operation,
        /// operator, price-lock and partner-list settings and leaving the comanda fields unset.
        /// </summary>
        [Route("GetPedido")]
        public IHttpActionResult GetPedido()
        {

            TryNFeOnlineEntities lanriLinEntities = new TryNFeOnlineEntities();
            Request.RegisterForDispose(lanriLinEntities);

            configuracoes configuracao = lanriLinEntities.configuracoes.FirstOrDefault();

            Configuration sincronizarNfe = new Configuration();
            sincronizarNfe.idnSincronizaPedido = configuracao.idnAppSincronizaPedido.GetValueOrDefault(false);
            sincronizarNfe.idnSincronizaOS = configuracao.idnAppSincronizaOS.GetValueOrDefault(false);
            sincronizarNfe.idnSincronizaComanda = configuracao.idnAppSincronizaComanda.GetValueOrDefault(false);
            sincronizarNfe.idFilialApp = configuracao.idEmitentePadraoApp.GetValueOrDefault(0);
            sincronizarNfe.idOperacaoApp = configuracao.idOperacaoPadraoApp.GetValueOrDefault(0);
            // Both GetPedido and GetOS take idOperadorApp from idOperadorPadraoOSApp.
            sincronizarNfe.idOperadorApp = configuracao.idOperadorPadraoOSApp.GetValueOrDefault(0);
            // The order mode's minimum version comes from versaoMinimaAppPedidos.
            sincronizarNfe.versaoMinimaApp = configuracao.versaoMinimaAppPedidos.GetValueOrDefault(0);
            sincronizarNfe.idnAppBloquearAlteracaoPrecoProdutoPedido = configuracao.idnAppBloquearAlteracaoPrecoProdutoPedido.GetValueOrDefault(false);
            // The property and column names differ: idnAppSincronizarApenasParceirosDoVendedor
            // feeds idnAppListarApenasParceirosDoVendedor.
            sincronizarNfe.idnAppListarApenasParceirosDoVendedor = configuracao.idnAppSincronizarApenasParceirosDoVendedor.GetValueOrDefault(false);
            sincronizarNfe.idnAppSincronizarImagemProdutos = configuracao.idnAppSincronizarImagemProdutos.GetValueOrDefault(false);
            return Ok(sincronizarNfe);

        }


        /// <summary>
        /// Matches GetPedido field for field, except that versaoMinimaApp comes from
        /// versaoMinimaAppOS.
        /// </summary>
        [Route("GetOS")]
        public IHttpActionResult GetOS()
        {

            TryNFeOnlineEntities lanriLinEntities = new TryNFeOnlineEntities();
            Request.RegisterForDispose(lanriLinEntities);

            configuracoes configuracao = lanriLinEntities.configuracoes.FirstOrDefault();

            Configuration sincronizarNfe = new Configuration();
            sincronizarNfe.idnSincronizaPedido = configuracao.idnAppSincronizaPedido.GetValueOrDefault(false);
            sincronizarNfe.idnSincronizaOS = configuracao.idnAppSincronizaOS.GetValueOrDefault(false);
            sincronizarNfe.idnSincronizaComanda = configuracao.idnAppSincronizaComanda.GetValueOrDefault(false);
            sincronizarNfe.idFilialApp = configuracao.idEmitentePadraoApp.GetValueOrDefault(0);
            sincronizarNfe.idOperacaoApp = configuracao.idOperacaoPadraoApp.GetValueOrDefault(0);
            sincronizarNfe.idOperadorApp = configuracao.idOperadorPadraoOSApp.GetValueOrDefault(0);
            // This is the only line that separates the OS payload from the order payload.
            sincronizarNfe.versaoMinimaApp = configuracao.versaoMinimaAppOS.GetValueOrDefault(0);
            sincronizarNfe.idnAppBloquearAlteracaoPrecoProdutoPedido = configuracao.idnAppBloquearAlteracaoPrecoProdutoPedido.GetValueOrDefault(false);
            sincronizarNfe.idnAppListarApenasParceirosDoVendedor = configuracao.idnAppSincronizarApenasParceirosDoVendedor.GetValueOrDefault(false);
            sincronizarNfe.idnAppSincronizarImagemProdutos = configuracao.idnAppSincronizarImagemProdutos.GetValueOrDefault(false);
            return Ok(sincronizarNfe);

        }

    }
}
