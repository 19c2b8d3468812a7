/*
 * Corrects the station unit of road points in the loaded data set by passing the mode to
 * tool.BatchStatKorrektur. Only the modes m and km are accepted.
 */
using System;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
	/// <summary>
	/// Operation/Exekutor zur Korrektur
	/// </summary>
	public class Korrigierer : IExekutor
	{
		public Korrigierer()
		{
		}

		public bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel )
		{
			try
			{
				tool.BatchStatKorrektur( oper.Korrektur, oper.Fortschritt );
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

			// Korrektur is lower-cased and null becomes empty, so KM passes as km and a missing
			// value is reported as not allowed.
			if( oper.Korrektur != "m" && oper.Korrektur != "km" )
			{
				Batch.Melde( "Korrekturmods: " + oper.Korrektur + " ist unzulässig.", eMeldTyp.FEHLER );
				ok = false;
			}

			return ok;
		}

		public string Beschreibe( Operation oper )
		{
			string para = "";
			if( oper.Korrektur == "m")
			{
				para = "Station bei Strassenpunkten von m nach km";
			}
			else
			if( oper.Korrektur == "km")
			{
				para = "Station bei Strassenpunkten von km nach m";
			}
			else
			{
				para = "unbekannter Parameter (" + oper.Korrektur + ")";
			}
			return "Korrigiere geladenen Datenbestand: " + para;
		}
	}
}
