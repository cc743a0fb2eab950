/*
 * Calls the AI narration service for two costing rows after saving API settings, and checks both a
 * successful reply and a failed call whose exception message starts with the server's error text.
 * Both tests save through the same global settings service, so each overwrites what the other
 * saved.
 */
using NorviLin.Core.Services;

namespace NorviLin.Tests;

[Collection("servers")]
public sealed class NarrationTests
{
    private static readonly CosteoNarrationRequest Request = new("Edificio Norte",
        [new CosteoNarrationRow(1, "Viga V1", 0.3, 0.5, 6, 4, 3.6, "1.0"), new CosteoNarrationRow(2, "Pilar P1", 0.4, 0.4, 3, 2, 0.96, "1.0")], "");

    [Fact]
    public async Task NarrationIsReturnedForCostingRows()
    {
        OpenAiSettingsService.Save("sk-prueba", "gpt-5-mini");
        var result = await CosteoAiNarrationService.GenerateNarrationAsync(Request, default);

        Assert.Equal("gpt-5-mini", result.Model);
        // Six units is the sum of the row quantities, 4 and 2.
        Assert.Contains("6 unidades", result.Text);
        Assert.Contains("Pilar P1: 2 u de 0.4 x 0.4 x 3", result.Text);
    }

    [Fact]
    public async Task FailedCallShowsTheServerMessage()
    {
        OpenAiSettingsService.Save("clave-mala", "gpt-5-mini");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CosteoAiNarrationService.GenerateNarrationAsync(Request, default));
        Assert.StartsWith("Incorrect API key provided", ex.Message);
    }
}
