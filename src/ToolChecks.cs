/*
 * Builds the ordered list of rows the Setup tab shows, each a SetupCheck with a state, a detail
 * line and optionally a fix. RunAll probes in a fixed order: Git, its global identity, GitHub CLI,
 * sign-in, the project repo and remote, each provider with its key, then rules, permissions,
 * CadQuery, Blender and the global SOP files. Later checks take earlier results as input, so an
 * absent tool turns dependent rows into Blocked rather than failing them. A fix is either
 * PowerShell text in ActionScript, optionally with ActionFolder, or an in-process DirectAction,
 * and nothing here runs either kind. TrustedFolders and EditFile are static hooks the caller sets;
 * when they are unset, the checks fall back to no folders and an edit action that does nothing.
 */
using System.IO;
namespace AI_BUDDY;

/// <summary>
/// Detects the tools an AI BUDDY project needs and offers a script that fixes
/// what is missing. Detection is read-only; anything that installs or signs in
/// runs in a separate window as a button action, never automatically, because
/// sign-in opens a browser and installs change the computer.
/// </summary>
internal static class ToolChecks
{
    /// <summary>Path to the first executable that exists, whatever its name.</summary>
    public static string? FindGit()
    {
        // Tries the default install path first, then the name-only candidate. A null result is
        // what RunAll turns into a Missing row with an install script.
        return ProcessRunner.FindExecutable(
            new[] { Path.Combine(ProgramFiles, "Git", "cmd", "git.exe") },
            new[] { "git.exe" });
    }

    public static string? FindGh()
    {
        // Same lookup as FindGit, for gh.exe under its default install folder.
        return ProcessRunner.FindExecutable(
            new[] { Path.Combine(ProgramFiles, "GitHub CLI", "gh.exe") },
            new[] { "gh.exe" });
    }

    /// <summary>
    /// Resolved on each use rather than cached.
    /// </summary>
    static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    /// <summary>
    /// PowerShell that installs one package with winget and says what to do
    /// afterwards. When winget is not there it opens App Installer in the Store.
    /// </summary>
    static string WingetScript(string packageId, string displayName)
    {
        // Every caller here passes a literal package id, which goes into the command unquoted.
        // displayName is part of a message and so passes through PsQuote. The two accept flags
        // keep winget from stopping to ask. The else branch only opens the Store page, leaving the
        // person to run the action again afterwards.
        return "if (Get-Command winget -ErrorAction SilentlyContinue) { "
             + "Write-Host " + ProcessRunner.PsQuote("Installing " + displayName + " ...") + "; "
             + "winget install --id " + packageId + " -e --accept-source-agreements --accept-package-agreements; "
             + "Write-Host 'Done. Press Refresh on the Setup tab. You can close this window.' "
             + "} else { "
             + "Write-Host 'winget is not installed. Opening App Installer in the Microsoft Store; "
             + "install it, then try again.' -ForegroundColor Yellow; "
             + "Start-Process 'ms-windows-store://pdp/?ProductId=9NBLGGH4NNS1' }";
    }

