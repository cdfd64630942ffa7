/*
 * Outcome of a download, including an attempt count that defaults to zero.
 */
namespace Sydeza.Core;

public sealed record DownloadResult(bool Success, string Code, string Message, int Attempts = 0);
