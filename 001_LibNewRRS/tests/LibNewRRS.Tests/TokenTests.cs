/*
 * Tests the token calls of Rrs against the gettoni table, whose rows Token writes in the order id,
 * origine, tipo, info_id, time. Tokens with origine E are the emitted ones and R the received
 * ones; a tipo 1 token names a doctor in info_id, and a tipo 2 token names a patient, who is
 * reached from the doctor through the patients that Patient creates. Received builds the id and
 * timestamp pairs a client sends back as copy data, and the check_received_tokens tests compare
 * what that call reports with what it actually deletes from the table.
 */
namespace LibNewRRS.Tests;

public class TokenTests : DbTest
{
    /// <summary>
    /// Values are spliced into the SQL as they are, so an id holding a quote must be passed with
    /// the quote doubled, as T''2 is.
    /// </summary>
    private void Token(string id, string origine, string tipo, string info_id, string time) =>
        Exec($"INSERT INTO gettoni VALUES ('{id}', '{origine}', '{tipo}', '{info_id}', '{time}')");

    /// <summary>
    /// Each token is given as id@time; splitting at '@' yields a varchar id and a timestamp, and
    /// the rows are joined with UNION ALL into one copied result.
    /// </summary>
    private Google.Protobuf.ByteString Received(params string[] tokens) =>
        Copy(string.Join(" UNION ALL ", tokens.Select(t => $"SELECT '{t.Split('@')[0]}'::varchar, '{t.Split('@')[1]}'::timestamp")));

    [Fact]
    public async Task insert_tokens_issues_each_code_once()
    {
        // Codes maps the info_id to the new token id, so D1 gets token T1 with origine E and tipo
        // 1 at the given time.
        var b = Box("origine", "E", "tipo", "1", "time_rilascio", "2026-01-01 10:00:00");
        b.Codes["D1"] = "T1";

        Assert.Equal("1", (await Rrs.insert_tokens(b)).Parameters["nRecordsInsert"]);
        // A second call with the same box inserts nothing, so an id already present is not issued
        // again and the table keeps a single row.
        Assert.Equal("0", (await Rrs.insert_tokens(b)).Parameters["nRecordsInsert"]);
        Assert.Equal(new[] { "T1 E 1 D1 2026-01-01 10:00:00" }, Column("SELECT concat_ws(' ', gettone_id, origine, tipo, info_id, time_rilascio) FROM gettoni"));
    }

    [Fact]
    public async Task get_emit_tokens_lists_the_emitted_tokens_of_the_doctor_newest_first()
    {
        Token("T1", "E", "1", "D1", "2026-01-01");
        Token("T2", "E", "1", "D1", "2026-02-01");
        Token("T3", "R", "1", "D1", "2026-03-01");
        Token("T4", "E", "1", "D2", "2026-03-01");

        var result = await Rrs.get_emit_tokens(Box("tipo", "1", "info_id", "D1"));

        // T3 is left out for being received and T4 for belonging to D2; T2 precedes T1 because its
        // time is newer.
        Assert.Equal(new[] { "T2", "T1" }, Rows(result.Data["gettoni"]).Select(r => r[0]));
    }

    [Fact]
    public async Task get_emit_tokens_of_type_2_lists_the_tokens_of_the_doctors_patients_or_of_the_given_ones()
    {
        Patient("P1", "D1");
        Patient("P2", "D1");
        Patient("P3", "D2");
        Token("A1", "E", "2", "P1", "2026-01-01");
        Token("A2", "E", "2", "P2", "2026-01-01");
        Token("A3", "E", "2", "P3", "2026-01-01");
        // A4 is received and A3 belongs to a patient of D2, so neither of them is listed.
        Token("A4", "R", "2", "P1", "2026-01-01");

        var all = await Rrs.get_emit_tokens(Box("tipo", "2", "info_id", "D1"));
        // With filtered_codes set to YES, only the patients placed in Codes are taken instead of
        // all of D1's patients.
        var filtered = Box("tipo", "2", "info_id", "D1", "filtered_codes", "YES");
        filtered.Codes["P2"] = "";

        Assert.Equal(new[] { "A1", "A2" }, Rows(all.Data["gettoni"]).Select(r => r[0]).Order());
        Assert.Equal(new[] { "A2" }, Rows((await Rrs.get_emit_tokens(filtered)).Data["gettoni"]).Select(r => r[0]));
    }

