// A small working replacement of the modding library Jotunn: reads a flat JSON object of words ({"key": "text", ...}) for the localization.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Jotunn.Utils
{
    internal static class FlatJson
    {
        internal static Dictionary<string, string> Parse(string content)
        {
            Dictionary<string, string> words = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(content)) return words;
            JsonDocumentOptions options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using (JsonDocument document = JsonDocument.Parse(content, options))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object) return words;
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    words[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                }
            }
            return words;
        }
    }
}
