using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.IO;

namespace MiraLin.Data
{
    /// <summary>
    /// One entry per collection, recording whether its indexes have already been created.
    /// </summary>
    [Serializable]
    public class IndexesRegister
    {
        /// <summary>
        /// Check wheter the index is created over the collection.
        /// </summary>
        public bool IsRegistered { get; set; }
        /// <summary>
        /// Collection name.
        /// </summary>
        public string CollectionName { get; set; }
    }

    /// <summary>
    /// A single serializer is shared by Read and Write, since building one for a type is costly.
    /// </summary>
    [Serializable]
    public class IndexesRegisterList : BindingList<IndexesRegister>
    {
        static XmlSerializer serializer = new XmlSerializer(typeof(IndexesRegisterList));
        /// <summary>
        /// Read the list stored in xml format to list.
        /// </summary>
        /// <param name="file">The xml file that store the register.</param>
        /// <returns>IndexesRegister list.</returns>
        public static IndexesRegisterList Read(string file)
        {
            // A missing file yields an empty list, so callers never get null.
            if (File.Exists(file))
            {
                try
                {
                    using (Stream stream = File.OpenRead(file))
                    {
                        return (IndexesRegisterList)serializer.Deserialize(stream);
                    }
                }
                catch
                {
                    // An unreadable or malformed file is treated like a missing one and yields an
                    // empty list.
                    return new IndexesRegisterList();
                }
            }

            else
                return new IndexesRegisterList();
        }
        /// <summary>
        /// Serialize the list to the specified file.
        /// </summary>
        /// <param name="file">The specified file the list will deserialize into.</param>
        public void Write(string file)
        {
            // GetDirectoryName returns an empty string for a bare file name, which
            // Directory.Exists reports as absent.
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            try
            {
                // FileMode.Create truncates an existing file, so the whole list is rewritten each
                // time.
                using (Stream stream = File.Open(file, FileMode.Create))
                {
                    // Any serialization or IO failure is swallowed, so a failed write leaves no
                    // signal to the caller.
                    serializer.Serialize(stream, this);
                }
            }
            catch
            {
            }
        }
    }
}
