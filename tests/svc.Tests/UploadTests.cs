/*
 * Integration tests that run the web app in memory through WebApplicationFactory, post multipart
 * uploads to api/Default/Save and api/Default/Remove, and then read the blob back straight from
 * storage to check what the app did. The blob is located through the app's own AzureStorage
 * connection string, so the test and the app both touch the same blob. Every test overwrites or
 * deletes that one blob, so no test may rely on state that another test leaves behind.
 * ProductionClient builds a separate app that runs as Production against an account it cannot
 * reach, to show how failures are answered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace svc.Tests
{
    // Every test uses the one blob, filo/mytest1.zip, in the Azurite that the README starts.
    [Collection("mytest1.zip")]
    public class UploadTests : IClassFixture<WebApplicationFactory<Startup>>
    {
        /// <summary>
        /// Account values that cannot be reached, used by the tests that expect every storage call
        /// to fail.
        /// </summary>
        private const string Placeholders = "DefaultEndpointsProtocol=https;AccountName=YOUR_STORAGE_ACCOUNT_NAME;AccountKey=YOUR_STORAGE_ACCOUNT_KEY";
        private readonly WebApplicationFactory<Startup> _factory;
        private readonly CloudBlockBlob _blob;

        public UploadTests(WebApplicationFactory<Startup> factory)
        {
            _factory = factory;
            // Read from the app's configuration rather than set here, so the test always inspects
            // the storage the app writes to.
            _blob = CloudStorageAccount.Parse(factory.Services.GetRequiredService<IConfiguration>().GetConnectionString("AzureStorage"))
                .CreateCloudBlobClient().GetContainerReference("filo").GetBlockBlobReference("mytest1.zip");
        }

        private static byte[] Bytes(int length)
        {
            var bytes = new byte[length];
            // Seeding with the length makes the content repeatable, so two calls with the same
            // length give equal arrays.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Each array becomes its own part under the same field name, and all of them carry the
        /// file name of the blob the tests read back.
        /// </summary>
        private static MultipartFormDataContent Form(string name, params byte[][] files)
        {
            var form = new MultipartFormDataContent();
            foreach (var file in files)
                form.Add(new ByteArrayContent(file), name, "mytest1.zip");
            return form;
        }

        private async Task<byte[]> Stored()
        {
            using var stream = new MemoryStream();
            await _blob.DownloadToStreamAsync(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// The in-memory collection is added last, so its connection string overrides the
        /// configured one. _blob still points at the original account.
        /// </summary>
        private HttpClient ProductionClient(string connectionString) =>
            _factory.WithWebHostBuilder(builder => builder
                .UseEnvironment("Production")
                .ConfigureAppConfiguration(config => config.AddInMemoryCollection(
                    new Dictionary<string, string> { ["ConnectionStrings:AzureStorage"] = connectionString }))).CreateClient();

        [Fact]
        public async Task StartCopiesTheEj2FilesIntoWwwrootAndServesThem()
        {
            // As `dotnet run` in src starts it: Startup copies from and into its working directory.
            var src = _factory.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
            // The copies are removed first, so a pass proves that starting the host creates them
            // again.
            foreach (var copied in new[] { "wwwroot/js/ej2", "wwwroot/css/ej2" })
                if (Directory.Exists(Path.Combine(src, copied)))
                    Directory.Delete(Path.Combine(src, copied), true);
            var cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(src);
            try
            {
                // The real host builder runs with TestServer in place of Kestrel, so the start-up
                // copying runs exactly as in a normal launch.
                using var host = Program.CreateHostBuilder(new string[0]).ConfigureWebHost(web => web.UseTestServer()).Start();
                var client = host.GetTestClient();

                foreach (var path in new[] { "js/ej2/ej2.min.js", "css/ej2/bootstrap.css", "css/ej2/bootstrap4.css", "css/ej2/material.css", "css/ej2/highcontrast.css", "css/ej2/fabric.css" })
                    Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(path)).StatusCode);
            }
            finally
            {
                // The working directory is shared by the whole process, so it must be restored for
                // the tests that run afterwards.
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public async Task IndexServesTheUploaderWiredToSaveAndRemove()
        {
            var page = await _factory.CreateClient().GetStringAsync("/");

            Assert.Contains("name=\"UploadFiles\"", page);
            Assert.Contains("new ej.inputs.Uploader", page);
            Assert.Contains("saveUrl: '/api/Default/Save'", page);
            Assert.Contains("removeUrl: '/api/Default/Remove'", page);
        }

        [Fact]
        public async Task SaveStoresTheChunksInOrderAsBlocksOfAtMost6MB()
        {
            // The two parts total 7,000,000 bytes and are sent in one request.
            var first = Bytes(4000000);
            var second = Bytes(3000000);
            var response = await _factory.CreateClient().PostAsync("api/Default/Save", Form("chunkFile", first, second));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // A successful save answers with an empty body.
            Assert.Equal("", await response.Content.ReadAsStringAsync());
            Assert.Equal(first.Concat(second).ToArray(), await Stored());
            var blocks = await _blob.DownloadBlockListAsync();
            // The block sizes show the data is joined and then cut into 6 MiB blocks, not one
            // block per part: 6,291,456 bytes, then 7,000,000 − 6,291,456 = 708,544 bytes.
            Assert.Equal(new long[] { 6291456, 708544 }, blocks.Select(block => block.Length));
        }

        [Fact]
        public async Task SaveAddsEachLaterChunkRequestToTheBlob()
        {
            var client = _factory.CreateClient();
            var chunks = new[] { Bytes(7000000), Bytes(2000) };
            // The second request carries chunk-index 1, and the stored blob must then hold
            // 7,002,000 bytes in order.
            for (var index = 0; index < chunks.Length; index++)
            {
                var form = Form("chunkFile", chunks[index]);
                form.Add(new StringContent(index.ToString()), "chunk-index");
                await client.PostAsync("api/Default/Save", form);
            }

            Assert.Equal(chunks[0].Concat(chunks[1]).ToArray(), await Stored());
        }

        [Fact]
        public async Task SaveAnswers204WithTheFailureWhenTheAccountIsWrong()
        {
            var response = await ProductionClient(Placeholders).PostAsync("api/Default/Save", Form("chunkFile", Bytes(10)));

            // A failed save is reported as 204, with the failure carried in the reason phrase
            // instead of an error status.
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.NotEmpty(response.ReasonPhrase);
        }

        [Fact]
        public async Task SaveStoresTheUploadedFile()
        {
            var file = Bytes(1000);
            await _factory.CreateClient().PostAsync("api/Default/Save", Form("UploadFiles", file));

            Assert.Equal(file, await Stored());
        }

        [Fact]
        public async Task SaveOfAnEmptyUploadStoresAnEmptyBlob()
        {
            var client = _factory.CreateClient();
            await client.PostAsync("api/Default/Save", Form("UploadFiles", Bytes(1000)));
            // The empty upload replaces the earlier 1,000 bytes, leaving an empty blob that still
            // exists.
            await client.PostAsync("api/Default/Save", Form("UploadFiles", new byte[0]));

            Assert.Empty(await Stored());
        }

        [Fact]
        public async Task RemoveDeletesTheSavedBlob()
        {
            var client = _factory.CreateClient();
            await client.PostAsync("api/Default/Save", Form("UploadFiles", Bytes(1000)));
            var response = await client.PostAsync("api/Default/Remove", Form("UploadFiles", Bytes(1000)));

            Assert.Equal("Remove Action", await response.Content.ReadAsStringAsync());
            Assert.False(await _blob.ExistsAsync());
        }

        [Fact]
        public async Task RemoveAnswersTheFailureWhenTheBlobCannotBeDeleted()
        {
            var client = _factory.CreateClient();
            await client.PostAsync("api/Default/Save", Form("UploadFiles", Bytes(1000)));
            // While the lease is held, a delete that gives no lease ID is refused. The lease is
            // released before the asserts, so later tests can overwrite the blob.
            var lease = await _blob.AcquireLeaseAsync(TimeSpan.FromSeconds(15), null);
            var response = await client.PostAsync("api/Default/Remove", Form("UploadFiles", Bytes(1000)));
            await _blob.ReleaseLeaseAsync(AccessCondition.GenerateLeaseCondition(lease));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.True(await _blob.ExistsAsync());
        }

        [Fact]
        public async Task RemoveWithAWrongAccountShowsTheErrorPageOutsideDevelopment()
        {
            // Outside Development the generic error page is served, and the test recognises it by
            // its request ID.
            var response = await ProductionClient(Placeholders).PostAsync("api/Default/Remove", Form("UploadFiles", Bytes(10)));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Matches("Request ID:</strong> <code>[^<]+</code>", await response.Content.ReadAsStringAsync());
        }
    }
}
