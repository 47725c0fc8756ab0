/*
 * Runs the git command-line program as a child process. The runner never prompts: a remote that
 * asks for credentials fails instead of waiting for input.
 */
using System.Diagnostics;
using System.Text;

namespace Beutl.Editor.VersionControl;

/// <summary>
/// Runs one git command in a working directory and returns its exit code, output and error text;
/// the options choose input, extra environment, an output cap and whether raw bytes and progress
/// lines are produced.
/// </summary>
internal interface IGitCliRunner
{
    Task<GitCommandResult> RunAsync(
        string workingDirectory, IReadOnlyList<string> arguments, GitCommandOptions options, CancellationToken cancellationToken);
}

internal sealed class GitCliRunner(string executable) : IGitCliRunner
{
    public async Task<GitCommandResult> RunAsync(
        string workingDirectory, IReadOnlyList<string> arguments, GitCommandOptions options, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList hands each argument to git as is, so spaces or quotes in paths need no
        // escaping.
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        if (options.UseLiteralPathspecs) start.Environment["GIT_LITERAL_PATHSPECS"] = "1";
        // Overrides are applied last, so they can replace the prompt and pathspec settings made
        // above.
        foreach ((string name, string value) in options.EnvironmentOverrides ?? new Dictionary<string, string>())
            start.Environment[name] = value;

        using Process process = Process.Start(start)!;
        using CancellationTokenRegistration registration = cancellationToken.Register(() =>
        {
            // Kill throws InvalidOperationException once the process has exited; that case is
            // ignored.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        });
        // Standard error is drained in the background before stdin is written and stdout read, so
        // a full error pipe cannot stall git.
        Task<string> stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await process.StandardInput.WriteAsync(options.StandardInput ?? "");
        process.StandardInput.Close();

        // Output past the cap is read and dropped, so git never blocks on a full pipe.
        var stdout = new MemoryStream();
        bool truncated = false;
        byte[] buffer = new byte[81920];
        int read;
        while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer, CancellationToken.None)) > 0)
        {
            // With a cap of 100000 and 81920 bytes already kept, a further 81920-byte read keeps
            // 18080 and sets truncated; later reads keep 0.
            int keep = options.MaxStdoutBytes is int max ? (int)Math.Clamp(max - stdout.Length, 0, read) : read;
            truncated |= keep < read;
            stdout.Write(buffer, 0, keep);
        }

        // Cancellation works by killing the process, so the wait itself ignores the token, and the
        // exception comes only after exit.
        await process.WaitForExitAsync(CancellationToken.None);
        cancellationToken.ThrowIfCancellationRequested();
        string text = Encoding.UTF8.GetString(stdout.GetBuffer(), 0, (int)stdout.Length);
        if (options.StdoutProgress is { } progress)
        {
            // Progress gets the lines only after git exits, with CR removed from CRLF endings.
            foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) progress.Report(line.TrimEnd('\r'));
        }

        return new GitCommandResult(process.ExitCode, text, await stderr, truncated,
            options.CaptureStdoutBytes ? stdout.ToArray() : null);
    }
}
