using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ObdeNix.CrossSync.Helpers
{
    public class ZipFileHelper
    {
        private static ZipFileHelper _instance;

        /// <summary>
        /// Extracts every entry and returns the paths of the files written; existing files are
        /// overwritten.
        /// </summary>
        public List<string> UnzipFile(string zipFilePath, string destinationDirectoryName)
        {
            List<string> lst = new List<string>();

            Directory.CreateDirectory(destinationDirectoryName);

            string fullDestRoot = Path.GetFullPath(destinationDirectoryName);
            if (!fullDestRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullDestRoot += Path.DirectorySeparatorChar.ToString();
            }

            using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zipFilePath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string fullPath = Path.GetFullPath(Path.Combine(fullDestRoot, entry.FullName));
                    
                    // Entries whose resolved path falls outside the destination, such as "../x",
                    // abort the whole extraction.
                    if (!fullPath.StartsWith(fullDestRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Zip Slip attack detected.");
                    }
                    
                    // Create directory if entry is a directory
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(fullPath);
                    }
                    else
                    {

                        // Ensure subdirectories exist
                        var directory = Path.GetDirectoryName(fullPath);
                        if (!string.IsNullOrEmpty(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        using (Stream entryStream = entry.Open())
                        using (FileStream fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            entryStream.CopyTo(fileStream);
                        }

                        lst.Add(fullPath);
                    }
                }
            }

            return lst;
        }

        /// <summary>
        /// Entries that start with "-" exclude that path and anything under it; all other entries
        /// are added.
        /// </summary>
        public void ZipFile(string[] files, string zipFilePath)
        {

			// normalize path
			List<string> filePaths = new List<string>();
			List<string> excludePaths = new List<string>();

			foreach (string file in files)
			{
				if (string.IsNullOrWhiteSpace(file)) 
					continue;

				string path = file.Trim();

				if (path.StartsWith("-"))
				{
					// get the path to exclude
					string excludePath = path.Substring(1);
					excludePaths.Add(Path.GetFullPath(excludePath));
				}
				else
				{
					filePaths.Add(Path.GetFullPath(path));
				}
			}

			using (ZipArchive zip = System.IO.Compression.ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
			{
				// Indicate if the zip file consist of a folder
				// If only one item (file or folder) the folder name will not be added in the paths.
				bool onlyOneItem = filePaths.Count == 1;

				foreach (string sourceFilePath in filePaths)
				{
					// if a path is to be excluded, continue to next path
					if (IsExcluded(sourceFilePath, excludePaths))
						continue;

					// Add the file in the root of the zip file
					if (File.Exists(sourceFilePath))
					{
						// Loose files always go to the zip root, so two files with the same name
						// give duplicate entries.
						zip.CreateEntryFromFile(sourceFilePath, Path.GetFileName(sourceFilePath));
					}
					// if a folder, all file inside folder will be added in the zip file with the relative path of the folder
					else if (Directory.Exists(sourceFilePath))
					{
						string rootFolderName = Path.GetFileName(sourceFilePath);

						foreach (string filePath in Directory.GetFiles(sourceFilePath, "*", SearchOption.AllDirectories))
						{
							string filePathInside = Path.GetFullPath(filePath);

							// if a file is to be excluded, continue to next file
							if (IsExcluded(filePathInside, excludePaths))
								continue;

							// the relative file path inside the folder
							string filePathRelativeToFolderPath = GetRelativePath(sourceFilePath, filePathInside);

							string zipRelativePath;
							// if only add a folder, don't put the folder in the path
							if (onlyOneItem)
							{
								zipRelativePath = filePathRelativeToFolderPath;
							}
							else
							{
								// Keep top-level folder in zip path
								zipRelativePath = Path.Combine(rootFolderName, filePathRelativeToFolderPath);
							}

							// use the folders to create a relative path of the file in the zip format
							zipRelativePath = zipRelativePath.Replace("\\", "/");

							// Add the file with full path in the zip with the relative path
							zip.CreateEntryFromFile(filePathInside, zipRelativePath);
						}
					}
				}
			}
		}

		// Main function to get the relative path of a path based on a base path
		private string GetRelativePath(string basePath, string fullPath)
        {
            // Append a slash to path to always be a folder and get the correct relative path in MakeRelativeUri
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar.ToString();
            }

            // Both paths must be absolute, or Uri throws.
            var baseUri = new Uri(basePath);
            var fileUri = new Uri(fullPath);
            // MakeRelativeUri escapes characters such as spaces, so the result is unescaped again.
            return Uri.UnescapeDataString(
                baseUri
                    .MakeRelativeUri(fileUri)
                    .ToString()
                    .Replace('/', Path.DirectorySeparatorChar));
        }

        // Function to check if a path is excluded
        private bool IsExcluded(string path, List<string> excludePaths)
        {
            for (int i = 0; i < excludePaths.Count; i++)
            {
                string excludedPath = excludePaths[i].TrimEnd(Path.DirectorySeparatorChar);
                // check if the path is the excluded path or lies under it
                if (string.Equals(path, excludedPath, StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith(excludedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static ZipFileHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ZipFileHelper();
                }

                return _instance;
            }
        }
    }
}
