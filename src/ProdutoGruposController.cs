/*
 * Serves product groups through Web API as flat ProductGroup records. A group row carries an
 * optional parent id and an optional nivel. Both actions check credentials first and return
 * NotFound on failure. They then map each produtoGrupo row field by field. GetAll returns every
 * group. GetModify keeps only groups whose dataUltimaAlteracao is after the caller's
 * dataUltimaSincronizacao.
 */
using RalvaRa.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace RalvaRa.Controllers
{
    [RoutePrefix("api/ProductGroups")]
    public class ProductGroupController : ApiController
    {

        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            // The context is disposed by Web API only when the request completes.
            Request.RegisterForDispose(context);
            List<ProductGroup> productGroups = new List<ProductGroup>();

            List<Models.produtoGrupo> productGroupsDB = context.produtoGrupo.ToList();

            foreach (var productGroupDB in productGroupsDB)
            {
                ProductGroup productGroup = new ProductGroup();
                productGroup.id = productGroupDB.id;
                productGroup.descricao = productGroupDB.descricao;

                // The ProductGroup field is a plain int, so a null idGrupoPai leaves it at its
                // default and is sent as 0.
                if (productGroupDB.idGrupoPai.HasValue)
                    productGroup.idGrupoPai = productGroupDB.idGrupoPai.GetValueOrDefault();

                productGroup.codigoGrupo = productGroupDB.codigoGrupo;
                productGroup.codigoAgrupamento = productGroupDB.codigoAgrupamento;
                // The database column dscAgrupamento is sent under the name descricaoAgrupamento.
                productGroup.descricaoAgrupamento = productGroupDB.dscAgrupamento;

                // A null nivel is handled like idGrupoPai and is sent as 0.
                if (productGroupDB.nivel.HasValue)
                    productGroup.nivel = productGroupDB.nivel.GetValueOrDefault();


                productGroups.Add(productGroup);
            }

            return Ok(productGroups);
        }

        [CompressFilter]
        [Route("GetModify")]
        public IHttpActionResult Modify(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            Request.RegisterForDispose(context);
            List<ProductGroup> productGroups = new List<ProductGroup>();

            // The strict comparison leaves out a group stamped exactly at dataUltimaSincronizacao;
            // one changed a second later is included.
            List<Models.produtoGrupo> productGroupsDB = context.produtoGrupo.Where(ser => ser.dataUltimaAlteracao > configuracoes.dataUltimaSincronizacao).ToList();

            foreach (var productGroupDB in productGroupsDB)
            {
                ProductGroup productGroup = new ProductGroup();
                productGroup.id = productGroupDB.id;
                productGroup.descricao = productGroupDB.descricao;

                if (productGroupDB.idGrupoPai.HasValue)
                    productGroup.idGrupoPai = productGroupDB.idGrupoPai.GetValueOrDefault();

                productGroup.codigoGrupo = productGroupDB.codigoGrupo;
                productGroup.codigoAgrupamento = productGroupDB.codigoAgrupamento;
                productGroup.descricaoAgrupamento = productGroupDB.dscAgrupamento;

                if (productGroupDB.nivel.HasValue)
                    productGroup.nivel = productGroupDB.nivel.GetValueOrDefault();


                productGroups.Add(productGroup);
            }

            return Ok(productGroups);
        }
    }

    /// <summary>
    /// Every field is non-nullable, so optional database values arrive at clients as 0, never null.
    /// </summary>
    public class ProductGroup
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public int idGrupoPai { get; set; }
        public string codigoGrupo { get; set; }
        public string codigoAgrupamento { get; set; }
        public string descricaoAgrupamento { get; set; }
        public int nivel { get; set; }
    }
}
