/*
 * Tests the customer sync routes. Customers and Customers/Add send partners and save the new
 * customers posted by the app, while CustomerShoppings sends a salesperson's recent invoices with
 * their items. Helpers insert invoices dated relative to today, so that the month window keeps
 * working whenever the tests run. Each test also checks, through SQL, what the routes write back:
 * sync flags, partner codes and the person type.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalvaRa.Tests
{
    public class CustomerTests
    {
        static string Day(int daysAgo)
        {
            // Midnight a number of days before today, written as the text form the SQLite columns
            // hold.
            return DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss");
        }

        // An authorised invoice of salesperson 7 to customer 20, with one item.
        static void Invoice(Api api, int id, int daysAgo, int status, string changed = "2026-06-02 00:00:00")
        {
            // Writes the invoice row with id and number id + 1000, the recipient (customer 20), a
            // total of 99.9, and one item whose vprod is 100 with a discount of 0.1. status goes
            // into nfeCstat. changed defaults to a day after the sync dates used below.
            api.Sql("INSERT INTO notafiscal (id, numero, dataEmissao, idVendedor, tipodocumento, nfeTpAmb, nfeCstat, idnDocumentoEmitido, idnEmiteNF, dataUltimaAlteracao) " +
                    $"VALUES ({id}, {id + 1000}, '{Day(daysAgo)}', 7, 1, 1, {status}, 1, 1, '{changed}');" +
                    $"INSERT INTO nfDestinatario (id, idParceiro) VALUES ({id}, 20); INSERT INTO NFTotal (id, icmstotalnota) VALUES ({id}, 99.9);" +
                    $"INSERT INTO NFProduto (idNotaFiscal, idProduto, descricao, ucom, qcom, vuncom, vprod, vdesc) VALUES ({id}, 5, 'CAFE', 'UN', 2, 50, 100, 0.1)");
        }

        [Fact]
        public void CustomerShoppingsListRecentInvoicesWithItems()
        {
            using (Api api = new Api())
            {
                Invoice(api, 1, 10, 100);
                // With idnAppSincronizarUltimasCompras off, nothing is sent even though a matching
                // invoice exists.
                Assert.Empty(api.Call("api/CustomerShoppings/GetAll", Api.Sync()));

                // Turns the sync on with a two-month window.
                api.Sql("UPDATE configuracoes SET idnAppSincronizarUltimasCompras = 1, idnAppQtdMesesUltimasCompras = 2");
                Invoice(api, 2, 70, 150);
                // Invoice 3 is only five days old, so its status 101 alone keeps it out. Invoice 2
                // is both older than two months and has status 150.
                Invoice(api, 3, 5, 101);
                JToken invoice = api.Call("api/CustomerShoppings/GetAll", Api.Sync()).Single();
                Assert.Equal(1, (int)invoice["id"]);
                // numero is the stored invoice number, id + 1000, not the id.
                Assert.Equal(1001, (int)invoice["numero"]);
                Assert.Equal(99.9m, (decimal)invoice["valor"]);
                Assert.Equal(20, (int)invoice["idParceiro"]);
                JToken item = invoice["shoppingProducts"].Single();
                // The item keys are capitalised. Total is vprod (100), not reduced by the 0.1
                // discount.
                Assert.Equal(100m, (decimal)item["Total"]);
                Assert.Equal(1, (int)item["IdNotaFiscal"]);
            }
        }

        [Fact]
        public void CustomerShoppingsModifyBringsChangedInvoicesMarkingCancelledOnes()
        {
            using (Api api = new Api())
            {
                // No month count is set here.
                api.Sql("UPDATE configuracoes SET idnAppSincronizarUltimasCompras = 1");
                Invoice(api, 1, 400, 100);
                Invoice(api, 2, 3, 151);
                // Invoice 3 last changed before the sync date, so GetModify must skip it however
                // recent its issue date is.
                Invoice(api, 3, 3, 100, "2026-05-01 00:00:00");
                JToken invoices = api.Call("api/CustomerShoppings/GetModify", Api.Sync(new DateTime(2026, 6, 1)));
                // Invoice 1 is 400 days old but changed after the sync date, so it is still sent,
                // and invoice 2 is sent too.
                Assert.Equal(new[] { 1, 2 }, invoices.Select(i => (int)i["id"]).OrderBy(i => i));
                // Status 151 marks invoice 2 as cancelled, and status 100 leaves invoice 1 not
                // cancelled.
                Assert.Equal(new[] { false, true }, invoices.OrderBy(i => (int)i["id"]).Select(i => (bool)i["idnCancelada"]));
            }
        }

        [Fact]
        public void CustomersGetAllSendsActiveClientsAndMarksThemSynced()
        {
            using (Api api = new Api())
            {
                // Partner 20 is a client with a padded name, partner 21 is a representative who is
                // not a client, and partner 22 is a written-off client. NULL flags on 20 check
                // that NULL is treated as not written off.
                api.Sql("INSERT INTO parceiro (id, razaosocial, fantasia, cpfcnpj, idCidade, idnCliente, idnRepresentante, idnBaixado, idVendedor) VALUES " +
                        "(20, ' MERCADO BOM ', 'BOM', '12345678000199', 4, 1, NULL, NULL, 7), (21, 'REP', 'REP', NULL, NULL, 0, 1, 0, NULL), (22, 'BAIXADO', 'B', NULL, NULL, 1, 0, 1, NULL)");
                JToken customers = api.Call("api/Customers/GetAll", Api.Sync());
                // Representatives are sent along with clients, and the written-off partner is left
                // out.
                Assert.Equal(new[] { 20, 21 }, customers.Select(c => (int)c["idBD"]).OrderBy(i => i));
                JToken mercado = customers.Single(c => (int)c["idBD"] == 20);
                // Leading and trailing spaces are trimmed from the name.
                Assert.Equal("MERCADO BOM", (string)mercado["razaoSocial"]);
                Assert.Equal(4, (int)mercado["idCidade"]);
                Assert.Equal(7, (int)mercado["idVendedor"]);
                // Both partners that were sent are flagged idnSincronizadoApp = 1, and no other
                // row is.
                Assert.Equal(2L, api.Count("SELECT COUNT(*) FROM parceiro WHERE idnSincronizadoApp = 1"));
            }
        }

        [Fact]
        public void CustomersAddSavesNewCustomersAndSendsPartnersChangedSince()
        {
            using (Api api = new Api())
            {
                // Partner 30 changed a month earlier. Partner 31 is written off and changed two
                // minutes before the sync date in the body.
                api.Sql("INSERT INTO parceiro (id, razaosocial, fantasia, idnCliente, idnBaixado, dataUltimaAlteracao) VALUES " +
                        "(30, 'ANTIGO', 'A', 1, 0, '2026-05-01 00:00:00'), (31, 'ALTERADO', 'B', 1, 1, '2026-06-01 09:58:00')");
                // This route takes the password as senha instead of password.
                var body = new
                {
                    usuario = "7", senha = "s3nha", dataUltimaSincronizacao = new DateTime(2026, 6, 1, 10, 0, 0),
                    customers = new[]
                    {
                        new { id = 1, razaoSocial = " JOAO ", fantasia = "JOAO", cpfCnpj = "12345678901", idCidade = 0 },
                        new { id = 2, razaoSocial = "LOJA", fantasia = "LOJA", cpfCnpj = "12345678000199", idCidade = 4 }
                    }
                };
                JToken reply = api.Call("api/Customers/Add", body);

                // New customers take the ids after the highest one, 32 and 33, and come first.
                // Partner 31 follows: although it changed two minutes before the sync date, it is
                // sent, and so is its written-off state.
                Assert.Equal(new[] { 32, 33, 31 }, reply.Select(c => (int)c["idBD"]));
                Assert.True((bool)reply[2]["idnBaixado"]);
                // The name is trimmed. An 11-digit tax id makes the person type F, city 0 is
                // stored as NULL, and the salesperson comes from usuario.
                Assert.Equal("JOAO|F||7", api.Sql("SELECT razaosocial || '|' || tipopessoa || '|' || IFNULL(idCidade, '') || '|' || idVendedor FROM parceiro WHERE id = 32"));
                // A 14-digit tax id makes the person type J.
                Assert.Equal("J|4", api.Sql("SELECT tipopessoa || '|' || idCidade FROM parceiro WHERE id = 33"));

                // A set last partner code is advanced for each new customer.
                api.Sql("UPDATE configuracoes SET ultimoCodigoParceiro = 100");
                // Posting the same body again creates customers 101 and 102. Take(2) skips the
                // changed partners that follow them in the reply.
                Assert.Equal(new[] { 101, 102 }, api.Call("api/Customers/Add", body).Take(2).Select(c => (int)c["idBD"]));
                // The configured counter is left at the last code it handed out.
                Assert.Equal(102L, api.Count("SELECT ultimoCodigoParceiro FROM configuracoes"));

                // With no previous sync date every changed partner is sent.
                Assert.Equal(new[] { 30, 31 }, api.Call("api/Customers/Add", new { usuario = "7", senha = "s3nha", customers = new object[0] }).Select(c => (int)c["idBD"]));
            }
        }
    }
}
