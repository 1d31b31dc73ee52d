using System;
using System.Reflection;

namespace ZalneNex.Db
{
    public class PublicFunc
    {
        public static void ShowExceptionErr(Exception ex, MethodBase method, string strInfo)
        {
            // A library has no window of its own, so the error is shown on standard error:
            // where it happened, what went wrong, and the SQL or connection string involved.
            Console.Error.WriteLine("{0}.{1}: {2}", method.DeclaringType.Name, method.Name, ex.Message);
            Console.Error.WriteLine("    {0}", strInfo);
        }
    }
}
