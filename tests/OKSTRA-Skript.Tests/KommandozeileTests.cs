/*
 * Tests of the command line: no arguments, command-line errors with the masked argument list, the
 * pre-check, the option prefixes, the choice of the executor and the database executors' checks.
 */
using System;
using Xunit;

namespace OKSTRAWerkzeug.Tests
{
    /// <summary>
    /// Most tests run the program and read its output. The executor and database tests instead
    /// create Operation objects in-process.
    /// </summary>
    public class KommandozeileTests
    {
        [Fact]
        public void OhneParameterLaeuftNichts()
        {
            using( Skript skript = new Skript() )
            {
                Assert.Contains( "Es wurden keine Parameter übergeben, es erfolgt keine Aktion.", skript.Starte( "" ) );
            }
        }

        /// <summary>
        /// On a terminal the console size is set, which Mono refuses: a note, and the run goes on.
        /// </summary>
        [Fact]
        public void StartAmTerminal()
        {
            using( Skript skript = new Skript() )
            {
                // The second argument runs the program through script, so its output goes to a
                // terminal.
                string ausgabe = skript.Starte( "-import -datei d.xml -export -datei x.cte -format cte", true );
                Assert.Contains( "Die Fenstergröße kann nicht angepasst werden.", ausgabe );
                // Despite the note about the window size, the export completes and matches
                // Skript.Cte.
                Assert.Equal( Skript.Cte, skript.Lies( "x.cte" ) );
            }
        }

        /// <summary>
        /// Each row has one faulty argument and its message. Every row must also print the
        /// command-line error and must not start the import, so parsing fails before any step. The
        /// last row gives -datei before any operation, so it has nothing to belong to.
        /// </summary>
        [Theory]
        [InlineData( "-import -datei d.xml -unbekannt", "Operation \"-unbekannt\" unbekannt" )]
        [InlineData( "-import -datei d.xml -export -datei", "Es fehlt ein Argument an Position 5." )]
        [InlineData( "-import -datei d.xml -export -format json", "Datenformat unbekannt: json" )]
        [InlineData( "-import -datei d.xml -export -host h -port x1", "Ungültige Portnummer angegeben: x1" )]
        [InlineData( "-import -datei d.xml -export -dimension zwei", "Ungültige Dimension angegeben: zwei" )]
        [InlineData( "-import -datei d.xml -export -kodierung ebcdic", "Ungültige Zeichenkodierung angegeben: ebcdic" )]
        [InlineData( "-import -datei d.xml -export -dbsrs mars", "Ungültiges Koordinatenreferenzsystem angegeben: mars" )]
        [InlineData( "-import -datei d.xml -check -fblversion 9.9", "Ungültige Fachbedeutungslisten-Version angegeben: 9.9" )]
        [InlineData( "-import -datei d.xml -korrektur cm", "Ungültiger Parameter für Korrektur angegeben cm" )]
        [InlineData( "-import -datei d.xml -migriere 3.0", "Ungültige Ziel-Version für Migration angegeben: 3.0" )]
        [InlineData( "-datei d.xml -import -datei d.xml", "Dateiname angegeben, Operation unbekannt." )]
        public void KommandozeilenfehlerVerhindertAusfuehrung( string argumente, string meldung )
        {
            using( Skript skript = new Skript() )
            {
                string ausgabe = skript.Starte( argumente );
                Assert.Contains( meldung, ausgabe );
                Assert.Contains( "Fehler in Kommandozeile, es erfolgt keine Aktion.", ausgabe );
                Assert.DoesNotContain( "Importiere Datenbestand", ausgabe );
            }
        }

        /// <summary>
        /// -p is protokoll, -u unkomprimiert, -pa passwort (masked in the list) and -po port.
        /// </summary>
        [Fact]
        public void OptionsPraefixeInBatchReihenfolge()
        {
            using( Skript skript = new Skript() )
            {
                // -u comes before any operation, and -po gets a non-numeric port. Both errors
                // appear, so parsing goes on after the first one.
                string ausgabe = skript.Starte( "-p l.log -u -import -pa geheim -po x1" );
                Assert.Contains( "Datenkompression angegeben, Operation unbekannt.", ausgabe );
                Assert.Contains( "Ungültige Portnummer angegeben: x1", ausgabe );
                // The echoed argument list puts one argument per line with a four-space indent,
                // and the value after -pa is replaced by asterisks.
                Assert.Contains( "    -pa\n    ********\n    -po\n    x1", ausgabe.Replace( "\r\n", "\n" ) );
                Assert.DoesNotContain( "geheim", ausgabe );
                // The log named by -p is written even though the command line is rejected.
                Assert.Contains( "Fehler in Kommandozeile", skript.Lies( "l.log" ) );
            }
        }

