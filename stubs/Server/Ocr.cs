// Stand-in: Baidu AI's token endpoint and OCR API. The words are read from the posted image by the
// machine's tesseract; tokens are issued to the clients of Data/baidu-ai.json and checked on each call.
// It also serves Data/ocr-sample.png as a remote image.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Stubs.Server;

public static class Ocr
{
    private static readonly ConcurrentDictionary<string, bool> Tokens = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/baidu/oauth/2.0/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var data = StandInServer.ReadData("baidu-ai.json");
            if (form["grant_type"] != "client_credentials" || !data["clients"].AsArray().Any(c => (string)c["id"] == form["client_id"] && (string)c["secret"] == form["client_secret"]))
            {
                return Results.Json(new JsonObject { ["error"] = "invalid_client", ["error_description"] = "unknown client id or secret" }, statusCode: 401);
            }
            var token = "24." + Guid.NewGuid().ToString("N") + "." + (int)data["expiresIn"];
            // Tokens issued here stay valid until the process ends; Baidu's own tokens lapse after
            // the expires_in seconds given in the answer.
            Tokens[token] = true;
            return Results.Json(new JsonObject { ["access_token"] = token, ["expires_in"] = (int)data["expiresIn"], ["scope"] = "brain_all_scope" });
        });

        app.MapPost("/baidu/rest/2.0/ocr/v1/{kind}", async (string kind, HttpRequest r) =>
        {
            if (!Tokens.ContainsKey(r.Query["access_token"].ToString()))
            {
                return Results.Json(new JsonObject { ["error_code"] = 110, ["error_msg"] = "Access token invalid or no longer valid" });
            }
            var form = await r.ReadFormAsync();
            byte[] image;
            try
            {
                image = Convert.FromBase64String(form["image"].ToString());
            }
            catch (FormatException)
            {
                return Results.Json(new JsonObject { ["error_code"] = 216201, ["error_msg"] = "image format error" });
            }
            var words = await ReadWordsAsync(image);
            var answer = new JsonObject
            {
                ["log_id"] = Random.Shared.NextInt64(1000000000, 9999999999),
                ["words_result_num"] = words.Count,
                ["words_result"] = new JsonArray(words.Select(w => (JsonNode)new JsonObject { ["words"] = w }).ToArray())
            };
            if (kind == "idcard")
            {
                answer["image_status"] = "normal";
                answer["idcard_type"] = "normal";
                answer["direction"] = 0;
                if (form["detect_photo"] == "true")
                {
                    // The photo rectangle here is always all zeros, whereas Baidu reports where
                    // the portrait actually sits on the card.
                    answer["photo_location"] = new JsonObject { ["left"] = 0, ["top"] = 0, ["width"] = 0, ["height"] = 0 };
                }
            }
            return Results.Json(answer);
        });

        app.MapGet("/static/ocr/sample.png", () => Results.File(Path.Combine(AppContext.BaseDirectory, "Data", "ocr-sample.png"), "image/png"));
    }

    private static async Task<List<string>> ReadWordsAsync(byte[] image)
    {
        var file = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(file, image);
            var start = new ProcessStartInfo("tesseract", [file, "stdout"]) { RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start);
            var text = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }
        finally
        {
            File.Delete(file);
        }
    }
}
