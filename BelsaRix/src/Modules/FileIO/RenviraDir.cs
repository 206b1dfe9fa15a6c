/*
 * Holds one directory's name together with the list of its files.
 */
namespace BelsaRix.Modules.FileIO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class RenviraDir
    {
        public string DirName { get; set; }
        public RenviraFileList RenviraFiles { get; set; }
    }
}
