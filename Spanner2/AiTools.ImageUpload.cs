using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Spanner2;

public static partial class AiTools
{
    /// <summary>
    /// Uploads a picture to the AI backend as a single multipart POST,
    /// together with the encoded Properties.Settings.Default.guid and
    /// AiDataTransferModels.SpannerApp.AIaccessCode.
    /// </summary>
    /// <returns>
    /// The token the backend returns for the image, or an "Error: ..." string.
    /// </returns>
    public static async Task<string> UploadImageBytesToAiApiAsync(byte[] imageBytes, string mediaType, string fileName = "image.png")
    {
        using MultipartFormDataContent form = new();
        form.Add(new StringContent(ToolkitFunctions.SE8(Spanner2.Properties.Settings.Default.guid, true)), "guid-se8");
        form.Add(new StringContent(ToolkitFunctions.SE8(AiDataTransferModels.SpannerApp.AIaccessCode, true)), "code-se8");
        ByteArrayContent file = new(imageBytes);
        // The caller's media type is set on the file part; without it ByteArrayContent sends no
        // Content-Type.
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mediaType);
        form.Add(file, "file", fileName);
        using HttpResponseMessage response = await App.AiWebClient.PostAsync(AiDataTransferModels.SpannerApp.AIAPIBaseUrl + "/ai-upload-image", form);
        string body = await response.Content.ReadAsStringAsync();
        // The response body is read before the status check so that a failed upload can include
        // the service's own error text.
        if (!response.IsSuccessStatusCode)
            return $"Error: Image upload failed ({(int)response.StatusCode}) - {body}";
        using JsonDocument doc = JsonDocument.Parse(body);
        // A body that is not JSON throws from JsonDocument.Parse and is not turned into an
        // "Error:" string.
        if (doc.RootElement.TryGetProperty("token", out JsonElement tok))
            return tok.GetString() ?? "Error: Empty image token.";
        else
            return "Error: Upload response did not contain a token.";
    }

    /// <summary>
    /// Reports the automation commands that carry an AiDescription and are
    /// not interactive, sorted by name, one per line, each line tab
    /// separated: Name, description, Parameter1, Parameter2, Effect,
    /// Permissions, Slow. Permissions and Slow are blank when they do not
    /// apply. A note on the columns and a header line come first.
    /// </summary>
    public static string GetAutomationCommands(JsonElement arguments)
    {
        // Any exception is returned as plain message text rather than thrown, so the caller always
        // gets a string.
        try
        {
            List<string> Commands = [.. SpannerFunctions.AutomationCommandInfos()
                .Where(c => c.AiDescription != null && c.Effect != AutomationEffect.Interactive)
                .OrderBy(c => c.Name)
                .Select(c => $"{c.Name}\t{c.AiDescription}\t{c.Parameter1}\t{c.Parameter2}\t{c.Effect}\t{(c.Permissions == null || c.Permissions.Length == 0 ? string.Empty : string.Join(", ", c.Permissions))}\t{(c.IsInteractive ? "Slow" : string.Empty)}")];
            Commands.Insert(0, "Command\tDescription\tParameter1\tParameter2\tEffect\tPermissions\tSlow");
            // Inserted after the header at index 0, so this note ends up as the first line and the
            // header as the second.
            Commands.Insert(0, "Effect: View changes only what the user sees or has selected, and Open opens or starts a document; neither changes any data. Document changes the document (UndoLast can undo it), Files writes files and Settings changes Spanner settings. Permissions are the AI permissions a command needs. Run Slow commands on their own, as they can take a while.");
            return string.Join("\n", Commands);
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Returns the product field named by SpannerKey; any other key reads Classifications[indx],
    /// and an index outside 0..Count-1 gives an empty string instead of throwing.
    /// </summary>
    public static string SpannerCode(ProductObj product, string SpannerKey, int indx)
    {
        switch (SpannerKey)
        {
            case "ID":
                return product.ID;
            case "UPC":
                return product.UPC;
            case "UPC13":
                return product.UPC13;
            case "UPC813":
                return product.UPC813;
            default:
                if (indx < product.Classifications.Count && indx >= 0)
                    return product.Classifications[indx];
                else
                    return string.Empty;
        }
    }
}
