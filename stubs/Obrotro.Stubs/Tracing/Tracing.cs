// Stand-in for the maker's trace library (Obrotro.Diagnostics.Tracing), which can't be had here:
// only the members the agent calls. Each trace is written as one line to the console.
using System.Collections.Concurrent;
using System.Reflection;

namespace Obrotro.Diagnostics.Tracing
{
    public enum TraceLevel
    {
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Names the module a TraceModuleInstaller registers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TraceModuleAttribute : Attribute
    {
        public TraceModuleAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Trace context: key/value pairs written with a trace line, plus the caller's place.
    /// </summary>
    public class TC
    {
        private readonly ConcurrentDictionary<string, string> m_values = new();
        private readonly string m_caller = "";

        public TC()
        {
        }

        public TC(int line, string method, string file)
        {
            m_caller = $"{Path.GetFileName(file)}:{line} {method}";
        }

        public string this[string key]
        {
            get => m_values.TryGetValue(key, out var value) ? value : null;
            set => m_values[key] = value;
        }

        /// <summary>
        /// Tags the context after its line was written; the tag is kept on the context only.
        /// </summary>
        public TC AddTagValue(string key, string value)
        {
            this[key] = value;
            return this;
        }

        public override string ToString()
        {
            var pairs = string.Join(", ", m_values.Select(kvp => kvp.Key + "=" + kvp.Value));
            return string.Join(" ", new[] { m_caller, pairs.Length > 0 ? "{" + pairs + "}" : "" }.Where(s => s.Length > 0));
        }
    }

    public static class TraceContextEx
    {
        public static TC Create() => new TC();
    }

    public interface ITraceProvider
    {
        void Trace(TraceLevel level, TC context, string message);
    }

    internal sealed class ConsoleTraceProvider : ITraceProvider
    {
        private readonly string m_module;

        public ConsoleTraceProvider(string module)
        {
            m_module = module;
        }

        public void Trace(TraceLevel level, TC context, string message)
        {
            var where = context?.ToString();
            Console.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{m_module}] {message}" + (string.IsNullOrEmpty(where) ? "" : " (" + where + ")"));
        }
    }

    public static class TraceProviderExtensions
    {
        public static void TraceInformation(this ITraceProvider provider, string message) => provider.Trace(TraceLevel.Information, null, message);
        public static void TraceInformation(this ITraceProvider provider, string format, params object[] args) => provider.Trace(TraceLevel.Information, null, string.Format(format, args));
        public static void TraceInformation(this ITraceProvider provider, TC context, string message) => provider.Trace(TraceLevel.Information, context, message);
        public static void TraceInformation(this ITraceProvider provider, TC context, string format, params object[] args) => provider.Trace(TraceLevel.Information, context, string.Format(format, args));
        public static void TraceWarning(this ITraceProvider provider, string message) => provider.Trace(TraceLevel.Warning, null, message);
        public static void TraceWarning(this ITraceProvider provider, string format, params object[] args) => provider.Trace(TraceLevel.Warning, null, string.Format(format, args));
        public static void TraceWarning(this ITraceProvider provider, TC context, string message) => provider.Trace(TraceLevel.Warning, context, message);
        public static void TraceWarning(this ITraceProvider provider, TC context, string format, params object[] args) => provider.Trace(TraceLevel.Warning, context, string.Format(format, args));
        public static void TraceError(this ITraceProvider provider, string message) => provider.Trace(TraceLevel.Error, null, message);
        public static void TraceError(this ITraceProvider provider, string format, params object[] args) => provider.Trace(TraceLevel.Error, null, string.Format(format, args));
        public static void TraceError(this ITraceProvider provider, TC context, string message) => provider.Trace(TraceLevel.Error, context, message);
        public static void TraceError(this ITraceProvider provider, TC context, string format, params object[] args) => provider.Trace(TraceLevel.Error, context, string.Format(format, args));
    }

    /// <summary>
    /// A named trace module; the id is kept for the caller's sake only.
    /// </summary>
    public class TraceModule
    {
        public TraceModule(string name, string id)
        {
            TraceProvider = new ConsoleTraceProvider(name);
        }

        public ITraceProvider TraceProvider { get; }

        public void TraceInformation(string message) => TraceProvider.TraceInformation(message);
        public void TraceInformation(string format, params object[] args) => TraceProvider.TraceInformation(format, args);
        public void TraceInformation(TC context, string message) => TraceProvider.TraceInformation(context, message);
        public void TraceInformation(TC context, string format, params object[] args) => TraceProvider.TraceInformation(context, format, args);
        public void TraceWarning(string message) => TraceProvider.TraceWarning(message);
        public void TraceWarning(string format, params object[] args) => TraceProvider.TraceWarning(format, args);
        public void TraceWarning(TC context, string message) => TraceProvider.TraceWarning(context, message);
        public void TraceWarning(TC context, string format, params object[] args) => TraceProvider.TraceWarning(context, format, args);
        public void TraceError(string message) => TraceProvider.TraceError(message);
        public void TraceError(string format, params object[] args) => TraceProvider.TraceError(format, args);
        public void TraceError(TC context, string message) => TraceProvider.TraceError(context, message);
        public void TraceError(TC context, string format, params object[] args) => TraceProvider.TraceError(context, format, args);
    }

    /// <summary>
    /// A trace module that is named by a TraceModuleInstaller's attribute.
    /// </summary>
    public class TraceModuleEx : TraceModule
    {
        public TraceModuleEx(Type installer)
            : base(installer.GetCustomAttribute<TraceModuleAttribute>()?.Name ?? installer.Name, "")
        {
        }
    }

    /// <summary>
    /// Static tracing through the module that TInstaller names.
    /// </summary>
    public class TraceModuleEx<TInstaller> where TInstaller : TraceModuleInstaller
    {
        private static readonly TraceModuleEx s_module = new TraceModuleEx(typeof(TInstaller));

        public static TC TraceInformation(string message)
        {
            var context = new TC();
            s_module.TraceInformation(context, message);
            return context;
        }

        public static void TraceInformation(TC context, string message) => s_module.TraceInformation(context, message);
        public static void TraceInformation(TC context, string format, params object[] args) => s_module.TraceInformation(context, format, args);
        public static TC TraceWarning(string message)
        {
            var context = new TC();
            s_module.TraceWarning(context, message);
            return context;
        }

        public static void TraceWarning(TC context, string message) => s_module.TraceWarning(context, message);
        public static void TraceWarning(TC context, string format, params object[] args) => s_module.TraceWarning(context, format, args);
        public static TC TraceError(string message)
        {
            var context = new TC();
            s_module.TraceError(context, message);
            return context;
        }

        public static void TraceError(TC context, string message) => s_module.TraceError(context, message);
        public static void TraceError(TC context, string format, params object[] args) => s_module.TraceError(context, format, args);
    }

    /// <summary>
    /// Registers a trace module at install time; the module's name is its TraceModuleAttribute.
    /// </summary>
    public class TraceModuleInstaller : System.Configuration.Install.Installer
    {
    }
}
