/*
 * Serves product complements together with the product groups each one is linked to. GetAll loads
 * every complement, and GetModify loads only those changed after the caller's
 * dataUltimaSincronizacao. Both check credentials first, then copy each complement and nest under
 * it one ProductComplementGroup per link row. The nested groups are read through each complement's
 * navigation property while the request-scoped context is still open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using RalvaRa.Models;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace RalvaRa.Controllers
{
    [RoutePrefix("api/ProductComplements")]
    public class ProductComplementController : ApiController
    {

        /// <summary>
        /// 
        /// carregar..
        /// 
        /// </summary>
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            // Invalid credentials answer 404 before any query runs.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            var dbCF = new TryNFeOnlineEntities();
            Request.RegisterForDispose(dbCF);
            var listFull = new List<ProductComplement>();
            var list = dbCF.ProdutoComplemento.ToList();

            foreach (var item in list)
            {
                var model = new ProductComplement();
                model.id = item.id;
                model.descricao = item.descricao;
                model.valor = item.valor;
                // The group list is created before the loop, so a complement with no links is sent
                // with an empty list rather than null.
                model.productComplementGroups = new List<ProductComplementGroup>();

                // A complement linked to three groups yields three ProductComplementGroup entries,
                // each repeating the complement's id in idProdutoComplemento.
                foreach (var itemGrupo in item.ProdutoComplementoGrupo)
                {
                    var mGrupo = new ProductComplementGroup();
                    mGrupo.id = itemGrupo.id;
                    mGrupo.idProdutoComplemento = itemGrupo.idProdutoComplemento;
                    mGrupo.idProdutoGrupo = itemGrupo.idProdutoGrupo;
                    model.productComplementGroups.Add(mGrupo);
                }

                listFull.Add(model); 
            }

            return Ok(listFull);
        }

        /// <summary>
        /// 
        /// carregar..
        /// 
        /// </summary>
        [CompressFilter]
        [Route("GetModify")]
        public IHttpActionResult Modify(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            var dbCF = new TryNFeOnlineEntities();
            Request.RegisterForDispose(dbCF);
            var listFull = new List<ProductComplement>();
            // The date filter looks only at the complement's own dataUltimaAlteracao, and for each
            // match all of its groups are sent, whether or not they changed.
            var list = dbCF.ProdutoComplemento.Where(p => p.dataUltimaAlteracao > configuracoes.dataUltimaSincronizacao).ToList();

            foreach (var item in list)
            {
                var model = new ProductComplement();
                model.id = item.id;
                model.descricao = item.descricao;
                model.valor = item.valor;
                model.productComplementGroups = new List<ProductComplementGroup>();

                // This copy mirrors the one in All, so a field added to one mapping has to be
                // added to the other as well.
                foreach (var itemGrupo in item.ProdutoComplementoGrupo)
                {
                    var mGrupo = new ProductComplementGroup();
                    mGrupo.id = itemGrupo.id;
                    mGrupo.idProdutoComplemento = itemGrupo.idProdutoComplemento;
                    mGrupo.idProdutoGrupo = itemGrupo.idProdutoGrupo;
                    model.productComplementGroups.Add(mGrupo);
                }


                listFull.Add(model); 
            }

            return Ok(listFull);
        }
    }

    public class ProductComplement
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public decimal valor { get; set; }

        public List<ProductComplementGroup> productComplementGroups { get; set; }
    }

    /// <summary>
    /// Each instance is one link between a complement and a product group, identified only by their
    /// ids.
    /// </summary>
    public class ProductComplementGroup
    {
        public int id { get; set; }
        public int idProdutoComplemento { get; set; }
        public int idProdutoGrupo { get; set; }
    }
}
