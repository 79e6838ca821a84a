/*
 * Checks sign-in against the StubServer instance the class receives, both through the main view
 * model and through AuthenticationService directly. Each test starts in a new folder from
 * TestSetup.UseNewAppFolder, so a session or login stored by another test is never read.
 */
using Avalonia.Headless.XUnit;
using ZendeLia.Sender.Core.Services;

namespace ZendeLia.Sender.Tests;

public sealed class AccountTests(StubServer stub)
{
    private const string LicenseMissingText = "P2P license not found. Check your account or contact support.";

    [AvaloniaFact]
    public async Task Sign_in_with_the_right_password_shows_the_account_and_the_license_message()
    {
        TestSetup.UseNewAppFolder();
        var viewModel = TestSetup.CreateViewModel(stub.Options);
        await viewModel.InitializeAsync([]);

        viewModel.Username = StubServer.Username;
        viewModel.Password = StubServer.Password;
        await viewModel.SignInCommand.ExecuteAsync(null);

        Assert.True(viewModel.IsAuthenticated);
        // Sign-in succeeds while the license check fails: the account API answers "Missing", so
        // HasUsableP2PLicense stays false and the status line carries the license message.
        Assert.False(viewModel.HasUsableP2PLicense);
        Assert.Equal("Signed in as alice", viewModel.SignedInAs);
        Assert.Equal(LicenseMissingText, viewModel.StatusText);
    }

    /// <summary>
    /// Both cases end signed out. Only the "Sign-in failed: " prefix is checked, so the assertion
    /// holds whatever reason follows it.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(StubServer.Username, "wrong")]
    [InlineData("", "")]
    public async Task A_rejected_sign_in_stays_signed_out_with_the_reason(string username, string password)
    {
        TestSetup.UseNewAppFolder();
        var viewModel = TestSetup.CreateViewModel(stub.Options);
        viewModel.Username = username;
        viewModel.Password = password;

        await viewModel.SignInCommand.ExecuteAsync(null);

        Assert.False(viewModel.IsAuthenticated);
        Assert.StartsWith("Sign-in failed: ", viewModel.StatusText);
    }

    [AvaloniaFact]
    public async Task The_next_start_uses_the_stored_session_then_the_stored_login_until_sign_out()
    {
        var appFolder = TestSetup.UseNewAppFolder();
        var first = TestSetup.CreateViewModel(stub.Options);
        first.Username = StubServer.Username;
        first.Password = StubServer.Password;
        await first.SignInCommand.ExecuteAsync(null);

        // A second view model over the same folder acts as the next start. It finds session.dat
        // from the first sign-in, and its password field is refilled from the stored login.
        var withSession = TestSetup.CreateViewModel(stub.Options);
        await withSession.InitializeAsync([]);
        Assert.True(withSession.IsAuthenticated);
        Assert.Equal(StubServer.Password, withSession.Password);

        // Without the session file the stored username and password sign in again.
        File.Delete(Path.Combine(appFolder, "session.dat"));
        var withLogin = TestSetup.CreateViewModel(stub.Options);
        await withLogin.InitializeAsync([]);
        Assert.True(withLogin.IsAuthenticated);
        Assert.True(File.Exists(Path.Combine(appFolder, "session.dat")));

        await withLogin.SignOutCommand.ExecuteAsync(null);
        Assert.False(withLogin.IsAuthenticated);
        // Sign-out cleared both stores, so a later start has nothing to restore and the username
        // field stays empty.
        var afterSignOut = TestSetup.CreateViewModel(stub.Options);
        await afterSignOut.InitializeAsync([]);
        Assert.False(afterSignOut.IsAuthenticated);
        Assert.Equal(string.Empty, afterSignOut.Username);
    }

    [Fact]
    public async Task A_session_is_valid_until_it_expires_or_is_signed_out_and_its_license_is_read_again()
    {
        TestSetup.UseNewAppFolder();
        var paths = new AppPaths();
        var auth = new AuthenticationService(
            new HttpClient(), stub.Options, new ProtectedTokenStore(paths), new ProtectedCredentialStore(paths));
        var session = await auth.LoginAsync(StubServer.Username, StubServer.Password);

        // The local value is set to "Active" to show that ValidateSessionAsync overwrites it with
        // the server's "Missing".
        session.LicenseStatus = "Active";
        Assert.True(await auth.ValidateSessionAsync(session));
        Assert.Equal("Missing", session.LicenseStatus);

        // This uses the same live token, but ExpiresAtUtc is a minute in the past, so
        // ValidateSessionAsync returns false from its local expiry check.
        var expired = new Core.Models.AuthSession
        {
            Token = session.Token,
            Username = session.Username,
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1)
        };
        Assert.False(await auth.ValidateSessionAsync(expired));

        await auth.SignOutAsync();
        // The server dropped the token at logout, so the account read is refused and validation
        // fails.
        Assert.False(await auth.ValidateSessionAsync(session));
        Assert.Null(await auth.LoadStoredSessionAsync());
        Assert.Null(await auth.LoadStoredCredentialsAsync());
    }
}
