/*
 * Declares plain data types with no behaviour and no actions. Product and ProductClassification
 * carry catalogue fields for a product and for a classification of it. ProductSyncClass bundles
 * lists of both into one payload. Products4aw holds palavraChave, idFilial, idContaEstoque and a
 * sync date. Product4aw pairs product and classification ids with a price and a stock quantity.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Web.Mvc;

namespace RalvaRa.Controllers
{
    public class Product
    {
        public int id { get; set; }
        
        public string descricao { get; set; }
        
        public string cean { get; set; }
        
        public string ucom { get; set; }
        
        public string ncm { get; set; }
        
        public decimal precoVenda { get; set; }
        
        /// <summary>
        /// Nullable fields such as idMarca, idGrupo and peso serialize as null when absent, while
        /// the non-nullable decimals default to 0.
        /// </summary>
        public int? idMarca { get; set; }

        public string refFabrica { get; set; }
        
        public string aplicacao { get; set; }
        
        public string infComplementar { get; set; }
        
        public decimal? peso { get; set; }
        
        public decimal qtdEstoque { get; set; }
        
        public bool idnBaixado { get; set; }
        
        public int? idGrupo { get; set; }
        
        public bool idnPizza { get; set; }

        public decimal precoVendaPizzaB { get; set; }
        
        public decimal precoVendaPizzaP { get; set; }


        public decimal precoVendaPizzaM { get; set; }
        

        public decimal precoVendaPizzaG { get; set; }

        public decimal precoVendaPizzaF { get; set; }
        
        public decimal precoVendaPizzaT { get; set; }

        /// <summary>
        /// Json.NET writes a byte array as a Base64 string, and it writes a null array as null.
        /// </summary>
        public byte[] imagem { get; set; }
    }

    public class ProductClassification
    {
        public int id { get; set; }
        
        /// <summary>
        /// idProduto and sequencia together place this classification under a product, in order.
        /// </summary>
        public int idProduto { get; set; }
        
        public int sequencia { get; set; }
        
        public string descricao { get; set; }
        
        public decimal precoVenda { get; set; }
        
        public string refFabrica { get; set; }
        
        public string infComplementar { get; set; }
        
        public string cean { get; set; }
        
        public string ncm { get; set; }
        
        public string ucom { get; set; }
        
        public int? idMarca { get; set; }
        
        public decimal qtdEstoque { get; set; }
        
        public bool idnBaixado { get; set; }

        public byte[] imagem { get; set; }
    }

    /// <summary>
    /// Both lists travel in one object, so a client receives products and classifications in a
    /// single response.
    /// </summary>
    public class ProductSyncClass
    {
        public List<Product> products { get; set; }
        public List<ProductClassification> classifications { get; set; }
    }

    public class Products4aw
    {
        public string palavraChave { get; set; }
        public int idFilial { get; set; }
        public int idContaEstoque { get; set; }


        /// <summary>
        /// DateTime is not nullable, so an omitted value deserializes to DateTime.MinValue.
        /// </summary>
        public DateTime dataUltimaSincronizacao { get; set; }

    }

    /// <summary>
    /// Each entry names both idProduto and idProdutoClassificacao, so the price and the stock can
    /// belong to a specific classification.
    /// </summary>
    public class Product4aw
    {
        public int idProduto { get; set; }
        public int idProdutoClassificacao { get; set; }
        public decimal precoVenda { get; set; }
        public decimal qtdEstoque { get; set; }

    }

   
}
