/*
 * Keeps the corpus folder AI\Knowledge under the application base directory, the folder that
 * AiKnowledgeService reads, in step with a release tag published on the server. EnsureUpToDate
 * clears leftovers of interrupted runs and compares the remote tag with the local release.txt
 * through ShouldDownload. It then downloads the archive to a uniquely named zip and installs it
 * through a staging folder and a rename swap. Only after that does it record the remote tag
 * locally. Run wraps this and logs failures, and network reads go through CreateClient with a
 * 60-second timeout and no caching.
 */
using ObdeNix.CrossSync.Helpers;
using SQLServer2MongoDb.Base.Enum;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;

namespace ObdeNix.CrossSync.AI.Rag
{
    // The AI knowledge corpus is downloaded from the server, not shipped inside the application.
    // A change of the published release.txt triggers a new download of the Knowledge archive.
    public static class KnowledgeAutoUpdater
    {
        // https service: TLS 1.2 must be enabled explicitly on .NET 4.6.
        private const string ReleaseUrl = "https://downloads.example/Sync/AI/release.txt";
        /// <summary>
        /// Archive whose top-level Knowledge folder replaces the local corpus folder.
        /// </summary>
        private const string ArchiveUrl = "https://downloads.example/Sync/AI/Knowledge.zip";

        private const string KnowledgeFolderName = "Knowledge";
        private const string ReleaseFileName = "release.txt";
        /// <summary>
        /// Each prefix is followed by a fresh GUID, so repeated runs never reuse a name and
        /// RemoveLeftovers can find these items by prefix alone.
        /// </summary>
        private const string StagingPrefix = "Knowledge.staging-";
        private const string PreviousPrefix = "Knowledge.previous-";
        private const string DownloadPrefix = "Knowledge.download-";
        /// <summary>
        /// TimedWebClient applies this to each request, covering both the release read and the
        /// archive download.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 60000;

        /// <summary>
        /// Same folder that AiKnowledgeService.LoadCorpus uses as its corpus parent, so an install
        /// here changes what the next index check sees.
        /// </summary>
        public static string AiRoot
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AI"); }
        }

        // True when the corpus folder holds at least one .md/.json document.
        public static bool KnowledgeIsPresent
        {
            get { return HasKnowledge(AiRoot); }
        }