    public static List<SetupCheck> RunAll(IReadOnlyList<IAiProvider> providers, string? projectFolder)
    {
        List<SetupCheck> checks = new List<SetupCheck>();

        string? git = FindGit();
        // When Git is found, the row has no action and the detail is its path. When it is not
        // found, the row is counted as a missing tool and gets the winget script.
        checks.Add(new SetupCheck
        {
            Label = "Git",
            State = git == null ? SetupState.Missing : SetupState.Ok,
            Detail = git ?? "git.exe not found",
            ActionText = git == null ? "Install Git" : null,
            ActionScript = git == null ? WingetScript("Git.Git", "Git for Windows") : null,
            CountsAsMissingTool = git == null,
        });
        // Receives the found path or null, so the identity row can report Blocked instead of
        // trying to run git.
        checks.Add(CheckGitIdentity(git));

        string? gh = FindGh();
        checks.Add(new SetupCheck
        {
            Label = "GitHub CLI",
            State = gh == null ? SetupState.Missing : SetupState.Ok,
            Detail = gh ?? "gh.exe not found",
            ActionText = gh == null ? "Install GitHub CLI" : null,
            ActionScript = gh == null ? WingetScript("GitHub.cli", "GitHub CLI") : null,
            CountsAsMissingTool = gh == null,
        });

        // Kept in a variable because only its Ok state lets CheckProjectRepo offer to create the
        // GitHub repo.
        SetupCheck ghAuth = CheckGitHubSignIn(gh);
        checks.Add(ghAuth);
        checks.AddRange(CheckProjectRepo(git, gh,
                                         signedIn: ghAuth.State == SetupState.Ok,
                                         projectFolder));

        // Each provider's install row carries an action in both states. Install is offered when
        // the provider is absent and Update when it is found, with the script built for that case.
        foreach (IAiProvider provider in providers)
        {
            string? exe = provider.FindExecutable();
            bool installed = exe != null;
            checks.Add(new SetupCheck
            {
                Label = provider.DisplayName,
                State = installed ? SetupState.Ok : SetupState.Missing,
                Detail = exe ?? "not installed",
                ActionText = installed ? "Update" : "Install " + provider.ShortName,
                ActionScript = provider.BuildInstallScript(installed),
                CountsAsMissingTool = !installed,
            });
            // A key row follows only for providers that name a key, directly after that provider's
            // install row.
            if (provider.ApiKeyName != null)
            {
                checks.Add(CheckApiKey(provider));
            }
        }

        // These run after all providers. CheckGlobalSops adds one row per distinct rules path,
        // which may be none.
        checks.Add(CheckClaudeRules());
        checks.Add(CheckClaudePermissions());
        checks.Add(CheckCadQuery());
        checks.Add(CheckBlender());
        checks.AddRange(CheckGlobalSops(providers));
        return checks;
    }

