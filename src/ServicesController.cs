/*
 * Exposes Servico rows through Web API as Service records holding an id, a description and a
 * price. Both actions return NotFound when the credentials in the posted Configuration fail the
 * check. Otherwise they load rows through a request-scoped TryNFeOnlineEntities context. GetAll
 * returns every row. GetModify returns only rows changed after dataUltimaSincronizacao.
 */
using RalvaRa.Models;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace RalvaRa.Controllers
{
    [RoutePrefix("api/Services")]
    public class ServicesController : ApiController
    {

        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            Request.RegisterForDispose(context);
            List<Service> services = new List<Service>();

            // The whole table is materialized before mapping.
            List<Models.Servico> servicesDB = context.Servico.ToList();

            foreach (var serviceDB in servicesDB)
            {
                Service service = new Service();
                service.id = serviceDB.id;
                service.descricao = serviceDB.descricao;
                // The wire field preco is filled from valorAVista; no other price column of
                // Servico is read.
                service.preco = serviceDB.valorAVista;

                services.Add(service);
            }

            return Ok(services);
        }

        [CompressFilter]
        [Route("GetModify")]
        public IHttpActionResult Modify(Configuration configuracoes)
        {
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            TryNFeOnlineEntities context = new TryNFeOnlineEntities();
            Request.RegisterForDispose(context);
            List<Service> services = new List<Service>();

            // The strict comparison means a row changed exactly at dataUltimaSincronizacao is not
            // returned.
            List<Models.Servico> servicesDB = context.Servico.Where(ser => ser.dataUltimaAlteracao > configuracoes.dataUltimaSincronizacao).ToList();

            foreach (var serviceDB in servicesDB)
            {
                Service service = new Service();
                service.id = serviceDB.id;
                service.descricao = serviceDB.descricao;
                service.preco = serviceDB.valorAVista;
                
                services.Add(service);
            }

            return Ok(services);
        }
    }

    /// <summary>
    /// This is the wire shape of one service; the price stays decimal, so it is serialized without
    /// binary rounding.
    /// </summary>
    public class Service
    {
        public int id { get; set;}
        public string descricao { get; set; }
        public decimal preco { get; set; }
    }
}
