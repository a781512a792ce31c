/*
 * Integration tests run ApiClient and UpdateService against the CRM server from
 * CrmServer.Server.Build, started in-process once per test class by CrmFixture and shared through
 * its AppDescriptor. Each test makes its own ApiClient, so its cookie container and session stay
 * apart from other tests. The expected records, sign-in details and versions must match the
 * server's data file.
 */
using System.Net;
using System.Net.Sockets;
using FiniteSuite.Core;
using Microsoft.AspNetCore.Builder;

namespace CalveVan.Tests;

/// <summary>
/// Starts the stand-in CRM once for these tests, on a free loopback port.
/// </summary>
public sealed class CrmFixture : IAsyncLifetime
{
    private WebApplication _server = null!;
    public AppDescriptor App { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; after StartAsync, Urls holds the real bound
        // address, which becomes the client's base URL.
        _server = CrmServer.Server.Build(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        App = new AppDescriptor("CRM", _server.Urls.First());
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();
}

/// <summary>
/// Calls ApiClient and UpdateService as MainViewModel does, with the data file's sign-in details.
/// </summary>
public sealed class CrmJobsTests(CrmFixture crm) : IClassFixture<CrmFixture>
{
    private static readonly object Login = new { email = "demo@example.com", password = "demo123" };

    [Fact]
    public async Task SignIn_ThenEachModuleGivesItsRecords()
    {
        var api = new ApiClient(crm.App);
        // The session cookie from sign-in stays in this client's container and goes with every
        // module request below.
        await api.PostJsonAsync("/api/login", Login);
        foreach (var module in new[] { "leads", "contacts", "companies", "deals", "tasks", "activities" })
            Assert.NotEqual(0, (await api.GetJsonAsync("/api/" + module)).GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task WrongPassword_IsAnAuthError()
    {
        // A 401 response for an unknown email or password maps to IsAuth being true.
        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            new ApiClient(crm.App).PostJsonAsync("/api/login", new { email = "demo@example.com", password = "wrong" }));
        Assert.True(ex.IsAuth);
    }

    [Fact]
    public async Task OtherErrors_CarryTheServersMessage()
    {
        var api = new ApiClient(crm.App);
        // An empty password fails the server's own check with 400, which is not an auth status,
        // and its JSON "error" text becomes the message.
        var missing = await Assert.ThrowsAsync<ApiException>(() =>
            api.PostJsonAsync("/api/login", new { email = "demo@example.com", password = "" }));
        Assert.False(missing.IsAuth);
        Assert.Equal("Email and password are required.", missing.Message);
        // No JSON body: the status's reason phrase.
        Assert.Equal("Not Found", (await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/no/such"))).Message);
    }

    [Fact]
    public async Task ModuleNeedsASession_AndSignOutEndsIt()
    {
        var api = new ApiClient(crm.App);
        // With no cookie the server looks up an empty token, finds no session, and answers 401.
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/leads"))).IsAuth);
        await api.PostJsonAsync("/api/login", Login);
        await api.GetJsonAsync("/api/leads");
        api.ClearSession();
        Assert.True((await Assert.ThrowsAsync<ApiException>(() => api.GetJsonAsync("/api/leads"))).IsAuth);
        // Signing in again on the same client works, as after Sign out in the window.
        await api.PostJsonAsync("/api/login", Login);
        await api.GetJsonAsync("/api/leads");
    }

    [Fact]
    public async Task UpdateCheck_OffersOnlyANewerVersion_AndFailsQuietly()
    {
        // Version 1.0.0 is below the server's version, so an update is offered; at 1.1.0 the
        // versions are equal, which is not newer.
        var older = await new UpdateService(crm.App, "1.0.0").CheckAsync();
        Assert.True(older!.Available);
        Assert.Equal("https://example.com/calvevan/CalveVan-1.1.0.zip", older.Url);
        Assert.False((await new UpdateService(crm.App, "1.1.0").CheckAsync())!.Available);

        // Binding to port 0 and then stopping leaves a port with nothing listening, so the version
        // request fails and CheckAsync returns null.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Assert.Null(await new UpdateService(new AppDescriptor("CRM", $"http://127.0.0.1:{port}"), "1.0.0").CheckAsync());
    }
}
