/*
 * Exercises BlobStorageService against the storage named by the test connection string, with each
 * test working in a fresh container made up in SetUp. Paths are written as
 * "/container/prefix/name", either as a directory plus a file name or as one full path. The tests
 * assert that the first segment picks the container and the rest becomes the blob name, which is
 * what the returned items report as Name. Upload and Read turn strings into streams and back, so
 * contents can be compared as text.
 */
using BrariVo.Infrastructure.FileService.BlobStorage;
using NUnit.Framework;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BrariVo.Tests
{
    [TestFixture]
    public class BlobStorageServiceTests
    {
        private BlobStorageService service;
        /// <summary>
        /// NewName builds this from lowercase hex, so the container name is already lowercase; the
        /// case test further down relies on that.
        /// </summary>
        private string container;

        [SetUp]
        public void SetUp()
        {
            service = TestEnvironment.NewBlobService();
            container = TestEnvironment.NewName("blobs-");
        }

        private Task Upload(string directory, string fileName, string content = "data")
        {
            // The content is UTF-8 encoded into a MemoryStream positioned at 0, so the whole
            // string is uploaded.
            return service.UploadFileAsync(directory, fileName, new MemoryStream(Encoding.UTF8.GetBytes(content)));
        }

        private static string Read(Stream stream)
        {
            // Disposing the reader also closes the downloaded stream, so each stream can be read
            // only once.
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Test]
        public async Task UploadedFilesDownloadAsBlobAndStreamInBothPathForms()
        {
            await Upload($"/{container}/Sub", "a.txt", "first");
            // This is the single-path overload; the file name is the last segment of the path.
            await service.UploadFileAsync($"/{container}/Sub/b.txt", new MemoryStream(Encoding.UTF8.GetBytes("second")));

            // Name is the blob name inside the container: the "/container/" part is stripped and
            // "Sub/a.txt" remains.
            Assert.AreEqual("Sub/a.txt", (await service.DownloadFileAsync($"/{container}/Sub", "a.txt")).Name);
            Assert.AreEqual("Sub/b.txt", (await service.DownloadFileAsync($"/{container}/Sub/b.txt")).Name);
            Assert.AreEqual("second", Read(await service.DownloadFileAsStreamAsync($"/{container}/Sub", "b.txt")));
            Assert.AreEqual("first", Read(await service.DownloadFileAsStreamAsync($"/{container}/Sub/a.txt")));

            // A missing blob yields null rather than an exception, in both download methods and
            // both path forms.
            Assert.IsNull(await service.DownloadFileAsync($"/{container}/Sub", "missing.txt"));
            Assert.IsNull(await service.DownloadFileAsync($"/{container}/Sub/missing.txt"));
            Assert.IsNull(await service.DownloadFileAsStreamAsync($"/{container}/Sub", "missing.txt"));
            Assert.IsNull(await service.DownloadFileAsStreamAsync($"/{container}/Sub/missing.txt"));
        }

        [Test]
        public void DownloadWithoutDirectoryIsRefused()
        {
            // An empty directory is rejected with InvalidDataException; ThrowsAsync awaits the
            // task to see it.
            Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadFileAsync("", "a.txt"));
        }

        [Test]
        public async Task DirectoriesAreCreatedWithTheirContainerAndListTheirOwnFiles()
        {
            Assert.IsFalse(await service.DirectoryExistsAsync($"/{container}/Dir"));
            await service.CreateDirectoryAsync($"/{container}/Dir");
            Assert.IsTrue(await service.DirectoryExistsAsync($"/{container}/Dir"));
            // Creating a directory also creates its container, so the bare container path counts
            // as existing afterwards.
            Assert.IsTrue(await service.DirectoryExistsAsync($"/{container}"));
            Assert.IsFalse(await service.DirectoryExistsAsync($"/{container}/Other"));

            await Upload($"/{container}/Dir", "a.txt");
            await Upload($"/{container}/Dir", "b.txt");
            // "Dir/Inner" and "DirTwo" are there to show that listing "Dir" is neither recursive
            // nor a bare prefix match on "Dir".
            await Upload($"/{container}/Dir/Inner", "c.txt");
            await Upload($"/{container}/DirTwo", "d.txt");

            // The directory's own marker blob ("Dir/") is listed beside its files.
            var names = (await service.FilesListAsync($"/{container}/Dir")).Select(f => f.Name).Where(n => !n.EndsWith("/"));
            // Only the direct files remain: "Dir/Inner/c.txt" and "DirTwo/d.txt" are left out.
            CollectionAssert.AreEquivalent(new[] { "Dir/a.txt", "Dir/b.txt" }, names);
            // Nothing lies directly at the container root, so listing the container alone gives an
            // empty set.
            CollectionAssert.IsEmpty(await service.FilesListAsync($"/{container}"));
        }

        [Test]
        public async Task DeletingADirectoryKeepsItsSiblingsAndTheContainerGoesWhenNamedAlone()
        {
            await service.CreateDirectoryAsync($"/{container}/a");
            await Upload($"/{container}/a", "one.txt");
            await Upload($"/{container}/a/inner", "two.txt");
            // "ab" starts with "a", so deleting "a" must match "a/" and not the bare prefix "a".
            await Upload($"/{container}/ab", "three.txt");
            await Upload($"/{container}/b", "four.txt");

            // A delete returns true when something was removed; the same call on the now-empty
            // directory returns false below.
            Assert.IsTrue(await service.DeleteDirectoryAsync($"/{container}/a"));
            Assert.IsFalse(await service.DirectoryExistsAsync($"/{container}/a"));
            // Deleting the directory also removes the files in its nested folders.
            Assert.IsFalse(await service.FileExistsAsync($"/{container}/a/inner/two.txt"));
            Assert.IsTrue(await service.FileExistsAsync($"/{container}/ab/three.txt"));
            Assert.IsTrue(await service.FileExistsAsync($"/{container}/b/four.txt"));
            Assert.IsFalse(await service.DeleteDirectoryAsync($"/{container}/a"));

            // A path made of the container alone deletes the whole container, including "ab" and
            // "b".
            Assert.IsTrue(await service.DeleteDirectoryAsync($"/{container}"));
            Assert.IsFalse(await service.DirectoryExistsAsync($"/{container}"));
            Assert.IsFalse(await service.DeleteDirectoryAsync($"/{container}"));
        }

        [Test]
        public async Task FileExistsAndDeleteFile()
        {
            Assert.IsFalse(await service.FileExistsAsync($"/{container}/Sub/a.txt"));
            // Deleting a file that does not exist returns false rather than throwing.
            Assert.IsFalse(await service.DeleteFileAsync($"/{container}/Sub/a.txt"));
            await Upload($"/{container}/Sub", "a.txt");

            Assert.IsTrue(await service.FileExistsAsync($"/{container}/Sub/a.txt"));
            Assert.IsTrue(await service.DeleteFileAsync($"/{container}/Sub/a.txt"));
            Assert.IsFalse(await service.FileExistsAsync($"/{container}/Sub/a.txt"));
            Assert.IsFalse(await service.DeleteFileAsync($"/{container}/Sub/a.txt"));
        }

        [Test]
        public async Task CopyKeepsTheSourceAndMoveRemovesIt()
        {
            // A second container shows that a copy can cross containers.
            string other = TestEnvironment.NewName("copies-");
            await Upload($"/{container}/Sub", "a.txt", "content");

            // The returned blob is the new copy, and its Name carries no container part.
            var copy = await service.CopyAsync($"/{container}/Sub/a.txt", $"/{other}/Copied/b.txt");
            Assert.AreEqual("Copied/b.txt", copy.Name);
            Assert.AreEqual("content", Read(await service.DownloadFileAsStreamAsync($"/{other}/Copied/b.txt")));
            Assert.IsTrue(await service.FileExistsAsync($"/{container}/Sub/a.txt"));

            // A move leaves the content at the target and removes the source, as the next two
            // asserts show.
            await service.MoveAsync($"/{container}/Sub/a.txt", $"/{container}/Moved/c.txt");
            Assert.AreEqual("content", Read(await service.DownloadFileAsStreamAsync($"/{container}/Moved/c.txt")));
            Assert.IsFalse(await service.FileExistsAsync($"/{container}/Sub/a.txt"));
        }

        [Test]
        public async Task SearchFindsNamesHoldingTheTermInThatDirectoryOnly()
        {
            await Upload($"/{container}/Docs", "report-2024.csv");
            await Upload($"/{container}/Docs", "report-2025.csv");
            await Upload($"/{container}/Docs", "summary.txt");
            // This file sits under "Docs/Old" and shows that search does not reach nested folders.
            await Upload($"/{container}/Docs/Old", "report-2019.csv");

            var found = await service.SearchAsync($"/{container}/Docs", "report");
            // The term matches anywhere in the name, so both dated reports are found.
            CollectionAssert.AreEquivalent(new[] { "Docs/report-2024.csv", "Docs/report-2025.csv" }, found.Select(f => f.Name));
            // A full file name used as the term matches exactly that one file.
            Assert.AreEqual("Docs/summary.txt", (await service.SearchAsync($"/{container}/Docs", "summary.txt")).Single().Name);
            CollectionAssert.IsEmpty(await service.SearchAsync($"/{container}/Docs", "none"));
        }

        [Test]
        public async Task PreSignedLinksDownloadTheFileUntilTheyExpire()
        {
            await Upload($"/{container}/Sub", "a.txt", "signed");
            using (var http = new HttpClient())
            {
                // The link is fetched by a plain HttpClient with no credentials, so the signature
                // in the URL alone grants access; this call uses the default expiry.
                Assert.AreEqual("signed", await http.GetStringAsync(service.GetPreSignedURL($"/{container}/Sub", "a.txt")));
                Assert.AreEqual("signed", await http.GetStringAsync(service.GetPreSignedURL($"/{container}/Sub", "a.txt", 60)));

                // A negative expiry gives a link that has already expired. GetAsync is used
                // because GetStringAsync throws on a failed status, and the storage answers 403
                // Forbidden.
                var expired = await http.GetAsync(service.GetPreSignedURL($"/{container}/Sub", "a.txt", -60));
                Assert.AreEqual(HttpStatusCode.Forbidden, expired.StatusCode);
            }
        }

        [Test]
        public void ExtractFileNameTakesTheLastSegment()
        {
            // The name is the part after the last '/': a path with no slash comes back whole, and
            // a trailing slash gives "".
            Assert.AreEqual("b.txt", service.ExtractFileName("/docs/sub/b.txt"));
            Assert.AreEqual("b.txt", service.ExtractFileName("b.txt"));
            Assert.AreEqual("", service.ExtractFileName("/docs/sub/"));
        }

        [Test]
        public async Task TheRootSegmentIsTheLowercasedContainerAndCaseIsKeptBelowIt()
        {
            string mixed = container.ToUpper();
            // The container segment is written in upper case here.
            await service.UploadFileAsync($"/{mixed}/Sub/A.txt", new MemoryStream(Encoding.UTF8.GetBytes("x")));

            // This path has no leading slash and a lowercase container, yet it finds the blob, so
            // the container is lowercased and the leading slash is optional.
            var file = await service.DownloadFileAsync($"{container}/Sub/A.txt");
            Assert.AreEqual(container, file.Container.Name);
            Assert.AreEqual("Sub/A.txt", file.Name);
            // Case is kept below the container, so "sub" does not find the blob stored under
            // "Sub".
            Assert.IsNull(await service.DownloadFileAsync($"/{container}/sub/A.txt"));

            // A path holding only a container creates that container, and the directory it returns
            // has an empty Prefix.
            var root = await service.CreateDirectoryAsync($"/{TestEnvironment.NewName("root-")}");
            Assert.AreEqual("", root.Prefix);
            // FilesListAsync also takes a bare container name without a slash.
            CollectionAssert.IsEmpty(await service.FilesListAsync(root.Container.Name));
        }
    }
}
