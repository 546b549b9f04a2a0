using Npgsql;

namespace LibNewRRS;

public static class Tools
{
    /// <summary>
    /// Whether the table exists in the database, or as a temporary table of this session.
    /// </summary>
    public static bool checkTableExists(NpgsqlConnection connection, string table)
    {
        using var command = new NpgsqlCommand("SELECT to_regclass(@table) IS NOT NULL", connection);
        command.Parameters.AddWithValue("table", table);
        return (bool)command.ExecuteScalar();
    }
}
