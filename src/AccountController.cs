/*
 * Exposes account endpoints under api/Account. Register and FindUser go through one
 * AuthRepository, which the controller creates when it is built and releases in Dispose. UserExist
 * skips the repository: it checks a numeric partner id and app password against
 * TryNFeOnlineEntities and answers with a semicolon-separated status string. Register passes the
 * repository's IdentityResult through GetErrorResult, which turns failures into BadRequest
 * responses that carry the error texts in ModelState.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using RalvaRa.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace RalvaRa.Controllers
{
    [RoutePrefix("api/Account")]
    public class AccountController : ApiController
    {
        /// <summary>
        /// Owned by this controller and disposed in Dispose(bool), so each controller instance
        /// creates and releases its own repository.
        /// </summary>
        private AuthRepository _repo = null;

        public AccountController()
        {
            _repo = new AuthRepository();
        }


        // POST api/Account/Register
        [AllowAnonymous]
        [Route("Register")]
        public async Task<IHttpActionResult> Register(UserModel userModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            IdentityResult result = await _repo.RegisterUser(userModel);

            // A null errorResult means registration succeeded; any other value is already the
            // response to send.
            IHttpActionResult errorResult = GetErrorResult(result);

            if (errorResult != null)
            {
                return errorResult;
            }

            return Ok();
        }

        // POST api/Account/FindUser
        [Route("FindUser")]
        public async Task<IHttpActionResult> FindUser(UserModel userModel)
        {
            // Only presence matters: any non-null user gives 200 with no body, otherwise 404.
            IdentityUser user = await _repo.FindUser(userModel.UserName, userModel.Password);

            if (user != null)
                return Ok();
            else
                return NotFound();
        }

        // POST api/Account/UserExist
        [AllowAnonymous]
        [Route("UserExist")]
        public async Task<IHttpActionResult> UserExist(UserModel userModel)
        {

            string retorno = "";
            int IdUser = 0;
            // When UserName is not an integer, TryParse leaves IdUser at 0, so "abc" only matches
            // a partner whose id is 0.
            Int32.TryParse(userModel.UserName, out IdUser);
            using (TryNFeOnlineEntities db = new TryNFeOnlineEntities())
            {
                // Matches a partner marked idnVendedor whose idnBaixado is false or null;
                // FirstOrDefault yields null when none qualifies.
                parceiro parceiro1 = db.parceiro.Where(pa => pa.id == IdUser && pa.idnVendedor == true && (pa.idnBaixado == false
                    || pa.idnBaixado == null)).FirstOrDefault();
                if (parceiro1 != null)
                {
                    if (parceiro1.senhaApp != userModel.Password)
                        retorno = "101";
                    else
                    {
                        string bloquearCancelarProdutosComanda = parceiro1.idnBloquearCancelamentoProdutosComandasApp.GetValueOrDefault(false) == true ? "1" : "0";
                        // With razaosocial "Loja" and the blocking flag true this gives
                        // "100;Loja;1"; a null flag counts as false and gives "0".
                        retorno = "100;" + parceiro1.razaosocial + ";" + bloquearCancelarProdutosComanda;

                    }


                }
                else
                {
                    retorno = "102";
                }


                // The result is built inside the using block, so the context is disposed only
                // after retorno is fully set.
                return Ok(retorno);
            }
        }



        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _repo.Dispose();
            }

            base.Dispose(disposing);
        }

        private IHttpActionResult GetErrorResult(IdentityResult result)
        {
            if (result == null)
            {
                return InternalServerError();
            }

            if (!result.Succeeded)
            {
                if (result.Errors != null)
                {
                    foreach (string error in result.Errors)
                    {
                        ModelState.AddModelError("", error);
                    }
                }

                // Reached when the failed result had no error strings, so nothing was added to
                // ModelState.
                if (ModelState.IsValid)
                {
                    // No ModelState errors are available to send, so just return an empty BadRequest.
                    return BadRequest();
                }

                return BadRequest(ModelState);
            }

            // Null signals success to the caller, which then sends its own response.
            return null;
        }


    }
}
