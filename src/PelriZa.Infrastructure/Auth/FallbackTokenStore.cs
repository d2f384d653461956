using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelriZa.Application.Auth;
using PelriZa.Domain.Auth;
using PelriZa.Infrastructure.Configuration;
using PelriZa.Infrastructure.Persistence;

namespace PelriZa.Infrastructure.Auth;

public sealed class FallbackTokenStore : ITokenStore
{
	private static readonly JsonSerializerOptions JsonOptions = JsonOptionsFactory.CreateDefaults();

	public async Task<AuthTokens?> LoadAsync()
	{
		var path = AppPaths.AuthTokensPath;

		if (!File.Exists(path))
			return null;

		try
		{
			var encrypted = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
			var json = Unprotect(encrypted);
			return JsonSerializer.Deserialize<AuthTokens>(json, JsonOptions);
		}
		catch (JsonException)
		{
			// Tokens that cannot be decrypted or parsed are deleted so the next load does not fail
			// the same way again.
			await ClearAsync().ConfigureAwait(false);
			return null;
		}
		catch (CryptographicException)
		{
			await ClearAsync().ConfigureAwait(false);
			return null;
		}
		catch (IOException)
		{
			// File locked or unreadable.
			return null;
		}
	}

	public async Task SaveAsync(AuthTokens tokens)
	{
		Directory.CreateDirectory(AppPaths.AppDataDirectory);

		var json = JsonSerializer.Serialize(tokens, JsonOptions);
		var encrypted = Protect(json);

		var tempPath = AppPaths.AuthTokensPath + ".tmp";

		try
		{
			await File.WriteAllBytesAsync(tempPath, encrypted).ConfigureAwait(false);
			File.Move(tempPath, AppPaths.AuthTokensPath, overwrite: true);
		}
		catch
		{
			// On failure the temp file is removed and the original exception is rethrown; the
			// existing token file is left as it was.
			try
			{
				if (File.Exists(tempPath))
					File.Delete(tempPath);
			}
			catch
			{
				// Best-effort cleanup.
			}

			throw;
		}
	}

	public Task ClearAsync()
	{
		return Task.Run(() =>
		{
			var path = AppPaths.AuthTokensPath;

			if (File.Exists(path))
				File.Delete(path);
		});
	}

	private static byte[] Protect(string plainText)
	{
		var key = LoadOrCreateKey();
		// A fresh random nonce is used on every save, because the key is the same each time and
		// AES-GCM must not reuse a nonce with one key.
		var nonce = RandomNumberGenerator.GetBytes(12);
		var plainBytes = Encoding.UTF8.GetBytes(plainText);
		var cipherBytes = new byte[plainBytes.Length];
		var tag = new byte[16];

		using var aesGcm = new AesGcm(key, 16);
		aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);

		// Layout: [nonce(12)][tag(16)][ciphertext]
		var result = new byte[12 + 16 + cipherBytes.Length];
		nonce.CopyTo(result, 0);
		tag.CopyTo(result, 12);
		cipherBytes.CopyTo(result, 28);

		return result;
	}

	private static string Unprotect(byte[] data)
	{
		// Anything shorter than nonce plus tag cannot be valid. Throwing CryptographicException
		// here lets LoadAsync treat it like a failed decrypt and clear the file.
		if (data.Length < 28)
			throw new CryptographicException("Invalid encrypted data.");

		var key = LoadOrCreateKey();
		var nonce = data.AsSpan(0, 12);
		var tag = data.AsSpan(12, 16);
		var cipherBytes = data.AsSpan(28);
		var plainBytes = new byte[cipherBytes.Length];

		try
		{
			using var aesGcm = new AesGcm(key, 16);
			aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
		}
		catch (AuthenticationTagMismatchException)
		{
			// Tokens saved before the key file existed were encrypted with the derived key.
			using var aesGcm = new AesGcm(DeriveKey(), 16);
			aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
		}

		return Encoding.UTF8.GetString(plainBytes);
	}

	/// <summary>
	/// Reads the random 256-bit key kept in the app data folder, creating it on first use with
	/// access for the user alone (where not Windows). Anyone who can read the token file but not
	/// the key file cannot decrypt the tokens.
	/// </summary>
	private static byte[] LoadOrCreateKey()
	{
		var keyPath = AppPaths.AuthKeyPath;

		if (File.Exists(keyPath))
			return File.ReadAllBytes(keyPath);

		var key = RandomNumberGenerator.GetBytes(32);
		var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
		if (!OperatingSystem.IsWindows())
			options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

		// Written to a temp file and moved into place, so an interrupted write leaves no short key.
		var tempPath = keyPath + ".tmp";
		using (var stream = new FileStream(tempPath, options))
			stream.Write(key);
		File.Move(tempPath, keyPath);

		return key;
	}

	/// <summary>
	/// The key used before the key file existed: a SHA-256 hash of the machine and user names,
	/// which anyone can compute. It is kept only to read token files saved then; the next save
	/// encrypts them with the key file's key.
	/// </summary>
	private static byte[] DeriveKey()
	{
		// Renaming the machine or user changes the key, so tokens saved under it before then fail
		// to decrypt and are cleared on the next load.
		var identity = $"PelriZa:{Environment.MachineName}:{Environment.UserName}";
		return SHA256.HashData(Encoding.UTF8.GetBytes(identity));
	}
}
