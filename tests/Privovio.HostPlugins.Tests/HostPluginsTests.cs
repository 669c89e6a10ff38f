/*
 * Exercises the service's privovio/ HTTP routes through one HostPluginsFixture shared by the whole
 * class. Its Host sends the requests, and ExpDir is the folder whose files the tests read back.
 * Results are checked both in the HTTP response and in the files the service leaves in ExpDir.
 * Nothing here cleans ExpDir between tests, so files written by one test stay there for the
 * others.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Privovio.Model;
using Xunit;

namespace Privovio.Tests
{
    public class HostPluginsTests : IClassFixture<HostPluginsFixture>
    {
        private readonly HostPluginsFixture fx;

        public HostPluginsTests(HostPluginsFixture fixture)
        {
            fx = fixture;
        }

        [Fact]
        public void MediaSavesEachFileOfTheMultipartUploadIntoExpPath()
        {
            var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(new byte[] { 1, 2, 3 }), "f1", "zdjecie.jpg");
            content.Add(new ByteArrayContent(new byte[] { 65, 66 }), "f2", "opis.txt");

            // The .Result calls block until the request finishes, so the file checks that follow
            // see the finished write.
            var response = fx.Host.Http.PostAsync("privovio/media", content).Result;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The body lists the saved file names in upload order, joined with ';' and with no
            // trailing separator.
            Assert.Equal("zdjecie.jpg;opis.txt", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(fx.ExpDir, "zdjecie.jpg")));
            // Bytes 65 and 66 read back as "AB", which shows the uploaded content is stored byte
            // for byte.
            Assert.Equal("AB", File.ReadAllText(Path.Combine(fx.ExpDir, "opis.txt")));
        }

        [Fact]
        public void DirectionsAreTheLinesOfTheFileNamedInSettings()
        {
            // The endpoint answers with a JSON array of strings, and the comparison checks both
            // the entries and their order.
            var directions = JsonConvert.DeserializeObject<List<string>>(fx.Host.GetString("privovio/directions"));

            Assert.Equal(new[] { "Kierunek A", "Kierunek B" }, directions);
        }

        [Fact]
        public void OrderIsWrittenIntoExpPathAndASecondOrderIsAccepted()
        {
            var order = new SdfOrder
            {
                NrZlecenia = "ZP/7/2026",
                Kierunek = "Kierunek A",
                Pozycje = new List<SdfOrderItem> { new SdfOrderItem { Ilosc = 10, Etykieta = "E1" }, new SdfOrderItem { Ilosc = 5, Etykieta = "E2", CzyToKoncowka = 1 } },
            };

            // The same order is posted twice to show that a repeated order number is still
            // accepted and gets its own file.
            var first = fx.Host.Post("privovio/order", JsonConvert.SerializeObject(order));
            var second = fx.Host.Post("privovio/order", JsonConvert.SerializeObject(order));

            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            Assert.Equal(HttpStatusCode.OK, second.StatusCode);
            string name = first.Content.ReadAsStringAsync().Result;
            // The name begins with the order number with '/' turned into '_', followed by one more
            // '_': "ZP/7/2026" gives "ZP_7_2026_".
            Assert.StartsWith("ZP_7_2026_", name);
            Assert.NotEqual(name, second.Content.ReadAsStringAsync().Result);
            // The response body is a file name inside ExpDir, and that file holds the order as
            // JSON with its items in their original order.
            var written = JsonConvert.DeserializeObject<SdfOrder>(File.ReadAllText(Path.Combine(fx.ExpDir, name)));
            Assert.Equal("ZP/7/2026", written.NrZlecenia);
            Assert.Equal(new[] { "E1", "E2" }, written.Pozycje.ConvertAll(p => p.Etykieta));
        }

        [Fact]
        public void PlantAppsAcceptAnswersFromEntryAndTambor()
        {
            // Of the values in the route, only Z123 and T9 show up in the expected message.
            var answer = JsonConvert.DeserializeObject<PlantAppsResponse>(fx.Host.GetString("privovio/plantappsaccept/17;Kolektor1/Z123;T9"));

            Assert.False(answer.IsError);
            Assert.Equal("Przyjęto zgłoszenie Z123, tambor T9.", answer.Message);
        }

        [Fact]
        public void ControllersRefuseNonMultipartMediaAndOrderWithIsError()
        {
            // A JSON body and an empty body are both non-multipart, so each must get 406 and the
            // same message.
            foreach (var body in new[] { "{}", "" })
            {
                var media = fx.Host.Post("privovio/media", body);
                Assert.Equal(HttpStatusCode.NotAcceptable, media.StatusCode);
                Assert.Equal("Media: nieobsługiwany typ.", media.Content.ReadAsStringAsync().Result);
            }

            // An order flagged IsError is refused with 406 even though it carries a number.
            var order = fx.Host.Post("privovio/order", JsonConvert.SerializeObject(new SdfOrder { NrZlecenia = "ZP/8", IsError = true }));
            Assert.Equal(HttpStatusCode.NotAcceptable, order.StatusCode);
            Assert.Equal("Brak zlecenia lub status zlecenia z błędem.", order.Content.ReadAsStringAsync().Result);
        }
    }
}
