/*
 * Defines the data shapes exchanged for orders: Order with its OrderProducts and OrderServices,
 * each product with its complements, observations and pizza flavors, and each flavor again with
 * its own complements and observations. OrderSyncClass wraps a list of Order with a last-sync
 * date, a seller id and a usuario/senha pair. Orders4aw and Order4awCancel carry the veldelio
 * layout, keyed by palavraChave and codeOrder. The classes hold no logic: totals, discounts and
 * links between ids are stored as given, and nothing here checks them against one another. Every
 * List property starts out null, so code reading a deserialized object must handle a missing list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using RalvaRa.Models;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;


namespace RalvaRa.Controllers
{
    public class Order
    {
        /// <summary>
        /// Order keeps two integer keys, id and idBD, and OrderProducts and OrderServices mirror
        /// them with idPedido and idPedidoBD, so a line can refer back to its order through either
        /// one.
        /// </summary>
        public int id { get; set; }
        public int idBD { get; set; }
        public int numeroPedido { get; set; } 
        public string numeroMesa { get; set; } 
        public int idOperacao { get; set; }
        public int idParceiro { get; set; }
        public string descricaoParceiro { get; set; } 
        public int idVendedor { get; set; }
        /// <summary>
        /// The date and the time of day are held apart, as a DateTime and a TimeSpan, and nothing
        /// here combines them.
        /// </summary>
        public DateTime dataPedido { get; set; }
        public TimeSpan horaPedido { get; set; }
        public int idCondicaoPagamento { get; set; }
        public int idFormaPagamento { get; set; }
        public bool idnFaturadoEncerrado { get; set; }
        public bool idnCancelado { get; set; }
        public bool idnProducao { get; set; }
        public bool idnExpedicao { get; set; }
        public string observacao { get; set; } 
        public bool idnPreVenda { get; set; } 
        public bool idnDelivery { get; set; } 
        public bool idnOrdemServico { get; set; } 
        /// <summary>
        /// valorPedido and valorDesconto are plain stored values, and nothing in this class adds up
        /// the product or service lines to produce them.
        /// </summary>
        public decimal valorPedido { get; set; }  
        public decimal valorDesconto { get; set; }
        public bool idnAlterado { get; set; } 
        public bool idnEmFechamento { get; set; }  
        public int idRepresentante { get; set; }  
        public List<OrderProducts> orderProducts { get; set; }
        public List<OrderServices> orderServices { get; set; }
    }

    public class OrderProducts
    {
        public int id { get; set; }
        public int idBD { get; set; }
        public int idPedido { get; set; }   
        public int idPedidoBD { get; set; }   
        public int idProduto { get; set; }
        public int idProdutoClasse { get; set; }
        public int sequenciaClassificacao { get; set; }
        public string descricao { get; set; }
        public string ucom { get; set; }
        public decimal qtd { get; set; }
        public decimal vlrUnitario { get; set; }
        /// <summary>
        /// vlrTotal is not derived from qtd and vlrUnitario here, so a line sent with qtd 2 and
        /// vlrUnitario 5.00 keeps whatever vlrTotal it was given.
        /// </summary>
        public decimal vlrTotal { get; set; }
        public decimal vlrDesconto { get; set; }
        public string observacoes { get; set; }
        public bool idnCancelado { get; set; }
        public bool idnPizza { get; set; }
        public string tamanhoPizza { get; set; }
        /// <summary>
        /// Unlike the matching fields on Order, the line's time and seller are nullable, so null
        /// means the line carries no value of its own for them.
        /// </summary>
        public DateTime? dataHora { get; set; }
        public int? idVendedor { get; set; }
        public List<OrderProductComplements> orderProductComplements { get; set; }
        public List<OrderProductObservations> orderProductObservations { get; set; }
        public List<OrderProductPizzaFlavors> orderProductPizzaFlavors { get; set; }
    }

    public class OrderProductComplements
    {
        /// <summary>
        /// Complements carry a valor, while the observation classes carry only text.
        /// </summary>
        public int id { get; set; }
        public int idProdutoComplemento { get; set; }
        public int idPedidoProduto { get; set; }
        public string descricao { get; set; }
        public decimal valor { get; set; }
    }
    public class OrderProductObservations
    {
        public int id { get; set; }
        public int idProdutoObservacao { get; set; }
        public int idPedidoProduto { get; set; }
        public string descricao { get; set; }
    }

    public class OrderProductPizzaFlavors
    {
        public int id { get; set; }
        public int idPedidoProduto { get; set; }
        public int idProduto { get; set; }
        public string descricao { get; set; }
        public decimal valor { get; set; }
        /// <summary>
        /// parte and parteString are separate fields with nothing keeping them in step, and
        /// valorParte is stored beside valor rather than computed from it.
        /// </summary>
        public decimal valorParte { get; set; }
        public int parte { get; set; }
        public string parteString { get; set; }
        public bool idnSaborProdutoPrincipal { get; set; }
        public List<OrderProductPizzaFlavorsComplements> orderProductPizzaFlavorsComplements { get; set; }
        public List<OrderProductPizzaFlavorsObservations> orderProductPizzaFlavorsObservations { get; set; }
    }

    public class OrderProductPizzaFlavorsComplements
    {
        public int id { get; set; }
        public int idProdutoComplemento { get; set; }
        public int idPedidoProdutoPizzaSabor { get; set; }
        public string descricao { get; set; }
        public decimal valor { get; set; }
    }

    public class OrderProductPizzaFlavorsObservations
    {
        public int id { get; set; }
        public int idProdutoObservacao { get; set; }
        public int idPedidoProdutoPizzaSabor { get; set; }
        public string descricao { get; set; }
    }

    public class OrderServices
    {
        public int id { get; set; }
        public int idBD { get; set; }
        public int idPedido { get; set; }
        public int idPedidoBD { get; set; }
        public int idServico { get; set; }
        public string descricao { get; set; }
        public decimal qtd { get; set; }
        public decimal vlrUnitario { get; set; }
        public decimal vlrTotal { get; set; }
        public decimal vlrDesconto { get; set; }
        public string observacoes { get; set; }
    }

    public class OrderSyncClass
    {
        /// <summary>
        /// A batch of Order objects travels together with the sender's last sync date, seller id
        /// and credentials.
        /// </summary>
        public DateTime dataUltimaSincronizacao { get; set; }
        public List<Order> Pedidos { get; set; }
        public int idVendedor { get; set; }
        public string usuario { get; set; }
        public string senha { get; set; }
    }

    /// <summary>
    /// Batch of orders in the veldelio layout, sent with a palavraChave instead of a user and
    /// password.
    /// </summary>
    public class Orders4aw
    {
        public List<Order4aw> Pedidos { get; set; }
        public string palavraChave { get; set; }
    }

    public class Order4aw
    {
        public DateTime dataPedido { get; set; }
        public string observacao { get; set; }

        /// <summary>
        /// The sender's own order number, used to match confirmations and cancellations to an
        /// order.
        /// </summary>
        public string codeOrder { get; set; }        // Numero do Pedido controlado pelo SA-veldelio, que é enviado para confirmação e comparação.
        /// <summary>
        /// Freight and discount are given once per order, apart from the per-line preco in
        /// OrderProducts4aw.
        /// </summary>
        public decimal frete { get; set; }

        public decimal desconto { get; set; }


        /// <summary>
        /// orderCustomer is a list even though it sits on a single order.
        /// </summary>
        public List<OrderCustomer> orderCustomer { get; set; }

        public List<OrderProducts4aw> orderProducts { get; set; }
    }

    public class OrderProducts4aw
    {
        /// <summary>
        /// Products are named by codProduto, a string, rather than by the integer idProduto used in
        /// OrderProducts.
        /// </summary>
        public string codProduto { get; set; }
        public decimal qtd { get; set; }
        public decimal preco { get; set; }
        public string observacoes { get; set; }
    }

    public class OrderCustomer
    {
        public string razaoSocial { get; set; }
        public string fantasia { get; set; }
        public string cpfCnpj { get; set; }
        public string inscricaoEstadual { get; set; }
        public string telefone { get; set; }
        public string email { get; set; }
        public string logradouro { get; set; }
        public string bairro { get; set; }
        public string numero { get; set; }
        public string cep { get; set; }
        public int codCidadeIbge { get; set; }
    }

    /// <summary>
    /// Cancels a veldelio order: it names the order by codeOrder and carries the same palavraChave
    /// as Orders4aw.
    /// </summary>
    public class Order4awCancel
    {
        public string codeOrder { get; set; }
        public string palavraChave { get; set; }
    }
}
