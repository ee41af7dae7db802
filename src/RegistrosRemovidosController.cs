/*
 * Reports deleted records as pairs of id and type, so a client can remove them locally. The one
 * action checks credentials, then reads RegistrosRemovidos with two filters. It keeps entries
 * deleted at or after dataUltimaSincronizacao whose indTipoRegistro is exactly "ProdutoUnidade".
 */
using RalvaRa.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace RalvaRa.Controllers
{
    [RoutePrefix("api/RemovedRegisters")]
    public class RemovedRegistersController : ApiController
    {
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();
        
            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            Request.RegisterForDispose(context);
            List<RemovedRegister> removedRegisters = new List<RemovedRegister>();
            // The >= includes a deletion stamped exactly at the sync time: with a sync at 10:00, a
            // removal at 10:00 is returned. Despite the route name GetAll, both filters always
            // apply.
            List<Models.RegistrosRemovidos> registrosRemovidosDB = context.RegistrosRemovidos.Where(r => r.dataExclusao >= configuracoes.dataUltimaSincronizacao && r.indTipoRegistro == "ProdutoUnidade").ToList();

            foreach (var registroRemovidoDB in registrosRemovidosDB)
            {
                RemovedRegister removedRegister = new RemovedRegister();
                // idRegistroExcluido is the id of the deleted row, and it is sent as idRegistro.
                removedRegister.idRegistro = registroRemovidoDB.idRegistroExcluido;
                removedRegister.tipoRegistro = registroRemovidoDB.indTipoRegistro;
                removedRegisters.Add(removedRegister);
            }

            return Ok(removedRegisters);
        }
    }

    /// <summary>
    /// This is the wire shape of one deletion; tipoRegistro always holds "ProdutoUnidade" here.
    /// </summary>
    public class RemovedRegister
    {
        public int idRegistro { get; set; }
        public string tipoRegistro { get; set; }
    }
}
