-- The tables and functions that LibNewRRS's jobs read and write.
-- Load it into an empty database: psql -d DATABASE -f schema.sql

-- Now, in the practice's time zone, as the sync times are kept.
CREATE FUNCTION now_ts() RETURNS timestamp LANGUAGE sql AS $$ SELECT now() AT TIME ZONE 'Europe/Rome' $$;

CREATE FUNCTION string(a text, b text, c text) RETURNS text LANGUAGE sql AS $$ SELECT concat(a, b, c) $$;

CREATE TABLE gettoni (gettone_id varchar(22) PRIMARY KEY, origine varchar, tipo varchar, info_id varchar, time_rilascio timestamp);

CREATE TABLE pazienti (codice varchar PRIMARY KEY, cognome varchar, nome varchar, nascita date, codice_fiscale varchar, comune_di_nascita varchar,
    pa_convenzione varchar, decesso date, data_upd timestamp, time_last timestamp DEFAULT now_ts());
CREATE TABLE nos_002 (codice varchar PRIMARY KEY, pa_medi varchar, pa_drevoca date, cod_fam varchar, data_upd timestamp, time_last timestamp DEFAULT now_ts());
CREATE TABLE famiglie (cod_fam varchar PRIMARY KEY, time_last timestamp DEFAULT now_ts());
CREATE TABLE delstory (ds_id varchar PRIMARY KEY, tabella varchar, riga_id varchar, userid varchar, codice varchar, accorpato_su varchar,
    data_upd timestamp, time_last timestamp DEFAULT now_ts());
CREATE TABLE cart_immagini (codice varchar, rowid varchar, tabella varchar, tipo varchar, note varchar, numero numeric, indirizzo varchar,
    data_upd timestamp, time_last timestamp DEFAULT now_ts(), PRIMARY KEY (codice, rowid));
CREATE TABLE cart_certif (codice varchar, rowid varchar, pb_code varchar, ce_des varchar, data_upd timestamp, time_last timestamp DEFAULT now_ts(),
    PRIMARY KEY (codice, rowid));
CREATE TABLE cart_terap (codice varchar, rowid varchar, pb_code varchar, data_upd timestamp, time_last timestamp DEFAULT now_ts(), PRIMARY KEY (codice, rowid));
CREATE TABLE cart_accert (LIKE cart_terap INCLUDING ALL);
CREATE TABLE cart_riabil (LIKE cart_terap INCLUDING ALL);
CREATE TABLE cart_consig (LIKE cart_terap INCLUDING ALL);
CREATE TABLE cart_descriz (LIKE cart_terap INCLUDING ALL);
CREATE TABLE cart_problemi (LIKE cart_terap INCLUDING ALL);
-- patient_id: the hex text of the patient code's latin1 bytes.
CREATE TABLE app_queue (rowid varchar PRIMARY KEY, patient_id varchar, receiver_id varchar, stato varchar, date_upd timestamp,
    time_last timestamp DEFAULT now_ts());

-- data_upd is text: set_user_data compares and sets it with text values.
CREATE TABLE users (userid varchar PRIMARY KEY, nomeuser varchar, cognomeuser varchar, codice_regionale varchar, indirizzo varchar, citta varchar,
    ut_cf varchar UNIQUE, ut_usl varchar, distretto_usl varchar, nomepass varchar, tipo_utente varchar, parola varchar, provvisoria_pwd varchar,
    mw_attivazione varchar, abilitazione varchar, pa_medi varchar, rrs_attivazione varchar, id_sincro varchar, time_sincro timestamp,
    sono_ospite varchar, accesso_pubblico varchar, datapass timestamp, datalog timestamp, time_accesso timestamp, data_upd text,
    time_last timestamp DEFAULT now_ts());
CREATE TABLE users_accessi_pubblici (userid varchar, accesso_pubblico varchar, PRIMARY KEY (userid, accesso_pubblico));
CREATE TABLE accessi_pubblici (accesso_pubblico varchar PRIMARY KEY, tipo_rete varchar);
CREATE TABLE autorizzazioni (codice varchar, rowid varchar, tipo varchar, attivata varchar, PRIMARY KEY (codice, rowid));

CREATE TABLE crossage (rowid varchar PRIMARY KEY, userid varchar, agenda_id varchar, time_last timestamp DEFAULT now_ts());
CREATE TABLE agendae (rowid varchar PRIMARY KEY, time_last timestamp DEFAULT now_ts());
CREATE TABLE agenda (rowid varchar PRIMARY KEY, agenda_id varchar, time_last timestamp DEFAULT now_ts());
CREATE TABLE phone (rowid varchar PRIMARY KEY, utente varchar, time_last timestamp DEFAULT now_ts());
CREATE TABLE ut_story (userid varchar PRIMARY KEY, time_last timestamp DEFAULT now_ts());
CREATE TABLE user_opzioni (userid varchar, opzione varchar, time_last timestamp DEFAULT now_ts(), PRIMARY KEY (userid, opzione));
