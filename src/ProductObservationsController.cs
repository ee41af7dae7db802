/*
 * Serves product observations, each with the group links attached to it, over Web API. Both
 * actions check the user and password carried in the posted Configuration. They then open a
 * TryNFeOnlineEntities context for the request and load ProdutoObservacao rows. Each row and its
 * ProdutoObservacaoGrupo children are copied into the ProductObservation and
 * ProductObservationGroup types below, which are what gets serialized. GetAll returns every row,
 * while GetModify returns only rows changed after the caller's dataUltimaSincronizacao.
 */
using RalvaRa.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace RalvaRa.Controllers
{
    [RoutePrefix("api/ProductObservations")]
    public class ProductObservationController : ApiController
    {

        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            // When the credential check returns false, the action answers with NotFound and
            // touches no data.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            // Web API disposes the context when the request ends. It therefore stays open through
            // the loop below, where each row's ProdutoObservacaoGrupo navigation is read.
            Request.RegisterForDispose(context);
            List<ProductObservation> productObservations = new List<ProductObservation>();

            // ToList runs the query once and holds the whole table in memory before mapping
            // starts.
            List<Models.ProdutoObservacao> productObservationsDB = context.ProdutoObservacao.ToList();

            foreach (var productObservationDB in productObservationsDB)
            {
                ProductObservation productObservation = new ProductObservation();
                productObservation.id = productObservationDB.id;
                productObservation.descricao = productObservationDB.descricao;

                // The list is set even when the observation has no groups, so the JSON carries an
                // empty array rather than null.
                productObservation.productObservationGroups = new List<ProductObservationGroup>();
                foreach (ProdutoObservacaoGrupo productObservationGroupDB in productObservationDB.ProdutoObservacaoGrupo)
                {
                    ProductObservationGroup productObservationGroup = new ProductObservationGroup();

                    productObservationGroup.id = productObservationGroupDB.id;
                    productObservationGroup.idProdutoObservacao = productObservationGroupDB.idProdutoObservacao;
                    productObservationGroup.idProdutoGrupo = productObservationGroupDB.idProdutoGrupo;

                    productObservation.productObservationGroups.Add(productObservationGroup);
                }


                productObservations.Add(productObservation);
            }

            return Ok(productObservations);
        }

        [CompressFilter]
        [Route("GetModify")]
        public IHttpActionResult Modify(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            Request.RegisterForDispose(context);
            List<ProductObservation> productObservations = new List<ProductObservation>();

            // The comparison is strictly greater than: a row whose dataUltimaAlteracao equals the
            // sync time, for example both at 10:00:00, is not returned.
            List<Models.ProdutoObservacao> productObservationsDB = context.ProdutoObservacao.Where(po => po.dataUltimaAlteracao > configuracoes.dataUltimaSincronizacao).ToList();

            foreach (var productObservationDB in productObservationsDB)
            {
                ProductObservation productObservation = new ProductObservation();
                productObservation.id = productObservationDB.id;
                productObservation.descricao = productObservationDB.descricao;

                productObservation.productObservationGroups = new List<ProductObservationGroup>();
                foreach (ProdutoObservacaoGrupo productObservationGroupDB in productObservationDB.ProdutoObservacaoGrupo)
                {
                    ProductObservationGroup productObservationGroup = new ProductObservationGroup();

                    productObservationGroup.id = productObservationGroupDB.id;
                    productObservationGroup.idProdutoObservacao = productObservationGroupDB.idProdutoObservacao;
                    productObservationGroup.idProdutoGrupo = productObservationGroupDB.idProdutoGrupo;

                    productObservation.productObservationGroups.Add(productObservationGroup);
                }


                productObservations.Add(productObservation);
            }

            return Ok(productObservations);
        }
    }

    /// <summary>
    /// This is the wire shape of one observation; only its id, its text and its group links are
    /// sent.
    /// </summary>
    public class ProductObservation
    {
        public int id { get; set; }
        public string descricao { get; set; }

        public List<ProductObservationGroup> productObservationGroups { get; set; }
    }

    /// <summary>
    /// One link row; idProdutoObservacao repeats the id of the observation it sits under.
    /// </summary>
    public class ProductObservationGroup
    {
        public int id { get; set; }
        public int idProdutoObservacao { get; set; }
        public int idProdutoGrupo { get; set; }
    }
}
