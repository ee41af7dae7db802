/*
 * Serves the payment forms table in two forms: all rows through GetAll, and the rows changed after
 * the caller's last sync through GetModify. Each runs only after Funcoes.UsuarioValido accepts the
 * usuario and password, and each maps every row to id and descricao.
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
    [RoutePrefix("api/PaymentForms")]
    public class PaymentFormController : ApiController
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
            // Bad credentials return 404, and the database is never opened.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            var dbCF = new TryNFeOnlineEntities();
            // Registering the context with the request ties its disposal to the end of the
            // request.
            Request.RegisterForDispose(dbCF);
            var listFull = new List<PaymentForm>();
            var list = dbCF.FormaPagamento.ToList();

            foreach (var item in list)
            {
                var model = new PaymentForm();

                model.id = item.id;
                model.descricao = item.descricao;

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
            var listFull = new List<PaymentForm>();
            // Only rows whose dataUltimaAlteracao is strictly after dataUltimaSincronizacao come
            // back, so a row stamped exactly at the sync time is skipped.
            var list = dbCF.FormaPagamento.Where(p => p.dataUltimaAlteracao > configuracoes.dataUltimaSincronizacao).ToList();

            foreach (var item in list)
            {
                var model = new PaymentForm();

                model.id = item.id;
                model.descricao = item.descricao;

                listFull.Add(model);
            }

            return Ok(listFull);
        }
    }

    /// <summary>
    /// Only the id and descricao of each row are sent.
    /// </summary>
    public class PaymentForm
    {
        public int id { get; set; }
        public string descricao { get; set; }
    }
}
