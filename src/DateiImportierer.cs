/*
 * Loads a data set file into the tool, passing whether the file is SQLite and which profile the
 * operation resolves. Pruefe only confirms that the file exists, and any exception while loading
 * becomes an error message and a false result.
 */
using System;
using System.IO;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
    /// <summary>
    /// Operation/Exekutor zum Import aus einer Datei
    /// </summary>
    public class DateiImportierer : IExekutor
    {
        public DateiImportierer()
        {
        }

		public bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel )
		{
            try
            {
                // Reading oper.Profil here may start the profile lookup of Operation if no profile
                // was resolved yet.
                tool.LadeOkstraDatei( oper.Datei, oper.SqliteFormat, oper.Fortschritt, oper.Profil );
				return true;
            }
            catch( Exception ausn )
            {
				Batch.Melde( "Fehler: " + Ausnahme.GibAusnahmeText( ausn ), eMeldTyp.FEHLER );
				return false;
			}
        }

		public bool Pruefe( Operation oper, OKSTRAWerkzeug tool )
		{
			if( oper.Datei == null)
			{
				Batch.Melde( "Datei unbekannt", eMeldTyp.FEHLER );
				return false;
			}
			FileInfo importdatei = new FileInfo( oper.Datei );
			if( ! importdatei.Exists )
			{
				Batch.Melde( "Importdatei " + oper.Datei + " existiert nicht",
					eMeldTyp.FEHLER );
				return false;
			}

            return true;
		}

		public string Beschreibe( Operation oper )
		{
			return "Importiere Datenbestand aus Datei "
				+ ( oper.Datei == null ? "<fehlt>" : oper.Datei );
		}
    }
}
