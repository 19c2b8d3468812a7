/*
 * Stand-in for the version classes of the class library Oklabi_NET: the data versions it knows,
 * the code list versions (Fachbedeutungen) and the code lists read from the data files in the
 * folder Fachbedeutungen beside the library, one allowed value a line as Attribut=Wert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Oklabi_NET
{
    public class Version
    {
        private static readonly string[] bekannte = { "2.016", "2.017", "2.018" };

        private string text;

        private Version( string text )
        {
            this.text = text;
        }

        /// <summary>
        /// Every known data version, a new object each.
        /// </summary>
        public static Enumerator GibEnumerator()
        {
            return new Enumerator( bekannte.Select( t => (object)new Version( t ) ).ToList() );
        }

        /// <summary>
        /// The known version of that short text; any other text throws.
        /// </summary>
        internal static Version Gib( string text )
        {
            if( !bekannte.Contains( text ) )
            {
                throw new Exception( "Unbekannte Datenversion: " + text );
            }
            return new Version( text );
        }

        public string GibText()
        {
            return text;
        }

        public string GibText( bool lang )
        {
            return lang ? "Version " + text : text;
        }

        public object Kopiere()
        {
            return new Version( text );
        }

        public bool IstGleich( Version andere )
        {
            return andere != null && text == andere.text;
        }

        public void Vernichte()
        {
        }
    }

    public class FblVersion
    {
        private const string Praefix = "Fachbedeutungen ";

        private string text;

        private FblVersion( string text )
        {
            this.text = text;
        }

        public static FblVersion Erzeuge( string text )
        {
            return new FblVersion( text );
        }

        /// <summary>
        /// Data file of the code list: "Fachbedeutungen 1.0" is Fachbedeutungen/1.0.txt beside the
        /// library.
        /// </summary>
        internal string Datei
        {
            get
            {
                return Path.Combine( Umgebung.Verzeichnis, "Fachbedeutungen", text.Substring( Praefix.Length ) + ".txt" );
            }
        }

        public bool IstGueltig()
        {
            return text.StartsWith( Praefix ) && File.Exists( Datei );
        }

        public string GibText()
        {
            return text;
        }

        public string GibIdentifizierer()
        {
            return text;
        }

        public void Vernichte()
        {
        }
    }

    public class Fachbedeutungsliste
    {
        private FblVersion version;

        /// <summary>
        /// Allowed values by attribute; attributes not listed are not coded.
        /// </summary>
        private Dictionary<string, HashSet<string>> werte = new Dictionary<string, HashSet<string>>();

        private Fachbedeutungsliste( FblVersion version )
        {
            this.version = version;
        }

        public static Fachbedeutungsliste Erzeuge( FblVersion version )
        {
            if( !version.IstGueltig() )
            {
                throw new Exception( "Fachbedeutungsliste nicht vorhanden: " + version.GibText() );
            }
            Fachbedeutungsliste liste = new Fachbedeutungsliste( version );
            foreach( string zeile in File.ReadAllLines( version.Datei ) )
            {
                int gleich = zeile.IndexOf( '=' );
                if( gleich > 0 )
                {
                    string attribut = zeile.Substring( 0, gleich ).Trim();
                    if( !liste.werte.ContainsKey( attribut ) )
                    {
                        liste.werte[attribut] = new HashSet<string>();
                    }
                    liste.werte[attribut].Add( zeile.Substring( gleich + 1 ).Trim() );
                }
            }
            return liste;
        }

        /// <summary>
        /// The allowed values of the attribute, or null when it is not coded.
        /// </summary>
        internal HashSet<string> GibWerte( string attribut )
        {
            HashSet<string> erlaubt;
            return werte.TryGetValue( attribut, out erlaubt ) ? erlaubt : null;
        }

        public FblVersion GibFblVersion()
        {
            return version;
        }

        public string GibIdentifizierer()
        {
            return version.GibIdentifizierer();
        }

        public void Vernichte()
        {
        }
    }
}
