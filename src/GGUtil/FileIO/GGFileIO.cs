/*
 * Resolves relative paths under Unity's persistentDataPath and opens, deletes and lists files
 * there with System.IO.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace GGUtil.FileIO
{
    public enum FileIOLocation
    {
        PersistentDataPath,
    }

    public enum FileAccessType
    {
        WriteOnly,
        ReadWrite,
    }

    public struct FileIOHandle
    {
        public string path;
    }

    public static class GGFileIO
    {
        public static FileIOHandle GetHandle(FileIOLocation location, string relativePath)
        {
            // location is ignored. Leading slashes are stripped because Path.Combine returns a
            // rooted second path alone; "/saves/a.bin" becomes persistentDataPath/saves/a.bin.
            return new FileIOHandle { path = Path.Combine(Application.persistentDataPath, relativePath.TrimStart('/', '\\')) };
        }

        /// <summary>
        /// WriteOnly creates the file (and its folders); ReadWrite opens the existing file without truncating it.
        /// </summary>
        public static Stream OpenStream(FileIOHandle handle, FileAccessType accessType)
        {
            // Runs for ReadWrite too, so a missing file then throws FileNotFoundException.
            Directory.CreateDirectory(Path.GetDirectoryName(handle.path));
            if (accessType == FileAccessType.WriteOnly)
                return new FileStream(handle.path, FileMode.Create, FileAccess.Write);
            return new FileStream(handle.path, FileMode.Open, FileAccess.ReadWrite);
        }

        public static void DeleteFile(FileIOHandle handle)
        {
            File.Delete(handle.path);
        }

        public static FileIOHandle[] GetFileHandles(FileIOHandle directory)
        {
            // A missing folder gives an empty array; only files directly inside are listed.
            if (!Directory.Exists(directory.path)) return new FileIOHandle[0];
            return Directory.GetFiles(directory.path).Select(p => new FileIOHandle { path = p }).ToArray();
        }
    }
}
