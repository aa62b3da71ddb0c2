/*
 * Tests AppSettings. Load reads the test settings embedded in the assembly into a string
 * dictionary whose keys match regardless of case. ReadInto refuses object and array values,
 * Required refuses a blank or absent name, and EnhancementEnabled decides from the Gemini flag
 * first and the OpenAI flag only when that is absent.
 */
using System.Reflection;

namespace WpfSpeechDemo.Tests;

/// <summary>
/// speechSettings and featureSettings read the settings embedded in the program; the tests embed
/// their own (TestSettings.json) under the same name.
/// </summary>
public class AppSettingsTests
{
    [Fact]
    public void FeatureSettingsReadTheEmbeddedFile()
    {
        var settings = AppSettings.Load();

        Assert.True(AppSettings.EnhancementEnabled(settings));
        Assert.Equal("westeurope", settings["azureregion"]);
        Assert.Equal("Azure", settings["SpeechProvider"]);
        // Numbers and booleans keep their raw JSON text.
        Assert.Equal("24000", settings["SampleRate"]);
        Assert.Equal("true", settings["EnableGeminiEnhancement"]);
    }

    [Theory]
    [InlineData("""{"Voice":{"name":"x"}}""")]
    [InlineData("""{"Voices":["x"]}""")]
    public void AnObjectOrArrayValueThrows(string text)
    {
        // ReadInto is private and static, so the test reaches it by reflection; Invoke wraps
        // whatever it throws in a TargetInvocationException, which is why the test checks
        // InnerException.
        var readInto = typeof(AppSettings).GetMethod("ReadInto", BindingFlags.NonPublic | BindingFlags.Static)!;
        var error = Assert.Throws<TargetInvocationException>(() => readInto.Invoke(null, [new Dictionary<string, string>(), text]));
        Assert.IsType<InvalidOperationException>(error.InnerException);
    }

    [Theory]
    [InlineData("AzureKey", "  ")]
    [InlineData("Missing", null)]
    public void RequiredRefusesABlankOrMissingValue(string name, string? value)
    {
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null row leaves the name out altogether, so absence is tested apart from a whitespace
        // value.
        if (value is not null) settings[name] = value;
        var error = Assert.Throws<InvalidOperationException>(() => AppSettings.Required(settings, name));
        Assert.Contains("Chưa cấu hình " + name, error.Message);
    }

    /// <summary>
    /// With neither key present the result is true. A present Gemini value wins: "False" with
    /// "true" gives false. OpenAI decides only when Gemini is absent, and any value other than
    /// true, such as "yes", gives false.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]
    [InlineData("False", "true", false)]
    [InlineData("true", "false", true)]
    [InlineData(null, "false", false)]
    [InlineData("yes", null, false)]
    public void EnhancementTakesTheGeminiKeyFirstAndTheOpenAIKeyAsFallback(string? gemini, string? openAI, bool enabled)
    {
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (gemini is not null) settings["EnableGeminiEnhancement"] = gemini;
        if (openAI is not null) settings["EnableOpenAIEnhancement"] = openAI;
        Assert.Equal(enabled, AppSettings.EnhancementEnabled(settings));
    }
}
