/*
 * Holds, in one shared instance, the table metadata that the sync jobs read: column lists in
 * binary COPY order, key columns, the synchronised tables and the token type names. Lookups on
 * tables that are not listed fall back to defaults. The column list falls back to an empty string.
 * The keys fall back to the pair codice, rowid, which is how the cart_* tables and autorizzazioni
 * get their keys.
 */
namespace LibNewRRS;

/// <summary>
/// What the jobs know of the database's tables (sql/schema.sql): each table's columns, in the
/// order of the binary COPY payloads, its keys, and which tables are synchronised.
/// </summary>
public class MillewinDB
{
    /// <summary>
    /// Built once, when the type is first used; every GetIstance call returns this same object, so
    /// all callers share its public List_Sincro_Tables array.
    /// </summary>
    private static readonly MillewinDB istance = new MillewinDB();

    public static MillewinDB GetIstance() => istance;

    /// <summary>
    /// Maps a token type code, given as text, to a readable name; only the four listed codes have
    /// one.
    /// </summary>
    public static class token
    {
        public static readonly Dictionary<string, string> TokeName = new Dictionary<string, string> {
            { "1", "sync" }, { "2", "patient" }, { "4", "doctor" }, { "9", "new message" }
        };
    }

    // In this order check_patients merges them: delstory remaps pb_code in the cart_* tables that
    // come after it.
    public string[] List_Sincro_Tables = {
        "pazienti", "nos_002", "famiglie", "delstory", "cart_immagini", "cart_certif", "cart_terap", "cart_accert",
        "cart_riabil", "cart_consig", "cart_descriz", "cart_problemi", "app_queue"
    };

    /// <summary>
    /// Each value is one comma-separated string whose order matches the fields of the table's
    /// binary COPY rows; in cart_terap, for example, pb_code is the third field.
    /// </summary>
    private static readonly Dictionary<string, string> columns = new Dictionary<string, string> {
        { "gettoni", "gettone_id,origine,tipo,info_id,time_rilascio" },
        { "pazienti", "codice,cognome,nome,nascita,codice_fiscale,comune_di_nascita,pa_convenzione,decesso,data_upd,time_last" },
        { "nos_002", "codice,pa_medi,pa_drevoca,cod_fam,data_upd,time_last" },
        { "famiglie", "cod_fam,time_last" },
        { "delstory", "ds_id,tabella,riga_id,userid,codice,accorpato_su,data_upd,time_last" },
        { "cart_immagini", "codice,rowid,tabella,tipo,note,numero,indirizzo,data_upd,time_last" },
        { "cart_certif", "codice,rowid,pb_code,ce_des,data_upd,time_last" },
        { "cart_terap", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_accert", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_riabil", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_consig", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_descriz", "codice,rowid,pb_code,data_upd,time_last" },
        { "cart_problemi", "codice,rowid,pb_code,data_upd,time_last" },
        { "app_queue", "rowid,patient_id,receiver_id,stato,date_upd,time_last" },
        { "users", "userid,nomeuser,cognomeuser,codice_regionale,indirizzo,citta,ut_cf,ut_usl,distretto_usl,nomepass,tipo_utente,parola,provvisoria_pwd,mw_attivazione,abilitazione,pa_medi,rrs_attivazione,id_sincro,time_sincro,sono_ospite,accesso_pubblico,datapass,datalog,time_accesso,data_upd,time_last" },
        { "users_accessi_pubblici", "userid,accesso_pubblico" },
        { "accessi_pubblici", "accesso_pubblico,tipo_rete" },
        { "autorizzazioni", "codice,rowid,tipo,attivata" },
        { "crossage", "rowid,userid,agenda_id,time_last" },
        { "agendae", "rowid,time_last" },
        { "agenda", "rowid,agenda_id,time_last" },
        { "phone", "rowid,utente,time_last" },
        { "ut_story", "userid,time_last" },
        { "user_opzioni", "userid,opzione,time_last" }
    };

    /// <summary>
    /// Lists only the tables whose key is not codice plus rowid; users_accessi_pubblici and
    /// user_opzioni have two-column keys. autorizzazioni and every cart_* table are absent, so
    /// get_Table_Keys gives them the default pair.
    /// </summary>
    private static readonly Dictionary<string, string[]> keys = new Dictionary<string, string[]> {
        { "gettoni", new[] { "gettone_id" } },
        { "pazienti", new[] { "codice" } },
        { "nos_002", new[] { "codice" } },
        { "famiglie", new[] { "cod_fam" } },
        { "delstory", new[] { "ds_id" } },
        { "app_queue", new[] { "rowid" } },
        { "users", new[] { "userid" } },
        { "users_accessi_pubblici", new[] { "userid", "accesso_pubblico" } },
        { "accessi_pubblici", new[] { "accesso_pubblico" } },
        { "crossage", new[] { "rowid" } },
        { "agendae", new[] { "rowid" } },
        { "agenda", new[] { "rowid" } },
        { "phone", new[] { "rowid" } },
        { "ut_story", new[] { "userid" } },
        { "user_opzioni", new[] { "userid", "opzione" } }
    };

    /// <summary>
    /// Returns the field itself, so the caller sees, and could change, the one shared array.
    /// </summary>
    public string[] get_List_Sincro_Tables() => List_Sincro_Tables;

    /// <summary>
    /// An unlisted table, such as a name with a _memory suffix, yields an empty string rather than
    /// an exception.
    /// </summary>
    public string get_DDL_Columns(string table) => columns.GetValueOrDefault(table, "");

    // The per-patient row tables (cart_*, autorizzazioni) are keyed by codice, then rowid.
    public string[] get_Table_Keys(string table) => keys.GetValueOrDefault(table, new[] { "codice", "rowid" });

    /// <summary>
    /// Creates this session's "<table>_memory" table, with the table's columns, when it does not
    /// exist yet.
    /// </summary>
    public string get_DDL_PostgresTemporary(string table) => $"CREATE TEMPORARY TABLE IF NOT EXISTS {table}_memory (LIKE {table});";
}
