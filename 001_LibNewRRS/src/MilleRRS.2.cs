/*
 * Builds, for a set of patient codes, a per-table binary export of database rows and returns it in
 * a Box. emit_patients walks the tables named by DB.get_List_Sincro_Tables and composes a
 * table-specific SELECT around a codice_filtri CTE that lists the requested codes and their
 * optional cutoff timestamps. Each SELECT runs as COPY ... TO STDOUT BINARY on the shared
 * connection, and the raw bytes are stored under the table name in the result's Data map;
 * EscapeSqlLiteral quotes the codes and timestamps spliced into those statements. Afterwards,
 * attachment addresses may be gathered, an oversized result is diagnosed per table, and the result
 * is either replaced by an error marker or committed. The work runs inside a transaction opened
 * here unless the caller passes BeginTransaction.
 */
using System.Data;
using System.Diagnostics;
using System.Text;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using NewRRS.Core.Extensions;
using Npgsql;

namespace LibNewRRS;

public partial class MilleRRS : RRS
{
    /// <summary>
    /// Doubles each single quote so a value can sit inside a single-quoted SQL literal; for example
    /// a'b becomes a''b. A null value becomes the empty string.
    /// </summary>
    private static string EscapeSqlLiteral(string value)
    {
        return value?.Replace("'", "''") ?? "";
    }

