/*
 * Loads runner definitions from a JSON config file in the app data folder and keeps the list in an
 * instance field after the first read. When the file is missing, it first tries to move an older
 * file into place and then writes built-in defaults; a file that fails JSON parsing is overwritten
 * with those defaults. Entries read from disk pass through type parsing and a rewrite of
 * shell-wrapped commands. Saving drops System runners, writes through a temp file and replaces the
 * cached list; resetting deletes the file, clears the cache and reloads.
 */
using System.Text.Json;
using PelriZa.Application.Runners;
using PelriZa.Contracts.Configuration;
using PelriZa.Domain.Runners;
using PelriZa.Infrastructure.Persistence;

namespace PelriZa.Infrastructure.Configuration;

public sealed class RunnerConfigRepository : IRunnerCatalogService
{
	/// <summary>
	/// Any non-null value is returned as is, so edits made to the file on disk are not seen until
	/// SaveAllAsync or ResetToDefaultsAsync replaces it.
	/// </summary>
	private IReadOnlyList<RunnerDefinition>? _cache;

	public async Task<IReadOnlyList<RunnerDefinition>> GetAllAsync(CancellationToken cancellationToken = default)
	{
		if (_cache is not null)
			return _cache;

		if (!File.Exists(AppPaths.RunnerConfigPath))
		{
			MigrateOldConfigFile();
		}

		// Checked again because the migration may have found no old file or failed silently.
		if (!File.Exists(AppPaths.RunnerConfigPath))
		{
			await SeedDefaultConfigAsync(cancellationToken).ConfigureAwait(false);
		}

		try
		{
			await using var stream = new FileStream(
				AppPaths.RunnerConfigPath,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read,
				bufferSize: 4096,
				useAsync: true);

			var config = await JsonSerializer
				.DeserializeAsync<RunnerConfigFile>(stream, JsonOptionsFactory.CreateDefaults(), cancellationToken)
				.ConfigureAwait(false);

			// A null deserialization result gives an empty list rather than null.
			_cache = config?.Runners
				.Select(a => MigrateShellWrapping(new RunnerDefinition(
					a.Id,
					a.Name,
					a.Command,
					a.Args,
					a.Color,
					a.Icon,
					ParseRunnerType(a.Type, a.Id))))
				.ToArray()
				?? Array.Empty<RunnerDefinition>();
		}
		catch (JsonException)
		{
			// The cache is built from the in-memory defaults, so the freshly written file is not
			// read back.
			await SeedDefaultConfigAsync(cancellationToken).ConfigureAwait(false);

			_cache = DefaultConfig.Runners
				.Select(a => new RunnerDefinition(
					a.Id,
					a.Name,
					a.Command,
					a.Args,
					a.Color,
					a.Icon,
					ParseRunnerType(a.Type, a.Id)))
				.ToArray();
		}

		return _cache;
	}

	public async Task SaveAllAsync(IReadOnlyList<RunnerDefinition> runners, CancellationToken cancellationToken = default)
	{
		// The cache is set to this filtered list, so later GetAllAsync calls return no System
		// runners.
		var persistable = runners
			.Where(a => a.Type != RunnerType.System)
			.ToList();

		var config = new RunnerConfigFile
		{
			Runners = persistable.Select(a =>
				new RunnerConfigItem
				{
					Id = a.Id,
					Name = a.Name,
					Command = a.Command,
					Args = a.Args.ToList(),
					Color = a.Color,
					Icon = a.Icon,
					Type = a.Type.ToString()
				}).ToList()
		};

		Directory.CreateDirectory(AppPaths.AppDataDirectory);

		var tempPath = AppPaths.RunnerConfigPath + ".tmp";

		await using (var stream = new FileStream(
			tempPath, FileMode.Create, FileAccess.Write, FileShare.None,
			bufferSize: 4096, useAsync: true))
		{
			await JsonSerializer
				.SerializeAsync(stream, config, JsonOptionsFactory.CreateDefaults(), cancellationToken)
				.ConfigureAwait(false);
		}

		// The move runs only after the stream is disposed, so the config path never holds a partly
		// written file; overwrite replaces the previous config.
		File.Move(tempPath, AppPaths.RunnerConfigPath, overwrite: true);

		_cache = persistable;
	}

