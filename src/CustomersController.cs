/*
 * Synchronises partners between the server database and the app. GetAll sends every client or
 * representative not marked idnBaixado and flags each one as synced in the database. Add first
 * inserts the customers the app created, giving each a new server id, and then sends back every
 * client or representative changed since the app's last sync. New ids come from
 * obterCodigoParceiro, which either advances a counter in the settings row or takes the highest
 * partner id plus one, so each insert is saved before the next id is requested. Customers is the
 * transfer shape in both directions, and CustomerSyncClass wraps Add's input.
 */
namespace RalvaRa.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Web;
    using System.Web.Http;

    using RalvaRa;
    using RalvaRa.Models;
    
    [RoutePrefix("api/Customers")]
    public class CustomersController : ApiController
    {
        /// <summary>
        /// Returns matching partners of every seller, not only the caller's, and writes
        /// idnSincronizadoApp back to the database as a side effect.
        /// </summary>
        [CompressFilter]
        [Route("GetAll")]
        public IHttpActionResult All(RalvaRa.Models.Configuration configuracoes)
        {
            // Failed credentials answer 404 before the database is opened.
            if (!Funcoes.UsuarioValido(configuracoes.usuario, configuracoes.password))
                return NotFound();

            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            Request.RegisterForDispose(modelo);

            // A partner qualifies when it is a client or a representative and idnBaixado is false
            // or null, so the reply's idnBaixado is always false.
            var lstCustomers = modelo.parceiro
                .Where(pa =>
                    (pa.idnCliente == true || pa.idnRepresentante == true) &&
                       (pa.idnBaixado == false || pa.idnBaixado == null))
                .ToList();

            // Instanciar a lista de retorno
            List<Customers> lstClass = new List<Customers>();

            // Percorrer a lista de retorno
            foreach (RalvaRa.Models.parceiro parceiro in lstCustomers)
            {
                // Instanciar a carga de retorno com um novo objeto
                Customers classe = new Customers();

                // Setar os atributos da carga de retorno que podem ser preenchidos automaticamente
                classe.id = parceiro.id;
                // Both id and idBD get the server id here, unlike Add, which sets only idBD on
                // partners read from the database.
                classe.idBD = parceiro.id;
                // Names are trimmed without a null check, unlike the optional fields below.
                classe.razaoSocial = parceiro.razaosocial.Trim();
                classe.fantasia = parceiro.fantasia.Trim();

                // Uses IsNullOrEmpty, so a cpfcnpj made only of spaces is copied as is; the other
                // optional fields skip blank values and leave the property null.
                if (!string.IsNullOrEmpty(parceiro.cpfcnpj))
                    classe.cpfCnpj = parceiro.cpfcnpj;

                if (!string.IsNullOrWhiteSpace(parceiro.inscricaoestadual))
                    classe.inscricaoEstadual = parceiro.inscricaoestadual;

                if (!string.IsNullOrWhiteSpace(parceiro.logradouro))
                    classe.logradouro = parceiro.logradouro.Trim();

                if (!string.IsNullOrWhiteSpace(parceiro.complemento))
                    classe.complemento = parceiro.complemento.Trim();

                if (!string.IsNullOrWhiteSpace(parceiro.bairro))
                    classe.bairro = parceiro.bairro.Trim();

                if (!string.IsNullOrWhiteSpace(parceiro.numero))
                    classe.numero = parceiro.numero;

                if (!string.IsNullOrWhiteSpace(parceiro.cep))
                    classe.cep = parceiro.cep;

                // Without a city the property keeps its default of 0.
                if (parceiro.idCidade.HasValue)
                    classe.idCidade = parceiro.idCidade.GetValueOrDefault(0);

                if (!string.IsNullOrWhiteSpace(parceiro.telefone))
                    classe.telefone = parceiro.telefone;

                if (!string.IsNullOrWhiteSpace(parceiro.celular))
                    classe.celular = parceiro.celular;

                if (!string.IsNullOrWhiteSpace(parceiro.email))
                    classe.email = parceiro.email.Trim();

                if (!string.IsNullOrWhiteSpace(parceiro.responsavel))
                    classe.responsavel = parceiro.responsavel.Trim();

                if (!string.IsNullOrWhiteSpace(parceiro.informacoesAdicionais))  
                    classe.informacoesAdicionais = parceiro.informacoesAdicionais.Trim();

                // Every returned entry is flagged as synced.
                classe.idnSincronizado = true;
                classe.idnBaixado = parceiro.idnBaixado.GetValueOrDefault(false);
                classe.idVendedor = parceiro.idVendedor;
                classe.idnCliente = parceiro.idnCliente;
                classe.idnRepresentante = parceiro.idnRepresentante.GetValueOrDefault(false);

                // Incluir o objeto na lista de retorno
                lstClass.Add(classe);
                
                // The flag is set on the tracked entity and written by the single SaveChanges
                // after the loop.
                parceiro.idnSincronizadoApp = true;
            }

            // One save covers all flags; if no partner matched there are no changes to write.
            modelo.SaveChanges();

            // Retornar a lista de objetos
            return Ok(lstClass);
        }

        /// <summary>
        /// Upload and download happen in one call: the customers the app sends are inserted first,
        /// partners changed since dataUltimaSincronizacao are appended, and the combined list is
        /// returned in that order.
        /// </summary>
        [CompressFilter]
        [Route("Add")]
        public IHttpActionResult Adicionar(CustomerSyncClass classe)
        {
            // This request carries the password in senha, where the other actions use password.
            if (!Funcoes.UsuarioValido(classe.usuario, classe.senha))
                return NotFound();

            int idVendedor = 0;

            // A non-numeric user name leaves idVendedor at 0, and that value is then stored on
            // each new partner.
            int.TryParse(classe.usuario, out idVendedor);

            TryNFeOnlineEntities modelo = new TryNFeOnlineEntities();
            Request.RegisterForDispose(modelo);

            // The last-sync time is moved back 5 minutes so changes made close to the previous
            // sync are sent again instead of being missed; duplicates are matched by idBD on the
            // app. With no previous sync every changed partner is sent.
            if (classe.dataUltimaSincronizacao != DateTime.MinValue)
                classe.dataUltimaSincronizacao = classe.dataUltimaSincronizacao.AddMinutes(-5);

            // The list is built before any insert, so the partners added below cannot appear in it
            // a second time. Unlike GetAll, this query neither skips idnBaixado partners nor
            // filters by seller.
            List<RalvaRa.Models.parceiro> lstCustomer = modelo.parceiro.Where(p => p.dataUltimaAlteracao > classe.dataUltimaSincronizacao && (p.idnCliente == true || p.idnRepresentante == true)).ToList();

            List<Customers> lstClass = new List<Customers>();

            // Every incoming customer is inserted as a new partner; none is matched to an existing
            // row.
            foreach (Customers customer in classe.customers)
            {
                // Instanciar um objeto parceiro para ser salvo
                RalvaRa.Models.parceiro parceiro = new RalvaRa.Models.parceiro();

                // Setar os valores no objeto do banco de dados
                parceiro.id = obterCodigoParceiro(modelo);
                parceiro.razaosocial = customer.razaoSocial.Trim();
                parceiro.fantasia = customer.fantasia.Trim();

                if (!string.IsNullOrEmpty(customer.cpfCnpj))
                    parceiro.cpfcnpj = customer.cpfCnpj;

                // Person type follows the cpfCnpj length: more than 11 characters gives "J", while
                // 11 or fewer, empty or null gives "F". For example, 14 characters gives "J".
                if (!string.IsNullOrEmpty(customer.cpfCnpj) && customer.cpfCnpj.Length > 11)
                    parceiro.tipopessoa = "J";
                else
                    parceiro.tipopessoa = "F";

                if (!string.IsNullOrEmpty(customer.inscricaoEstadual))
                    parceiro.inscricaoestadual = customer.inscricaoEstadual;

                if (!string.IsNullOrWhiteSpace(customer.logradouro))
                    parceiro.logradouro = customer.logradouro.Trim();

                if (!string.IsNullOrWhiteSpace(customer.complemento))
                    parceiro.complemento = customer.complemento.Trim();

                if (!string.IsNullOrWhiteSpace(customer.bairro))
                    parceiro.bairro = customer.bairro.Trim();

                if (!string.IsNullOrWhiteSpace(customer.numero))
                    parceiro.numero = customer.numero;

                if (!string.IsNullOrWhiteSpace(customer.cep))
                    parceiro.cep = customer.cep;

                // Only positive city ids are stored; 0 leaves idCidade unset.
                if (customer.idCidade > 0)
                    parceiro.idCidade = customer.idCidade;

                if (!string.IsNullOrWhiteSpace(customer.telefone))
                    parceiro.telefone = customer.telefone;

                if (!string.IsNullOrWhiteSpace(customer.celular))
                    parceiro.celular = customer.celular;

                if (!string.IsNullOrWhiteSpace(customer.email))
                    parceiro.email = customer.email.Trim();

                if (!string.IsNullOrWhiteSpace(customer.responsavel))
                    parceiro.responsavel = customer.responsavel.Trim();

                if (!string.IsNullOrWhiteSpace(customer.informacoesAdicionais))
                    parceiro.informacoesAdicionais = customer.informacoesAdicionais.Trim();

                // A new partner is always a client with every other role false, not marked
                // idnBaixado, and already flagged as synced.
                parceiro.idnCliente = true;
                parceiro.idnTransportadora = false;
                parceiro.idPais = 1058;
                parceiro.idnTecnico = false;
                parceiro.idnVendedor = false;
                parceiro.idnFornecedor = false;
                parceiro.idnMotorista = false;
                parceiro.idnRepresentante = false;
                parceiro.idnBaixado = false;
                // The owner is the calling seller parsed from usuario.
                parceiro.idVendedor = idVendedor;
                parceiro.idnSincronizadoApp = true;

                // Salvar o objeto para obter o seu ID
                modelo.parceiro.Add(parceiro);
                // Saving per customer lets the next obterCodigoParceiro call see this row when it
                // reads the highest id. It also stores the advanced settings counter when that
                // branch is taken.
                modelo.SaveChanges();

                // Setar o campo de sincronizado
                customer.idBD = parceiro.id;
                // The customer object the app sent is returned with idBD filled in and its own id
                // left as sent, so each reply entry pairs with the app's record.
                customer.idnCliente = true;

                // Adicionar o objeto na lista de retorno
                lstClass.Add(customer);                
            }
            
            // The loop and the save are skipped when no partner changed since the last sync.
            if (lstCustomer.Count > 0)
            {
                foreach (var customer in lstCustomer)
                {
                    Customers cliente = new Customers();
                    // Only idBD carries the server id; id stays 0 for these entries.
                    cliente.idBD = customer.id;
                    cliente.razaoSocial = customer.razaosocial.Trim();
                    cliente.fantasia = customer.fantasia.Trim();

                    if (!string.IsNullOrEmpty(customer.cpfcnpj))
                        cliente.cpfCnpj = customer.cpfcnpj;

                    if (!string.IsNullOrEmpty(customer.inscricaoestadual))
                        cliente.inscricaoEstadual = customer.inscricaoestadual;

                    if (!string.IsNullOrWhiteSpace(customer.logradouro))
                        cliente.logradouro = customer.logradouro.Trim();

                    if (!string.IsNullOrWhiteSpace(customer.complemento))
                        cliente.complemento = customer.complemento.Trim();

                    if (!string.IsNullOrWhiteSpace(customer.bairro))
                        cliente.bairro = customer.bairro.Trim();

                    if (!string.IsNullOrWhiteSpace(customer.numero))
                        cliente.numero = customer.numero;

                    if (!string.IsNullOrWhiteSpace(customer.cep))
                        cliente.cep = customer.cep;

                    if (customer.idCidade.HasValue)
                        cliente.idCidade = customer.idCidade.GetValueOrDefault(0);

                    if (!string.IsNullOrWhiteSpace(customer.telefone))
                        cliente.telefone = customer.telefone;

                    if (!string.IsNullOrWhiteSpace(customer.celular))
                        cliente.celular = customer.celular;

                    if (!string.IsNullOrWhiteSpace(customer.email))
                        cliente.email = customer.email.Trim();

                    if (!string.IsNullOrWhiteSpace(customer.responsavel))
                        cliente.responsavel = customer.responsavel.Trim();

                    if (!string.IsNullOrWhiteSpace(customer.informacoesAdicionais))
                        cliente.informacoesAdicionais = customer.informacoesAdicionais.Trim();

                    cliente.idnSincronizado = true;
                    // Deactivated partners can come back here with idnBaixado true, since the
                    // query does not exclude them.
                    cliente.idnBaixado = customer.idnBaixado.GetValueOrDefault(false);
                    cliente.idVendedor = customer.idVendedor;
                    cliente.idnCliente = customer.idnCliente;
                    cliente.idnRepresentante = customer.idnRepresentante.GetValueOrDefault(false);
                    
                    // Incluir o objeto na lista de retorno
                    lstClass.Add(cliente);

                    // Flagged as synced, then written together by the save after the loop.
                    customer.idnSincronizadoApp = true;
                }

                modelo.SaveChanges();
            }            

            // Retornar a lista de objetos
            return Ok(lstClass);
        }

        /// <summary>
        /// Método que retorna o id do parceiro.
        /// </summary>
        /// <param name="modelo"></param>
        /// <returns></returns>
        public static int obterCodigoParceiro(TryNFeOnlineEntities modelo)
        {
            // The context passed in must be the one that saves the new partner, because the
            // counter change is made on its tracked settings row.
            configuracoes configuracoes = modelo.configuracoes.FirstOrDefault();

            // While ultimoCodigoParceiro is above 0 it is advanced to the id handed out, and the
            // caller's save stores it. Otherwise the next id is the highest partner id plus 1,
            // for example a maximum of 250 gives 251.
            if (configuracoes.ultimoCodigoParceiro.GetValueOrDefault(0) > 0)
                return (++configuracoes.ultimoCodigoParceiro).Value;
            else
                return modelo.parceiro.Select(c => c.id).Max() + 1;
        }
    }
}