    /// <summary>
    /// b.Codes maps each patient code to a cutoff timestamp string, where an empty value means no
    /// cutoff; b.Parameters carries switches that are read by name. The result is a new Box: Data
    /// holds one COPY BINARY payload per exported table, Codes may hold attachment addresses, and
    /// Parameters["Error"] is set to MaxSizeExceed when the result was discarded. Exceptions are
    /// rethrown after rollback.
    /// </summary>
    public override async Task<NewRRS.Box> emit_patients(NewRRS.Box b)
    {
        // True when no code carries a cutoff. It selects the simpler queries without time filters,
        // and the log lines also report it as the export mode.
        bool flag_all_data = true;
        NewRRS.Box return_value = new NewRRS.Box(); ;
        // Holds the last statement built, so the catch block can log which query was running when
        // an exception occurred.
        string sql_copy = "";
        DateTime start = DateTime.Now;
        MillewinDB DB = MillewinDB.GetIstance();
        // Stays null when the caller supplies BeginTransaction. In that case neither commit nor
        // rollback happens in this method, and the transaction state on the shared connection is
        // left to the caller.
        NpgsqlTransaction? transaction = null;
        NpgsqlCommand? command = null;
        // Only the presence of the key matters, not its value.
        if (!b.Parameters.ContainsKey("BeginTransaction"))
        {
            transaction=connection.BeginTransaction();
        }
        try
        {
            // With no codes, every CTE would have an empty VALUES list. The method therefore
            // returns an empty Box at once and disposes the transaction opened above without
            // committing anything.
            if (b.Codes.Keys.Count == 0) {
                transaction?.Dispose();
                return return_value;
            }
            // Example: Codes {A:"", B:""} gives true. Adding one non-empty value gives false, and
            // then every table uses the two-branch UNION ALL queries; codes with an empty value
            // still receive all their rows through the IS NULL branch.
            flag_all_data = !b.Codes.Any(code => !string.IsNullOrEmpty(code.Value));



            // Copied into a list so delstory can be removed without altering the sequence DB
            // returns.
            var tables = DB.get_List_Sincro_Tables().ToList();
            if (b.Parameters.ContainsKey("NoDelStory"))
            {
                // Accepts yes or si in any letter case. Any other value leaves delstory in the
                // export.
                if (b.Parameters["NoDelStory"].ToLower() == "yes" || b.Parameters["NoDelStory"].ToLower() == "si")
                {
                    // Removing the name drops the table from the loop, so Data gets no delstory
                    // entry.
                    tables.Remove("delstory");
                }
            }
            
            foreach (var eltable in tables)
            {
                var table = eltable;
                // The columns arrive as one comma-separated string. An empty result means the
                // table is skipped entirely and gets no entry in Data.
                var columns = DB.get_DDL_Columns(table);
               
                if (!string.IsNullOrEmpty(columns) )
                {
                    string select = "";
                    // Incremental mode: each query below is a UNION ALL of two branches. One
                    // branch returns rows whose time_last is later than the code's cutoff; the
                    // other returns all rows for codes whose cutoff is null. The VALUES list
                    // renders each entry as ('code', null::timestamptz) or ('code',
                    // 'value'::timestamptz).
                    if (!flag_all_data)
                    {
                        select = "";
                        if (table == "famiglie")
                        {
                            // Qualifies every column after the first with the alias f:
                            // "cod_fam,x,time_last" becomes "cod_fam,f.x,f.time_last", and two
                            // lines below the leading "f." is added. Qualification is needed
                            // because nos_002 is joined in and may share column names.
                            string columnsf =  columns.Replace(",", ",f.");
                            // The exported time_last column carries the current server time
                            // converted to the Europe/Rome zone, not the stored value. The same
                            // substitution is made for every table below.
                            columnsf = columnsf.Replace("f.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                            columnsf = "f." + columnsf; 
                            // Family rows are reached through nos_002, which links each patient
                            // code to a cod_fam. DISTINCT collapses duplicates when several
                            // requested patients share a family, but only within each branch of
                            // the union.
                            select = $@"WITH codice_filtri (codice_filtrato, time_last) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}', {(string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")})"))}) 
                                                                SELECT DISTINCT {columnsf}
                                                                FROM 
                                                                    {table} f
                                                                JOIN nos_002 n ON n.cod_fam = f.cod_fam
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL  
                                                                UNION ALL
                                                                SELECT DISTINCT {columnsf}
                                                                FROM 
                                                                    {table} f
                                                                JOIN nos_002 n ON n.cod_fam = f.cod_fam
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato
                                                                WHERE  f.time_last > cf.time_last";
                        
                        }
                        else if(table=="app_queue" && b.Parameters["SyncPrescriptionsEnabled"].ToLower()=="yes")
                        {

                            // app_queue is exported only when SyncPrescriptionsEnabled is yes;
                            // otherwise select stays empty and the table is skipped.
                            var columnsf = columns;
                            columnsf = columnsf.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                            // The status condition is inserted verbatim into the WHERE clause as
                            // SQL text. It comes from the request parameter when present,
                            // otherwise from the global setting.
                            string app_queue_status;
                            if (b.Parameters.ContainsKey("NEWRRS_APPQUEUE_STATUS"))
                            {
                                app_queue_status=b.Parameters["NEWRRS_APPQUEUE_STATUS"];
                            }
                            else
                            {
                                app_queue_status=NewRRS.Settings.global.NEWRRS_APPQUEUE_STATUS;
                            }
                            // Codes pass through StringToHex before matching patient_id, so
                            // patient_id is compared against that form of the code. Both branches
                            // keep only rows whose date_upd falls within the last 30 days.
                            select = $@"WITH codice_filtri (codice_filtrato, time_last) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{code.Key.StringToHex()}', {(string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")})"))}) 
                                                                SELECT {columnsf}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf ON t.patient_id = cf.codice_filtrato
                                                                WHERE  t.time_last > cf.time_last  AND {app_queue_status} AND date_upd >= now()::timestamptz AT TIME ZONE 'Europe/Rome' -  INTERVAL '30 DAYS' 
                                                                UNION ALL
                                                                SELECT {columnsf}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf ON t.patient_id = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL AND {app_queue_status} AND date_upd >= now()::timestamptz AT TIME ZONE 'Europe/Rome' -  INTERVAL '30 DAYS' ";

                        }
                        else if (table != "app_queue")
                        {
                            // Covers every table other than famiglie and app_queue. delstory,
                            // nos_002, pazienti and cart_immagini get their own queries; any other
                            // table gets the generic join on codice.
                            if (table == "delstory")
                            {
                                var ucolumnt = columns;
                                ucolumnt = ucolumnt.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                // Rows whose tabella is accorpa_pazienti are left out of the
                                // delstory export in both branches.
                                select = $@"WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}', {(string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")})"))})
                                                                SELECT {ucolumnt}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf (codice_filtrato, time_last) ON t.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL   AND tabella != 'accorpa_pazienti'
                                                                UNION ALL
                                                                SELECT {ucolumnt}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf (codice_filtrato, time_last) ON t.codice = cf.codice_filtrato
                                                                WHERE t.time_last > cf.time_last AND tabella != 'accorpa_pazienti'";
                            }
                            
                            else if (table == "nos_002")
                            {
                                // Same aliasing as for famiglie, using the alias n.
                                var columnn = columns.Replace(",", ",n.");
                                columnn = columnn.Replace("n.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                columnn = "n." + columnn;
                                // Joining pazienti lets the second branch re-emit a nos_002 row
                                // when either the patient row or the nos_002 row changed after the
                                // cutoff. Because it is an inner join, nos_002 rows without a
                                // matching pazienti row are not returned.
                                string extracondition=@$"JOIN pazienti p ON p.codice = n.codice";
                                select = $@"WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}', {(string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")})"))}) 
                                                                SELECT {columnn}
                                                                FROM 
                                                                    {table} n
                                                                {extracondition}
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL 
                                                                UNION ALL
                                                                SELECT {columnn}
                                                                FROM 
                                                                    {table} n
                                                                {extracondition}
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato
                                                                WHERE p.time_last > cf.time_last or n.time_last > cf.time_last ";
                            }
                            else if (table == "pazienti")
                            {
                                // Mirrors the nos_002 case: pazienti rows are joined to nos_002,
                                // so a change in either table triggers export. Patients without a
                                // nos_002 row are not returned.
                                var columnp = columns.Replace(",", ",p.");
                                columnp = columnp.Replace("p.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                columnp = "p."+columnp;
                                select = $@"WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}', {(string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")})"))}) 
                                                                SELECT {columnp}
                                                                FROM 
                                                                    {table} p
                                                                JOIN nos_002 n ON p.codice = n.codice
                                                                JOIN codice_filtri cf ON p.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL
                                                                UNION ALL
                                                                SELECT {columnp}
                                                                FROM 
                                                                    {table} p
                                                                JOIN nos_002 n ON p.codice = n.codice
                                                                JOIN codice_filtri cf ON p.codice = cf.codice_filtrato
                                                                WHERE  p.time_last > cf.time_last or n.time_last > cf.time_last";
                            }
                            else if (table == "cart_immagini")
                            {
                                // Prefixes each column with the full table name rather than an
                                // alias. For example, "codice,tabella,time_last" becomes
                                // "cart_immagini.codice,cart_immagini.tabella,cart_immagini.time_last",
                                // and then the last one is swapped for the current time.
                                var columnImmagini=$"cart_immagini.{columns}".Replace(",", ",cart_immagini.");
                                columnImmagini=columnImmagini.Replace("cart_immagini.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");

                                // A row is excluded only when all three conditions hold: tabella
                                // is cart_certif, tipo is X, and the same patient has a
                                // cart_certif row whose rowid equals the image's note, with numero
                                // not negative and a specific ce_des value. Every other row
                                // passes, subject to the usual cutoff split.
                                select = $@"WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}', {(string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")})"))}) 
                                                SELECT {columnImmagini}
                                                  FROM 
                                                    cart_immagini 
                                                JOIN 
                                                    codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE
                                                    (
                                                    cart_immagini.tabella <> 'cart_certif'
                                                    OR cart_immagini.tipo <> 'X'
                                                    OR NOT EXISTS ( SELECT 1 
                                                                    FROM cart_certif cc
                                                                    WHERE 
                                                                        cc.codice = cart_immagini.codice 
                                                                        AND (cc.rowid = cart_immagini.note AND cart_immagini.numero >= 0) 
                                                                        AND cc.ce_des = 'Adimed'
                                                                   )
                                                    )
                                                    AND cart_immagini.time_last > cf.time_last
                                                UNION ALL
                                                SELECT {columnImmagini}
                                                  FROM 
                                                    cart_immagini 
                                                JOIN 
                                                    codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE
                                                    (
                                                    cart_immagini.tabella <> 'cart_certif'
                                                    OR cart_immagini.tipo <> 'X'
                                                    OR NOT EXISTS ( SELECT 1 
                                                                    FROM cart_certif cc
                                                                    WHERE 
                                                                        cc.codice = cart_immagini.codice 
                                                                        AND (cc.rowid = cart_immagini.note AND cart_immagini.numero >= 0) 
                                                                        AND cc.ce_des = 'Adimed'
                                                                   )
                                                    )
                                                    AND cf.time_last IS NULL";
                            }
                            else
                            {
                               

                                // Generic case: any other table with a codice column, joined
                                // directly to the requested codes.
                                var columnd = columns;
                                columnd = columnd.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                               select = $@"WITH codice_filtri  (codice_filtrato, time_last) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}', {(string.IsNullOrEmpty(code.Value)? "null::timestamptz" : "'"+EscapeSqlLiteral(code.Value) + "'::timestamptz" )})"))}) 
                                                                SELECT {columnd}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf   ON t.codice = cf.codice_filtrato
                                                                WHERE t.time_last > cf.time_last
                                                                UNION ALL
                                                                SELECT {columnd}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf   ON t.codice = cf.codice_filtrato
                                                                WHERE cf.time_last IS NULL";

                            }
                        }
                        if (select!="")
                        {
                            sql_copy ="COPY ( " + select + " ) to STDout  BINARY";
                        }
                    }
                    else
                    {
                        // Full mode: every code has an empty cutoff, so the CTE lists codes only
                        // and each query returns all rows for those codes with no time test. Here
                        // nos_002 and pazienti fall through to the generic branch, without the
                        // cross-table join used in incremental mode.
                        select = "";
                        if (table == "famiglie")
                        {
                            string columnsf =  columns.Replace(",", ",f.");
                            columnsf = columnsf.Replace("f.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                            columnsf = "f." + columnsf; 
                            // The same family lookup through nos_002, with no time filter.
                            select = $@"WITH codice_filtri (codice_filtrato) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}')"))})
                                                                SELECT DISTINCT {columnsf}
                                                                FROM 
                                                                    {table} f
                                                                JOIN nos_002 n ON n.cod_fam = f.cod_fam
                                                                JOIN codice_filtri cf ON n.codice = cf.codice_filtrato";
                        }
                       
                                                         
                        else if (table == "app_queue" && b.Parameters["SyncPrescriptionsEnabled"].ToLower()=="yes")
                        {
                           
                            var columnsf = columns;
                            columnsf = columnsf.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                            string app_queue_status;
                            if (b.Parameters.ContainsKey("NEWRRS_APPQUEUE_STATUS"))
                            {
                                app_queue_status=b.Parameters["NEWRRS_APPQUEUE_STATUS"];
                            }
                            else
                            {
                                app_queue_status=NewRRS.Settings.global.NEWRRS_APPQUEUE_STATUS;
                            }
                            // Even in full mode, rows are still limited by the status condition
                            // and the 30-day date_upd window.
                            select = $@"WITH codice_filtri (codice_filtrato) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{code.Key.StringToHex()}')"))}) 
                                                                SELECT {columnsf}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf  ON t.patient_id = cf.codice_filtrato
                                                                WHERE  {app_queue_status} AND date_upd >= now()::timestamptz AT TIME ZONE 'Europe/Rome' -  INTERVAL '30 DAYS' ";

                        }
                        else if (table != "app_queue")
                        {
                            if (table == "delstory")
                            {
                                var columnt = columns;
                                columnt = columnt.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                // Still excludes accorpa_pazienti rows even though no time filter
                                // applies.
                                select = $@"WITH codice_filtri (codice_filtrato) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}')"))}) 
                                                                SELECT {columnt}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf  ON t.codice = cf.codice_filtrato
                                                                WHERE tabella != 'accorpa_pazienti'";
                            }
                            
                            else if (table == "cart_immagini")
                            {
                                var columnImmagini=$"cart_immagini.{columns}".Replace(",", ",cart_immagini.");
                                columnImmagini=columnImmagini.Replace("cart_immagini.time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");

                                // The OR chain has no outer parentheses here. Because it forms the
                                // whole WHERE clause, it applies the same exclusion as in
                                // incremental mode.
                                select = $@"WITH codice_filtri (codice_filtrato) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}')"))}) 
                                                SELECT {columnImmagini}
                                                   FROM 
                                                    cart_immagini 
                                                JOIN 
                                                    codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE
                                                    cart_immagini.tabella <> 'cart_certif'
                                                    OR cart_immagini.tipo <> 'X'
                                                    OR NOT EXISTS ( SELECT 1 
                                                                    FROM cart_certif cc
                                                                    WHERE 
                                                                        cc.codice = cart_immagini.codice 
                                                                        AND (cc.rowid = cart_immagini.note AND cart_immagini.numero >= 0) 
                                                                        AND cc.ce_des = 'Adimed'
                                                                   )";
                            }
                            else
                            {
                               var columnd = columns;
                                columnd = columnd.Replace("time_last", " now()::timestamptz AT TIME ZONE 'Europe/Rome'");
                                select = $@"WITH codice_filtri (codice_filtrato) AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}')"))}) 
                                                                SELECT {columnd}
                                                                FROM 
                                                                    {table} t
                                                                JOIN 
                                                                    codice_filtri cf  ON t.codice = cf.codice_filtrato";
                            }
                        }
                    }
                    // An empty select means the table got no query (app_queue while disabled), so
                    // nothing is copied for it.
                    if (select != "")
                    {
                        sql_copy = "COPY ( " + select + " ) to STDout  BINARY";
                        DateTime s = DateTime.Now;
                        // app_queue is copied only when Tools.checkTableExists finds it; all other
                        // tables are copied without that check.
                        if (table != "app_queue" || Tools.checkTableExists(connection, table))
                        {
                            // The raw copy stream yields PostgreSQL's binary COPY format, header
                            // included, and ByteString.FromStream reads it to the end. The
                            // diagnostic block below writes this same format back with COPY FROM
                            // STDIN BINARY.
                            await using (var sourceStream = await connection.BeginRawBinaryCopyAsync(sql_copy))
                            {
                                var data = ByteString.FromStream(sourceStream);
                                return_value.Data[table] = data; 
                            }
                        }
                        var e = DateTime.Now - s;
                        // A query taking over ten seconds is logged at error level with its full
                        // SELECT text. The timing covers both the existence check and the copy.
                        if (e.TotalSeconds > 10)
                        {
                            LogMultiLineError("Emit_Patients",table +$" attention this query take more than 10 seconds Total execution time: {(DateTime.Now-s).TotalSeconds}", select);
                        }
                    }
                }
            }

            // The presence of the key alone enables this step. It collects distinct indirizzo
            // values from cart_immagini rows whose tabella is cart_immagini, cart_accert or
            // cart_descriz, using the same cutoff split. Each address becomes a key of
            // return_value.Codes with an empty value, so the output Codes lists attachment
            // addresses, not patients; an address found by both branches is stored once.
            if (b.Parameters.ContainsKey("attachments"))
            {
                var question = $@"WITH codice_filtri  (codice_filtrato, time_last)  AS (VALUES {string.Join(",", b.Codes.Select(code => $"('{EscapeSqlLiteral(code.Key)}', {(string.IsNullOrEmpty(code.Value) ? "null::timestamptz" : "'" + EscapeSqlLiteral(code.Value) + "'::timestamptz")})"))}) 
                                                SELECT DISTINCT indirizzo
                                                FROM  cart_immagini 
                                                JOIN  codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE (cart_immagini.tabella = 'cart_immagini' or cart_immagini.tabella = 'cart_accert' or cart_immagini.tabella = 'cart_descriz' )                                   
                                                      AND  cart_immagini.time_last > cf.time_last
                                                UNION ALL   
                                                SELECT DISTINCT indirizzo
                                                FROM  cart_immagini 
                                                JOIN  codice_filtri cf ON cart_immagini.codice = cf.codice_filtrato
                                                WHERE (cart_immagini.tabella = 'cart_immagini' or cart_immagini.tabella = 'cart_accert' or cart_immagini.tabella = 'cart_descriz' )                                   
                                                      AND cf.time_last IS NULL";
                // sql_copy now holds the attachment query, so a failure while reading is logged
                // with it.
                sql_copy = question;
                command = GetNpgsqlCommand(question);
                using (command)
                {
                    using (NpgsqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            return_value.Codes[reader.GetString(0)] = "";
                        }
                    }
                }
            }


            // Diagnostic for a single patient only. When that patient's result reaches the size
            // limit, each exported table's bytes are loaded into a temporary table to log its row
            // count and size, which shows which tables make the message large.
            if (b.Codes.Count == 1 && return_value.CalculateSize() >= NewRRS.Settings.global.MAXMESSAGESIZERGRPC)
            {
                // One command object is reused for all diagnostic statements by changing its
                // CommandText.
                command = GetNpgsqlCommand("");
                using (command)
                {
                    foreach (var eltable in return_value.Data.Keys)
                    {
                        var table = eltable;
                        // Creates the {table}_memory table from DDL supplied by DB. The statement
                        // runs on the same connection, so it shares whatever transaction is open
                        // there.
                        var ddl = DB.get_DDL_PostgresTemporary(table);
                        command.CommandText = ddl;
                        await command.ExecuteNonQueryAsync();
                        // Writes back exactly the bytes captured earlier, so this column list must
                        // match the one used for the export.
                        var sql = $"COPY {table}_memory({DB.get_DDL_Columns(table)}) from  STDin BINARY";
                        command.CommandText = sql;
                        await using (var outStream = await connection.BeginRawBinaryCopyAsync(sql))
                        {
                            await outStream.WriteAsync(return_value.Data[table].ToByteArray());
                        }
                        // pg_total_relation_size reports, in bytes, the size of the table together
                        // with its indexes and TOAST data.
                        command.CommandText = $"SELECT pg_total_relation_size('" + table + "_memory')";
                        var result_step = command.ExecuteScalar();
                        if (result_step != null)
                        {
                            Int64 size = Convert.ToInt64(result_step);
                            command.CommandText = $"SELECT count(*) FROM " + table + "_memory";
                            result_step = command.ExecuteScalar();
                            // The count stays 0 if the scalar comes back null.
                            int rows_count = 0;
                            if (result_step != null)
                            {
                                rows_count = Convert.ToInt32(result_step);
                            }
                            // Logged at error level so the per-table breakdown appears next to the
                            // MaxSizeExceed error logged below.
                            LogError($"patient code: '{b.Codes.Keys.First()}', {table}: {rows_count} records, size: {size} bytes");
                        }
                        else
                        {
                            LogDebug(command.CommandText + " no result.");
                        }
                        // Emptied after measuring, so the next use of the same temporary table
                        // starts with no rows.
                        command.CommandText = "TRUNCATE TABLE " + table + "_memory";
                        await command.ExecuteNonQueryAsync();
                    }
                }
            }



            // The size check is skipped only when NotCheckMaxSizeExceed equals true (in any letter
            // case); otherwise a result at or above MAXMESSAGESIZERGRPC is discarded. Example:
            // with a limit of 4,194,304 bytes, a 5,000,000-byte result leads to rollback, empty
            // Data and Codes, and Parameters["Error"] = "MaxSizeExceed".
            if (!(b.Parameters.ContainsKey("NotCheckMaxSizeExceed") && b.Parameters["NotCheckMaxSizeExceed"].ToLower() == "true") && return_value.CalculateSize() >= NewRRS.Settings.global.MAXMESSAGESIZERGRPC)
            {
                LogError($"Emit_Patients, n°{b.Codes.Keys.Count} patients emitted in " + (flag_all_data? "CopyTo direct" : "Union with select filtered on time_last") +$" mode sizing: {return_value.CalculateSize()} >=  {NewRRS.Settings.global.MAXMESSAGESIZERGRPC}");
                // Rolls back only when this method opened the transaction and its connection is
                // still open.
                if (transaction != null && transaction.Connection!.State == System.Data.ConnectionState.Open)
            {
	            await transaction.RollbackAsync();
            }
            
                // Data and Codes are cleared so the caller receives only the error marker.
                return_value.Data.Clear();
                return_value.Codes.Clear();
                return_value.Parameters["Error"] = "MaxSizeExceed";
            }
            else
            {
                // Commits only on the accepted path, which includes the case where the size check
                // was disabled.
                if (transaction != null) {
                    await transaction.CommitAsync();
                }
            }
             // Logs the export mode, elapsed time, and input and output sizes.
             LogInformation($"Emit_Patients, n°{b.Codes.Keys.Count} patients emitted in " + (flag_all_data? "CopyTo direct" : "Union with select filtered on time_last")+ $" mode,  execution time: {DateTime.Now-start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");
        }
    catch (Exception ex)
    {
            // On any failure, the transaction opened here is rolled back if its connection is
            // open. The message is then logged with the last statement and command text, and the
            // exception is rethrown, so no partial Box is returned.
            if (transaction!=null && transaction.Connection!.State == System.Data.ConnectionState.Open)
            {
            await transaction.RollbackAsync();
            }
            LogMultiLineError("Emit_patients", ex.Message, $"sql_copy:{sql_copy} Command: " + command?.CommandText, ex.StackTrace.ToString() + ex.Data?.ToString());
            throw;
        }
        // Reached on both the committed path and the discarded path; on the latter the Box carries
        // only the error marker.
        return return_value;
    }
}
