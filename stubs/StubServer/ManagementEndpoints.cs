namespace StubServer;

/// <summary>
/// The manage/v1 endpoints of the management server.
/// </summary>
internal static class ManagementEndpoints
{
    public static void MapManagement(this WebApplication app, string operatorKey)
    {
    }
}
