/*
 * Receives uploaded file data, stores it as a block blob in the Azure Storage container "filo",
 * and deletes that blob on request. Save reads every posted file into memory and joins the bytes
 * into one array. GetFileBlocks cuts that array into numbered blocks, which are uploaded with
 * PutBlock and then committed with PutBlockList. When the form field "chunk-index" is above zero,
 * the blob's committed block IDs are downloaded first, so the new blocks are numbered after them
 * and the committed list keeps the earlier data. Both actions build their own storage client from
 * the "AzureStorage" connection string on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.RetryPolicies;
using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;


namespace svc.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DefaultController : ControllerBase
    {
        private IWebHostEnvironment _hostingEnv;
        private IConfiguration _configuration;

        /// <summary>
        /// Both dependencies come from the host's dependency injection; _configuration supplies the
        /// storage connection string.
        /// </summary>
        public DefaultController(IWebHostEnvironment hostEnvironment, IConfiguration configuration)
        {
            _hostingEnv = hostEnvironment;
            _configuration = configuration;
        }
        /// <summary>
        /// Being static, one value is generated when the type is first used and is shared by every
        /// request and controller instance.
        /// </summary>
        private static string newfileName = Guid.NewGuid().ToString();

        [HttpPost]
        [Route("Save")]
        public async Task Save(IList<IFormFile> chunkFile, IList<IFormFile> UploadFiles)
        {
            long size = 0;
            try
            {
                string blobName = "mytest1.zip";

                List<byte[]> fileBytes = new List<byte[]>();

                // Files from chunkFile come before those from UploadFiles, and that order fixes
                // the byte order of the stored data.
                foreach (var file in chunkFile.Concat(UploadFiles))
                {
                    size += file.Length;

                    MemoryStream ms = new MemoryStream();
                    file.OpenReadStream().CopyTo(ms);
                    fileBytes.Add(ms.ToArray());
                }


                // The lazy Concat chain is materialised only by ToArray, giving one buffer that
                // holds every posted byte in order.
                IEnumerable<byte> result = Enumerable.Empty<byte>();
                foreach (byte[] bytes in fileBytes)
                    result = result.Concat(bytes);
                byte[] newArray = result.ToArray();

                CloudStorageAccount cloudStorageAccount = CloudStorageAccount.Parse(_configuration.GetConnectionString("AzureStorage"));
                CloudBlobClient cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();
                CloudBlobContainer container = cloudBlobClient.GetContainerReference("filo");
                // The container has to exist before blocks can be put into it.
                await container.CreateIfNotExistsAsync();
                CloudBlockBlob newBlob = container.GetBlockBlobReference(blobName);
                newBlob.StreamWriteSizeInBytes = MaxBlockSize;
                newBlob.StreamMinimumReadSizeInBytes = MaxBlockSize;

                BlobRequestOptions options = new BlobRequestOptions();
                // Every block upload, block list download and commit below uses a three-hour
                // server timeout and up to 20 exponential retries starting from a zero backoff.
                options.ServerTimeout = TimeSpan.FromMinutes(60 * 3);
                options.RetryPolicy = new ExponentialRetry(TimeSpan.Zero, 20);

                HashSet<string> blocklist = new HashSet<string>();
                // A missing or non-numeric field parses to 0, so the request starts a fresh block
                // list and the commit below replaces whatever the blob held. With four blocks
                // already committed and index 2, the new blocks are numbered from 4.
                int.TryParse(Request.Form["chunk-index"], out int chunkIndex);
                if (chunkIndex > 0)
                    blocklist.UnionWith((await newBlob.DownloadBlockListAsync(BlockListingFilter.Committed, null, options, null)).Select(item => item.Name));

                // blocklist.Count is the first free block number, and each uploaded ID is added so
                // the final commit lists the old and new blocks together.
                foreach (FileBlock block in GetFileBlocks(newArray, blocklist.Count))
                {
                    await newBlob.PutBlockAsync(block.Id, new MemoryStream(block.Content, true), null, null, options, null);
                    blocklist.Add(block.Id);
                }

                // Only blocks named in this list become part of the blob; blocks that were
                // uploaded but not listed stay uncommitted.
                await newBlob.PutBlockListAsync(blocklist, null, options, null);
                Console.WriteLine("Done");
            }
            catch (Exception e)
            {
                // The exception message replaces the generic reason phrase, so the client sees the
                // storage or I/O error text.
                Response.StatusCode = 204;
                Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = "File failed to upload";
                Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = e.Message;
            }


        }


        /// <summary>
        /// One block to upload: its Base64 ID and its own copy of a slice of the joined bytes.
        /// </summary>
        internal class FileBlock
        {
            public string Id { get; set; }
            public byte[] Content { get; set; }
        }

        /// <summary>
        /// Largest block size, in bytes, produced by GetFileBlocks; the blob's stream read and
        /// write sizes also use it.
        /// </summary>
        private const int MaxBlockSize = 6291456;
        /// <summary>
        /// Walks the array in MaxBlockSize steps and copies each slice into a FileBlock whose ID is
        /// the Base64 text of the 4-byte running number, so every ID has the same length. For
        /// example, 14,000,000 bytes starting from count 0 give blocks 0 and 1 of 6,291,456 bytes
        /// and block 2 of 1,417,088 bytes. An empty array gives no blocks.
        /// </summary>
        private static IEnumerable<FileBlock> GetFileBlocks(byte[] fileContent, int fileBlockCount)
        {
            var blocks = new HashSet<FileBlock>();
            if (fileContent.Length == 0)
                return new HashSet<FileBlock>();

            var offset = 0;
            var blockSize = MaxBlockSize;
            // The loop ends once the last, shorter block has been cut, or when the offset reaches
            // the end, which covers lengths that are an exact multiple of MaxBlockSize.
            while (blockSize == MaxBlockSize && offset < fileContent.Length)
            {
                if (offset + blockSize > fileContent.Length)
                    blockSize = fileContent.Length - offset;

                var content = new byte[blockSize];
                Array.Copy(
                    fileContent, offset,
                    content, 0, blockSize);

                blocks.Add(new FileBlock
                {
                    Content = content,
                    Id = Convert.ToBase64String(BitConverter.GetBytes(fileBlockCount))
                });

                offset += blockSize;
                fileBlockCount++;
            }
            return blocks;
        }





        [HttpPost]
        [Route("Remove")]
        public async Task<IActionResult> Remove(IList<IFormFile> UploadFiles)
        {
            CloudStorageAccount cloudStorageAccount = CloudStorageAccount.Parse(_configuration.GetConnectionString("AzureStorage"));
            CloudBlobClient cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();
            CloudBlobContainer container = cloudBlobClient.GetContainerReference("filo");

            await container.CreateIfNotExistsAsync();

            try
            {
                foreach (var file in UploadFiles)
                {
                    var fileName = ContentDispositionHeaderValue.Parse(file.ContentDisposition).FileName.Trim('"');
                    // Each posted file leads to a delete of the same blob name Save writes.
                    // DeleteIfExistsAsync returns without error when the blob is already gone, so
                    // later iterations do nothing.
                    CloudBlockBlob newBlob = container.GetBlockBlobReference("mytest1.zip");
                    await newBlob.DeleteIfExistsAsync();
                }
            }
            catch (System.Exception e)
            {
                // Clears anything already written before setting the 500 status and putting the
                // exception message in the reason phrase.
                Response.Clear();
                Response.StatusCode = 500;
                Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = "File failed to remove";
                Response.HttpContext.Features.Get<IHttpResponseFeature>().ReasonPhrase = e.Message;

            }
            // The same text is returned whether or not the delete succeeded; a failure shows only
            // in the status code and reason phrase.
            return Content("Remove Action");

        }
    }

}
