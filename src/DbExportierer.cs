/*
 * Exports the loaded data set into a database by turning the operation into newline-separated
 * key=value text for tool.BatchDbExport. Pruefe checks the connection fields, fills in defaults
 * for dimension and encoding, and confirms that every SQL script file can be read. It reports all
 * problems before returning.
 */
using System;
using System.IO;
using System.Text;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
    /// <summary>
    /// Operation/Exekutor zum Export in eine Datenbank
    /// </summary>
    public class DbExportierer : IExekutor
    {
        public DbExportierer()
        {
        }

		public bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel )
		{
            try
            {
                // Unset values get defaults here: a null schema becomes public, port -1 becomes
                // 5432 and threads -99 becomes 0, so host db1 with port -1 yields the lines
                // server=db1 and port=5432. Only Latin1 sends LATIN1, and every other Kodierung
                // value sends UTF8. Dimension is written as stored, so it is 3 only after Pruefe
                // has replaced the -1 default.
                string paras = "server=" + oper.Host
                    + "\ndatenbank=" + oper.Datenbank
                    + "\nschema=" + ( oper.Schema == null ? "public" : oper.Schema )
                    + "\nport=" + ( oper.Port == -1 ? "5432" : oper.Port.ToString() )
                    + "\nuser=" + oper.User
                    + "\npassword=" + oper.Pass
                    + "\nthreads=" + ( oper.Threads == -99 ? "0" : oper.Threads.ToString() )
                    + "\nencoding=" + ( oper.Kodierung == Zeichenkodierung.Latin1 ? "LATIN1" : "UTF8" )
                    + "\ndimension=" + ( oper.Dimension.ToString() )
                    + "\ncoordrefsys=" + ( ((int)oper.Srs).ToString() )
                    + "\ngenericgeometry=" + ( oper.Generisch ? "true" : "false" )
                    + "\nexpress=" + ( oper.ExpressGeo ? "true" : "false" )
                    + "\nreducegeometry=" + ( oper.Reduzieren ? "true" : "false" )
                ;

                // LokaleId and Textpool add a line only when they are exactly 1; otherwise the key
                // is left out.
                if( oper.LokaleId == 1 )
                {
                    paras += "\nlokal=true";
                }
                if( oper.Textpool == 1 )
                {
                    paras += "\ntextpool=true";
                }
                // Each script adds its own line with a repeated key, in list order, so two init
                // scripts give two initscript= lines.
                foreach( string name in oper.InitSkripte )
                {
                    paras += "\ninitscript=" + name;
                }
                foreach( string name in oper.SQLSkripte )
                {
                    paras += "\nsqlscript=" + name;
                }

                tool.BatchDbExport( paras, oper.Profil, oper.Fortschritt );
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
			// Port -1 passes as unset and later becomes 5432, while 0, values below -1 and values
			// above 65535 are rejected. Text that is blank or only whitespace counts as missing.
			if( oper.Host == null || oper.Host.Trim().Length == 0
				|| oper.Datenbank == null || oper.Datenbank.Trim().Length == 0
                || oper.Port < -1 || oper.Port == 0 || oper.Port > 65535
                || oper.User == null || oper.User.Trim().Length == 0
				|| oper.Pass == null || oper.Pass.Trim().Length == 0 )
			{
				Batch.Melde( "Datenbankparameter unvollständig", eMeldTyp.FEHLER );
				ok = false;
			}
            // Pruefe writes back into the operation: dimension -1 becomes 3 and an Unbekannt
            // encoding becomes UTF8, and FuehreAus then sends these values.
            if( oper.Dimension == -1 )
            {
                oper.Dimension = 3;
            }
            else
            if( oper.Dimension < 2 || oper.Dimension > 3 )
            {
                Batch.Melde( "Dimension der Geometrie ungültig, nur 2 oder 3 erlaubt", eMeldTyp.FEHLER );
                ok = false;
            }
            if( oper.Kodierung == Zeichenkodierung.Unbekannt )
            {
                oper.Kodierung = Zeichenkodierung.UTF8;
            }

            foreach( string eskript in oper.SQLSkripte )
            {
                FileInfo sqlskript = new FileInfo(eskript);
                if( !sqlskript.Exists )
                {
                    Batch.Melde( "SQL-Skriptdatei nicht gefunden " + eskript, eMeldTyp.FEHLER );
                    ok = false;
                    continue;
                }
                // Each script is read completely with the system default encoding only to prove it
                // is readable; the content is discarded.
                StreamReader sqlreader = new StreamReader(sqlskript.FullName, Encoding.Default);
                try
                {
                    sqlreader.ReadToEnd();
                }
                catch( System.Exception ausn )
                {
                    Batch.Melde("SQL-Skriptdatei nicht lesbar " + eskript + "\n" + ausn.Message,
                        eMeldTyp.FEHLER );
                    ok = false;
                    continue;
                }
                finally
                {
                    sqlreader.Close();
                }
            }

			return ok;
		}

		public string Beschreibe( Operation oper )
		{
			return "Exportiere geladenen Datenbestand in Datenbank";
		}
    }
}
