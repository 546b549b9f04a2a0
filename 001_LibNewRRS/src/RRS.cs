using Microsoft.Extensions.Logging;
using NewRRS;
using Npgsql;

namespace LibNewRRS;

/// <summary>
/// The database that the jobs run on: the practice's PostgreSQL database (MILLE).
/// </summary>
public enum DB_TYPE { MILLE }

/// <summary>
/// Base of the data layers that the sync server calls: one Box in, one Box out for each job, on
/// the open connection and with the logger that the server hands over.
/// </summary>
public abstract class RRS
{
    protected readonly ILogger _logger;
    protected readonly DB_TYPE db_type;
    private readonly NpgsqlConnection db_connection;

    protected RRS(NpgsqlConnection connection, ILogger logger, DB_TYPE db_type)
    {
        db_connection = connection;
        _logger = logger;
        this.db_type = db_type;
    }

    public abstract Task<Box> set_user_data(Box b);
    public abstract Task<Box> check_doctor_download_rights(Box b);
    public abstract Task<Box> delete_doctor(Box b);
    public abstract Task<Box> get_list_doctors(Box b);
    public abstract Task<Box> get_id_sincro(Box b);
    public abstract Task<Box> write_id_sincro(Box b);
    public abstract Task<Box> insert_tokens(Box b);
    public abstract Task<Box> delete_tokens(Box b);
    public abstract Task<Box> get_emit_tokens(Box b);
    public abstract Task<Box> check_received_tokens(Box b);
    public abstract Task<Box> get_rowid_of_records_changed(Box b);
    public abstract Task<Box> emit_patients(Box b);
    public abstract Task<Box> get_download_patients_list(Box b);
    public abstract Task<Box> emit_table(Box b);
    public abstract Task<Box> check_table(Box b);

    protected NpgsqlCommand GetNpgsqlCommand(string sql = "", NpgsqlTransaction transaction = null)
    {
        return new NpgsqlCommand(sql, db_connection, transaction);
    }

    protected static void ResetCommand(NpgsqlCommand command)
    {
        command.CommandText = "";
        command.Parameters.Clear();
    }

    protected void LogDebug(string message) => _logger.LogDebug(message);
    protected void LogInformation(string message) => _logger.LogInformation(message);
    protected void LogError(string message) => _logger.LogError(message);

    protected void LogMultiLineError(string job, string message, string sql, string stackTrace = null)
    {
        _logger.LogError(string.Join(Environment.NewLine, new[] { job + ": " + message, sql, stackTrace }.Where(line => !string.IsNullOrEmpty(line))));
    }
}
