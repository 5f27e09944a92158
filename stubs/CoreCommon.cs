// Stand-in for the maker's core library (not served by any registry): the logger, the DI
// container that hands it to the engine, and the Utilities helpers that the engine calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Zensaro.Core.Common
{
    public enum Category
    {
        General,
        Processing
    }

    public enum Severity
    {
        Error,
        Debug
    }

    public interface ILogger
    {
        void Write(string message, Category category, Severity severity);
    }

    /// <summary>
    /// Holds the objects that a host registers under a key, for the components it loads.
    /// </summary>
    public static class DIContainer
    {
        private static readonly Dictionary<string, object> s_registrations = new Dictionary<string, object>();

        public static void Register<T>(string key, T instance)
        {
            lock (s_registrations)
            {
                s_registrations[key] = instance;
            }
        }

        /// <exception cref="KeyNotFoundException">Nothing is registered under the key.</exception>
        public static T Resolve<T>(string key)
        {
            lock (s_registrations)
            {
                return (T)s_registrations[key];
            }
        }
    }

    /// <summary>
    /// Writes each entry as a line to a text file: time, category, severity and message.
    /// </summary>
    public class TextLogger : ILogger
    {
        private readonly string m_filePath;

        public TextLogger(string filePath)
        {
            m_filePath = filePath;
        }

        public void Write(string message, Category category, Severity severity)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}{4}",
                                        DateTime.Now, category, severity, message, Environment.NewLine);
            lock (this)
            {
                File.AppendAllText(m_filePath, line);
            }
        }
    }
}

namespace Utilities
{
    public static class AffxResource
    {
        public const string TextLoggerKey = "TextLogger";

        /// <summary>{0} method, {1} message, {2} source, {3} stack trace.</summary>
        public const string LogFormat = "Method: {0}, Message: {1}, Source: {2}, Stack trace: {3}";
    }

    public static class UtilitiesHelper
    {
        /// <summary>
        /// Sets the calling thread's culture and UI culture to en-US.
        /// </summary>
        public static void SetCurrentCulture()
        {
            CultureInfo culture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
