/*
 * Reads a data set from a database into the tool, passing the connection values as
 * newline-separated key=value text to tool.BatchDbImport. Pruefe only checks that the connection
 * fields are present.
 */
using System;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
    /// <summary>
    /// Operation/Exekutor zum Import aus einer Datenbank
    /// </summary>
    public class DbImportierer : IExekutor
    {
        public DbImportierer()
        {
        }

		public bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel )
		{
            try
            {
                // Unlike the export, the port is passed unchanged and has no default, because
                // Pruefe rejects the unset -1. A null schema becomes public, threads -99 becomes
                // 0, and verbose is always false.
                string paras = "server=" + oper.Host
                    + "\ndatenbank=" + oper.Datenbank
                    + "\nschema=" + ( oper.Schema == null ? "public" : oper.Schema )
                    + "\nport=" + oper.Port.ToString()
                    + "\nuser=" + oper.User
                    + "\npassword=" + oper.Pass
                    + "\nthreads=" + ( oper.Threads == -99 ? "0" : oper.Threads.ToString() )
                    + "\nverbose=false";

                tool.BatchDbImport( paras, oper.Profil, oper.Fortschritt );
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
			// Blank text counts as missing, and any port other than -1 is accepted here.
			if( oper.Host == null || oper.Host.Trim().Length == 0
				|| oper.Datenbank == null || oper.Datenbank.Trim().Length == 0
                || oper.Port == -1
				|| oper.User == null || oper.User.Trim().Length == 0
				|| oper.Pass == null || oper.Pass.Trim().Length == 0 )
			{
				Batch.Melde( "Datenbankparameter unvollständig", eMeldTyp.FEHLER );
				return false;
			}

            return true;
		}

		public string Beschreibe( Operation oper )
		{
			return "Importiere Datenbestand aus Datenbank";
		}
    }
}
