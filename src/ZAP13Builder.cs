using System.IO;
using System.IO.Compression;

namespace V13Exporter
{
    /// <summary>
    /// Builds the ZAP13 archive of a V13 project: a zip of the folder that holds the project file.
    /// </summary>
    class ZAP13Builder
    {
        private string ProjectPath;

        public ZAP13Builder(string projectPath)
        {
            ProjectPath = projectPath;
        }

        public void Build(string archivePath)
        {
            ZipFile.CreateFromDirectory(Path.GetDirectoryName(Path.GetFullPath(ProjectPath)), archivePath);
        }
    }
}
