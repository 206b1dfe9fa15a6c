/*
 * Provides one lazily created shared instance with stateless helpers. It redirects a response,
 * reads a property by reflection, looks up a client's hardware address through ARP, and tests
 * whether a file can be opened exclusively.
 */
using System;
using System.Web;

namespace BelsaRix
{
    /// <summary>
    ///     给用户的公共服务属性.
    /// </summary>
    public class Utility
    {
        #region fields

        private static readonly Lazy<Utility> lazy = new Lazy<Utility>(() => new Utility());

        #endregion

        #region property

        /// <summary>
        ///     Gets an instance of a <see cref="Utility" />.
        /// </summary>
        public static Utility Instance
        {
            get { return lazy.Value; }
        }

        #endregion

        #region methods

        public void RedirectUrl(HttpContextBase httpContext, string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                // A null or empty URL leaves the response untouched.
                return;
            }

            // Clearing drops any buffered output. The redirect is skipped if one is already under
            // way, and the true argument ends the request after redirecting.
            httpContext.Response.Clear();
            httpContext.Response.BufferOutput = true;
            if (!httpContext.Response.IsRequestBeingRedirected)
            {
                httpContext.Response.Redirect(url, true);
            }
        }

        public object GetPropertyValue(object obj, string property)
        {
            // Throws if obj is null or has no public property with that name, because GetProperty
            // then returns null.
            return obj.GetType().GetProperty(property).GetValue(obj, null);
        }

        public string GetMAC(HttpContextBase httpContext)
        {
            if (null != httpContext.Request.UserHostAddress)
            {
                int ldest = WindowsSDK.inet_addr(httpContext.Request.UserHostAddress.Trim());
                long macinfo = 0;
                var len = 6;
                WindowsSDK.SendARP(ldest, 0, ref macinfo, ref len);
                var temString = macinfo.ToString("X");
                // A zero value means the lookup produced no address, and an empty string is
                // returned.
                if (temString == "0")
                    return string.Empty;

                // Left-pads with zeros to 12 hex digits, which is six bytes.
                while (temString.Length < 12)
                {
                    temString = temString.Insert(0, "0");
                }
                var macAddress = "";
                // Each pair at an even offset 0 to 10 is inserted at the front, so byte order is
                // reversed with no separators. Example: 123456789ABC becomes BC9A78563412.
                for (int i = 0; i < 11; i++)
                {
                    if (i % 2 == 0)
                    {
                        if (i == 10)
                        {
                            macAddress = macAddress.Insert(0, temString.Substring(i, 2));
                        }
                        else
                        {
                            macAddress = macAddress.Insert(0, temString.Substring(i, 2));
                        }
                    }
                }
                return macAddress;
            }
            return string.Empty;
        }

        public bool FileLocked(string fileName)
        {
            System.IO.FileStream fs = null;
            try
            {
                // The open succeeds only if no other handle is open on the file. Success means not
                // locked, and the finally closes the stream.
                fs = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite,
                  System.IO.FileShare.None);
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                try
                {
                    // This is to handle a special case when calling System.IO.File.Open(...)
                    // on a file that the currently logged-in user has only Read access to.
                    // In this case an UnauthorizedAccessException exception is thrown.
                    fs = System.IO.File.Open(fileName, System.IO.FileMode.Open,
                      System.IO.FileAccess.Read, System.IO.FileShare.None);
                }
                catch (Exception)
                {

                    // Even the read-only exclusive open failed, so the file counts as locked.
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Any other failure, including a missing file or a bad path, is reported as
                // locked.
                return true;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
        }

        #endregion
    }
}
