// Stand-in for the maker's common package, which no registry here serves. It holds only the
// members that the components call.
//
// GetBestRelevantMessage gives the exception's own message, and with includeInner true the
// messages of its inner exceptions after it, joined by " ".

namespace TELTATRO.Common.Logging
{
    public interface IErrorLogger
    {
        void AddToErrorLog(Exception exception, LogMetaData metaData);
    }

    /// <summary>
    /// What a caller tells the error log beside the exception: two short fields (the components
    /// pass them empty) and any number of detail lines.
    /// </summary>
    public sealed class LogMetaData
    {
        public string Category { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
        public string[] Details { get; init; } = Array.Empty<string>();

        public static LogMetaData Create(string category, string reference, params string[] details)
        {
            return new LogMetaData { Category = category, Reference = reference, Details = details };
        }
    }
}

namespace TELTATRO.Common.OtherExtensions
{
    public static class ExceptionMessageExtensions
    {
        public static string GetBestRelevantMessage(this Exception exception, bool includeInner = false)
        {
            var messages = new List<string> { exception.Message };
            for (var inner = exception.InnerException; includeInner && inner != null; inner = inner.InnerException)
            {
                messages.Add(inner.Message);
            }
            return string.Join(" ", messages);
        }
    }
}

namespace TELTATRO.Common.Repositories.Exceptions
{
    /// <summary>
    /// Thrown by a tenant repository when a tenant code is unknown or already taken.
    /// </summary>
    public class RepositoryException : Exception
    {
        public RepositoryException(string message) : base(message)
        {
        }
    }
}

namespace TELTATRO.Common.Tenancy
{
    public class Tenant
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Area { get; set; }
        public string? Domain { get; set; }
        public string? License { get; set; }
        public bool IsActive { get; set; }
        public string[] SubtenantCodes { get; set; } = Array.Empty<string>();
        /// <summary>Keyed by configuration name.</summary>
        public IDictionary<string, DataStoreConfiguration> DataStoreConfigurations { get; set; } = new Dictionary<string, DataStoreConfiguration>();
        /// <summary>Keyed by configuration name.</summary>
        public IDictionary<string, EventStoreConfiguration> EventStoreConfigurations { get; set; } = new Dictionary<string, EventStoreConfiguration>();
    }

    public class DataStoreConfiguration
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>"SQL" for SQL Server, "MySQL" for MySQL.</summary>
        public string Type { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
        /// <summary>Comma separated.</summary>
        public string? Tags { get; set; }

        public bool IsMsSQL() => Type == "SQL";
    }

    public class EventStoreConfiguration
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string ConnectionString { get; set; } = string.Empty;
        /// <summary>Comma separated.</summary>
        public string? Tags { get; set; }
    }
}
