/*
 * Serves three remote calls that each take a Box of string parameters and return a Box, all
 * running on one shared Npgsql connection inside a transaction that is committed on success. On
 * failure each call logs the error and rethrows it. get_download_patients_list builds a
 * patient-list query and streams its result out through a binary COPY. The query's shape depends
 * on whether the users_accessi_pubblici table exists. emit_table exports rows of a named table
 * selected by key values, either as raw binary COPY bytes or as tab-separated text lines.
 * check_table reverses that binary path: it loads the bytes into "{table}_memory" and logs rows
 * that differ from the real table or are missing from it, with column lists, keys and DDL taken
 * from the MillewinDB singleton.
 */
using System.Data;
using System.Diagnostics;
using CSharpVitamins;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NewRRS;
using Npgsql;
using NpgsqlTypes;
using static Google.Protobuf.WellKnownTypes.Field.Types;
namespace LibNewRRS;
public partial class MilleRRS :RRS  {

        // ---------------------------------------------

        public override async  Task<Box>  get_download_patients_list(Box b)
        {
            Box return_value = new Box();
            string sql_copy = "";
            // sSql is declared outside the try so that the catch block can log the exact query
            // text that failed.
            string sSql = "";
            DateTime start= DateTime.Now;
            // check if structure is created for group supporting temporary authprizations
            // and this for the patamers AFT auththentication
            if (Tools.checkTableExists(connection, "users_accessi_pubblici"))
            {
                // The COPY runs inside this transaction, and the transaction is committed only
                // after the output stream has been fully read and disposed.
                using (NpgsqlTransaction transaction = connection.BeginTransaction()) {
                    try {
                        // cognome, nome, codice_fiscale, pa_medi and H12 are read directly, while
                        // LP is optional and defaults to "NO".
                        var  cognome = b.Parameters["cognome"];
                        var nome =b.Parameters["nome"];
                        var fiscale = b.Parameters["codice_fiscale"];
                        var user_id = b.Parameters["pa_medi"];
                        // The caller id is embedded twice as a SQL literal (in the privacy
                        // subquery and in the group filter), so single quotes are doubled here,
                        // once for both uses.
                        user_id = user_id?.Replace("'", "''");
                        var solo_attivi= "NO";
                        if (b.Parameters.ContainsKey("LP"))
                        { 
                            solo_attivi = b.Parameters["LP"];
                        }
                        var my_structure = b.Parameters["H12"];

                        // privacy is '1' when the AFT consent row has attivata '0'. It is '-1'
                        // when the caller's shared access has tipo_rete '2' and no AFT consent
                        // value is recorded, and '4' when AFT consent is active. Otherwise it is
                        // the highest authorization level as a one-character string, e.g. active
                        // 'titolare' and 'esterni' give MAX('1','3') = '3', or '0' when there is
                        // none. The text ends with WHERE, so the filter must follow.
                        sSql = @"SELECT  
                                              CASE 
                                              WHEN au_aft.attivata = '0' THEN '1' 
                                              WHEN ( 
                                              SELECT ap.tipo_rete FROM users_accessi_pubblici AS apMiei, users_accessi_pubblici AS apAltri, accessi_pubblici AS ap 
                                              WHERE apMiei.userid='"+ user_id + @"' AND 
                                              apMiei.accesso_pubblico = apAltri.accesso_pubblico AND 
                                              apMiei.accesso_pubblico = ap.accesso_pubblico AND 
                                              apAltri.userid = nos_002.pa_medi LIMIT 1 
                                              ) 
                                              = '2'AND COALESCE(au_aft.attivata,'') = '' THEN '-1' 
                                              WHEN au_aft.attivata = '1' THEN '4' 
                                              ELSE COALESCE((SELECT MAX(CASE WHEN au.tipo IS NULL THEN '0' 
                                              WHEN au.tipo = 'titolare' THEN '1' 
                                              WHEN au.tipo = 'collaboratori' THEN '2' 
                                              WHEN au.tipo = 'esterni' THEN '3' END) au_livello 
                                              FROM autorizzazioni au 
                                              WHERE au.attivata = '1' 
                                              AND au.tipo IN ('collaboratori', 'esterni', 'titolare') 
                                              AND pazienti.codice = au.codice), '0')END as privacy,          
                                              LEFT(pazienti.cognome  || ' ' || pazienti.nome, 50) as nominativo,  to_char(pazienti.nascita, 'dd/mm/yyyy') as nascita, 
                                              COALESCE(pazienti.codice_fiscale,''), trim(left( string(altroUser.cognomeuser,' ',altroUser.nomeuser), 25 )) as titolare, pazienti.codice, altroUser.userid, 
                                              coalesce ( to_char(nos_002.pa_drevoca  , 'dd/mm/yyyy'), '') as revoca
                                    FROM 
                                    users AS altroUser 
                                    JOIN (nos_002 JOIN pazienti ON nos_002.codice = pazienti.codice) ON nos_002.pa_medi = altroUser.userid 
                                    LEFT OUTER JOIN autorizzazioni au_aft ON nos_002.codice = au_aft.codice  AND au_aft.tipo = 'consenso_aft'
                                    WHERE ";
                        // Keeps patients whose doctor shares a public access group with the
                        // caller; the ANY( subquery is left open so the next branch can add a
                        // condition before closing it.
                        string filtro_i_miei = @" nos_002.pa_medi = ANY( SELECT apAltri.userid FROM users_accessi_pubblici AS apMiei, users_accessi_pubblici AS apAltri WHERE apMiei.userid='"+ user_id +@"' AND apMiei.accesso_pubblico = apAltri.accesso_pubblico ";
                        // With H12 equal to "YES" or "SI" (case-sensitive here) the caller's own
                        // patients are included; otherwise only colleagues' patients are returned.
                        if (my_structure != "YES" && my_structure != "SI")
                        {
                            filtro_i_miei += " AND apAltri.userid <> '" + user_id+ "') ";
                        }
                        else
                        {
                            filtro_i_miei += ") ";
                        }
                        // The default "NO" restricts the list to patients with pa_convenzione 'S'
                        // or 'E'; LP "YES"/"SI" in any case lifts that restriction.
                        if ( solo_attivi.ToUpper() != "YES" && solo_attivi.ToUpper() != "SI")
                        {
                            filtro_i_miei += " AND pazienti.pa_convenzione in ('S', 'E') ";
                        }
                        // Prefix match against the upper-cased column; the input itself is not
                        // upper-cased, so lowercase letters in it will never match.
                        if (!string.IsNullOrEmpty(cognome))
                        {
                            cognome = cognome.Replace("'", "''");
                            filtro_i_miei += "AND upper(pazienti.cognome) like '" + cognome+ "%' ";
                        }
                        if (!string.IsNullOrEmpty(nome))
                        {
                            nome =  nome.Replace("'", "''");
                            filtro_i_miei += "AND upper(pazienti.nome) like '" + nome + "%' ";
                        }

                        if (!string.IsNullOrEmpty(fiscale))
                        {
                            fiscale = fiscale.Replace("'", "''");
                            // A single value is a prefix match, while a comma list becomes an
                            // exact IN list: "AAA,BBB" gives IN( 'AAA','BBB' ). Quotes were
                            // already doubled, and spaces around commas stay part of each code.
                            if (!fiscale.Contains(",") )
                            {
                                filtro_i_miei += "AND pazienti.codice_fiscale like '" + fiscale + "%' ";
                            }
                            else
                            {
                                // Split the cf string by comma
                                var cfCodes = fiscale.Split(',').ToList();
                                
                                // Create a quoted list of cf values
                                string cfList =
                                    string.Join(",", cfCodes.Select(code => $"'{code}'")) ?? "";
                                filtro_i_miei += "AND pazienti.codice_fiscale IN( " + cfList + " )";
                            }
                        }
                        // Deceased patients are excluded and the result is capped at 100000 rows.
                        sSql += filtro_i_miei + " AND pazienti.decesso IS NULL LIMIT 100000";
                        // Wrapping the query in COPY ... TO STDOUT BINARY returns PostgreSQL's
                        // binary copy format, which is passed on to the client without being
                        // parsed here.
                        sql_copy = "COPY (" + sSql + ") TO STDOUT BINARY";
                        // write date in move , simply data
                        using (Stream outStream = await connection.BeginRawBinaryCopyAsync(sql_copy))
                        {
                            return_value.Parameters["table"] = "patients_list";
                            // The whole COPY output is read into memory as one ByteString under
                            // the "list_patients" key.
                            return_value.Data["list_patients"]  = ByteString.FromStream(outStream);
                        }
                        await transaction.CommitAsync();
                        // CalculateSize reports the serialized size of the request and response
                        // messages, logged together with the elapsed time.
                        LogInformation("get_list_patients AFT execution time: " + (DateTime.Now - start) + " sizing in: " + b.CalculateSize() + " sizing out: " + return_value.CalculateSize());
                    } catch (Exception ex)
                    {
                        LogMultiLineError("get_list_patients AFT", ex.Message, sSql, ex.StackTrace.ToString());
                        throw ex;
                    }
                }
            } 
            else
            {
                // Without users_accessi_pubblici, group membership comes from
                // users.accesso_pubblico, and the AFT consent cases are not computed.
                using (NpgsqlTransaction transaction = connection.BeginTransaction()) {
                    try {
                        var cognome = b.Parameters["cognome"];
                        var nome =b.Parameters["nome"];
                        var fiscale = b.Parameters["codice_fiscale"];
                        var user_id = b.Parameters["pa_medi"];
                        var solo_attivi= "NO";
                        if (b.Parameters.ContainsKey("LP"))
                        { 
                            solo_attivi = b.Parameters["LP"];
                        }
                        var my_structure= b.Parameters["H12"];
                            // u1 pairs each doctor with every user in the same accesso_pubblico,
                            // counting two NULL groups as the same group. The LEFT JOIN gives
                            // au.tipo NULL for patients without active authorizations, so their
                            // privacy is '0'. The GROUP BY below collapses the duplicate rows
                            // produced by the u1 and au joins.
                            sSql = @"SELECT MAX(CASE WHEN au.tipo IS NULL THEN '0' WHEN au.tipo = 'titolare' then '1' WHEN au.tipo = 'collaboratori' then '2' when au.tipo = 'esterni' then '3' end) AS privacy, 
                        LEFT(p.cognome  || ' ' || p.nome, 50) as nominativo,  to_char(p.nascita, 'dd/mm/yyyy') as nascita, 
                        COALESCE(p.codice_fiscale,''), trim(left( string(u.cognomeuser,' ',u.nomeuser), 25 )) as titolare, p.codice, u.userid, 
                        coalesce ( to_char(n.pa_drevoca  , 'dd/mm/yyyy'), '') as revoca  
                        FROM nos_002 n
                        JOIN pazienti p USING(codice) 
                        JOIN users u on n.pa_medi = u.userid 
                        JOIN users u1 on u.accesso_pubblico = u1.accesso_pubblico or (u.accesso_pubblico is null and u1.accesso_pubblico is null) 
                        LEFT OUTER JOIN autorizzazioni au on n.codice = au.codice and au.attivata = '1' AND au.tipo in ('collaboratori', 'esterni', 'titolare') ";
                        // Every fragment starts with AND because it is appended after "WHERE
                        // p.decesso IS NULL".
                        string filtro_i_miei = "";

                        if (my_structure != "YES" && my_structure != "SI")
                        {
                            // Drops the pairings where u1 is the doctor; combined with the u1 =
                            // caller filter, this keeps only patients of other doctors in the
                            // caller's group.
                            filtro_i_miei += " AND u.userid <> u1.userid ";
                        }
                        if ( solo_attivi.ToUpper() != "YES" && solo_attivi.ToUpper() != "SI")
                        {
                            filtro_i_miei += " AND p.pa_convenzione in ('S', 'E') ";
                        }

                        if (!string.IsNullOrEmpty(cognome))
                        {
                            cognome = cognome.Replace("'", "''");
                            filtro_i_miei += "AND upper(p.cognome) like '" + cognome + "%' ";
                        }
                        if (!string.IsNullOrEmpty(nome))
                        {
                            nome = nome.Replace("'", "''");
                            filtro_i_miei += "AND upper(p.nome) like '" + nome + "%' ";
                        }

                        if (!string.IsNullOrEmpty(fiscale))
                        {
                            fiscale = fiscale.Replace("'", "''");
                            if (!fiscale.Contains(","))
                            {
                                filtro_i_miei += "AND p.codice_fiscale like '" + fiscale + "%' ";
                            }
                            else
                            {
                                // Split the cf string by comma
                                var cfCodes = fiscale.Split(',').ToList();

                                // Create a quoted list of cf values
                                string cfList =
                                    string.Join(",", cfCodes.Select(code => $"'{code}'")) ?? "";
                                filtro_i_miei += "AND p.codice_fiscale IN( " + cfList + " )";
                            }
                        }

                        // In this branch pa_medi is optional; when it is empty u1 is not
                        // restricted, and patients of every doctor matched through the group join
                        // are listed.
                        if (!string.IsNullOrEmpty(user_id))
                        {
                            user_id = user_id.Replace("'", "''");
                            filtro_i_miei += "AND u1.userid = '" + user_id + "' ";
                        }
                        // The GROUP BY lists every non-aggregated output column, so MAX(privacy)
                        // is computed once per patient and doctor.
                        sSql += " WHERE p.decesso IS NULL " + filtro_i_miei + "group by p.codice, p.cognome, p.nome, p.codice_fiscale, p.nascita, u.userid, u.nomeuser, u.cognomeuser, u.ut_cf, p.pa_convenzione, n.pa_drevoca, p.decesso LIMIT 100000";
                        sql_copy = "COPY (" + sSql + ") TO STDOUT BINARY";
                        // write date in move , simply data
                        using (Stream outStream = await connection.BeginRawBinaryCopyAsync(sql_copy))
                        {
                            return_value.Parameters["table"] = "patients_list";
                            return_value.Data["list_patients"]  = ByteString.FromStream(outStream);
                        }

                        await transaction.CommitAsync();
                        // Unlike the AFT branch, this branch logs only the elapsed time, without
                        // message sizes.
                        LogInformation("get_list_patients execution NETWORK time: " + (DateTime.Now - start));
                    }
                    catch (Exception ex)
                    {
                        LogMultiLineError("get_list_patients NETWORK", ex.Message, sSql, ex.StackTrace.ToString());
                        throw ex;
                    }
                }
            }
                return return_value;
        }
        // ---------------------------------------------
        // read from postgresql a query list of pseudo example "SELECT * FROM TABLE;"
        public override async Task<Box> emit_table(Box b) {
            Box return_value = new Box();
            string sql_copy = "";
            DateTime start= DateTime.Now;
            using (NpgsqlTransaction transaction = connection.BeginTransaction())
            {
                try {
                    // The table name goes unquoted into the SQL and is also the lookup key for the
                    // MillewinDB column and key metadata.
                    string table = b.Parameters["table"];
                    // Create a comma-separated list of quoted strings for the SQL "IN" clause
                    var codes_pipe = "";
                    var order_by_pipe = "";
                    var DB = MillewinDB.GetIstance();
                    var columns = DB.get_DDL_Columns(table);
                    var keys = DB.get_Table_Keys(table);
                    // With one key column, each Codes map key is a key value: {"A1","B2"} gives
                    // 'A1','B2'. Otherwise the map value holds the first key's value and the map
                    // key is both values joined. For example, key "P001X9" with value "P001" gives
                    // ('P001' ,'X9').
                    if (keys.Length == 1) {
                        codes_pipe = string.Join(",", b.Codes.Keys.Select(code => $"'{code.Replace("'", "''")}'")) ?? ""; }
                    else {
                        codes_pipe = string.Join(",", b.Codes.Keys.Select(code => $"('{b.Codes[code].Replace("'", "''")}' ,'{code.Substring(b.Codes[code].Length).Replace("'", "''")}')")) ?? "";
                    }
                    if (b.Parameters.Keys.Contains("orderby"))
                    {
                        // Each orderby column is trimmed and passed through QuoteIdentifier before
                        // it is joined into the ORDER BY clause.
                        order_by_pipe = "ORDER BY " + string.Join(",", b.Parameters["orderby"].Split(',').Select(column => new NpgsqlCommandBuilder().QuoteIdentifier(column.Trim())));
                    }
                    // A "columns" parameter overrides the column list from MillewinDB; rows are
                    // still matched on the table's key columns.
                    if (b.Parameters.Keys.Contains("columns"))
                    {
                        // SELECT columns from joint tables , here i have to use columns passed from the gui
                        sql_copy = String.Format("COPY (SELECT {0} FROM {1} WHERE ({2}) in ( {3} ) {4} ) TO STDOUT ", string.Join(",", b.Parameters["columns"].Split(',').Select(column => new NpgsqlCommandBuilder().QuoteIdentifier(column.Trim()))), table, string.Join(",",keys), codes_pipe, order_by_pipe);
                    }
                    else
                    {
                        // SELECT columns of single tables , here i have to use columns passed from Millewin DB
                        sql_copy = String.Format("COPY (SELECT {0} FROM {1} WHERE ({2}) in ( {3} ) {4}) TO STDOUT ", columns, table, string.Join(",",keys), codes_pipe, order_by_pipe);
                    }

                    // travators join of tables must to be opened as textual transfer
                    if (b.Parameters.Keys.Contains("CSV"))
                    {
                        // In text mode each output line is tab-separated, and it is stored whole
                        // under field 1 followed by field 0. The requested column order therefore
                        // decides the key, and repeated keys overwrite earlier lines.
                        var line = "";
                        using (var reader = connection.BeginTextExport(sql_copy))
                            while ((line = reader.ReadLine()) != null)
                                return_value.Codes[line.Split('\t')[1] + line.Split('\t')[0]] = line;
                    }
                    // standard transfer for single tables
                    else
                    {
                        // "BINARY" is appended directly, which relies on the trailing space left
                        // after "TO STDOUT" in both format strings.
                        using (Stream outStream = await connection.BeginRawBinaryCopyAsync(sql_copy+"BINARY"))
                        {
                            return_value.Parameters["table"] = table;
                            // The bytes are stored under the table name, which is the same key
                            // check_table reads from b.Data.
                            return_value.Data[table]   =  ByteString.FromStream(outStream);
                        }
                    }

                    await transaction.CommitAsync();
                    LogInformation("emit_table "+ b.Parameters["table"] +" execution time: " + (DateTime.Now - start) + " sizing in: " + b.CalculateSize() + " sizing out: " + return_value.CalculateSize());
                }
                catch (Exception ex)
                {
                    LogMultiLineError("emit_table", ex.Message, sql_copy, ex.StackTrace.ToString());
                    throw ex;
                }
            }
            
            return return_value;
        }
        /// <summary>
        /// Loads binary COPY bytes into "{table}_memory" and compares them with the real table.
        /// Rows that differ and rows that are missing from the real table are reported only through
        /// the log; the returned Box stays empty.
        /// </summary>
        public override async Task<Box> check_table(Box b) {
            Box return_value = new Box();
            DateTime start= DateTime.Now;
            bool identical_table = true;
            MillewinDB DB = MillewinDB.GetIstance();
            string table = b.Parameters["table"];
            using (NpgsqlTransaction transaction = connection.BeginTransaction())
            {
                try {
                    // One command object is reused for every statement in this method.
                    var command = GetNpgsqlCommand();
                    // always create table in memory (DB.get_DDL_PostgresTemporary(table)), simplify all operation without append serious problem on debugging.
                    var create_table =DB.get_DDL_PostgresTemporary(table) ;
                    // The DDL must create "{table}_memory" with the columns from get_DDL_Columns,
                    // because the COPY below targets that name in that column order.
                    command.CommandText = create_table;
                    await command.ExecuteNonQueryAsync();

                    // copy from stream of bytes
                    string sql_copy = $"COPY {table}_memory({DB.get_DDL_Columns(table)}) from  STDin BINARY";
                    command.CommandText = sql_copy;
                    // The request bytes must be binary COPY data in get_DDL_Columns order, which
                    // is what emit_table's binary path produces when no "columns" parameter is
                    // given.
                    using (Stream outStream = await connection.BeginRawBinaryCopyAsync(sql_copy))
                    {
                        await outStream.WriteAsync(b.Data[table].ToByteArray());
                    }
                    string columns = DB.get_DDL_Columns(table);
                    // temporary fix for upd_data and cols without difference for non identical table
                    columns = columns.Replace("data_upd,", "");
                    columns = columns.Replace("time_last,", "");
                    columns = columns.Replace(",data_upd", "");
                    columns = columns.Replace(",time_last", "");
                    string[] keys = DB.get_Table_Keys(table);
                    string[]  cols = columns.Split(',');
                    // Joins the two tables on every key column and selects a row when any compared
                    // column IS DISTINCT FROM its counterpart, so two NULLs count as equal. The m_
                    // and c_ aliases let the reader fetch both sides of each column by name.
                    command.CommandText = $"SELECT {string.Join(",", cols.Where(key => key != null).Select(key => "m." + key +" AS m_" + key))} , {string.Join(",", cols.Where(key => key != null).Select(key => "c." + key +" AS c_" + key))} from {table} AS c JOIN {table}_memory m ON   {string.Join(" AND ", keys.Select(key => "c." + key + " = m." + key))} " +
                                                    $@"WHERE  {string.Join(" OR ", cols.Where(key => key != null).Select(key => "m." + key + " IS DISTINCT FROM c." + key))};";

                    NpgsqlDataReader reader = await command.ExecuteReaderAsync();
                    while (reader.Read())
                    {
                        // One differing row is enough to mark the tables as not identical.
                        identical_table = false;
                        LogError("Different records on " + table + " key: " +
                                            string.Join(",", keys.Where(key => key != null)
                                                .Select(key => $"{key}: '{reader["m_" + key]}'")));
                        foreach (var col in cols) {
                            var m_field = reader["m_" + col];
                            var c_field = reader["c_" + col];
                            // Columns are compared as strings only to choose what to log; the row
                            // was already selected by the SQL comparison.
                            if (m_field.ToString() != c_field.ToString()) {
                                LogDebug($"differente field {table}_memory, column {col} : '{m_field}'");
                                LogDebug($"differente field {table}       , column {col} : '{c_field}'");
                            }
                            else {
                                LogDebug($"column {col} : '{m_field}'");
                            }
                        }
                    }
                    reader.Close();
                    // Reports rows of the memory table that have no match in the real table,
                    // detected by the first key column being NULL after the LEFT JOIN. Rows
                    // present only in the real table are not looked for.
                    command.CommandText = $"select {string.Join(",", cols.Where(key => key != null).Select(key => "m." + key))}  from {table}_memory m left join {table} as c on {string.Join(" AND ", keys.Where(key => key != null).Select(key => "m." + key + " = c." + key))}  WHERE c." + keys[0] + " IS NULL;";
                    reader =  await command.ExecuteReaderAsync();
                    while (reader.Read()) {
                        identical_table = false;
                        int i = 0;
                        LogError("New records on " + table + " key: " +
                                            string.Join(",", keys.Where(key => key != null)
                                                .Select(key => $"{key}: '{reader[key]}'")));
                        i = 0;
                        foreach (var col in cols) {
                            // Positional reads follow cols, because the select list was built from
                            // cols in the same order.
                            var field = reader[i++];
                            LogDebug($"{table}_memory, column {col} : '{field}'");

                        }
                    }

                    reader.Close();
                    if (identical_table) {
                        LogInformation("Tables:  " + table + " are identicals!");
                    }
                    // The memory table is emptied before commit so that the next check of this
                    // table starts with no rows.
                    if (Tools.checkTableExists(connection, table + "_memory")) {
                        command.CommandText = "TRUNCATE table " + table + "_memory";
                        await command.ExecuteNonQueryAsync();
                    }

                    await transaction.CommitAsync();
                    // return_value is still empty here, so the logged output size reflects an
                    // empty message.
                    LogInformation("Check_table "+ b.Parameters["table"] +" execution time: " + (DateTime.Now - start) + " sizing in: " + b.CalculateSize() + " sizing out: " + return_value.CalculateSize());
    
                }
                catch (Exception ex)
                {
                    LogError("Check_table:  " + ex.Message + " " + ex.StackTrace.ToString());
                    throw ex;
                }    
            }
            return return_value;

    
        }
   

}
