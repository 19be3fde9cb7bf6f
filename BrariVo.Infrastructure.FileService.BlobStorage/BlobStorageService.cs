using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage;
using BrariVo.Infrastructure.FileService.Models;

namespace BrariVo.Infrastructure.FileService.BlobStorage
{
    public class BlobStorageService : BaseFileService<CloudBlockBlob, CloudBlobDirectory>
    {
        private readonly CloudStorageAccount storageAccount;
        private readonly CloudBlobClient blobClient;
        private const long defaultPreSignedURLSeconds = 3600;

        /// <summary>
        /// Init azure blog storage with connection string.
        /// </summary>
        /// <param name="connectionString">
        /// Connection format should be "DefaultEndpointsProtocol=http[s];AccountName=myAccountName;AccountKey=myAccountKey"
        /// </param>
        public BlobStorageService(string connectionString)
        {
            this.storageAccount = CloudStorageAccount.Parse(connectionString);
            this.blobClient = this.storageAccount.CreateCloudBlobClient();
        }

        private async Task<CloudBlobContainer> GetBlobsContainerAsync(string blobContainerName)
        {
            CloudBlobContainer container = this.blobClient.GetContainerReference(blobContainerName);
            await container.CreateIfNotExistsAsync().ConfigureAwait(false);

            return container;
        }

        /// <summary>
        /// Create a directory within the input creating parent directories on demand
        /// If container don't exists also it will be created on the fly
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <returns></returns>
        public override async Task<CloudBlobDirectory> CreateDirectoryAsync(string directoryPath)
        {
            string blobContainerName = ExtractRootDirectoryName(directoryPath);
            CloudBlobContainer container = await this.GetBlobsContainerAsync(blobContainerName).ConfigureAwait(false);
            string localPath = RemoveRootDirectoryNameFromPath(directoryPath);
            if (!string.IsNullOrEmpty(localPath))
            {
                //CloudBlob directories doesn't exist so we need to
                // put a blog with the directory name and / added at the end

                //Ensure ends with / to avoid overwriting similar directory names
                if (!localPath.EndsWith(this.pathSeparator.ToString()))
                {
                    localPath = localPath + this.pathSeparator;
                }

                var foderBlockBlob = container.GetBlockBlobReference(localPath);
                using (System.IO.Stream stream = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(string.Empty)))
                {
                    await foderBlockBlob.UploadFromStreamAsync(stream);
                }
            }

            return container.GetDirectoryReference(localPath); // Return anyway, in case the folder contains subresources, which is valid
        }

        public override async Task<bool> DeleteFileAsync(string filePath)
        {
            string fileContainerName = ExtractRootDirectoryName(filePath);
            CloudBlobContainer container = this.blobClient.GetContainerReference(fileContainerName);
            bool exists = await container.ExistsAsync().ConfigureAwait(false);
            //NOTE: Only if the container exists I will check 
            // if the specified path exists and delete it
            string localPath = RemoveRootDirectoryNameFromPath(filePath);
            if (exists && !string.IsNullOrEmpty(localPath))
            {
                CloudBlockBlob blockBlob = container.GetBlockBlobReference(localPath);
                exists = await blockBlob.ExistsAsync();
                if (exists)
                {
                    await blockBlob.DeleteAsync();
                }
            }

            return exists;
        }

        public override async Task<bool> DeleteDirectoryAsync(string path)
        {
            string blobContainerName = ExtractRootDirectoryName(path);
            CloudBlobContainer container = this.blobClient.GetContainerReference(blobContainerName);
            bool exists = await container.ExistsAsync().ConfigureAwait(false);
            string localPath = RemoveRootDirectoryNameFromPath(path);
            if (exists && !string.IsNullOrEmpty(localPath))
            {
                //Below the container only the blobs under the directory (its marker blob included) go
                if (!localPath.EndsWith(this.pathSeparator.ToString()))
                {
                    localPath = localPath + this.pathSeparator;
                }

                exists = false;
                BlobContinuationToken continuationToken = null;
                do
                {
                    BlobResultSegment resultSegment = await container.ListBlobsSegmentedAsync(localPath, true, BlobListingDetails.None, null, continuationToken, null, null).ConfigureAwait(false);
                    foreach (CloudBlockBlob blob in resultSegment.Results.OfType<CloudBlockBlob>())
                    {
                        await blob.DeleteIfExistsAsync().ConfigureAwait(false);
                        exists = true;
                    }

                    continuationToken = resultSegment.ContinuationToken;
                }
                while (continuationToken != null);
            }
            else if (exists)
            {
                await container.DeleteAsync().ConfigureAwait(false);
            }

            return exists;
        }

