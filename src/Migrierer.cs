/*
 * Migrates the loaded data set of the tool to the operation's target version. FuehreAus ends early
 * with a hint when the data set already has that version. Otherwise it runs Pruefe itself before
 * migrating.
 */
using System;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
	/// <summary>
	/// Operation/Exekutor zur Migration
	/// </summary>
	public class Migrierer : IExekutor
	{
		public Migrierer()
		{
		}

		public bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel )
		{
			if( tool.Bestand != null && tool.Bestand.GibVersion().IstGleich( oper.ZielVersion ) )
			{
				Batch.Melde( "Migration: Bestand besitzt bereits die Zielversion", eMeldTyp.HINWEIS );
				return true;
			}

			if( Pruefe( oper, tool ) )
			{
				try
				{
					tool.migriereBatch( oper.ZielVersion, oper.Fortschritt );
					return true;
				}
				catch( Exception ausn )
				{
					Batch.Melde( "Fehler: " + Ausnahme.GibAusnahmeText( ausn ), eMeldTyp.FEHLER );
				}
			}
			return false;
		}

		public bool Pruefe( Operation oper, OKSTRAWerkzeug tool )
		{
			// A missing target, or one whose text contains a question mark, counts as no valid
			// version.
			if( oper.ZielVersion == null || oper.ZielVersion.GibText().IndexOf( "?" ) >= 0 )
			{
				Batch.Melde( "Migration: keine gültige Zielversion angegeben", eMeldTyp.FEHLER );
				return false;
			}

			return true;
		}

		public string Beschreibe( Operation oper )
		{
			return "Migriere geladenen Datenbestand in Version "
				+ ( oper.ZielVersion == null ? "(keine)" : oper.ZielVersion.GibText( true ) );
		}
	}
}
