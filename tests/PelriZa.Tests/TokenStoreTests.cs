using System.Security.Cryptography;
using System.Text;
using PelriZa.Domain.Auth;
using PelriZa.Infrastructure.Auth;
using PelriZa.Infrastructure.Configuration;
using Xunit;

namespace PelriZa.Tests;

public class TokenStoreTests
{
    [Fact]
    public async Task Tokens_round_trip_encrypted_and_a_corrupt_file_is_cleared()
    {
        TestAppData.Reset();
        var tokens = new AuthTokens("access-123", "refresh-456", DateTimeOffset.UtcNow.AddHours(1));

        await new FallbackTokenStore().SaveAsync(tokens);
        Assert.DoesNotContain("access-123", Encoding.UTF8.GetString(await File.ReadAllBytesAsync(AppPaths.AuthTokensPath)));
        Assert.Equal(tokens, await new FallbackTokenStore().LoadAsync());
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(AppPaths.AuthKeyPath));

        // The key is not derived from anything else: without the key file the tokens cannot be read.
        File.Delete(AppPaths.AuthKeyPath);
        Assert.Null(await new FallbackTokenStore().LoadAsync());

        // Too short to hold nonce and tag, or failing the tag check: both are deleted.
        foreach (var corrupt in new[] { new byte[10], RandomNumberGenerator.GetBytes(64) })
        {
            await File.WriteAllBytesAsync(AppPaths.AuthTokensPath, corrupt);
            Assert.Null(await new FallbackTokenStore().LoadAsync());
            Assert.False(File.Exists(AppPaths.AuthTokensPath));
        }
    }
}
