/*
 * Builds a case-insensitive settings dictionary from an embedded JSON resource and offers helpers
 * to read it. Required values throw when missing or blank, the speech provider is normalised and
 * checked, and the enhancement flag is parsed. Each Load call builds a fresh dictionary.
 */
using System.Text.Json;

namespace WpfSpeechDemo;

internal static class AppSettings
{
    internal static Dictionary<string,string> Load() => LoadBundled();

    internal static Dictionary<string,string> LoadBundled()
    {
        // SpeechProvider starts as Azure; a matching key in the resource overrides it, and a
        // missing resource leaves only this default.
        var settings=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["SpeechProvider"]="Azure"};
        using var stream=typeof(AppSettings).Assembly.GetManifestResourceStream("SOLRAZO.SmartTranslation.BundledSettings");
        if(stream is not null){using var reader=new StreamReader(stream);ReadInto(settings,reader.ReadToEnd());}
        return settings;
    }

    private static void ReadInto(Dictionary<string,string> settings,string text)
    {
        using var document=JsonDocument.Parse(text,new JsonDocumentOptions{CommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true});
        foreach(var item in document.RootElement.EnumerateObject())
        {
            // Only scalar values are accepted. Strings keep their text, while numbers, booleans
            // and null are stored as raw JSON, so true becomes "true" and null becomes "null".
            if(item.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)throw new InvalidOperationException($"Cấu hình {item.Name} phải là giá trị đơn.");
            settings[item.Name]=item.Value.ValueKind==JsonValueKind.String?item.Value.GetString()??"":item.Value.GetRawText();
        }
    }

    internal static string Required(Dictionary<string,string> settings,string name)
    {
        if(!settings.TryGetValue(name,out var value)||string.IsNullOrWhiteSpace(value))throw new InvalidOperationException("Chưa cấu hình "+name+". Xem README để thiết lập dịch vụ.");
        return value;
    }

    internal static string Provider(Dictionary<string,string> settings)
    {var provider=settings.GetValueOrDefault("SpeechProvider","Azure").Trim().ToLowerInvariant();
        if(provider is not ("azure" or "gemini"))throw new InvalidOperationException("SpeechProvider chỉ nhận Azure hoặc Gemini.");
        return provider;
    }
    /// <summary>
    /// Prefers EnableGeminiEnhancement, then EnableOpenAIEnhancement, then true; a value that does
    /// not parse as a boolean counts as false.
    /// </summary>
    internal static bool EnhancementEnabled(Dictionary<string,string> settings)=>bool.TryParse(settings.GetValueOrDefault("EnableGeminiEnhancement",settings.GetValueOrDefault("EnableOpenAIEnhancement","true")),out var enabled)&&enabled;
}
