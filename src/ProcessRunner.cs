using System.Diagnostics;

namespace AI_BUDDY;

/// <summary>
///  Runs external programs, captures output, and launches interactive console windows.
///  Resolves executables from a fresh PATH so tools installed this session are found
///  without restarting the app.
/// </summary>
internal static class ProcessRunner
{
	/// <summary>
	///  Runs a command (claude/codex are .cmd shims via COMSPEC, so executables only).
	/// </summary>
	public static ProcessResult Run(string fileName, string arguments, string? workingDirectory, int timeoutMs)
	{
		ProcessStartInfo startInfo = new()
		{
			FileName = fileName,
			Arguments = arguments,
			WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
			StandardOutputEncoding = System.Text.Encoding.UTF8,
			StandardErrorEncoding = System.Text.Encoding.UTF8
		};

		startInfo.Environment["PATH"] = CurrentPath();

		System.Text.StringBuilder output = new();
		System.Text.StringBuilder error = new();

		try
		{
			using Process process = new() { StartInfo = startInfo };
			process.OutputDataReceived += (_, eventArgs) =>
			{
				if (eventArgs.Data is not null)
					_ = output.AppendLine(eventArgs.Data);
			};

			process.ErrorDataReceived += (_, eventArgs) =>
			{
				if (eventArgs.Data is not null)
					_ = error.AppendLine(eventArgs.Data);
			};

			_ = process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			if (!process.WaitForExit(timeoutMs))
			{
				try
				{
					process.Kill(entireProcessTree: true);
				}
				catch (Exception)
				{
				}

				return new ProcessResult { ExitCode = -1, StdOut = output.ToString(), StdErr = "timeout" };
			}

			process.WaitForExit(); // ensure async output drains
			return new ProcessResult { ExitCode = process.ExitCode, StdOut = output.ToString(), StdErr = error.ToString() };
		}
		catch (Exception exception)
		{
			return new ProcessResult { ExitCode = -1, StdErr = exception.Message };
		}
	}

	/// <summary>
	///  Opens the user's own visible PowerShell window with the fresh PATH. The command runs in that
	///  window, so the user can watch and interact. The command text is passed as an explicit argument
	///  (single argv entry) — never parsed by cmd.exe.
	/// </summary>
	public static Process? RunInPowerShellWindow(string powerShellCommand, string? workingDirectory = null)
	{
		string script = "$env:PATH = " + PsQuote(CurrentPath()) + "; " + powerShellCommand;
		string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
		ProcessStartInfo startInfo = new()
		{
			FileName = "powershell.exe",
			Arguments = $"-NoExit -NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}",
			UseShellExecute = true
		};

		if (!string.IsNullOrWhiteSpace(workingDirectory) && Directory.Exists(workingDirectory))
			startInfo.WorkingDirectory = workingDirectory;

		return Process.Start(startInfo);
	}

	/// <summary>
	///  Single-quote escaping for PowerShell string literals.
	/// </summary>
	public static string PsQuote(string value)
	{
		return "'" + value.Replace("'", "''") + "'";
	}

	/// <summary>
	///  Machine PATH + User PATH + current process PATH, de-duplicated, for command resolution.
	/// </summary>
	public static string CurrentPath()
	{
		string machine = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "";
		string user = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
		string current = Environment.GetEnvironmentVariable("PATH") ?? "";
		List<string> entries = [];
		HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

		foreach (string entry in $"{machine}{Path.PathSeparator}{user}{Path.PathSeparator}{current}".Split(Path.PathSeparator))
		{
			string trimmed = entry.Trim();
			if (trimmed.Length > 0 && seen.Add(trimmed))
				entries.Add(trimmed);
		}

		return string.Join(Path.PathSeparator, entries);
	}

	/// <summary>
	///  Finds an executable: first the explicit candidate paths (environment variables expanded),
	///  then the given names on PATH.
	/// </summary>
	public static string? FindExecutable(IEnumerable<string> fixedCandidates, IEnumerable<string> namesOnPath)
	{
		foreach (string candidate in fixedCandidates)
		{
			if (string.IsNullOrWhiteSpace(candidate))
				continue;
			string expanded = Environment.ExpandEnvironmentVariables(candidate);
			if (File.Exists(expanded))
				return expanded;
		}

		string[] directories = CurrentPath().Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
		foreach (string name in namesOnPath)
		{
			foreach (string directory in directories)
			{
				string clean = directory.Trim().Trim('"');
				if (clean.Length == 0)
					continue;
				string full;
				try
				{
					full = Path.Combine(Environment.ExpandEnvironmentVariables(clean), name);
				}
				catch (Exception)
				{
					continue;
				}

				if (File.Exists(full))
					return full;
			}
		}

		return null;
	}
}
