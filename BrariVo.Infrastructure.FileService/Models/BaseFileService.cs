/*
 * Abstract base that implements IFileService by leaving every storage operation abstract for a
 * concrete back end and supplying only the path helpers, which split slash-separated paths into
 * root folder, remainder and file name. All three helpers read the separator through the
 * overridable pathSeparator property, so an override changes them together.
 * RemoveRootDirectoryNameFromPath calls ExtractRootDirectoryName to measure how many characters to
 * skip.
 */
namespace BrariVo.Infrastructure.FileService.Models
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Threading.Tasks;

	public abstract class BaseFileService<TFileInfo, TDirectoryInfo> : IFileService<TFileInfo, TDirectoryInfo>
		where TFileInfo : class
		where TDirectoryInfo : class
	{
		private const char defaultPathSeparator = '/';

		public abstract Task<TFileInfo> CopyAsync(string from, string to);
		public abstract Task<TDirectoryInfo> CreateDirectoryAsync(string directoryPath);
		public abstract Task<bool> DeleteDirectoryAsync(string directoryPath);
		public abstract Task<bool> DeleteFileAsync(string filePath);
		public abstract Task<bool> DirectoryExistsAsync(string directoryPath);
		public abstract Task<Stream> DownloadFileAsStreamAsync(string directoryPath, string fileName);
		public abstract Task<Stream> DownloadFileAsStreamAsync(string fileNamePath);
		public abstract Task<TFileInfo> DownloadFileAsync(string directoryPath, string fileName);
		public abstract Task<bool> FileExistsAsync(string filePath);
		public abstract Task<List<TFileInfo>> FilesListAsync(string directoryPath);
		public abstract Task MoveAsync(string from, string to);
		public abstract Task<IList<TFileInfo>> SearchAsync(string directoryPath, string termToSearch);
		public abstract Task UploadFileAsync(string directoryPath, string fileName, Stream content);

		public abstract Task<TFileInfo> DownloadFileAsync(string fullFilePath);

		/// <summary>
		/// Defaults to '/'. The helpers use this property rather than the constant.
		/// </summary>
		protected virtual char pathSeparator => defaultPathSeparator;

		/// <summary>
		/// Extract the root directory name from the path. This method is case
		/// sensitive and expects that all paths would have '/' as separators for
		/// folder names. <br></br>
		/// Ex. /DirectoryName_1/DirectoryName_2 or DirectoryName_1/DirectoryName_2
		/// </summary>
		/// <param name="path">The path to be evaluated for root directory name.</param>
		/// <returns>Name of the root directory from the path.</returns>
		protected string ExtractRootDirectoryName(string path)
		{
			//If slash is the first character, trim it off to prevent an array with
			//the first element being empty.
			if (path.StartsWith(pathSeparator.ToString()))
			{
				// Only one leading separator is removed. With "//Docs" the first segment stays
				// empty, so the root name comes back as "".
				path = path.Substring(1, path.Length - 1);
			}
			// The whole path is lowercased before splitting, so "/Docs/Sub/a.txt" gives "docs". An
			// empty path or a lone "/" gives "".
			return path.ToLower().Split(pathSeparator)[0];
		}

		/// <summary>
		/// Remove the root directory name from a directory path string. 
		/// This method is case sensitive and expects that all paths would 
		/// have '/' as separators for  folder names.<br></br>
		/// Ex. /DirectoryName_1/DirectoryName_2 or DirectoryName_1/DirectoryName_2
		/// </summary>
		/// <param name="path">The path use when trimming the root directory name.</param>
		/// <returns>Path without root directory name.</returns>
		protected string RemoveRootDirectoryNameFromPath(string path)
		{
			// Only the length of the root name is used, so the returned remainder keeps its
			// original casing.
			int rootDirectoryLength = ExtractRootDirectoryName(path).Length;

			//If path started with slash, add 2 places to offset the path to skip the leading slash
			//and the separator after the root directory name.
			if (path.StartsWith(pathSeparator.ToString()))
			{
				// Adds 2 without checking that a separator follows the root. "/Docs/Sub" gives 4 +
				// 2 = 6 and remainder "Sub". "/Docs" gives 6 against a length of 5, and the length
				// check below turns that into "".
				rootDirectoryLength = rootDirectoryLength + 2;
			}

			//Add 1 place to offset the path to skip the character
			//separator after the root directory name.
			else if (path.Length > rootDirectoryLength)
			{
				// "Docs/Sub" has '/' at index 4, giving offset 5 and "Sub". "Docs" alone fails the
				// length test and yields "".
				if (path[rootDirectoryLength].Equals(pathSeparator))
				{
					rootDirectoryLength++;
				}
			}

			var builder = new System.Text.StringBuilder();
			if (path.Length - rootDirectoryLength > 0)
			{
				builder.Append(path.Substring(rootDirectoryLength, path.Length - rootDirectoryLength));
			}
			return builder.ToString();
		}

		public string ExtractFileName(string fullFilePath)
		{
			var pathSegments = fullFilePath.Split(pathSeparator);
			// Split always returns at least one element. A path with no separator comes back
			// whole, and one ending in "/" gives an empty name.
			return pathSegments[pathSegments.Length - 1];
		}

		public abstract string GetPreSignedURL(string directory, string fileName);
		public abstract string GetPreSignedURL(string directory, string fileName, long seconds);

		public abstract Task UploadFileAsync(string fullFilePath, Stream content);
	}
}