namespace RalvaRa.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Partner data exchanged with the app. The server id travels in idBD, while id holds the app's
    /// id in Add's input and the server id in GetAll's output.
    /// </summary>
    public class Customers
    {
        public int id { get; set; }
        public int idBD { get; set; }
        public string razaoSocial { get; set; }
        public string fantasia { get; set; }
        public string cpfCnpj { get; set; }
        public string inscricaoEstadual { get; set; }
        public string telefone { get; set; }
        public string celular { get; set; }
        public string email { get; set; }
        public string logradouro { get; set; }
        public string complemento { get; set; }
        public string bairro { get; set; }
        public string numero { get; set; }
        public string cep { get; set; }
        /// <summary>
        /// 0 means no city.
        /// </summary>
        public int idCidade { get; set; }
        public string responsavel { get; set; }
        /// <summary>
        /// Set true on every entry the server returns.
        /// </summary>
        public bool idnSincronizado { get; set; }
        public bool idnBaixado { get; set; }
        public int? idVendedor { get; set; }
        public bool idnCliente { get; set; }
        public bool idnRepresentante { get; set; }
        public string informacoesAdicionais { get; set; }
    }

    /// <summary>
    /// Body of the Add request: the credentials, the app's last sync time and the customers it
    /// created.
    /// </summary>
    public class CustomerSyncClass
    {
        /// <summary>
        /// Compared with each partner's dataUltimaAlteracao to choose which server partners are
        /// sent back.
        /// </summary>
        public DateTime dataUltimaSincronizacao { get; set; }
        /// <summary>
        /// Each entry is inserted as a new partner, even if the app has sent it before.
        /// </summary>
        public List<Customers> customers { get; set; }
        public string usuario { get; set; }
        public string senha { get; set; }

        /// <summary>
        /// Atributo que representa o id do operador do app que está
        /// realizando a sincronização.
        /// </summary>
        public int idOperadorApp { get; set; }
    }
}
