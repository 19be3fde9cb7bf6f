/*
 * Runs FileWatcherService over a temporary root folder with one sync-key entry, "acme", which maps
 * to a random key. The path formats expand {0} to the root and {1} to "acme", so the watched
 * folders are root/acme/imports, images and flipbooks. The tests expect uploads at
 * "/manufacturers/<kind>/<key>/..." unless a container name is passed. Because the watcher acts on
 * its own threads, the asserts poll through WaitFor, and TearDown stops the watcher and removes
 * the root.
 */
using BrariVo.Domain.Shared;
using BrariVo.Infrastructure.FileService.BlobStorage;
using BrariVo.Infrastructure.FileService.FileWatcher;
using Microsoft.WindowsAzure.Storage.Blob;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BrariVo.Tests
{
    [TestFixture]
    public class FileWatcherServiceTests
    {
        private BlobStorageService blobs;
        private FileWatcherService<CloudBlockBlob, CloudBlobDirectory> watcher;
        private string root;
        private string syncKey;

        [SetUp]
        public void SetUp()
        {
            blobs = TestEnvironment.NewBlobService();
            root = TestEnvironment.NewFolder();
            // A random key gives each test its own blob prefix inside the shared "manufacturers"
            // container.
            syncKey = TestEnvironment.NewName("key-");
        }

        [TearDown]
        public void TearDown()
        {
            // The null check covers the test that stops the watcher itself and then clears the
            // field.
            watcher?.Stop();
            Directory.Delete(root, true);
        }

        /// <summary>Starts a watcher with its settings filled the way Service.Start fills them.</summary>
        private void StartWatcher(string containerName = null, EventHandler<LogEventErrorArgs> onLogError = null, bool deleteFileAfterSync = true)
        {
            // Without a container name the uploads go to "manufacturers"; a name given here
            // replaces it.
            watcher = containerName == null
                ? new FileWatcherService<CloudBlockBlob, CloudBlobDirectory>(blobs)
                : new FileWatcherService<CloudBlockBlob, CloudBlobDirectory>(blobs, containerName);
            // Adding a null handler changes nothing, so tests without an error callback subscribe
            // nothing.
            watcher.OnLogError += onLogError;
            watcher.Start(new FileWatcherSettings
            {
                RootFolderPath = root,
                SyncKeys = new Dictionary<string, string> { { "acme", syncKey } },
                ImportsFolderPathFormat = Path.Combine("{0}", "{1}", "imports"),
                ImagesFolderPathFormat = Path.Combine("{0}", "{1}", "images") + Path.DirectorySeparatorChar,
                FlipbooksFolderPathFormat = Path.Combine("{0}", "{1}", "flipbooks"),
                DeleteFileAfterSync = deleteFileAfterSync,
            });
        }

        private string Folder(string kind)
        {
            // This is the path the formats produce for the "acme" entry.
            return Path.Combine(root, "acme", kind);
        }

        private bool Uploaded(string path)
        {
            // WaitFor takes a synchronous condition, so each poll blocks on .Result, for up to 20
            // seconds by default.
            return TestEnvironment.WaitFor(() => blobs.FileExistsAsync(path).Result);
        }

        [Test]
        public void ImportFilesAreUploadedAndDeletedOtherExtensionsStay()
        {
            StartWatcher();
            TestEnvironment.DropFile(Folder("imports"), "prices.csv");
            // The upper-case ".TTX" extension is still uploaded, while ".doc" below is not.
            TestEnvironment.DropFile(Folder("imports"), "stock.TTX");
            TestEnvironment.DropFile(Folder("imports"), "notes.doc");

            Assert.IsTrue(Uploaded($"/manufacturers/imports/{syncKey}/prices.csv"));
            Assert.IsTrue(Uploaded($"/manufacturers/imports/{syncKey}/stock.TTX"));
            // Deletion follows a successful upload, so it is polled for as well.
            Assert.IsTrue(TestEnvironment.WaitFor(() => !File.Exists(Path.Combine(Folder("imports"), "prices.csv"))));
            Assert.IsTrue(File.Exists(Path.Combine(Folder("imports"), "notes.doc")));
            Assert.IsFalse(blobs.FileExistsAsync($"/manufacturers/imports/{syncKey}/notes.doc").Result);
        }

        [Test]
        public void ImagesAreUploadedUnderTheirKeyAndCatalog()
        {
            StartWatcher();
            // DropFile moves a finished file in, so the watcher never sees a half-written file.
            TestEnvironment.DropFile(Folder("images"), "front.jpg");
            Assert.IsTrue(Uploaded($"/manufacturers/images/{syncKey}/front.jpg"));

            string staged = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(staged, "back.png"), "image");
            // A whole folder moved in as "CAT01" is noticed, and its existing file is uploaded
            // under the catalog name.
            Directory.Move(staged, Path.Combine(Folder("images"), "CAT01"));
            Assert.IsTrue(Uploaded($"/manufacturers/images/{syncKey}/CAT01/back.png"));

            // A file added later to the existing catalog folder lands under the same catalog
            // prefix.
            TestEnvironment.DropFile(Path.Combine(Folder("images"), "CAT01"), "side.jpeg");
            Assert.IsTrue(Uploaded($"/manufacturers/images/{syncKey}/CAT01/side.jpeg"));
        }

        [Test]
        public void ACatalogFolderWithOnlySubfoldersIsKeptWhenFilesAreKept()
        {
            string nested = Path.Combine(Folder("images"), "CAT03", "sub");
            Directory.CreateDirectory(nested);
            File.WriteAllText(Path.Combine(nested, "kept.png"), "image");

            // The nested file exists before Start, and with DeleteFileAfterSync false the start-up
            // pass must leave it in place.
            StartWatcher(deleteFileAfterSync: false);

            Assert.IsTrue(File.Exists(Path.Combine(nested, "kept.png")));
        }

        [Test]
        public void FlipbooksAreUploaded()
        {
            StartWatcher();
            TestEnvironment.DropFile(Folder("flipbooks"), "catalog.pdf");
            Assert.IsTrue(Uploaded($"/manufacturers/flipbooks/{syncKey}/catalog.pdf"));
        }

        [Test]
        public void WaitingFilesAreUploadedAtStartAndMissingFoldersCreated()
        {
            Directory.CreateDirectory(Folder("imports"));
            File.WriteAllText(Path.Combine(Folder("imports"), "waiting.xlsx"), "data");
            Directory.CreateDirectory(Path.Combine(Folder("images"), "CAT02"));
            File.WriteAllText(Path.Combine(Folder("images"), "CAT02", "waiting.png"), "image");

            // Start handles files that were waiting beforehand, in both imports and an images
            // catalog folder, and creates the absent flipbooks folder.
            StartWatcher();

            Assert.IsTrue(Uploaded($"/manufacturers/imports/{syncKey}/waiting.xlsx"));
            Assert.IsTrue(Uploaded($"/manufacturers/images/{syncKey}/CAT02/waiting.png"));
            Assert.IsTrue(Directory.Exists(Folder("flipbooks")));
        }

        [Test]
        public void AContainerNameReplacesManufacturers()
        {
            // NewName yields a lowercase hex name, which is accepted as a container name.
            string container = TestEnvironment.NewName("own-");
            StartWatcher(container);
            TestEnvironment.DropFile(Folder("imports"), "prices.txt");
            TestEnvironment.DropFile(Folder("flipbooks"), "catalog.pdf");

            Assert.IsTrue(Uploaded($"/{container}/imports/{syncKey}/prices.txt"));
            Assert.IsTrue(Uploaded($"/{container}/flipbooks/{syncKey}/catalog.pdf"));
        }

        [Test]
        public void NothingIsUploadedAfterStop()
        {
            StartWatcher();
            watcher.Stop();
            TestEnvironment.DropFile(Folder("imports"), "late.csv");
            // A fixed sleep is used because the test waits for nothing to happen, which WaitFor
            // cannot detect.
            Thread.Sleep(2000);

            Assert.IsFalse(blobs.FileExistsAsync($"/manufacturers/imports/{syncKey}/late.csv").Result);
            Assert.IsTrue(File.Exists(Path.Combine(Folder("imports"), "late.csv")));
            // Clearing the field keeps TearDown from stopping the watcher a second time.
            watcher = null;
        }

        [Test]
        public void AFailedUploadIsReportedAndTheFileKept()
        {
            var errors = new List<LogEventErrorArgs>();
            // "x" is too short for a blob container, so the storage refuses the upload.
            StartWatcher("x", (sender, args) => { lock (errors) errors.Add(args); });
            TestEnvironment.DropFile(Folder("imports"), "prices.csv");

            Assert.IsTrue(TestEnvironment.WaitFor(() => { lock (errors) return errors.Count > 0; }));
            Assert.AreEqual("Failure uploading data import file", errors[0].Message);
            Assert.IsNotNull(errors[0].Exception);
            // After the failed upload the local file stays for a later attempt.
            Assert.IsTrue(File.Exists(Path.Combine(Folder("imports"), "prices.csv")));
        }
    }
}
