/*
 * Unit tests for the recording state machine and the token service, run without any platform code.
 * The state machine tests drive it only through its On… calls and TryTransitionTo, and check which
 * calls it refuses, which events it raises and the state it ends in. The token test runs
 * TokenRefreshService over an in-memory credential store, so it can read the stored keys and
 * corrupt them directly.
 */
using LorviDex.Services.Audio;
using LorviDex.Services.Auth;
using LorviDex.Services.Recording;
using LorviDex.Services.Security;

namespace LorviDex.Tests.Core;

public class RecordingAndTokenTests
{
    /// <summary>
    /// A dictionary-backed credential store: RetrieveAsync gives null for a missing key, and
    /// DeleteAsync of a missing key does nothing. Items is public so the test can inspect entries
    /// and write bad ones.
    /// </summary>
    private sealed class MemoryCredentials : ICredentialStorageService
    {
        public readonly Dictionary<string, string> Items = new();
        public Task StoreAsync(string key, string value) { Items[key] = value; return Task.CompletedTask; }
        public Task<string?> RetrieveAsync(string key) => Task.FromResult(Items.GetValueOrDefault(key));
        public Task DeleteAsync(string key) { Items.Remove(key); return Task.CompletedTask; }
    }

    [Fact]
    public void StateMachine_FollowsTheRecordingLifecycle()
    {
        var machine = new RecordingStateMachine();
        var changes = new List<RecordingStateChangedEventArgs>();
        AudioRecordingResult? completed = null;
        machine.StateChanged += (_, e) => changes.Add(e);
        machine.RecordingCompleted += (_, r) => completed = r;

        // From Idle, a direct jump to Processing is refused, and a stop without a start raises no
        // RecordingCompleted.
        Assert.False(machine.TryTransitionTo(RecordingState.Processing));
        machine.OnRecordingStopped(new AudioRecordingResult(new byte[2], TimeSpan.Zero, 16000, 1));
        Assert.Null(completed);

        machine.OnRecordingStarted();
        var result = new AudioRecordingResult(new byte[2], TimeSpan.FromSeconds(1), 16000, 1);
        machine.OnRecordingStopped(result);
        Assert.Same(result, completed);
        // While Processing, a move back to Recording is refused; only OnProcessingCompleted leads
        // on to Idle.
        Assert.False(machine.TryTransitionTo(RecordingState.Recording));
        machine.OnProcessingCompleted();

        // The refused calls raise no StateChanged, so exactly three changes are seen, in lifecycle
        // order.
        Assert.Equal(new[] { RecordingState.Recording, RecordingState.Processing, RecordingState.Idle },
            changes.Select(c => c.NewState));
    }

    [Fact]
    public void StateMachine_ReportsErrorsOnlyFromProcessingAndResets()
    {
        var machine = new RecordingStateMachine();
        var errors = new List<RecordingError>();
        machine.ErrorOccurred += (_, e) => errors.Add(e);

        machine.OnRecordingStarted();
        // An error while Recording raises no ErrorOccurred, yet still resets the machine to Idle.
        machine.OnError("while recording");
        Assert.Empty(errors);
        Assert.Equal(RecordingState.Idle, machine.CurrentState);

        machine.OnRecordingStarted();
        machine.OnRecordingStopped(new AudioRecordingResult(new byte[2], TimeSpan.Zero, 16000, 1));
        machine.OnError("failed");
        Assert.Equal("failed", Assert.Single(errors).Message);
        Assert.Equal(RecordingState.Idle, machine.CurrentState);
    }

    [Fact]
    public async Task TokenService_ValidOnlyOutsideTheRefreshBuffer()
    {
        var store = new MemoryCredentials();
        var tokens = new TokenRefreshService(store);

        await tokens.StoreTokensAsync("access", "refresh", 3600, "user@example.com");
        Assert.Equal("access", await tokens.GetAccessTokenAsync());
        Assert.Equal("user@example.com", await tokens.GetUserEmailAsync());

        // A 240-second lifetime falls inside the refresh buffer, so the token counts as invalid
        // and no access token is returned. The empty refresh token leaves the earlier "refresh" in
        // place.
        await tokens.StoreTokensAsync("short", "", 240, null);
        Assert.False(await tokens.IsTokenValidAsync());
        Assert.Null(await tokens.GetAccessTokenAsync());
        Assert.Equal("refresh", await tokens.GetRefreshTokenAsync());

        // An expiry entry that does not parse as a date is treated as invalid rather than
        // throwing.
        store.Items["lorvidex_token_expiry"] = "not a date";
        Assert.False(await tokens.IsTokenValidAsync());

        // Clearing removes every key the service wrote, including the email and the expiry.
        await tokens.ClearTokensAsync();
        Assert.Empty(store.Items);
    }
}
