/*
 * Tests of the data-set jobs: import and export of files, check, station correction, migration and
 * transformation, and the rules they rest on: the profile lookup and the settings that the file
 * export overrides for one step and restores.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Mono.Data.Sqlite;
using Oklabi_NET;
using Xunit;

namespace OKSTRAWerkzeug.Tests
{
    /// <summary>
    /// Every test builds a Skript, which is a fresh temporary folder holding d.xml and p.xml. It
    /// runs the built program there with one batch of options and then checks the printed text and
    /// the files that were written.
    /// </summary>
    public class DatenbestandTests
    {
        /// <summary>
        /// Reads a gzip file to its end and returns it as text. Disposing the GZipStream also
        /// closes the file stream that File.OpenRead opened.
        /// </summary>
        private static string Entpacke( string datei )
        {
            using( GZipStream gz = new GZipStream( File.OpenRead( datei ), CompressionMode.Decompress ) )
            using( StreamReader leser = new StreamReader( gz ) )
            {
                return leser.ReadToEnd();
            }
        }

        /// <summary>
        /// The same data set comes in three forms: plain XML, CTE and gzip-compressed XML. Each
        /// export follows its own import, so each of the three files must equal Skript.Cte.
        /// </summary>
        [Fact]
        public void ImportAusXmlCteUndGz()
        {
            using( Skript skript = new Skript() )
            {
                // The expected CTE is used as the input d.cte, so reading CTE and writing it again
                // must lose nothing.
                skript.Schreibe( "d.cte", Skript.Cte );
                // The using block has to end before Starte. Disposing the GZipStream writes the
                // gzip trailer; without it the program would read an incomplete d.xml.gz.
                using( GZipStream gz = new GZipStream( File.Create( skript.Pfad( "d.xml.gz" ) ), CompressionMode.Compress ) )
                {
                    byte[] xml = File.ReadAllBytes( skript.Pfad( "d.xml" ) );
                    gz.Write( xml, 0, xml.Length );
                }
                skript.Starte( "-import -datei d.xml -export -datei a.cte -format cte -import -datei d.cte -export -datei b.cte -format cte"
                    + " -import -datei d.xml.gz -export -datei c.cte -format cte" );
                Assert.Equal( Skript.Cte, skript.Lies( "a.cte" ) );
                Assert.Equal( Skript.Cte, skript.Lies( "b.cte" ) );
                Assert.Equal( Skript.Cte, skript.Lies( "c.cte" ) );
            }
        }

        /// <summary>
        /// Objects of a type the profile lacks are left out as profile errors, which stop the batch.
        /// </summary>
        [Fact]
        public void ImportMitProfilLaesstFremdeObjektartenAus()
        {
            using( Skript skript = new Skript() )
            {
                // Profile Punkte in p.xml lists only Strassenpunkt. Of the three objects, S1 (a
                // Strasse) is dropped, which gives "geladen: 2 Objekte". The import is operation 1
                // of 2, so the export never runs and x.cte stays absent.
                string ausgabe = skript.Starte( "-import -datei d.xml -profildatei p.xml -profilname Punkte -export -datei x.cte -format cte" );
                Assert.Contains( "Objekt S1: Objektart Strasse ist im Profil Punkte nicht enthalten", ausgabe );
                Assert.Contains( "geladen: 2 Objekte", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Ausführung der Operation 1 von 2", ausgabe );
                Assert.False( skript.Gibt( "x.cte" ) );
            }
        }

        [Fact]
        public void ExportInDateienUndZurueck()
        {
            using( Skript skript = new Skript() )
            {
                // The first export writes compressed XML with dimension 2, which drops the
                // heights. The second writes SQLite with local ids, a text pool and list version
                // 1.1. The third writes CTE limited to profile Punkte.
                skript.Starte( "-import -datei d.xml -export -datei e.xml.gz -format xml -komprimiert -dimension 2"
                    + " -export -datei e.sqlite -format sqlite -lokaleid -textpool -fblversion 1.1"
                    + " -export -datei e.cte -format cte -profildatei p.xml -profilname Punkte" );

                string xml = Entpacke( skript.Pfad( "e.xml.gz" ) );
                Assert.Contains( "<Attribut name=\"Geometrie\">3500000 5500000, 3501000 5501000</Attribut>", xml );
                Assert.DoesNotContain( " 100", xml );

                using( SqliteConnection verbindung = new SqliteConnection( "Data Source=" + skript.Pfad( "e.sqlite" ) ) )
                {
                    verbindung.Open();
                    SqliteCommand befehl = verbindung.CreateCommand();
                    // The FROM clause joins the bestand row with every objekt row. For the three
                    // objects, group_concat gives the local ids 1,2,3. The fbl column holds the
                    // 1.1 given by -fblversion, not the 1.0 of d.xml.
                    befehl.CommandText = "SELECT b.fbl || '|' || group_concat(o.lokale_id) FROM bestand b, objekt o";
                    Assert.Equal( "Fachbedeutungen 1.1|1,2,3", befehl.ExecuteScalar() );
                    // With -textpool, the attribute value is a key into textpool. Joining on t.nr
                    // resolves S1's Strassenklasse back to G.
                    befehl.CommandText = "SELECT t.text FROM attribut a JOIN textpool t ON a.wert = t.nr WHERE a.objekt = 'S1' AND a.name = 'Strassenklasse'";
                    Assert.Equal( "G", befehl.ExecuteScalar() );
                }

                // The expected text is Skript.Cte without S1's line. That line is the only one
                // starting with "Strasse;", because the Strassenpunkt lines have "n" after
                // "Strasse", not ";".
                Assert.Equal( string.Join( "\n", Skript.Cte.Split( '\n' ).Where( z => !z.StartsWith( "Strasse;" ) ) ), skript.Lies( "e.cte" ) );

                // Reading both files back: the SQLite copy carries list version 1.1 into the CTE
                // header. The XML copy has no heights, so S1's geometry becomes "3500000 5500000,
                // 3501000 5501000".
                skript.Starte( "-import -datei e.sqlite -format sqlite -export -datei r1.cte -format cte -import -datei e.xml.gz -export -datei r2.cte -format cte" );
                Assert.Equal( Skript.Cte.Replace( "Fachbedeutungen 1.0", "Fachbedeutungen 1.1" ), skript.Lies( "r1.cte" ) );
                Assert.Equal( Skript.Cte.Replace( " 100", "" ).Replace( " 102.5", "" ), skript.Lies( "r2.cte" ) );
            }
        }

        [Fact]
        public void CheckMeldetProfilUndFachbedeutungsFehler()
        {
            using( Skript skript = new Skript() )
            {
                // With profile Punkte and list version 1.0, S1 yields two errors: its type is not
                // in the profile, and G is not allowed. All 3 objects are still counted. With
                // version 1.1 and no profile, no error is reported.
                string ausgabe = skript.Starte( "-import -datei d.xml -check -profildatei p.xml -profilname Punkte -fblversion 1.0" );
                Assert.Contains( "Objekt S1: Objektart Strasse ist im Profil Punkte nicht enthalten", ausgabe );
                Assert.Contains( "Objekt S1: Wert G des Attributs Strassenklasse ist in Fachbedeutungen 1.0 nicht zulässig", ausgabe );
                Assert.Contains( "Prüfung beendet: 3 Objekte, 2 Fehler", ausgabe );

                ausgabe = skript.Starte( "-import -datei d.xml -check -fblversion 1.1" );
                Assert.Contains( "Prüfung beendet: 3 Objekte, 0 Fehler", ausgabe );
            }
        }

        [Fact]
        public void KorrekturDerStation()
        {
            using( Skript skript = new Skript() )
            {
                // The correction steps act on the loaded data set in order. m_2_km divides each
                // station by 1000 (1250 to 1.25, 480.5 to 0.4805). km_2_m then multiplies the
                // converted values back, so m.cte equals Skript.Cte again.
                skript.Starte( "-import -datei d.xml -korrektur m_2_km -export -datei km.cte -format cte -korrektur km_2_m -export -datei m.cte -format cte" );
                Assert.Equal( Skript.Cte.Replace( "=1250;", "=1.25;" ).Replace( "=480.5;", "=0.4805;" ), skript.Lies( "km.cte" ) );
                Assert.Equal( Skript.Cte, skript.Lies( "m.cte" ) );
            }
        }

        [Fact]
        public void MigrationInAndereVersion()
        {
            using( Skript skript = new Skript() )
            {
                // The first -migriere sets version 2.018, which the CTE header then shows. The
                // second one, after the export, finds that version already in place and reports
                // it.
                string ausgabe = skript.Starte( "-import -datei d.xml -migriere 2.018 -export -datei v.cte -format cte -migriere 2.018" );
                Assert.StartsWith( "CTE;2.018;", skript.Lies( "v.cte" ) );
                Assert.Contains( "Migration: Bestand besitzt bereits die Zielversion", ausgabe );
            }
        }

        [Fact]
        public void TransformationNachUtm32()
        {
            using( Skript skript = new Skript() )
            {
                skript.Starte( "-import -datei d.xml -transformiere UTM32N -export -datei t.cte -format cte" );
                string[] zeilen = skript.Lies( "t.cte" ).Split( '\n' );
                Assert.StartsWith( "CTE;2.017;krsUTM32N;", zeilen[0] );
                // Takes the text after "Geometrie=" (10 characters) on each data line and splits
                // it at the commas. P1 and P2 give one point each and S1 gives two, so there are 4
                // points.
                string[] punkte = zeilen.Skip( 1 ).Where( z => z.Length > 0 ).Select( z => z.Substring( z.IndexOf( "Geometrie=" ) + 10 ) )
                    .SelectMany( g => g.Split( ',' ) ).Select( p => p.Trim() ).ToArray();
                Assert.Equal( 4, punkte.Length );
                foreach( string punkt in punkte )
                {
                    // The invariant culture makes "102.5" parse the same way whatever the locale
                    // of the test machine.
                    double[] k = punkt.Split( ' ' ).Select( z => double.Parse( z, System.Globalization.CultureInfo.InvariantCulture ) ).ToArray();
                    // Gauss-Krüger zone 3 and UTM 32 share the meridian 9°: x loses the 3 of the zone, y shrinks by about 0.04 %.
                    Assert.InRange( k[0], 499000, 502000 );
                    Assert.InRange( k[1], 5497000, 5500000 );
                    // The heights are compared exactly, so the transformation must leave z
                    // unchanged.
                    Assert.True( k[2] == 100 || k[2] == 102.5 );
                }
            }
        }

        [Fact]
        public void TransformationOhneSystemOderNachOhne()
        {
            using( Skript skript = new Skript() )
            {
                // "ohne" is rejected while the operations are examined, before any step runs. The
                // second run removes the srs attribute: the import succeeds, and the
                // transformation fails as operation 2 of 3, so the export is skipped.
                string ausgabe = skript.Starte( "-import -datei d.xml -transformiere ohne" );
                Assert.Contains( "Transformation: krsOhne ist unzulässig.", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Untersuchung der auszuführenden Operationen", ausgabe );

                skript.Schreibe( "o.xml", Skript.Xml.Replace( " srs=\"krsDE_DHDN_3GK3\"", "" ) );
                ausgabe = skript.Starte( "-import -datei o.xml -transformiere UTM32N -export -datei t.cte -format cte" );
                Assert.Contains( "Fehler: Der Datenbestand besitzt kein Koordinatenreferenzsystem", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Ausführung der Operation 2 von 3, die weitere Bearbeitung wird abgebrochen", ausgabe );
                Assert.False( skript.Gibt( "t.cte" ) );
            }
        }

        [Fact]
        public void SchrittOhneDatenbestand()
        {
            using( Skript skript = new Skript() )
            {
                // A check with nothing loaded fails as operation 1 of 2, and the export after it
                // is not run.
                string ausgabe = skript.Starte( "-check -export -datei x.cte -format cte" );
                Assert.Contains( "Fehler: Kein Datenbestand geladen", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Ausführung der Operation 1 von 2", ausgabe );
                Assert.False( skript.Gibt( "x.cte" ) );
            }
        }

        [Fact]
        public void ProfilSucheNachDateiUndName()
        {
            using( Skript skript = new Skript() )
            {
                // Lookup cases: a missing file gives null, and a file without a name gives null.
                // File plus name returns that profile. A name alone still finds Netz, while the
                // unknown name Fehlt and an empty Operation give null.
                Assert.Null( new Operation { Profildatei = skript.Pfad( "fehlt.xml" ) }.Profil );
                Assert.Null( new Operation { Profildatei = skript.Pfad( "p.xml" ) }.Profil );
                Assert.Equal( "Punkte", new Operation { Profildatei = skript.Pfad( "p.xml" ), Profilname = "Punkte" }.Profil.GibName() );
                Assert.Equal( "Netz", new Operation { Profilname = "Netz" }.Profil.GibName() );
                Assert.Null( new Operation { Profilname = "Fehlt" }.Profil );
                Assert.Null( new Operation().Profil );
            }
        }

        [Fact]
        public void DateiExportStelltEinstellungenWiederHer()
        {
            using( Skript skript = new Skript() )
            {
                // The file exporter is called in-process, so the global settings can be read
                // before and after it.
                OKSTRAWerkzeug tool = new OKSTRAWerkzeug( false, true );
                tool.LadeOkstraDatei( skript.Pfad( "d.xml" ), false, null, null );
                // The list is kept to check that exporting with Fbv 1.1 leaves the tool's selected
                // list as the same object.
                Fachbedeutungsliste liste = tool.GewählteFBListe;
                Umgebung.SetzeEinstellung( eEinstellung.SQLiteMitLokalenIds, true );
                Umgebung.SetzeEinstellung( eEinstellung.Threads, 4 );
                // The second path lies in a folder that does not exist, so only the first export
                // succeeds. The settings must be restored after the failure as well.
                foreach( string datei in new[] { skript.Pfad( "e.sqlite" ), skript.Pfad( "fehlt/e.sqlite" ) } )
                {
                    Operation oper = new Operation { Aktion = Operationsart.Export, Daten = Datenart.Datei, Datei = datei,
                        Format = Datenformat.SQLite, Textpool = 1, Fbv = FblVersion.Erzeuge( "Fachbedeutungen 1.1" ) };
                    // The expected result is true only for the path inside the folder.
                    Assert.Equal( datei == skript.Pfad( "e.sqlite" ), oper.Exekutor.FuehreAus( oper, tool, null, null ) );
                    Assert.True( Umgebung.GibEinstellung<bool>( eEinstellung.SQLiteMitLokalenIds ) );
                    Assert.False( Umgebung.GibEinstellung<bool>( eEinstellung.SQLiteMitTextFremdschluesseln ) );
                    Assert.Equal( 4, Umgebung.GibEinstellung<int>( eEinstellung.Threads ) );
                    Assert.Same( liste, tool.GewählteFBListe );
                }
                using( SqliteConnection verbindung = new SqliteConnection( "Data Source=" + skript.Pfad( "e.sqlite" ) ) )
                {
                    verbindung.Open();
                    SqliteCommand befehl = verbindung.CreateCommand();
                    befehl.CommandText = "SELECT fbl || '|' || textpool || lokal FROM bestand";
                    // "10" is textpool 1 followed by lokal 0. The file was written with the
                    // operation's own options, not with the global SQLiteMitLokalenIds = true, and
                    // that global value is back afterwards.
                    Assert.Equal( "Fachbedeutungen 1.1|10", befehl.ExecuteScalar() );
                }
            }
        }
    }
}
