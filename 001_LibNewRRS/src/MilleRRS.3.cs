/*
 * Compares patient data sent by a client with the PostgreSQL database inside one transaction,
 * merging duplicate patients before the comparison. check_patients bulk-loads the sent pazienti
 * and nos_002 rows into {table}_memory tables. It merges each group of patients duplicated within
 * those rows onto the group's lowest code. It then matches the remaining sent patients of the
 * operator to patients already stored for that operator, renaming them to the stored codes. The
 * other tables in millewinDB.List_Sincro_Tables are loaded the same way and get the same merges
 * and renames, and each table not skipped is compared with its stored counterpart, differing and
 * new rows logged, then its memory table truncated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NewRRS;
using NewRRS.Core.Extensions;
using Npgsql;
using NpgsqlTypes;

namespace LibNewRRS;

public partial class MilleRRS : RRS
{
    /// <summary>
    /// Check on the postgres database folowings control:
    /// 1) sync or to align on every row table an eventual difference
    /// 2) detect and shows duplicated patient on memory 
    /// 3) detect and shows duplicated patient on database 
    /// 4) detect and shows patients duplicated on memory and on database 
    /// verifies whether patients have been accorpati  between database (mille) and memory 
    /// </summary>
    /// <param name="parameter"> Fields userid contain username of operator</param>
    /// <returns></returns>
    public async Task<NewRRS.Box> check_patients(NewRRS.Box parameter)
    {
        // userid is the operator code; only patients linked to it through nos_002.pa_medi take
        // part in the cross-check against stored patients.
        string userid = parameter.Parameters["userid"];
        // Starts true and is cleared whenever a duplicate or a difference is found; it is set back
        // to true before each table's comparison.
        bool gocheck = true;
        // Returned to the caller; only its two duplicate counts are filled, and only when no
        // exception occurs.
        NewRRS.Box insert_result = new NewRRS.Box();
        DateTime timeini = DateTime.Now;

        // Maps a received patient code to the code of the matching patient already stored for this
        // operator; filled by the cross-check query and used to rename codes in every memory
        // table.
        Dictionary<string, string> duplicated_on_DB = new Dictionary<string, string>();
        // Working copy of the incoming codes, so swapping a received code for its stored code
        // never alters parameter.Codes itself.
        Dictionary<string, string> codes = new Dictionary<string, string>();
        // Per table name, the (codice, riga id) pairs that delstory lists for a surviving patient;
        // filled while delstory is processed and applied only to tables handled after delstory in
        // the loop.
        Dictionary<string, List<KeyValuePair<string, string>>> delete_patient_no_assigned = new Dictionary<string, List<KeyValuePair<string, string>>>();

        // Supplies the temporary-table DDL, column lists, key lists and the list of tables to
        // synchronise used throughout.
        MillewinDB millewinDB = MillewinDB.GetIstance();
        foreach (string cod in parameter.Codes.Keys)
            codes[cod] = parameter.Codes[cod];

        // Logs only how many patient codes came with the request.
        LogDebug($"check_patients n°: {parameter.Codes.Count}");
        // When the caller passes a BeginTransaction parameter no transaction is opened here and
        // commands run with a null transaction; commit and rollback below only touch a transaction
        // this method opened.
        NpgsqlTransaction transaction = null;
        if (!parameter.Parameters.ContainsKey("BeginTransaction"))
            transaction = connection.BeginTransaction();
        try
        {
            string ddl = "";

            // One command object is reused for every statement; its CommandText and Parameters are
            // replaced before each run, which is why Parameters.Clear follows every parameterised
            // use.
            NpgsqlCommand swap = GetNpgsqlCommand(ddl, transaction);
            // ---- Step 1 
            foreach (string table in (new List<string>() { "pazienti", "nos_002" }))
            {
                // Runs the DDL millewinDB returns for the table; the COPY below targets
                // {table}_memory, so this statement has to create it.
                ddl = millewinDB.get_DDL_PostgresTemporary(table);
                swap.CommandText = ddl;
                await swap.ExecuteNonQueryAsync();

                // Binary COPY expects the bytes in parameter.Data[table] to be in PostgreSQL
                // binary COPY format, with the columns in exactly the order get_DDL_Columns lists
                // them.
                ddl =
                    $"COPY {table}_memory({millewinDB.get_DDL_Columns(table)}) from  STDin BINARY";
                swap.CommandText = ddl;

                // The raw copy stream is started from the COPY text itself; disposing it at the
                // end of the using block completes the COPY, which has to finish before the
                // connection can run ANALYZE.
                await using (NpgsqlRawCopyStream stream =
                             await connection.BeginRawBinaryCopyAsync(ddl))
                {
                    await stream.WriteAsync(parameter.Data[table].ToByteArray());
                }

                // Refreshes planner statistics on the freshly loaded table so the self-joins below
                // get realistic row estimates.
                ddl = "ANALYZE " + table + "_memory;";
                swap.CommandText = ddl;
                await swap.ExecuteNonQueryAsync();
            }

            // The order of this list is the processing order below, which decides which tables see
            // the deletions queued from delstory.
            string[] tables = millewinDB.List_Sincro_Tables;
            // Key is the higher code of a duplicate pair found in the received data, value the
            // lowest code of its group, which survives the merge.
            Dictionary<string, string> duplicated = new Dictionary<string, string>();
            string query;

            // ---- Step 1 - Controlli
            query = "SELECT count(*)  from pazienti_memory p";

            swap.CommandText = query;

            // The count is only logged and does not affect the result.
            using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
            {
                await reader.ReadAsync();
                LogDebug($"Received n° : {reader.GetInt32(0)} ");
                await reader.CloseAsync();
            }


            // Sentinel values replace NULLs so GetString and GetDateTime can read every column; a
            // patient without a nos_002_memory row is not listed because of the inner join.
            query =
                "SELECT p.codice, coalesce(p.codice_fiscale,''), coalesce(p.cognome,''), coalesce(p.nome,''), coalesce(p.nascita,'1800-01-01'), coalesce(n.pa_drevoca,'1800-01-01')  "
                + " from pazienti_memory p, nos_002_memory n "
                + " where n.codice = p.codice  order by 1";


            swap.CommandText = query;


            using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                    LogDebug(
                        $"Received: {reader.GetString(0)}  -   {reader.GetString(1)} {reader.GetString(2)}  -   {reader.GetString(3)} -  data nascita {reader.GetDateTime(4)} data revoca - {reader.GetDateTime(5)}"
                    );
                await reader.CloseAsync();
            }

            // Pairs two received patients when codice_fiscale is NULL or empty on either side and
            // convention, surname, name, birth date and birthplace agree, or when conventions
            // agree and the trimmed codice_fiscale values are equal with the left one matching the
            // pattern; both also need the same pa_medi and revocation date. The NOT IN subquery
            // drops pairs whose left code is the right side of another pair: with 001, 002, 003
            // all matching, (002,003) is dropped, leaving 002 and 003 both mapped to 001.
            query =
                @"SELECT    COALESCE(l.cognome, 'NULL'),
                                                   COALESCE(l.nome, 'NULL'),
                                                   COALESCE(r.cognome, 'NULL'),
                                                   COALESCE(r.nome, 'NULL'),
                                                   l.codice,
                                                   r.codice,
                                                   COALESCE(l.codice_fiscale, 'NULL'),
                                                   COALESCE(r.codice_fiscale, 'NULL')
                                            FROM   pazienti_memory l,
                                                   pazienti_memory r,
                                                   nos_002_memory  n,
                                                   nos_002_memory  m
                                            WHERE  l.codice < r.codice
                                                   AND ( ( ( COALESCE(l.codice_fiscale, '') = '' OR COALESCE(r.codice_fiscale, '') = '' )
                                                           AND l.pa_convenzione = r.pa_convenzione
                                                           AND l.cognome = r.cognome
                                                           AND l.nome = r.nome
                                                           AND l.nascita = r.nascita
                                                           AND l.comune_di_nascita = r.comune_di_nascita )
                                                          OR ( l.pa_convenzione = r.pa_convenzione
                                                                AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                                                AND Trim(l.codice_fiscale) = Trim(r.codice_fiscale) ) )
                                                   AND l.codice != r.codice
"
                + @"AND n.pa_medi = m.pa_medi"
                + @"
                                                   AND l.codice = n.codice
                                                   AND r.codice = m.codice
                                                   AND ( COALESCE (n.pa_drevoca, '1800-01-01') = COALESCE (m.pa_drevoca, '1800-01-01'))
                                                   AND l.codice NOT IN (SELECT r.codice
                                                                        FROM   pazienti_memory l,
                                                                               pazienti_memory r,
                                                                               nos_002_memory  n,
                                                                               nos_002_memory  m
                                                                        WHERE  l.codice < r.codice
                                                                               AND ( ( ( COALESCE(l.codice_fiscale, '') = '' OR COALESCE(r.codice_fiscale, '') = '' )
                                                                                       AND l.pa_convenzione =  r.pa_convenzione
                                                                                       AND l.cognome = r.cognome
                                                                                       AND l.nome = r.nome
                                                                                       AND l.nascita = r.nascita
                                                                                       AND l.comune_di_nascita = r.comune_di_nascita )
                                                                                      OR ( l.pa_convenzione =  r.pa_convenzione
                                                                                           AND Trim(l.codice_fiscale) ~ '^([A-Z]{6}[0-9LMNPQRSTUV]{2}[ABCDEHLMPRST]{1}[0-9LMNPQRSTUV]{2}[A-Z]{1}[0-9LMNPQRSTUV]{3}[A-Z]{1})$|([0-9]{11})$'
                                                                                           AND Trim(l.codice_fiscale) = Trim(r.codice_fiscale) ) )
                                                                               AND l.codice != r.codice
"
                + @"AND n.pa_medi = m.pa_medi"
                + @"
                                                                               AND l.codice = n.codice
                                                                               AND r.codice = m.codice
                                                                               AND ( COALESCE (n.pa_drevoca, '1800-01-01') = COALESCE (m.pa_drevoca, '1800-01-01')))
                                            ORDER  BY 5 ";

            swap.CommandText = query;

            using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // Any duplicate within the received data marks the check as not clean.
                    gocheck = false;
                    // Column 5 is r.codice and column 4 l.codice, so the key is the code to drop
                    // and the value the survivor.
                    duplicated[reader.GetString(5)] = reader.GetString(4);
                    LogDebug(
                        $"Duplicated patients on data received: {reader.GetString(0)} {reader.GetString(1)} | {reader.GetString(2)} {reader.GetString(3)}   {reader.GetString(4)}  -   {reader.GetString(5)} {reader.GetString(6)}  -  {reader.GetString(7)} ");
                }
                await reader.CloseAsync();
                // The merges run after the reader is closed, because the connection cannot execute
                // another command while a reader is open.
                foreach (string table in (new List<string>() { "pazienti", "nos_002" }))
                {
                    // fld holds every column name of the table as get_DDL_Columns lists it and
                    // drives the three UPDATE statements for each pair.
                    string columns = millewinDB.get_DDL_Columns(table);
                    millewinDB.get_Table_Keys(table);
                    string[] fld = columns.Split(',');
                    foreach (var t in duplicated)
                    {
                        // Clears the previous pair's values before binding dup_key, the code
                        // dropped, and dup_value, the survivor.
                        swap.Parameters.Clear();
                        AddLiteralParameter(swap, "dup_key", t.Key);
                        AddLiteralParameter(swap, "dup_value", t.Value);
                        // Si provveder prima aggiornare poi a cancellare
                        ddl =
                            $"UPDATE {table}_memory as c SET {string.Join(",", fld.Select(key => $"{key} = (CASE WHEN c.{key} is NULL THEN m.{key}  else c.{key} end )"))} FROM " +
                            $@"
                                    (SELECT {columns} FROM {table}_memory x WHERE x.codice = @dup_key ) AS  m WHERE c.codice = @dup_value;";

                        // First statement fills each NULL column of the survivor row from the
                        // dropped row, keeping the survivor's own non-NULL values.
                        swap.CommandText = ddl;
                        await swap.ExecuteNonQueryAsync();
                        ddl =
                            $"UPDATE {table}_memory as c SET {string.Join(",", fld.Select(key => $"{key} = (CASE WHEN c.{key} is NULL THEN m.{key}  else c.{key} end )"))} FROM " +
                            $@"
                                    (SELECT {columns} FROM {table}_memory x WHERE x.codice = @dup_value ) AS  m WHERE c.codice = @dup_key;";

                        // Second statement does the reverse, so the dropped row now holds the
                        // union of both rows' values; this keeps the next statement from copying a
                        // NULL over a value the survivor had.
                        swap.CommandText = ddl;
                        await swap.ExecuteNonQueryAsync();
                        // Third statement overwrites every column but codice on the survivor with
                        // the dropped row when the dropped row's data_upd is later; if either
                        // data_upd is NULL the comparison is not true and nothing is copied.
                        ddl =
                                $@"UPDATE {table}_memory as c SET {string.Join(",", fld.Where(key => key != null && key != "codice").Select(key => $"{key} = m.{key}"))} FROM 
                                    (SELECT  {string.Join(",", fld.Where(key => key != null && key != "codice").Select(key => key ?? ""))} FROM {table}_memory x WHERE x.codice = @dup_key ) AS m WHERE c.codice = @dup_value and m.data_upd > c.data_upd;";

                        swap.CommandText = ddl;
                        await swap.ExecuteNonQueryAsync();
                        //Si provvede a cancellare  il record
                        swap.CommandText = $"delete from {table}_memory where codice =  @dup_key;";
                        // Only the dropped code's row goes; the survivor keeps its code and the
                        // merged values.
                        await swap.ExecuteNonQueryAsync();
                        swap.Parameters.Clear();
                    }
                }
            }


            // Lists the patients left after merging, only when at least one merge happened.
            if (duplicated.Count > 0)
            {
                query =
                    "SELECT p.codice, coalesce(p.codice_fiscale,''), coalesce(p.cognome,''), coalesce(p.nome,'')  from pazienti_memory p order by 1";
                swap.CommandText = query;


                using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                        LogDebug(
                            $"Survivor: {reader.GetString(0)}  -   {reader.GetString(1)} {reader.GetString(2)}  -   {reader.GetString(3)} ");
                    await reader.CloseAsync();
                }
            }

            // For each received patient of this operator whose code is not yet stored for the
            // operator, looks for a stored patient of the same operator matching by the same rules
            // as the in-memory search and with the same revocation date, returning the lowest such
            // stored code through ORDER BY 1 LIMIT 1. Braces in the pattern are doubled because
            // the string is interpolated.
            swap.CommandText =
                $@"SELECT    COALESCE(u.cognome, 'NULL'),
                                                   COALESCE(l.cognome, 'NULL'),
                                                   COALESCE(u.nome, 'NULL'),
                                                   COALESCE(l.nome, 'NULL'),
                                                   u.codice,
                                                   l.codice,
                                                   COALESCE(u.nascita,'1800-01-01'),
                                                   COALESCE(l.nascita,'1800-01-01'),
                                                   COALESCE(u.comune_di_nascita, ''), 
                                                   COALESCE(l.comune_di_nascita, ''), 
                                                   COALESCE(u.pa_convenzione, 'NULL' ),  
                                                   COALESCE(l.pa_convenzione, 'NULL' ),  
                                                   COALESCE(u.codice_fiscale, 'NULL'),
                                                   COALESCE(l.codice_fiscale, 'NULL'),
                                                   COALESCE(o.pa_drevoca, '1800-01-01'), 
                                                   COALESCE(n.pa_drevoca, '1800-01-01')
                                                   "
                + $@"FROM   pazienti_memory l,
                                                 nos_002_memory n,
                                                 pazienti u, 
                                                 nos_002 o
                                          WHERE 
                                               n.pa_medi = @userid and
                                               l.codice = n.codice and 
                                               u.codice = o.codice"
                + $@" AND NOT EXISTS(SELECT 1   FROM   pazienti AS p, nos_002 m  WHERE m.pa_medi = @userid AND p.codice = m.codice AND p.codice = l.codice)" // il nostro paziente non esiste sul DB dunque  il suo record è ancora in memoria
                + $@" AND u.codice = 
                                               (SELECT p.codice
                                                               "
                + $@"FROM   pazienti AS p, nos_002 m
                                                               WHERE
                                                                      p.codice = m.codice     AND
                                                                      m.pa_medi = @userid AND"
                + $@"  l.codice != p.codice    AND
                                                                      ( 
                                                                        (     ( Coalesce(l.codice_fiscale, '') = '' OR Coalesce(p.codice_fiscale, '') = '' )
                                                                              AND l.pa_convenzione = p.pa_convenzione
                                                                              AND l.cognome = p.cognome
                                                                              AND l.nome = p.nome
                                                                              AND l.nascita = p.nascita
                                                                              AND l.comune_di_nascita = p.comune_di_nascita 
                                                                        )
                                                                        OR 
                                                                        (     l.pa_convenzione = p.pa_convenzione
                                                                              AND Trim(l.codice_fiscale) ~ '^([A-Z]{{6}}[0-9LMNPQRSTUV]{{2}}[ABCDEHLMPRST]{{1}}[0-9LMNPQRSTUV]{{2}}[A-Z]{{1}}[0-9LMNPQRSTUV]{{3}}[A-Z]{{1}})$|([0-9]{{11}})$'
                                                                              AND Trim(l.codice_fiscale) = Trim(p.codice_fiscale)
                                                                       ) 
                                                                     )
                                                                     AND ( Coalesce(n.pa_drevoca, '1800-01-01') = Coalesce(m.pa_drevoca, '1800-01-01') )
                                                               ORDER  BY 1
                                                               LIMIT  1)
                                        ORDER  BY 5";
            // The single userid parameter serves the three pa_medi conditions of the query.
            swap.Parameters.AddWithValue("userid", userid);

            using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // A received patient already stored under another code also marks the check as
                    // not clean.
                    gocheck = false;

                    // Column 5 is the received code and column 4 the stored one, so
                    // duplicated_on_DB maps received code to stored code.
                    duplicated_on_DB[reader.GetString(5)] = reader.GetString(4);
                    LogDebug(
                        $"Duplicated patients between the database: {reader.GetString(0)} {reader.GetString(1)} | {reader.GetString(2)} {reader.GetString(3)}   {reader.GetString(4)}  -   {reader.GetString(5)} {reader.GetDateTime(6)}  -  {reader.GetDateTime(7)} ");

                    // codes follows the same swap: the received code is removed and the stored
                    // code added with an empty value.
                    codes.Remove(reader.GetString(5));
                    codes[reader.GetString(4)] = "";
                }

                await reader.CloseAsync();
            }
            swap.Parameters.Clear();

            // With no duplicates of either kind, checks whether any received code already exists
            // in pazienti; gocheck stays true only when none does.
            if (gocheck)
            {
                query = "SELECT codice FROM pazienti WHERE codice = ANY(@codes)";
                swap.CommandText = query;
                // The code keys are passed as a string array, which ANY(@codes) compares element
                // by element.
                swap.Parameters.AddWithValue("codes", parameter.Codes.Keys.ToArray());
                using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
                {
                    await reader.ReadAsync();
                    gocheck = !reader.HasRows;
                    await reader.CloseAsync();
                }
                swap.Parameters.Clear();
            }
            else
            {
                // cambiano i codici  se sono  duplicati su nos_002 e pazienti (operatori che lavorano su pazienti diversi)
                foreach (string table in (new List<string>() { "pazienti", "nos_002" }))
                {
                    // Renames each matched received patient to its stored code in both patient
                    // tables, so the later comparison joins it against the stored row.
                    foreach (string k in duplicated_on_DB.Keys)
                    {
                        ddl = $"update {table}_memory set codice = @dup_new where codice = @dup_old;";
                        swap.CommandText = ddl;
                        AddLiteralParameter(swap, "dup_new", duplicated_on_DB[k]);
                        AddLiteralParameter(swap, "dup_old", k);
                        await swap.ExecuteNonQueryAsync();
                        swap.Parameters.Clear();
                    }
                }
            }


            // Each table of the synchronisation list is loaded, merged, compared, logged and
            // truncated in turn; pazienti and nos_002 were loaded earlier and here only go through
            // comparison and truncation.
            foreach (string table in tables)
            {
                // keys lists the table's key columns; keys[0] and keys[1] identify rows in the
                // queued history deletions, and keys[0] marks a missing match in the new-records
                // query.
                string[] keys = millewinDB.get_Table_Keys(table);
                string columns = millewinDB.get_DDL_Columns(table);
                columns = columns.Replace("data_upd,", "");   // rimuovo prima  data_upd , altrimenti viene dopo e l'esempio del COPY non coincide con  la posizione dei campi 
                columns = columns.Replace("time_last,", "");
                columns = columns.Replace("date_upd,", "");
                columns = columns.Replace(",data_upd", "");
                columns = columns.Replace(",time_last", "");
                columns = columns.Replace(",date_upd", "");
                // Example: "codice,nome,data_upd,time_last" loses "data_upd," and then
                // ",time_last", so fld becomes codice, nome.
                var fld = columns.Split(',');

                var fldlist = fld.ToList();
                // fldlist re-adds time_last at the end and serves the merge UPDATEs and the
                // new-record listing, while fld, without any timestamp, drives the difference
                // query; in the example fldlist is codice, nome, time_last.
                fldlist.Add("time_last");

                if (table != "nos_002" && table != "pazienti")
                {
                    // app_queue is skipped entirely, comparison and truncation included, unless
                    // SyncPrescriptionsEnabled is "yes" in any letter case.
                    if (table == "app_queue" && parameter.Parameters["SyncPrescriptionsEnabled"].ToLower() != "yes") continue;
                    ddl = millewinDB.get_DDL_PostgresTemporary(table);
                    swap.CommandText = ddl;
                    await swap.ExecuteNonQueryAsync();

                    // With no data sent for the table its memory table stays empty, so neither
                    // comparison query reports anything for it.
                    if (parameter.Data.ContainsKey(table))
                    {
                        ddl =
                             $"COPY {table}_memory({millewinDB.get_DDL_Columns(table)}) from" +
                             $" STDin BINARY";
                        swap.CommandText = ddl;
                        await using (NpgsqlRawCopyStream stream =
                                     await connection.BeginRawBinaryCopyAsync(ddl))
                        {
                            await stream.WriteAsync(parameter.Data[table].ToByteArray());
                        }

                        // famiglie rows take no part in the patient merges, the queued deletions,
                        // the code renames or the delstory processing.
                        if (table != "famiglie")
                        {
                            // Applies each in-memory merge, dropped code to survivor, to this
                            // table's rows.
                            foreach (var t in duplicated)
                            {
                                // Si provveder prima aggiornare poi a cancellare
                                if (table == "app_queue")
                                {
                                    // date_upd is added only while this pair's app_queue
                                    // statements run, since they compare on it, and removed at the
                                    // end so fldlist is unchanged for the next pair and for the
                                    // queries below.
                                    fldlist.Add("date_upd");
                                    // app_queue holds the patient as the StringToHex form of the
                                    // code, written into the SQL text. Rows of the dropped patient
                                    // move to the survivor only where the LEFT JOIN finds no
                                    // survivor row with the same key values.
                                    ddl =
                                            $@"UPDATE {table}_memory as c SET patient_id = '{t.Value.StringToHex()}'
                                                     where c.patient_id = '{t.Key.StringToHex()}' AND ( {string.Join(",", keys.Where(key => key != null).Select(key => $"c.{key}"))} )
                                                     IN ( SELECT {string.Join(",", keys.Where(key => key != null).Select(key => $"m.{key}"))} FROM {table}_memory m LEFT JOIN {table}_memory c ON {string.Join(" AND ", keys.Where(key => key != null).Select(key => $"m.{key} = c.{key}"))}
                                                     AND   c.patient_id ='{t.Value.StringToHex()}' WHERE c.patient_id is null and m.patient_id = '{t.Key.StringToHex()}');"; //aggiorno i riferimento se non presente paziente per nuovo storico riferimento spedito
                                    swap.CommandText = ddl;
                                    await swap.ExecuteNonQueryAsync();


                                    // Where both patients have a row with the same keys, the
                                    // survivor's row takes the dropped row's values when the
                                    // dropped row's date_upd is later.
                                    ddl =
                                        $@"UPDATE {table}_memory as c SET {string.Join(",", fldlist.Where(key => key != null && key != "patient_id").Select(key => $"{key} = m.{key}"))} FROM (
                                                     SELECT {string.Join(",", fldlist.Where(key => key != null && key != "patient_id").Select(key => key ?? ""))} FROM {table}_memory
                                                     WHERE patient_id =  '{t.Key.StringToHex()}' ) AS m WHERE {string.Join(" AND ", keys.Where(key => key != null).Select(key => $"m.{key} = c.{key}"))}
                                                     AND c.patient_id = '{t.Value.StringToHex()}'AND m.date_upd > c.date_upd;";  //aggiorno il contenuto  se ultima modifica più  recente 
                                    swap.CommandText = ddl;
                                    await swap.ExecuteNonQueryAsync();


                                    // Rows still under the dropped patient are those the survivor
                                    // already had, and they are removed.
                                    ddl =
                                         $"DELETE FROM {table}_memory WHERE patient_id =  '{t.Key.StringToHex()}';"; // da eliminare perchè  uguale a quello del DB
                                    swap.CommandText = ddl;
                                    await swap.ExecuteNonQueryAsync();
                                    fldlist.Remove("date_upd");
                                }
                                else
                                {
                                    swap.Parameters.Clear();
                                    AddLiteralParameter(swap, "dup_key", t.Key);
                                    AddLiteralParameter(swap, "dup_value", t.Value);
                                    // Tables without a codice column skip the moves and only run
                                    // the delete below.
                                    if (columns.Contains("codice"))
                                    {
                                        // data_upd is added for the date comparison and removed
                                        // again after the statement is built, as date_upd is for
                                        // app_queue.
                                        fldlist.Add("data_upd");

                                        // With a composite key, or for delstory, rows first move
                                        // to the survivor where it has no row with the same
                                        // non-codice key values, then overlapping rows are
                                        // refreshed from later dropped rows.
                                        if (keys.Length > 1 || table.Equals("delstory"))
                                        {
                                            ddl =
                                                $"UPDATE {table}_memory as m SET codice = @dup_value where ( {string.Join(" , ", keys.Where(key => key != null).Select(key => $"m.{key}"))} ) IN " +
                                                $@"
                                                          ( SELECT  {string.Join(" , ", keys.Where(key => key != null).Select(key => $"m2.{key}"))}  FROM {table}_memory m2
                                                            LEFT JOIN {table}_memory c ON {string.Join(" AND ", keys.Where(key => key != null && key != "codice").Select(key => $"m2.{key} = c.{key}"))} and c.codice = @dup_value 
                                                            WHERE  c.codice is NULL and m2.codice =@dup_key);"
                                            ;
                                            swap.CommandText = ddl;
                                            await swap.ExecuteNonQueryAsync();


                                            // Overlapping rows are matched on every key except
                                            // codice and take the dropped row's values when its
                                            // data_upd is later.
                                            ddl =
                                                $"UPDATE {table}_memory as c SET {string.Join(",", fldlist.Where(key => key != null && key != "codice").Select(key => $"{key} = m.{key}"))} FROM " +
                                                $@"
                                                            (SELECT  {string.Join(",", fldlist.Where(key => key != null && key != "codice").Select(key => key ?? ""))} FROM {table}_memory x WHERE 
                                                            x.codice = @dup_key ) AS m 
                                                            WHERE {string.Join(" AND ", keys.Where(key => key != null && key != "codice").Select(key => $"m.{key} = c.{key}"))} and c.codice = @dup_value and m.data_upd > c.data_upd;"  //aggiorno il contenuto delle tabelle mancanti se ultima modifica presente nel device è più  recente 

                                            ;
                                        }
                                        else
                                        {
                                            // With codice as the only key, the survivor's row is
                                            // matched by code alone and overwritten when the
                                            // dropped row's data_upd is later.
                                            ddl =
                                                $"UPDATE {table}_memory as c SET {string.Join(",", fldlist.Where(key => key != null && key != "codice").Select(key => $"{key} = m.{key}"))} FROM " +
                                                $@"
                                                             (SELECT  {string.Join(",", fldlist.Where(key => key != null && key != "codice").Select(key => key ?? ""))} FROM {table}_memory x 
                                                             WHERE x.codice = @dup_key ) AS m WHERE c.codice = @dup_value and m.data_upd > c.data_upd;";  //aggiorno il contenuto delle tabelle mancanti se ultima modifica presente nel device è più  recente 
                                        }

                                        fldlist.Remove("data_upd");
                                        swap.CommandText = ddl;
                                        await swap.ExecuteNonQueryAsync();
                                    }
                                    //Si provvede a cancellare  il record  nella tabella temporanea
                                    swap.CommandText =
                                        $"delete from {table}_memory where codice =  @dup_key;";
                                    await swap.ExecuteNonQueryAsync();
                                    swap.Parameters.Clear();
                                }
                            }

                            // ora che ho fatto tutti gli aggiornamenti delle chiavi e fusioni dei pazienti valuto se devo cancellare dalla memoria dati di pazienti non assegnati da me
                            if (delete_patient_no_assigned.ContainsKey(table))
                            {
                                // Each queued entry removes the rows whose first key equals the
                                // codice and, for tables with two or more keys, whose second key
                                // equals the riga id.
                                foreach (var del in delete_patient_no_assigned[table])
                                {
                                    swap.Parameters.Clear();
                                    ddl = $@"delete from {table}_memory t where  {keys[0]} = @del_codice";
                                    AddLiteralParameter(swap, "del_codice", del.Key);
                                    if (keys.Length >= 2)
                                    {
                                        ddl += $" and {keys[1]} = @del_rowid;";
                                        AddLiteralParameter(swap, "del_rowid", del.Value);
                                    }
                                    else
                                        ddl += ";";
                                    swap.CommandText = ddl;
                                    await swap.ExecuteNonQueryAsync();
                                    swap.Parameters.Clear();
                                }
                            }

                            // Renames received codes to their stored codes in this table as well;
                            // app_queue again works on the StringToHex form.
                            foreach (string k in duplicated_on_DB.Keys)
                            {
                                if (table == "app_queue")
                                {
                                    ddl =
                                           $@"UPDATE {table}_memory set patient_id ='{duplicated_on_DB[k].StringToHex()}' 
                                 WHERE patient_id ='{k.StringToHex()}';";
                                    swap.CommandText = ddl;
                                    await swap.ExecuteNonQueryAsync();
                                }
                                else if (columns.Contains("codice"))  // aggiorna i codici paziente solo per tabelle che contengono questo campo
                                {
                                    swap.Parameters.Clear();
                                    AddLiteralParameter(swap, "dup_new", duplicated_on_DB[k]);
                                    AddLiteralParameter(swap, "dup_old", k);
                                    ddl =
                                          $"update {table}_memory set codice = @dup_new where codice = @dup_old;";
                                    swap.CommandText = ddl;
                                    await swap.ExecuteNonQueryAsync();

                                    // Runs after the rename on the same old code.
                                    ddl =
                                          $"delete from {table}_memory where codice = @dup_old;"; // da eleminare perchè  uguale a quello del DB 
                                    swap.CommandText = ddl;
                                    await swap.ExecuteNonQueryAsync();
                                    swap.Parameters.Clear();
                                }
                            }

                            // for storno table we remove duplicated patients record
                            if (table == "delstory")
                            {
                                // delstory rows are read in full first, because the reader has to
                                // be closed before the updates below can run on the same
                                // connection.
                                List<Dictionary<string, string>> values = new List<Dictionary<string, string>>();
                                // coalesce turns a NULL accorpato_su into an empty string so
                                // GetString can read it.
                                ddl = "select tabella, codice, riga_id as rowid, coalesce(accorpato_su,'') as accorpato_su, userid  from delstory_memory;";
                                swap.CommandText = ddl;
                                using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
                                {
                                    while (await reader.ReadAsync())
                                        values.Add(new Dictionary<string, string>() { { "tabella", reader.GetString(0) }, { "codice", reader.GetString(1) }, { "rowid", reader.GetString(2) }, { "accorpato_su", reader.GetString(3) }, { "userid", reader.GetString(4) } });

                                    await reader.CloseAsync();
                                }

                                foreach (var row in values)
                                {

                                    // accorpa_pb rows count only for a dropped patient code; rows
                                    // whose pb_code equals the riga id get accorpato_su as their
                                    // new pb_code.
                                    if (row["tabella"] == "accorpa_pb")
                                    {
                                        if (!duplicated.ContainsKey(row["codice"]))
                                            continue;
                                        // The statements for every cart table that exists are
                                        // appended into one command text and executed once with
                                        // the same three parameters.
                                        swap.CommandText = "";


                                        // data_upd and time_last are set to the current time
                                        // converted to Europe/Rome local time.
                                        if (Tools.checkTableExists(connection, "cart_terap_memory"))
                                            swap.CommandText +=
                                                $@"UPDATE cart_terap_memory    SET pb_code = @accorpato_su, data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = @codice AND pb_code = @rowid;";
                                        if (Tools.checkTableExists(connection, "cart_accert_memory"))
                                            swap.CommandText +=
                                                $@"UPDATE cart_accert_memory   SET pb_code = @accorpato_su, data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = @codice AND pb_code = @rowid;";
                                        if (Tools.checkTableExists(connection, "cart_certif_memory"))
                                            swap.CommandText +=
                                                    $@"UPDATE cart_certif_memory   SET pb_code = @accorpato_su, data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = @codice AND pb_code = @rowid;";
                                        if (Tools.checkTableExists(connection, "cart_riabil_memory"))
                                            swap.CommandText +=
                                                $@"UPDATE cart_riabil_memory   SET pb_code = @accorpato_su, data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = @codice AND pb_code = @rowid;";
                                        if (Tools.checkTableExists(connection, "cart_consig_memory"))
                                            swap.CommandText +=
                                                $@"UPDATE cart_consig_memory   SET pb_code = @accorpato_su, data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = @codice AND pb_code = @rowid;";
                                        if (Tools.checkTableExists(connection, "cart_descriz_memory"))
                                            swap.CommandText +=
                                                 $@"UPDATE cart_descriz_memory  SET pb_code = @accorpato_su, data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = @codice AND pb_code = @rowid;";
                                        if (Tools.checkTableExists(connection, "cart_problemi_memory"))
                                            swap.CommandText +=
                                                 $@"UPDATE cart_problemi_memory SET pb_code = @accorpato_su, data_upd = now()::timestamptz AT TIME ZONE 'Europe/Rome', time_last = now()::timestamptz AT TIME ZONE 'Europe/Rome' WHERE codice = @codice AND pb_code = @rowid;";

                                        // With no cart table present there is nothing to run for
                                        // this row.
                                        if (string.IsNullOrWhiteSpace(swap.CommandText))
                                            continue;

                                        swap.Parameters.Clear();
                                        AddLiteralParameter(swap, "accorpato_su", row["accorpato_su"]);
                                        AddLiteralParameter(swap, "codice", row["codice"]);
                                        AddLiteralParameter(swap, "rowid", row["rowid"]);
                                        await swap.ExecuteNonQueryAsync();
                                        swap.Parameters.Clear();

                                    }
                                    else if (row["tabella"] != "accorpa_pazienti") //  il codice patient su delstory è il codice del paziente che sopravvive (nuovo codice)  ,  la costituzione dell'id è tabella+codice+rigaid se accorpamento su stesso paziente bisogna utilizzare il valore di " riga id " per identificare storico da cancellare
                                    {
                                        // History rows listed for a survivor code are queued for
                                        // deletion from their own table; only tables processed
                                        // after delstory are affected.
                                        if (duplicated.ContainsValue(row["codice"]))
                                        {
                                            if (!delete_patient_no_assigned.ContainsKey(row["tabella"]))
                                            {
                                                delete_patient_no_assigned[row["tabella"]] = new List<KeyValuePair<string, string>>();
                                            }

                                            delete_patient_no_assigned[row["tabella"]].Add(new KeyValuePair<string, string>(row["codice"], row["rowid"]));
                                        }
                                    }


                                }

                                values = null;
                            }
                        }
                    }
                }

                // Each table's comparison starts clean; a differing or new row below clears
                // gocheck.
                gocheck = true;
                // A row is reported when it has the same keys as a stored row and differs in any
                // compared column, a NULL on one side only included. The timestamp columns were
                // removed from fld, so they never count.
                query =
                    $"SELECT {string.Join(",", fld.Where(key => key != null).Select(key => $"m.{key} AS m_{key}"))} , " +
                    $"{string.Join(",", fld.Where(key => key != null).Select(key => $"c.{key} AS c_{key}"))} " +
                    $" from {table} AS c JOIN {table}_memory m ON " +
                    $"  {string.Join(" AND ", keys.Select(key => $"c.{key} = m.{key}"))} \r\n" +
                    $" WHERE  {string.Join(" OR ", fld.Where(key => key != null).Select(key => $"m.{key} IS DISTINCT FROM c.{key}"))};";

                swap.CommandText = query;
                using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
                {
                    while (reader.Read())
                    {
                        gocheck = false;
                        // Key values are read through the m_ aliases, that is from the memory row.
                        LogError($"Different records on {table} key: {string.Join(",", keys.Where(key => key != null).Select(key => $"{key}='{reader[$"m_{key}"]}'"))}");

                        foreach (var column in fld)
                        {
                            object t1 = reader[$"m_{column}"];
                            object t2 = reader[$"c_{column}"];

                            // Values are compared as text only for logging, so a NULL on one side
                            // and an empty string on the other are logged as equal here.
                            if (t1.ToString() != t2.ToString())
                            {
                                LogDebug($"differente field {table}_memory, column {column} : '{t1}'");
                                LogDebug($"differente field {table}       , column {column} : '{t2}'");

                            }
                            else
                                LogDebug($"column {column} : '{t1}'");

                        }
                    }

                    reader.Close();
                }


                // identify differences on istances 

                query =
                    $"select {string.Join(",", fldlist.Where(key => key != null).Select(key => $"m.{key}"))}  from {table}_memory m left join {table} as c on {string.Join(" AND ", keys.Where(key => key != null).Select(key => $"m.{key} = c.{key}"))}"
                    + $"  WHERE c.{keys[0]} IS NULL;";
                // A memory row with no stored row of the same keys is new; keys[0] being NULL
                // after the LEFT JOIN marks the missing match.
                swap.CommandText = query;
                using (NpgsqlDataReader reader = await swap.ExecuteReaderAsync())
                {
                    while (reader.Read())
                    {
                        gocheck = false;
                        int i = 0;
                        LogError($"New records on {table} key: {string.Join(",", keys.Where(key => key != null).Select(key => $"{key}='{reader[key]}'"))}");
                        i = 0;

                        // Columns are read by position, which follows fldlist because the SELECT
                        // lists fldlist in the same order.
                        foreach (string column in fldlist)
                        {
                            var value = reader[i++];
                            LogDebug($"{table}_memory, column {column} : '{value}'");
                        }

                    }

                    reader.Close();
                }

                // delete data from memory tables
                ddl = "truncate table " + table + "_memory";
                swap.CommandText = ddl;
                await swap.ExecuteNonQueryAsync();

                // Still true only when neither query returned a row for this table.
                if (gocheck)
                    LogDebug($"Tables: {table} identicals");

            }

            // Commits only a transaction opened here; with a caller-supplied BeginTransaction the
            // caller decides.
            if (transaction != null) await transaction.CommitAsync();
            // Counts are of distinct codes merged within the received data and of received codes
            // matched to stored patients.
            insert_result.Parameters["CountDupPatOnMem"] = duplicated.Count.ToString();
            insert_result.Parameters["CountDupPatBetweenDB"] = duplicated_on_DB.Count.ToString();
            LogInformation($"Check_patients execution time: {DateTime.Now - timeini}");
        }
        catch (Exception e)
        {
            LogMultiLineError("check_patients", e.Message, "",
                e.StackTrace.ToString() + e.Data + e.ToString());

            // Rolls back only a transaction opened here, and only while its connection is still
            // open.
            if (transaction is { Connection.State: ConnectionState.Open })
                await transaction.RollbackAsync();
            // Each incoming code is logged so the failed batch can be identified.
            foreach (string cod in parameter.Codes.Keys)
                LogError($"Error checking patient: {cod}");
            throw e;
        }

        return insert_result;
    }

    /// <summary>
    /// Binds a string as NpgsqlDbType.Unknown, so Npgsql sends it untyped and PostgreSQL infers its
    /// type from where the parameter is used, letting one helper supply codes compared with columns
    /// of different types.
    /// </summary>
    private static void AddLiteralParameter(NpgsqlCommand command, string name, string value)
    {
        command.Parameters.Add(new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value });
    }
    
}
