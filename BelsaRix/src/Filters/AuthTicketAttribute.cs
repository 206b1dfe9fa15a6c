using System.Text.RegularExpressions;
using System.Web.Mvc;

namespace BelsaRix.Filters
{
    /// <summary>
    /// Sign-in ticket checks.
    /// </summary>
    public class AuthTicketAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// A password is 6 to 32 characters without spaces.
        /// </summary>
        public bool ValidatePassword(string password)
        {
            return password != null && Regex.IsMatch(password, @"^\S{6,32}$");
        }
    }
}
