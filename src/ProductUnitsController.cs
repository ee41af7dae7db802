/*
 * Exposes the produtoUnidade rows (product id, unit and conversion factor) as flat ProductUnit
 * records. Both actions reject bad credentials with NotFound and map rows one to one, with no
 * joins. GetAll returns the whole table. GetModify returns only rows changed after
 * dataUltimaSincronizacao. Removed rows of this kind are listed by RemovedRegisters, which filters
 * on "ProdutoUnidade".
 */
using RalvaRa.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace RalvaRa.Controllers
{
    [RoutePrefix("api/ProductUnits")]
    public class ProductUnitController : ApiController
    {
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            // This ties the context's lifetime to the request, and Web API disposes it after the
            // response.
            Request.RegisterForDispose(context);
            List<ProductUnit> productUnits = new List<ProductUnit>();

            List<Models.produtoUnidade> productUnitsDB = context.produtoUnidade.ToList();

            foreach (var productUnitDB in productUnitsDB)
            {
                ProductUnit productUnit = new ProductUnit();
                productUnit.id = productUnitDB.id;
                productUnit.idProduto = productUnitDB.idProduto;
                
                // The database column is spelled unidademedida, and it is sent under the name
                // unidadeMedida.
                productUnit.unidadeMedida = productUnitDB.unidademedida;
                productUnit.fatorConversao = productUnitDB.fatorConversao;


                productUnits.Add(productUnit);
            }

            return Ok(productUnits);
        }

        [CompressFilter]
        [Route("GetModify")]
        public IHttpActionResult Modify(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();
            
            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            Request.RegisterForDispose(context);
            List<ProductUnit> productUnits = new List<ProductUnit>();
            
            // Only rows with dataUltimaAlteracao strictly after the last sync are returned, so a
            // row stamped exactly at that time is skipped.
            List<Models.produtoUnidade> productUnitsDB = context.produtoUnidade.Where(ser => ser.dataUltimaAlteracao > configuracoes.dataUltimaSincronizacao).ToList();

            foreach (var productUnitDB in productUnitsDB)
            {
                ProductUnit productUnit = new ProductUnit();
                productUnit.id = productUnitDB.id;
                productUnit.idProduto = productUnitDB.idProduto;

                productUnit.unidadeMedida = productUnitDB.unidademedida;
                productUnit.fatorConversao = productUnitDB.fatorConversao;


                productUnits.Add(productUnit);
            }

            return Ok(productUnits);
        }
    }

    /// <summary>
    /// Each unit is serialized in this shape; fatorConversao stays decimal, so the factor is
    /// written without binary rounding.
    /// </summary>
    public class ProductUnit
    {
        public int id { get; set; }
        public int idProduto { get; set; }
        public string unidadeMedida {get; set;}
        public decimal fatorConversao { get; set; }
    }
}
