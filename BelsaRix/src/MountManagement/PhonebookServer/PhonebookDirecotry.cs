using System;

namespace BelsaRix.MountManagement.PhonebookServer
{
    /// <summary>
    /// 电话簿目录: a directory as the phonebook server sends it (its SylaraIPPhoneDirectory, same
    /// member names, so its JSON maps onto this class).
    /// </summary>
    [Serializable]
    public class PhonebookDirecotry
    {
        public int Id { get; set; }

        /// <summary>
        /// Id of the parent directory; 0 for a top-level one.
        /// </summary>
        public int Pid { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Directory name shown to the user and on the phones.
        /// </summary>
        public string Prompt { get; set; }

        public PhonebookContact[] DirectoryEntries { get; set; }
    }
}