    /// <summary>
    /// The Python that has CadQuery. It is probed on known install paths first
    /// so the check does not depend on the checking process's PATH; the Store
    /// alias on PATH does not count.
    /// </summary>
    static string? FindCadPython()
    {
        // Checks the per-user folder, then the machine-wide one, for each version from 3.12 down
        // to 3.9, with versions as the outer loop. Example: with a per-user Python311 and a
        // machine-wide Python312 both present, the machine-wide Python312 is returned, because
        // 3.12 is tried first.
        string local = Path.Combine(Environment.GetFolderPath(
                                        Environment.SpecialFolder.LocalApplicationData),
                                    "Programs", "Python");
        foreach (string version in new[] { "Python312", "Python311", "Python310", "Python39" })
        {
            string perUser = Path.Combine(local, version, "python.exe");
            if (File.Exists(perUser))
            {
                return perUser;
            }
            string machineWide = Path.Combine(ProgramFiles, version, "python.exe");
            if (File.Exists(machineWide))
            {
                return machineWide;
            }
        }

        // The name lookup runs only when no known folder matched. A null result and a result under
        // WindowsApps are both reported as not found.
        string? onPath = ProcessRunner.FindExecutable(Array.Empty<string>(), new[] { "python.exe" });
        // The Store alias opens the Store instead of running anything.
        if (onPath == null || onPath.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return onPath;
    }

    /// <summary>
    /// Installs Python 3.12 for the user when there is none, then CadQuery into
    /// it. Kept non-elevated so it never asks for administrator rights.
    /// </summary>
    static string CadQueryInstallScript()
    {
        // Repeats FindCadPython's search in PowerShell, so the interpreter it installs into is the
        // one the check looks for afterwards. If nothing is found, it installs Python 3.12 per
        // user and assumes the default per-user path, which the Test-Path line then verifies. The
        // pip upgrade, the CadQuery install and the import test each exit with that step's code on
        // failure, so the Done message appears only when all three succeed.
        return
            "$pythonExe = $null; "
          + "$versionNames = @('Python312','Python311','Python310','Python39'); "
          + "foreach ($versionName in $versionNames) { "
          + "$localExe = Join-Path $env:LOCALAPPDATA \"Programs\\Python\\$versionName\\python.exe\"; "
          + "if (Test-Path $localExe) { $pythonExe = $localExe; break }; "
          + "$machineExe = Join-Path $env:ProgramFiles \"$versionName\\python.exe\"; "
          + "if (Test-Path $machineExe) { $pythonExe = $machineExe; break } }; "
          + "if (-not $pythonExe) { $cmd = Get-Command python.exe -ErrorAction SilentlyContinue; "
          + "if ($cmd -and ($cmd.Source -notmatch 'WindowsApps')) { $pythonExe = $cmd.Source } }; "
          + "if (-not $pythonExe) { "
          + "if (Get-Command winget -ErrorAction SilentlyContinue) { "
          + "Write-Host 'Installing Python 3.12 ...'; "
          + "winget install --id Python.Python.3.12 -e --scope user --accept-source-agreements --accept-package-agreements; "
          + "$pythonExe = Join-Path $env:LOCALAPPDATA 'Programs\\Python\\Python312\\python.exe' "
          + "} else { "
          + "Write-Host 'winget is not installed. Opening App Installer in the Microsoft Store; "
          + "install it, then try again.' -ForegroundColor Yellow; "
          + "Start-Process 'ms-windows-store://pdp/?ProductId=9NBLGGH4NNS1'; exit 1 } }; "
          + "if (-not (Test-Path $pythonExe)) { Write-Host 'Python was not found after install.'; exit 1 }; "
          + "Write-Host \"Installing CadQuery with $pythonExe\"; "
          + "& $pythonExe -m pip install --upgrade pip; "
          + "if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }; "
          + "& $pythonExe -m pip install cadquery; "
          + "if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }; "
          + "& $pythonExe -c \"import cadquery; print('cadquery ' + cadquery.__version__)\"; "
          + "if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }; "
          + "Write-Host 'Done. Press Refresh on the Setup tab. You can close this window.'";
    }

    static SetupCheck CheckCadQuery()
    {
        // There are three outcomes. No interpreter gives Missing with the installer. A timed-out
        // probe gives Unknown with no action. Otherwise the import result decides between Ok and
        // Missing.
        string? python = FindCadPython();
        if (python == null)
        {
            return new SetupCheck
            {
                Label = "CadQuery",
                State = SetupState.Missing,
                Detail = "Python 3.12 with CadQuery is not installed",
                ActionText = "Install CadQuery",
                ActionScript = CadQueryInstallScript(),
                CountsAsMissingTool = true,
            };
        }

        // Allows two minutes (120000 ms) for the import, with no working folder.
        ProcessResult probe = ProcessRunner.Run(python, "-c \"import cadquery; print(cadquery.__version__)\"",
                                                null, 120000);
        // -1 is a deadline, not an answer. Importing CadQuery can be slow, so a
        // slow answer must not read as "not there" or the gate keeps telling
        // someone who already ran the installer to run it again.
        if (probe.ExitCode == -1)
        {
            return new SetupCheck
            {
                Label = "CadQuery",
                State = SetupState.Unknown,
                Detail = "could not import cadquery: " + probe.StdErr.Trim(),
            };
        }

        // Ok needs both Succeeded and a non-empty printed version. A run that succeeds but prints
        // nothing still falls through to Missing.
        string version = probe.StdOut.Trim();
        if (probe.Succeeded && version.Length > 0)
        {
            return new SetupCheck
            {
                Label = "CadQuery",
                State = SetupState.Ok,
                Detail = "cadquery " + version + " via " + python,
            };
        }

        // Python exists here but the import failed, so the same installer is offered. Its search
        // order matches FindCadPython's.
        return new SetupCheck
        {
            Label = "CadQuery",
            State = SetupState.Missing,
            Detail = python + " has no CadQuery module",
            ActionText = "Install CadQuery",
            ActionScript = CadQueryInstallScript(),
            CountsAsMissingTool = true,
        };
    }

    /// <summary>
    /// blender.exe from the default install folder, searched below
    /// "Blender Foundation" in both program folders, then PATH.
    /// </summary>
    static string? FindBlender()
    {
        // Both program folders are scanned recursively. A folder that does not exist is skipped,
        // and so is one whose listing throws, so one unreadable root does not stop the search of
        // the other.
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        foreach (string root in new[]
        {
            Path.Combine(ProgramFiles, "Blender Foundation"),
            Path.Combine(programFilesX86, "Blender Foundation"),
        })
        {
            if (!Directory.Exists(root))
            {
                continue;
            }
            string[] candidates;
            try
            {
                candidates = Directory.GetFiles(root, "blender.exe",
                                                SearchOption.AllDirectories);
            }
            catch (Exception)
            {
                continue;
            }
            // Example: "Blender 3.6\blender.exe" and "Blender 4.1\blender.exe" under the same root
            // sort descending with the 4.1 path first, so that path is returned.
            if (candidates.Length > 0)
            {
                // Several versions can sit side by side; take the last path
                // when sorted as text.
                return candidates.OrderByDescending(path => path,
                                                    StringComparer.OrdinalIgnoreCase)
                                 .First();
            }
        }
        // Falls back to a name-only lookup when neither folder yields a match.
        return ProcessRunner.FindExecutable(Array.Empty<string>(), new[] { "blender.exe" });
    }

    static SetupCheck CheckBlender()
    {
        // A found Blender is Ok with no action. Otherwise the row offers the winget install and
        // counts as a missing tool.
        string? blender = FindBlender();
        if (blender != null)
        {
            return new SetupCheck { Label = "Blender",
                                    State = SetupState.Ok,
                                    Detail = blender };
        }
        return new SetupCheck
        {
            Label = "Blender",
            State = SetupState.Missing,
            Detail = "blender.exe not found",
            ActionText = "Install Blender",
            ActionScript = WingetScript("BlenderFoundation.Blender", "Blender"),
            CountsAsMissingTool = true,
        };
    }

    static SetupCheck CheckGitIdentity(string? gitExe)
    {
        // Without Git there is nothing to query, so the row is Blocked with no action until the
        // Git row is fixed.
        if (gitExe == null)
        {
            return new SetupCheck { Label = "Git name and email",
                                    State = SetupState.Blocked,
                                    Detail = "Install Git first" };
        }
        // Each global value is read separately with a ten-second limit. Only the trimmed output is
        // looked at, not the exit code, and both values must be non-empty for Ok.
        string name = ProcessRunner.Run(gitExe, "config --global user.name", null, 10000)
                                   .StdOut.Trim();
        string email = ProcessRunner.Run(gitExe, "config --global user.email", null, 10000)
                                    .StdOut.Trim();
        if (name.Length > 0 && email.Length > 0)
        {
            return new SetupCheck { Label = "Git name and email",
                                    State = SetupState.Ok,
                                    Detail = name + " <" + email + ">" };
        }
        // Asking in PowerShell writes exactly what the person typed, with nothing
        // made up: commits are signed by their own name and email.
        string script =
            "$gitName = Read-Host 'Your name for git commits'; "
          + "$gitEmail = Read-Host 'Your email for git commits'; "
          + "& " + ProcessRunner.PsQuote(gitExe) + " config --global user.name $gitName; "
          + "& " + ProcessRunner.PsQuote(gitExe) + " config --global user.email $gitEmail; "
          + "Write-Host 'Saved. Press Refresh on the Setup tab. You can close this window.'";
        // CountsAsMissingTool is left unset here, unlike the install rows.
        return new SetupCheck
        {
            Label = "Git name and email",
            State = SetupState.Missing,
            Detail = "commits need a name and email",
            ActionText = "Set name and email",
            ActionScript = script,
        };
    }

    static SetupCheck CheckGitHubSignIn(string? ghExe)
    {
        if (ghExe == null)
        {
            return new SetupCheck { Label = "GitHub sign-in",
                                    State = SetupState.Blocked,
                                    Detail = "Install GitHub CLI first" };
        }

        // Twenty-second limit. As in CheckCadQuery, -1 is read as a deadline, so the row is
        // Unknown rather than Missing.
        ProcessResult result = ProcessRunner.Run(ghExe, "auth status --hostname github.com",
                                                 null, 20000);
        if (result.ExitCode == -1)
        {
            return new SetupCheck { Label = "GitHub sign-in",
                                    State = SetupState.Unknown,
                                    Detail = "could not run gh: " + result.StdErr.Trim() };
        }
        // Succeeded alone decides the Ok state. The output text is read only to find the account
        // name.
        if (result.Succeeded)
        {
            // "Logged in to github.com account <name>" and newer "as ..."
            System.Text.RegularExpressions.Match match =
                System.Text.RegularExpressions.Regex.Match(
                    result.StdOut + result.StdErr,
                    @"account\s+(\S+)|as\s+(\S+)");
            // The text searched joins stdout and stderr. Group 1 is set when the "account"
            // alternative matched and group 2 when "as" matched, and whichever succeeded gives the
            // name. Example: "... account abc (keyring)" yields "abc". With no match, the detail
            // is the generic "signed in".
            string who = match.Success
                ? (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
                : "signed in";
            return new SetupCheck { Label = "GitHub sign-in",
                                    State = SetupState.Ok,
                                    Detail = who };
        }

        // The exe is called by its quoted path. --web signs in through the browser, and
        // --git-protocol https sets the protocol gh configures for git.
        string script = "& " + ProcessRunner.PsQuote(ghExe) + " auth login"
                        + " --hostname github.com --git-protocol https --web; "
                        + "Write-Host 'Press Refresh on the Setup tab. You can close this window.'";
        return new SetupCheck
        {
            Label = "GitHub sign-in",
            State = SetupState.Missing,
            Detail = "not signed in",
            ActionText = "Sign in to GitHub",
            ActionScript = script,
        };
    }

    /// <summary>
    /// The project must be a git repo with a GitHub remote for the team to see it.
    /// If it is not, offer to make the first commit or create the GitHub repo.
    /// </summary>
    static IEnumerable<SetupCheck> CheckProjectRepo(string? gitExe, string? ghExe,
                                                    bool signedIn, string? projectFolder)
    {
        // Every path through this iterator yields exactly two rows in the same order, repo then
        // GitHub, so each early exit emits the pair with Blocked states. It is enumerated right
        // away by RunAll's AddRange.
        if (string.IsNullOrWhiteSpace(projectFolder) || !Directory.Exists(projectFolder))
        {
            yield return new SetupCheck { Label = "Project git repo",
                                          State = SetupState.Blocked,
                                          Detail = "Select a project on the Launcher tab" };
            yield return new SetupCheck { Label = "Project on GitHub",
                                          State = SetupState.Blocked,
                                          Detail = "Select a project on the Launcher tab" };
            yield break;
        }
        // Trailing separators are trimmed first, because GetFileName of a path ending in a
        // separator returns an empty string. Example: "D:\work\Robot\" gives "Robot".
        string projectName = Path.GetFileName(projectFolder.TrimEnd('\\', '/'));
        if (gitExe == null)
        {
            yield return new SetupCheck { Label = "Project git repo",
                                          State = SetupState.Blocked,
                                          Detail = "Install Git first" };
            yield return new SetupCheck { Label = "Project on GitHub",
                                          State = SetupState.Blocked,
                                          Detail = "Install Git first" };
            yield break;
        }

        // Runs inside the project folder. Any result other than success with the output "true" is
        // treated as not being a repo.
        ProcessResult inRepo = ProcessRunner.Run(gitExe,
                                                 "rev-parse --is-inside-work-tree",
                                                 projectFolder, 10000);
        if (!inRepo.Succeeded || inRepo.StdOut.Trim() != "true")
        {
            // The commit takes the global name and email, so it fails until the Git name and email
            // row is Ok. The found git is called by its path, which PATH may not list.
            string git = "& " + ProcessRunner.PsQuote(gitExe);
            // The commands name no folder. ActionFolder is set to the project folder for the
            // caller that runs the script.
            string makeRepo = git + " init; " + git + " add -A; " + git + " commit -m 'First commit'; "
                            + "Write-Host 'Press Refresh on the Setup tab. "
                            + "You can close this window.'";
            yield return new SetupCheck
            {
                Label = "Project git repo",
                State = SetupState.Missing,
                Detail = projectName + " is not a git repo",
                ActionText = "Make git repo",
                ActionScript = makeRepo,
                ActionFolder = projectFolder,
            };
            yield return new SetupCheck { Label = "Project on GitHub",
                                          State = SetupState.Blocked,
                                          Detail = "Make the git repo first" };
            yield break;
        }

        yield return new SetupCheck { Label = "Project git repo",
                                      State = SetupState.Ok,
                                      Detail = projectName };

        // Any origin that get-url returns counts as Ok for the GitHub row, and its URL becomes the
        // detail.
        ProcessResult remote = ProcessRunner.Run(gitExe, "remote get-url origin",
                                                 projectFolder, 10000);
        if (remote.Succeeded)
        {
            yield return new SetupCheck { Label = "Project on GitHub",
                                          State = SetupState.Ok,
                                          Detail = remote.StdOut.Trim() };
            yield break;
        }
        // Creating the repo needs both gh and the earlier sign-in result. Without either, the row
        // is Blocked rather than Missing and has no action.
        if (ghExe == null || !signedIn)
        {
            yield return new SetupCheck { Label = "Project on GitHub",
                                          State = SetupState.Blocked,
                                          Detail = "Sign in to GitHub first" };
            yield break;
        }

        // Each character outside letters, digits, dot, underscore and hyphen becomes a hyphen.
        // Example: "My Robot (v2)" becomes "My-Robot--v2-".
        string repoName = System.Text.RegularExpressions.Regex.Replace(projectName,
                                                                        @"[^A-Za-z0-9._-]", "-");
        // --source . uses the script's working folder, --remote origin adds the remote this check
        // looks for, and --push sends the existing commits. The repo is always created private.
        string createRepo = "& " + ProcessRunner.PsQuote(ghExe) + " repo create "
                            + ProcessRunner.PsQuote(repoName)
                            + " --private --source . --remote origin --push; "
                            + "Write-Host 'Press Refresh on the Setup tab. You can close this window.'";
        yield return new SetupCheck
        {
            Label = "Project on GitHub",
            State = SetupState.Missing,
            Detail = "no origin remote; will create private repo " + repoName,
            ActionText = "Create GitHub repo",
            ActionScript = createRepo,
            ActionFolder = projectFolder,
        };
    }

    /// <summary>
    /// The label is ShortName plus the key name with every "ShortName " removed from it. Example:
    /// ShortName "X" with key name "X API key" gives "X API key" rather than "X X API key". A null
    /// key name falls back to "key".
    /// </summary>
    static SetupCheck CheckApiKey(IAiProvider provider)
    {
        // "xAI (Grok) API key" -> label it by the concern, not the company alone.
        string label = provider.ShortName + " " + (provider.ApiKeyName ?? "key")
                                                 .Replace(provider.ShortName + " ", string.Empty);
        // A saved key is Ok. An unsaved required key is Missing, and an unsaved optional key is
        // Unknown. Every case has an action that opens the key dialog with a null first argument.
        bool saved = ProviderKeys.Has(provider.Id);
        string detail = saved
            ? "saved (encrypted)"
            : provider.ApiKeyRequired
                ? "needed to launch; get one at " + provider.ApiKeyHelpUrl
                : "optional; get one at " + provider.ApiKeyHelpUrl;
        return new SetupCheck
        {
            Label = label,
            State = saved ? SetupState.Ok
                    : provider.ApiKeyRequired ? SetupState.Missing
                    : SetupState.Unknown,
            Detail = detail,
            ActionText = saved ? "Change key" : "Set key",
            DirectAction = () => KeyDialog.Ask(null, provider),
        };
    }

    /// <summary>
    /// Checks whether Claude has its own global SOP and the buddy tools note.
    /// </summary>
    static SetupCheck CheckClaudeRules()
    {
        // The state is decided entirely by RulesSync. The fix runs in process through DirectAction
        // rather than in a PowerShell window.
        if (RulesSync.ClaudeImportsSop())
        {
            return new SetupCheck
            {
                Label = "Claude global SOP",
                State = SetupState.Ok,
                Detail = "own copy + AI_BUDDY tools: " + RulesSync.ClaudeMemoryPath,
            };
        }
        return new SetupCheck
        {
            Label = "Claude global SOP",
            State = SetupState.Missing,
            Detail = "give Claude its own SOP (copied from Grok's sop.md) and the buddy tools "
                   + "note in " + RulesSync.ClaudeMemoryPath,
            ActionText = "Set up Claude SOP",
            DirectAction = RulesSync.AddClaudeImport,
        };
    }

    /// <summary>
    /// The left list's folders, for the "may read and edit files" permission.
    /// Set by the form, since ToolChecks has no project list of its own.
    /// </summary>
    public static Func<IReadOnlyList<string>>? TrustedFolders { get; set; }

    /// <summary>
    /// Asks whether the pre-approved permissions are in place, with a direct
    /// button to add them.
    /// </summary>
    static SetupCheck CheckClaudePermissions()
    {
        // When TrustedFolders is unset, both the check and the fix use an empty list. The list is
        // captured here, so the action applies the folders as they were at check time, not at
        // click time.
        IReadOnlyList<string> folders = TrustedFolders?.Invoke()
                                        ?? Array.Empty<string>();
        if (ClaudePermissions.IsApplied(folders))
        {
            return new SetupCheck
            {
                Label = "Claude always-allow",
                State = SetupState.Ok,
                Detail = "OpenOCD, idf.py, dotnet/msbuild, git, pnputil, buddy + "
                         + string.Join(", ", folders),
            };
        }
        return new SetupCheck
        {
            Label = "Claude always-allow",
            State = SetupState.Missing,
            Detail = "Claude asks before builds, flashing and folder access; "
                     + "add always-allow rules to " + ClaudePermissions.SettingsPath,
            ActionText = "Always allow",
            DirectAction = () => ClaudePermissions.Apply(folders),
        };
    }

    /// <summary>
    /// Opens a text file in the form's editor tab. Set by the form, since
    /// ToolChecks has no reference to it.
    /// </summary>
    public static Action<string, string>? EditFile { get; set; }

    /// <summary>
    /// One entry per Global SOP file the SOP button would open, and every tool of
    /// the same AI maker points at the same file so it is not suggested twice.
    /// </summary>
    static IEnumerable<SetupCheck> CheckGlobalSops(IReadOnlyList<IAiProvider> providers)
    {
        // Null paths are dropped and the rest are compared case-insensitively, so providers
        // sharing a file produce one row. Example: two providers whose paths differ only in case
        // give one row, labelled with both short names.
        foreach (string path in providers.Select(provider => provider.HomeRulesPath)
                                         .OfType<string>()
                                         .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string owners = string.Join(", ", providers
                .Where(provider => string.Equals(provider.HomeRulesPath, path,
                                                 StringComparison.OrdinalIgnoreCase))
                .Select(provider => provider.ShortName));
            // A file that does not exist yet is Unknown, not Missing, and the button reads Create.
            // Both cases call EditFile with this row's own path, and the call does nothing if the
            // hook is unset.
            bool exists = File.Exists(path);
            yield return new SetupCheck
            {
                Label = "Global SOP: " + owners,
                State = exists ? SetupState.Ok : SetupState.Unknown,
                Detail = exists ? path : path + " (not created yet)",
                ActionText = exists ? "Edit" : "Create",
                DirectAction = () => EditFile?.Invoke(path, owners + " global SOP"),
            };
        }
    }
}
