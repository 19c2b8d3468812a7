/*
 * Checks the loaded data set for consistency against the operation's profile and code list. Both
 * are resolved lazily by Operation, so Pruefe and Beschreibe start the lookup by reading the
 * properties, and lookup errors are reported there.
 */
using System;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
    /// <summary>
    /// Operation/Exekutor zur Prüfung Konsistenz
    /// </summary>
    public class Pruefer : IExekutor
    {
        public Pruefer()
        {
        }

		public bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel )
		{
            try
            {
				tool.prüfeBatch( oper.Profil, oper.Fbliste, oper.Fortschritt );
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
			bool ok = true;

            try
            {
                // A profile is required only when a name or a file was given; with neither, the
                // check runs without one.
                if( oper.Profilname != null || oper.Profildatei != null )
                {
                    ok = ( oper.Profil != null );
                }
            }
            catch( Exception ausn )
            {
                Batch.Melde( "Fehler bei Erzeugung Profil: " + Ausnahme.GibAusnahmeText( ausn ),
                    eMeldTyp.FEHLER );
                ok = false;
            }
            try
            {
                if( oper.Fbv != null )
                {
                    // &= keeps an earlier profile failure, and the list is required only when a
                    // code list version was set.
                    ok &= ( oper.Fbliste != null );
                }
            }
            catch( Exception ausn )
            {
                Batch.Melde( "Fehler bei Erzeugung Fachbedeutungsliste: " + Ausnahme.GibAusnahmeText( ausn ),
                    eMeldTyp.FEHLER );
                ok = false;
            }

			return ok;
		}

		public string Beschreibe( Operation oper )
		{
			string para = "";

            // Reading Profil here runs the lookup again if it failed before, which repeats its
            // error messages.
            if( oper.Profil != null )
            {
                para += ", Profil: " + oper.Profil.GibName() + " (" + oper.Profil.GibDateiname() + ")";
            }
            if( oper.Fbv != null )
            {
                para += ", Fachbedeutungslisten-Version: " + oper.Fbv.GibText();
            }

			return "Prüfe geladenen Datenbestand auf Konsistenz" + para;
		}
    }
}
