/*
 * A flat transfer object with no behavior. Its settings mirror configuracoes columns, but with
 * non-nullable types and a few different names.
 */
using System;

namespace RalvaRa.Models
{
    /// <summary>
    /// Body of the sync routes (usuario, password and the client's last sync times) and reply of
    /// api/Configurations with the app's settings.
    /// </summary>
    public class Configuration
    {
        public string usuario { get; set; }
        public string password { get; set; }
        /// <summary>
        /// Both timestamps are non-nullable, so a request body that omits one binds as
        /// DateTime.MinValue instead of null.
        /// </summary>
        public DateTime dataUltimaSincronizacao { get; set; }
        public DateTime dataUltimaSincronizacaoImagens { get; set; }

        /// <summary>
        /// None of the settings can hold null, unlike their configuracoes counterparts. Whatever
        /// fills this object has to turn a null column into false or 0.
        /// </summary>
        public bool idnSincronizaPedido { get; set; }
        public bool idnSincronizaOS { get; set; }
        public bool idnSincronizaComanda { get; set; }
        public int idFilialApp { get; set; }
        /// <summary>
        /// A single minimum version, while configuracoes keeps three separate ones:
        /// versaoMinimaAppComandas, versaoMinimaAppPedidos and versaoMinimaAppOS.
        /// </summary>
        public int versaoMinimaApp { get; set; }
        public int idOperacaoApp { get; set; }
        public int idOperadorApp { get; set; }
        public int idOperacaoComanda { get; set; }
        public int idOperacaoDelivery { get; set; }
        public int idOperacaoFaturarComanda { get; set; }
        public int idParceiroComanda { get; set; }
        public int idFormaComanda { get; set; }
        public int idCondicaoComanda { get; set; }
        public int numeroMesaInicial { get; set; }
        public int numeroMesaFinal { get; set; }
        public bool idnAppUtilizarCoresNasMesas { get; set; }
        public bool idnAppBloquearAlteracaoMesasEmFechamento { get; set; }
        public bool idnAppPesquisarProdutoReferenciaComandas { get; set; }
        public bool idnAppDesativarBotaoNovoPedido { get; set; }
        public bool idnAppSincronizarImagemProdutos { get; set; }
        public bool idnAppBloquearAlteracaoPrecoProdutoPedido { get; set; }
        /// <summary>
        /// The matching configuracoes column is named idnAppSincronizarApenasParceirosDoVendedor.
        /// </summary>
        public bool idnAppListarApenasParceirosDoVendedor { get; set; }
    }
}
