// Stand-in for the maker's error logger, which can't be had here: it writes the exception and the
// LogMetaData's values to the console's error stream.
using TELTATRO.Common.Logging;

namespace Stubs
{
    public class ConsoleErrorLogger : IErrorLogger
    {
        public void AddToErrorLog(Exception exception, LogMetaData metaData)
        {
            Console.Error.WriteLine($"[error] {metaData.Category} {metaData.Reference} {string.Join(" | ", metaData.Details)}");
            Console.Error.WriteLine(exception);
        }
    }
}
