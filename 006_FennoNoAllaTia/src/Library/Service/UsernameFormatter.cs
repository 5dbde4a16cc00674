using System.Reflection;
using log4net;

namespace FennoNo.AllaTia.Library.Service
{
    /// <summary>
    /// Provides access to username after performing some modifications on it
    /// </summary>
    public class UsernameFormatter
    {
        /// <summary>
        /// Returns the username.
        /// </summary>
        /// <param name="username">Username for formatting</param>
        public virtual string ApplyFormatting(string username)
        {
            // Base implementation returns the name unchanged; subclasses override this to reshape
            // it.
            return username;
        }

        /// <summary>
        /// Resolves to UsernameFormatter, so subclasses log under the base type's name.
        /// </summary>
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
