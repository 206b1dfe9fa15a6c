/*
 * Holds administrator name and email entries, plus a comparer that treats two entries as equal
 * when their Email strings are equal, ignoring Name. A null email hashes to 0.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BelsaRix.Config
{
    public class AdministratorEmail
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }
    public class AdministratorEmailList
    {
        public List<AdministratorEmail> AdminEmailList { get; set; }
    }
    public class CompareEmail : IEqualityComparer<AdministratorEmail>
    {
        public bool Equals(AdministratorEmail x, AdministratorEmail y)
        {
            // Uses the default ordinal, case-sensitive string equality; two null emails count as
            // equal.
            return EqualityComparer<string>.Default.Equals(x.Email, y.Email);
        }

        public int GetHashCode(AdministratorEmail adminEmail)
        {
            if (adminEmail == null || adminEmail.Email == null) return 0;
            return adminEmail.Email.GetHashCode();
        }
    }

}