        public override async Task<CloudBlockBlob> DownloadFileAsync(string path, string fileName)
        {
            //NOTE: return null if the specified file doesn't exist into file system (file not found)
            string containerName = ExtractRootDirectoryName(path);
            CloudBlockBlob file;
            if (!string.IsNullOrEmpty(path))
            {
                //Ensure path ends with / to avoid getting a wrong file name from the path
                if (!path.EndsWith(this.pathSeparator.ToString()))
                {
                    path = path + this.pathSeparator;
                }

                file = await this.DownloadFileAsync(path + fileName);
            }
            else
            {
                throw new InvalidDataException("Invalid directory path '" + path + "'. First section of path should be the blob container name");
            }

            return file;
        }

        public override async Task<List<CloudBlockBlob>> FilesListAsync(string directoryPath)
        {
            //NOTE: Returns an empty list when directoryPath holds no path below the container
            //Retrieves the container reference
            string blobContainerName = ExtractRootDirectoryName(directoryPath);
            CloudBlobContainer container = await GetBlobsContainerAsync(blobContainerName).ConfigureAwait(false);
            string localPath = RemoveRootDirectoryNameFromPath(directoryPath);
            List<CloudBlockBlob> results = new List<CloudBlockBlob>();
            if (!string.IsNullOrEmpty(localPath))
            {
                //Ensure last char of path as / to avoid getting similar directories for the same term
                //  For example we are looking for "BaseDirectory/Directory1/Directory1" but when using contains search
                //  will return both Directory1 and Directory1Test1
                if (!localPath.EndsWith(this.pathSeparator.ToString()))
                {
                    localPath = localPath + this.pathSeparator;
                }

                //Retrieves the directory reference
                CloudBlobDirectory directory = container.GetDirectoryReference(localPath);
                BlobContinuationToken continuationToken = null;
                BlobResultSegment resultSegment = null;
                do
                {
                    resultSegment = await directory.ListBlobsSegmentedAsync(continuationToken);
                    results.AddRange(resultSegment.Results.Where(b => b.GetType() == typeof(CloudBlockBlob)).Select(b => b as CloudBlockBlob));

                    // Get the continuation token.
                    continuationToken = resultSegment.ContinuationToken;
                }
                while (continuationToken != null);
            }

            return results;
        }

        public override async Task<bool> FileExistsAsync(string filePath)
        {
            string containerName = this.ExtractRootDirectoryName(filePath);
            CloudBlobContainer container = this.blobClient.GetContainerReference(containerName);
            bool exists = await container.ExistsAsync().ConfigureAwait(false);
            string localPath = RemoveRootDirectoryNameFromPath(filePath);
            if (exists && !string.IsNullOrEmpty(localPath))
            {
                CloudBlockBlob file = container.GetBlockBlobReference(localPath);
                exists = await file.ExistsAsync();
            }

            return exists;
        }

        public override async Task<bool> DirectoryExistsAsync(string directoryPath)
        {
            string containerName = this.ExtractRootDirectoryName(directoryPath);
            CloudBlobContainer container = this.blobClient.GetContainerReference(containerName);
            bool exists = await container.ExistsAsync().ConfigureAwait(false);
            var localPath = RemoveRootDirectoryNameFromPath(directoryPath);
            if (exists && !string.IsNullOrEmpty(localPath))
            {
                //Blob containers doesn't really have directories so when creating a folder
                //you really create a file called "directory/", the blob storage keeps track
                //of the name and keeps it archived as a directory with a file called ''. In
                //a pretty dumb way but the support does it like that. That's why ends with
                //this.pathSeparator to add the / at the end at the container name

                //Ensure last char of path is a separator
                if (!localPath.EndsWith(this.pathSeparator.ToString()))
                {
                    localPath = localPath + this.pathSeparator;
                }

                CloudBlockBlob file = container.GetBlockBlobReference(localPath);
                exists = await file.ExistsAsync();
            }

            return exists;
        }

