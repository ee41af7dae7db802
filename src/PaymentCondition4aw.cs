/*
 * Serves the payment conditions table to clients in two forms. GetAll returns every row, and
 * GetModify returns only the rows changed after the caller's dataUltimaSincronizacao. Both check
 * credentials first and map each row to the slim PaymentCondition shape.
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
    [RoutePrefix("api/PaymentConditions")]
    public class PaymentConditionController : ApiController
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
            // A failed credential check answers 404 rather than 401, the same response an unknown
            // route gives.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password)) return NotFound();

            var dbCF = new TryNFeOnlineEntities();
            // The context is handed to the request, so it is disposed when the request ends rather
            // than at the end of this method.
            Request.RegisterForDispose(dbCF);
            var listFull = new List<PaymentCondition>();
            var list = dbCF.CondicaoPagamento.ToList();

            foreach (var item in list)
            {
                var model = new PaymentCondition();

                model.id = item.id;
                model.descricao = item.descricao;
                // A null idnUtilizaApp in the database is sent as false.
                model.idnUtilizaApp = item.idnUtilizaApp.GetValueOrDefault(false);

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
            var listFull = new List<PaymentCondition>();
            // The comparison is strictly later: with dataUltimaSincronizacao at 10:00, a row
            // changed at 10:00 is left out and one changed at 10:01 is sent. Rows deleted from the
            // table never appear.
            var list = dbCF.CondicaoPagamento.Where(p => p.dataUltimaAlteracao > configuracoes.dataUltimaSincronizacao).ToList();

            foreach (var item in list)
            {
                var model = new PaymentCondition();
 
                model.id = item.id;
                model.descricao = item.descricao;
                model.idnUtilizaApp = item.idnUtilizaApp.GetValueOrDefault(false);

                listFull.Add(model);
            }

            return Ok(listFull);
        }
    }

    public class PaymentCondition
    {
        public int id { get; set; }
        public string descricao { get; set; }
        public bool idnUtilizaApp { get; set; }
    }
}
