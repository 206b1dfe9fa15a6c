using PhonebookServer.DataAPI;

namespace PhonebookServer.Utils
{
    public class PhoneBookUtils
    {
        /// <summary>
        /// True when the edited contact differs from its snapshot in a stored field (name,
        /// telephone, mobile, other, ring, group, directory), i.e. there is something to save;
        /// also true without a snapshot.
        /// </summary>
        public static bool CompareContact(DirectoryEntry oldContact, DirectoryEntry newContact)
        {
            if (newContact == null)
                return false;
            if (oldContact == null)
                return true;
            return oldContact.Name != newContact.Name
                || oldContact.Telephone != newContact.Telephone
                || oldContact.Mobile != newContact.Mobile
                || oldContact.Other != newContact.Other
                || oldContact.Ring != newContact.Ring
                || oldContact.Group != newContact.Group
                || oldContact.Did != newContact.Did;
        }
    }
}
