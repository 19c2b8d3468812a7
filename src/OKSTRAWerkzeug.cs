/*
 * The tool class that Batch and the executors drive. It holds the loaded data set and the chosen
 * code list, runs each step on the data set through the class library, and ends each step with one
 * line through Meldekanal naming what it did and how many objects. Loading replaces and frees the
 * previous data set and chooses the code list that the new one names; exports write the chosen list.
 */
using System;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
    public class OKSTRAWerkzeug
    {
        public delegate void Melder( string text );

        private Bestand bestand = null;

        /// <summary>
        /// Only the batch mode without a window exists, so neither flag builds anything.
        /// </summary>
        public OKSTRAWerkzeug( bool mitFenster, bool batch )
        {
        }

        public Melder Meldekanal { get; set; }

        public Bestand Bestand
        {
            get { return bestand; }
        }

        /// <summary>
        /// A plain property: the export swaps and restores it, so setting it frees nothing.
        /// </summary>
        public Fachbedeutungsliste GewählteFBListe { get; set; }

        public void LadeOkstraDatei( string datei, bool sqlite, Fortschrittswaechter progress, Profil profil )
        {
            Übernimm( Bestand.Lade( datei, sqlite, profil, progress ), "aus Datei " + datei );
        }

        public void BatchDbImport( string paras, Profil profil, Fortschrittswaechter progress )
        {
            Übernimm( Bestand.Importiere( paras, profil, progress ), "aus Datenbank" );
        }

        public void Entlade_Bestand( Bestand bestand, bool xml, bool sqlite, bool komprimiere, string datei, int dimension,
            Fortschrittswaechter progress, Profil profil )
        {
            int anzahl = GibBestand( bestand ).Schreibe( datei, xml, sqlite, komprimiere, dimension, GewählteFBListe, profil, progress );
            Melde( "Datenbestand in Datei " + datei + " geschrieben: " + anzahl + " Objekte" );
        }

        public void BatchDbExport( string paras, Profil profil, Fortschrittswaechter progress )
        {
            int anzahl = GibBestand( bestand ).Exportiere( paras, GewählteFBListe, profil, progress );
            Melde( "Datenbestand in Datenbank geschrieben: " + anzahl + " Objekte" );
        }

        /// <summary>
        /// Without a code list of the step, the chosen one is checked against.
        /// </summary>
        public void prüfeBatch( Profil profil, Fachbedeutungsliste fbliste, Fortschrittswaechter progress )
        {
            int fehler = GibBestand( bestand ).Pruefe( profil, fbliste ?? GewählteFBListe, progress );
            Melde( "Datenbestand geprüft: " + bestand.GibAnzahl() + " Objekte, " + fehler + " Fehler" );
        }

        public void migriereBatch( Oklabi_NET.Version ziel, Fortschrittswaechter progress )
        {
            GibBestand( bestand ).Migriere( ziel, progress );
            Melde( "Datenbestand migriert in " + ziel.GibText( true ) + ": " + bestand.GibAnzahl() + " Objekte" );
        }

        public void transformBatch( eKoordRefSys srs, Fortschrittswaechter progress )
        {
            GibBestand( bestand ).Transformiere( srs, progress );
            Melde( "Datenbestand transformiert nach " + srs.ToString() + ": " + bestand.GibAnzahl() + " Objekte" );
        }

        /// <summary>
        /// "m" corrects the station of road points from m to km, any other value from km to m.
        /// </summary>
        public void BatchStatKorrektur( string korrektur, Fortschrittswaechter progress )
        {
            int anzahl = GibBestand( bestand ).KorrigiereStation( korrektur == "m", progress );
            Melde( "Station korrigiert: " + anzahl + " Strassenpunkte" );
        }

        /// <summary>
        /// Frees the loaded data set.
        /// </summary>
        public void Schließe()
        {
            if( bestand != null )
            {
                bestand.Vernichte();
                bestand = null;
            }
        }

        private void Übernimm( Bestand neu, string herkunft )
        {
            Schließe();
            bestand = neu;
            FblVersion fbv = neu.GibFblVersion();
            GewählteFBListe = ( fbv != null && fbv.IstGueltig() ) ? Fachbedeutungsliste.Erzeuge( fbv ) : null;
            Melde( "Datenbestand " + herkunft + " geladen: " + neu.GibAnzahl() + " Objekte" );
        }

        private static Bestand GibBestand( Bestand bestand )
        {
            if( bestand == null )
            {
                throw new Exception( "Kein Datenbestand geladen" );
            }
            return bestand;
        }

        private void Melde( string text )
        {
            if( Meldekanal != null )
            {
                Meldekanal( text );
            }
        }
    }
}
