/*
 * Returns every predefined observation, reduced to id and description, to callers whose
 * credentials pass the same check as the other sync endpoints.
 */
namespace RalvaRa.Controllers
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Web.Http;

    using RalvaRa;
    using RalvaRa.Models;
    
    [RoutePrefix("api/Observations")]
    public class ObservationsPredefinedController : ApiController
    {
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(RalvaRa.Models.Configuration configuracoes)
        {
            // Failed credentials answer 404 without querying.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
                return NotFound();

            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            Request.RegisterForDispose(modelo);

            List<ObservationsPredefined> lstClass = new List<ObservationsPredefined>();
            // Loads the whole table with no filter or ordering, so each call returns all rows.
            List<RalvaRa.Models.ObservacoesPreDefinidas> lstObservacao = modelo.ObservacoesPreDefinidas.ToList();

            foreach (var item in lstObservacao)
            {
                // Instanciar uma classe para ser salva na lista de retorno
                ObservationsPredefined classe = new ObservationsPredefined();
                classe.id = item.id;
                classe.descricao = item.descricao;

                lstClass.Add(classe);
            }

            return Ok(lstClass);
        }
    }
}

namespace RalvaRa.Controllers
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Transfer shape for one predefined observation.
    /// </summary>
    public class ObservationsPredefined
    {
        public int id { get; set; }
        public string descricao { get; set; }
    }
}
