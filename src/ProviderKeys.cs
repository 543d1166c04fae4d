using System.Text.Json;

namespace AI_BUDDY;

/// <summary>
///  Optional per-provider API keys, DPAPI-protected in %AppData%\AI_BUDDY\keys.json.
///  Never written to project files or logs.
/// </summary>
internal static class ProviderKeys
{
	private static string FilePath => Path.Combine(AppSettings.AppDataFolder, "keys.json");

	/// <summary>
	///  Reads the whole store of encrypted values, keyed case-insensitively by provider id.
	///  Empty when the file is missing or unreadable.
	/// </summary>
	private static Dictionary<string, string> LoadAll()
	{
		try
		{
			if (!File.Exists(FilePath))
				return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, string>? stored = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
			return stored is null
				? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
				: new Dictionary<string, string>(stored, StringComparer.OrdinalIgnoreCase);
		}
		catch (Exception)
		{
			return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}
	}

	public static bool Has(string providerId)
	{
		return Get(providerId) is not null;
	}

	/// <summary>
	///  Returns the decrypted key, or null when absent or undecryptable (for example moved to
	///  another machine or another Windows account).
	/// </summary>
	public static string? Get(string providerId)
	{
		if (!LoadAll().TryGetValue(providerId, out string? encoded))
			return null;
		try
		{
			return System.Text.Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(encoded)));
		}
		catch (Exception)
		{
			return null;
		}
	}

	public static void Set(string providerId, string apiKey)
	{
		Dictionary<string, string> all = LoadAll();
		all[providerId] = Convert.ToBase64String(Dpapi.Protect(System.Text.Encoding.UTF8.GetBytes(apiKey.Trim())));
		Directory.CreateDirectory(AppSettings.AppDataFolder);
		File.WriteAllText(FilePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
	}
}
