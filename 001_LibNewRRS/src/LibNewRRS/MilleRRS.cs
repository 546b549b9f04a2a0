/*
 * Implements the RRS operations for a PostgreSQL database through Npgsql: user records, doctor
 * lists and download rights, the id_sincro stamp on users, and gettoni rows. Each public method
 * reads string arguments from a Box's Parameters, and Codes for batches, and answers with a new
 * Box whose Parameters carry the result, or whose Data carries binary COPY output. All methods
 * share the one connection handed to the constructor, and most writes run inside a transaction
 * begun on it. A command is reused across statements by clearing or resetting its parameters
 * between them. Each public method logs the failing command text through LogMultiLineError and
 * rethrows.
 */
using CSharpVitamins;
using LibNewRRS;
using NewRRS;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LibNewRRS {
    public partial class MilleRRS : RRS {
        /// <summary>
        /// Every transaction and raw COPY stream in this class is begun on this connection, so it
        /// must already be open when a method runs. Npgsql allows only one transaction at a time on
        /// a connection.
        /// </summary>
        private NpgsqlConnection connection;
        public string UserId;
        public MilleRRS(NpgsqlConnection connection, Microsoft.Extensions.Logging.ILogger logger) : base(connection, logger, DB_TYPE.MILLE) {
            this.connection = connection;
        }
        public async override Task<Box> set_user_data(Box b) {
            Box return_value = new Box();

            // The lookups and the writes share one transaction, so if the second update fails, the
            // null-fill update before it is rolled back with it.
            using (var transaction = connection.BeginTransaction()) {
                NpgsqlCommand command = null;
                try {
                    using (command = GetNpgsqlCommand("", transaction)) {
                        // Without pa_medi nothing is read or written: the empty transaction is
                        // committed and an empty Box is returned.
                        if (b.Parameters.ContainsKey("pa_medi")) {
                            string query = "select data_upd from users where userid = @userid";
                            command.CommandText = query;
                            command.Parameters.AddWithValue("@userid", b.Parameters["pa_medi"]);
                            var reader = await command.ExecuteReaderAsync();
                            await reader.ReadAsync();
                            // HasRows is captured before closing, because the same command runs
                            // the next statement and the connection allows only one open reader at
                            // a time.
                            bool HasRows = reader.HasRows;
                            await reader.CloseAsync();
                            reader.Dispose();
                            // The command is reused, so its parameters are cleared before each new
                            // statement; otherwise stale values would travel with the next query.
                            command.Parameters.Clear();

                            // No row has this userid. Before inserting, check that no other user
                            // already holds the same ut_cf; any row found here must belong to a
                            // different userid.
                            if (!HasRows) {
                                query = "select userid from users where ut_cf = @ut_cf";
                                command.CommandText = query;
                                command.Parameters.AddWithValue("@ut_cf", b.Parameters["ut_cf"]);
                                reader = await command.ExecuteReaderAsync();
                                await reader.ReadAsync();
                                HasRows = reader.HasRows;

                                if ( !  HasRows ) {
                                    await reader.CloseAsync();
                                    reader.Dispose();
                                    command.Parameters.Clear();
                                    // provvisoria_pwd is fixed to 'N'. WHERE NOT EXISTS turns the
                                    // insert into a zero-row no-op if a row with this userid
                                    // appeared after the first lookup, instead of adding a second
                                    // one.
                                    query = @$"INSERT INTO users(data_upd, time_last, datapass, datalog, time_accesso, userid, nomeuser, cognomeuser, codice_regionale, indirizzo, citta, ut_cf, ut_usl, distretto_usl, nomepass, tipo_utente, parola, provvisoria_pwd, mw_attivazione, abilitazione)
                                        SELECT @data_upd, @time_last, @datapass, @datalog, @time_accesso, @userid, @nomeuser, @cognomeuser, @codice_regionale, @indirizzo, @citta, @ut_cf, @ut_usl, @distretto_usl, @nomepass, @tipo_utente, @parola, 'N', @mw_attivazione, @abilitazione
                                        WHERE NOT EXISTS (
                                            SELECT 1
                                            FROM users
                                            WHERE userid = @userid
                                        );";
                                    command.CommandText = query;

                                    // Timestamp fields arrive as strings and DateTime.Parse reads
                                    // them with the current culture. A missing or unparsable value
                                    // throws, and the catch logs it, rethrows it and leaves the
                                    // transaction uncommitted.
                                    command.Parameters.Add("@datalog", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["datalog"]);
                                    command.Parameters.Add("@time_accesso", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["time_accesso"]);
                                    command.Parameters.Add("@datapass", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["datapass"]);
                                    command.Parameters.Add("@time_last", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["time_last"]);
                                    command.Parameters.Add("@data_upd", NpgsqlDbType.Timestamp).Value = DateTime.Parse(b.Parameters["data_upd"]);


                                    // The incoming pa_medi becomes the userid of the new row.
                                    // Every key read below must be present in b.Parameters, or the
                                    // indexer throws.
                                    command.Parameters.Add("@userid", NpgsqlDbType.Varchar).Value = b.Parameters["pa_medi"];
                                    command.Parameters.Add("@nomeuser", NpgsqlDbType.Varchar).Value = b.Parameters["nomeuser"];
                                    command.Parameters.Add("@cognomeuser", NpgsqlDbType.Varchar).Value = b.Parameters["cognomeuser"];
                                    command.Parameters.Add("@codice_regionale", NpgsqlDbType.Varchar).Value = b.Parameters["codice_regionale"];
                                    command.Parameters.Add("@indirizzo", NpgsqlDbType.Varchar).Value = b.Parameters["indirizzo"];
                                    command.Parameters.Add("@citta", NpgsqlDbType.Varchar).Value = b.Parameters["citta"];
                                    command.Parameters.Add("@ut_cf", NpgsqlDbType.Varchar).Value = b.Parameters["ut_cf"];
                                    command.Parameters.Add("@ut_usl", NpgsqlDbType.Varchar).Value = b.Parameters["ut_usl"];
                                    command.Parameters.Add("@distretto_usl", NpgsqlDbType.Varchar).Value = b.Parameters["distretto_usl"];
                                    command.Parameters.Add("@nomepass", NpgsqlDbType.Varchar).Value = b.Parameters["nomepass"];
                                    command.Parameters.Add("@tipo_utente", NpgsqlDbType.Varchar).Value = b.Parameters["tipo_utente"];
                                    command.Parameters.Add("@mw_attivazione", NpgsqlDbType.Varchar).Value = b.Parameters["mw_attivazione"];
                                    command.Parameters.Add("@abilitazione", NpgsqlDbType.Varchar).Value = b.Parameters["abilitazione"];
                                    command.Parameters.Add("@parola", NpgsqlDbType.Varchar).Value = b.Parameters["parola"];
                                    await command.ExecuteNonQueryAsync();



                                } else {

                                    // The reader is still on the conflicting row, so its userid
                                    // can be read for the message before the reader is closed.
                                    string UserId = reader.GetString(0);
                                    await reader.CloseAsync();
                                    reader.Dispose();

                                    this.LogError($"set_user_data: Cannot insert a new user because another with the same ut_cf {b.Parameters["ut_cf"]} exists but with differnt userid: " + UserId);

                                    // Throwing inside the try hands control to the catch below,
                                    // which logs again with the command text and rethrows; the
                                    // transaction is disposed without a commit.
                                    throw new Exception($"set_user_data: Cannot insert a new user because another with the same ut_cf {b.Parameters["ut_cf"]} exists but with differnt userid: {UserId}");
                                }
                            }
                            else { // if HasRows 

                                // First update: these three columns are filled only where they are
                                // currently NULL, so values already stored are kept whatever the
                                // incoming data_upd is.
                                var toCheck = new List<string> { "mw_attivazione", "abilitazione", "parola" };

                                // Column names come from the fixed list and only the values are
                                // bound. For index 0 the generated fragment is mw_attivazione =
                                // (CASE WHEN c.mw_attivazione is NULL THEN @param0 ELSE
                                // c.mw_attivazione END).
                                query = $@"UPDATE users as c SET " + string.Join(", ", toCheck.Select((key, i) => $"{key} = (CASE WHEN c.{key} is NULL THEN @param{i} ELSE c.{key} END)")) + " WHERE userid = @userid";

                                command.CommandText = query;

                                for (int i = 0; i < toCheck.Count; i++) {
                                    command.Parameters.AddWithValue($"@param{i}", b.Parameters[toCheck[i]]);
                                }
                                command.Parameters.AddWithValue($"@userid", b.Parameters["pa_medi"]);

                                await command.ExecuteNonQueryAsync();
                                command.Parameters.Clear();


                                // Second update: these nine columns are overwritten and time_last
                                // is stamped only when the stored data_upd is older than the
                                // incoming one. If the stored value is equal or newer, zero rows
                                // change and only the null-fill above takes effect. mw_attivazione
                                // and abilitazione are in both lists, so a newer record ends up
                                // with the incoming values anyway.
                                List<string> toUpdate = new List<string> { "codice_regionale", "ut_usl", "distretto_usl", "ut_cf", "indirizzo", "citta", "data_upd", "mw_attivazione", "abilitazione" };

                                // The @paramN names are reused here with new meanings, which is
                                // why the parameters were cleared after the first update.
                                query = "UPDATE users SET " + string.Join(", ", toUpdate.Select((col, i) => $"{col} = @param{i}")) + $", time_last = now_ts() WHERE data_upd < @data_upd AND userid = @userid";
                                command.CommandText = query;

                                for (int i = 0; i < toUpdate.Count; i++) {
                                    var col = toUpdate[i];
                                    var val = b.Parameters[col];
                                    command.Parameters.AddWithValue($"@param{i}", val);
                                }
                                // data_upd is bound as the raw string, both for the SET (as
                                // @param6) and for the comparison, whereas the insert path parses
                                // it first.
                                command.Parameters.AddWithValue("@data_upd", b.Parameters["data_upd"]);
                                command.Parameters.AddWithValue("@userid", b.Parameters["pa_medi"]);

                                await command.ExecuteNonQueryAsync();
                            }
                        } //if userid is present
                    }

                    await transaction.CommitAsync();
                   
                } catch (Exception e) {
                   
                    // command is still null if GetNpgsqlCommand itself failed, hence the
                    // null-conditional; otherwise the last CommandText set is logged so the
                    // failing statement can be identified.
                    LogMultiLineError("set_user_data",e.Message, command?.CommandText, e.StackTrace.ToString());

                    throw e;
                }
            }

            return return_value;
        }
        /// <summary>
        /// Answers 'ok', 'privacy' or 'unknown_doctor' in 'result' for a patient_code and pa_medi
        /// pair, using only reads and no transaction.
        /// </summary>
        public async override Task<Box> check_doctor_download_rights(Box b) {

            NpgsqlCommand command = null;
            string patient_code = b.Parameters["patient_code"];
            string pa_medi, userid;

            pa_medi = userid = b.Parameters["pa_medi"];



            Box return_value = new Box();

            // 'ok' is the default; only the two branches below can replace it.
            return_value.Parameters["result"] = "ok";

            try {
                // Each active authorization on the patient maps to a digit (esterni 3,
                // collaboratori 2, otherwise 1) and MAX takes the highest. Single-digit text
                // compares like numbers, so titolare plus collaboratori gives '2'. An aggregate
                // without GROUP BY returns exactly one row, NULL when nothing matches, so the read
                // below needs no row check.
                string query = "SELECT MAX(CASE WHEN a.tipo= 'esterni' THEN  '3' ELSE CASE WHEN a.tipo = 'collaboratori' THEN '2' ELSE '1' END END)  from autorizzazioni a WHERE a.tipo IN('titolare','collaboratori','esterni') AND a.attivata = '1' AND a.codice = @patient_code;";

                using (command = GetNpgsqlCommand(query)) {
                    command.Parameters.AddWithValue("@patient_code", patient_code);
                    var reader = await command.ExecuteReaderAsync();
                    await reader.ReadAsync();

                    if (!reader.IsDBNull(0)) {

                        string requestedPrivacyLevel = reader.GetString(0);

                        // '1' means only titolare rows are active, so the result becomes
                        // 'privacy'; '2' or '3' leave 'ok'.
                        if (requestedPrivacyLevel == "1") {
                            return_value.Parameters["result"] = "privacy";
                        }
                        reader.Close();

                    } else {  // mwcode does not exists


                        // No active authorization exists: fall back to checking that pa_medi names
                        // a known user. The @patient_code parameter stays on the reused command,
                        // and only @pa_medi is added.
                        reader.Close();

                        command.CommandText = "select rrs_attivazione  from users where pa_medi = @pa_medi;";
                        command.Parameters.AddWithValue("@pa_medi", pa_medi);

                        reader = await command.ExecuteReaderAsync();
                        await reader.ReadAsync();

                        // Only the existence of a row matters; the rrs_attivazione value itself is
                        // never read.
                        if (!reader.HasRows) {
                            return_value.Parameters["result"] = "unknown_doctor";
                        }

                        reader.Close();
                    }
                }


            } catch (Exception e) {
                LogMultiLineError("check_doctor_download_rights", e.Message, command?.CommandText, e.StackTrace.ToString());

                throw e;
            }

            return return_value;
        }
        /// <summary>
        /// Removes a user and related rows only when no nos_002 row has it as pa_medi. Otherwise it
        /// logs the patient count and deletes nothing. Either way the transaction is committed and
        /// an empty Box is returned.
        /// </summary>
        public async override Task<Box> delete_doctor(Box b) {
            NpgsqlCommand command = null;
            Box return_value = new Box();

            using (var transaction = connection.BeginTransaction()) {
                try {
                    string query = "SELECT COUNT(*) FROM nos_002 WHERE pa_medi = @userid";

                    using (command = GetNpgsqlCommand(query)) {
                        command.Parameters.AddWithValue("@userid", b.Parameters["userid"]);
                        using (var reader = await command.ExecuteReaderAsync()) {
                            await reader.ReadAsync();
                            // COUNT(*) always yields one row, so the read needs no check.
                            if (reader.GetInt16(0) == 0) {
                                // The reader is closed first because the same command then runs
                                // the multi-statement delete on this connection.
                                reader.Close();
                                // The FAMIGLIE delete is not limited to this user: it removes
                                // every family that has no matching nos_002 row.
                                command.CommandText = @"DELETE FROM USERS          WHERE userid  = @userid;
                                                     DELETE FROM GETTONI        WHERE info_id = @userid;
                                                     DELETE FROM APP_QUEUE      WHERE RECEIVER_ID = @userid;
                                                     DELETE FROM DELSTORY       WHERE CODICE IN (SELECT CODICE FROM nos_002 WHERE pa_medi = @userid);
                                                     DELETE FROM FAMIGLIE       WHERE COD_FAM IN (SELECT F.COD_FAM FROM FAMIGLIE F LEFT OUTER JOIN  NOS_002 N ON N.COD_FAM = F.COD_FAM WHERE N.CODICE IS NULL);
                                                     DELETE FROM USER_OPZIONI   WHERE userid  = @userid;";

                                await command.ExecuteNonQueryAsync();

                                LogDebug("delete_doctor: '" + b.Parameters["userid"] + "'");

                            } else {
                                LogDebug($"delete_doctor: Not removed Doctor with userid: '{b.Parameters["userid"]}' because there are n°{reader.GetInt16(0)} patients.");
                            }

                        }
                    }

                    await transaction.CommitAsync();

                } catch (Exception e) {
                    LogMultiLineError("delete_doctor", e.Message, command?.CommandText, e.StackTrace.ToString());

                    throw e;
                }
            }
            return return_value;
        }
        /// <summary>
        /// Two modes, chosen by keys in b. With 'rete' it returns users sharing a public-access
        /// group with the given userid; otherwise it returns the doctor list. Results are keyed by
        /// userid, and the Box comes back empty when the users table is missing.
        /// </summary>
        public async override Task<Box> get_list_doctors(Box b) {
            NpgsqlCommand command = null;
            Box return_value = new Box();

            string query;

            // The default excludes rows whose sono_ospite is 'S', with NULL counted as 'N'. The
            // presence of a 'sono_ospite' key in b, whatever its value, flips the filter to only
            // 'S' rows.
            string checkSonoOspite = "coalesce(sono_ospite, 'N') <> 'S'";

            if (b.Parameters.ContainsKey("sono_ospite")) {
                checkSonoOspite = "coalesce(sono_ospite, 'N') = 'S'";
            }

            try {
                if (b.Parameters.ContainsKey("rete")) {
                                        
                    // When the link table exists, groups are many-to-many: a user matches if it
                    // shares any accesso_pubblico in users_accessi_pubblici with the given userid,
                    // and the given user is included.
                    if (Tools.checkTableExists(connection, "users_accessi_pubblici")) {

                        query =
                            @"SELECT DISTINCT u.accesso_pubblico, u.userid
                                    FROM users u
                                    JOIN users_accessi_pubblici us ON u.userid = us.userid
                                    JOIN users_accessi_pubblici uap ON uap.accesso_pubblico = us.accesso_pubblico
                                    JOIN users u2 ON uap.userid = u2.userid
                                    WHERE u2.userid = @userid;";

                    } else {
                        // The fallback uses the single accesso_pubblico column and matches NULL to
                        // NULL explicitly, so all users without a value share one group.
                        query = @"SELECT   u.accesso_pubblico, u.userid  FROM users u
                                       JOIN users u1 on u.accesso_pubblico = u1.accesso_pubblico or (u.accesso_pubblico is null and u1.accesso_pubblico is null) where u1.userid = @userid;";
                    }

                    using (command = GetNpgsqlCommand(query)) {
                        command.Parameters.AddWithValue("@userid", b.Parameters["userid"]);
                        using var reader = await command.ExecuteReaderAsync();

                        while (await reader.ReadAsync()) {
                            // The value is accesso_pubblico, or '' for NULL. A user reached
                            // through several shared groups yields several rows, and the last one
                            // read wins.
                            return_value.Parameters[reader.GetString(1)] = reader.IsDBNull(0) ? "" : reader.GetString(0);
                        }
                    }
                } else if (Tools.checkTableExists(connection, "users")) {
                    // Keeps only tipo_utente 'T', minus two fixed userids, filtered by the
                    // sono_ospite clause chosen above. coalesce keeps GetString from reading NULL
                    // names.
                    query = "SELECT coalesce(nomeuser, '') , coalesce(cognomeuser,''), userid FROM users WHERE  " +
                                 checkSonoOspite + " AND tipo_utente = 'T' and userid <> '0000009' AND userid <> '0000008'";

                    using (command = GetNpgsqlCommand(query)) {
                        using var reader = await command.ExecuteReaderAsync();

                        while (await reader.ReadAsync()) {
                            // The value is surname first: nomeuser 'N' and cognomeuser 'C' give 'C
                            // N'.
                            return_value.Parameters[reader.GetString(2)] = reader.GetString(1) + " " + reader.GetString(0);
                        }
                    }
                }


            } catch (Exception e) {
                LogMultiLineError("get_list_doctors", e.Message, command?.CommandText, e.StackTrace.ToString());

                throw e;
            }


            return return_value;
        }

        public async override Task<Box> get_id_sincro(Box b) {
            Box return_value = new Box();


            NpgsqlCommand command = null;

            // COALESCE turns a NULL id_sincro into '', so a user that exists always yields a
            // string.
            string query = "SELECT COALESCE(id_sincro,'') FROM users WHERE userid = @userid";


            try {
                using (command = GetNpgsqlCommand(query)) {
                    command.Parameters.AddWithValue("@userid", b.Parameters["userid"]);
                    using (var reader = await command.ExecuteReaderAsync()) {
                        await reader.ReadAsync();

                        // An unknown userid does not throw. It is logged and reported through
                        // 'Error' plus a 'now_ts' of 'Error', and 'id_sincro' stays unset.
                        if (reader.HasRows) {
                            return_value.Parameters["id_sincro"] = reader.GetString(0);
                        } else {
                            this.LogError("Userid: " + b.Parameters["userid"] + " is not present on users's table.");
                            return_value.Parameters["Error"] = "Userid: " + b.Parameters["userid"] + " is not present on users's table.";
                            return_value.Parameters["now_ts"] = "Error";
                        }

                    }
                }


            } catch (Exception e) {
                LogMultiLineError("get_id_sincro", e.Message, command?.CommandText, e.StackTrace.ToString());

                throw e;
            }


            return return_value;
        }

        /// <summary>
        /// Stamps a user's id_sincro and time_sincro in a single statement outside any transaction.
        /// Rows whose current id_sincro starts with 'NoSync' are left unchanged, and nothing
        /// reports whether a row was updated.
        /// </summary>
        public async override Task<Box> write_id_sincro(Box b) {
            Box return_value = new Box();


            NpgsqlCommand command = null;

            try {
                using (command = GetNpgsqlCommand("")) {

                    ShortGuid newGuid;
                    // The caller's id_sincro is written as given only when 'set_id_sincro' is also
                    // present; otherwise a fresh random Guid is used. The string passes through
                    // the ShortGuid conversion, so a value not in its text form throws here and is
                    // logged and rethrown.
                    if ((b.Parameters.ContainsKey("set_id_sincro")) && b.Parameters.ContainsKey("id_sincro")) {
                        newGuid = (ShortGuid)b.Parameters["id_sincro"];
                    } else {
                        newGuid = (ShortGuid)Guid.NewGuid();
                    }

                    // A missing, null or empty time_sincro is replaced by the local time,
                    // formatted to milliseconds with the invariant culture. This modifies b
                    // itself.
                    if ((!b.Parameters.ContainsKey("time_sincro")) || b.Parameters["time_sincro"] == null || b.Parameters["time_sincro"] == "") {
                        b.Parameters["time_sincro"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    }

                    // Without a caller id_sincro the new value is written whatever is stored,
                    // NoSync rows aside, and is returned to the caller.
                    if ((!b.Parameters.ContainsKey("id_sincro"))) {
                        return_value.Parameters["id_sincro"] = newGuid;
                        string query = $"UPDATE users SET id_sincro = '{newGuid}' , time_sincro = @time_sincro  WHERE userid = @userid AND COALESCE( id_sincro, '') NOT LIKE 'NoSync%'";

                        command.CommandText = query;

                    } else {

                        // With a caller id_sincro the write happens only if the stored value
                        // differs from it. With set_id_sincro this pushes the caller's value;
                        // without it, a new random value replaces a stored one the caller no
                        // longer matches. No id is returned in this branch.
                        command.CommandText =
                        $"UPDATE users SET id_sincro = '{newGuid}' , time_sincro = @time_sincro WHERE userid = @userid AND COALESCE ( id_sincro, '' ) <> @id_sincro AND COALESCE( id_sincro, '') NOT LIKE 'NoSync%'";
                        command.Parameters.AddWithValue("@id_sincro", b.Parameters["id_sincro"]);
                    }

                    // Unknown sends the time string untyped, so the server infers its type from
                    // the time_sincro column it is assigned to.
                    command.Parameters.Add("@time_sincro", NpgsqlDbType.Unknown).Value = b.Parameters["time_sincro"];
                    command.Parameters.AddWithValue("@userid", b.Parameters["userid"]);

                    await command.ExecuteNonQueryAsync();
                }
            } catch (Exception e) {
                LogMultiLineError("write_id_sincro", e.Message, command?.CommandText, e.StackTrace.ToString());

                throw e;
            }
            return return_value;
        }
        /// <summary>
        /// Inserts one gettoni row per entry of b.Codes, with the key as info_id and the value as
        /// gettone_id; origine, tipo and time_rilascio come from b.Parameters. 'nRecordsInsert'
        /// reports how many rows were actually added.
        /// </summary>
        public async override Task<Box> insert_tokens(Box b) {
            // Tokens
            NpgsqlCommand command = null;
            int nRecordsInsert = 0;
            Box return_value = new Box();

            using (var transaction = connection.BeginTransaction()) {
                try {
                    using (command = GetNpgsqlCommand("", transaction)) {
                        string query;

                        // NOT EXISTS skips a gettone_id that is already stored, adding 0 to the
                        // count. A gettone_id repeated within the batch is skipped too, since
                        // earlier inserts are visible inside the transaction.
                        query =
                            @"INSERT INTO gettoni(gettone_id, origine, tipo, info_id, time_rilascio ) SELECT  @gettone_id, @origine, @tipo, @info_id, @time_rilascio WHERE NOT EXISTS ( SELECT 1 FROM gettoni  WHERE gettone_id = @gettone_id);";

                        command.CommandText = query;

                        // Parameters are declared once with fixed types, and only their values
                        // change from row to row.
                        command.Parameters.Add("@time_rilascio", NpgsqlDbType.Timestamp);
                        command.Parameters.Add("@gettone_id", NpgsqlDbType.Varchar);
                        command.Parameters.Add("@origine", NpgsqlDbType.Varchar);
                        command.Parameters.Add("@tipo", NpgsqlDbType.Varchar);
                        command.Parameters.Add("@info_id", NpgsqlDbType.Varchar);

                        foreach (string code in b.Codes.Keys) {
                            // time_rilascio is reparsed on each pass. An unparsable value throws
                            // on the first row, the transaction is never committed, and no count
                            // is returned.
                            command.Parameters["@time_rilascio"].Value = DateTime.Parse(b.Parameters["time_rilascio"]);
                            command.Parameters["@gettone_id"].Value = b.Codes[code];
                            command.Parameters["@origine"].Value = b.Parameters["origine"];
                            command.Parameters["@tipo"].Value = b.Parameters["tipo"];
                            command.Parameters["@info_id"].Value = code;
                            // Example: Codes {A: t1, B: t2} with t1 already stored adds 0 then 1,
                            // so nRecordsInsert is '1'. An empty Codes commits nothing and returns
                            // '0'.
                            nRecordsInsert += await command.ExecuteNonQueryAsync();
                        }
                    }

                    await transaction.CommitAsync();

                } catch (Exception e) {
                    LogMultiLineError("insert_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());
                    
                    throw e;
                }
            }
            return_value.Parameters["nRecordsInsert"] = nRecordsInsert.ToString();

            return return_value;

        }

        /// <summary>
        /// Deletes gettoni rows either by owner (info_id) and tipo, or by an explicit list of
        /// gettone_id values, in one transaction. The number of affected rows is returned in
        /// 'RecordsDeleted'.
        /// </summary>
        public async override Task<Box> delete_tokens(Box b) {
            Box return_value = new Box();

            DateTime start = System.DateTime.Now;
            NpgsqlCommand command = null;

            using (var transaction = connection.BeginTransaction()) {
                try {
                    string query;
                    string info_id = null;
                    string[] removedTokens = null;
                    // The owner-based delete runs only for tipo 9, 4, 2 or 1 with info_id present
                    // and no removed_tokens. Every other combination falls to the list-based
                    // delete, which then needs 'removed_tokens' or the indexer throws.
                    if (b.Parameters.ContainsKey("tipo") && (b.Parameters["tipo"] == "9" || b.Parameters["tipo"] == "4" || b.Parameters["tipo"] == "2" || b.Parameters["tipo"] == "1")) {
                        if (b.Parameters.ContainsKey("info_id") && !b.Parameters.ContainsKey("removed_tokens")) {
                            string token_type = b.Parameters["tipo"];
                            info_id = b.Parameters["info_id"];
                            int minuti = 0;
                            // minuti limits the delete to tokens released at least that many
                            // minutes ago; 0 or a missing key means no age limit. A non-integer
                            // value throws in int.Parse.
                            if (b.Parameters.ContainsKey("minuti")) {
                                minuti = int.Parse(b.Parameters["minuti"]);
                            }

                            // For tipo '2', info_id is taken as a pa_medi, and tokens are removed
                            // for every codice in nos_002 that belongs to it. With minuti 30 the
                            // appended clause reads AND time_rilascio <= NOW() - INTERVAL '30
                            // minutes'.
                            if (token_type == "2") {
                                query =
                                    $"DELETE  FROM GETTONI WHERE info_id IN (SELECT codice FROM nos_002 WHERE pa_medi = @info_id)  AND tipo = '{token_type}'" + (minuti != 0 ? "  AND time_rilascio <= NOW() - INTERVAL '" + minuti.ToString() + " minutes'" : "");

                            } else {
                                // token_type here can only be one of the four literals accepted by
                                // the guard above.
                                query = $"DELETE FROM GETTONI WHERE  info_id = @info_id AND tipo = '{token_type}'" + (minuti != 0 ? "  AND time_rilascio <= NOW() - INTERVAL '" + minuti.ToString() + " minutes'" : "");

                            }
                        } else {
                            // The list-based delete touches only origine 'E' rows whose gettone_id
                            // is in the parsed list.
                            query = "delete from gettoni where origine = 'E' and gettone_id = ANY(@removed_tokens)";
                            removedTokens = ParseTokenList(b.Parameters["removed_tokens"]);
                            this.LogDebug("delete_tokens tokens: " + b.Parameters["removed_tokens"]);
                        }
                    } else {
                        query = "delete from gettoni where origine = 'E' and gettone_id = ANY(@removed_tokens)";
                        removedTokens = ParseTokenList(b.Parameters["removed_tokens"]);
                        this.LogDebug("delete_tokens tokens: " + b.Parameters["removed_tokens"]);
                    }

                    // Only the parameters the chosen query references are bound: @info_id for the
                    // owner delete, or the varchar array for the list delete.
                    using (command = GetNpgsqlCommand(query, transaction)) {
                        if (info_id != null) {
                            command.Parameters.AddWithValue("@info_id", info_id);
                        }
                        if (removedTokens != null) {
                            command.Parameters.Add("@removed_tokens", NpgsqlDbType.Array | NpgsqlDbType.Varchar).Value = removedTokens;
                        }
                        var count = await command.ExecuteNonQueryAsync();
                        return_value.Parameters["RecordsDeleted"] = count.ToString();
                    }
                    await transaction.CommitAsync();
                    // Timing and payload sizes are logged only after a successful commit.
                    LogInformation($"delete_tokens execution time: {System.DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");

                } catch (Exception e) {
                    LogMultiLineError("delete_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());
                    
                    throw e;
                }
            }
            return return_value;
        }
        /// <summary>
        /// Splits a comma-separated list in which items may be wrapped in single quotes, and a
        /// doubled quote inside quotes stands for one quote. Whitespace outside quotes is dropped,
        /// even between characters. Empty unquoted items are skipped, while '' yields an empty
        /// string. Example: "a, 'b''c' ,,''" gives [a, b'c, ""]. Null input gives an empty array,
        /// and an unterminated quote runs to the end of the input.
        /// </summary>
        private static string[] ParseTokenList(string list) {
            var items = new List<string>();
            var current = new StringBuilder();
            // quoted records that the current item had quotes, so an empty quoted item is still
            // emitted; inQuotes tracks whether the scan is inside a quoted section.
            bool quoted = false, inQuotes = false;
            list = list ?? "";
            for (int i = 0; i < list.Length; i++) {
                char c = list[i];
                if (inQuotes) {
                    if (c == '\'') {
                        // A quote followed by another quote is an escaped quote and consumes both
                        // characters; a lone quote closes the quoted section.
                        if (i + 1 < list.Length && list[i + 1] == '\'') { current.Append('\''); i++; } else { inQuotes = false; }
                    } else {
                        current.Append(c);
                    }
                } else if (c == '\'') {
                    inQuotes = true;
                    quoted = true;
                } else if (c == ',') {
                    if (quoted || current.Length > 0) items.Add(current.ToString());
                    current.Clear();
                    quoted = false;
                } else if (!char.IsWhiteSpace(c)) {
                    current.Append(c);
                }
            }
            // Flushes the last item, which has no trailing comma.
            if (quoted || current.Length > 0) items.Add(current.ToString());
            return items.ToArray();
        }
        /// <summary>
        /// Returns the origine 'E' gettoni of one tipo for one info_id. For most types the
        /// (gettone_id, time_rilascio) rows are streamed with COPY ... TO STDOUT BINARY and
        /// returned undecoded as Data["gettoni"], so the receiver must parse PostgreSQL's binary
        /// COPY format. tipo '9' returns only a release time instead.
        /// </summary>
        public override async Task<Box> get_emit_tokens(Box b) {
            NpgsqlCommand command = null;
            Box return_value = new Box();

            DateTime start = System.DateTime.Now;

            using (var transaction = connection.BeginTransaction()) {
                try {
                    // Both keys are required; a missing one throws before any query runs.
                    string token_type = b.Parameters["tipo"];
                    string info_id = b.Parameters["info_id"];
                    string query;

                    if (token_type == "2") {
                        // 'filtered_codes' is compared case-insensitively. With 'yes', only
                        // patients whose codice is a key of b.Codes are included, each key quoted
                        // with single quotes doubled: keys A and O'B give 'A','O''B'.
                        if (b.Parameters.ContainsKey("filtered_codes") && b.Parameters["filtered_codes"].ToLower() == "yes") {
                            string codes = string.Join(",", b.Codes
                                .Select(code => $"'{code.Key.Replace("'", "''")}'"));
                            // BeginRawBinaryCopyAsync takes only the COPY command text, so values
                            // are inlined as literals with single quotes doubled.
                            query = $@"COPY( SELECT g.gettone_id, g.time_rilascio 
                                                    FROM gettoni g
                                                    JOIN pazienti p ON g.info_id = p.codice
                                                    JOIN nos_002 n ON p.codice = n.codice
                                                    WHERE g.tipo = '{token_type}'
                                                      AND g.origine = 'E'
                                                      AND n.pa_medi = '{info_id.Replace("'", "''")}'
                                                      AND p.codice IN ({codes})
                                                ) TO STDOUT BINARY;";

                        } else {
                            // Without the filter, the tokens of every nos_002 patient of this
                            // pa_medi are returned.
                            query =
                                $@"COPY( SELECT g.gettone_id, g.time_rilascio
                                                    FROM gettoni g
                                                    JOIN pazienti p ON g.info_id = p.codice
                                                    JOIN nos_002 n ON p.codice = n.codice
                                                    WHERE g.tipo = '{token_type}'
                                                      AND g.origine = 'E'
                                                      AND n.pa_medi = '{info_id.Replace("'", "''")}'
                                                ) TO STDOUT BINARY;";

                        }

                    } else if (token_type == "9") {
                        // Reads the time_rilascio of the first matching row, with NULL mapped to
                        // 1800-01-01; when no row matches, 'Time_rilascio' stays unset.
                        string pendig_new_message_query = "SELECT coalesce( time_rilascio, '1800-01-01' ) FROM gettoni WHERE tipo = '9' AND info_id = @info_id AND origine = 'E'";
                        DateTime secondsEllapsed = new DateTime(1800, 1, 1);

                        using (command = GetNpgsqlCommand(pendig_new_message_query)) {
                            command.Parameters.AddWithValue("@info_id", info_id);
                            using (var reader = command.ExecuteReader()) {
                                reader.Read();
                                if (reader.HasRows) {
                                    secondsEllapsed = reader.GetDateTime(0);
                                    return_value.Parameters["Time_rilascio"] = secondsEllapsed.ToString("yyyy-MM-dd HH:mm:ss");
                                }
                            }
                        }

                        DateTime now = DateTime.Now;
                        TimeSpan timeSpan = now.Subtract(secondsEllapsed);

                        double numeroMinuti = timeSpan.TotalMinutes;

                        // Returns before the COPY, the commit and the timing log; only reads were
                        // made, so the uncommitted transaction is simply disposed.
                        return return_value;

                    } else {
                        // For other types, an empty info_id drops the owner filter and returns the
                        // tipo's tokens for every owner, newest release first.
                        query = $"COPY(select gettone_id, time_rilascio from gettoni where {(info_id.Length > 0 ? "info_id = '" + info_id.Replace("'", "''") + "'  and " : " ")} tipo =  '{token_type.Replace("'", "''")}'  and origine = 'E'  order by time_rilascio DESC )  to STDout  BINARY;";
                    }

                    // The whole COPY output is buffered into one ByteString before the stream is
                    // disposed, so memory use grows with the number of matching rows.
                    using (var stream = await this.connection.BeginRawBinaryCopyAsync(query)) {
                        return_value.Parameters["tipo"] = token_type;
                        return_value.Parameters["info_id"] = info_id;
                        return_value.Data["gettoni"] = Google.Protobuf.ByteString.FromStream(stream);
                    }

                    await transaction.CommitAsync();
                    this.LogInformation($"get_emit_tokens token_type: '{b.Parameters["tipo"].ToString()}' '{MillewinDB.token.TokeName[b.Parameters["tipo"]]}' execution time: {System.DateTime.Now - start} sizing in: {b.CalculateSize()} sizing out: {return_value.CalculateSize()}");


                } catch (Exception e) {

                    this.LogMultiLineError("get_emit_tokens", e.Message, command?.CommandText, e.StackTrace.ToString());
                    throw e;
                }
            }

            return return_value;
        }



    }
}
