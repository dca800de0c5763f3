/*
 * Runs PowerShell scripts in a hidden, profile-free powershell.exe and returns their trimmed
 * standard output. RunJsonAsync prepends a helper function that the script calls to print one JSON
 * value between marker lines unique to that call. It then extracts that block and checks that it
 * parses. Nonzero exit codes, cancellation, and missing, repeated or malformed frames become
 * exceptions, each recorded through DiagnosticWriter when one is set.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ZentaFen.Core;

namespace ZentaFen.Service;

internal static class PowerShellRunner
{
    public static async Task<string> RunJsonAsync(string script, string operation, CancellationToken ct)
    {
        // A fresh GUID per call keeps ordinary script output from matching the markers.
        var token = Guid.NewGuid().ToString("N");
        var begin = "ZENTAFEN_JSON_BEGIN_" + token;
        var end = "ZENTAFEN_JSON_END_" + token;
        // The helper prints the literal null for $null instead of calling ConvertTo-Json. The
        // newline written before the begin marker puts it on its own line even if earlier output
        // lacked a trailing newline.
        var wrapped = "function Write-ZentaFenJson { param($InputObject,[int]$Depth=4)\n" +
            "$json=if($null -eq $InputObject){'null'}else{ConvertTo-Json -InputObject $InputObject -Compress -Depth $Depth -ErrorAction Stop}\n" +
            "[Console]::WriteLine([Environment]::NewLine+'" + begin + "')\n" +
            "[Console]::WriteLine($json)\n" +
            "[Console]::WriteLine('" + end + "')\n" +
            "}\n" + script;
        var raw = await RunAsync(wrapped, ct);
        // Line endings are normalised so that markers are found by exact whole-line equality.
        var lines = raw.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var starts = Enumerable.Range(0, lines.Length).Where(i => lines[i] == begin).ToArray();
        var ends = Enumerable.Range(0, lines.Length).Where(i => lines[i] == end).ToArray();
        // The script must call Write-ZentaFenJson exactly once. Zero or repeated frames are
        // rejected rather than guessed at.
        if (starts.Length != 1 || ends.Length != 1 || ends[0] <= starts[0])
        {
            DiagnosticWriter.Current?.Record("windows", "json_result_invalid",
                $"operation={operation}; reason=missing_or_duplicate_frame; output_lines={lines.Length}", "error");
            throw new InvalidOperationException("PowerShell не вернул однозначный результат операции: " + operation);
        }
        var json = string.Join('\n', lines[(starts[0] + 1)..ends[0]]);
        // The JSON is parsed only to validate it, and the original text is what gets returned.
        try { using var _ = JsonDocument.Parse(json); }
        catch (JsonException ex)
        {
            DiagnosticWriter.Current?.Record("windows", "json_result_invalid",
                "operation=" + operation + "; reason=invalid_json", "error");
            throw new InvalidOperationException("PowerShell вернул повреждённый результат операции: " + operation, ex);
        }
        // Non-blank output outside the frame is only logged as a warning, with a count of lines
        // that look like JSON arrays.
        var extra = lines.Where((line, i) => (i < starts[0] || i > ends[0]) && !string.IsNullOrWhiteSpace(line)).ToArray();
        if (extra.Length > 0)
        {
            var arrays = extra.Count(line => line.TrimStart().StartsWith('['));
            DiagnosticWriter.Current?.Record("windows", "json_extra_output",
                $"operation={operation}; output_lines={extra.Length}; array_lines={arrays}", "warning");
        }
        return json;
    }

    public static async Task<string> RunAsync(string script, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-NoLogo");
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-ExecutionPolicy");
        psi.ArgumentList.Add("Bypass");
        psi.ArgumentList.Add("-Command");
        // Console output is switched to UTF-8 without a BOM so that it matches
        // StandardOutputEncoding.
        psi.ArgumentList.Add("$utf8=New-Object System.Text.UTF8Encoding($false);[Console]::OutputEncoding=$utf8;$OutputEncoding=$utf8;" + script);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить PowerShell");
        // Both streams are drained concurrently before the wait, so a full pipe cannot stall the
        // child process.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        var watch = Stopwatch.StartNew();
        try { await process.WaitForExitAsync(ct); }
        catch (OperationCanceledException)
        {
            try
            {
                // On cancellation the whole process tree is killed and given up to three seconds
                // to exit. Errors during the kill are ignored so that the cancellation exception
                // still propagates.
                if (!process.HasExited)
                {
                    process.Kill(true);
                    await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(3));
                }
            }
            catch { }
            DiagnosticWriter.Current?.Record("windows", "command_cancelled", $"duration_ms={watch.ElapsedMilliseconds}", "warning");
            throw;
        }
        var stdout = await output;
        var stderr = await error;
        DiagnosticWriter.Current?.Record("windows", "command_completed",
            $"exit_code={process.ExitCode}; duration_ms={watch.ElapsedMilliseconds}; " + (process.ExitCode == 0 ? "ok" : stderr), "info");
        // A nonzero exit throws with the trimmed stderr, or with the exit code when stderr is
        // blank.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr)
                ? $"PowerShell завершился с кодом {process.ExitCode}" : stderr.Trim());
        return stdout.Trim();
    }
}
