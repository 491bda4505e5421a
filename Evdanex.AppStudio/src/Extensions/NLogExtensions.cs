using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using NLog;
using NLog.LayoutRenderers;
using NLog.Layouts;
using NLog.Targets;

namespace Evdanex.AppStudio
{
    /// <summary>
    /// Method tracing and value logging on NLog loggers, at Trace level.
    /// </summary>
    public static class NLogExtensions
    {
        /// <summary>
        /// How many inner exceptions an exception in a log line shows, in the exception's own format.
        /// </summary>
        public const int MaxInnerExceptionLevel = 10;

        /// <summary>
        /// Writes "Enter" with the method name (formatted with <paramref name="args"/> when given)
        /// and, when the result is disposed, "Exit" with the time spent.
        /// </summary>
        public static IDisposable EnterMethod(this Logger log, [CallerMemberName] string method = "", params object[] args)
        {
            if (log == null || !log.IsTraceEnabled)
                return MethodScope.Empty;
            var name = args != null && args.Length > 0 ? string.Format(method, args) : method;
            log.Trace("Enter {0}", name);
            return new MethodScope(log, name);
        }

        public static void LogData(this Logger log, string name, object value)
        {
            if (log == null || !log.IsTraceEnabled)
                return;
            log.Trace("{0} = {1}", name, value);
        }

        /// <summary>
        /// Makes the exceptions written by the configured targets show their type and message
        /// before the format the layout asks for, and their inner exceptions in the same format.
        /// Call it after setting LogManager.Configuration.
        /// </summary>
        public static void ConfigureExceptionFormat()
        {
            var config = LogManager.Configuration;
            if (config == null)
                return;
            foreach (var target in config.AllTargets.OfType<TargetWithLayout>())
            {
                if (!(target.Layout is SimpleLayout layout))
                    continue;
                foreach (var er in layout.LayoutRenderers.SelectMany(Flatten).OfType<ExceptionLayoutRenderer>())
                {
                    if (er.MaxInnerExceptionLevel == 0)
                    {
                        er.MaxInnerExceptionLevel = MaxInnerExceptionLevel;
                        er.Format = "Type,Message," + er.Format;
                        er.InnerFormat = er.Format;
                    }
                }
            }
            // Renderers read their formats when the configuration is applied, so it is applied again.
            LogManager.Configuration = config;
        }

        /// <summary>
        /// The renderer and the renderers inside its wrapped layout (${onexception:…}).
        /// </summary>
        private static System.Collections.Generic.IEnumerable<LayoutRenderer> Flatten(LayoutRenderer renderer)
        {
            yield return renderer;
            if (renderer is NLog.LayoutRenderers.Wrappers.WrapperLayoutRendererBase wrapper && wrapper.Inner is SimpleLayout inner)
            {
                foreach (var r in inner.LayoutRenderers.SelectMany(Flatten))
                    yield return r;
            }
        }

        private sealed class MethodScope : IDisposable
        {
            public static readonly IDisposable Empty = new MethodScope(null, null);

            private readonly Logger _log;
            private readonly string _name;
            private readonly Stopwatch _stopwatch;

            public MethodScope(Logger log, string name)
            {
                _log = log;
                _name = name;
                if (log != null)
                    _stopwatch = Stopwatch.StartNew();
            }

            public void Dispose()
            {
                if (_log == null)
                    return;
                _log.Trace("Exit {0} ({1} ms)", _name, _stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
