/*
 * Stand-in for the environment part of the class library Oklabi_NET: the registry of loggers and
 * the progress watcher, the global settings, message routing, exception texts, console and file
 * output, and the enumerator that the library hands out for its lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Oklabi_NET
{
    /// <summary>
    /// Receives the messages of one log type; Umgebung hands each message to the one registered.
    /// </summary>
    public abstract class Protokollant
    {
        public abstract void Melde( int nr, string text, eMeldTyp typ );

        public virtual eKodierung GibKodierung()
        {
            return eKodierung.ekdUTF8;
        }

        public virtual void Vernichte()
        {
        }
    }

    /// <summary>
    /// Receives the progress of a running step in percent.
    /// </summary>
    public abstract class Fortschrittswaechter
    {
        public abstract void Melde( int prozent, eFortTyp typ );

        public virtual void Vernichte()
        {
        }
    }

    /// <summary>
    /// Signal to cancel a running step; the program hands none in.
    /// </summary>
    public class Abbruchsignal
    {
    }

    public static class Umgebung
    {
        private static Dictionary<eProtokollTyp, Protokollant> protokollanten = new Dictionary<eProtokollTyp, Protokollant>();
        private static Fortschrittswaechter fortschritt = null;
        private static Dictionary<eEinstellung, object> einstellungen = new Dictionary<eEinstellung, object>();

        /// <summary>
        /// Registers the logger for general messages and returns the one it replaces.
        /// </summary>
        public static Protokollant Registriere( Protokollant protokollant )
        {
            return Registriere( protokollant, eProtokollTyp.etpAllgemein );
        }

        public static Protokollant Registriere( Protokollant protokollant, eProtokollTyp typ )
        {
            Protokollant alt;
            protokollanten.TryGetValue( typ, out alt );
            protokollanten[typ] = protokollant;
            return alt;
        }

        public static Fortschrittswaechter Registriere( Fortschrittswaechter waechter )
        {
            Fortschrittswaechter alt = fortschritt;
            fortschritt = waechter;
            return alt;
        }

        /// <summary>
        /// Hands the message to the logger registered for ptyp; without one it is dropped.
        /// </summary>
        public static void Melde( int nr, string text, eMeldTyp typ, eProtokollTyp ptyp )
        {
            Protokollant protokollant;
            if( protokollanten.TryGetValue( ptyp, out protokollant ) && protokollant != null )
            {
                protokollant.Melde( nr, text, typ );
            }
        }

        /// <summary>
        /// Folder of the library and its data files, also where the library runs as a shadow copy.
        /// </summary>
        internal static string Verzeichnis
        {
            get { return Path.GetDirectoryName( new Uri( typeof( Umgebung ).Assembly.CodeBase ).LocalPath ); }
        }

        /// <summary>
        /// Messages of the library go to the general log and to the error check alike.
        /// </summary>
        internal static void MeldeAlle( string text, eMeldTyp typ )
        {
            Melde( -1, text, typ, eProtokollTyp.etpAllgemein );
            Melde( -1, text, typ, eProtokollTyp.etpFehlerPruefung );
        }

        /// <summary>
        /// Unset settings read as the default of their type: false, false and 0.
        /// </summary>
        public static T GibEinstellung<T>( eEinstellung einstellung )
        {
            object wert;
            return einstellungen.TryGetValue( einstellung, out wert ) ? (T)wert : default( T );
        }

        public static void SetzeEinstellung<T>( eEinstellung einstellung, T wert )
        {
            einstellungen[einstellung] = wert;
        }
    }

    public static class Ausnahme
    {
        /// <summary>
        /// The message of the exception followed by those of its inner exceptions, a line each.
        /// </summary>
        public static string GibAusnahmeText( Exception ausn )
        {
            StringBuilder text = new StringBuilder( ausn.Message );
            for( Exception innen = ausn.InnerException; innen != null; innen = innen.InnerException )
            {
                text.Append( "\n" ).Append( innen.Message );
            }
            return text.ToString();
        }
    }

    public static class OklabiManaged
    {
        public static void SchreibeKonsole( string text, bool zeilenende )
        {
            if( zeilenende )
            {
                Console.WriteLine( text );
            }
            else
            {
                Console.Write( text );
            }
        }
    }

    /// <summary>
    /// A text file written line by line in UTF-8; Oeffne replaces an existing file.
    /// </summary>
    public class DateiAusgabe
    {
        private string datei;
        private StreamWriter schreiber;

        private DateiAusgabe( string datei )
        {
            this.datei = datei;
        }

        public static DateiAusgabe Erzeuge( string datei )
        {
            return new DateiAusgabe( datei );
        }

        public void Oeffne()
        {
            schreiber = new StreamWriter( datei, false, new UTF8Encoding( false ) );
        }

        public void SchreibeZeile( string text )
        {
            schreiber.WriteLine( text );
        }

        public void Leere()
        {
            schreiber.Flush();
        }

        public void Schliesse()
        {
            if( schreiber != null )
            {
                schreiber.Dispose();
                schreiber = null;
            }
        }

        public void Vernichte()
        {
            Schliesse();
        }

        public eKodierung GibKodierung()
        {
            return eKodierung.ekdUTF8;
        }
    }

    /// <summary>
    /// Walks a list in either of two ways: MoveNext before each object, or IstBeendet and Weiter
    /// around each object, which starts on the first one.
    /// </summary>
    public class Enumerator
    {
        private IList<object> liste;
        private int position = 0;
        private bool begonnen = false;

        internal Enumerator( IList<object> liste )
        {
            this.liste = liste;
        }

        public bool MoveNext()
        {
            if( begonnen )
            {
                position++;
            }
            begonnen = true;
            return position < liste.Count;
        }

        public bool IstBeendet()
        {
            return position >= liste.Count;
        }

        public void Weiter()
        {
            begonnen = true;
            position++;
        }

        public T GibObjekt<T>()
        {
            return (T)liste[position];
        }
    }
}
