/*
 * Runs the doctor jobs of MilleRRS against a fresh database and checks both the users rows and the
 * Boxes the jobs return. Doctor builds the Box that set_user_data takes, with pa_medi carrying the
 * user id. User inserts a users row directly, with pa_medi equal to userid and ut_cf set to CF
 * plus the id.
 */
using Microsoft.Extensions.Logging;
using NewRRS;

namespace LibNewRRS.Tests;

public class DoctorTests : DbTest
{
    private static Box Doctor(string userid, string ut_cf, string data_upd, string citta = "ROMA")
    {
        var b = Box("pa_medi", userid, "ut_cf", ut_cf, "data_upd", data_upd, "citta", citta, "nomeuser", "MARIO", "cognomeuser", "ROSSI",
            "codice_regionale", "R1", "indirizzo", "VIA ROMA 1", "ut_usl", "RM1", "distretto_usl", "1", "nomepass", "mrossi",
            "tipo_utente", "T", "parola", "x", "mw_attivazione", "S", "abilitazione", "S");
        foreach (var time in new[] { "datapass", "datalog", "time_accesso", "time_last" })
            b.Parameters[time] = "2026-01-01 08:00:00";
        return b;
    }

    private void User(string userid, string tipo = "T", string sono_ospite = "N", string accesso_pubblico = "A", string cognome = "ROSSI") =>
        Exec($@"INSERT INTO users (userid, pa_medi, nomeuser, cognomeuser, tipo_utente, sono_ospite, accesso_pubblico, ut_cf)
                VALUES ('{userid}', '{userid}', 'MARIO', '{cognome}', '{tipo}', '{sono_ospite}', {(accesso_pubblico == null ? "NULL" : $"'{accesso_pubblico}'")}, 'CF{userid}')");

    [Fact]
    public async Task set_user_data_inserts_a_new_doctor()
    {
        await Rrs.set_user_data(Doctor("0000001", "RSWIPM18F75S645K", "2026-01-01 08:00:00"));

        // provvisoria_pwd is not in the Box, yet the new row is expected to hold N.
        Assert.Equal(new[] { "0000001 RSWIPM18F75S645K ROMA N 2026-01-01 08:00:00" },
            Column("SELECT concat_ws(' ', userid, ut_cf, citta, provvisoria_pwd, data_upd) FROM users"));
    }

    [Fact]
    public async Task set_user_data_fills_a_known_doctor_and_updates_it_only_with_newer_data()
    {
        Exec("INSERT INTO users (userid, ut_cf, citta, data_upd, time_last) VALUES ('0000001', 'RSWIPM18F75S645K', 'ROMA', '2026-01-01 08:00:00', '2000-01-01')");

        // The Box's data_upd is older than the stored row's: citta keeps ROMA and time_last stays,
        // while abilitazione and parola, empty before, are filled from the Box.
        await Rrs.set_user_data(Doctor("0000001", "RSWIPM18F75S645K", "2025-12-31 08:00:00", "MILANO"));
        Assert.Equal(new[] { "ROMA S x 2000-01-01 00:00:00" }, Column("SELECT concat_ws(' ', citta, abilitazione, parola, time_last) FROM users"));

        // The Box's data_upd is now newer: citta and data_upd take the Box's values and time_last
        // moves forward; concat_ws prints the boolean as t.
        await Rrs.set_user_data(Doctor("0000001", "RSWIPM18F75S645K", "2026-02-01 08:00:00", "MILANO"));
        Assert.Equal(new[] { "MILANO 2026-02-01 08:00:00 t" }, Column("SELECT concat_ws(' ', citta, data_upd, time_last > '2026-01-01') FROM users"));
    }

    [Fact]
    public async Task set_user_data_refuses_a_fiscal_code_of_another_user_id()
    {
        Exec("INSERT INTO users (userid, ut_cf) VALUES ('0000002', 'RSWIPM18F75S645K')");

        // ThrowsAsync needs the exact Exception type; the existing user must be the only row left,
        // and its id must be named in the error log.
        await Assert.ThrowsAsync<Exception>(() => Rrs.set_user_data(Doctor("0000001", "RSWIPM18F75S645K", "2026-01-01 08:00:00")));

        Assert.Equal(new[] { "0000002" }, Column("SELECT userid FROM users"));
        Assert.Contains(Log.Messages(LogLevel.Error), m => m.Contains("userid: 0000002"));
    }

    [Fact]
    public async Task check_doctor_download_rights_answers_ok_privacy_or_unknown_doctor()
    {
        User("0000001");
        // The rows are codice, rowid, tipo, attivata: P1 allows collaboratori, while P2 allows
        // only its titolare.
        Exec("INSERT INTO autorizzazioni VALUES ('P1', '1', 'collaboratori', '1'), ('P2', '1', 'titolare', '1')");

        async Task<string> Rights(string patient, string doctor) =>
            (await Rrs.check_doctor_download_rights(Box("patient_code", patient, "pa_medi", doctor))).Parameters["result"];

        // Collaboratori gives ok and titolare gives privacy; a patient with no autorizzazioni row
        // also gives ok, and a userid missing from users gives unknown_doctor.
        Assert.Equal("ok", await Rights("P1", "0000001"));
        Assert.Equal("privacy", await Rights("P2", "0000001"));
        Assert.Equal("ok", await Rights("P3", "0000001"));
        Assert.Equal("unknown_doctor", await Rights("P3", "0000009"));
    }

    [Fact]
    public async Task delete_doctor_removes_only_a_doctor_with_no_patients()
    {
        User("0000001");
        User("0000002");
        Patient("P1", "0000001");
        // gettoni columns are gettone_id, origine, tipo, info_id, time_rilascio, so this token
        // refers to 0000002 through info_id.
        Exec("INSERT INTO gettoni VALUES ('T2', 'E', '1', '0000002', now()); INSERT INTO user_opzioni VALUES ('0000002', 'OPZ')");

        await Rrs.delete_doctor(Box("userid", "0000001"));
        await Rrs.delete_doctor(Box("userid", "0000002"));

        // 0000001 stays because P1 is its patient; 0000002 goes, along with its token and its
        // option.
        Assert.Equal(new[] { "0000001" }, Column("SELECT userid FROM users"));
        Assert.Empty(Column("SELECT gettone_id FROM gettoni UNION ALL SELECT opzione FROM user_opzioni"));
    }

    [Fact]
    public async Task get_list_doctors_gives_the_practices_doctors_or_its_guests()
    {
        User("0000001");
        User("0000002", sono_ospite: "S", cognome: "BIANCHI");
        User("0000003", tipo: "S");
        User("0000009");

        // Without sono_ospite the expected list holds only 0000001, leaving out the guest, the
        // tipo S user and 0000009; with sono_ospite S it holds just the guest. Each value is
        // cognome then nome.
        var doctors = await Rrs.get_list_doctors(new Box());
        var guests = await Rrs.get_list_doctors(Box("sono_ospite", "S"));

        Assert.Equal(new Dictionary<string, string> { ["0000001"] = "ROSSI MARIO" }, doctors.Parameters);
        Assert.Equal(new Dictionary<string, string> { ["0000002"] = "BIANCHI MARIO" }, guests.Parameters);
    }

    [Fact]
    public async Task get_list_doctors_gives_the_doctors_network_with_and_without_users_accessi_pubblici()
    {
        User("0000001", accesso_pubblico: "A");
        User("0000002", accesso_pubblico: "A");
        User("0000003", accesso_pubblico: null);
        User("0000004", accesso_pubblico: null);
        Exec("INSERT INTO users_accessi_pubblici VALUES ('0000001', 'R1'), ('0000003', 'R1'), ('0000002', 'R2')");

        // With users_accessi_pubblici, the network is the users that share a value with 0000001,
        // so R1 gives 0000001 and 0000003. Each value is the user's own accesso_pubblico, with
        // NULL sent as an empty string.
        var network = await Rrs.get_list_doctors(Box("rete", "S", "userid", "0000001"));
        Exec("DROP TABLE users_accessi_pubblici");
        // Without the table, users are grouped by users.accesso_pubblico itself: 0000001 gets both
        // A users, and 0000003, whose value is NULL, gets the two NULL users.
        var practice = await Rrs.get_list_doctors(Box("rete", "S", "userid", "0000001"));
        var no_practice = await Rrs.get_list_doctors(Box("rete", "S", "userid", "0000003"));

        Assert.Equal(new Dictionary<string, string> { ["0000001"] = "A", ["0000003"] = "" }, network.Parameters);
        Assert.Equal(new Dictionary<string, string> { ["0000001"] = "A", ["0000002"] = "A" }, practice.Parameters);
        Assert.Equal(new Dictionary<string, string> { ["0000003"] = "", ["0000004"] = "" }, no_practice.Parameters);
    }

    [Fact]
    public async Task get_id_sincro_gives_the_sync_id_or_an_error_for_an_unknown_user()
    {
        Exec("INSERT INTO users (userid, id_sincro) VALUES ('0000001', 'ID1')");

        Assert.Equal("ID1", (await Rrs.get_id_sincro(Box("userid", "0000001"))).Parameters["id_sincro"]);
        // An unknown userid gives no id_sincro but an Error parameter that names it.
        Assert.Contains("0000009", (await Rrs.get_id_sincro(Box("userid", "0000009"))).Parameters["Error"]);
    }

    [Fact]
    public async Task write_id_sincro_writes_a_new_or_the_given_id_unless_sync_is_off()
    {
        Exec("INSERT INTO users (userid) VALUES ('0000001'), ('0000002'); INSERT INTO users (userid, id_sincro) VALUES ('0000003', 'NoSync')");
        string given = "AAECAwQFBgcICQoLDA0ODw";

        var written = await Rrs.write_id_sincro(Box("userid", "0000001"));
        // set_id_sincro S writes the given id and time_sincro as sent, instead of making a new id.
        await Rrs.write_id_sincro(Box("userid", "0000002", "set_id_sincro", "S", "id_sincro", given, "time_sincro", "2026-01-01 08:00:00"));
        // A stored id_sincro of NoSync is expected to stay as it is.
        await Rrs.write_id_sincro(Box("userid", "0000003"));

        // The id made for 0000001 is 22 characters long and is both returned and stored.
        Assert.Equal(22, written.Parameters["id_sincro"].Length);
        Assert.Equal(new[] { written.Parameters["id_sincro"], given, "NoSync" }, Column("SELECT id_sincro FROM users ORDER BY userid"));
        // The stored time is parsed and reformatted, so the check does not depend on how
        // PostgreSQL prints the timestamp.
        Assert.Equal(new[] { "2026-01-01 08:00:00" }, Column("SELECT time_sincro FROM users WHERE userid = '0000002'").Select(t => DateTime.Parse(t).ToString("yyyy-MM-dd HH:mm:ss")));
    }
}
