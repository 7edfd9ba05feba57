// Stand-in for the hospital system's common logging library (Inventec.Common.Logging), which
// can't be had: one line with time and level on standard error.
using System;
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace Inventec.Common.Logging
{
    public static class LogSystem
    {
        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(Exception ex)
        {
            Write("ERROR", ex.GetType().FullName + ": " + ex.Message);
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", System.DateTime.Now, level, message);
        }
    }

    public static class LogUtil
    {
        /// <summary>The name of the member that the lambda reads, e.g. "x" for () => x.</summary>
        public static string GetMemberName<T>(Expression<Func<T>> expression)
        {
            return ((MemberExpression)expression.Body).Member.Name;
        }

        public static string TraceData(string name, object data)
        {
            return name + ":" + JsonConvert.SerializeObject(data);
        }
    }
}