        public override async Task UploadFileAsync(string directoryPath, string fileName, Stream content)
        {
            string blobContainerName = this.ExtractRootDirectoryName(directoryPath);
            CloudBlobContainer container = await GetBlobsContainerAsync(blobContainerName).ConfigureAwait(false);

            //Get the directory (path) without the root name re-appending with separator
            string localPath = RemoveRootDirectoryNameFromPath(directoryPath);

            //Add find path separator if not exists
            if (!localPath.EndsWith(this.pathSeparator.ToString()) && !string.IsNullOrEmpty(localPath))
            {
                localPath = localPath + this.pathSeparator;
            }

            CloudBlockBlob file = container.GetBlockBlobReference(localPath + fileName);
            using (content)
            {
                await file.UploadFromStreamAsync(content);
            }
        }

        public override async Task<Stream> DownloadFileAsStreamAsync(string path, string fileName)
        {
            Stream result = null;

            //NOTE: return null if the specified file doesn't exist into file system (file not found)
            CloudBlockBlob file = await this.DownloadFileAsync(path, fileName).ConfigureAwait(false);
            if (file != null)
            {
                result = new MemoryStream();
                await file.DownloadToStreamAsync(result).ConfigureAwait(false);
                result.Seek(0, SeekOrigin.Begin);
            }

            return result;
        }

        public override async Task<Stream> DownloadFileAsStreamAsync(string fileNamePath)
        {
            string blobContainerName = ExtractRootDirectoryName(fileNamePath);
            CloudBlobContainer container = await GetBlobsContainerAsync(blobContainerName).ConfigureAwait(false);
            var file = container.GetBlockBlobReference(RemoveRootDirectoryNameFromPath(fileNamePath));
            Stream result = null;
            if (await file.ExistsAsync().ConfigureAwait(false))
            {
                result = new MemoryStream();
                await file.DownloadToStreamAsync(result).ConfigureAwait(false);
                result.Seek(0, SeekOrigin.Begin);
            }

            return result;
        }

        public override async Task<CloudBlockBlob> CopyAsync(string from, string to)
        {
            //NOTE: Copy file by creating a new one and copying content
            using (Stream content = await this.DownloadFileAsStreamAsync(from))
            {
                if (content != null)
                {
                    string directoryPath = ExtractRootDirectoryName(to);
                    string fileName = RemoveRootDirectoryNameFromPath(to);
                    await this.UploadFileAsync(directoryPath, fileName, content);
                }
            }

            return await this.DownloadFileAsync(to);
        }

        public override async Task MoveAsync(string from, string to)
        {
            await this.CopyAsync(from, to);
            await this.DeleteFileAsync(from);
        }

        public override async Task<IList<CloudBlockBlob>> SearchAsync(string directoryPath, string termToSearch)
        {
            //NOTE: Only the files of this one directory, its sub-directories are not searched
            List<CloudBlockBlob> files = await this.FilesListAsync(directoryPath).ConfigureAwait(false);
            return files.Where(f => ExtractFileName(f.Name).Contains(termToSearch)).ToList();
        }

        public override async Task<CloudBlockBlob> DownloadFileAsync(string fullFilePath)
        {
            string blobContainerName = ExtractRootDirectoryName(fullFilePath);
            CloudBlobContainer container = await GetBlobsContainerAsync(blobContainerName).ConfigureAwait(false);
            CloudBlockBlob blockBlob = container.GetBlockBlobReference(RemoveRootDirectoryNameFromPath(fullFilePath));
            if (!await blockBlob.ExistsAsync())
            {
                blockBlob = null;
            }

            return blockBlob;
        }

        public override string GetPreSignedURL(string container, string fileName)
        {
            return GetPreSignedURL(container, fileName, defaultPreSignedURLSeconds);
        }

        public override string GetPreSignedURL(string container, string fileName, long seconds)
        {
            //NOTE: container is a directory path whose root segment is the blob container
            string localPath = RemoveRootDirectoryNameFromPath(container);
            if (!localPath.EndsWith(this.pathSeparator.ToString()) && !string.IsNullOrEmpty(localPath))
            {
                localPath = localPath + this.pathSeparator;
            }

            CloudBlockBlob file = this.blobClient.GetContainerReference(ExtractRootDirectoryName(container)).GetBlockBlobReference(localPath + fileName);
            string signature = file.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = SharedAccessBlobPermissions.Read,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddSeconds(seconds),
            });
            return file.Uri.AbsoluteUri + signature;
        }

        public override Task UploadFileAsync(string fullFilePath, Stream content)
        {
            string directoryPath = ExtractRootDirectoryName(fullFilePath);
            string fileName = RemoveRootDirectoryNameFromPath(fullFilePath);
            return UploadFileAsync(directoryPath, fileName, content);
        }
    }
}
