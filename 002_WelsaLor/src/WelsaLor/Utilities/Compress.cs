using System.IO;           // File, Path, FileStream

using ICSharpCode.SharpZipLib.Zip;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Helper class to compress files 
    /// </summary>
    public class Compress
    {
        public Compress()
        {
            
        }
 

        /// <summary>
        /// Compress a file and delete the original file
        /// </summary>
 
        public static void CompressToZip(FileInfo file)
        {
            string zipFile = Path.ChangeExtension(file.FullName, ".zip");

            using (ZipFile zip = ZipFile.Create(zipFile))
            {
                zip.BeginUpdate();
                zip.Add(file.FullName, file.Name);
                zip.CommitUpdate();
            }

            FileInfo zipInfo = new FileInfo(zipFile);
            // The zip takes the source file's time before the source is deleted, so its age still
            // reflects the data.
            zipInfo.LastWriteTimeUtc = file.LastWriteTimeUtc;
            file.Delete();
        }
        
    }
}
