// Stand-in for the maker's framework basics (Fensanix.Foundation.*): logging to standard error,
// embedded resources and the framework's dictionary.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Fensanix.Foundation.Diagnostics
{
    public interface ILog
    {
        void Debug(object message);
        void Info(object message);
        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public static class LogProvider
    {
        public static ILog GetLogger(Type type) => new ConsoleLog(type.Name);

        private class ConsoleLog : ILog
        {
            private readonly string m_name;

            public ConsoleLog(string name) { m_name = name; }

            public void Debug(object message) { if (Environment.GetEnvironmentVariable("NORVOTOR_DEBUG") != null) Write("DEBUG", message); }

            public void Info(object message) => Write("INFO", message);

            public void Error(object message) => Write("ERROR", message);

            public void Error(object message, Exception exception) => Write("ERROR", message + " " + exception);

            public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));

            private void Write(string level, object message) => Console.Error.WriteLine("{0} {1} {2}: {3}", DateTime.Now.ToString("s"), level, m_name, message);
        }
    }
}

namespace Fensanix.Foundation.Resources
{
    public static class ResourceHelper
    {
        public static string ReadResourceContentAsString(Assembly assembly, string resourceName)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new FileNotFoundException("Resource not found: " + resourceName);
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}

namespace Fensanix.Foundation.Collections
{
    public class PmxDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
