/*
 * Watches local folders for import files, images and PDF flipbooks, and uploads each new file with
 * an accepted extension to storage through the injected file service. Start creates three
 * observable queues whose CollectionChanged handlers upload a file synchronously as soon as it is
 * added. Start then queues the files already on disk and attaches FileSystemWatcher instances
 * whose event handlers add to those queues. Each watched folder is built from a settings format,
 * the root folder and a SyncKeys key, and the matching SyncKeys value names the storage subfolder.
 * Images may also sit one level down in catalog folders, which get their own watchers that are
 * added, re-pointed or disposed as those folders are created, renamed or deleted. Locked files are
 * queued again after a second, a watcher buffer overflow triggers a rescan, and other failures go
 * out through OnLogError.
 */
using BrariVo.Domain.Shared;
using BrariVo.Infrastructure.FileService.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace BrariVo.Infrastructure.FileService.FileWatcher
{
    public class FileWatcherService<TFileInfo, TDirectoryInfo>
        where TFileInfo : class
        where TDirectoryInfo : class
    {
        /// <summary>
        /// Storage directory templates set by the constructors. {0} is a SyncKeys value; in the
        /// catalog template {1} is the catalog folder's path relative to the images folder.
        /// </summary>
        private readonly string importPathFormat;
        private readonly string imagesPathFormat;
        private readonly string imagesCatalogCodePathFormat;
        private readonly string flipbooksPathFormat;

        private const string txtExtension = ".txt";
        private const string xlsExtension = ".xls";
        private const string xlsxExtension = ".xlsx";
        private const string csvExtension = ".csv";
        private const string jpgExtension = ".jpg";
        private const string pngExtension = ".png";
        private const string jpegExtension = ".jpeg";
        private const string pdfExtension = ".pdf";
        private const string ttxExtension = ".ttx";
        /// <summary>
        /// The name a new directory's parent must have for OnImagesChanged to treat that directory
        /// as a catalog folder.
        /// </summary>
        private const string imagesFolderName = "images";

        /// <summary>
        /// Upload queues created in Start. Adding a FileModel runs the upload on the adding thread
        /// through the queue's CollectionChanged handler, which removes the file again once it has
        /// been uploaded.
        /// </summary>
        private ObservableCollection<FileModel> importsCollection;
        private ObservableCollection<FileModel> imagesCollection;
        private ObservableCollection<FileModel> flipbooksCollection;

        /// <summary>
        /// Watchers on catalog subfolders of an images folder, keyed by the subfolder's full path.
        /// A path holds at most one watcher, because Dictionary.Add throws on a repeated key.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> catalogoImagesWatchers;
        /// <summary>
        /// One watcher per SyncKeys entry whose folder exists or could be created, keyed by the
        /// formatted folder path.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> importsFolderWatchers;
        private readonly Dictionary<string, FileSystemWatcher> imagesFolderWatchers;
        private readonly Dictionary<string, FileSystemWatcher> flipbooksFolderWatchers;

        private readonly IFileService<TFileInfo, TDirectoryInfo> fileService;

        /// <summary>
        /// Assigned by Start and read by every handler to rebuild folder paths and resolve sync
        /// keys.
        /// </summary>
        public FileWatcherSettings Settings { get; set; }

        #region Uploads to Storage

        /// <summary>
        /// Uploads each added PDF to the flipbooks storage folder of the sync key whose formatted
        /// flipbooks folder appears in the file's path.
        /// </summary>
        private void FlipbooksCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add notifications carry work. The Remove notifications raised by the handler
            // itself and by AddAgainLater fall through this check.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (FileModel file in e.NewItems)
                {
                    try
                    {
                        using (var fileStream = File.Open(file.FullPath, FileMode.Open, FileAccess.Read))
                        {
                            // Wait keeps the stream open until the upload ends, because the using
                            // block disposes it straight afterwards. A failed upload surfaces as
                            // an AggregateException rather than an IOException, so it is logged,
                            // not retried. For example, if the flipbooks format gives
                            // C:\root\A\flipbooks and SyncKeys maps A to m1, then
                            // C:\root\A\flipbooks\b.pdf is uploaded to /manufacturers/flipbooks/m1
                            // as b.pdf. If no key matches, First throws, and the file is logged
                            // and left in the queue.
                            fileService.UploadFileAsync(
                                string.Format(flipbooksPathFormat, Settings.SyncKeys.First(k => file.FullPath.Contains(string.Format(Settings.FlipbooksFolderPathFormat, Settings.RootFolderPath, k.Key))).Value),
                                file.FileName,
                                fileStream).Wait();

                            if (Settings.DeleteFileAfterSync)
                                File.Delete(file.FullPath);

                            // Removing the file here raises a Remove notification, which the Add
                            // check above ignores.
                            flipbooksCollection.Remove(file);
                        }
                    }
                    catch (IOException ex) when (ex.Message.Contains("process cannot access the file"))
                    {
                        // A file still held open by another process is recognised by the exception
                        // message text. It is queued again a second later instead of being logged.
                        AddAgainLater(flipbooksCollection, file);
                    }
                    catch (Exception ex)
                    {
                        RaiseOnLogErrorEvent(new LogEventErrorArgs("Failure uploading flipbooks file", ex, file));
                    }
                }
            }
        }

        private void ImagesCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (FileModel file in e.NewItems)
                {
                    try
                    {
                        using (var fileStream = File.Open(file.FullPath, FileMode.Open, FileAccess.Read))
                        {
                            // Cuts the matched images folder path out of the full path, leaving
                            // the part of the path below that folder.
                            var diretoryWithoutPathRoot = new StringBuilder(file.FullPath);
                            var imagesFolder = Settings.SyncKeys.First(k => file.FullPath.Contains(string.Format(Settings.ImagesFolderPathFormat, Settings.RootFolderPath, k.Key)));
                            diretoryWithoutPathRoot.Replace(string.Format(Settings.ImagesFolderPathFormat, Settings.RootFolderPath, imagesFolder.Key), string.Empty);

                            string storagePathFileDirectory;

                            // Example, with the images folder text C:\root\A\images\ and A mapped
                            // to m1. C:\root\A\images\p.jpg leaves p.jpg, which equals the file
                            // name, so the file goes to /manufacturers/images/m1.
                            // C:\root\A\images\cat7\p.jpg leaves cat7\p.jpg, and the else branch
                            // strips \p.jpg so the file goes to /manufacturers/images/m1/cat7.
                            if (diretoryWithoutPathRoot.ToString().Equals(file.FileName, StringComparison.OrdinalIgnoreCase))
                            {
                                storagePathFileDirectory = string.Format(imagesPathFormat, imagesFolder.Value);

                                fileService.UploadFileAsync(
                                    storagePathFileDirectory,
                                    file.FileName,
                                    fileStream).Wait();
                            }
                            else
                            {
                                // FileName must be the bare name for the separator-plus-name cut
                                // to work. Catalog watchers and the folder scans both supply the
                                // bare name.
                                storagePathFileDirectory = string.Format(imagesCatalogCodePathFormat, imagesFolder.Value, diretoryWithoutPathRoot.Replace(Path.DirectorySeparatorChar + file.FileName, string.Empty));

                                fileService.UploadFileAsync(
                                    storagePathFileDirectory,
                                    file.FileName,
                                    fileStream).Wait();
                            }

                            if (Settings.DeleteFileAfterSync)
                                File.Delete(file.FullPath);

                            imagesCollection.Remove(file);
                        }
                    }
                    catch (IOException ex) when (ex.Message.Contains("process cannot access the file"))
                    {
                        AddAgainLater(imagesCollection, file);
                    }
                    catch (IOException ex) when (ex.Message.StartsWith("Could not find file", StringComparison.OrdinalIgnoreCase))
                    {
                        // The file no longer exists, so it is dropped from the queue rather than
                        // retried.
                        imagesCollection.Remove(file);
                    }
                    catch (Exception ex)
                    {
                        RaiseOnLogErrorEvent(new LogEventErrorArgs("Failure uploading image file", ex, file));
                    }
                }
            }
        }

        private void ImportsCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (FileModel file in e.NewItems)
                {
                    try
                    {
                        using (var fileStream = File.Open(file.FullPath, FileMode.Open, FileAccess.Read))
                        {
                            // Picks the first sync key whose formatted imports folder appears in
                            // the path; its value becomes the storage subfolder. For example, with
                            // A mapped to m1, C:\root\A\imports\d.csv is uploaded to
                            // /manufacturers/imports/m1 as d.csv.
                            string syncKey = Settings.SyncKeys.First(k => file.FullPath.Contains(string.Format(Settings.ImportsFolderPathFormat, Settings.RootFolderPath, k.Key))).Value;

                            fileService.UploadFileAsync(
                                string.Format(importPathFormat, syncKey),
                                file.FileName,
                                fileStream).Wait();

                            if (Settings.DeleteFileAfterSync)
                                File.Delete(file.FullPath);

                            importsCollection.Remove(file);
                        }
                    }
                    catch (IOException ex) when (ex.Message.Contains("process cannot access the file"))
                    {
                        AddAgainLater(importsCollection, file);
                    }
                    catch (Exception ex)
                    {
                        RaiseOnLogErrorEvent(new LogEventErrorArgs("Failure uploading data import file", ex, file));
                    }
                }
            }
        }

        #endregion

        #region Setup Watchers

        /// <summary>
        /// Creates one non-recursive watcher per sync key on that key's imports folder, creating
        /// the folder when it is missing. If creation fails, the error is logged and that key goes
        /// unwatched while the other keys continue.
        /// </summary>
        private void SetupImportsWatchers()
        {
            foreach (var syncKey in Settings.SyncKeys)
            {
                string dirPathWatcher = string.Format(Settings.ImportsFolderPathFormat, Settings.RootFolderPath, syncKey.Key);
                DirectoryInfo directory = new DirectoryInfo(dirPathWatcher);

                bool directoryExist = directory.Exists;

                if (!directoryExist)
                {
                    try
                    {
                        directory.Create();
                        directoryExist = true;
                    }
                    catch (Exception ex)
                    {
                        RaiseOnLogErrorEvent(new LogEventErrorArgs($"Error creating folder {dirPathWatcher}", ex));
                    }
                }

                if (directoryExist)
                {
                    FileSystemWatcher watcher = new FileSystemWatcher();
                    watcher.Path = dirPathWatcher;
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    watcher.Created += OnImportsChanged;
                    // Renamed events also pass through OnImportsChanged, so a file renamed to an
                    // accepted extension is queued under its new name.
                    watcher.Renamed += OnImportsChanged;
                    watcher.Error += OnImportWatcherError;
                    watcher.EnableRaisingEvents = true;
                    watcher.IncludeSubdirectories = false;

                    importsFolderWatchers.Add(dirPathWatcher, watcher);
                }
            }
        }

        /// <summary>
        /// Works like the imports setup, with two differences. Deleted events go to OnImagesChanged
        /// so that removing a catalog folder disposes its watcher, and Renamed events go to the
        /// catalog-folder rename handler. IncludeSubdirectories keeps its default of false, and
        /// catalog folders get separate watchers.
        /// </summary>
        private void SetupImagesWatchers()
        {
            foreach (var syncKey in Settings.SyncKeys)
            {
                string dirPathWatcher = string.Format(Settings.ImagesFolderPathFormat, Settings.RootFolderPath, syncKey.Key);
                DirectoryInfo directory = new DirectoryInfo(dirPathWatcher);

                bool directoryExist = directory.Exists;

                if (!directoryExist)
                {
                    try
                    {
                        directory.Create();
                        directoryExist = true;
                    }
                    catch (Exception ex)
                    {
                        RaiseOnLogErrorEvent(new LogEventErrorArgs($"Error creating folder {dirPathWatcher}", ex));
                    }
                }

                if (directoryExist)
                {
                    FileSystemWatcher watcher = new FileSystemWatcher();
                    watcher.Path = dirPathWatcher;
                    // DirectoryName makes the creation and deletion of catalog folders raise
                    // events, which OnImagesChanged depends on.
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    watcher.Created += OnImagesChanged;
                    watcher.Deleted += OnImagesChanged;
                    watcher.Renamed += OnRenamedImageCatalogFolder;
                    watcher.Error += OnImagesWatcherError;
                    watcher.EnableRaisingEvents = true;
                    imagesFolderWatchers.Add(dirPathWatcher, watcher);
                }
            }
        }

        /// <summary>
        /// Only Created is handled, so a file renamed to .pdf inside the folder is not queued by
        /// this watcher.
        /// </summary>
        private void SetupFlipbooksWatchers()
        {
            foreach (var syncKey in Settings.SyncKeys)
            {
                string dirPathWatcher = string.Format(Settings.FlipbooksFolderPathFormat, Settings.RootFolderPath, syncKey.Key);
                DirectoryInfo directory = new DirectoryInfo(dirPathWatcher);

                bool directoryExist = directory.Exists;

                if (!directoryExist)
                {
                    try
                    {
                        directory.Create();
                        directoryExist = true;
                    }
                    catch (Exception ex)
                    {
                        RaiseOnLogErrorEvent(new LogEventErrorArgs($"Error creating folder {dirPathWatcher}", ex));
                    }
                }

                if (directoryExist)
                {
                    FileSystemWatcher watcher = new FileSystemWatcher();
                    watcher.Path = dirPathWatcher;
                    watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    watcher.Created += OnFlipBooksChanged;
                    watcher.Error += OnFlipbooksWatcherError;
                    watcher.EnableRaisingEvents = true;
                    watcher.IncludeSubdirectories = false;

                    flipbooksFolderWatchers.Add(dirPathWatcher, watcher);
                }
            }
        }

        #endregion

        /// <summary>Adds a file that is still locked once more a second later, under the watchers' lock.</summary>
        private void AddAgainLater(ObservableCollection<FileModel> collection, FileModel file)
        {
            // Remove followed by Add raises a fresh Add notification, so the upload handler runs
            // again; while the file stays locked this repeats every second. The continuation runs
            // on a pool thread and locks this, the same lock the Synchronized instance methods
            // take, so it cannot interleave with the watcher handlers.
            Task.Delay(1000).ContinueWith(t => { lock (this) { collection.Remove(file); collection.Add(file); } });
        }

        #region Events watchers

        /// <summary>
        /// Synchronized locks the instance, so watcher callbacks arriving on pool threads are
        /// handled one at a time, together with the uploads they trigger. DirectoryInfo is used
        /// here only to read the extension.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnImportsChanged(object source, FileSystemEventArgs e)
        {
            DirectoryInfo fileInfo = new DirectoryInfo(e.FullPath);
            if (IsValidFileExtentionForImports(fileInfo.Extension))
            {
                importsCollection.Add(new FileModel { FileName = e.Name, FullPath = e.FullPath });
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnImagesChanged(object source, FileSystemEventArgs e)
        {
            DirectoryInfo fileInfo = new DirectoryInfo(e.FullPath);
            if (IsValidFileExtentionForImages(fileInfo.Extension))
            {
                // Any change type is queued, so a Deleted image is added too, and its upload then
                // fails to open the missing file.
                imagesCollection.Add(new FileModel { FileName = e.Name, FullPath = e.FullPath });
            }
            else
            {
                // An entry without an extension is taken to be a folder. Deleting one disposes and
                // drops its catalog watcher. Creating one directly under a folder named images
                // starts a watcher on it and queues the images it already holds.
                if (e.ChangeType == WatcherChangeTypes.Deleted
                    && string.IsNullOrEmpty(fileInfo.Extension))
                {
                    FileSystemWatcher watcher = null;
                    if (catalogoImagesWatchers.TryGetValue(e.FullPath, out watcher))
                    {
                        watcher.Created -= OnImagesChanged;
                        watcher.Dispose();
                        watcher = null;
                        catalogoImagesWatchers.Remove(e.FullPath);
                    }
                }
                else if (e.ChangeType == WatcherChangeTypes.Created
                    && string.IsNullOrEmpty(fileInfo.Extension)
                    && fileInfo.Parent.Name.Equals(imagesFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    AddImageCatalogWatcher(e.FullPath);

                    // Lists only the new folder's top level.
                    foreach (FileInfo file in fileInfo.EnumerateFiles())
                    {
                        if (IsValidFileExtentionForImages(file.Extension))
                        {
                            imagesCollection.Add(new FileModel { FileName = file.Name, FullPath = file.FullName });
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnFlipBooksChanged(object source, FileSystemEventArgs e)
        {
            DirectoryInfo fileInfo = new DirectoryInfo(e.FullPath);
            if (IsValidFileExtentionForFlipboks(fileInfo.Extension))
            {
                flipbooksCollection.Add(new FileModel { FileName = e.Name, FullPath = e.FullPath });
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnRenamedImageCatalogFolder(object source, RenamedEventArgs e)
        {
            // Only renames whose new path is a directory are handled; a renamed file fails the
            // Exists check and is ignored. A known catalog folder keeps its watcher, re-pointed
            // and re-keyed under the new path, while an unknown folder gets a new watcher.
            if (new DirectoryInfo(e.FullPath).Exists)
            {
                FileSystemWatcher watcher = null;
                if (catalogoImagesWatchers.TryGetValue(e.OldFullPath, out watcher))
                {
                    watcher.Path = e.FullPath;
                    catalogoImagesWatchers.Remove(e.OldFullPath);
                    catalogoImagesWatchers.Add(e.FullPath, watcher);
                }
                else
                {
                    AddImageCatalogWatcher(e.FullPath);
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnImportWatcherError(object source, System.IO.ErrorEventArgs e)
        {
            // Only an exact InternalBufferOverflowException, which means events were lost,
            // triggers a rescan of that watcher's folder; other errors are ignored.
            if (e.GetException().GetType() == typeof(System.IO.InternalBufferOverflowException))
            {
                AddPendingImportFiles(((FileSystemWatcher)source).Path);
            }
        }

        #endregion

        #region Add Files pending upload

        /// <summary>
        /// Queues every accepted file at the top level of the folder, and each Add uploads that
        /// file at once. A missing folder is skipped.
        /// </summary>
        private void AddPendingImportFiles(string importsFolderPath)
        {
            DirectoryInfo directory = new DirectoryInfo(importsFolderPath);
            if (directory.Exists)
            {
                foreach (var file in directory.EnumerateFiles())
                {
                    if (IsValidFileExtentionForImports(file.Extension))
                    {
                        importsCollection.Add(new FileModel { FileName = file.Name, FullPath = file.FullName });
                    }
                }
            }
        }

        private void AddPendingImportFiles()
        {
            foreach (var syncKey in Settings.SyncKeys)
            {
                string dirPath = string.Format(Settings.ImportsFolderPathFormat, Settings.RootFolderPath, syncKey.Key);
                AddPendingImportFiles(dirPath);
            }
        }

        /// <summary>
        /// Imports accept .txt, .xls, .xlsx, .csv and .ttx, compared case-insensitively; an empty
        /// extension is rejected.
        /// </summary>
        private bool IsValidFileExtentionForImports(string extension)
        {
            return !string.IsNullOrEmpty(extension)
                && (extension.Equals(txtExtension, StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(xlsExtension, StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(xlsxExtension, StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(csvExtension, StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(ttxExtension, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsValidFileExtentionForImages(string extension)
        {
            return !string.IsNullOrEmpty(extension)
                    && (extension.Equals(jpgExtension, StringComparison.OrdinalIgnoreCase)
                        || extension.Equals(pngExtension, StringComparison.OrdinalIgnoreCase)
                        || extension.Equals(jpegExtension, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsValidFileExtentionForFlipboks(string extension)
        {
            return !string.IsNullOrEmpty(extension)
                    && extension.Equals(pdfExtension, StringComparison.OrdinalIgnoreCase);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnImagesWatcherError(object sender, System.IO.ErrorEventArgs e)
        {
            if (e.GetException().GetType() == typeof(System.IO.InternalBufferOverflowException))
            {
                AddPendingImagesFiles(((FileSystemWatcher)sender).Path);
            }
        }

        /// <summary>
        /// Scans an images folder and its direct subfolders, but no deeper levels. A catalog
        /// watcher's overflow also calls this method with the catalog folder's path.
        /// </summary>
        private void AddPendingImagesFiles(string imagesFolderPath)
        {
            DirectoryInfo directory = new DirectoryInfo(imagesFolderPath);
            if (directory.Exists)
            {
                foreach (var file in directory.EnumerateFiles())
                {
                    if (IsValidFileExtentionForImages(file.Extension))
                    {
                        imagesCollection.Add(new FileModel { FileName = file.Name, FullPath = file.FullName });
                    }
                }

                // Each direct subfolder is treated as a catalog folder.
                foreach (var directoryCatalog in directory.EnumerateDirectories())
                {
                    foreach (var file in directoryCatalog.EnumerateFiles())
                    {
                        if (IsValidFileExtentionForImages(file.Extension))
                        {
                            imagesCollection.Add(new FileModel { FileName = file.Name, FullPath = file.FullName });
                        }
                    }

                    // The uploads ran during the Add calls above, so with DeleteFileAfterSync the
                    // uploaded files are already gone. A subfolder left with no files of any kind
                    // is deleted; otherwise it is given a catalog watcher if it lacks one. Locked
                    // files still count as files and keep the folder in place. Without
                    // DeleteFileAfterSync, an empty folder is left in place and gets no watcher.
                    if (directoryCatalog.GetFiles().Length == 0)
                    {
                        DeleteDirectory(directoryCatalog.FullName);
                    }
                    else
                    {
                        FileSystemWatcher watcher = null;

                        if (!catalogoImagesWatchers.TryGetValue(directoryCatalog.FullName, out watcher))
                        {
                            AddImageCatalogWatcher(directoryCatalog.FullName);
                        }
                    }
                }
            }
        }

        private void AddPendingImagesFiles()
        {
            foreach (var syncKey in Settings.SyncKeys)
            {
                string imagesFolderPath = string.Format(Settings.ImagesFolderPathFormat, Settings.RootFolderPath, syncKey.Key);
                AddPendingImagesFiles(imagesFolderPath);
            }
        }

        /// <summary>
        /// Catalog watchers subscribe only to Created and Error; the deletion or renaming of the
        /// catalog folder is seen by the parent images watcher. Throws if the path is already a key
        /// in catalogoImagesWatchers.
        /// </summary>
        private void AddImageCatalogWatcher(string folderPath)
        {
            FileSystemWatcher watcher = new FileSystemWatcher();
            watcher.Path = folderPath;
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            watcher.Created += OnImagesChanged;
            watcher.Error += OnImagesWatcherError;
            watcher.EnableRaisingEvents = true;

            catalogoImagesWatchers.Add(folderPath, watcher);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnFlipbooksWatcherError(object sender, System.IO.ErrorEventArgs e)
        {
            if (e.GetException().GetType() == typeof(System.IO.InternalBufferOverflowException))
            {
                AddPendingFlipbookFiles(((FileSystemWatcher)sender).Path);
            }
        }

        private void AddPendingFlipbookFiles(string flipbooksFolderPath)
        {
            DirectoryInfo directory = new DirectoryInfo(flipbooksFolderPath);
            if (directory.Exists)
            {
                foreach (var file in directory.EnumerateFiles())
                {
                    if (IsValidFileExtentionForFlipboks(file.Extension))
                    {
                        flipbooksCollection.Add(new FileModel { FileName = file.Name, FullPath = file.FullName });
                    }
                }
            }
        }

        private void AddPendingFlipbookFiles()
        {
            foreach (var syncKey in Settings.SyncKeys)
            {
                string flipbooksFolderPath = string.Format(Settings.FlipbooksFolderPathFormat, Settings.RootFolderPath, syncKey.Key);
                AddPendingFlipbookFiles(flipbooksFolderPath);
            }
        }

        /// <summary>
        /// Deletes recursively, but only when DeleteFileAfterSync is set; failures are logged.
        /// </summary>
        private void DeleteDirectory(string directoryPath)
        {
            if (Settings.DeleteFileAfterSync)
            {
                DirectoryInfo directory = new DirectoryInfo(directoryPath);

                try
                {
                    directory.Delete(true);
                }
                catch (Exception ex)
                {
                    RaiseOnLogErrorEvent(new LogEventErrorArgs($"Error deleting directory {directoryPath}", ex));
                }
            }
        }

        #endregion

        /// <summary>
        /// The default storage root is the manufacturers container.
        /// </summary>
        public FileWatcherService(IFileService<TFileInfo, TDirectoryInfo> fileService)
        {
            this.fileService = fileService;

            catalogoImagesWatchers = new Dictionary<string, FileSystemWatcher>();
            importsFolderWatchers = new Dictionary<string, FileSystemWatcher>();
            imagesFolderWatchers = new Dictionary<string, FileSystemWatcher>();
            flipbooksFolderWatchers = new Dictionary<string, FileSystemWatcher>();

            importPathFormat = "/manufacturers/imports/{0}";
            imagesPathFormat = "/manufacturers/images/{0}";
            imagesCatalogCodePathFormat = "/manufacturers/images/{0}/{1}";
            flipbooksPathFormat = "/manufacturers/flipbooks/{0}";
        }

        public FileWatcherService(IFileService<TFileInfo, TDirectoryInfo> fileService, string containerName)
            : this(fileService)
        {
            // Double braces leave a literal {0} or {1} in the template for the later
            // string.Format. For example, the container docs gives /docs/imports/{0}.
            importPathFormat = $"/{containerName}/imports/{{0}}";
            imagesPathFormat = $"/{containerName}/images/{{0}}";
            imagesCatalogCodePathFormat = $"/{containerName}/images/{{0}}/{{1}}";
            flipbooksPathFormat = $"/{containerName}/flipbooks/{{0}}";
        }
        
        /// <summary>
        /// The queues and their handlers must exist before the pending scans, because each Add
        /// uploads immediately. Files already on disk are therefore uploaded inside Start, before
        /// any watcher is attached. Calling Start again without Stop would add the same folder keys
        /// to the watcher dictionaries, which Dictionary.Add rejects.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start(FileWatcherSettings appSettings)
        {
            Settings = appSettings;

            importsCollection = new ObservableCollection<FileModel>();
            imagesCollection = new ObservableCollection<FileModel>();
            flipbooksCollection = new ObservableCollection<FileModel>();

            importsCollection.CollectionChanged += ImportsCollection_CollectionChanged;
            imagesCollection.CollectionChanged += ImagesCollection_CollectionChanged;            
            flipbooksCollection.CollectionChanged += FlipbooksCollection_CollectionChanged;

            // get the existent imports.
            AddPendingImportFiles();  

            // get the existent images.
            AddPendingImagesFiles(); 

            // get the existent flipbook files.
            AddPendingFlipbookFiles();

            SetupImportsWatchers();
            SetupImagesWatchers();
            SetupFlipbooksWatchers();
        }
        /// <summary>
        /// Requires an earlier Start, because it uses the queues Start creates. It takes the same
        /// instance lock, so it waits for any running handler and the upload that handler
        /// triggered. An AddAgainLater continuation that fires afterwards only adds to the
        /// unsubscribed queue.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            foreach (var watcher in catalogoImagesWatchers.Values)
                watcher.Dispose();

            foreach (var watcher in importsFolderWatchers.Values)
                watcher.Dispose();

            foreach (var watcher in imagesFolderWatchers.Values)
                watcher.Dispose();

            foreach (var watcher in flipbooksFolderWatchers.Values)
                watcher.Dispose();

            catalogoImagesWatchers.Clear();
            importsFolderWatchers.Clear();
            imagesFolderWatchers.Clear();
            flipbooksFolderWatchers.Clear();

            importsCollection.CollectionChanged -= ImportsCollection_CollectionChanged;
            imagesCollection.CollectionChanged -= ImagesCollection_CollectionChanged;
            flipbooksCollection.CollectionChanged -= FlipbooksCollection_CollectionChanged;

            importsCollection.Clear();
            imagesCollection.Clear();
            flipbooksCollection.Clear();
        }

        /// <summary>
        /// Raised for each failure that is logged rather than retried; with no subscriber, such
        /// errors are dropped.
        /// </summary>
        public event EventHandler<LogEventErrorArgs> OnLogError;

        protected void RaiseOnLogErrorEvent(LogEventErrorArgs args)
        {
            OnLogError?.Invoke(this, args);
        }
    }
}
