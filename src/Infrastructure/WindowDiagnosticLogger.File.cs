using System.Globalization;
using System.Text;

namespace selvanex.App.Infrastructure;

public sealed partial class WindowDiagnosticLogger
{
    /// <summary>
    /// Appends one line to the day's log file under the configured directory. Failures are
    /// swallowed: logging them here would recurse.
    /// </summary>
    private void AppendToFile(string line)
    {
        lock (_fileLock)
        {
            if (_logDirectory is null)
            {
                return;
            }

            try
            {
                var path = Path.Combine(
                    _logDirectory,
                    string.Create(CultureInfo.InvariantCulture, $"diagnostics-{DateTime.Now:yyyyMMdd}.log"));
                File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
