using System;

namespace BelsaRix.MountManagement.PhonebookServer
{
    /// <summary>
    /// 电话簿联系人: a contact as the phonebook server sends it (its DirectoryEntry, same member
    /// names, so its JSON maps onto this class).
    /// </summary>
    [Serializable]
    public class PhonebookContact
    {
        public int Id { get; set; }

        /// <summary>
        /// Id of the directory holding the contact.
        /// </summary>
        public int Did { get; set; }

        public string Name { get; set; }

        public string Telephone { get; set; }

        public string Mobile { get; set; }

        public string Other { get; set; }

        public int Ring { get; set; }

        public string Group { get; set; }

        /// <summary>
        /// Photo and door-camera capture, base64 encoded.
        /// </summary>
        public string Photo { get; set; }

        public string Capture { get; set; }
    }
}
