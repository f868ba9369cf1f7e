using System.IO;
using Mono.Unix;

namespace IronCity.Common
{
    public class SecurityCheck
    {
        // A file that is a symbolic link, or has another hard link, may point elsewhere: delete it rather than trust it.
        public void RemoveFileIfSymOrHardLink(string path)
        {
            // ReparsePoint marks a symbolic link, LinkCount above 1 another hard link; a missing
            // file is left alone.
            if (File.Exists(path) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new UnixFileInfo(path).LinkCount > 1))
            {
                File.Delete(path);
            }
        }
    }
}
