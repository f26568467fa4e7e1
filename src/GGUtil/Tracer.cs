using System;
using System.IO;
using UnityEngine;

namespace GGUtil
{
    public static class Tracer
    {
        /// <summary>
        /// Writes a desync report to a new file under Logs~/Traces/ and logs its path as an error.
        /// </summary>
        public static void WriteChecksumMismatch(string report)
        {
            string dir = Path.Combine("Logs~", "Traces");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, $"checksum-mismatch-{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.txt");
            File.WriteAllText(path, report);
            Debug.LogError("Checksum mismatch report written to " + Path.GetFullPath(path));
        }
    }
}
