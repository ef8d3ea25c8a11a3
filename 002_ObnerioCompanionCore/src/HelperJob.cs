namespace Obnerio.Companion.Core;

/// <summary>What one run of a backend helper returned: its exit code and standard output.</summary>
public sealed record HelperResult(int ExitCode, string Output);
