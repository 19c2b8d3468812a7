/*
 * Tests of the database jobs against PostgreSQL on this machine: import from and export to a
 * schema, with the connection read from OKSTRA_PGHOST, OKSTRA_PGPORT, OKSTRA_PGUSER and
 * OKSTRA_PGPASSWORT (default localhost, 5432, postgres, postgres). Each test works in a database
 * of its own, which it drops at the end.
 */
using System;
using Npgsql;
using Xunit;

namespace OKSTRAWerkzeug.Tests
{
    /// <summary>
    /// Each test follows one order: Datenbank creates a fresh database through the maintenance
    /// database postgres, Skript runs the program with options built by Verbindung, and Frage then
    /// reads the result back with one scalar query. The nested using blocks dispose the Skript
    /// before the database is dropped. The tests cover an import from a schema, exports to a named
    /// schema and to the default one, and three kinds of failure that end the batch.
    /// </summary>
    public class DatenbankTests
    {
        private static string Umgebung( string name, string vorgabe )
        {
            return Environment.GetEnvironmentVariable( name ) ?? vorgabe;
        }

        /// <summary>
        /// Read once, when the class is first used, so changing a variable during a run has no
        /// effect.
        /// </summary>
        private static readonly string Host = Umgebung( "OKSTRA_PGHOST", "localhost" );
        private static readonly string Port = Umgebung( "OKSTRA_PGPORT", "5432" );
        private static readonly string Benutzer = Umgebung( "OKSTRA_PGUSER", "postgres" );
        private static readonly string Passwort = Umgebung( "OKSTRA_PGPASSWORT", "postgres" );

        /// <summary>
        /// A new database for one test; Dispose drops it.
        /// </summary>
        private sealed class Datenbank : IDisposable
        {
            /// <summary>
            /// Format "N" gives 32 hex digits without hyphens, so the name is a valid unquoted
            /// identifier of 39 characters, below PostgreSQL's limit of 63.
            /// </summary>
            internal readonly string Name = "okstra_" + Guid.NewGuid().ToString( "N" );

            internal Datenbank()
            {
                // CREATE DATABASE cannot run inside the database it creates, so it runs through
                // postgres.
                Fuehre( "postgres", "CREATE DATABASE " + Name );
            }

            /// <summary>
            /// Builds the program's own option text, not an Npgsql string. No -port is added here,
            /// so callers pass it in weitere where they need it.
            /// </summary>
            internal string Verbindung( string weitere = "" )
            {
                return "-host " + Host + " -datenbank " + Name + " -username " + Benutzer + " -passwort " + Passwort + " " + weitere;
            }

            internal object Frage( string sql )
            {
                return Fuehre( Name, sql );
            }

            /// <summary>
            /// Pooling=false closes each session for real. A pooled session left open on the test
            /// database would make DROP DATABASE fail in Dispose.
            /// </summary>
            private static object Fuehre( string datenbank, string sql )
            {
                using( NpgsqlConnection verbindung = new NpgsqlConnection( "Host=" + Host + ";Port=" + Port + ";Username=" + Benutzer
                    + ";Password=" + Passwort + ";Database=" + datenbank + ";Pooling=false" ) )
                {
                    verbindung.Open();
                    return new NpgsqlCommand( sql, verbindung ).ExecuteScalar();
                }
            }

            public void Dispose()
            {
                Fuehre( "postgres", "DROP DATABASE IF EXISTS " + Name );
            }
        }

        [Fact]
        public void ImportAusPostgres()
        {
            using( Datenbank db = new Datenbank() )
            using( Skript skript = new Skript() )
            {
                db.Frage( "CREATE SCHEMA netz;"
                    + "CREATE TABLE netz.bestand (version text, srs text, fbl text, lokal integer, textpool integer);"
                    + "CREATE TABLE netz.objekt (id text, art text);"
                    + "CREATE TABLE netz.attribut (objekt text, name text, wert text);"
                    + "INSERT INTO netz.bestand VALUES ('2.016', 'krsUTM33N', 'Fachbedeutungen 1.1', 0, 0);"
                    + "INSERT INTO netz.objekt VALUES ('P9', 'Strassenpunkt'), ('S9', 'Strasse');"
                    + "INSERT INTO netz.attribut VALUES ('P9', 'Station', '12.5'), ('S9', 'Strassenklasse', 'K');" );
                // Reads the three tables of schema netz and writes them to x.xml in the working
                // folder of the Skript.
                skript.Starte( "-import " + db.Verbindung( "-schema netz -port " + Port ) + " -export -datei x.xml" );
                string xml = skript.Lies( "x.xml" );
                Assert.Contains( "<Bestand version=\"2.016\" srs=\"krsUTM33N\" fbl=\"Fachbedeutungen 1.1\">", xml );
                Assert.Contains( "<Objekt art=\"Strassenpunkt\" id=\"P9\">\n    <Attribut name=\"Station\">12.5</Attribut>", xml );
                Assert.Contains( "<Objekt art=\"Strasse\" id=\"S9\">\n    <Attribut name=\"Strassenklasse\">K</Attribut>", xml );
            }
        }

