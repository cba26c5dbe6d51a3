/*
 * Describes an update: a version string, files to fetch and files to delete, each with a path, a
 * URL, a hash and a flag named OnlyOnce.
 */
using System;
using System.Collections.Generic;

namespace YukkuriMovieMaker_v3
{
    public class UpdateData
    {
        public string Version { get; set; }
        public List<FileData> FileList { get; set; }
        public List<FileData> DeleteFiles { get; set; }
    }
    public class FileData
    {
        public bool OnlyOnce { get; set; }
        public string Path { get; set; }
        public string URL { get; set; }
        public string Hash { get; set; }
    }
}
