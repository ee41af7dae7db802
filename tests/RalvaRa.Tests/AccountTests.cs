/*
 * Drives the account routes end to end through a fresh in-memory Api for each test. Registration
 * must store something other than the plain password. FindUser must answer 200 only for a matching
 * name and password. UserExist answers with status codes, and a sync route answers 404 when the
 * salesperson's password is wrong or the salesperson is written off. Because every test disposes
 * its own Api, users registered in one test are never seen by another.
 */
using System.Net;
using Xunit;

namespace RalvaRa.Tests
{
    public class AccountTests
    {
        [Fact]
        public void RegisterThenFindUserOnlyWithItsPassword()
        {
            using (Api api = new Api())
            {
                api.Call("api/Account/Register", new { UserName = "ana", Password = "segredo1" });
                // Reads the stored PasswordHash straight from the database, so the test fails if
                // the plain password was saved.
                Assert.NotEqual("segredo1", api.Sql("SELECT PasswordHash FROM AspNetUsers WHERE UserName = 'ana'"));

                Assert.Equal(HttpStatusCode.OK, api.Send("api/Account/FindUser", new { UserName = "ana", Password = "segredo1" }).StatusCode);
                // The right name with a wrong password must give the same 404 as an unknown name,
                // as the next assertion shows.
                Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Account/FindUser", new { UserName = "ana", Password = "errada" }).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Account/FindUser", new { UserName = "bia", Password = "segredo1" }).StatusCode);
            }
        }

        [Fact]
        public void RegisterRefusesAnEmptyNameAndATakenName()
        {
            using (Api api = new Api())
            {
                // An empty user name is refused before anything is stored.
                Assert.Equal(HttpStatusCode.BadRequest, api.Send("api/Account/Register", new { UserName = "", Password = "segredo1" }).StatusCode);
                api.Call("api/Account/Register", new { UserName = "ana", Password = "segredo1" });
                Assert.Equal(HttpStatusCode.BadRequest, api.Send("api/Account/Register", new { UserName = "ana", Password = "outra123" }).StatusCode);
                // Exactly one row proves that neither refused request, the empty name nor the
                // second use of a taken name, wrote a user.
                Assert.Equal(1L, api.Count("SELECT COUNT(*) FROM AspNetUsers"));
            }
        }

        [Fact]
        public void UserExistAnswersSignedInWrongPasswordOrUnknown()
        {
            using (Api api = new Api())
            {
                // Turns on the cancel-lock flag for salesperson 7, which appears as the trailing 1
                // in the reply checked next.
                api.Sql("UPDATE parceiro SET idnBloquearCancelamentoProdutosComandasApp = 1 WHERE id = 7");
                // The reply joins a code, the salesperson's razaosocial from the Api seed, and
                // that flag with semicolons; 100 means signed in.
                Assert.Equal("100;VENDEDOR;1", (string)api.Call("api/Account/UserExist", new { UserName = "7", Password = "s3nha" }));
                // A wrong password gives code 101 and nothing else.
                Assert.Equal("101", (string)api.Call("api/Account/UserExist", new { UserName = "7", Password = "x" }));
                api.Sql("UPDATE parceiro SET idnBaixado = 1 WHERE id = 7");
                // Once the salesperson is written off (idnBaixado = 1), even the right password
                // gives 102.
                Assert.Equal("102", (string)api.Call("api/Account/UserExist", new { UserName = "7", Password = "s3nha" }));
            }
        }

        [Fact]
        public void SyncRoutesAnswer404ToAWrongPasswordOrAWrittenOffSalesperson()
        {
            using (Api api = new Api())
            {
                // Sync routes take the password inside the body; a wrong one answers 404 rather
                // than an error code.
                Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Cities/GetAll", Api.Sync(password: "x")).StatusCode);
                api.Sql("UPDATE parceiro SET idnBaixado = 1 WHERE id = 7");
                // A written-off salesperson is refused the same way, even with the right password.
                Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Cities/GetAll", Api.Sync()).StatusCode);
            }
        }
    }
}
