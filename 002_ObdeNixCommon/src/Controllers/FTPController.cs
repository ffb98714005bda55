/*
 * Uploads and downloads files over FTP to one server, through a shared singleton. Init must run
 * first. It stores host, port and credentials, creates each listed folder and records it in
 * _createdDirs. UploadFile and DownloadFileFTP read those fields and return empty or null if they
 * were never set. UploadFile creates each segment of an unseen remote path once and remembers the
 * path. It then hands off to UploadFileProc and Upload, which send the file with a fresh WebClient
 * using STOR.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
namespace ObdeNix.Common.Controllers
{
    public class FTPController
    {
        private WebClient _uploadClient;
        /// <summary>
        /// Holds the remote paths already handled in this session, matched by exact string, so
        /// UploadFile skips MakeDirectory calls for them.
        /// </summary>
        private List<string> _createdDirs;

        #region Singleton
        /// <summary>
        /// Backing field for Instance, created on first read.
        /// </summary>
        static FTPController _instance;

        #endregion End of Singleton

        #region FTP INFO
        protected string FtpUser { get; set; }
        protected string FtpPass { get; set; }
        protected string FtpServerUrl { get; set; }

        protected int FTPPort {get; set;}

        protected string YYYYDDMM { get; set; }

        protected string CameraName { get; set; }
        #endregion End of FTP INFO
        public FTPController()
        {
           
        }

        /// <summary>
        /// Calling Init again replaces the settings and starts a fresh _createdDirs list. Each
        /// folder entry is one MakeDirectory call, so "a/b" needs "a" to exist already. Entries are
        /// recorded even when creation failed.
        /// </summary>
        public void Init(string username, string password, string hostPath, int port, List<string> folders)
        {
            _createdDirs = new List<string>();
            FtpPass = password;
            FtpUser = username;
            FtpServerUrl = hostPath;
            FTPPort = port;

            if (folders != null)
            {
                foreach (string item in folders)
                {
                    if (string.IsNullOrEmpty(item)) continue;

                    CreateDir(item);

                    _createdDirs.Add(item);
                }
            }

            _uploadClient = new WebClient();
            _uploadClient.Credentials = new NetworkCredential(FtpUser, FtpPass);
        }
        /// <summary>
        /// Returns true only when the server answers PathnameCreated. An error reply, as for a
        /// directory that already exists, throws a WebException that is reported as false. So false
        /// does not mean the directory is missing.
        /// </summary>
        private bool CreateDir(string dirname)
        {
            try
            {
                // Get the object used to communicate with the server.
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(string.Format("ftp://{0}:{1}/{2}", FtpServerUrl, FTPPort, dirname));
                request.Method = WebRequestMethods.Ftp.MakeDirectory;
                request.Credentials = new NetworkCredential(FtpUser, FtpPass);

                using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == FtpStatusCode.PathnameCreated)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        //Upload file contents
        //Route: ftp://ftpserver/remotepath/fileName
        public string UploadFile(string localPath, string remotePath, string fileName)
        {
            try
            {
                if (_createdDirs.Find(x => x.Equals(remotePath)) == null)
                {
                    // Builds each prefix in turn. For "cam1/day1", created becomes "/cam1" and
                    // then "/cam1/day1", because null + "/" + item gives "/cam1". Each prefix goes
                    // to CreateDir, and failures are ignored since segments may already exist.
                    string[] dics = remotePath.Split('/');
                    string created = null;
                    foreach (string item in dics)
                    {
                        //Create directory
                        try
                        {
                            created += "/" + item;
                            CreateDir(created);
                        }
                        catch (Exception)
                        {

                        }
                    }
                    // The path is recorded even if some creation failed, so later uploads to it
                    // skip creation.
                    _createdDirs.Add(remotePath);
                }

                // Returns the remote file path, or null if the upload failed. string.Empty comes
                // only from an exception here, for example when Init never ran.
                return UploadFileProc(localPath, remotePath, fileName);
            }
            catch(Exception )
            {
                return string.Empty;
            }
        }

        private string UploadFileProc(string localpath, string remotepath, string fileName)
        {
            try
            {
                // Resolves a relative local path against the current working directory.
                string OriginalLocal = Path.GetFullPath(localpath);
                // For remotepath "cam1/day1" and fileName "a.jpg" this gives "cam1/day1/a.jpg",
                // which is also the value returned on success.
                string target = string.Format("{0}/{1}", remotepath, fileName);

                if (!Upload(OriginalLocal, target))
                {
                    return null;
                }
                return target;
            }
            catch(Exception)
            {
                return null;
            }
        }

        private bool Upload(string filepath, string targetpath)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Credentials = new NetworkCredential(FtpUser, FtpPass);

                    // Backslashes become forward slashes in both paths, so Windows-style remote
                    // paths still form a usable FTP URL.
                    string parsed_filepath = filepath.Replace("\\", "/");
                    string parsed_targetpath = targetpath.Replace("\\", "/");
                    string target = string.Format("ftp://{0}:{1}/{2}", FtpServerUrl, FTPPort, parsed_targetpath);
                    webClient.UploadFile(target, "STOR", parsed_filepath);
                }
                return true;
            }
            catch (Exception )
            {
                _uploadClient = null;
                return false;
            }
        }

        public byte[] DownloadFileFTP(string fileNamePath)
        {
            byte[] data = null;
            try
            {
                string target = string.Format("ftp://{0}:{1}/{2}", FtpServerUrl, FTPPort, fileNamePath);

                using (WebClient request = new WebClient())
                {
                    request.Credentials = new NetworkCredential(FtpUser, FtpPass);
                    data = request.DownloadData(target);
                }
                // An empty remote file and any download error both yield null.
                if(data != null && data.Length > 0)
                {
                    return data;
                }    
                return null;
            }
            catch (Exception)
            {
                
            }
            return null;
        }

        /// <summary>
        /// Creates the shared instance lazily; Init must still be called on it before use.
        /// </summary>
        public static FTPController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FTPController();
                }

                return _instance;
            }
        }
    }
}
