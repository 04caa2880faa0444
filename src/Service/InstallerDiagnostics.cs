/*
 * Turns an installer failure into two texts: a short Russian message for the user and a multi-line
 * diagnostic report. Both search the exception graph for the first InstallerOperationException and
 * take its error code, or DefaultErrorCode if there is none. The report adds environment details,
 * the whole exception tree with path labels, and any cleanup exception the operation exception
 * carries. The user message appends the innermost exception's text only when the top message
 * doesn't already contain it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace SeltaFen.Service
{
    internal static class InstallerDiagnostics
    {
        private const string DefaultErrorCode = "LBI-INSTALL-001";

        internal static string CreateReport(string operation, Exception exception)
        {
            return BuildReport(operation, exception);
        }

        internal static string BuildUserMessage(Exception exception)
        {
            var operation = FindOperationException(exception);
            // A null exception yields a fixed Russian fallback text rather than a crash.
            var message = exception?.Message?.Trim() ?? "Неизвестная ошибка установки.";
            var rootCause = FindRootCause(exception)?.Message?.Trim();

            // The check is case-insensitive, so a top message "Copy failed: access denied" with
            // root cause "Access denied" gets no extra line.
            if (!string.IsNullOrWhiteSpace(rootCause) &&
                message.IndexOf(rootCause, StringComparison.OrdinalIgnoreCase) < 0)
                message += Environment.NewLine + "Причина: " + rootCause;

            message += Environment.NewLine + "Код ошибки: " + (operation?.ErrorCode ?? DefaultErrorCode);
            return message;
        }

        private static string BuildReport(string operation, Exception exception)
        {
            var operationException = FindOperationException(exception);
            // The installer version is read from the file version resource of the assembly running
            // this code.
            var installerVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location)
                .FileVersion;
            var text = new StringBuilder();

            text.AppendLine("DorraVan Installer — диагностический отчёт");
            text.AppendLine("Время: " + DateTimeOffset.Now.ToString("O"));
            text.AppendLine("Версия установщика: " + installerVersion);
            text.AppendLine("Операция: " + operation);
            text.AppendLine("Код ошибки: " + (operationException?.ErrorCode ?? DefaultErrorCode));
            if (operationException != null)
            {
                text.AppendLine("Этап: " + operationException.Stage);
                if (!string.IsNullOrWhiteSpace(operationException.Resource))
                    text.AppendLine("Ресурс: " + operationException.Resource);
            }

            text.AppendLine("Windows: " + Environment.OSVersion?.ToString());
            text.AppendLine(".NET Framework CLR: " + Environment.Version?.ToString());
            text.AppendLine("64-bit ОС/процесс: " + Environment.Is64BitOperatingSystem + "/" +
                            Environment.Is64BitProcess);
            text.AppendLine();
            text.AppendLine("Цепочка исключений:");
            // The root is labelled [0]. Children append .0, .1 for aggregate members or .inner, so
            // [0].inner.1 is the second member of an aggregate wrapped by the top exception.
            AppendExceptionTree(text, exception, "[0]");

            // The cleanup failure gets its own tree because it is held on the operation exception,
            // not in its inner chain.
            if (operationException?.CleanupException != null)
            {
                text.AppendLine();
                text.AppendLine("Дополнительная ошибка очистки временных файлов:");
                AppendExceptionTree(text, operationException.CleanupException, "[cleanup]");
            }

            // TrimEnd drops the newline left by the last AppendLine.
            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// This is a depth-first search that returns the first match. An aggregate's members are
        /// searched in order before falling through to InnerException, which for AggregateException
        /// is its first member again.
        /// </summary>
        private static InstallerOperationException FindOperationException(Exception exception)
        {
            if (exception == null) return null;
            if (exception is InstallerOperationException installerException) return installerException;

            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    var found = FindOperationException(inner);
                    if (found != null) return found;
                }
            }

            return FindOperationException(exception.InnerException);
        }

        private static void AppendExceptionTree(StringBuilder text,
            Exception exception,
            string path)
        {
            if (exception == null) return;

            text.AppendLine(path + " " + exception.GetType().FullName);
            text.AppendLine("Message: " + exception.Message);
            // X8 prints eight uppercase hex digits, so -1 becomes 0xFFFFFFFF.
            text.AppendLine("HResult: 0x" + exception.HResult.ToString("X8"));
            if (!string.IsNullOrWhiteSpace(exception.StackTrace))
                text.AppendLine(exception.StackTrace);

            if (exception is AggregateException aggregate)
            {
                for (var i = 0; i < aggregate.InnerExceptions.Count; i++)
                    AppendExceptionTree(text, aggregate.InnerExceptions[i], path + "." + i);
                // Returning here keeps an aggregate's InnerException, its first member, from being
                // written a second time under .inner.
                return;
            }

            if (exception.InnerException != null)
                AppendExceptionTree(text, exception.InnerException, path + ".inner");
        }

        /// <summary>
        /// Only InnerException is followed, so for an AggregateException this descends through its
        /// first member alone.
        /// </summary>
        private static Exception FindRootCause(Exception exception)
        {
            while (exception?.InnerException != null)
                exception = exception.InnerException;

            return exception;
        }
    }
}
