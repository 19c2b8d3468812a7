/*
 * Transforms the coordinates of the loaded data set into the operation's target reference or
 * height system through tool.transformBatch. Pruefe accepts only a fixed list of systems and
 * reports any other value as not allowed.
 */
using System;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
	/// <summary>
	/// Operation/Exekutor zur Transformation
	/// </summary>
	public class Transformierer : IExekutor
	{
		public Transformierer()
		{
		}

		public bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel )
		{
            try
            {
                tool.transformBatch( oper.Srs, oper.Fortschritt );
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
			// The accepted targets are listed explicitly, so a new system must be added here
			// before a step can use it.
			switch( oper.Srs )
			{
				case eKoordRefSys.eKRS_unbekannt:
				case eKoordRefSys.eKRS_DHDN_GK:
				case eKoordRefSys.eKRS_UTM:
				case eKoordRefSys.eKRS_UTM_Zone32N:
				case eKoordRefSys.eKRS_UTM_Zone33N:
				case eKoordRefSys.eKRS_ETRS89:
				case eKoordRefSys.eKRS_ETRS89_NH:
				case eKoordRefSys.eKRS_ETRS89_HH:
				case eKoordRefSys.eKRS_EPSG_4937:
				case eKoordRefSys.eKRS_EPSG_4979:
					return true;

				default:
					Batch.Melde( "Transformation: " + oper.Srs.ToString()
						+ " ist unzulässig.",
						eMeldTyp.FEHLER );
					return false;
			}
		}

		public string Beschreibe( Operation oper )
		{
			return "Transformiere geladenen Datenbestand in Ziel-Koordinatenreferenz- oder Höhensystem";
		}
    }
}
