/*
 * Runs a PowerShell script for the printer code. Arguments travel as the environment variables
 * SYVENIA_ARG0, SYVENIA_ARG1, ... so a printer name never becomes part of the script text. The
 * result is (exit code 0, error text, output text); where no PowerShell can be started the call
 * fails with its message.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace ValtaLio.Printing;

public static class PowerShellRunner
{
    public static async Task<(bool Ok, string Error, string Output)> RunAsync(string script, params string[] args)
    {
        var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", script }) psi.ArgumentList.Add(a);
        for (var i = 0; i < args.Length; i++) psi.Environment["SYVENIA_ARG" + i] = args[i];
        try
        {
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return (p.ExitCode == 0, (await error).Trim(), (await output).Trim());
        }
        catch (Win32Exception e)
        {
            return (false, e.Message, "");
        }
    }
}
