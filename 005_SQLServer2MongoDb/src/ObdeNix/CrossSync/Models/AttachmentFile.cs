/*
 * Describes one mail attachment: the trimmed path, the file name, whether it is a file or a
 * folder, a pack URI for the matching icon, and a shortened name for display.
 */
using System.IO;

namespace ObdeNix.CrossSync.Models
{
    public class AttachmentFile
    {
        private string _displayFileName;
        public string FileName { get; set; }

        public string DisplayFileName
        {
            get
            {
                // Computed on the first read and then cached, so a later change to FileName does
                // not update it; the setter discards any value.
                if (_displayFileName == null)
                {
                    if (FileName.Length < 25)
                    {
                        _displayFileName = FileName;
                    }
                    else
                    {
                        // For a 30-character name, this keeps the first 12 and last 9 characters
                        // around "...", giving 24 characters.
                        _displayFileName = FileName.Substring(0, 12) + "..." + FileName.Substring(FileName.Length - 9);
                    }
                }

                return _displayFileName;
            }
            set { }
        }

        public string FilePath { get; set; }

        public string Icon { get; set; }

        public bool IsFile { get; set; }

        public AttachmentFile(string filePath, bool isFile)
        {
            // Both values come from the trimmed path; a null filePath throws before any property
            // is set.
            FileName = Path.GetFileName(filePath.Trim());
            FilePath = filePath.Trim();
            IsFile = isFile;
            Icon = isFile ? "pack://application:,,,/Resources/file_icon.png" : "pack://application:,,,/Resources/folder_icon.png";
        }
    }
}
