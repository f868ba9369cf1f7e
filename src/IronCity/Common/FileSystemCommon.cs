using System.IO;

namespace IronCity.Common
{
    public static class FileSystemCommon
    {
        // The client's install folder: the folder its assemblies run from.
        public static string XtuProgramFilesClientDirectory
        {
            // The tests look for the model file aioc.onnx in this folder.
            get { return Path.GetDirectoryName(typeof(FileSystemCommon).Assembly.Location); }
        }
    }
}
