/*
 * Exercises the record-listing, row-emitting and table-comparing calls of Rrs against a test
 * database. Each test seeds patients and table rows through Patient and Exec, builds a request
 * with Box, and checks the Codes, Data or log lines that come back. Changed always asks for doctor
 * D1 and turns the returned Codes into sorted key=value strings, so results compare regardless of
 * the order they arrive in.
 */
using NewRRS;
using NewRRS.Core.Extensions;

namespace LibNewRRS.Tests;

public class RecordsTests : DbTest
{
    /// <summary>
    /// A start time that asks for every row whatever its time_last: in the agenda test it lists R2,
    /// last touched in January, which the 2026-03-01 cut leaves out.
    /// </summary>
    private const string Sentinel = "1800-01-01 00:00:00-00:00";

    /// <summary>
    /// SyncPrescriptionsEnabled is passed through as given, defaulting to "no"; sorting the
    /// key=value pairs keeps the assertions independent of the order of Codes.
    /// </summary>
    private async Task<string[]> Changed(string table, string time_rilascio, string prescriptions = "no") =>
        (await Rrs.get_rowid_of_records_changed(Box("table", table, "time_rilascio", time_rilascio, "pa_medi", "D1", "SyncPrescriptionsEnabled", prescriptions)))
            .Codes.Select(c => c.Key + "=" + c.Value).Order().ToArray();

