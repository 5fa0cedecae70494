using System;

namespace UiPath.TaskMining.Uploader.Core.Model;

/// <summary>
/// What came of transporting one file.
/// </summary>
public class TransportFileResult
{
    /// <summary>
    /// Private, so results are created only through the factory methods, one for each outcome.
    /// </summary>
    private TransportFileResult(string file, TransportFileOutcome outcome, Exception exception = null)
    {
        File = file;
        Outcome = outcome;
        Exception = exception;
    }

    public string File { get; }

    public TransportFileOutcome Outcome { get; }

    public Exception Exception { get; }

    /// <summary>
    /// Only Success counts as successful. Unset, Cancelled and every failure return false.
    /// </summary>
    public bool Successful => Outcome == TransportFileOutcome.Success;

    public static TransportFileResult Unset(string file) => new(file, TransportFileOutcome.Unset);

    public static TransportFileResult Success(string file) => new(file, TransportFileOutcome.Success);

    public static TransportFileResult Cancelled(string file) => new(file, TransportFileOutcome.Cancelled);

    public static TransportFileResult AccessFailed(string file) => new(file, TransportFileOutcome.AccessFailed);

    /// <summary>
    /// This maps to the plain Fail outcome. Cancelled, Unset and AccessFailed carry no exception.
    /// </summary>
    public static TransportFileResult ContentExpectationFailed(string file, Exception exception) =>
        new(file, TransportFileOutcome.Fail, exception);

    public static TransportFileResult PreconditionFailed(string file, Exception exception) =>
        new(file, TransportFileOutcome.PreconditionFailed, exception);

    public static TransportFileResult TransportFailed(string file, Exception exception) =>
        new(file, TransportFileOutcome.TransportFailed, exception);
}
