namespace VmsClient.Wpf;
/// <summary>
/// The same version the client announces in its online message.
/// </summary>
public static class AppVersion
{
    public const string Version = "0.0.1";
}
