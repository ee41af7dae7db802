/*
 * Returns every city as a flat list of id, descricao and uf after checking the caller's usuario
 * and password through Funcoes.UsuarioValido. The response is marked with CompressFilter.
 */
using RalvaRa.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
namespace RalvaRa.Controllers
{
    [RoutePrefix("api/Cities")]
    public class CitiesController : ApiController
    {
        // api/Cities/GetAll
        // Returns all cities from the database
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            // Bad credentials produce 404, the same status as a missing resource.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
                return NotFound();

            TryNFeOnlineEntities lanriLinEntities = new TryNFeOnlineEntities();
            // The context is disposed when the request ends, after the response has been
            // serialized, not at the end of this method.
            Request.RegisterForDispose(lanriLinEntities);

            List<cidade> listaCidade = lanriLinEntities.cidade.ToList();
            List<Cities> lc = new List<Cities>();
            // Copying into Cities keeps only three columns in the serialized list.
            foreach (cidade c in listaCidade)
            {
                Cities c1 = new Cities();
                c1.id = c.id;
                c1.descricao = c.descricao;
                c1.uf = c.uf;
                lc.Add(c1);
            }

            return Ok(lc);
        }
    }

    /// <summary>
    /// Response record for GetAll holding the id, descricao and uf copied from each cidade.
    /// </summary>
    public class Cities
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public string uf { get; set; }

    }
}
