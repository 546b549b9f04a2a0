/*
 * Exercises the patient jobs of MilleRRS: emit_patients, check_patients and
 * get_download_patients_list. Emit asks for patients by code, each with the time it was last sent.
 * Received builds the Box the server would get back by filling session temp tables rx_* and
 * copying them out in binary COPY form. Network sets up doctors split over two public accesses,
 * and Keys and Download read the payloads with DbTest.Rows.
 */
using Microsoft.Extensions.Logging;
using NewRRS;
using NewRRS.Core.Extensions;

namespace LibNewRRS.Tests;

public class PatientTests : DbTest
{
    private const string CF = "RSSMRA70A01H501U";

    private void Chart()
    {
        Patient("P1", "D1");
        Patient("P2", "D1");
        // In cart_terap, R1 of P1 is newer than R2 and R3. delstory holds one cart_terap row and
        // one accorpa_pazienti row. app_queue keeps patient_id as the hex text of the code: Q1 is
        // still to be sent, Q2 has state E, and Q3 has state A but is sixty days old.
        Exec($@"INSERT INTO cart_terap (codice, rowid, pb_code, time_last) VALUES ('P1', 'R1', 'PB1', '2026-06-01'), ('P1', 'R2', 'PB2', '2026-01-01'), ('P2', 'R3', 'PB3', '2026-01-01');
                INSERT INTO delstory (ds_id, tabella, codice, time_last) VALUES ('DS1', 'cart_terap', 'P1', '2026-01-01'), ('DS2', 'accorpa_pazienti', 'P1', '2026-01-01');
                INSERT INTO cart_immagini (codice, rowid, tabella, tipo, indirizzo, time_last) VALUES ('P1', 'I1', 'cart_immagini', 'J', '/img/P1.jpg', '2026-01-01');
                INSERT INTO app_queue (rowid, patient_id, stato, date_upd) VALUES
                    ('Q1', '{"P1".StringToHex()}', 'A', now()), ('Q2', '{"P1".StringToHex()}', 'E', now()), ('Q3', '{"P1".StringToHex()}', 'A', now() - interval '60 days');");
    }

    private static Box Emit(params (string Code, string Time)[] codes)
    {
        var b = Box("SyncPrescriptionsEnabled", "yes");
        foreach (var (code, time) in codes)
            b.Codes[code] = time;
        return b;
    }

    private static string[] Keys(Box result, string table, int column = 0) => Rows(result.Data[table]).Select(r => r[column]).Order().ToArray();

    [Fact]
    public async Task emit_patients_sends_every_sync_table_of_the_patients()
    {
        Chart();

        var result = await Rrs.emit_patients(Emit(("P1", "")));

        // Every synchronised table is expected in Data, even those such as cart_certif that have
        // no rows for P1.
        Assert.Equal(MillewinDB.GetIstance().get_List_Sincro_Tables().Order(), result.Data.Keys.Order());
        Assert.Equal(new[] { "P1" }, Keys(result, "pazienti"));
        Assert.Equal(new[] { "FP1" }, Keys(result, "famiglie"));
        Assert.Equal(new[] { "R1", "R2" }, Keys(result, "cart_terap", 1));
        // Only DS1 is sent, while the accorpa_pazienti row DS2 is left out; in app_queue, Q2 and
        // Q3 are left out too.
        Assert.Equal(new[] { "DS1" }, Keys(result, "delstory"));
        Assert.Equal(new[] { "Q1" }, Keys(result, "app_queue"));
    }

    [Fact]
    public async Task emit_patients_with_a_time_sends_only_what_changed_since_then()
    {
        Chart();

        // P1's time falls between its rows, so only the newer cart_terap R1 goes, and not P1's own
        // pazienti and famiglie rows; P2, with no time, is sent whole.
        var result = await Rrs.emit_patients(Emit(("P1", "2026-03-01 00:00:00"), ("P2", "")));

        Assert.Equal(new[] { "P2" }, Keys(result, "pazienti"));
        Assert.Equal(new[] { "FP2" }, Keys(result, "famiglie"));
        Assert.Equal(new[] { "R1", "R3" }, Keys(result, "cart_terap", 1));
    }

    [Fact]
    public async Task emit_patients_leaves_out_delstory_and_adds_the_attachments_when_asked()
    {
        Chart();
        var b = Emit(("P1", ""));
        // NoDelStory drops the delstory table, and attachments puts each cart_immagini indirizzo
        // into Codes.
        b.Parameters["NoDelStory"] = "si";
        b.Parameters["attachments"] = "yes";

        var result = await Rrs.emit_patients(b);

        Assert.DoesNotContain("delstory", result.Data.Keys);
        Assert.Equal(new[] { "/img/P1.jpg" }, result.Codes.Keys);
    }

    [Fact]
    public async Task emit_patients_past_the_message_size_sends_nothing_but_the_error_and_logs_the_sizes()
    {
        Chart();
        // P1's data is expected to pass this 100-byte limit; Dispose restores the setting
        // afterwards.
        NewRRS.Settings.global.MAXMESSAGESIZERGRPC = 100;
        var unchecked_ = Emit(("P1", ""));
        unchecked_.Parameters["NotCheckMaxSizeExceed"] = "true";

        var result = await Rrs.emit_patients(Emit(("P1", "")));
        var sent = await Rrs.emit_patients(unchecked_);
        var no_prescriptions = Emit(("P1", ""));
        no_prescriptions.Parameters["SyncPrescriptionsEnabled"] = "no";
        no_prescriptions = await Rrs.emit_patients(no_prescriptions);

        // Past the limit, the Box carries only the Error, and the log names the patient and each
        // table's row count and size. NotCheckMaxSizeExceed sends the data anyway, and turning
        // prescriptions off does not bring it under the limit.
        Assert.Equal("MaxSizeExceed", result.Parameters["Error"]);
        Assert.Empty(result.Data);
        Assert.Empty(result.Codes);
        Assert.Contains(Log.Messages(LogLevel.Error), m => m.StartsWith("patient code: 'P1', cart_terap: 2 records, size:"));
        Assert.Equal(new[] { "P1" }, Keys(sent, "pazienti"));
        Assert.Equal("MaxSizeExceed", no_prescriptions.Parameters["Error"]);
    }

    [Fact]
    public async Task emit_patients_of_no_patient_sends_nothing_and_ends_its_transaction()
    {
        Assert.Empty((await Rrs.emit_patients(Emit())).Data);
        // The same call runs twice: the second would fail if the first left its transaction open,
        // since Npgsql allows one transaction per connection.
        Assert.Empty((await Rrs.emit_patients(Emit())).Data);
    }

    /// <summary>Received rows are made in this session's rx_ tables, then sent as binary COPY.</summary>
    private Box Received(params string[] inserts)
    {
        foreach (var table in new[] { "pazienti", "nos_002", "cart_terap", "delstory", "app_queue" })
            Exec($"CREATE TEMP TABLE rx_{table} (LIKE {table} INCLUDING DEFAULTS)");
        foreach (var insert in inserts)
            Exec(insert);
        var b = Box("userid", "D1", "SyncPrescriptionsEnabled", "yes");
        foreach (var table in new[] { "pazienti", "nos_002", "cart_terap", "delstory", "app_queue" })
            b.Data[table] = Copy($"SELECT * FROM rx_{table}");
        foreach (var code in Column("SELECT codice FROM rx_pazienti"))
            b.Codes[code] = "";
        return b;
    }

    private static string ReceivedPatient(string codice, string cognome, string cf) =>
        $@"INSERT INTO rx_pazienti (codice, cognome, nome, nascita, codice_fiscale, comune_di_nascita, pa_convenzione, data_upd)
               VALUES ('{codice}', '{cognome}', 'MARIO', '1970-01-01', {(cf == null ? "NULL" : $"'{cf}'")}, 'ROMA', 'S', '2026-01-01');
           INSERT INTO rx_nos_002 (codice, pa_medi, data_upd) VALUES ('{codice}', 'D1', '2026-01-01');";

    private IEnumerable<string> Errors => Log.Messages(LogLevel.Error);

    [Fact]
    public async Task check_patients_logs_the_received_rows_that_differ_or_are_new()
    {
        Patient("P1", "D1", cf: CF);
        Exec("INSERT INTO cart_terap (codice, rowid, pb_code) VALUES ('P1', 'R1', 'PB1'), ('P1', 'R3', NULL)");

        var result = await Rrs.check_patients(Received(ReceivedPatient("P1", "BIANCHI", CF),
            "INSERT INTO rx_cart_terap (codice, rowid, pb_code) VALUES ('P1', 'R1', 'PB1'), ('P1', 'R2', 'PB2'), ('P1', 'R3', 'PB3')"));

        Assert.Equal(("0", "0"), (result.Parameters["CountDupPatOnMem"], result.Parameters["CountDupPatBetweenDB"]));
        // The surname differs, so P1 is logged as different. R1 matches and is not logged, R2 is
        // new, and R3 differs because NULL against PB3 counts as a change. A table with no rows on
        // either side is reported identical at Debug level.
        Assert.Contains("Different records on pazienti key: codice='P1'", Errors);
        Assert.Contains("New records on cart_terap key: codice='P1',rowid='R2'", Errors);
        Assert.Contains("Different records on cart_terap key: codice='P1',rowid='R3'", Errors);
        Assert.DoesNotContain(Errors, m => m.Contains("rowid='R1'"));
        Assert.Contains("Tables: cart_certif identicals", Log.Messages(LogLevel.Debug));
    }

    [Fact]
    public async Task check_patients_merges_the_duplicates_found_in_the_received_data()
    {
        var result = await Rrs.check_patients(Received(ReceivedPatient("P1", "ROSSI", CF), ReceivedPatient("P2", "ROSSI", CF),
            @"INSERT INTO rx_cart_terap (codice, rowid, pb_code, data_upd) VALUES
                  ('P1', 'R1', 'OLD', '2026-01-01'), ('P2', 'R1', 'NEW', '2026-02-01'), ('P2', 'R2', 'PB2', '2026-01-01'), ('P2', 'R3', 'PB3', '2026-01-01');
              INSERT INTO rx_delstory (ds_id, tabella, riga_id, userid, codice, accorpato_su) VALUES ('DS1', 'cart_terap', 'R3', 'D1', 'P2', '');",
            $"INSERT INTO rx_app_queue (rowid, patient_id, stato, date_upd) VALUES ('Q1', '{"P2".StringToHex()}', 'A', '2026-01-01')"));

        // P1 and P2 share name, surname and fiscal code within the received data, so they count as
        // one duplicate and P2 is merged onto P1.
        Assert.Equal("1", result.Parameters["CountDupPatOnMem"]);
        // After the merge, R1 exists twice under P1, and the row with the newer data_upd, NEW, is
        // kept; R3, named by the received delstory row, is not expected among the new records.
        Assert.Equal(new[] { "New records on cart_terap key: codice='P1',rowid='R1'", "New records on cart_terap key: codice='P1',rowid='R2'" },
            Errors.Where(m => m.Contains("cart_terap")).Order());
        Assert.Contains("cart_terap_memory, column pb_code : 'NEW'", Log.Messages(LogLevel.Debug));
        Assert.Contains("New records on delstory key: ds_id='DS1'", Errors);
        // app_queue's patient_id is rewritten from P2's hex code to P1's.
        Assert.Contains($"app_queue_memory, column patient_id : '{"P1".StringToHex()}'", Log.Messages(LogLevel.Debug));
    }

    [Fact]
    public async Task check_patients_maps_a_received_patient_onto_the_same_patient_in_the_database()
    {
        Patient("P1", "D1", cf: CF);

        var result = await Rrs.check_patients(Received(ReceivedPatient("P9", "ROSSI", CF),
            "INSERT INTO rx_cart_terap (codice, rowid, pb_code) VALUES ('P9', 'R5', 'PB5')"));

        // P9 matches the stored P1 by name and fiscal code, so it counts as a duplicate against
        // the database, and its cart_terap row arrives under P1.
        Assert.Equal("1", result.Parameters["CountDupPatBetweenDB"]);
        Assert.Contains(Log.Messages(LogLevel.Debug), m => m.StartsWith("Duplicated patients between the database: ROSSI ROSSI | MARIO MARIO   P1  -   P9"));
        Assert.Contains("New records on cart_terap key: codice='P1',rowid='R5'", Errors);
    }

    private void Network()
    {
        Exec(@"INSERT INTO users (userid, cognomeuser, nomeuser, accesso_pubblico) VALUES ('D1', 'VERDI', 'LUCA', 'A'), ('D2', 'NERI', 'ANNA', 'A'), ('D3', 'BLU', 'PIO', 'B');
               INSERT INTO users_accessi_pubblici VALUES ('D1', 'A'), ('D2', 'A'), ('D3', 'B');
               INSERT INTO accessi_pubblici VALUES ('A', '1'), ('B', '1');");
        // D1 and D2 share public access A, and D3 is on B; P1 belongs to D2, P2 to D1 and P3 to
        // D3.
        Patient("P1", "D2", cf: CF);
        Patient("P2", "D1", cognome: "BIANCHI");
        Patient("P3", "D3");
        Exec("INSERT INTO autorizzazioni VALUES ('P1', '1', 'titolare', '1')");
    }

    private async Task<List<string[]>> Download(string h12, string cognome = "", string lp = "NO") =>
        Rows((await Rrs.get_download_patients_list(Box("pa_medi", "D1", "H12", h12, "cognome", cognome, "nome", "", "codice_fiscale", "", "LP", lp))).Data["list_patients"])
            .OrderBy(r => r[5]).ToList();

    [Fact]
    public async Task get_download_patients_list_lists_the_patients_of_the_doctors_aft()
    {
        Network();

        // H12 NO lists only patients of other doctors in D1's network, so P1 is listed but not P3
        // of D3.
        var others = await Download("NO");

        Assert.Equal(new[] { "1", "ROSSI MARIO", "01/01/1970", CF, "NERI ANNA", "P1", "D2", "" }, others.Single());
        // H12 SI adds D1's own P2, and the cognome filter BIA keeps only P2.
        Assert.Equal(new[] { "P1", "P2" }, (await Download("SI")).Select(r => r[5]));
        Assert.Equal(new[] { "P2" }, (await Download("SI", "BIA")).Select(r => r[5]));
        // A patient with pa_convenzione N drops out unless LP is given.
        Exec("UPDATE pazienti SET pa_convenzione = 'N' WHERE codice = 'P2'");
        Assert.Equal(new[] { "P1" }, (await Download("SI")).Select(r => r[5]));
        Assert.Equal(new[] { "P1", "P2" }, (await Download("SI", lp: "yes")).Select(r => r[5]));
    }

    [Fact]
    public async Task get_download_patients_list_lists_the_patients_of_the_doctors_network()
    {
        Network();
        // Without users_accessi_pubblici, the network comes from users.accesso_pubblico, and the
        // expected lists stay the same.
        Exec("DROP TABLE users_accessi_pubblici");

        var others = await Download("NO");

        Assert.Equal(new[] { "1", "ROSSI MARIO", "01/01/1970", CF, "NERI ANNA", "P1", "D2", "" }, others.Single());
        Assert.Equal(new[] { "P1", "P2" }, (await Download("SI")).Select(r => r[5]));
        Exec("UPDATE pazienti SET pa_convenzione = 'N' WHERE codice = 'P2'");
        Assert.Equal(new[] { "P1" }, (await Download("SI")).Select(r => r[5]));
        Assert.Equal(new[] { "P1", "P2" }, (await Download("SI", lp: "SI")).Select(r => r[5]));
    }
}
