/*
 * Tests start-up and the update check against the shared desktop fixture. The stored token pair
 * decides whether the running program opens the welcome window or the main one. The update service
 * reports up to date, an available version or an error, depending on the fixture's account data
 * and the LORVIDEX_API_URL variable. Both are changed during the tests and put back in finally
 * blocks, so other tests in the collection see the fixture's defaults.
 */
using LorviDex.Avalonia.Services;
using LorviDex.Platform.macOS.Services.Security;
using LorviDex.Services.Auth;
using LorviDex.Tests.Support;

namespace LorviDex.Tests.App;

[Collection(DesktopCollection.Name)]
public class AppStartAndUpdateTests
{
    private readonly Desktop _desktop;

    public AppStartAndUpdateTests(Desktop desktop) => _desktop = desktop;

    [Fact]
    public async Task Start_ShowsWelcomeWithoutAValidTokenAndMainWithOne()
    {
        var tokens = new TokenRefreshService(new KeychainCredentialService());
        // The test expects a token stored with the text "expired" and 60 as its third argument to
        // leave the program signed out, so the welcome window opens.
        await tokens.StoreTokensAsync("expired", "refresh", 60, null);
        var app = _desktop.StartApp();
        try
        {
            Desktop.WaitForWindow("Welcome to LorviDex");
            Desktop.StopApp(app);

            await tokens.StoreTokensAsync(_desktop.SignIn(), "refresh", 3600, "tester@lorvidex.test");
            app = _desktop.StartApp();
            Desktop.WaitForWindow("LorviDex");
            // xdotool search prints the ids of windows whose title matches; the anchored pattern
            // matches only the exact welcome title, so empty output means just the main window is
            // open.
            Assert.Empty(Desktop.Run("xdotool", "search", "--name", "^Welcome to LorviDex$").Output.Trim());
        }
        finally
        {
            // Stops whichever instance is current, which is the second one once the first is
            // stopped above.
            Desktop.StopApp(app);
        }
    }

    [Fact]
    public async Task UpdateCheck_ReportsUpToDateAvailableAndError()
    {
        using var updates = new UpdateService();
        var upToDate = await updates.CheckForUpdatesAsync();
        Assert.Equal((UpdateCheckStatus.UpToDate, "1.0.0"), (upToDate.Status, upToDate.CurrentVersion));

        _desktop.Account(new { latestVersion = "1.2.0" });
        try
        {
            var available = await updates.CheckForUpdatesAsync();
            Assert.Equal((UpdateCheckStatus.UpdateAvailable, "1.2.0"), (available.Status, available.NewVersion));
            Assert.EndsWith("LorviDex-1.2.0.dmg", available.DownloadUrl);
        }
        finally
        {
            // Put back so that later checks see 1.0.0 as the latest version again.
            _desktop.Account(new { latestVersion = "1.0.0" });
        }

        Environment.SetEnvironmentVariable("LORVIDEX_API_URL", $"http://127.0.0.1:{Desktop.FreePort()}");
        try
        {
            using var down = new UpdateService();
            var error = await down.CheckForUpdatesAsync();
            Assert.Equal(UpdateCheckStatus.Error, error.Status);
            Assert.False(string.IsNullOrEmpty(error.ErrorMessage));
        }
        finally
        {
            // Restores the fixture's URL whether or not the failed check asserted as expected.
            Environment.SetEnvironmentVariable("LORVIDEX_API_URL", _desktop.ApiUrl);
        }
    }
}
