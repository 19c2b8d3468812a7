/*
 * Tests of logging and error detection during a batch run: the batch log and a step's log, the
 * progress line, a step that throws, and the validation and load errors that stop the batch unless
 * ignored. Profile errors and a failed step are covered in DatenbestandTests.
 */
using Xunit;

namespace OKSTRAWerkzeug.Tests
{
    /// <summary>
    /// These tests run the program and look for messages in its output and in the logs named by
    /// -protokoll.
    /// </summary>
    public class ProtokollTests
    {
        [Fact]
        public void BatchProtokollUndSchrittProtokoll()
        {
            using( Skript skript = new Skript() )
            {
                // The first two -protokoll options come before any operation and name the batch
                // log; the second is ignored and never created. The third follows -check and
                // belongs to that step only. Version 1.0 without a profile leaves just one error,
                // the value G.
                string ausgabe = skript.Starte( "-protokoll batch.log -protokoll zwei.log -import -datei d.xml -check -fblversion 1.0 -protokoll check.log" );
                // The progress line is matched after Starte has removed its backspaces.
                Assert.Contains( "100%  -  |", ausgabe );
                Assert.Contains( "Bitte untersuchen Sie auch das Protokoll.", ausgabe );
                Assert.False( skript.Gibt( "zwei.log" ) );

                string batch = skript.Lies( "batch.log" );
                Assert.Contains( "Protokoll: batch.log", batch );
                Assert.Contains( "Protokollname mehrfach angegeben, ignoriere zwei.log", batch );
                Assert.Contains( "Importiere Datenbestand aus Datei d.xml", batch );
                Assert.Contains( "Prüfung beendet: 3 Objekte, 1 Fehler", batch );

                // The step's log holds only that step's messages, none of the import's.
                string check = skript.Lies( "check.log" );
                Assert.Contains( "Objekt S1: Wert G des Attributs Strassenklasse ist in Fachbedeutungen 1.0 nicht zulässig", check );
                Assert.Contains( "Prüfung beendet: 3 Objekte, 1 Fehler", check );
                Assert.DoesNotContain( "Importiere", check );
            }
        }

        /// <summary>
        /// A step's log that can't be made throws; the steps after it don't run.
        /// </summary>
        [Fact]
        public void AusnahmeImSchrittBeendetBatch()
        {
            using( Skript skript = new Skript() )
            {
                // The log path points into a folder that does not exist, so the step that owns it
                // stops the batch before the export.
                string ausgabe = skript.Starte( "-import -datei d.xml -protokoll fehlt/l.log -export -datei x.cte -format cte" );
                Assert.Contains( "Es gab Fehler bei der Ausführung der Operation 1 von 2, die weitere Bearbeitung wird abgebrochen. Meldung:", ausgabe );
                Assert.DoesNotContain( "Exportiere", ausgabe );
            }
        }

        [Fact]
        public void SchemafehlerBeendenBatchOhneIgnorieren()
        {
            using( Skript skript = new Skript() )
            {
                // S1 gets an attribute that validation rejects. With -ignoriereschemafehler the
                // export still equals Skript.Cte, so the extra attribute does not reach the data
                // set.
                skript.Schreibe( "f.xml", Skript.Xml.Replace( "id=\"S1\"", "id=\"S1\" farbe=\"rot\"" ) );
                string ausgabe = skript.Starte( "-protokoll l.log -import -datei f.xml -export -datei x.cte -format cte" );
                Assert.Contains( "Es gab Fehler bei der Validierung", skript.Lies( "l.log" ) );
                Assert.Contains( "Es gab Fehler bei der Ausführung der Operation 1 von 2", ausgabe );
                Assert.False( skript.Gibt( "x.cte" ) );

                skript.Starte( "-import -datei f.xml -ignoriereschemafehler -export -datei x.cte -format cte" );
                Assert.Equal( Skript.Cte, skript.Lies( "x.cte" ) );
            }
        }

        [Fact]
        public void LadefehlerBeendenBatchOhneIgnorieren()
        {
            using( Skript skript = new Skript() )
            {
                // Renaming P2 to P1 creates a duplicate id, and the second object is skipped. With
                // -ignoriereladefehler the batch continues, and the export lacks only P2's line.
                skript.Schreibe( "f.xml", Skript.Xml.Replace( "id=\"P2\"", "id=\"P1\"" ) );
                string ausgabe = skript.Starte( "-import -datei f.xml -export -datei x.cte -format cte" );
                Assert.Contains( "Objekt P1 ist bereits geladen und wird übergangen", ausgabe );
                Assert.Contains( "Es gab Fehler beim Laden der Daten", ausgabe );
                Assert.Contains( "Es gab Fehler bei der Ausführung der Operation 1 von 2", ausgabe );
                Assert.False( skript.Gibt( "x.cte" ) );

                skript.Starte( "-import -datei f.xml -ignoriereladefehler -export -datei x.cte -format cte" );
                Assert.Equal( Skript.Cte.Replace( "Strassenpunkt;P2;Station=480.5;Geometrie=3501000 5501000 102.5\n", "" ), skript.Lies( "x.cte" ) );
            }
        }
    }
}