        /// <summary>
        /// The init script sees the client encoding and no tables yet, the SQL script the objects.
        /// </summary>
        [Fact]
        public void ExportNachPostgres()
        {
            using( Datenbank db = new Datenbank() )
            using( Skript skript = new Skript() )
            {
                // a.sql records client_encoding followed by the number of tables in s1 when it
                // runs. With LATIN1 and no tables yet, this gives "LATIN1" + "0" = "LATIN10".
                skript.Schreibe( "a.sql", "CREATE TABLE public.spur_a AS SELECT current_setting('client_encoding') || "
                    + "(SELECT count(*) FROM pg_tables WHERE schemaname = 's1') AS spur;" );
                skript.Schreibe( "b.sql", "CREATE TABLE public.spur_b AS SELECT count(*) AS spur FROM s1.objekt;" );
                skript.Starte( "-import -datei d.xml -export " + db.Verbindung( "-schema s1 -port " + Port )
                    + " -kodierung latin1 -dimension 2 -dbsrs UTM32N -lokaleid -textpool -initskript a.sql -sqlskript b.sql" );
                Assert.Equal( "LATIN10", db.Frage( "SELECT spur FROM spur_a" ) );
                // count(*) is bigint, so the expected value is the long 3L.
                Assert.Equal( 3L, db.Frage( "SELECT spur FROM spur_b" ) );
                Assert.Equal( "2.017 krsUTM32N 1 1", db.Frage( "SELECT version || ' ' || srs || ' ' || lokal || ' ' || textpool FROM s1.bestand" ) );
                // The geometry is stored in the text pool, and attribut.wert holds the pool number
                // as text.
                Assert.Equal( "3500000 5500000, 3501000 5501000", db.Frage(
                    "SELECT t.text FROM s1.attribut a JOIN s1.textpool t ON a.wert = t.nr::text WHERE a.objekt = 'S1' AND a.name = 'Geometrie'" ) );
                Assert.Equal( "P1,P2,S1", db.Frage( "SELECT string_agg(id, ',' ORDER BY lokale_id) FROM s1.objekt" ) );

                skript.Schreibe( "n.cte", "CTE;2.018;;\nStrasse;S7;Strassenklasse=A\n" );
                // Two exports run in one batch. The first goes to s1, and the second has no
                // -schema and goes to public.
                skript.Starte( "-import -datei n.cte -export " + db.Verbindung( "-schema s1" ) + " -import -datei n.cte -export " + db.Verbindung() );
                // "S7" + "2.018": s1 now holds only the new object and version, so the earlier
                // export's content was replaced.
                Assert.Equal( "S72.018", db.Frage( "SELECT string_agg(o.id, ',') || (SELECT version FROM s1.bestand) FROM s1.objekt o" ) );
                Assert.Equal( "S7=A", db.Frage( "SELECT objekt || '=' || wert FROM public.attribut" ) );
            }
        }

        [Fact]
        public void DatenbankFehlerBeendenBatch()
        {
            using( Datenbank db = new Datenbank() )
            using( Skript skript = new Skript() )
            {
                // The wrong password fails operation 2 of 3 with SQLSTATE 28P01. The file export
                // after it never runs, so x.cte is not written.
                string ausgabe = skript.Starte( "-import -datei d.xml -export " + db.Verbindung().Replace( "-passwort " + Passwort, "-passwort falsch" )
                    + " -export -datei x.cte -format cte" );
                Assert.Contains( "Fehler: 28P01", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Ausführung der Operation 2 von 3", ausgabe );
                Assert.False( skript.Gibt( "x.cte" ) );

                // Schema leer has no tables, so reading fails with 42P01 (undefined table) in
                // operation 1 of 2.
                ausgabe = skript.Starte( "-import " + db.Verbindung( "-schema leer -port " + Port ) + " -export -datei x.cte -format cte" );
                Assert.Contains( "Fehler: 42P01", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Ausführung der Operation 1 von 2", ausgabe );
                Assert.False( skript.Gibt( "x.cte" ) );

                // Without -schema and -port the options count as incomplete, so the check fails
                // before any operation starts.
                ausgabe = skript.Starte( "-import " + db.Verbindung() );
                Assert.Contains( "Datenbankparameter unvollständig", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Untersuchung der auszuführenden Operationen", ausgabe );
            }
        }
    }
}
