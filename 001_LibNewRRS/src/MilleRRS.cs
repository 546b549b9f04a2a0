/*
 * Reconciles the tokens a client sends against the server's gettoni table, and lists the keys of
 * records that changed for a given table, each inside one transaction on the shared PostgreSQL
 * connection. Tokens arrive as a raw binary COPY payload, are loaded into the session temporary
 * table gettoni_memory, cut down to those the server holds with origine 'R', then pruned either
 * per info_id (tipo "2") or down to the newest one. The reply Box carries Codes plus a quoted,
 * comma-joined removed_tokens list. Commits happen only after every step succeeds; on any
 * exception the failing command text is logged and the error rethrown, and the using-declared
 * transaction is disposed uncommitted, which rolls it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using Npgsql;
using NpgsqlTypes;
using System.Threading.Tasks;
using System.Linq;
using System.Data.Common;
using System.Net.Http.Json;
using System.Security.Cryptography;

using Newtonsoft.Json;

using System.Globalization;
using System.Diagnostics.Tracing;
using Microsoft.Extensions.Logging;

namespace LibNewRRS;

public partial class MilleRRS : RRS
{
    /// <summary>
    /// Reads "tipo" and the COPY bytes in Data["gettoni"] from b. With tipo "2" it deletes
    /// superseded received tokens per info_id and returns, in Codes, each info_id's latest token
    /// time. Otherwise it returns the newest token as time_rilascio/gettone_id and deletes the
    /// older ones. Either path may add removed_tokens, the ids the client should drop.
    /// </summary>
    public async override Task<NewRRS.Box> check_received_tokens(NewRRS.Box b)
    {
        NewRRS.Box                  return_value    = new ();
        NpgsqlCommand?  command         = null;
        DateTime                    start           = DateTime.Now;
        List<string>                remove_tokens    = new ();

        // All statements below are bound to this transaction through GetNpgsqlCommand, so the
        // deletes in gettoni and the temporary-table work commit or roll back together.
        using var transaction = connection.BeginTransaction();
        try
        {
            MillewinDB db = MillewinDB.GetIstance();

            // A temporary table lives as long as the session, so IF NOT EXISTS plus TRUNCATE lets
            // a reused connection start each call with an empty table. gettone_id is the primary
            // key, so a payload with a duplicate id fails the COPY and aborts the whole call.
            string sql = "CREATE TEMPORARY TABLE IF NOT EXISTS gettoni_memory ( gettone_id varchar(22) NOT NULL, time_rilascio timestamp NULL DEFAULT now_ts(), PRIMARY KEY(gettone_id)); TRUNCATE TABLE gettoni_memory;";
            using (command = GetNpgsqlCommand(sql, transaction))
            {
                await command.ExecuteNonQueryAsync();

                string token_type = b.Parameters["tipo"];
                // ResetCommand is called before every new statement on this one shared command
                // object.
                ResetCommand(command);
                // The copy runs on the connection, not through command; setting CommandText only
                // makes the catch block log the COPY text if the copy fails.
                string copy_command = $"COPY gettoni_memory( gettone_id, time_rilascio  ) from  STDin BINARY";
                command.CommandText = copy_command;

                await using (var outStream = await connection.BeginRawBinaryCopyAsync(copy_command))
                {
                    // The bytes must form a complete PostgreSQL binary COPY stream whose rows hold
                    // exactly the two listed columns, a varchar(22) id and a timestamp, in that
                    // order.
                    await outStream.WriteAsync(b.Data["gettoni"].ToByteArray());
                }

                // Eliminiamo i gettoni non di ricezione
                ResetCommand(command);
                // After this, every row left in gettoni_memory names a token present in gettoni
                // with origine 'R'. Later steps rely on that, since any id then missing from
                // gettoni must have been deleted by this call.
                command.CommandText =  "DELETE FROM gettoni_memory g WHERE   NOT EXISTS (SELECT gettone_id FROM gettoni a WHERE a.gettone_id = g.gettone_id and a.origine = 'R');";
                await command.ExecuteNonQueryAsync();

                // Token type "2" path: for each info_id, keep only the most recently released
                // received token.
                if (token_type == "2")
                {
                    ResetCommand(command);

                    // DISTINCT ON with ORDER BY info_id, time_rilascio desc keeps the first,
                    // newest token per info_id. Example: patient X has A at 10:00 and B at 11:00,
                    // both sent, so B is kept and A is deleted. Sent tokens that are not tipo '2',
                    // or whose info_id has no pazienti row, are not in the kept list and are
                    // deleted too. With the interval setting, only tokens whose client-sent time
                    // is at least that old are deleted; without it, age is ignored.
                    if ( !String.IsNullOrEmpty(NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE) ) 
                        command.CommandText = $@"delete from gettoni where origine = 'R' and gettone_id in (select gettone_id from gettoni_memory  where  time_rilascio <= NOW() - INTERVAL '{NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE}' AND
                                                            gettone_id not in( select distinct on (g.info_id) g.gettone_id  from gettoni g 
                                                                                      inner join gettoni_memory gm on gm.gettone_id = g.gettone_id join pazienti p on p.codice = g.info_id
                                                                                      where g.tipo = '2' and  g.origine = 'R'          
                                                                                      order by g.info_id, g.time_rilascio desc))";
                    else 
                        command.CommandText = $@"DELETE FROM gettoni WHERE origine = 'R' AND gettone_id IN (SELECT gettone_id FROM gettoni_memory  WHERE gettone_id NOT IN( 
                                                    SELECT DISTINCT ON (g.info_id) g.gettone_id  FROM gettoni g
                                                    INNER JOIN gettoni_memory gm ON gm.gettone_id = g.gettone_id 
                                                    JOIN pazienti p ON p.codice = g.info_id WHERE g.tipo = '2' and  g.origine = 'R'   ORDER BY g.info_id, g.time_rilascio desc))";


                    // ExecuteNonQueryAsync returns the number of gettoni rows deleted, which is
                    // logged along with the SQL.
                    var do_return = await command.ExecuteNonQueryAsync();
                    LogDebug($"check_received_tokens: rows deleted:{do_return} Sql: {command.CommandText}");

                    ResetCommand(command);
                    // Because unknown ids were already dropped from gettoni_memory, the ids now
                    // absent from gettoni are exactly those the delete above removed.
                    command.CommandText = "SELECT gm.gettone_id FROM gettoni_memory gm LEFT JOIN gettoni g on gm.gettone_id = g.gettone_id WHERE g.gettone_id IS NULL";
                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        remove_tokens.Add(reader.GetString(0));
                    }
                    await reader.CloseAsync();

                    if (remove_tokens.Count > 0)
                    {
                        // Each id is wrapped in single quotes and the list joined by commas.
                        // Example: ids A and C become 'A','C'. The key is absent when nothing was
                        // removed.
                        return_value.Parameters["removed_tokens"] = string.Join(",", remove_tokens.Select(token => $"'{token}'"));
                    }
                }

                // Where the server's release time is earlier than the one the client sent, the
                // client's value is replaced. Example: client 12:00, server 11:30 gives 11:30;
                // client 11:00, server 11:30 stays 11:00. Each row therefore ends with the earlier
                // of the two times, and this holds for both token types.
                ResetCommand(command);
                command.CommandText = $@"UPDATE gettoni_memory as m SET  time_rilascio = c.time_rilascio FROM(
                                                  SELECT gettone_id, time_rilascio, origine FROM gettoni WHERE origine = 'R' 
                                                  ) AS c WHERE c.gettone_id = m.gettone_id AND m.time_rilascio > c.time_rilascio; ";
                await command.ExecuteNonQueryAsync();


                // The dump of gettoni_memory is a separate query, so it runs only when Debug
                // logging is enabled.
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    ResetCommand(command);
                    command.CommandText = "Select gettone_id, time_rilascio FROM gettoni_memory;";

                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        LogDebug($"check_received_tokens: gettoni_memory: gettone_id: {reader.GetString(0)} time_rilascio: {reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture)}");
                    }
                    reader.Close();
                }

                if (token_type == "2")
                {
                    ResetCommand(command);

                    // For each info_id, the subquery finds the largest gettoni.time_rilascio among
                    // the tokens still in memory. The join then returns the memory time of the
                    // token with that value, which after the update is the earlier of client and
                    // server time. If two tokens tie on the maximum, both rows come back.
                    command.CommandText = $@"SELECT g.info_id, gm.time_rilascio
                                                FROM gettoni_memory gm
                                                JOIN gettoni g ON gm.gettone_id = g.gettone_id
                                                JOIN (   SELECT g2.info_id, MAX(g2.time_rilascio) AS max_rilascio  FROM gettoni g2  JOIN gettoni_memory gm2 ON gm2.gettone_id = g2.gettone_id GROUP BY g2.info_id) 
                                                latest ON latest.info_id = g.info_id AND latest.max_rilascio = g.time_rilascio;";


                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // Codes is keyed by info_id, so a second row for the same info_id
                        // overwrites the first. Times use a fixed invariant format with
                        // milliseconds and no offset.
                        return_value.Codes[reader.GetString(0)] = reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        LogDebug($"check_received_tokens tokens founded: info_id: {reader.GetString(0)} time_rilascio: {reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}");
                    }
                    await reader.CloseAsync();
                }
                else // sync_tokens
                {
                    ResetCommand(command);

                    // Other token types: the newest token left in memory becomes the reported sync
                    // point.
                    command.CommandText = "SELECT  gettone_id, time_rilascio  FROM gettoni_memory ORDER BY time_rilascio DESC limit 1";


                    using var reader = await command.ExecuteReaderAsync();
                    if (!await reader.ReadAsync())
                    {
                        // An empty table, because nothing was sent or nothing survived the origine
                        // 'R' filter, yields this fixed 1800-01-01 string.
                        // get_rowid_of_records_changed compares time_rilascio against exactly this
                        // text to detect a first, full sync.
                        return_value.Parameters["time_rilascio"] = "1800-01-01 00:00:00-00:00";
                        return_value.Parameters["gettone_id"]      = "Never synchro";
                    }
                    else
                    {
                        return_value.Parameters["time_rilascio"] = reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        return_value.Parameters["gettone_id"]     = reader.GetString(0);
                    }
                    await reader.CloseAsync();

                    ResetCommand(command);

                    // Within this branch token_type is never "2", so only the interval setting
                    // decides the query. OFFSET 1 skips the first row in descending order, so the
                    // newest token is never listed. With the interval, the age filter runs before
                    // the offset. Example: tokens at 09:00, 10:00 and 11:00 with no interval list
                    // 10:00 and 09:00. With an interval that only 09:00 meets, the filtered set is
                    // just 09:00, the offset skips it, and nothing is listed.
                    if (token_type != "2" && !String.IsNullOrEmpty(NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE))
                        command.CommandText = $@"SELECT gettone_id FROM gettoni_memory WHERE time_rilascio <= NOW() - INTERVAL '{NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE}' ORDER BY time_rilascio DESC OFFSET 1 ROW;";
                    else
                        command.CommandText = "SELECT  gettone_id FROM gettoni_memory ORDER BY time_rilascio DESC offset 1 row";
                    LogDebug($"check_received_tokens: Select: {command.CommandText} ");

                    using var reader1 = await command.ExecuteReaderAsync();

                    while (await reader1.ReadAsync())
                    {
                        LogDebug($"check_received_tokens: To be removed: {reader1.GetString(0)} ");

                        remove_tokens.Add(reader1.GetString(0));
                    }
                    await reader1.CloseAsync();

                    if (remove_tokens.Count > 0)
                    {
                        // removed_tokens uses the same quoted, comma-joined format as the tipo "2"
                        // path.
                        return_value.Parameters["removed_tokens"] = string.Join(",", remove_tokens.Select(token => $"'{token}'"));

                        ResetCommand(command);
                        // The delete takes the same tokens as the report above, so each token
                        // deleted is one the client is told to drop.
                        if (!String.IsNullOrEmpty(NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE))
                        {
                            // The interval is bound as a parameter and cast to interval, and it
                            // selects the same rows as the report query above.
                            command.CommandText = "delete from gettoni where origine = 'R' and gettone_id in (SELECT gettone_id FROM gettoni_memory WHERE time_rilascio <= NOW() - @interval::interval ORDER BY time_rilascio DESC OFFSET 1 ROW)";
                            command.Parameters.AddWithValue("interval", NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE);
                        }
                        else
                            command.CommandText = "delete from gettoni where origine = 'R' and gettone_id in (SELECT  gettone_id  FROM gettoni_memory ORDER BY time_rilascio DESC offset 1 row)";
                        // Runs only when the select returned ids, so an empty list leaves gettoni
                        // untouched.
                        await command.ExecuteNonQueryAsync();
                    }
                }

                ResetCommand(command);

                // Emptying the table before commit means a later call on the same session starts
                // without leftover rows, even though TRUNCATE also runs at the start.
                command.CommandText = "truncate table gettoni_memory";
                await command.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();

            if (return_value.Parameters.ContainsKey("removed_tokens"))
                LogDebug($"check_received_tokens tokens to be deleted: {return_value.Parameters["removed_tokens"]}");
            else
                LogDebug($"check_received_tokens NO tokens to be deleted.");
                     
            // The log line records the token type, the name looked up for it in
            // MillewinDB.token.TokeName, the elapsed time and the sizes of the request and reply.
            LogInformation($"check_received_tokens token_type: '{b.Parameters["tipo"].ToString()}' '{MillewinDB.token.TokeName[b.Parameters["tipo"]]}' execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");

            return return_value;
        }
        catch (Exception e)
        {
            // Logs the message, the last command text set (which may be the COPY text) and the
            // stack trace before rethrowing. The transaction is never committed on this path.
            LogMultiLineError("check_received_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());
            throw e;
        }
    }

    /// <summary>
    /// Returns, in Codes, the keys of rows the client should hold for the table in
    /// b.Parameters["table"], filtered by the user in pa_medi and the time in time_rilascio. For
    /// pazienti with a real time, it is an incremental list of patient codes gathered from several
    /// tables. Otherwise it is one query chosen by table name.
    /// </summary>
    public async override Task<NewRRS.Box> get_rowid_of_records_changed(NewRRS.Box b)
    {
        NewRRS.Box                  return_value = new ();

        string                      wsql  = "";
        DateTime                    start = DateTime.Now;
        NpgsqlCommand?  command = null;


        using var transaction = connection.BeginTransaction();
        try
        {
            using (command = GetNpgsqlCommand("", transaction))
            {
                string table           = b.Parameters["table"];
                string time_rilascio   = b.Parameters["time_rilascio"];
                string pa_medi         = b.Parameters["pa_medi"];

                // NpgsqlDbType.Unknown sends the strings as untyped text, so PostgreSQL infers
                // their type from context. time_rilascio can then compare against timestamp
                // columns such as time_last without a cast in C#. Both parameters are added once
                // and reused by every query below.
                command.Parameters.Add(new NpgsqlParameter("pa_medi", NpgsqlDbType.Unknown) { Value = pa_medi });
                command.Parameters.Add(new NpgsqlParameter("time_rilascio", NpgsqlDbType.Unknown) { Value = time_rilascio });

                string wsql_rt         = "";

                // The 1800-01-01 text matches what check_received_tokens returns when there was no
                // prior sync. Any other value selects the incremental patient path.
                if (table == "pazienti" && time_rilascio != "1800-01-01 00:00:00-00:00")   // Sync del primo livello Pazienti
                {
                    // With the MILLE database type, each synchronised table is scanned for
                    // patients of pa_medi changed after time_rilascio, and the codes are merged.
                    if ( db_type == DB_TYPE.MILLE )
                    {
                        // Decodifica tabelle per la ricerca 
                        string[] sincro_tables           = MillewinDB.GetIstance().get_List_Sincro_Tables();
                        foreach (string sinctable in sincro_tables )
                        {
                            // famiglie is never queried. nos_002 is queried on its own rows, and
                            // app_queue only when SyncPrescriptionsEnabled equals "yes" in any
                            // letter case. Every other table is joined to nos_002 on codice.
                            if (sinctable != "famiglie")
                            {
                                command.CommandText        = "";
                                if (sinctable != "nos_002" )
                                {
                                    if (sinctable == "app_queue" && b.Parameters["SyncPrescriptionsEnabled"].ToLower() == "yes" )
                                    {
                                        // app_queue holds the patient as patient_id. When it
                                        // contains only hex digits it is decoded to latin1 text
                                        // and matched against nos_002.codice; any other value
                                        // becomes '' and so matches no patient. Only rows updated
                                        // within the last 30 days, Europe/Rome time, and changed
                                        // after time_rilascio count. The status condition from
                                        // NEWRRS_APPQUEUE_STATUS is inserted as raw SQL.
                                        command.CommandText  = $"SELECT DISTINCT    CASE WHEN translate(a.patient_id , '0123456789abcdefABCDEF', '') = '' THEN  convert_from( decode(a.patient_id , 'hex'), 'latin1') ELSE '' END FROM {sinctable} a " +
                                                                    $@" JOIN nos_002 n ON  CASE WHEN translate(a.patient_id , '0123456789abcdefABCDEF', '') = '' THEN  convert_from( decode(a.patient_id , 'hex'), 'latin1') ELSE '' end = n.codice 
                                                                     WHERE n.pa_medi = @pa_medi AND  {NewRRS.Settings.global.NEWRRS_APPQUEUE_STATUS} AND ( a.date_upd >= now()::timestamptz AT TIME ZONE 'Europe/Rome' -  INTERVAL '30 DAYS' )
                                                                     AND a.time_last > @time_rilascio"; 
                                    }
                                    else if (sinctable != "app_queue") 
                                        command.CommandText    = $"select DISTINCT  t.codice FROM {sinctable} t, nos_002 n  WHERE  n.codice = t.codice AND n.pa_medi = @pa_medi AND t.time_last > @time_rilascio";
                                }
                                else
                                {
                                    command.CommandText         = $@"SELECT distinct a.codice  FROM nos_002 a WHERE a.pa_medi =  @pa_medi AND a.time_last > @time_rilascio;";
                                }

                                // CommandText stays empty for app_queue when prescriptions sync is
                                // off, and the query is then skipped.
                                if (command.CommandText != "")
                                {
                                    using var reader            = await command.ExecuteReaderAsync();
                                    while (await reader.ReadAsync())
                                    {
                                        // The same patient found in several tables is kept once;
                                        // the value is always an empty string.
                                        if ( !return_value.Codes.ContainsKey(reader.GetString(0) ))
                                            return_value.Codes[reader.GetString(0) ] = "";
                                    }
                                    await reader.CloseAsync();
                                }
                            }
                        }
                    }
                    else // SQL
                    {
                        // For other database types, changed patients are those with a received
                        // gettoni token released after time_rilascio.
                        command.CommandText         = $@"SELECT DISTINCT n.codice
                                                            FROM nos_002 n
                                                            JOIN gettoni a ON a.info_id = n.codice
                                                            WHERE n.pa_medi = @pa_medi
                                                                  AND a.time_rilascio > @time_rilascio
                                                                  AND a.origine = 'R';";

                        using var reader = await command.ExecuteReaderAsync();
                        while (await reader.ReadAsync())
                        {
                                                             return_value.Codes[reader.GetString(0)] = "";
                        }
                        await reader.CloseAsync();
                    }
                }
                else
                {
                    // On a first sync nothing is filtered by time. Otherwise this suffix is
                    // appended at the end of the chosen query unless a branch below clears it. It
                    // therefore also applies to agendae, agenda, crossage, ut_story, phone,
                    // user_opzioni and active_patients, all of which use alias a.
                    if (time_rilascio != "1800-01-01 00:00:00-00:00")
                    {
                        wsql_rt                     = " and a.time_last >= @time_rilascio";
                    }

                    if (table == "pazienti")
                    {
                        // The time filter must come before ORDER BY, so it is embedded here and
                        // cleared to keep it from being appended again after ORDER BY.
                        wsql                        = $"select a.codice FROM pazienti a, nos_002 n  WHERE  a.codice = n.codice AND n.pa_medi = @pa_medi {wsql_rt} order by a.cognome, a.nome, a.nascita, a.codice";
                        wsql_rt                     = "";
                    }
                    else if (table == "agendae")
                    {
                        wsql                        = "SELECT a.rowid FROM agendae a, crossage c WHERE a.rowid = c.agenda_id AND c.userid = @pa_medi";
                    }
                    else if (table == "agenda")
                    {
                        wsql                        = "SELECT a.rowid FROM agenda a, crossage c WHERE a.agenda_id = c.agenda_id AND c.userid = @pa_medi";
                    }
                    else if (table == "crossage")
                    {
                        wsql                        = "SELECT a.rowid FROM crossage a WHERE a.userid = @pa_medi";
                    }
                    else if (table == "ut_story")
                    {
                        // where 1 = 1 gives the appended time filter an existing WHERE clause to
                        // join with AND.
                        wsql                        = "SELECT userid FROM ut_story a where 1 = 1 AND LENGTH(userid) = 7";
                    }
                    else if (table == "phone")
                    {
                        wsql                        = "SELECT a.rowid FROM phone a WHERE a.utente = @pa_medi";
                    }
                    else if (table == "user_opzioni")
                    {
                        // Two columns are returned, so each key below becomes userid followed by
                        // opzione.
                        wsql                        = "SELECT a.userid, a.opzione FROM user_opzioni a WHERE a.userid = @pa_medi AND NOT a.opzione like 'PRF_%' AND NOT a.opzione like 'PROT%'";
                    }
                    else if (table == "active_patients")
                    {
                        wsql                        = "SELECT a.codice from pazienti a, nos_002 n where a.codice = n.codice and n.pa_drevoca is null and n.pa_medi = @pa_medi";
                    }
                    else if (table == "delstory")
                    {
                        // The time filter is already inside each branch, using > rather than >=,
                        // so the suffix is cleared. UNION removes duplicate ds_id values. Pazienti
                        // rows split on whether accorpato_su is blank once trimmed.
                        wsql                        = $@"select ds_id from delstory where tabella = 'agenda'   and riga_id  = @pa_medi and  data_upd > @time_rilascio UNION
                                            select ds_id from delstory where tabella = 'phone'    and userid   = @pa_medi and  data_upd > @time_rilascio UNION
                                            select ds_id from delstory where tabella = 'pazienti' and data_upd > @time_rilascio and userid = @pa_medi and trim(accorpato_su) = '' UNION
                                            select ds_id from delstory where tabella = 'accorpa_pazienti' and data_upd > @time_rilascio and userid = @pa_medi and trim(accorpato_su) != '';";

                        wsql_rt                     = "";
                    }
                    else if (table == "gettoni")
                    {
                        // Returns the user's own tokens and those of the user's patients, with
                        // their origine, giving composite keys below. No time filter applies.
                        wsql                        = $@"select gettone_id, origine from gettoni where info_id = @pa_medi  UNION
                                            select gettone_id, origine  from gettoni g, nos_002 n where g.info_id = n.codice and n.pa_medi = @pa_medi;";

                        wsql_rt                     = "";
                    }
                    else
                    {
                        // For any other table, its key columns come from MillewinDB. The table
                        // name is quoted as an identifier, but the key column names are joined as
                        // given.
                        string[] fk                 = MillewinDB.GetIstance().get_Table_Keys(table);
                        string quoted_table         = new NpgsqlCommandBuilder().QuoteIdentifier(table);
                        // Tables with a codice key are limited to the user's patients and return
                        // codice and rowid. Otherwise every row's key columns are returned with no
                        // filter.
                        if (fk.Contains("codice") )
                        {
                            wsql                    = $"select c.codice, rowid from {quoted_table} c, nos_002 n  where c.codice = n.codice and n.pa_medi = @pa_medi;";
                            wsql_rt                 = "";
                        }
                        else
                        {
                            wsql                    = $"select {String.Join(",", fk)} from {quoted_table};";
                            wsql_rt                 = "";
                        }
                    }
 
                    command.CommandText             = wsql + wsql_rt;
                    using var reader                = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        // With two columns the key is both values concatenated, with single quotes
                        // in the second doubled, and the value is the first column. Example:
                        // userid U1 and opzione X'Y give key U1X''Y and value U1. With any other
                        // column count only the first column is used as the key and the value is
                        // empty.
                        if (reader.FieldCount == 2)
                        {
                            return_value.Codes[reader.GetString(0) + reader.GetString(1).Replace("'", "''" ) ] = reader.GetString(0);
                        }
                        else
                        {
                            return_value.Codes[reader.GetString(0)] = "";
                        }
                    }
                    await reader.CloseAsync();
                }
            }

            // Commit ends the transaction even though this method only reads.
            await transaction.CommitAsync();

            LogInformation($"get_rowid_of_records_changed table: {b.Parameters["table"]} execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");

            return return_value;
        }
        catch (Exception e)
        {
            // The logged command text is the last query attempted, which may be one of the
            // synchronised-table queries.
            LogMultiLineError("get_rowid_of_records_changed", e.Message, command?.CommandText, e.StackTrace.ToString());

            throw e;
        }
    }

    /// <summary>
    /// Follows the same token flow as check_received_tokens on the same temporary table, with these
    /// differences. Statements reuse the command by changing only CommandText, with no
    /// ResetCommand. With tipo "2", unknown ids are dropped only if sent within six months, and the
    /// per-info_id prune ignores the interval setting. Codes for tipo "2" come from every remaining
    /// token rather than only the latest per info_id. There is no debug dump.
    /// </summary>
    public async Task<NewRRS.Box> old_check_received_tokens(NewRRS.Box b)
    {
        NewRRS.Box                  return_value    = new ();
        NpgsqlCommand?  command         = null;
        DateTime                    start           = DateTime.Now;
        List<string>                remove_tokens   = new ();

        using var transaction = connection.BeginTransaction();
        try
        {
            MillewinDB db = MillewinDB.GetIstance();


            string sql = "CREATE TEMPORARY TABLE IF NOT EXISTS gettoni_memory ( gettone_id varchar(22) NOT NULL, time_rilascio timestamp NULL DEFAULT now_ts(), PRIMARY KEY(gettone_id)); TRUNCATE TABLE gettoni_memory;";
            using (command = GetNpgsqlCommand(sql, transaction))
            {
                await command.ExecuteNonQueryAsync();

                string token_type = b.Parameters["tipo"];
                // CommandText is not set to the COPY text, so a failed copy is logged with the
                // CREATE/TRUNCATE statement.
                string copy_command = $"COPY gettoni_memory( gettone_id, time_rilascio  ) from  STDin BINARY";
                await using (var outStream = await connection.BeginRawBinaryCopyAsync(copy_command))
                {
                    await outStream.WriteAsync(b.Data["gettoni"].ToByteArray());
                }

                // Eliminiamo i gettoni non di ricezione
                if (token_type == "2")
                    command.CommandText = "DELETE FROM gettoni_memory g WHERE g.time_rilascio >= NOW() -INTERVAL '6 months' AND NOT EXISTS (SELECT gettone_id FROM gettoni a WHERE a.gettone_id = g.gettone_id and a.origine = 'R');";
                else
                    command.CommandText = "DELETE FROM gettoni_memory g WHERE   NOT EXISTS (SELECT gettone_id FROM gettoni a WHERE a.gettone_id = g.gettone_id and a.origine = 'R');";
                // For tipo "2", unknown ids older than six months stay in gettoni_memory. The LEFT
                // JOIN below then also reports them in removed_tokens, next to the ids deleted
                // here. With any other tipo, all unknown ids are dropped.
                await command.ExecuteNonQueryAsync();

                if (token_type == "2")
                {
                    // The same DISTINCT ON prune keeps the newest received token per info_id, with
                    // no age condition.
                    command.CommandText = $@"delete from gettoni where origine = 'R' and gettone_id in (select gettone_id from gettoni_memory  where gettone_id not in( 
                                                 select distinct on (g.info_id) g.gettone_id  from gettoni g inner join gettoni_memory gm on gm.gettone_id = g.gettone_id join pazienti p on p.codice = g.info_id where g.tipo = '2' and  g.origine = 'R'   order by g.info_id, g.time_rilascio desc))";
                    await command.ExecuteNonQueryAsync();

                    command.CommandText = "SELECT gm.gettone_id FROM gettoni_memory gm LEFT JOIN gettoni g on gm.gettone_id = g.gettone_id WHERE g.gettone_id IS NULL";

                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        remove_tokens.Add(reader.GetString(0));
                    }
                    await reader.CloseAsync();

                    if (remove_tokens.Count > 0)
                    {
                        return_value.Parameters["removed_tokens"] = string.Join(",", remove_tokens.Select(token => $"'{token}'"));
                    }
                }

                // origine = 'R' is tested in the outer WHERE, which limits the update to the same
                // rows as a filtered subquery would.
                command.CommandText =  "UPDATE gettoni_memory as m SET "+
                                                  " time_rilascio = c.time_rilascio "+
                                                  "FROM(SELECT gettone_id, time_rilascio, origine FROM gettoni ) AS c " +
                                                  "WHERE c.gettone_id = m.gettone_id and c.origine = 'R' and m.time_rilascio > c.time_rilascio; ";
                await command.ExecuteNonQueryAsync();


                if (token_type == "2")
                {
                    // Every remaining token is returned, and several tokens for one info_id write
                    // the same Codes key. The last row read wins, and with no ORDER BY which row
                    // that is is not fixed.
                    command.CommandText = "SELECT  g.info_id, gm.time_rilascio  FROM gettoni_memory gm inner join gettoni g on gm.gettone_id = g.gettone_id";

                    using var reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        return_value.Codes[reader.GetString(0)] = reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    }
                    await reader.CloseAsync();
                }
                else
                {
                    command.CommandText = "SELECT  gettone_id, time_rilascio  FROM gettoni_memory ORDER BY time_rilascio DESC limit 1";

                    using var reader = await command.ExecuteReaderAsync();
                    if (!await reader.ReadAsync())
                    {
                        return_value.Parameters["time_rilascio"] = "1800-01-01 00:00:00-00:00";
                        return_value.Parameters["gettone_id"]      = "Never synchro";
                    }
                    else
                    {
                        return_value.Parameters["time_rilascio"] = reader.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        return_value.Parameters["gettone_id"]     = reader.GetString(0);
                    }
                    await reader.CloseAsync();

                    // OFFSET 1 again keeps the newest token, and the interval, when set, restricts
                    // the list to tokens at least that old.
                    if (!String.IsNullOrEmpty(NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE) && token_type != "2")
                        command.CommandText = $@"SELECT gettone_id FROM gettoni_memory WHERE time_rilascio <= NOW() - INTERVAL '{NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE}' ORDER BY time_rilascio DESC OFFSET 1 ROW;";
                    else
                        command.CommandText = "SELECT  gettone_id FROM gettoni_memory ORDER BY time_rilascio DESC offset 1 row";

                    using var reader1 = await command.ExecuteReaderAsync();

                    while (await reader1.ReadAsync())
                    {
                        remove_tokens.Add(reader1.GetString(0));
                    }
                    await reader1.CloseAsync();

                    if (remove_tokens.Count > 0)
                    {
                        return_value.Parameters["removed_tokens"] = string.Join(",", remove_tokens.Select(token => $"'{token}'"));

                        if (!String.IsNullOrEmpty(NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE) && token_type != "2")
                        {
                            // The parameter added here stays on the command, which is used only
                            // for the truncate that follows.
                            command.CommandText = "delete from gettoni where origine = 'R' and gettone_id in (SELECT gettone_id FROM gettoni_memory WHERE time_rilascio <= NOW() - @interval::interval ORDER BY time_rilascio DESC OFFSET 1 ROW)";
                            command.Parameters.AddWithValue("interval", NewRRS.Settings.global.NEWRRS_INTERVAL_TOKENS_DELETE);
                        }
                        else
                            command.CommandText = "delete from gettoni where origine = 'R' and gettone_id in (SELECT  gettone_id  FROM gettoni_memory ORDER BY time_rilascio DESC offset 1 row)";

                        await command.ExecuteNonQueryAsync();

                    }
                }

                // Empties the temporary table before commit so the session is left without rows.
                command.CommandText = "truncate table gettoni_memory";
                await command.ExecuteNonQueryAsync();
            }
            await transaction.CommitAsync();

            // The log uses the same label as check_received_tokens, so entries from both methods
            // look alike.
            LogInformation($"check_received_tokens token_type: '{b.Parameters["tipo"].ToString()}' '{MillewinDB.token.TokeName[b.Parameters["tipo"]]}' execution time: {DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");

            return return_value;
        }
        catch (Exception e)
        {

            // Logs the last command text set and the stack trace, then rethrows; the transaction
            // is not committed.
            LogMultiLineError("check_received_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());

            throw e;
        }
    }
}
