using System.Collections.Generic;
using PhonebookServer.DataAPI;

namespace PhonebookServer.Utils
{
    /// <summary>
    /// Two contacts are the same when both name and telephone are equal (ordinal), the rule the
    /// phonebook page uses for duplicates.
    /// </summary>
    public class ContactComparer : IEqualityComparer<DirectoryEntry>
    {
        public bool Equals(DirectoryEntry x, DirectoryEntry y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return string.Equals(x.Name, y.Name) && string.Equals(x.Telephone, y.Telephone);
        }

        public int GetHashCode(DirectoryEntry obj)
        {
            if (obj == null)
                return 0;
            return ((obj.Name ?? string.Empty) + "\u0001" + (obj.Telephone ?? string.Empty)).GetHashCode();
        }
    }
}
