/*
 * Stand-in for the data set of the class library Oklabi_NET: a data version, a coordinate
 * reference system, the code list version it names, and objects with a type (art), an id and
 * attributes. This part loads and writes files (XML validated against Bestand.xsd, CTE a record a
 * line, SQLite through Bestand.Db.cs, each optionally gzipped) and checks, migrates and corrects
 * the data set. Errors are reported through Umgebung, each step's error phrase once at its end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace Oklabi_NET
{
    public partial class Bestand
    {
        internal class Objekt
        {
            internal string Art;
            internal string Id;
            internal List<KeyValuePair<string, string>> Attribute = new List<KeyValuePair<string, string>>();
        }

        private Version version;
        private eKoordRefSys srs;
        private string fbl;
        private List<Objekt> objekte = new List<Objekt>();

        private Bestand( Version version, eKoordRefSys srs, string fbl )
        {
            this.version = version;
            this.srs = srs;
            this.fbl = fbl;
        }

        public Version GibVersion()
        {
            return version;
        }

        /// <summary>
        /// The code list version that the data set names, or null.
        /// </summary>
        public FblVersion GibFblVersion()
        {
            return fbl == null ? null : FblVersion.Erzeuge( fbl );
        }

        /// <summary>
        /// The code list version to write: that of the list handed in, else the data set's own.
        /// </summary>
        private string GibFblText( Fachbedeutungsliste fbliste )
        {
            return fbliste != null ? fbliste.GibFblVersion().GibText() : fbl;
        }

        public int GibAnzahl()
        {
            return objekte.Count;
        }

        public void Vernichte()
        {
            objekte.Clear();
        }

        /// <summary>
        /// Loads a file: gzip is unpacked first, then SQLite when asked for, else XML or CTE by the
        /// first characters.
        /// </summary>
        public static Bestand Lade( string datei, bool sqlite, Profil profil, Fortschrittswaechter fortschritt )
        {
            string entpackt = null;
            try
            {
                string pfad = datei;
                byte[] kopf = new byte[2];
                using( FileStream strom = File.OpenRead( datei ) )
                {
                    if( strom.Read( kopf, 0, 2 ) == 2 && kopf[0] == 0x1F && kopf[1] == 0x8B )
                    {
                        entpackt = Path.GetTempFileName();
                        strom.Position = 0;
                        using( GZipStream gz = new GZipStream( strom, CompressionMode.Decompress ) )
                        using( FileStream ziel = File.Create( entpackt ) )
                        {
                            gz.CopyTo( ziel );
                        }
                        pfad = entpackt;
                    }
                }

                Bestand bestand;
                if( sqlite )
                {
                    bestand = LeseSqlite( pfad );
                }
                else
                {
                    string text = File.ReadAllText( pfad, Encoding.UTF8 );
                    string anfang = text.TrimStart( '\uFEFF', ' ', '\t', '\r', '\n' );
                    if( anfang.StartsWith( "<" ) )
                    {
                        bestand = LeseXml( text );
                    }
                    else if( anfang.StartsWith( "CTE;" ) )
                    {
                        bestand = LeseCte( anfang );
                    }
                    else
                    {
                        throw new Exception( "Unbekanntes Dateiformat: " + datei );
                    }
                }
                bestand.Bereinige( profil, fortschritt );
                return bestand;
            }
            finally
            {
                if( entpackt != null )
                {
                    File.Delete( entpackt );
                }
            }
        }

        private static Bestand LeseXml( string text )
        {
            XmlReaderSettings einstellungen = new XmlReaderSettings();
            einstellungen.ValidationType = ValidationType.Schema;
            einstellungen.Schemas.Add( null, Path.Combine( Umgebung.Verzeichnis, "Bestand.xsd" ) );
            bool schemaFehler = false;
            einstellungen.ValidationEventHandler += ( sender, args ) =>
            {
                schemaFehler = true;
                Umgebung.MeldeAlle( "Schemafehler Zeile " + args.Exception.LineNumber + ": " + args.Message, eMeldTyp.eFehler );
            };
            XmlDocument dokument = new XmlDocument();
            using( XmlReader leser = XmlReader.Create( new StringReader( text ), einstellungen ) )
            {
                dokument.Load( leser );
            }
            if( schemaFehler )
            {
                Umgebung.MeldeAlle( "Es gab Fehler bei der Validierung", eMeldTyp.eFehler );
            }

            XmlElement wurzel = dokument.DocumentElement;
            Bestand bestand = new Bestand( Version.Gib( wurzel.GetAttribute( "version" ) ),
                LeseSrs( wurzel.GetAttribute( "srs" ) ),
                wurzel.HasAttribute( "fbl" ) ? wurzel.GetAttribute( "fbl" ) : null );
            foreach( XmlElement element in wurzel.SelectNodes( "Objekt" ) )
            {
                Objekt objekt = new Objekt { Art = element.GetAttribute( "art" ), Id = element.GetAttribute( "id" ) };
                foreach( XmlElement attribut in element.SelectNodes( "Attribut" ) )
                {
                    objekt.Attribute.Add( new KeyValuePair<string, string>( attribut.GetAttribute( "name" ), attribut.InnerText ) );
                }
                bestand.objekte.Add( objekt );
            }
            return bestand;
        }

        /// <summary>
        /// CTE: a head line CTE;version;srs;fbl, then a line an object: art;id;name=wert;...
        /// </summary>
        private static Bestand LeseCte( string text )
        {
            string[] zeilen = text.Split( '\n' ).Select( z => z.TrimEnd( '\r' ) ).ToArray();
            string[] kopf = zeilen[0].Split( ';' );
            if( kopf.Length < 2 )
            {
                throw new Exception( "CTE-Kopfzeile unvollständig" );
            }
            Bestand bestand = new Bestand( Version.Gib( kopf[1] ),
                LeseSrs( kopf.Length > 2 ? kopf[2] : "" ),
                kopf.Length > 3 && kopf[3].Length > 0 ? kopf[3] : null );
            for( int i = 1; i < zeilen.Length; i++ )
            {
                if( zeilen[i].Length == 0 )
                {
                    continue;
                }
                string[] felder = zeilen[i].Split( ';' );
                if( felder.Length < 2 )
                {
                    throw new Exception( "CTE-Zeile " + ( i + 1 ) + " unvollständig: " + zeilen[i] );
                }
                Objekt objekt = new Objekt { Art = felder[0], Id = felder[1] };
                foreach( string feld in felder.Skip( 2 ) )
                {
                    int gleich = feld.IndexOf( '=' );
                    if( gleich < 0 )
                    {
                        throw new Exception( "CTE-Zeile " + ( i + 1 ) + ": Attribut ohne Wert: " + feld );
                    }
                    objekt.Attribute.Add( new KeyValuePair<string, string>( feld.Substring( 0, gleich ), feld.Substring( gleich + 1 ) ) );
                }
                bestand.objekte.Add( objekt );
            }
            return bestand;
        }

        private static eKoordRefSys LeseSrs( string name )
        {
            if( string.IsNullOrEmpty( name ) )
            {
                return eKoordRefSys.krsU;
            }
            eKoordRefSys srs;
            if( !Enum.TryParse( name, out srs ) )
            {
                throw new Exception( "Unbekanntes Koordinatenreferenzsystem: " + name );
            }
            return srs;
        }

        /// <summary>
        /// Name of the system as written to files and tables, the krs name where there are two.
        /// </summary>
        private static string SrsName( eKoordRefSys srs )
        {
            if( srs == eKoordRefSys.krsU )
            {
                return "";
            }
            string name = Enum.GetNames( typeof( eKoordRefSys ) )
                .FirstOrDefault( n => n.StartsWith( "krs" ) && (eKoordRefSys)Enum.Parse( typeof( eKoordRefSys ), n ) == srs );
            return name ?? srs.ToString();
        }

        /// <summary>
        /// Leaves out, with an error each, objects whose type the profile lacks and objects whose id
        /// is already loaded.
        /// </summary>
        private void Bereinige( Profil profil, Fortschrittswaechter fortschritt )
        {
            List<Objekt> gelesen = objekte;
            objekte = new List<Objekt>();
            HashSet<string> ids = new HashSet<string>();
            bool profilFehler = false;
            bool ladeFehler = false;
            for( int i = 0; i < gelesen.Count; i++ )
            {
                Objekt objekt = gelesen[i];
                if( !PruefeProfil( objekt, profil ) )
                {
                    profilFehler = true;
                }
                else if( !ids.Add( objekt.Id ) )
                {
                    Umgebung.MeldeAlle( "Objekt " + objekt.Id + " ist bereits geladen und wird übergangen", eMeldTyp.eFehler );
                    ladeFehler = true;
                }
                else
                {
                    objekte.Add( objekt );
                }
                MeldeFortschritt( fortschritt, i, gelesen.Count );
            }
            if( ladeFehler )
            {
                Umgebung.MeldeAlle( "Es gab Fehler beim Laden der Daten", eMeldTyp.eFehler );
            }
            if( profilFehler )
            {
                Umgebung.MeldeAlle( "Es gab Fehler bei der Prüfung gegen das Profil", eMeldTyp.eFehler );
            }
        }

        private static bool PruefeProfil( Objekt objekt, Profil profil )
        {
            if( profil == null || profil.Erlaubt( objekt.Art ) )
            {
                return true;
            }
            Umgebung.MeldeAlle( "Objekt " + objekt.Id + ": Objektart " + objekt.Art + " ist im Profil "
                + profil.GibName() + " nicht enthalten", eMeldTyp.eFehler );
            return false;
        }

        private static void MeldeFortschritt( Fortschrittswaechter fortschritt, int index, int anzahl )
        {
            if( fortschritt != null )
            {
                fortschritt.Melde( ( index + 1 ) * 100 / anzahl, eFortTyp.etfAllgemein );
            }
        }

        /// <summary>
        /// The objects to write: only the profile's types, and with dimension 2 no z in Geometrie.
        /// </summary>
        private List<Objekt> GibAuswahl( Profil profil, int dimension )
        {
            List<Objekt> auswahl = new List<Objekt>();
            foreach( Objekt objekt in objekte )
            {
                if( profil != null && !profil.Erlaubt( objekt.Art ) )
                {
                    continue;
                }
                Objekt kopie = new Objekt { Art = objekt.Art, Id = objekt.Id };
                foreach( KeyValuePair<string, string> attribut in objekt.Attribute )
                {
                    string wert = attribut.Value;
                    if( dimension == 2 && attribut.Key == "Geometrie" )
                    {
                        wert = AenderePunkte( wert, p => p.Take( 2 ).ToArray() );
                    }
                    kopie.Attribute.Add( new KeyValuePair<string, string>( attribut.Key, wert ) );
                }
                auswahl.Add( kopie );
            }
            return auswahl;
        }

        /// <summary>
        /// Applies the change to each point "x y [z]" of a Geometrie value; points are separated by
        /// commas.
        /// </summary>
        private static string AenderePunkte( string geometrie, Func<string[], string[]> aenderung )
        {
            return string.Join( ", ", geometrie.Split( ',' ).Select( punkt => string.Join( " ",
                aenderung( punkt.Split( new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries ) ) ) ) );
        }

        /// <summary>
        /// Writes XML, SQLite or else CTE, replacing an existing file, gzipped on request; returns
        /// the number of objects written.
        /// </summary>
        public int Schreibe( string datei, bool xml, bool sqlite, bool komprimiere, int dimension,
            Fachbedeutungsliste fbliste, Profil profil, Fortschrittswaechter fortschritt )
        {
            string fblText = GibFblText( fbliste );
            List<Objekt> auswahl = GibAuswahl( profil, dimension );
            if( File.Exists( datei ) )
            {
                File.Delete( datei );
            }
            if( sqlite )
            {
                SchreibeSqlite( datei, auswahl, fblText, fortschritt );
            }
            else if( xml )
            {
                XmlWriterSettings einstellungen = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding( false ) };
                using( XmlWriter schreiber = XmlWriter.Create( datei, einstellungen ) )
                {
                    schreiber.WriteStartElement( "Bestand" );
                    schreiber.WriteAttributeString( "version", version.GibText() );
                    if( srs != eKoordRefSys.krsU )
                    {
                        schreiber.WriteAttributeString( "srs", SrsName( srs ) );
                    }
                    if( fblText != null )
                    {
                        schreiber.WriteAttributeString( "fbl", fblText );
                    }
                    for( int i = 0; i < auswahl.Count; i++ )
                    {
                        schreiber.WriteStartElement( "Objekt" );
                        schreiber.WriteAttributeString( "art", auswahl[i].Art );
                        schreiber.WriteAttributeString( "id", auswahl[i].Id );
                        foreach( KeyValuePair<string, string> attribut in auswahl[i].Attribute )
                        {
                            schreiber.WriteStartElement( "Attribut" );
                            schreiber.WriteAttributeString( "name", attribut.Key );
                            schreiber.WriteString( attribut.Value );
                            schreiber.WriteEndElement();
                        }
                        schreiber.WriteEndElement();
                        MeldeFortschritt( fortschritt, i, auswahl.Count );
                    }
                    schreiber.WriteEndElement();
                }
            }
            else
            {
                using( StreamWriter schreiber = new StreamWriter( datei, false, new UTF8Encoding( false ) ) )
                {
                    schreiber.WriteLine( "CTE;" + version.GibText() + ";" + SrsName( srs ) + ";" + fblText );
                    for( int i = 0; i < auswahl.Count; i++ )
                    {
                        schreiber.WriteLine( auswahl[i].Art + ";" + auswahl[i].Id
                            + string.Concat( auswahl[i].Attribute.Select( a => ";" + a.Key + "=" + a.Value ) ) );
                        MeldeFortschritt( fortschritt, i, auswahl.Count );
                    }
                }
            }
            if( komprimiere )
            {
                byte[] inhalt = File.ReadAllBytes( datei );
                using( FileStream ziel = File.Create( datei ) )
                using( GZipStream gz = new GZipStream( ziel, CompressionMode.Compress ) )
                {
                    gz.Write( inhalt, 0, inhalt.Length );
                }
            }
            return auswahl.Count;
        }

        /// <summary>
        /// Reports each object whose type the profile lacks and each coded value that the code list
        /// does not allow; returns the number of errors.
        /// </summary>
        public int Pruefe( Profil profil, Fachbedeutungsliste fbliste, Fortschrittswaechter fortschritt )
        {
            int fehler = 0;
            bool profilFehler = false;
            for( int i = 0; i < objekte.Count; i++ )
            {
                Objekt objekt = objekte[i];
                if( !PruefeProfil( objekt, profil ) )
                {
                    fehler++;
                    profilFehler = true;
                }
                if( fbliste != null )
                {
                    foreach( KeyValuePair<string, string> attribut in objekt.Attribute )
                    {
                        HashSet<string> erlaubt = fbliste.GibWerte( attribut.Key );
                        if( erlaubt != null && !erlaubt.Contains( attribut.Value ) )
                        {
                            Umgebung.MeldeAlle( "Objekt " + objekt.Id + ": Wert " + attribut.Value + " des Attributs " + attribut.Key
                                + " ist in " + fbliste.GibFblVersion().GibText() + " nicht zulässig", eMeldTyp.eFehler );
                            fehler++;
                        }
                    }
                }
                MeldeFortschritt( fortschritt, i, objekte.Count );
            }
            if( profilFehler )
            {
                Umgebung.MeldeAlle( "Es gab Fehler bei der Prüfung gegen das Profil", eMeldTyp.eFehler );
            }
            Umgebung.MeldeAlle( "Prüfung beendet: " + objekte.Count + " Objekte, " + fehler + " Fehler",
                fehler > 0 ? eMeldTyp.eWarnung : eMeldTyp.HINWEIS );
            return fehler;
        }

        public void Migriere( Version ziel, Fortschrittswaechter fortschritt )
        {
            version = (Version)ziel.Kopiere();
            if( fortschritt != null )
            {
                fortschritt.Melde( 100, eFortTyp.etfAllgemein );
            }
        }

        /// <summary>
        /// Station of each Strassenpunkt from m to km (divided by 1000) or back; returns the number
        /// of points corrected.
        /// </summary>
        public int KorrigiereStation( bool nachKm, Fortschrittswaechter fortschritt )
        {
            int anzahl = 0;
            for( int i = 0; i < objekte.Count; i++ )
            {
                List<KeyValuePair<string, string>> attribute = objekte[i].Attribute;
                for( int a = 0; objekte[i].Art == "Strassenpunkt" && a < attribute.Count; a++ )
                {
                    if( attribute[a].Key != "Station" )
                    {
                        continue;
                    }
                    double station;
                    if( !double.TryParse( attribute[a].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out station ) )
                    {
                        throw new Exception( "Objekt " + objekte[i].Id + ": Station " + attribute[a].Value + " ist keine Zahl" );
                    }
                    station = nachKm ? station / 1000 : station * 1000;
                    attribute[a] = new KeyValuePair<string, string>( "Station", station.ToString( "R", CultureInfo.InvariantCulture ) );
                    anzahl++;
                }
                MeldeFortschritt( fortschritt, i, objekte.Count );
            }
            return anzahl;
        }
    }
}
