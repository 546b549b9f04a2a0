// Does the sync server's part: opens the connection, creates MilleRRS, sends it a doctor's data,
// then asks for the practice's doctors and that doctor's sync id, and prints what comes back.
// Usage: dotnet run --project 001_LibNewRRS/example -- "Host=localhost;Username=postgres;Database=newrrs"
using LibNewRRS;
using Microsoft.Extensions.Logging.Abstractions;
using NewRRS;
using Npgsql;

await using var connection = new NpgsqlConnection(args[0]);
await connection.OpenAsync();
var rrs = new MilleRRS(connection, NullLogger.Instance);

var doctor = new Box();
doctor.Parameters.Add(new Dictionary<string, string> {
    ["pa_medi"] = "0000001", ["nomeuser"] = "Mario", ["cognomeuser"] = "Rossi", ["ut_cf"] = "RSSMRA70A01H501U",
    ["codice_regionale"] = "123456", ["indirizzo"] = "Via Roma 1", ["citta"] = "Roma", ["ut_usl"] = "RM1", ["distretto_usl"] = "1",
    ["nomepass"] = "mrossi", ["tipo_utente"] = "T", ["parola"] = "", ["mw_attivazione"] = "S", ["abilitazione"] = "S",
    ["datapass"] = "2026-01-01 08:00:00", ["datalog"] = "2026-01-01 08:00:00", ["time_accesso"] = "2026-01-01 08:00:00",
    ["time_last"] = "2026-01-01 08:00:00", ["data_upd"] = "2026-01-01 08:00:00"
});
await rrs.set_user_data(doctor);

Console.WriteLine("Doctors:");
foreach (var entry in (await rrs.get_list_doctors(new Box())).Parameters)
    Console.WriteLine($"  {entry.Key}: {entry.Value}");

var request = new Box();
request.Parameters["userid"] = "0000001";
Console.WriteLine("Sync id of 0000001: " + (await rrs.write_id_sincro(request)).Parameters["id_sincro"]);