    [Fact]
    public async Task get_emit_tokens_of_type_9_gives_the_time_of_the_pending_message()
    {
        Token("M1", "E", "9", "D1", "2026-03-04 05:06:07");

        var result = await Rrs.get_emit_tokens(Box("tipo", "9", "info_id", "D1"));

        // Tipo 9 answers with the token's time in the Time_rilascio parameter and returns no data
        // table.
        Assert.Equal("2026-03-04 05:06:07", result.Parameters["Time_rilascio"]);
        Assert.Empty(result.Data);
    }

    [Fact]
    public async Task delete_tokens_by_doctor_and_type_and_by_the_patients_of_the_doctor()
    {
        Patient("P1", "D1");
        Patient("P2", "D2");
        Token("T1", "E", "1", "D1", "2026-01-01");
        Token("T2", "E", "1", "D2", "2026-01-01");
        Token("A1", "R", "2", "P1", "2026-01-01");
        Token("A2", "R", "2", "P2", "2026-01-01");

        // Tipo 1 deletes D1's own token T1; tipo 2 deletes the tokens of D1's patients, here A1 of
        // P1, while D2's T2 and A2 stay.
        Assert.Equal("1", (await Rrs.delete_tokens(Box("tipo", "1", "info_id", "D1"))).Parameters["RecordsDeleted"]);
        Assert.Equal("1", (await Rrs.delete_tokens(Box("tipo", "2", "info_id", "D1"))).Parameters["RecordsDeleted"]);
        Assert.Equal(new[] { "A2", "T2" }, Column("SELECT gettone_id FROM gettoni ORDER BY 1"));
    }

    [Fact]
    public async Task delete_tokens_with_minutes_deletes_only_the_older_tokens()
    {
        Exec("INSERT INTO gettoni VALUES ('OLD', 'E', '4', 'D1', now() - interval '2 hours'), ('NEW', 'E', '4', 'D1', now())");

        // With minuti 60, only tokens older than an hour go: OLD, two hours old, is removed and
        // NEW is kept.
        await Rrs.delete_tokens(Box("tipo", "4", "info_id", "D1", "minuti", "60"));

        Assert.Equal(new[] { "NEW" }, Column("SELECT gettone_id FROM gettoni"));
    }

    [Fact]
    public async Task delete_tokens_by_a_quoted_list_deletes_only_emitted_tokens()
    {
        Token("T1", "E", "1", "D1", "2026-01-01");
        Token("T''2", "E", "1", "D1", "2026-01-01");
        Token("T3", "R", "1", "D1", "2026-01-01");
        Token("T4", "E", "1", "D1", "2026-01-01");

        // removed_tokens is a quoted SQL list with quotes doubled inside ids. Only E tokens in it
        // are deleted, so the count is 2: T3, being R, survives along with T4, which was not
        // listed.
        var result = await Rrs.delete_tokens(Box("removed_tokens", "'T1','T''2','T3'"));

        Assert.Equal("2", result.Parameters["RecordsDeleted"]);
        Assert.Equal(new[] { "T3", "T4" }, Column("SELECT gettone_id FROM gettoni ORDER BY 1"));
    }

    [Fact]
    public async Task check_received_tokens_keeps_the_newest_sync_token_with_the_older_time()
    {
        Token("S1", "R", "1", "D1", "2026-01-01");
        Token("S2", "R", "1", "D1", "2026-02-01");
        Token("S3", "R", "1", "D1", "2026-03-01");
        var b = Box("tipo", "1");
        // S1 is sent with its stored time, S2 with a later time than the stored one, and X1 is
        // unknown; S3 is stored but never sent.
        b.Data["gettoni"] = Received("S1@2026-01-01", "S2@2026-02-10", "X1@2026-05-01");

        var result = await Rrs.check_received_tokens(b);

        // S2 is the newest sent token that is also stored, and the reported time is its stored
        // 2026-02-01, not the sent 2026-02-10. The older S1 is reported and deleted, while S3,
        // never sent, stays.
        Assert.Equal("S2", result.Parameters["gettone_id"]);
        Assert.Equal("2026-02-01 00:00:00.000", result.Parameters["time_rilascio"]);
        Assert.Equal("'S1'", result.Parameters["removed_tokens"]);
        Assert.Equal(new[] { "S2", "S3" }, Column("SELECT gettone_id FROM gettoni ORDER BY 1"));
    }

