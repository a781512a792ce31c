namespace FiniteSuite.Core;

public sealed record UpdateInfo(bool Available, string Version, string Url);

public sealed class UpdateService(AppDescriptor app, string currentVersion)
{
    /// <summary>
    /// Callers start this without awaiting it, so any failure gives null (no banner) instead of
    /// throwing.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var latest = await new ApiClient(app).GetJsonAsync("/api/version");
            var version = latest.GetProperty("version").GetString()!;
            // Compared as versions, not text, so 1.10.0 is newer than 1.9.0.
            var available = Version.Parse(version) > Version.Parse(currentVersion);
            return new UpdateInfo(available, version, latest.GetProperty("url").GetString() ?? "");
        }
        catch (Exception) { return null; }
    }
}