        [Fact]
        public void VorabpruefungVerhindertAusfuehrung()
        {
            using( Skript skript = new Skript() )
            {
                // The missing import file is found while the operations are examined, so no step
                // runs and x.cte is never created.
                string ausgabe = skript.Starte( "-import -datei fehlt.xml -export -datei x.cte -format cte" );
                Assert.Contains( "Importdatei fehlt.xml existiert nicht", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Untersuchung der auszuführenden Operationen, es erfolgt keine Aktion", ausgabe );
                Assert.False( skript.Gibt( "x.cte" ) );
            }
        }

        /// <summary>
        /// A null expectation means no executor exists: importing from a service, exporting with an
        /// unknown data kind, and an unknown operation. Check, correction and migration get their
        /// executor even with Datenart.Unbekannt.
        /// </summary>
        [Theory]
        [InlineData( Operationsart.Import, Datenart.Datei, typeof( DateiImportierer ) )]
        [InlineData( Operationsart.Import, Datenart.Datenbank, typeof( DbImportierer ) )]
        [InlineData( Operationsart.Import, Datenart.Service, null )]
        [InlineData( Operationsart.Export, Datenart.Datei, typeof( DateiExportierer ) )]
        [InlineData( Operationsart.Export, Datenart.Datenbank, typeof( DbExportierer ) )]
        [InlineData( Operationsart.Export, Datenart.Unbekannt, null )]
        [InlineData( Operationsart.Check, Datenart.Unbekannt, typeof( Pruefer ) )]
        [InlineData( Operationsart.Korrektur, Datenart.Unbekannt, typeof( Korrigierer ) )]
        [InlineData( Operationsart.Migration, Datenart.Unbekannt, typeof( Migrierer ) )]
        [InlineData( Operationsart.Transformation, Datenart.Datei, typeof( Transformierer ) )]
        [InlineData( Operationsart.Unbekannt, Datenart.Datei, null )]
        public void ExekutorNachArtUndDaten( Operationsart art, Datenart daten, Type erwartet )
        {
            IExekutor exekutor = new Operation { Aktion = art, Daten = daten }.Exekutor;
            Assert.Equal( erwartet, exekutor == null ? null : exekutor.GetType() );
        }

        /// <summary>
        /// All connection fields are filled in, so each case below differs only in the port or in
        /// one changed field.
        /// </summary>
        private static Operation DbOperation( int port )
        {
            return new Operation { Host = "localhost", Datenbank = "d", User = "u", Pass = "p", Port = port };
        }

        [Fact]
        public void DbExportPrueftPortDimensionUndKodierung()
        {
            DbExportierer exportierer = new DbExportierer();
            Operation ohneAngaben = DbOperation( -1 );
            // Port -1 is accepted for export, and Pruefe then fills in the defaults of dimension 3
            // and UTF8. Values given explicitly (2, Latin1) are kept.
            Assert.True( exportierer.Pruefe( ohneAngaben, null ) );
            Assert.Equal( 3, ohneAngaben.Dimension );
            Assert.Equal( Zeichenkodierung.UTF8, ohneAngaben.Kodierung );

            Operation angaben = DbOperation( 65535 );
            angaben.Dimension = 2;
            angaben.Kodierung = Zeichenkodierung.Latin1;
            Assert.True( exportierer.Pruefe( angaben, null ) );
            Assert.Equal( 2, angaben.Dimension );
            Assert.Equal( Zeichenkodierung.Latin1, angaben.Kodierung );

            // The rejected ports 0, 65536 and -2 show that only 1 to 65535, or -1 for none, pass.
            Assert.False( exportierer.Pruefe( DbOperation( 0 ), null ) );
            Assert.False( exportierer.Pruefe( DbOperation( 65536 ), null ) );
            Assert.False( exportierer.Pruefe( DbOperation( -2 ), null ) );
            Operation dimension = DbOperation( 5432 );
            dimension.Dimension = 4;
            Assert.False( exportierer.Pruefe( dimension, null ) );
            Operation ohneHost = DbOperation( 5432 );
            ohneHost.Host = " ";
            Assert.False( exportierer.Pruefe( ohneHost, null ) );
        }

        [Fact]
        public void DbImportVerlangtPort()
        {
            // For import, -1 is rejected and 0 accepted, the opposite of the export's treatment of
            // these two values.
            Assert.False( new DbImportierer().Pruefe( DbOperation( -1 ), null ) );
            Assert.True( new DbImportierer().Pruefe( DbOperation( 0 ), null ) );
        }
    }
}
