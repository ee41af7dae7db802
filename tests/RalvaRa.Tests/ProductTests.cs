/*
 * Integration tests for the product sync routes. Each test opens an Api, seeds configuracoes,
 * produto, ProdutoClassificacao, estoque and ProdutoPreco rows with raw SQL, then calls one route.
 * It checks the JSON reply and the idnSincronizadoApp flags left behind in the database. The
 * static helpers build request bodies: Api.Sync for the app routes, ImageSync for images and Feed
 * for the partner routes. They also write image blobs straight into the database file and decode
 * the returned JPEGs or gzip bodies. Seeded change dates sit at or around At, so each cutoff is a
 * few minutes either side of it.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalvaRa.Tests
{
    public class ProductTests
    {
        /// <summary>
        /// Sent as palavraChave by Feed and Post; the partner tests expect NotFound whenever any
        /// other value is sent.
        /// </summary>
        const string Key = "YOUR_ACCESS_KEY";
        /// <summary>
        /// Tests append value tuples after this prefix; a NULL idProdutoClassificacao books the
        /// move on the product itself, not on any of its variants.
        /// </summary>
        const string Stock = "INSERT INTO estoque (idFilial, idContaEstoque, idProduto, idProdutoClassificacao, qtd, dataMovimento) VALUES ";
        /// <summary>
        /// Price rows follow the same pattern: within a branch the newest dataVigencia wins, and a
        /// NULL idProdutoClassificacao makes the row the product's own price.
        /// </summary>
        const string Price = "INSERT INTO ProdutoPreco (idFilial, idProduto, idProdutoClassificacao, dataVigencia, preco) VALUES ";
        // Rows seeded as changed at 2024-05-01 10:00:00.
        static readonly DateTime At = new DateTime(2024, 5, 1, 10, 0, 0);

        /// <summary>
        /// Single throws when the id is missing or listed twice, so every lookup also asserts the
        /// reply holds that row exactly once.
        /// </summary>
        static JToken ById(JToken list, int id) { return list.Single(t => (int)t["id"] == id); }


        /// <summary>
        /// Body for GetImages; only dataUltimaSincronizacaoImagens decides which images count as
        /// new, and the tests set the other date to show it is ignored.
        /// </summary>
        static object ImageSync(DateTime since, DateTime sinceImages)
        {
            return new { usuario = "7", password = "s3nha", dataUltimaSincronizacao = since, dataUltimaSincronizacaoImagens = sinceImages };
        }

        /// <summary>
        /// Body for the partner routes; the default date leaves dataUltimaSincronizacao at
        /// DateTime.MinValue, which GetModifyProductsInfo refuses, and key lets a test send a wrong
        /// palavraChave.
        /// </summary>
        static object Feed(int filial, int conta, DateTime date = default(DateTime), string key = Key)
        {
            return new { palavraChave = key, idFilial = filial, idContaEstoque = conta, dataUltimaSincronizacao = date };
        }

        /// <summary>A red picture; a JPEG saved by Mono's System.Drawing has no resolution (JFIF density units 0).</summary>
        static byte[] Picture(int width, int height, ImageFormat format)
        {
            // The whole bitmap is filled red, so AssertJpeg can still check the centre pixel after
            // the server resizes and re-encodes the image.
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream())
            {
                g.Clear(Color.Red);
                bitmap.Save(stream, format);
                // ToArray copies the encoded bytes out before the stream is disposed.
                return stream.ToArray();
            }
        }

        /// <summary>Stores a blob in the current Api's database (the one DataDirectory points at).</summary>
        static void StoreImage(string table, int id, byte[] image)
        {
            // Must run inside an open Api and after the target row is seeded, since it writes to
            // the file that Api serves from.
            string db = Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "ralvara.db");
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + db))
            using (SQLiteCommand command = new SQLiteCommand("UPDATE " + table + " SET imagem = @img WHERE id = @id", connection))
            {
                connection.Open();
                // The blob goes in as a parameter, so the raw bytes are stored unchanged.
                command.Parameters.AddWithValue("@img", image);
                command.Parameters.AddWithValue("@id", id);
                // Exactly one row must change; zero means the row was not seeded before the image
                // was stored.
                Assert.Equal(1, command.ExecuteNonQuery());
            }
        }

        /// <summary>
        /// The reply carries the image as a base64 string, which the byte[] cast decodes; the
        /// result must be a JPEG even when a PNG was stored.
        /// </summary>
        static void AssertJpeg(JToken image, int width, int height)
        {
            using (Image picture = Image.FromStream(new MemoryStream((byte[])image)))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, picture.RawFormat.Guid);
                Assert.Equal(new Size(width, height), picture.Size);
                Color centre = ((Bitmap)picture).GetPixel(width / 2, height / 2);
                // JPEG is lossy, so the centre colour is checked with loose bounds rather than as
                // exact red.
                Assert.True(centre.R > 200 && centre.G < 60 && centre.B < 60, "centre pixel " + centre);
            }
        }

        /// <summary>
        /// Builds the request by hand so the Accept-Encoding header can be set or left off; a null
        /// acceptEncoding sends no header at all.
        /// </summary>
        static HttpResponseMessage Post(Api api, string acceptEncoding)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/Products/GetAllProductsInfo")
            { Content = new StringContent("{\"palavraChave\":\"" + Key + "\",\"idFilial\":1}", Encoding.UTF8, "application/json") };
            if (acceptEncoding != null)
                request.Headers.Add("Accept-Encoding", acceptEncoding);
            // Result blocks until the reply arrives; the response is returned unread so callers
            // can inspect its headers first.
            return api.Client.SendAsync(request).Result;
        }

        /// <summary>
        /// The body is read as raw bytes, so a gzip reply is only readable as text when gunzip
        /// wraps it in a GZipStream.
        /// </summary>
        static string Text(HttpResponseMessage response, bool gunzip)
        {
            Stream body = response.Content.ReadAsStreamAsync().Result;
            using (StreamReader reader = new StreamReader(gunzip ? new GZipStream(body, CompressionMode.Decompress) : body))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Product 2 is not for resale and product 3 has idnBaixa 1, so only 1 and 4 are sent; a
        /// NULL idnBaixa does not exclude product 4. idEmitentePadraoApp 2 selects the branch.
        /// </summary>
        [Fact]
        public void GetAllSendsResaleProductsAndVariantsWithBranchStockAndMarksThemSynced()
        {
            using (Api api = new Api())
            {
                api.Sql("UPDATE configuracoes SET idEmitentePadraoApp = 2;" +
                    "INSERT INTO produto (id, descricao, vuncom, idnRevenda, idnBaixa) VALUES (1,'CAFE',5,1,0),(2,'INSUMO',5,0,0),(3,'VELHO',5,1,1),(4,'CAMISA',50,1,NULL);" +
                    "INSERT INTO ProdutoClassificacao (id, idProduto, sequencia, descricao, idnBaixado) VALUES (10,4,1,'P',0),(11,4,2,'G',1),(12,2,1,'X',0);" +
                    Stock + "(2,1,1,NULL,10,'2024-01-01 00:00:00'),(2,1,1,NULL,-3,'2024-01-02 00:00:00'),(1,1,1,NULL,100,'2024-01-01 00:00:00')," +
                    "(2,2,1,NULL,50,'2024-01-01 00:00:00'),(2,1,1,NULL,1000,'2999-01-01 00:00:00'),(2,1,4,10,4,'2024-01-01 00:00:00')");

                JToken reply = api.Call("api/Products/GetAll", Api.Sync());

                Assert.Equal(new[] { 1, 4 }, Api.Ids(reply["products"]));
                // 10 - 3 = 7: only branch 2, account 1 moves count, so the branch 1 row, the
                // account 2 row and the future-dated move of 1000 are all left out.
                Assert.Equal(7m, (decimal)ById(reply["products"], 1)["qtdEstoque"]);
                Assert.Equal(5m, (decimal)ById(reply["products"], 1)["precoVenda"]);
                // Variant 11 has idnBaixado 1 and variant 12 belongs to the non-resale product 2,
                // so only 10 is sent, with its own move of 4.
                Assert.Equal(new[] { 10 }, Api.Ids(reply["classifications"]));
                Assert.Equal(4m, (decimal)ById(reply["classifications"], 10)["qtdEstoque"]);
                // Only the rows actually sent are flagged as synced; products 2 and 3 keep their
                // flag unset.
                Assert.Equal("1,4", api.Sql("SELECT group_concat(id) FROM (SELECT id FROM produto WHERE idnSincronizadoApp = 1 ORDER BY id)"));
                Assert.Equal("10", api.Sql("SELECT group_concat(id) FROM ProdutoClassificacao WHERE idnSincronizadoApp = 1"));
            }
        }

        [Fact]
        public void SalePriceIsNewestBranchRowThenProductRowThenOwnVuncomRounded()
        {
            using (Api api = new Api())
            {
                api.Sql("UPDATE configuracoes SET idEmitentePadraoApp = 2, qtdCasasDecimaisPrecoProduto = 2;" +
                    "INSERT INTO produto (id, descricao, vuncom, idnRevenda) VALUES (1,'A',5,1),(2,'B',9,1),(3,'C',7,1);" +
                    "INSERT INTO ProdutoClassificacao (id, idProduto, sequencia, vuncom) VALUES (20,2,1,NULL),(21,2,2,NULL),(30,3,1,8),(31,3,2,NULL);" +
                    Price + "(2,1,NULL,'2024-01-01 00:00:00',10),(2,1,NULL,'2024-03-01 00:00:00',12.3456),(1,1,NULL,'2024-06-01 00:00:00',99)," +
                    "(2,2,NULL,'2024-01-01 00:00:00',20),(2,2,20,'2024-01-01 00:00:00',30),(2,2,20,'2024-02-01 00:00:00',31),(1,2,21,'2024-06-01 00:00:00',98)");

                // The traced cases below give the lookup order. A variant's own newest branch row
                // comes first, then the product's newest branch row, then the variant's vuncom,
                // then the product's vuncom. qtdCasasDecimaisPrecoProduto 2 rounds the final
                // price.
                JToken reply = api.Call("api/Products/GetAll", Api.Sync());
                // Reading precoVenda as decimal makes 20 and 20.00 compare equal in the asserts.
                Func<string, int, decimal> price = (list, id) => (decimal)ById(reply[list], id)["precoVenda"];

                Assert.Equal(12.35m, price("products", 1));       // newest row of branch 2, rounded; branch 1 ignored
                Assert.Equal(20m, price("products", 2));          // product ignores its variants' rows
                Assert.Equal(31m, price("classifications", 20));  // newest own row
                Assert.Equal(20m, price("classifications", 21));  // no own row in branch 2: product's row
                Assert.Equal(7m, price("products", 3));           // no rows: own vuncom
                Assert.Equal(8m, price("classifications", 30));   // variant's vuncom
                Assert.Equal(7m, price("classifications", 31));   // variant without vuncom: product's vuncom
            }
        }

        [Fact]
        public void AlwaysConsiderProductPriceTakesNewestOfVariantOrProductRow()
        {
            using (Api api = new Api())
            {
                api.Sql("UPDATE configuracoes SET idEmitentePadraoApp = 2;" +
                    "INSERT INTO produto (id, descricao, vuncom, idnRevenda) VALUES (1,'A',5,1);" +
                    "INSERT INTO ProdutoClassificacao (id, idProduto, sequencia) VALUES (10,1,1),(11,1,2);" +
                    Price + "(2,1,NULL,'2024-03-01 00:00:00',20),(2,1,10,'2024-01-01 00:00:00',30),(2,1,11,'2024-04-01 00:00:00',40)");

                // With the setting off, each variant keeps its own newest row even when an older
                // one: variant 10 gets 30 although the product's row of 20 is newer.
                JToken off = api.Call("api/Products/GetAll", Api.Sync())["classifications"];
                Assert.Equal(30m, (decimal)ById(off, 10)["precoVenda"]);
                Assert.Equal(40m, (decimal)ById(off, 11)["precoVenda"]);

                // With this flag on, a variant compares its own newest row with the product's
                // newest row and takes the more recent one.
                api.Sql("UPDATE configuracoes SET idnSempreConsiderPrecoECustoDoProdutoSeMaisAtual = 1");
                JToken on = api.Call("api/Products/GetAll", Api.Sync())["classifications"];
                Assert.Equal(20m, (decimal)ById(on, 10)["precoVenda"]);  // product row is newer; variant 11's row is not its own
                Assert.Equal(40m, (decimal)ById(on, 11)["precoVenda"]);
            }
        }

        [Fact]
        public void GetModifySendsRowsChangedSinceLastSyncMinusFiveMinutes()
        {
            using (Api api = new Api())
            {
                api.Sql("UPDATE configuracoes SET idEmitentePadraoApp = 2;" +
                    "INSERT INTO produto (id, descricao, vuncom, idnRevenda, dataUltimaAlteracao) VALUES (1,'A',5,1,'2024-05-01 10:00:00'),(2,'B',6,1,'2024-01-01 00:00:00');" +
                    Stock + "(2,1,1,NULL,3,'2024-01-01 00:00:00')");

                // Last sync at At plus 4 minutes, minus the five-minute margin, gives a cutoff one
                // minute before At. Product 1, changed at At, is sent; product 2, changed earlier,
                // is not.
                JToken reply = api.Call("api/Products/GetModify", Api.Sync(At.AddMinutes(4)));
                Assert.Equal(new[] { 1 }, Api.Ids(reply["products"]));
                // qtdEstoque is the full stock of the branch, even though the only move is older
                // than the cutoff.
                Assert.Equal(3m, (decimal)ById(reply["products"], 1)["qtdEstoque"]);
                Assert.Equal(5m, (decimal)ById(reply["products"], 1)["precoVenda"]);
                Assert.Equal(1L, api.Count("SELECT COUNT(*) FROM produto WHERE idnSincronizadoApp = 1 AND id = 1"));
                // At plus 6 minutes moves the cutoff to one minute after At, so nothing is sent.
                Assert.Empty(api.Call("api/Products/GetModify", Api.Sync(At.AddMinutes(6)))["products"]);
            }
        }

        [Fact]
        public void GetModifySendsStockMovesOfTheBranchAndChangedVariantsOfResaleProducts()
        {
            using (Api api = new Api())
            {
                api.Sql("UPDATE configuracoes SET idEmitentePadraoApp = 2;" +
                    "INSERT INTO produto (id, descricao, idnRevenda, dataUltimaAlteracao) VALUES (2,'B',1,NULL),(3,'C',1,NULL),(4,'D',1,NULL),(5,'E',0,'2024-05-01 10:00:00'),(6,'F',1,NULL);" +
                    "INSERT INTO ProdutoClassificacao (id, idProduto, sequencia, vuncom, dataUltimaAlteracao) VALUES (60,6,1,9,'2024-05-01 10:00:00'),(61,6,2,9,NULL);" +
                    Stock + "(2,1,2,NULL,4,'2024-01-01 00:00:00'),(2,1,2,NULL,1,'2024-05-01 10:00:00'),(1,1,3,NULL,1,'2024-05-01 10:00:00')," +
                    "(2,2,4,NULL,1,'2024-05-01 10:00:00'),(2,1,6,60,2,'2024-01-01 00:00:00')");

                // Syncing at At puts the cutoff five minutes earlier, so moves and changes stamped
                // at At count as new.
                JToken reply = api.Call("api/Products/GetModify", Api.Sync(At));

                Assert.Equal(new[] { 2, 6 }, Api.Ids(reply["products"]));        // 3 moved in branch 1, 4 in account 2, 5 is not for resale
                Assert.Equal(5m, (decimal)ById(reply["products"], 2)["qtdEstoque"]);  // whole stock, not just the new move
                // Variant 60 changed at At and 61 did not, so only 60 is sent, with stock from its
                // own move and its vuncom 9 as price.
                Assert.Equal(new[] { 60 }, Api.Ids(reply["classifications"]));
                Assert.Equal(2m, (decimal)ById(reply["classifications"], 60)["qtdEstoque"]);
                Assert.Equal(9m, (decimal)ById(reply["classifications"], 60)["precoVenda"]);
                Assert.Equal("60", api.Sql("SELECT group_concat(id) FROM ProdutoClassificacao WHERE idnSincronizadoApp = 1"));
            }
        }

        [Fact]
        public void GetImagesSendsImagesChangedSinceTheImageDateResizedTo250()
        {
            using (Api api = new Api())
            {
                api.Sql("UPDATE configuracoes SET idnAppSincronizarImagemProdutos = 1;" +
                    "INSERT INTO produto (id, descricao, idnRevenda, dataUltimaAlteracao) VALUES (1,'A',1,'2024-05-01 10:00:00');" +
                    "INSERT INTO ProdutoClassificacao (id, idProduto, sequencia, dataUltimaAlteracao) VALUES (10,1,1,'2024-05-01 10:00:00')");
                // Landscape PNG on the product and portrait JPEG on the variant; both return with
                // the longer side at 250 and the ratio kept, so 500x300 becomes 250x150.
                StoreImage("produto", 1, Picture(500, 300, ImageFormat.Png));
                StoreImage("ProdutoClassificacao", 10, Picture(300, 500, ImageFormat.Jpeg));

                // The general sync date is after the change; only the image date counts.
                JToken reply = api.Call("api/Products/GetImages", ImageSync(At.AddDays(1), At.AddMinutes(4)));

                AssertJpeg(ById(reply["products"], 1)["imagem"], 250, 150);
                AssertJpeg(ById(reply["classifications"], 10)["imagem"], 150, 250);
                // Sending an image also marks the variant synced.
                Assert.Equal(1L, api.Count("SELECT idnSincronizadoApp FROM ProdutoClassificacao WHERE id = 10"));
            }
        }

        [Fact]
        public void GetImagesSendsNothingBeforeTheImageDateOrWhenImageSyncIsOff()
        {
            using (Api api = new Api())
            {
                api.Sql("UPDATE configuracoes SET idnAppSincronizarImagemProdutos = 1;" +
                    "INSERT INTO produto (id, descricao, idnRevenda, dataUltimaAlteracao) VALUES (1,'A',1,'2024-05-01 10:00:00')");
                StoreImage("produto", 1, Picture(500, 300, ImageFormat.Png));

                // Image date At plus 6 minutes, minus the margin, falls a minute after the change,
                // so nothing is sent although the general date is a day earlier.
                JToken reply = api.Call("api/Products/GetImages", ImageSync(At.AddDays(-1), At.AddMinutes(6)));
                Assert.Empty(reply["products"]);

                // With image sync off, nothing is sent even from a date before every change, and
                // no row is flagged.
                api.Sql("UPDATE configuracoes SET idnAppSincronizarImagemProdutos = 0");
                reply = api.Call("api/Products/GetImages", ImageSync(At.AddDays(-1), At.AddDays(-1)));
                Assert.Empty(reply["products"]);
                Assert.Empty(reply["classifications"]);
                Assert.Equal(0L, api.Count("SELECT COUNT(*) FROM produto WHERE idnSincronizadoApp = 1"));
            }
        }

        [Fact]
        public void PartnerFeedListsEachProductOrVariantWithPriceAndStockOfTheBranchAndAccount()
        {
            using (Api api = new Api())
            {
                api.Sql("INSERT INTO produto (id, descricao, vuncom, idnRevenda) VALUES (1,'A',5,1),(2,'B',6,1),(3,'C',7,0);" +
                    "INSERT INTO ProdutoClassificacao (id, idProduto, sequencia, vuncom) VALUES (20,2,1,8),(21,2,2,NULL);" +
                    Price + "(3,1,NULL,'2024-01-01 00:00:00',11),(1,1,NULL,'2024-02-01 00:00:00',99);" +
                    Stock + "(3,2,1,NULL,6,'2024-01-01 00:00:00'),(3,1,1,NULL,4,'2024-01-01 00:00:00'),(1,2,1,NULL,50,'2024-01-01 00:00:00')," +
                    "(3,2,2,20,2,'2024-01-01 00:00:00'),(3,2,2,NULL,9,'2024-01-01 00:00:00')");

                // Branch 3, account 2. Product 1 gets price 11 from its branch-3 row and stock 6.
                // Product 2 appears only through its variants: 20 with vuncom 8 and stock 2, and
                // 21 with product 2's vuncom 6 and stock 0. The NULL-variant move of 9 is not
                // variant 21's. Product 3 is not for resale, and a product without variants
                // carries idProdutoClassificacao 0.
                JArray reply = (JArray)api.Call("api/Products/GetAllProductsInfo", Feed(3, 2));

                Assert.Equal(new[] { "1/0:11/6", "2/20:8/2", "2/21:6/0" },
                    reply.Select(t => t["idProduto"] + "/" + t["idProdutoClassificacao"] + ":" + (decimal)t["precoVenda"] + "/" + (decimal)t["qtdEstoque"]).OrderBy(s => s));
                // Account 0 means account 1.
                Assert.Equal(4m, (decimal)((JArray)api.Call("api/Products/GetAllProductsInfo", Feed(3, 0))).Single(t => (int)t["idProduto"] == 1)["qtdEstoque"]);
                // A wrong palavraChave is answered with NotFound, not with an empty list.
                Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Products/GetAllProductsInfo", Feed(3, 2, key: "x")).StatusCode);
            }
        }

        [Fact]
        public void PartnerChangeFeedSendsRowsChangedAfterTheDateAndRefusesNoDateOrAWrongKey()
        {
            using (Api api = new Api())
            {
                api.Sql("INSERT INTO produto (id, descricao, vuncom, idnRevenda, dataUltimaAlteracao) VALUES (1,'A',5,1,'2024-05-01 10:00:00'),(2,'B',6,1,NULL),(3,'C',7,1,NULL);" +
                    "INSERT INTO ProdutoClassificacao (id, idProduto, sequencia, vuncom, dataUltimaAlteracao) VALUES (20,2,1,8,'2024-05-01 10:00:00');" +
                    Price + "(3,1,NULL,'2024-01-01 00:00:00',11);" +
                    Stock + "(3,2,1,NULL,6,'2024-01-01 00:00:00'),(3,2,3,NULL,1,'2024-05-01 10:00:00'),(3,1,3,NULL,5,'2024-05-01 10:00:00'),(3,2,2,20,5,'2024-01-01 00:00:00')");

                // With the cutoff one minute before At, product 1 and variant 20 are sent as
                // changed rows. Product 3 is sent for its account 2 move at At; its account 1 move
                // of 5 stays out of its stock of 1.
                JArray reply = (JArray)api.Call("api/Products/GetModifyProductsInfo", Feed(3, 2, At.AddMinutes(-1)));

                // A variant carries its own stock, as a product does.
                Assert.Equal(new[] { "1/0:11/6", "2/20:8/5", "3/0:7/1" },
                    reply.Select(t => t["idProduto"] + "/" + t["idProdutoClassificacao"] + ":" + (decimal)t["precoVenda"] + "/" + (decimal)t["qtdEstoque"]).OrderBy(s => s));
                Assert.Empty(api.Call("api/Products/GetModifyProductsInfo", Feed(3, 2, At)));  // no five-minute margin here
                // Leaving the date at its default is refused like a wrong key.
                Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Products/GetModifyProductsInfo", Feed(3, 2)).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, api.Send("api/Products/GetModifyProductsInfo", Feed(3, 2, At, "x")).StatusCode);
            }
        }

        [Fact]
        public void CompressedRouteAnswersGzipOnlyWhenTheRequestAcceptsIt()
        {
            using (Api api = new Api())
            {
                api.Sql("INSERT INTO produto (id, descricao, vuncom, idnRevenda) VALUES (1,'A',5,1)");
                // Without an Accept-Encoding header, the body must come back uncompressed.
                HttpResponseMessage plain = Post(api, null);
                Assert.Empty(plain.Content.Headers.ContentEncoding);
                string json = Text(plain, false);
                Assert.Equal(1, (int)JArray.Parse(json)[0]["idProduto"]);

                // The same request accepting gzip must return the same JSON, compressed and
                // labelled with Content-Encoding gzip.
                HttpResponseMessage zipped = Post(api, "gzip");
                Assert.Equal(new[] { "gzip" }, zipped.Content.Headers.ContentEncoding);
                Assert.Equal("application/json", zipped.Content.Headers.ContentType.MediaType);
                // After decompression, the text must match the plain reply exactly.
                Assert.Equal(json, Text(zipped, true));
                // q=0 marks gzip as not acceptable, so the reply stays uncompressed.
                Assert.Empty(Post(api, "gzip;q=0").Content.Headers.ContentEncoding);
            }
        }
    }
}
