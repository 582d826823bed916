namespace TeldaLio.Web.Tests;

[Collection("app")]
public sealed class HealthTests(AppFixture app)
{
    [Fact]
    public async Task Health_answers()
    {
        var response = await app.NewClient().GetAsync("/api/health");
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
    }
}
