/*
 * Checks the shared helpers: Crypt round trips, loading StringResources from a language file, how
 * the JsonConvert2 variants treat null and bad input, and HttpController against an in-process
 * HttpListener. The HTTP test echoes each request back, so every assertion shows exactly what
 * HttpController put on the wire.
 */
using ObdeNix.Common.Base;
using ObdeNix.Common.Controllers;
using ObdeNix.Common.Internationalization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Common.Tests
{
    public class CommonTests
    {
        [Fact]
        public void CryptRoundTripNeedsTheSameKey()
        {
            string secret = Crypt.Encrypt("1,0,2,0,0,0,0", "key-A");
            Assert.NotEqual("1,0,2,0,0,0,0", secret);
            Assert.Equal("1,0,2,0,0,0,0", Crypt.Decrypt(secret, "key-A"));
            // Decrypting with the wrong key must not return the plain text, and it is expected to
            // return some string rather than throw.
            Assert.NotEqual("1,0,2,0,0,0,0", Crypt.Decrypt(secret, "key-B"));
        }

        [Fact]
        public void StringResourcesLoadsFileAndFallsBackToKey()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestLang");
            Directory.CreateDirectory(dir);
            // The file holds a "//" comment line, a {0} placeholder, a value that runs on to a
            // line with no "=", and an escaped equals sign (the C# text "a\\=b" writes a\=b).
            File.WriteAllText(Path.Combine(dir, "resources.en.txt"),
                "// comment\nGREETING=Hello {0}\nMULTI=first\nsecond\nEQ=a\\=b\n", Encoding.UTF8);

            StringResources.SetLanguage(LANGUAGE_ENUM.ENGLISH, "TestLang");

            Assert.Equal("Hello Ann", StringResources.Find("GREETING", "Ann"));
            // The line "second" has no key, so it is expected to join the MULTI value after a
            // newline.
            Assert.Equal("first\nsecond", StringResources.Find("MULTI"));
            Assert.Equal("a=b", StringResources.Find("EQ"));
            // A key missing from the file comes back as the key itself.
            Assert.Equal("MISSING_KEY", StringResources.Find("MISSING_KEY"));
        }

        [Fact]
        public void JsonConvert2VariantsHandleBadInputAsDocumented()
        {
            // For null, SerializeObject gives an empty string while SerializeObject3 gives the
            // JSON literal "null".
            Assert.Equal(string.Empty, JsonConvert2.SerializeObject(null));
            Assert.Equal("null", JsonConvert2.SerializeObject3(null));
            Assert.Equal(5, JsonConvert2.DeserializeObject<Dictionary<string, int>>("{\"a\":5}")["a"]);
            Assert.Null(JsonConvert2.DeserializeObject<Dictionary<string, int>>("  "));
            // On malformed JSON, DeserializeObject2 is expected to return the type's default (0
            // for int), while DeserializeObject throws.
            Assert.Equal(0, JsonConvert2.DeserializeObject2<int>("{bad"));
            Assert.ThrowsAny<Exception>(() => JsonConvert2.DeserializeObject<int>("{bad"));
        }

        [Fact]
        public void HttpControllerSendsGetAndPostToListener()
        {
            int port = ActivationTests.FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The listener answers exactly three requests, one for each call below. Each answer is
            // "method path-and-query Authorization body", and /fail gets status 500.
            Task.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    string answer = ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + ctx.Request.Headers["Authorization"] + " " + body;
                    ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/fail" ? 500 : 200;
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
            string url = "http://127.0.0.1:" + port;

            FQResult get = HttpController.SendGetRequest(url + "/get", new Dictionary<string, string> { { "a", "1" }, { "b", "2" } }, "tok");
            Assert.Equal(RESULT_ENUM.RS_OK, get.Result);
            // The dictionary becomes the query "?a=1&b=2" and "tok" is sent as "Bearer tok". The
            // GET has no body, so the answer ends with a space.
            Assert.Equal("GET /get?a=1&b=2 Bearer tok ", get.Data);

            FQResult post = HttpController.SendPostRequest(url + "/post", new { Key = "K" });
            Assert.Equal(RESULT_ENUM.RS_OK, post.Result);
            // No token was given, so the Authorization header is empty and two spaces stand
            // between the path and the JSON body.
            Assert.Equal("POST /post  {\"Key\":\"K\"}", post.Data);

            FQResult fail = HttpController.SendPostRequestWithContentType(url + "/fail", HTTP_CONTENT_TYPE.FORM_URLENCODED, HTTP_CONTENT_ENCODING.UTF8, new { A = "x" });
            // A 500 reply maps to RS_EXCEPTION, yet Data still begins with the echoed form-encoded
            // body "A=x".
            Assert.Equal(RESULT_ENUM.RS_EXCEPTION, fail.Result);
            Assert.StartsWith("POST /fail  A=x", fail.Data.ToString());
            listener.Stop();
        }
    }
}
