/*
 * Writes the loaded data set of the tool to a file as XML, CTE or SQLite. FuehreAus lets the
 * operation override global settings and the tool's chosen code list for this one export. A
 * finally block restores them, so later steps see the old state. Pruefe only checks that the
 * target file can be written, and Beschreibe builds the line shown for the step.
 */
using System;
using System.IO;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
    /// <summary>
    /// Operation/Exekutor zum Export in eine Datei
    /// </summary>
    public class DateiExportierer : IExekutor
    {
        public DateiExportierer()
        {
        }

		public bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel )
		{
            // These values and the list read below are the state that finally restores, so they
            // must be read before any override happens.
            bool lokaleIds = Umgebung.GibEinstellung<bool>( eEinstellung.SQLiteMitLokalenIds );
            bool textpool = Umgebung.GibEinstellung<bool>( eEinstellung.SQLiteMitTextFremdschluesseln );
            int threads = Umgebung.GibEinstellung<int>( eEinstellung.Threads );

            Fachbedeutungsliste fbliste = tool.GewählteFBListe;

            // ueberschrieben is set as soon as any setting or the list is overridden, and only then
            // does finally write the saved values back.
            bool ueberschrieben = false;
            try
            {
                if( oper.SqliteFormat )
                {
                    // LokaleId and Textpool count as on only when they are 1, so an unset -1
                    // forces the setting off: a global true with LokaleId -1 is switched to false
                    // for this export.
                    if( lokaleIds != ( oper.LokaleId == 1 ) )
                    {
                        ueberschrieben = true;
                        Umgebung.SetzeEinstellung<bool>( eEinstellung.SQLiteMitLokalenIds, ( oper.LokaleId == 1 ) );
                    }
                    if( textpool != ( oper.Textpool == 1 ) )
                    {
                        ueberschrieben = true;
                        Umgebung.SetzeEinstellung<bool>( eEinstellung.SQLiteMitTextFremdschluesseln, ( oper.Textpool == 1 ) );
                    }
                }
                // Threads -99 means unset and maps to 0; with a global value of 4 and -99 here,
                // the export runs with 0 and 4 is restored afterwards.
                if( threads != ( oper.Threads == -99 ? 0 : oper.Threads ) )
                {
                    ueberschrieben = true;
                    Umgebung.SetzeEinstellung<int>( eEinstellung.Threads, ( oper.Threads == -99 ? 0 : oper.Threads ) );
                }
                // Reading oper.Fbliste may create the list from Fbv; the tool's list is swapped
                // only when both lists exist and their version texts differ.
                if( ( oper.Fbliste != null ) && ( fbliste != null ) && ( !oper.Fbliste.GibFblVersion()
                        .GibText().Equals( fbliste.GibFblVersion().GibText() ) ) )
                {
                    ueberschrieben = true;
                    tool.GewählteFBListe = oper.Fbliste;
                }

                tool.Entlade_Bestand(tool.Bestand,
					oper.XmlFormat,
                    oper.SqliteFormat,
                    oper.Komprimiere,
                    oper.Datei,
					oper.Dimension,
					oper.Fortschritt,
                    oper.Profil );
                return true;
			}
			catch( Exception ausn )
			{
				Batch.Melde( "Fehler: " + Ausnahme.GibAusnahmeText( ausn ), eMeldTyp.FEHLER );
				return false;
            }
            finally
            {
                // All four values are written back, including those left unchanged, whether the
                // export succeeded or threw.
                if( ueberschrieben )
                {
                    Umgebung.SetzeEinstellung<bool>( eEinstellung.SQLiteMitLokalenIds, lokaleIds );
                    Umgebung.SetzeEinstellung<bool>( eEinstellung.SQLiteMitTextFremdschluesseln, textpool );
                    Umgebung.SetzeEinstellung<int>( eEinstellung.Threads, threads );
                    tool.GewählteFBListe = fbliste;
                }
            }
		}

		/// <summary>
		/// An existing file must not be read-only, and a new file needs an existing directory;
		/// exceptions raised while checking become error messages and false.
		/// </summary>
		public bool Pruefe( Operation oper, OKSTRAWerkzeug tool )
		{
			if( oper.Datei == null)
			{
				Batch.Melde( "Datei unbekannt", eMeldTyp.FEHLER );
				return false;
			}
			FileInfo exportdatei = new FileInfo( oper.Datei );
			try
			{
				if( exportdatei.Exists )
				{
					if( exportdatei.IsReadOnly )
					{
						Batch.Melde( "Exportdatei " + oper.Datei + " kann nicht überschrieben werden",
							eMeldTyp.FEHLER );
						return false;
					}
				}
				else
				{
					if( ! exportdatei.Directory.Exists )
					{
						Batch.Melde( "Verzeichnis fehlt für Exportdatei " + oper.Datei,
							eMeldTyp.FEHLER );
						return false;
					}
				}
			}
			catch( System.IO.FileNotFoundException )
			{
				if( ! exportdatei.Directory.Exists )
				{
					Batch.Melde( "Verzeichnis fehlt für Exportdatei " + oper.Datei,
						eMeldTyp.FEHLER );
					return false;
				}
			}
			catch( UnauthorizedAccessException )
			{
				Batch.Melde( "Exportdatei " + oper.Datei + " ist nicht zugreifbar" ,
					eMeldTyp.FEHLER );
				return false;
			}
			catch( Exception )
			{
				Batch.Melde( "Exportdatei " + oper.Datei + " kann nicht geschrieben werden" ,
					eMeldTyp.FEHLER );
				return false;
			}

            return true;
		}

		public string Beschreibe( Operation oper )
		{
            string format = "Format: " + oper.Format.ToString();
            // Compression is named only for formats other than SQLite, so XML with gz gives
            // "Format: XML, komprimiert"; for SQLite, Komprimiere is still passed to the export.
            if( oper.Komprimiere && !oper.SqliteFormat )
            {
                format += ", komprimiert";
            }

            return "Exportiere geladenen Datenbestand (" + format + ") in Datei "
				+ ( oper.Datei == null ? "<fehlt>" : oper.Datei );
		}
    }
}
