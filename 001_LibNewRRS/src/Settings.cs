namespace NewRRS;

/// <summary>
/// The server's settings that the jobs read, each taken from the environment variable of the
/// same name when it is set.
/// </summary>
public class Settings
{
    public static Settings global = new Settings();

    // A PostgreSQL interval such as "30 days"; empty means no interval.
    public string NEWRRS_INTERVAL_TOKENS_DELETE = Environment.GetEnvironmentVariable("NEWRRS_INTERVAL_TOKENS_DELETE") ?? "";
    // The condition on app_queue rows that are still to be sent.
    public string NEWRRS_APPQUEUE_STATUS = Environment.GetEnvironmentVariable("NEWRRS_APPQUEUE_STATUS") ?? "stato = 'A'";
    // The largest message the server sends, in bytes.
    public int MAXMESSAGESIZERGRPC = int.TryParse(Environment.GetEnvironmentVariable("MAXMESSAGESIZERGRPC"), out int size) ? size : 4 * 1024 * 1024;
}
