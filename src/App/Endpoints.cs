using System;
using System.Text.Json;
using Godot;

namespace Zalteno.Core.App;

/// Online addresses of this build, kept outside the binary in
/// `Data/Endpoints.json`, where a build pipeline can set them without
/// touching a scene.
///
/// Empty means the feature stays off.
public static class Endpoints
{
    public const string Path = "res://Data/Endpoints.json";

    public static string MasterServer => Loaded.Value.MasterServer;
    public static string AuthIssuer => Loaded.Value.AuthIssuer;
    public static string ReleaseApi => Loaded.Value.ReleaseApi;
    public static string ReleasePage => Loaded.Value.ReleasePage;

    /// Public so tests can read the parse itself.
    public static Values Parse(string json)
    {
        // Comments in the file are allowed. Malformed JSON, or an empty read, throws
        // JsonException, which Load catches.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip
        });
        // The root must be an object. TryGetProperty on anything else throws
        // InvalidOperationException, which Load also catches.
        var root = doc.RootElement;

        // A missing or non-string value becomes empty, which keeps that feature off. All trailing
        // '/' characters are removed, so a path can be joined with a single '/'.
        string Get(string key) =>
            root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? (value.GetString() ?? string.Empty).Trim().TrimEnd('/')
                : string.Empty;

        return new Values(
            Get("master_server"),
            Get("auth_issuer"),
            Get("release_api"),
            Get("release_page"));
    }

    private static Values Load()
    {
        try
        {
            return Parse(FileAccess.GetFileAsString(Path));
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException
            or ArgumentException)
        {
            GD.PushWarning("[endpoints] " + Path + " unreadable: " + error.Message);
            return new Values(string.Empty, string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// The file is read once, on first access to any address. A failed read is cached too, as
    /// all-empty values.
    /// </summary>
    private static readonly Lazy<Values> Loaded = new(Load);

    public sealed record Values(string MasterServer, string AuthIssuer,
        string ReleaseApi, string ReleasePage);
}
