using System.IO;
using AvSrvEngine;

namespace AvUpdate
{
    /// <summary>
    /// One definition file of the database folder, its versions and the state of its update.
    /// The version of the copy in the folder is kept beside it, in FileName.ver.
    /// </summary>
    public class DefinitionFile
    {
        private readonly string _versionPath;
        private UpdateResult _updateResult = UpdateResult.NothingToUpdate;

        public DefinitionFile(string folder, string fileName)
        {
            FileName = fileName;
            DownloadSuccess = true;
            _versionPath = Path.Combine(folder, fileName + ".ver");
            int version;
            if (File.Exists(Path.Combine(folder, fileName)) && File.Exists(_versionPath)
                && int.TryParse(File.ReadAllText(_versionPath).Trim(), out version))
            {
                LocalVersion = version;
            }
        }

        public string FileName { get; private set; }

        public int LocalVersion { get; private set; }

        public int OnlineVersion { get; set; }

        public string DownloadLink { get; set; }

        public bool CheckedOnline { get; set; }

        public bool ShouldUpdate { get; set; }

        public int Flevel { get; set; }

        public bool DownloadFinished { get; set; }

        /// <summary>
        /// False only when a download of this file failed.
        /// </summary>
        public bool DownloadSuccess { get; set; }

        /// <summary>
        /// NothingToUpdate until a download finishes; a successful one makes the online version local.
        /// </summary>
        public UpdateResult UpdateResult
        {
            get { return _updateResult; }
            set
            {
                _updateResult = value;
                DownloadSuccess = value != UpdateResult.Error && value != UpdateResult.Canceled;
                if (value == UpdateResult.Success)
                {
                    LocalVersion = OnlineVersion;
                    File.WriteAllText(_versionPath, LocalVersion.ToString());
                }
            }
        }
    }
}
