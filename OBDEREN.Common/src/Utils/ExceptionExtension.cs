using System;
using System.Text;

namespace OBDEREN.Common.Utils
{
    public static class ExceptionExtension
    {
        /// <summary>
        /// The messages of the exception and all its inner exceptions, outermost first.
        /// </summary>
        public static string CombineAllExceptions(this Exception exc)
        {
            var sb = new StringBuilder();
            for (var e = exc; e != null; e = e.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append(" --> ");
                sb.AppendFormat("{0}: {1}", e.GetType().Name, e.Message);
            }
            return sb.ToString();
        }
    }
}
