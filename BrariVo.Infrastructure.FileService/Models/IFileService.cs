/*
 * Declares the contract that storage back ends implement, generic over implementer-chosen
 * reference types for a file and a directory. Paths are plain strings. Most members take either a
 * directory path plus a file name or a single full path, and downloading as an object, downloading
 * as a stream and uploading each come in both forms. Every storage operation returns a Task, while
 * the link methods and ExtractFileName are synchronous. BaseFileService leaves the operations
 * abstract and implements only ExtractFileName from this contract.
 */
namespace BrariVo.Infrastructure.FileService.Models
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading.Tasks;

	/// <summary>
	/// Service for manging file operations caches.
	/// </summary>
	/// <typeparam name="TFileInfo">Type of object representing a file.</typeparam>
	/// <typeparam name="TDirectoryInfo">Type of object representing a directory.</typeparam>
	public interface IFileService<TFileInfo, TDirectoryInfo>
		where TFileInfo : class
		where TDirectoryInfo : class
	{
		/// <summary>
		/// Check if the file exists.
		/// </summary>
		/// <param name="filePath">Full path of the file to check including
		/// the root and any sub-directories, but exluding the file name.</param>
		/// <returns>True if file exists at the fileName and specified directory and false
		/// otherwise.</returns>
		Task<bool> FileExistsAsync(string filePath);

		/// <summary>
		/// Check if directory exists.
		/// </summary>
		/// <param name="directoryPath">Full path of the directory including root and all sub-
		/// directories.</param>
		/// <returns>True if the directory exists, false otherwise.</returns>
		Task<bool> DirectoryExistsAsync(string directoryPath);

		/// <summary>
		/// Create a new directory.
		/// </summary>
		/// <param name="directoryPath">The directory will be created. If the directory
		/// has sub-directories then provide them here as well.</param>
		/// <returns>The created directory.</returns>
		Task<TDirectoryInfo> CreateDirectoryAsync(string directoryPath);

		/// <summary>
		/// Upload the file to the specified directory.
		/// </summary>
		/// <param name="directoryPath">The directory to upload the file into. Required.</param>
		/// <param name="fileName">The name of the file to save. Required.</param>
		/// <param name="content">Stream containing the bytes of the file to save.</param>
		Task UploadFileAsync(string directoryPath, string fileName, Stream content);

		/// <summary>
		/// Download the file at the specified directory.
		/// </summary>
		/// <param name="directoryPath">The directory where the file is currently saved.</param>
		/// <param name="fileName">The name of the file to download.</param>
		/// <returns>The downloaded file object.</returns>
		Task<TFileInfo> DownloadFileAsync(string directoryPath, string fileName);

		/// <summary>
		/// List the files in a specified directory.
		/// </summary>
		/// <param name="directoryPath">Path to a directory to list files within.</param>
		/// <returns>List of files within the specified directory.</returns>
		Task<List<TFileInfo>> FilesListAsync(string directoryPath);

		/// <summary>
		/// Delete the specified directory.
		/// </summary>
		/// <param name="directoryPath">Directory to be deleted.</param>
		/// <returns>Whether the directory was able to be deleted or not.</returns>
		Task<bool> DeleteDirectoryAsync(string directoryPath);

		/// <summary>
		/// Delete the specified file.
		/// </summary>
		/// <param name="filePath">File path to be deleted.</param>
		/// <returns>Whether the file was able to be deleted or not.</returns>
		Task<bool> DeleteFileAsync(string filePath);

		/// <summary>
		/// Download the file in the specified directory and file name
		/// as a byte array.
		/// 
		/// This should be significantly faster than the DownloadFileAsync
		/// for very large files (100mb+).
		/// </summary>
		/// <param name="directoryPath">Directory where the file is saved, excluding
		/// the file name. The path separator should be a forward slash '/'.</param>
		/// <param name="fileName">The name of the file</param>
		/// <returns>Stream representing the file.</returns>
		Task<Stream> DownloadFileAsStreamAsync(string directoryPath, string fileName);

		/// <summary>
		/// Download the full file path in the specified directory and file name
		/// as a byte array.
		/// 
		/// This should be significantly faster than the DownloadFileAsync
		/// for very large files (100mb+).
		/// </summary>
		/// <param name="fullFilePath">Full path to the file including the file name and
		/// extension.The path separator should be a forward slash '/'.</param>
		/// <returns>Stream representing the file.</returns>
		Task<Stream> DownloadFileAsStreamAsync(string fullFilePath);

		/// <summary>
		/// Copy a file from one location to another. If a different root
		/// file cache is supplied then the file will be copied to the new storage 
		/// location with the same name and extensions as the original.
		/// </summary>
		/// <param name="from">The path for the file to be copied. Required.</param>
		/// <param name="to">The path for the destination. Required. Optional root file cache 
		/// parameter. If null, then the destination will become a file in the same file cache
		/// as the original. If not null, then the destination file will be copied to the different
		/// file cache.</param>
		/// <returns>The newly created copy of the file.</returns>
		Task<TFileInfo> CopyAsync(string from, string to);

		/// <summary>
		/// Move a file to a different path or a different file system.
		/// </summary>
		/// <param name="from">Path for the file to be moved. Required.</param>
		/// <param name="to">Path to the destination, can result  in a different file system.</param>
		Task MoveAsync(string from, string to);

		/// <summary>
		/// Search within a file cache for a file with a given name or extension.
		/// 
		/// Note that this method will only look for a single 'directory' deep.
		/// If you want to search sub-directories then you'll need to call this
		/// method multiple times.
		/// </summary>
		/// <param name="directoryPath">The directory to look in won't search sub-directories.</param>
		/// <param name="termToSearch">The partial or full name of the file (with or w/o extension).</param>
		/// <returns>List of files matching the provided search criteria in the specified title.</returns>
		Task<IList<TFileInfo>> SearchAsync(string directoryPath, string termToSearch);

		/// <summary>
		/// Download the file at the specified directory.
		/// </summary>
		/// <param name="fullFilePath">The full path to the file that is currently saved.</param>
		/// <returns>The downloaded file object.</returns>
		Task<TFileInfo> DownloadFileAsync(string fullFilePath);


		/// <summary>
		/// Unlike the storage operations this is synchronous, and it takes the directory and file
		/// name separately rather than one full path. Any default lifetime for the link is left to
		/// the implementation.
		/// </summary>
		string GetPreSignedURL(string directory, string fileName);
		/// <summary>
		/// The extra parameter is named as a count of seconds. Because it is a long, the signature
		/// accepts values beyond the int range, and any limit on them belongs to the back end.
		/// </summary>
		string GetPreSignedURL(string directory, string fileName, long seconds);

		/// <summary>
		/// Upload the file to the specified directory.
		/// </summary>
		/// <param name="fullFilePath">The directory to upload the file into. Required.</param>
		/// <param name="content">Stream containing the bytes of the file to save.</param>
		Task UploadFileAsync(string fullFilePath, Stream content);

		/// <summary>
		/// Extracts the filename and extension from a full filename token
		/// </summary>
		/// <param name="fullFilePath">The full path to a filename to extract the name</param>
		string ExtractFileName(string fullFilePath);
	}
}
