/*
 * An exception that carries an error code plus the stage and the resource that failed, alongside
 * the user-facing message. A second exception raised while cleaning up after the original failure
 * can be attached to it later.
 */
using System;

namespace SeltaFen.Service
{
    internal sealed class InstallerOperationException : Exception
    {
        internal InstallerOperationException(string errorCode, string stage, string resource, string userMessage, Exception innerException)
            : base(userMessage, innerException)
        {
            ErrorCode = errorCode;
            Stage = stage;
            Resource = resource;
        }

        internal string ErrorCode { get; }
        internal string Stage { get; }
        internal string Resource { get; }
        internal Exception CleanupException { get; private set; }
        internal void AttachCleanupException(Exception exception) { CleanupException = exception; }
    }
}
