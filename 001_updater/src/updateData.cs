/*
 * Shapes the update.xml document for XmlSerializer: a version, files to install with their paths
 * and hashes, and files to delete.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace updater
{
    public class UpdateData
    {
        public string Version { get; set; }
        public List<FileData> FileList { get; set; }
        public List<FileData> DeleteFiles { get; set; }
    }
    public class FileData
    {
        public string Path { get; set; }
        public string URL { get; set; }
        public string Hash { get; set; }
    }
}