        // Never throws: failures are only logged.
        public static void Run()
        {
            try
            {
                EnsureUpToDate(AiRoot);
            }
            catch (Exception ex)
            {
                LogWriter.WriteLogToFile(LogTypeEnum.Error, "Knowledge auto-update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Leftovers are removed first. release.txt is rewritten only after InstallArchive
        /// succeeds, so a failed download or install keeps the old tag and the next run tries
        /// again.
        /// </summary>
        public static void EnsureUpToDate(string aiRoot)
        {
            Directory.CreateDirectory(aiRoot);
            RemoveLeftovers(aiRoot);

            bool knowledgeIsPresent = HasKnowledge(aiRoot);
            // Null when the tag cannot be fetched or is blank.
            var remoteRelease = TryReadRemoteRelease();

            // release.txt unreadable + an existing corpus: keep working offline.
            if (!ShouldDownload(knowledgeIsPresent, ReadLocalRelease(aiRoot), remoteRelease))
            {
                return;
            }

            // A download or install failure propagates out of this method after the finally block
            // deletes the partial zip, and Run turns it into a log entry.
            string archivePath = Path.Combine(aiRoot, DownloadPrefix + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                using (var client = CreateClient())
                {
                    client.DownloadFile(ArchiveUrl, archivePath);
                }
                InstallArchive(archivePath, aiRoot);
            }
            finally
            {
                TryDeleteFile(archivePath);
            }

            string localReleasePath = Path.Combine(aiRoot, ReleaseFileName);
            // With no remote tag, which only happens when the corpus was missing, the local tag is
            // deleted so that a later readable tag compares unequal and triggers a fresh download.
            if (remoteRelease != null)
            {
                File.WriteAllText(localReleasePath, remoteRelease);
            }
            else
            {
                TryDeleteFile(localReleasePath);
            }
        }

        // The version tag is the change signal: re-download on any difference, never on
        // equality, so a rolled-back corpus installs exactly like a new one.
        internal static bool ShouldDownload(bool knowledgeIsPresent, string localRelease, string remoteRelease)
        {
            // No corpus always downloads, and an unreadable remote tag never replaces an existing
            // corpus. Otherwise the trimmed tags are compared ordinally: local "v3" plus a newline
            // against remote "v3" means no download, while "V3" against "v3" downloads.
            if (!knowledgeIsPresent)
            {
                return true;
            }
            if (remoteRelease == null)
            {
                return false;
            }
            return !string.Equals((localRelease ?? "").Trim(), remoteRelease.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Looks only at files directly inside the Knowledge folder, not subfolders, and matches
        /// extensions case-insensitively, like LoadCorpus.
        /// </summary>
        internal static bool HasKnowledge(string aiRoot)
        {
            string knowledgePath = Path.Combine(aiRoot, KnowledgeFolderName);
            if (!Directory.Exists(knowledgePath))
            {
                return false;
            }
            foreach (string file in Directory.GetFiles(knowledgePath))
            {
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".md" || extension == ".json")
                {
                    return true;
                }
            }
            return false;
        }

        // The archive contains the top folder "Knowledge", so extracting it into the AI folder
        // yields <BaseDirectory>\AI\Knowledge. It is staged first and swapped in with renames
        // so that readers of the corpus never see a half-written folder.
        internal static void InstallArchive(string archivePath, string aiRoot)
        {
            // GUID-suffixed names keep each attempt's staging and backup folders apart from
            // earlier leftovers.
            string stagingPath = Path.Combine(aiRoot, StagingPrefix + Guid.NewGuid().ToString("N"));
            string previousPath = Path.Combine(aiRoot, PreviousPrefix + Guid.NewGuid().ToString("N"));
            string knowledgePath = Path.Combine(aiRoot, KnowledgeFolderName);

            try
            {
                // Extracting into a fresh folder leaves the live corpus untouched until both
                // checks below pass.
                ZipFile.ExtractToDirectory(archivePath, stagingPath);

                string extractedKnowledgePath = Path.Combine(stagingPath, KnowledgeFolderName);
                if (!Directory.Exists(extractedKnowledgePath))
                {
                    throw new InvalidOperationException("The published archive does not contain a 'Knowledge' folder.");
                }
                // HasKnowledge on the staging root inspects staging\Knowledge, the folder about to
                // be moved in.
                if (!HasKnowledge(stagingPath))
                {
                    throw new InvalidOperationException("The published archive contains no .md or .json document.");
                }

                bool keptPrevious = Directory.Exists(knowledgePath);
                if (keptPrevious)
                {
                    // The live folder is moved aside rather than deleted, so it can be restored if
                    // the next move fails.
                    Directory.Move(knowledgePath, previousPath);
                }
                try
                {
                    Directory.Move(extractedKnowledgePath, knowledgePath);
                }
                catch (Exception)
                {
                    // Restores the old corpus only if the new one did not end up in place, then
                    // rethrows.
                    if (keptPrevious && !Directory.Exists(knowledgePath))
                    {
                        Directory.Move(previousPath, knowledgePath);
                    }
                    throw;
                }
                if (keptPrevious)
                {
                    // Best-effort deletion. A backup left behind is removed by RemoveLeftovers on
                    // the next run.
                    TryDeleteDirectory(previousPath);
                }
            }
            finally
            {
                // Runs on success and on failure. After a successful swap it removes the wrapper
                // folder and any archive entries outside Knowledge.
                TryDeleteDirectory(stagingPath);
            }
        }

        // "" when release.txt is missing or unreadable.
        internal static string ReadLocalRelease(string aiRoot)
        {
            string releasePath = Path.Combine(aiRoot, ReleaseFileName);
            if (!File.Exists(releasePath))
            {
                return "";
            }
            try
            {
                // Trimmed so that a trailing newline does not cause a mismatch.
                return (File.ReadAllText(releasePath) ?? "").Trim();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Every failure is swallowed, so being offline looks the same as a blank tag, and
        /// ShouldDownload then keeps an existing corpus.
        /// </summary>
        private static string TryReadRemoteRelease()
        {
            try
            {
                using (var client = CreateClient())
                {
                    string content = client.DownloadString(ReleaseUrl);
                    return string.IsNullOrWhiteSpace(content) ? null : content.Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static WebClient CreateClient()
        {
            // OR-ing adds these protocols to those the process already enables without removing
            // any. NoCacheNoStore stops a cached copy of an old tag from hiding a new release. The
            // caller disposes the client.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            return new TimedWebClient
            {
                CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore)
            };
        }

        // Removes what an interrupted update left behind:
        // *.staging-* and *.previous-* folders under the AI folder, old *.download-*.zip files.
        private static void RemoveLeftovers(string aiRoot)
        {
            // Listing errors are swallowed, so cleanup never blocks an update.
            try
            {
                foreach (string directoryPath in Directory.GetDirectories(aiRoot))
                {
                    string directoryName = Path.GetFileName(directoryPath);
                    if (directoryName.StartsWith(StagingPrefix, StringComparison.Ordinal)
                        || directoryName.StartsWith(PreviousPrefix, StringComparison.Ordinal))
                    {
                        TryDeleteDirectory(directoryPath);
                    }
                }
                // Matches only top-level zip files that carry the download prefix.
                foreach (string filePath in Directory.GetFiles(aiRoot, DownloadPrefix + "*.zip"))
                {
                    TryDeleteFile(filePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recursive, best-effort delete that ignores errors such as locked files.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Best-effort delete that ignores errors.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// WebClient exposes no timeout of its own, so each request it creates is given
        /// RequestTimeoutMilliseconds.
        /// </summary>
        private sealed class TimedWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = RequestTimeoutMilliseconds;
                }
                return request;
            }
        }
    }
}
