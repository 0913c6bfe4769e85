/*
 * Calls VpbxApiClient against the in-process services that Services.Start launches from
 * services.json, which HttpClient's default proxy then reaches, and checks the parsed extensions,
 * call history and the error for a bad key.
 */
using System.Net.Http;
using NorraTor.Core.Api;
using Xunit;

namespace NorraTor.Core.Tests;

public class VpbxApiClientTests
{
    /// <summary>
    /// Every test instance calls this, but the Lazy host is built only once per process.
    /// </summary>
    public VpbxApiClientTests() => Services.Start();

    [Fact]
    public async Task Extensions_come_back_with_their_fields()
    {
        using var client = new VpbxApiClient("demo-api-key");
        var extensions = await client.GetExtensionsAsync();
        Assert.Equal(3, extensions.Count);
        var first = extensions[0];
        Assert.Equal(("e100", "recepcion", "Recepción", "100"), (first.ExtensionId, first.Name, first.DisplayName, first.Username));
    }

    [Fact]
    public async Task History_is_the_extensions_newest_records_up_to_the_limit()
    {
        using var client = new VpbxApiClient("demo-api-key");
        var records = await client.GetCallHistoryAsync("101", 2);
        // A limit of 2 returns the two newest records, newest first.
        Assert.Equal(new long[] { 1765001200000, 1765000600000 }, records.Select(r => r.Created));
        var answered = (await client.GetCallHistoryAsync("101", 50)).Last();
        Assert.Equal(("600111222", "101", "Cliente Norte", 75), (answered.Src, answered.Dst, answered.SrcName, answered.Billsec));
    }

    [Fact]
    public async Task A_wrong_api_key_throws_with_the_status()
    {
        using var client = new VpbxApiClient("wrong");
        // A 401 reply surfaces as HttpRequestException with the Unauthorized status code.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetExtensionsAsync());
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, error.StatusCode);
    }
}