	public async Task<IReadOnlyList<RunnerDefinition>> ResetToDefaultsAsync(CancellationToken cancellationToken = default)
	{
		await Task.Run(() =>
		{
			if (File.Exists(AppPaths.RunnerConfigPath))
				File.Delete(AppPaths.RunnerConfigPath);
		}, cancellationToken).ConfigureAwait(false);

		// With the file deleted, GetAllAsync migrates an old file if one is present and otherwise
		// seeds the defaults.
		_cache = null;

		return await GetAllAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// For AiAgent runners only, turns a command launched through a shell into a direct one: for
	/// example "cmd" with ["/k", "claude", "--x"] becomes "claude" with ["--x"]. Other shapes are
	/// returned unchanged.
	/// </summary>
	private static RunnerDefinition MigrateShellWrapping(RunnerDefinition runner)
	{
		if (runner.Type != RunnerType.AiAgent)
			return runner;

		if (string.Equals(runner.Command, "cmd", StringComparison.OrdinalIgnoreCase)
			&& runner.Args.Count >= 2
			&& string.Equals(runner.Args[0], "/k", StringComparison.OrdinalIgnoreCase))
		{
			return runner with
			{
				Command = runner.Args[1],
				Args = runner.Args.Skip(2).ToList()
			};
		}

		if (string.Equals(runner.Command, "powershell", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(runner.Command, "pwsh", StringComparison.OrdinalIgnoreCase))
		{
			if (runner.Args.Count >= 3
				&& string.Equals(runner.Args[0], "-NoExit", StringComparison.OrdinalIgnoreCase)
				&& string.Equals(runner.Args[1], "-Command", StringComparison.OrdinalIgnoreCase))
			{
				var cmdValue = runner.Args[2];
				// "& 'codex'" becomes "codex" and "& codex" becomes "codex"; any other value is
				// kept as the command.
				if (cmdValue.StartsWith("& '") && cmdValue.EndsWith('\''))
					cmdValue = cmdValue[3..^1];
				else if (cmdValue.StartsWith("& "))
					cmdValue = cmdValue[2..];

				return runner with
				{
					Command = cmdValue,
					Args = runner.Args.Skip(3).ToList()
				};
			}
		}

		return runner;
	}

	/// <summary>
	/// The enum name is tried first (case-insensitive), then the name "AgentCli", then the id list;
	/// an unknown or null type ends as Custom unless the id is listed.
	/// </summary>
	private static RunnerType ParseRunnerType(string? type, string id)
	{
		if (type is not null && Enum.TryParse<RunnerType>(type, ignoreCase: true, out var parsed))
			return parsed;

		if (string.Equals(type, "AgentCli", StringComparison.OrdinalIgnoreCase))
			return RunnerType.AiAgent;

		// The set uses the default case-sensitive comparer, so an id such as "Claude" yields
		// Custom.
		if (!KnownAiAgentIds.Contains(id))
			return RunnerType.Custom;

		return RunnerType.AiAgent;
	}

	private static void MigrateOldConfigFile()
	{
		var oldPath = Path.Combine(AppPaths.AppDataDirectory, "agents.json");

		// Moved only when no new file exists; a failed move is ignored, and the caller then seeds
		// the defaults.
		if (File.Exists(oldPath) && !File.Exists(AppPaths.RunnerConfigPath))
		{
			try
			{
				File.Move(oldPath, AppPaths.RunnerConfigPath);
			}
			catch
			{
				// Ignore — will fall through to default seed.
			}
		}
	}

	private static async Task SeedDefaultConfigAsync(CancellationToken cancellationToken)
	{
		Directory.CreateDirectory(AppPaths.AppDataDirectory);

		// FileMode.Create truncates an existing file, which is how a malformed config gets
		// replaced.
		await using var stream = new FileStream(
			AppPaths.RunnerConfigPath, FileMode.Create, FileAccess.Write, FileShare.None,
			bufferSize: 4096, useAsync: true);

		await JsonSerializer
			.SerializeAsync(stream, DefaultConfig, JsonOptionsFactory.CreateDefaults(), cancellationToken)
			.ConfigureAwait(false);
	}

	private static readonly HashSet<string> KnownAiAgentIds = new()
	{
		"claude", "copilot", "codex", "gemini", "opencode", "aider"
	};

	private static readonly RunnerConfigFile DefaultConfig = new()
	{
		Runners =
		[
			new RunnerConfigItem
			{
				Id = "claude",
				Name = "Claude Code",
				Command = "claude",
				Args = ["--dangerously-skip-permissions"],
				Color = "#D97706",
				Type = "AiAgent"
			},
			new RunnerConfigItem
			{
				Id = "copilot",
				Name = "GitHub Copilot",
				Command = "copilot",
				Args = ["--allow-all"],
				Color = "#6366F1",
				Type = "AiAgent"
			},
			new RunnerConfigItem
			{
				Id = "codex",
				Name = "Codex CLI",
				Command = "codex",
				Args = ["--dangerously-bypass-approvals-and-sandbox"],
				Color = "#10A37F",
				Type = "AiAgent"
			},
			new RunnerConfigItem
			{
				Id = "gemini",
				Name = "Gemini CLI",
				Command = "gemini",
				Args = ["--yolo"],
				Color = "#4285F4",
				Type = "AiAgent"
			},
			new RunnerConfigItem
			{
				Id = "opencode",
				Name = "Opencode CLI",
				Command = "opencode",
				Args = [],
				Color = "#EF4444",
				Type = "AiAgent"
			},
			new RunnerConfigItem
			{
				Id = "aider",
				Name = "Aider",
				Command = "aider",
				Args = ["--yes-always"],
				Color = "#14B8A6",
				Type = "AiAgent"
			},
		]
	};
}
