/*
 * Stand-in part of the data set of the class library Oklabi_NET: tables of a data set in an
 * SQLite file or a PostgreSQL schema, written and read by one ADO.NET writer and reader:
 * bestand(version, srs, fbl, lokal, textpool), objekt(id, art[, lokale_id]),
 * attribut(objekt, name, wert) and with textpool textpool(nr, text), where attribut.wert holds nr.
 * The database export and import take the key=value lines that the program's executors build.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Npgsql;

namespace Oklabi_NET
{
    public partial class Bestand
    {
        private static Bestand LeseSqlite( string datei )
        {
            using( SqliteConnection verbindung = new SqliteConnection( "Data Source=" + datei + ";Version=3;FailIfMissing=True" ) )
            {
                verbindung.Open();
                return LeseTabellen( verbindung, "" );
            }
        }

        /// <summary>
        /// Writes the SQLite file; the settings SQLiteMitLokalenIds and SQLiteMitTextFremdschluesseln
        /// shape the tables.
        /// </summary>
        private void SchreibeSqlite( string datei, List<Objekt> auswahl, string fblText, Fortschrittswaechter fortschritt )
        {
            using( SqliteConnection verbindung = new SqliteConnection( "Data Source=" + datei + ";Version=3" ) )
            {
                verbindung.Open();
                SchreibeTabellen( verbindung, "", auswahl, fblText, srs,
                    Umgebung.GibEinstellung<bool>( eEinstellung.SQLiteMitLokalenIds ),
                    Umgebung.GibEinstellung<bool>( eEinstellung.SQLiteMitTextFremdschluesseln ), fortschritt );
            }
        }

        /// <summary>
        /// Reads a data set from the tables of the schema given in the parameter lines (server,
        /// port, datenbank, schema, user, password).
        /// </summary>
        public static Bestand Importiere( string parameter, Profil profil, Fortschrittswaechter fortschritt )
        {
            Dictionary<string, List<string>> paras = LeseParameter( parameter );
            using( NpgsqlConnection verbindung = Verbinde( paras ) )
            {
                Bestand bestand = LeseTabellen( verbindung, Bezeichner( Gib( paras, "schema", "public" ) ) + "." );
                bestand.Bereinige( profil, fortschritt );
                return bestand;
            }
        }

        /// <summary>
        /// Writes the data set into the schema given in the parameter lines, creating the schema
        /// and replacing its tables; the init scripts run before, the SQL scripts after. Returns the
        /// number of objects written.
        /// </summary>
        public int Exportiere( string parameter, Fachbedeutungsliste fbliste, Profil profil, Fortschrittswaechter fortschritt )
        {
            Dictionary<string, List<string>> paras = LeseParameter( parameter );
            string schema = Bezeichner( Gib( paras, "schema", "public" ) );
            eKoordRefSys zielSrs = (eKoordRefSys)int.Parse( Gib( paras, "coordrefsys", "0" ) );
            List<Objekt> auswahl = GibAuswahl( profil, int.Parse( Gib( paras, "dimension", "3" ) ) );
            using( NpgsqlConnection verbindung = Verbinde( paras ) )
            {
                foreach( string skript in Alle( paras, "initscript" ) )
                {
                    FuehreAus( verbindung, null, File.ReadAllText( skript ) );
                }
                FuehreAus( verbindung, null, "CREATE SCHEMA IF NOT EXISTS " + schema );
                SchreibeTabellen( verbindung, schema + ".", auswahl,
                    GibFblText( fbliste ),
                    zielSrs != eKoordRefSys.krsU ? zielSrs : srs,
                    Gib( paras, "lokal", "false" ) == "true", Gib( paras, "textpool", "false" ) == "true", fortschritt );
                foreach( string skript in Alle( paras, "sqlscript" ) )
                {
                    FuehreAus( verbindung, null, File.ReadAllText( skript ) );
                }
            }
            return auswahl.Count;
        }

        private static Dictionary<string, List<string>> LeseParameter( string parameter )
        {
            Dictionary<string, List<string>> paras = new Dictionary<string, List<string>>();
            foreach( string zeile in parameter.Split( '\n' ) )
            {
                int gleich = zeile.IndexOf( '=' );
                if( gleich > 0 )
                {
                    string schluessel = zeile.Substring( 0, gleich );
                    if( !paras.ContainsKey( schluessel ) )
                    {
                        paras[schluessel] = new List<string>();
                    }
                    paras[schluessel].Add( zeile.Substring( gleich + 1 ) );
                }
            }
            return paras;
        }

        private static string Gib( Dictionary<string, List<string>> paras, string schluessel, string vorgabe )
        {
            return paras.ContainsKey( schluessel ) ? paras[schluessel][0] : vorgabe;
        }

        private static List<string> Alle( Dictionary<string, List<string>> paras, string schluessel )
        {
            return paras.ContainsKey( schluessel ) ? paras[schluessel] : new List<string>();
        }

        /// <summary>
        /// Opens the connection; encoding sets the client encoding and the encoding of the texts.
        /// </summary>
        private static NpgsqlConnection Verbinde( Dictionary<string, List<string>> paras )
        {
            NpgsqlConnectionStringBuilder aufbau = new NpgsqlConnectionStringBuilder
            {
                Host = Gib( paras, "server", "localhost" ),
                Port = int.Parse( Gib( paras, "port", "5432" ) ),
                Database = Gib( paras, "datenbank", null ),
                Username = Gib( paras, "user", null ),
                Password = Gib( paras, "password", null ),
            };
            if( Gib( paras, "encoding", "UTF8" ) == "LATIN1" )
            {
                aufbau.Encoding = "ISO-8859-1";
                aufbau.ClientEncoding = "LATIN1";
            }
            NpgsqlConnection verbindung = new NpgsqlConnection( aufbau.ConnectionString );
            verbindung.Open();
            return verbindung;
        }

        /// <summary>
        /// A schema name as a quoted SQL identifier.
        /// </summary>
        private static string Bezeichner( string name )
        {
            return "\"" + name.Replace( "\"", "\"\"" ) + "\"";
        }

        private static void FuehreAus( DbConnection verbindung, DbTransaction transaktion, string sql, params object[] werte )
        {
            using( DbCommand befehl = Befehl( verbindung, transaktion, sql, werte.Length ) )
            {
                for( int i = 0; i < werte.Length; i++ )
                {
                    befehl.Parameters[i].Value = werte[i] ?? DBNull.Value;
                }
                befehl.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A command with the parameters @p0 … @p(anzahl-1).
        /// </summary>
        private static DbCommand Befehl( DbConnection verbindung, DbTransaction transaktion, string sql, int anzahl )
        {
            DbCommand befehl = verbindung.CreateCommand();
            befehl.CommandText = sql;
            befehl.Transaction = transaktion;
            for( int i = 0; i < anzahl; i++ )
            {
                DbParameter parameter = befehl.CreateParameter();
                parameter.ParameterName = "p" + i;
                befehl.Parameters.Add( parameter );
            }
            return befehl;
        }

        private void SchreibeTabellen( DbConnection verbindung, string praefix, List<Objekt> auswahl, string fblText,
            eKoordRefSys zielSrs, bool lokal, bool textpool, Fortschrittswaechter fortschritt )
        {
            using( DbTransaction transaktion = verbindung.BeginTransaction() )
            {
                foreach( string tabelle in new[] { "bestand", "objekt", "attribut", "textpool" } )
                {
                    FuehreAus( verbindung, transaktion, "DROP TABLE IF EXISTS " + praefix + tabelle );
                }
                FuehreAus( verbindung, transaktion, "CREATE TABLE " + praefix + "bestand (version text, srs text, fbl text, lokal integer, textpool integer)" );
                FuehreAus( verbindung, transaktion, "CREATE TABLE " + praefix + "objekt (id text, art text" + ( lokal ? ", lokale_id integer)" : ")" ) );
                FuehreAus( verbindung, transaktion, "CREATE TABLE " + praefix + "attribut (objekt text, name text, wert text)" );
                if( textpool )
                {
                    FuehreAus( verbindung, transaktion, "CREATE TABLE " + praefix + "textpool (nr integer, text text)" );
                }
                FuehreAus( verbindung, transaktion, "INSERT INTO " + praefix + "bestand VALUES (@p0, @p1, @p2, @p3, @p4)",
                    version.GibText(), SrsName( zielSrs ), fblText, lokal ? 1 : 0, textpool ? 1 : 0 );

                Dictionary<string, int> texte = new Dictionary<string, int>();
                using( DbCommand objektBefehl = Befehl( verbindung, transaktion, "INSERT INTO " + praefix + "objekt VALUES (@p0, @p1"
                    + ( lokal ? ", @p2)" : ")" ), lokal ? 3 : 2 ) )
                using( DbCommand attributBefehl = Befehl( verbindung, transaktion, "INSERT INTO " + praefix + "attribut VALUES (@p0, @p1, @p2)", 3 ) )
                using( DbCommand textBefehl = Befehl( verbindung, transaktion, "INSERT INTO " + praefix + "textpool VALUES (@p0, @p1)", 2 ) )
                {
                    for( int i = 0; i < auswahl.Count; i++ )
                    {
                        objektBefehl.Parameters[0].Value = auswahl[i].Id;
                        objektBefehl.Parameters[1].Value = auswahl[i].Art;
                        if( lokal )
                        {
                            objektBefehl.Parameters[2].Value = i + 1;
                        }
                        objektBefehl.ExecuteNonQuery();
                        foreach( KeyValuePair<string, string> attribut in auswahl[i].Attribute )
                        {
                            string wert = attribut.Value;
                            if( textpool )
                            {
                                int nr;
                                if( !texte.TryGetValue( wert, out nr ) )
                                {
                                    nr = texte.Count + 1;
                                    texte[wert] = nr;
                                    textBefehl.Parameters[0].Value = nr;
                                    textBefehl.Parameters[1].Value = wert;
                                    textBefehl.ExecuteNonQuery();
                                }
                                wert = nr.ToString();
                            }
                            attributBefehl.Parameters[0].Value = auswahl[i].Id;
                            attributBefehl.Parameters[1].Value = attribut.Key;
                            attributBefehl.Parameters[2].Value = wert;
                            attributBefehl.ExecuteNonQuery();
                        }
                        MeldeFortschritt( fortschritt, i, auswahl.Count );
                    }
                }
                transaktion.Commit();
            }
        }

        private static Bestand LeseTabellen( DbConnection verbindung, string praefix )
        {
            List<string[]> kopf = Lese( verbindung, "SELECT version, srs, fbl, lokal, textpool FROM " + praefix + "bestand" );
            if( kopf.Count == 0 )
            {
                throw new Exception( "Tabelle " + praefix + "bestand ist leer" );
            }
            Bestand bestand = new Bestand( Version.Gib( kopf[0][0] ), LeseSrs( kopf[0][1] ), kopf[0][2].Length > 0 ? kopf[0][2] : null );
            bool lokal = kopf[0][3] == "1";
            bool textpool = kopf[0][4] == "1";

            Dictionary<string, string> texte = new Dictionary<string, string>();
            if( textpool )
            {
                foreach( string[] zeile in Lese( verbindung, "SELECT nr, text FROM " + praefix + "textpool" ) )
                {
                    texte[zeile[0]] = zeile[1];
                }
            }
            // Attributes belong to the first object of their id; a repeated id is a load error.
            Dictionary<string, Objekt> nachId = new Dictionary<string, Objekt>();
            foreach( string[] zeile in Lese( verbindung, "SELECT id, art FROM " + praefix + "objekt" + ( lokal ? " ORDER BY lokale_id" : "" ) ) )
            {
                Objekt objekt = new Objekt { Id = zeile[0], Art = zeile[1] };
                bestand.objekte.Add( objekt );
                if( !nachId.ContainsKey( objekt.Id ) )
                {
                    nachId[objekt.Id] = objekt;
                }
            }
            foreach( string[] zeile in Lese( verbindung, "SELECT objekt, name, wert FROM " + praefix + "attribut" ) )
            {
                Objekt zuId;
                if( nachId.TryGetValue( zeile[0], out zuId ) )
                {
                    zuId.Attribute.Add( new KeyValuePair<string, string>( zeile[1], textpool ? texte[zeile[2]] : zeile[2] ) );
                }
            }
            return bestand;
        }

        /// <summary>
        /// All rows of the query, each column as text.
        /// </summary>
        private static List<string[]> Lese( DbConnection verbindung, string sql )
        {
            List<string[]> zeilen = new List<string[]>();
            using( DbCommand befehl = Befehl( verbindung, null, sql, 0 ) )
            using( DbDataReader leser = befehl.ExecuteReader() )
            {
                while( leser.Read() )
                {
                    zeilen.Add( Enumerable.Range( 0, leser.FieldCount ).Select( i => Convert.ToString( leser.GetValue( i ) ) ).ToArray() );
                }
            }
            return zeilen;
        }
    }
}