    [Fact]
    public async Task check_received_tokens_with_the_interval_deletes_only_the_tokens_it_reports()
    {
        var recent = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Sets the global delete interval to 30 days, which both the new and the old check read.
        NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE = "30 days";
        // Both implementations run on freshly seeded, identical data; for each, removed_tokens
        // must list exactly the ids that vanished from the table, quoted as 'id', in the same
        // order.
        foreach (var check in new Func<NewRRS.Box, Task<NewRRS.Box>>[] { Rrs.check_received_tokens, Rrs.old_check_received_tokens })
        {
            Exec("DELETE FROM gettoni");
            foreach (var (id, time) in new[] { ("S1", "2026-01-01"), ("S2", "2026-02-01"), ("S3", recent), ("S4", now) })
                Token(id, "R", "1", "D1", time);
            var b = Box("tipo", "1");
            b.Data["gettoni"] = Received("S1@2026-01-01", "S2@2026-02-01", $"S3@{recent}", $"S4@{now}");
            var before = Column("SELECT gettone_id FROM gettoni");

            var result = await check(b);

            var deleted = before.Except(Column("SELECT gettone_id FROM gettoni")).Select(t => $"'{t}'");
            Assert.Equal(deleted, result.Parameters["removed_tokens"].Split(','));
            // S3, issued one day ago, falls inside the 30-day interval and must survive.
            Assert.Contains("S3", Column("SELECT gettone_id FROM gettoni"));
        }
    }

    [Fact]
    public async Task check_received_tokens_with_no_valid_sync_token_gives_the_1800_sentinel()
    {
        Token("E1", "E", "1", "D1", "2026-01-01");
        var b = Box("tipo", "1");
        b.Data["gettoni"] = Received("E1@2026-01-01", "X1@2026-05-01");

        var result = await Rrs.check_received_tokens(b);

        // With no received tipo 1 token (E1 is emitted and X1 is unknown), the time falls back to
        // 1800, the id is Never synchro, and no removed_tokens key is set.
        Assert.Equal("1800-01-01 00:00:00-00:00", result.Parameters["time_rilascio"]);
        Assert.Equal("Never synchro", result.Parameters["gettone_id"]);
        Assert.False(result.Parameters.ContainsKey("removed_tokens"));
    }

    [Fact]
    public async Task check_received_tokens_of_type_2_keeps_the_newest_token_of_each_patient()
    {
        Patient("P1", "D1");
        Patient("P2", "D1");
        Token("A1", "R", "2", "P1", "2026-01-01");
        Token("A2", "R", "2", "P1", "2026-02-01");
        Token("B1", "R", "2", "P2", "2026-01-05");
        Token("Z1", "R", "2", "PX", "2026-01-05");
        var b = Box("tipo", "2");
        // B1 is sent with an earlier time than the stored one (01-03 against 01-05), and Z1 names
        // PX, which is not a patient.
        b.Data["gettoni"] = Received("A1@2026-01-01", "A2@2026-02-01", "B1@2026-01-03", "Z1@2026-01-05");

        var result = await Rrs.check_received_tokens(b);

        // A1 is removed as older than P1's A2, and Z1 because it has no patient. Codes gives each
        // patient the sent time of its kept token, so P2 gets 2026-01-03 rather than the stored
        // 2026-01-05.
        Assert.Equal(new[] { "'A1'", "'Z1'" }, result.Parameters["removed_tokens"].Split(',').Order());
        Assert.Equal("2026-02-01 00:00:00.000", result.Codes["P1"]);
        Assert.Equal("2026-01-03 00:00:00.000", result.Codes["P2"]);
        Assert.Equal(new[] { "A2", "B1" }, Column("SELECT gettone_id FROM gettoni ORDER BY 1"));
    }

    [Fact]
    public async Task old_check_received_tokens_keeps_the_newest_sync_token()
    {
        Token("S1", "R", "1", "D1", "2026-01-01");
        Token("S2", "R", "1", "D1", "2026-02-01");
        var b = Box("tipo", "1");
        b.Data["gettoni"] = Received("S1@2026-01-01", "S2@2026-02-10");

        // The older routine gives the same answer as the new one here: S2 with its stored time,
        // and S1 reported and deleted.
        var result = await Rrs.old_check_received_tokens(b);

        Assert.Equal("S2", result.Parameters["gettone_id"]);
        Assert.Equal("2026-02-01 00:00:00.000", result.Parameters["time_rilascio"]);
        Assert.Equal("'S1'", result.Parameters["removed_tokens"]);
        Assert.Equal(new[] { "S2" }, Column("SELECT gettone_id FROM gettoni"));
    }
}
