using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace svc.Tests
{
    // Every test uses the one blob, filo/mytest1.zip, in the Azurite that the README starts.
    [Collection("mytest1.zip")]
    public class UploadTests : IClassFixture<WebApplicationFactory<Startup>>
    {
        private const string Placeholders = "DefaultEndpointsProtocol=https;AccountName=YOUR_STORAGE_ACCOUNT_NAME;AccountKey=YOUR_STORAGE_ACCOUNT_KEY";
        private readonly WebApplicationFactory<Startup> _factory;
        private readonly CloudBlockBlob _blob;

        public UploadTests(WebApplicationFactory<Startup> factory)
        {
            _factory = factory;
            _blob = CloudStorageAccount.Parse(factory.Services.GetRequiredService<IConfiguration>().GetConnectionString("AzureStorage"))
                .CreateCloudBlobClient().GetContainerReference("filo").GetBlockBlobReference("mytest1.zip");
        }

        private static byte[] Bytes(int length)
        {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            return bytes;
        }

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

        private HttpClient Client(string connectionString, string environment) =>
            _factory.WithWebHostBuilder(builder => builder
                .UseEnvironment(environment)
                .ConfigureAppConfiguration(config => config.AddInMemoryCollection(
                    new Dictionary<string, string> { ["ConnectionStrings:AzureStorage"] = connectionString }))).CreateClient();

        [Fact]
        public async Task SaveStoresTheChunksInOrderAsBlocksOfAtMost6MB()
        {
            var first = Bytes(4000000);
            var second = Bytes(3000000);
            var response = await _factory.CreateClient().PostAsync("api/Default/Save", Form("chunkFile", first, second));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("", await response.Content.ReadAsStringAsync());
            Assert.Equal(first.Concat(second).ToArray(), await Stored());
            var blocks = await _blob.DownloadBlockListAsync();
            Assert.Equal(new long[] { 6291456, 708544 }, blocks.Select(block => block.Length));
        }

        [Fact]
        public async Task SaveAnswers204WithTheFailureWhenTheAccountIsWrong()
        {
            var response = await Client(Placeholders, "Development").PostAsync("api/Default/Save", Form("chunkFile", Bytes(10)));

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.NotEmpty(response.ReasonPhrase);
        }
    }
}
