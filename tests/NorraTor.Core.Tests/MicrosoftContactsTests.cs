using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using NorraTor.Core.Dynamics;
using NorraTor.Core.Models;
using NorraTor.Dynamics;
using Xunit;

namespace NorraTor.Core.Tests;

/// <summary>Dynamics 365 and Outlook contacts through the sign-in app the contacts window builds, against the services' stand-in.</summary>
public class MicrosoftContactsTests
{
    private const string OrgUrl = "https://norrator.crm4.dynamics.com/";

    public MicrosoftContactsTests() => Services.Start();

    /// <summary>Stands in for the user's browser: it follows the sign-in page to the redirect back to the app.</summary>
    private sealed class Browser : ICustomWebUi
    {
        public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken ct)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await http.GetAsync(authorizationUri, ct);
            return response.Headers.Location!;
        }
    }

    private static AcquireTokenInteractiveParameterBuilder SignIn(AcquireTokenInteractiveParameterBuilder builder) => builder.WithCustomWebUi(new Browser());

    private static Task<IPublicClientApplication> App() => MicrosoftAuth.GetOrCreateAsync(Guid.NewGuid().ToString(), "norra-tenant", false);

    /// <summary>
    /// Besides the source, the expected rows fix the order of the contacts and how entries without
    /// a name or number come out.
    /// </summary>
    private static string[] Rows(DynamicsContactsResult result, ContactSource source)
    {
        Assert.All(result.Contacts, c => Assert.Equal(source, c.Source));
        return result.Contacts.Select(c => $"{c.Name}|{c.Number}").ToArray();
    }

    [Fact]
    public async Task Dynamics_asks_for_sign_in_then_reads_every_page_then_signs_in_silently()
    {
        var app = await App();
        Assert.True((await new DynamicsContactsService(app, OrgUrl).GetContactsAsync(false)).NeedsSignIn);

        var result = await new DynamicsContactsService(app, OrgUrl, SignIn).GetContactsAsync(true);
        Assert.Equal(new[] { "Luis Gómez|600100100", "910200200|910200200", "910300300|910300300", "Sin nombre|", "Sara Vidal|910500501" },
            Rows(result, ContactSource.Dynamics));

        var silent = await new DynamicsContactsService(app, OrgUrl).GetContactsAsync(false);
        Assert.False(silent.NeedsSignIn);
        Assert.Equal(5, silent.Contacts.Count);
    }

    [Fact]
    public async Task Outlook_asks_for_sign_in_then_reads_every_page_then_signs_in_silently()
    {
        var app = await App();
        Assert.True((await new OutlookContactsService(app).GetContactsAsync(false)).NeedsSignIn);

        var result = await new OutlookContactsService(app, SignIn).GetContactsAsync(true);
        Assert.Equal(new[] { "Eva Martín|611000111", "Jon Arrieta|913000222", "614000444|614000444" }, Rows(result, ContactSource.Outlook));

        Assert.Equal(3, (await new OutlookContactsService(app).GetContactsAsync(false)).Contacts.Count);
    }

    [Fact]
    public async Task Outlook_signs_in_silently_after_a_Dynamics_sign_in()
    {
        var app = await App();
        await new DynamicsContactsService(app, OrgUrl, SignIn).GetContactsAsync(true);
        Assert.Equal(3, (await new OutlookContactsService(app).GetContactsAsync(false)).Contacts.Count);
    }

    [Fact]
    public async Task An_http_error_from_the_server_propagates()
    {
        var app = await App();
        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            new DynamicsContactsService(app, "https://unknown.crm4.dynamics.com", SignIn).GetContactsAsync(true));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, error.StatusCode);
    }
}
