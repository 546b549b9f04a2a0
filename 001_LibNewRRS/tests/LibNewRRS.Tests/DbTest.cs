/*
 * Sets up each database test: a public schema rebuilt from schema.sql on one open connection, and
 * a MilleRRS bound to it with a recording logger. Helpers run SQL, read a column, build Boxes, and
 * make or parse binary COPY payloads. Tests run one at a time because each one drops and recreates
 * the same schema and may change the static Settings.global, which Dispose puts back.
 */
using System.Text;
using Google.Protobuf;
using LibNewRRS;
using Microsoft.Extensions.Logging;
using NewRRS;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibNewRRS.Tests;

/// <summary>
/// Each test gets a database made anew from the shipped schema, on the server that
/// NEWRRS_TEST_DB names, and MilleRRS as the server creates it: on an open connection, with a
/// logger that the test reads.
/// </summary>
public abstract class DbTest : IDisposable
{
    protected readonly NpgsqlConnection Connection;
    protected readonly TestLogger Log = new TestLogger();
    protected readonly MilleRRS Rrs;

    protected DbTest()
    {
        Connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("NEWRRS_TEST_DB")
            ?? "Host=localhost;Username=postgres;Database=newrrs_test");
        Connection.Open();
        // CASCADE removes every table left by the previous test, including ones a test created,
        // before the schema script runs again.
        Exec("DROP SCHEMA public CASCADE; CREATE SCHEMA public;");
        Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
        Rrs = new MilleRRS(Connection, Log);
    }

    public void Dispose()
    {
        Connection.Dispose();
        // A new Settings reads the environment again, which undoes a test's change such as a
        // smaller MAXMESSAGESIZERGRPC.
        NewRRS.Settings.global = new NewRRS.Settings();
    }

    protected void Exec(string sql)
    {
        using var command = new NpgsqlCommand(sql, Connection);
        command.ExecuteNonQuery();
    }

    protected List<string> Column(string sql)
    {
        using var command = new NpgsqlCommand(sql, Connection);
        using var reader = command.ExecuteReader();
        var values = new List<string>();
        // Only the first column is read; SQL NULL becomes a C# null, and any other value becomes
        // its ToString text.
        while (reader.Read())
            values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0).ToString());
        return values;
    }

    /// <summary>A binary COPY payload, made by PostgreSQL from the query.</summary>
    protected ByteString Copy(string query)
    {
        using var stream = Connection.BeginRawBinaryCopy($"COPY ({query}) TO STDOUT BINARY");
        return ByteString.FromStream(stream);
    }

    /// <summary>The rows of a binary COPY payload, each field read as UTF-8 text.</summary>
    protected static List<string[]> Rows(ByteString data)
    {
        var bytes = data.ToByteArray();
        var rows = new List<string[]>();
        // The binary COPY header is an 11-byte signature, a 4-byte flags field and a 4-byte
        // extension length at offset 15; the first row starts after 19 bytes plus that extension,
        // so at 19 when the extension is empty.
        int position = 19 + BigEndian(bytes, 15);
        short fields;
        // Each row opens with a 16-bit big-endian field count; the trailer's count of -1 ends the
        // loop.
        while ((fields = (short)(bytes[position] << 8 | bytes[position + 1])) != -1)
        {
            position += 2;
            var row = new string[fields];
            for (int i = 0; i < fields; i++)
            {
                int length = BigEndian(bytes, position);
                position += 4;
                // A length of -1 marks NULL: the field stays null and no data bytes follow.
                if (length < 0) continue;
                row[i] = Encoding.UTF8.GetString(bytes, position, length);
                position += length;
            }
            rows.Add(row);
        }
        return rows;
    }

    private static int BigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];

    protected static Box Box(params string[] parameters)
    {
        var box = new Box();
        // Arguments are name, value pairs; an odd count fails on the last index, and a repeated
        // name keeps its last value.
        for (int i = 0; i < parameters.Length; i += 2)
            box.Parameters[parameters[i]] = parameters[i + 1];
        return box;
    }

    protected void Patient(string codice, string doctor, string cognome = "ROSSI", string nome = "MARIO", string cf = null, string time_last = "2026-01-01")
    {
        // Each patient gets a family code of F plus its code, so P1 gives FP1; ON CONFLICT keeps a
        // repeated family row from failing the insert.
        Exec($@"INSERT INTO pazienti (codice, cognome, nome, nascita, codice_fiscale, comune_di_nascita, pa_convenzione, data_upd, time_last)
                VALUES ('{codice}', '{cognome}', '{nome}', '1970-01-01', {(cf == null ? "NULL" : $"'{cf}'")}, 'ROMA', 'S', '2026-01-01', '{time_last}');
                INSERT INTO nos_002 (codice, pa_medi, cod_fam, data_upd, time_last) VALUES ('{codice}', '{doctor}', 'F{codice}', '2026-01-01', '{time_last}');
                INSERT INTO famiglie (cod_fam, time_last) VALUES ('F{codice}', '{time_last}') ON CONFLICT DO NOTHING;");
    }
}

public class TestLogger : ILogger
{
    public readonly List<(LogLevel Level, string Message)> Entries = new();

    public IEnumerable<string> Messages(LogLevel level) => Entries.Where(e => e.Level == level).Select(e => e.Message);

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level is enabled, so tests can read Debug messages too; each entry keeps the formatted
    /// text with its level.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        Entries.Add((logLevel, formatter(state, exception)));
    }
}
