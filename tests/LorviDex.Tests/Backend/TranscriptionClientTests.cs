/*
 * Tests the transcription client against the desktop's backend: transcribing, subscription status,
 * live session and usage reporting, and refusal without tokens. Tokens are stored through the
 * keychain service, and the client reads them from a token service over the same keychain. Tests
 * that change the backend account set it back afterwards.
 */
using LorviDex.Avalonia.Services;
using LorviDex.Platform.macOS.Services.Security;
using LorviDex.Services.Auth;
using LorviDex.Tests.Support;
using LorviDex.ViewModels.Services;

namespace LorviDex.Tests.Backend;

[Collection(DesktopCollection.Name)]
public class TranscriptionClientTests
{
    private readonly Desktop _desktop;

    public TranscriptionClientTests(Desktop desktop) => _desktop = desktop;

    /// <summary>
    /// Stores fresh tokens with a one-hour lifetime before building the client, so its requests are
    /// signed in.
    /// </summary>
    private async Task<LorviDexTranscriptionApiClient> SignedInClientAsync()
    {
        var tokens = new TokenRefreshService(new KeychainCredentialService());
        await tokens.StoreTokensAsync(_desktop.SignIn(), "refresh", 3600, null);
        return new LorviDexTranscriptionApiClient(tokens);
    }

    [Fact]
    public async Task Transcribe_GivesTextForSpeechAndNoneForSilence()
    {
        var client = await SignedInClientAsync();
        Assert.False(string.IsNullOrWhiteSpace(await client.TranscribeAsync(_desktop.Speech("well this is a test"), 16000)));
        // 32000 zero bytes are one second of silence at 16000 samples per second, and silence
        // transcribes to an empty string.
        Assert.Equal("", await client.TranscribeAsync(new byte[32000], 16000));
    }

    [Fact]
    public async Task SubscriptionStatus_IsFreeAndWaitlistedUntilSet()
    {
        var client = await SignedInClientAsync();
        _desktop.Account(new { tier = "free", inviteState = "waitlisted", usedSeconds = 0, flatUsage = false });
        var status = await ((ISubscriptionApiClient)client).GetSubscriptionStatusAsync();
        // A free account reports a 600-second limit.
        Assert.Equal(("free", "waitlisted", 600), (status!.Tier, status.InviteState, status.LimitSeconds));

        try
        {
            _desktop.Account(new { tier = "premium", inviteState = "accepted", usedSeconds = 120, limitSeconds = 3600, trialEndsAt = "2027-01-02T10:00:00+02:00", invitesRemaining = 3, flatUsage = true });
            status = await ((ISubscriptionApiClient)client).GetSubscriptionStatusAsync();
            Assert.Equal(("premium", "accepted", 120, 3600, 3), (status!.Tier, status.InviteState, status.UsedSeconds, status.LimitSeconds, status.InvitesRemaining));
            // The trial end is sent with a +02:00 offset and must come back as UTC, two hours
            // earlier.
            Assert.Equal(new DateTime(2027, 1, 2, 8, 0, 0, DateTimeKind.Utc), status.TrialEndsAt);
        }
        finally
        {
            _desktop.Account(new { tier = "free", inviteState = "waitlisted", usedSeconds = 0, limitSeconds = 600, flatUsage = false });
        }
    }

    [Fact]
    public async Task FluxSessionAndUsage_AreRecordedForTheAccount()
    {
        var client = await SignedInClientAsync();
        var session = await client.GetFluxSessionAsync();
        Assert.True(session.Success);
        Assert.StartsWith("ws://127.0.0.1", session.WebsocketUrl);

        var before = (int)_desktop.Account()["usedSeconds"]!;
        var usage = await client.ReportFluxUsageAsync(12.5);
        Assert.Equal(12.5, usage.RecordedSeconds);
        // The account counts whole seconds: 12.5 reported seconds add 13.
        Assert.Equal(before + 13, (int)_desktop.Account()["usedSeconds"]!);
        _desktop.Account(new { usedSeconds = 0 });
    }

    [Fact]
    public async Task WithoutATokenTheBackendRefuses()
    {
        // The client is built before the tokens are cleared; it shares the keychain, so it sees no
        // token.
        var client = new LorviDexTranscriptionApiClient(new TokenRefreshService(new KeychainCredentialService()));
        await new TokenRefreshService(new KeychainCredentialService()).ClearTokensAsync();
        Assert.Null(await client.GetSubscriptionStatusAsync());
        Assert.Equal("Unauthorized", (await client.GetFluxSessionAsync()).Error);
        // ThrowsAsync requires exactly Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => client.TranscribeAsync(new byte[3200], 16000));
    }
}