    [Fact]
    public async Task get_rowid_of_records_changed_lists_the_patients_changed_in_any_sync_table()
    {
        Patient("P1", "D1");
        Patient("P2", "D1");
        Patient("P3", "D1");
        Patient("P4", "D2");
        // P3's app_queue row stores the patient id as hex, so it is written through StringToHex;
        // P4 belongs to D2, so its cart_terap change must not appear for D1.
        Exec($@"INSERT INTO cart_terap (codice, rowid, time_last) VALUES ('P2', 'R1', '2026-06-01'), ('P4', 'R2', '2026-06-01');
                INSERT INTO app_queue (rowid, patient_id, stato, date_upd, time_last) VALUES ('Q1', '{"P3".StringToHex()}', 'A', now(), '2026-06-01');");

        // With prescriptions off, only P2's cart_terap change counts; turning them on adds P3
        // through app_queue, while the untouched P1 never appears.
        Assert.Equal(new[] { "P2=" }, await Changed("pazienti", "2026-03-01 00:00:00"));
        Assert.Equal(new[] { "P2=", "P3=" }, await Changed("pazienti", "2026-03-01 00:00:00", "yes"));
    }

    [Fact]
    public async Task get_rowid_of_records_changed_lists_all_the_doctors_patients_from_the_sentinel()
    {
        Patient("P2", "D1", cognome: "BIANCHI");
        Patient("P1", "D1", cognome: "VERDI");
        Patient("P3", "D2");

        var result = await Rrs.get_rowid_of_records_changed(Box("table", "pazienti", "time_rilascio", Sentinel, "pa_medi", "D1"));

        // Keys are compared unsorted here: P2 comes before P1, following cognome order rather than
        // codice, and P3 of D2 is left out.
        Assert.Equal(new[] { "P2", "P1" }, result.Codes.Keys);
    }

    [Fact]
    public async Task get_rowid_of_records_changed_lists_the_rows_of_a_named_table()
    {
        // D1 reaches agenda AG1 only through crossage, so R3 of AG2 is excluded; for user_opzioni
        // only D1's COLORE row is listed, keyed by userid plus opzione with the userid as value,
        // and PRF_X is not.
        Exec(@"INSERT INTO crossage (rowid, userid, agenda_id) VALUES ('C1', 'D1', 'AG1'), ('C2', 'D2', 'AG2');
               INSERT INTO agenda (rowid, agenda_id, time_last) VALUES ('R1', 'AG1', '2026-06-01'), ('R2', 'AG1', '2026-01-01'), ('R3', 'AG2', '2026-06-01');
               INSERT INTO user_opzioni (userid, opzione) VALUES ('D1', 'COLORE'), ('D1', 'PRF_X'), ('D2', 'COLORE');");

        Assert.Equal(new[] { "R1=", "R2=" }, await Changed("agenda", Sentinel));
        Assert.Equal(new[] { "R1=" }, await Changed("agenda", "2026-03-01 00:00:00"));
        Assert.Equal(new[] { "D1COLORE=D1" }, await Changed("user_opzioni", Sentinel));
    }

    [Fact]
    public async Task get_rowid_of_records_changed_lists_the_active_patients_changed_since_the_time()
    {
        Patient("P1", "D1", time_last: "2026-06-01");
        Patient("P2", "D1", time_last: "2026-01-01");
        Patient("P3", "D1", time_last: "2026-06-01");
        // The revocation date drops P3 even though its time_last is after the cut; P2 is dropped
        // for its older time_last.
        Exec("UPDATE nos_002 SET pa_drevoca = '2026-05-01' WHERE codice = 'P3'");

        Assert.Equal(new[] { "P1=" }, await Changed("active_patients", "2026-03-01 00:00:00"));
    }

    [Fact]
    public async Task get_rowid_of_records_changed_lists_a_patient_table_by_codice_and_rowid_and_any_other_table_whole()
    {
        Patient("P1", "D1");
        Patient("P2", "D2");
        // cart_certif rows are keyed codice plus rowid with the patient as value and limited to
        // D1's patient P1; accessi_pubblici is listed whole, each row keyed by its first value.
        Exec("INSERT INTO cart_certif (codice, rowid) VALUES ('P1', 'R1'), ('P2', 'R2'); INSERT INTO accessi_pubblici VALUES ('A', '1'), ('B', '2')");

        Assert.Equal(new[] { "P1R1=P1" }, await Changed("cart_certif", Sentinel));
        Assert.Equal(new[] { "A=", "B=" }, await Changed("accessi_pubblici", Sentinel));
    }

    [Fact]
    public async Task emit_table_sends_the_asked_rows_as_binary_copy_or_as_text_lines()
    {
        Patient("P1", "D1");
        Patient("P2", "D1");
        Exec("INSERT INTO cart_terap (codice, rowid, pb_code) VALUES ('P1', 'R1', 'PB1'), ('P1', 'R2', 'PB2'), ('P2', 'R1', 'PB3')");
        // The Codes keys follow the shape that get_rowid_of_records_changed returns: patient codes
        // for pazienti, codice plus rowid with the patient as value for cart_terap.
        var patients = Box("table", "pazienti");
        patients.Codes["P2"] = "";
        var rows = Box("table", "cart_terap");
        rows.Codes["P1R2"] = "P1";
        rows.Codes["P2R1"] = "P2";
        // With CSV set, the rows come back in Codes as tab-joined text of the asked columns, keyed
        // by rowid followed by codice, instead of as copy data.
        var csv = Box("table", "cart_terap", "CSV", "yes", "columns", "codice, rowid, pb_code", "orderby", "codice");
        csv.Codes["P1R2"] = "P1";

        Assert.Equal(new[] { "P2" }, Rows((await Rrs.emit_table(patients)).Data["pazienti"]).Select(r => r[0]));
        // Only the two asked rows come back: R1 of P1 is left out, even though P1 and R1 each
        // appear in other keys.
        Assert.Equal(new[] { "PB2", "PB3" }, Rows((await Rrs.emit_table(rows)).Data["cart_terap"]).Select(r => r[2]).Order());
        Assert.Equal(new Dictionary<string, string> { ["R2P1"] = "P1\tR2\tPB2" }, (await Rrs.emit_table(csv)).Codes);
    }

    [Fact]
    public async Task check_table_logs_the_different_and_the_new_rows()
    {
        Patient("P1", "D1");
        Patient("P2", "D1");
        var b = Box("table", "pazienti");
        // Three rows are sent: P1 with nome changed, P2's row under the unknown code P9, and P2
        // with codice_fiscale changed. The first and third must be logged as different, the second
        // as new.
        b.Data["pazienti"] = Copy("SELECT codice, cognome, 'ANNA'::varchar, nascita, codice_fiscale, comune_di_nascita, pa_convenzione, decesso, data_upd, time_last FROM pazienti WHERE codice = 'P1' " +
                                  "UNION ALL SELECT 'P9', cognome, nome, nascita, codice_fiscale, comune_di_nascita, pa_convenzione, decesso, data_upd, time_last FROM pazienti WHERE codice = 'P2' " +
                                  "UNION ALL SELECT codice, cognome, nome, nascita, 'CF2', comune_di_nascita, pa_convenzione, decesso, data_upd, time_last FROM pazienti WHERE codice = 'P2'");

        await Rrs.check_table(b);

        var errors = Log.Messages(Microsoft.Extensions.Logging.LogLevel.Error).ToList();
        Assert.Equal(new[] { "Different records on pazienti key: codice: 'P1'", "Different records on pazienti key: codice: 'P2'", "New records on pazienti key: codice: 'P9'" }, errors.Order());
        // The Debug log names the differing column together with the value that was sent.
        Assert.Contains("differente field pazienti_memory, column nome : 'ANNA'", Log.Messages(Microsoft.Extensions.Logging.LogLevel.Debug));
    }

    [Fact]
    public async Task check_table_of_an_equal_table_logs_it_identical()
    {
        Patient("P1", "D1");
        var b = Box("table", "pazienti");
        b.Data["pazienti"] = Copy("SELECT * FROM pazienti");

        // The same box is checked twice, and each run must log the identical message, so the count
        // is 2.
        await Rrs.check_table(b);
        await Rrs.check_table(b);

        Assert.Equal(2, Log.Messages(Microsoft.Extensions.Logging.LogLevel.Information).Count(m => m == "Tables:  pazienti are identicals!"));
    }
}
