namespace FiniteSuite.Core;

public sealed record AppDescriptor(string Name, string BaseUrl);

public static class SuiteApps
{
    // The setting points the client at another server, such as the stand-in on this machine.
    public static readonly AppDescriptor Crm =
        new("CRM", Environment.GetEnvironmentVariable("FINITESUITE_CRM_URL") ?? "http://localhost:5080");
}
