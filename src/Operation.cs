/*
 * Holds the parameters of one scripted batch step and chooses the executor that runs it. The
 * Exekutor property picks and caches an IExekutor by kind of step and data source. The profile,
 * the code list version and the code list are owned by the operation: the profile and the list are
 * created lazily on first read, and replacing or finalizing any of them frees it through
 * Vernichte. Numeric fields start at values such as -1 and -99 that mean unset, and the executors
 * turn these into defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Oklabi_NET;

namespace OKSTRAWerkzeug
{
    /// <summary>
    /// Kind of step; together with Datenart it decides which executor Exekutor creates.
    /// </summary>
    public enum Operationsart
    {
        Unbekannt = 0,
        Import,
        Export,
        Check,
        Korrektur,
        Migration,
        Transformation,
    }

    /// <summary>
    /// Import and Export get an executor only for Datei and Datenbank, so Service and Unbekannt
    /// leave Exekutor null.
    /// </summary>
    public enum Datenart
    {
        Unbekannt = 0,
        Datei,
        Datenbank,
        Service,
    }

    public enum Datenformat
    {
        Unbekannt = 0,
        XML,
        CTE,
        SQLite,
    }

    /// <summary>
    /// Only gz makes Komprimiere true; Ohne and Unbekannt both mean no compression.
    /// </summary>
    public enum Datenkompression
    {
        Unbekannt = 0,
        Ohne,
        gz,
    }

    /// <summary>
    /// DbExportierer maps only Latin1 to LATIN1 and all other values to UTF8, and its Pruefe turns
    /// Unbekannt into UTF8.
    /// </summary>
    public enum Zeichenkodierung
    {
        Unbekannt = 0,
        UTF8,
        Latin1,
        Windows1252,
    }

    public class Operation
    {
        private Operationsart aktion;
        private IExekutor exekutor;
        private Datenart daten;
        private Datenformat format;
        private Datenkompression kompression;
        private string protokoll;
        private string datei;
        private string host;
        private string database;
        private string schema;
        private string user;
        private string pass;
        private string serverUrl;
        private Zeichenkodierung encoding;
        private bool expressgeo;
        private bool ignoriereschemafehler;
        private bool ignoriereladefehler;
        private Oklabi_NET.Version zielVersion;
        private FblVersion fbv;
        private Fachbedeutungsliste fbliste;
        private Profil profil;
        /// <summary>
        /// True while FindeProfil runs, so the Profil getter does not start a second lookup in the
        /// meantime.
        /// </summary>
        private bool profilLesend;
        private string profildatei;
        private string profilname;
        private string korrektur;
        private Fortschrittswaechter progress;
        /// <summary>
        /// Port -1 means unset: the database export falls back to 5432, while the database import
        /// rejects it.
        /// </summary>
        private int port = -1;
        /// <summary>
        /// Dimension -1 means unset; DbExportierer.Pruefe turns it into 3 and otherwise allows only
        /// 2 or 3.
        /// </summary>
        private int dimension = -1;
        private eKoordRefSys srs = eKoordRefSys.eKRS_undefiniert;
        /// <summary>
        /// Both default to true and are sent as genericgeometry and reducegeometry by the database
        /// export.
        /// </summary>
        private bool generisch = true;
        private bool reduzieren = true;
        /// <summary>
        /// The script lists are created here and never replaced, so callers add entries to them in
        /// place through SQLSkripte and InitSkripte.
        /// </summary>
        private List<string> finalscripts = new List<string>();
        private List<string> initscripts = new List<string>();
        /// <summary>
        /// Threads -99 means unset and is passed on as 0.
        /// </summary>
        private int threads = -99;
        /// <summary>
        /// LokaleId and Textpool use -1 for unset, and the executors treat only 1 as on.
        /// </summary>
        private int lokaleId = -1;
        private int textPool = -1;

        public Operation()
        {
        }

        /// <summary>
        /// Assigning null through the setters makes each of them call Vernichte on the object it
        /// holds, so the operation frees what it owns.
        /// </summary>
        ~Operation()
        {
            Profil = null;
            Fbliste = null;
            Fbv = null;
        }

        // Abgeleitete Instanz für die auszuführende Operation
        public IExekutor Exekutor
        {
            // The executor is built on first read and then cached, so changing Aktion or Daten
            // afterwards no longer affects it. An Unbekannt action, or Import or Export with a
            // data source other than Datei or Datenbank, yields null.
            get
            {
                if( exekutor == null )
                {
                    switch( aktion )
                    {
                        case Operationsart.Check:
                            exekutor = new Pruefer();
                            break;
                        case Operationsart.Export:
                            if( daten == Datenart.Datei )
                            {
                                exekutor = new DateiExportierer();
                            }
                            else
                            if( daten == Datenart.Datenbank )
                            {
                                exekutor = new DbExportierer();
                            }
                            break;
                        case Operationsart.Import:
                            if( daten == Datenart.Datei )
                            {
                                exekutor = new DateiImportierer();
                            }
                            else
                            if( daten == Datenart.Datenbank )
                            {
                                exekutor = new DbImportierer();
                            }
                            break;
                        case Operationsart.Korrektur:
                            exekutor = new Korrigierer();
                            break;
                        case Operationsart.Migration:
                            exekutor = new Migrierer();
                            break;
                        case Operationsart.Transformation:
                            exekutor = new Transformierer();
                            break;
                        default:
                            break;
                    }
                }
                return exekutor;
            }
        }

        public Operationsart Aktion
        {
            get { return aktion; }
            set { aktion = value; }
        }

        public Datenart Daten
        {
            get { return daten; }
            set { daten = value; }
        }

        public string Protokoll
        {
            get { return protokoll; }
            set { protokoll = value; }
        }

        public string Datei
        {
            get { return datei; }
            set { datei = value; }
        }

        public string Host
        {
            get { return host; }
            set { host = value; }
        }

        public string Datenbank
        {
            get { return database; }
            set { database = value; }
        }

        public string Schema
        {
            get { return schema; }
            set { schema = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public string ServerUrl
        {
            get { return serverUrl; }
            set { serverUrl = value; }
        }

        public int Dimension
        {
            get { return dimension; }
            set { dimension = value; }
        }

        public eKoordRefSys Srs
        {
            get { return srs; }
            set { srs = value; }
        }

        public Zeichenkodierung Kodierung
        {
            get { return encoding; }
            set { encoding = value; }
        }

        public bool Generisch
        {
            get { return generisch; }
            set { generisch = value; }
        }

        public bool Reduzieren
        {
            get { return reduzieren; }
            set { reduzieren = value; }
        }

        public bool ExpressGeo
        {
            get { return expressgeo; }
            set { expressgeo = value; }
        }

        public string User
        {
            get { return user; }
            set { user = value; }
        }

        public string Pass
        {
            get { return pass; }
            set { pass = value; }
        }

		public Oklabi_NET.Version ZielVersion
		{
			get { return zielVersion; }
			set { zielVersion = value; }
		}

        public Profil Profil
		{
            // While no profile is set and no lookup is running, each read calls FindeProfil. A
            // failed lookup leaves null, so the next read tries again and reports its errors
            // again.
            get
            {
                if( profil == null && !profilLesend )
                {
					FindeProfil();
                }
                return profil;
            }
			set
            {
                // The old profile is freed only when it is replaced by null or by one with a
                // different identifier, so the same profile assigned again stays alive. Errors
                // while freeing are reported, not thrown.
                if( profil != null )
                {
                    if( value == null || profil.GibIdentifizierer() != value.GibIdentifizierer() )
                    {
                        try
                        {
                            profil.Vernichte();
                        }
                        catch( Exception ausn )
                        {
                            Batch.Melde( "Fehler bei Freigabe Profil: " + Ausnahme.GibAusnahmeText( ausn ),
                                eMeldTyp.FEHLER );
                        }
                    }
                }
                profil = value;
            }
		}

		public string Profildatei
		{
			get { return profildatei; }
			set { profildatei = value; }
		}

		public string Profilname
		{
			get { return profilname; }
			set { profilname = value; }
		}

		public string Korrektur
		{
			// Always lower-case and never null: KM reads as km, and a missing value reads as an
			// empty string.
			get { return ( korrektur == null ? "" : korrektur.ToLower() ); }
			set { korrektur = value; }
		}

		public FblVersion Fbv
		{
			get { return fbv; }
			set
            {
                // Same ownership rule as Profil: a different or null value frees the old version,
                // here without catching errors.
                if( fbv != null )
                {
                    if( value == null || fbv.GibIdentifizierer() != value.GibIdentifizierer() )
                    {
                        fbv.Vernichte();
                    }
                }
                fbv = value;
            }
		}

		public Fachbedeutungsliste Fbliste
		{
            get
            {
                // Built from Fbv on first read; with no Fbv it stays null, and every later read
                // tries again.
                if( fbliste == null )
                {
                    FindeFbliste();
                }
                return fbliste;
            }
            set
			{
                // Frees the previous list unless the new one has the same identifier, and errors
                // while freeing are reported.
                if( fbliste != null )
                {
                    if( value == null || value.GibIdentifizierer() != fbliste.GibIdentifizierer() )
                    {
                        try
                        {
                            fbliste.Vernichte();
                        }
                        catch( Exception ausn )
                        {
                            Batch.Melde( "Fehler bei Freigabe Fachbedeutungsliste: " + Ausnahme.GibAusnahmeText( ausn ),
                                eMeldTyp.FEHLER );
                        }
                    }
                }
                fbliste = value;
            }
		}

		public bool XmlFormat
		{
			// XML is the default format, so Unbekannt also counts as XML.
			get { return format == Datenformat.XML
				|| format == Datenformat.Unbekannt; }
		}
        public bool CteFormat
        {
            get { return format == Datenformat.CTE; }
        }
        public bool SqliteFormat
        {
            get { return format == Datenformat.SQLite; }
        }

        public bool Komprimiere
        {
            get { return kompression == Datenkompression.gz; }
        }

        public Datenformat Format
        {
            get { return format; }
            set { format = value; }
        }

        public Datenkompression Kompression
        {
            get { return kompression; }
            set { kompression = value; }
        }

		public Fortschrittswaechter Fortschritt
		{
			get { return progress; }
			set { progress = value; }
		}

        // Skriptdateien
        public List<string> SQLSkripte
        {
            get { return finalscripts; }
        }

        public List<string> InitSkripte
        {
            get { return initscripts; }
        }

        public int Threads
        {
            get { return threads; }
            set { threads = value; }
        }

        public int LokaleId
        {
            get { return lokaleId; }
            set { lokaleId = value; }
        }

        public int Textpool
        {
            get { return textPool; }
            set { textPool = value; }
        }

        public bool IgnoriereSchemafehler
        {
            get { return ignoriereschemafehler; }
            set { ignoriereschemafehler = value; }
        }

        public bool IgnoriereLadefehler
        {
            get { return ignoriereladefehler; }
            set { ignoriereladefehler = value; }
        }

        /// <summary>
        /// Resolves profil from Profildatei and Profilname and returns false when that fails;
        /// errors are reported, not thrown. With a file, the file must exist, and without a name it
        /// must hold exactly one profile. With only a name, the first profile of that name wins.
        /// With neither, no search runs, profil stays null and the result is true.
        /// </summary>
        protected bool FindeProfil()
        {
            bool ok = true;
            profilLesend = true;

            try
            {
                profil = null;

                bool einprofil = false;

                // This local FileInfo hides the string field of the same name, so the string is
                // read through the Profildatei property.
                FileInfo profildatei = null;
                if( Profildatei != null )
                {
                    profildatei = new FileInfo( Profildatei );
                    if( !profildatei.Exists )
                    {
                        Batch.Melde( "Profil-Datei " + Profildatei + " existiert nicht", eMeldTyp.FEHLER );
                        ok = false;
                        profildatei = null;
                    }
                    else
                    {
                        // With a file, einprofil means no name filter applies; in the branch
                        // without a file it means a name is available to search for.
                        einprofil = Profilname == null;
                        Profil.SetzeProfildatei( Profildatei );
                    }
                }
                else
                {
                    einprofil = Profilname != null;
                }

                if( ok && ( profildatei != null || einprofil ) )
                {
                    Profil found = null;
                    Enumerator profile = Profil.GibProfile();
                    while( profile.MoveNext() )
                    {
                        Profil pr = profile.GibObjekt<Profil>();
                        if( profildatei != null )
                        {
                            // Profiles are matched by full path, so a relative and an absolute
                            // path to the same file agree. The comparison is case-sensitive, and a
                            // name, when given, must match exactly.
                            if( ! ( new FileInfo( pr.GibDateiname() ).FullName ).Equals( profildatei.FullName )
                                || ( !einprofil && !pr.GibName().Equals( Profilname ) ) )
                            {
                                continue;
                            }
                            if( found == null )
                            {
                                found = pr;
                            }
                            else
                            {
                                // A second match makes the choice ambiguous: found is dropped and
                                // the search stops with false.
                                Batch.Melde( "Profil-Datei " + Profildatei + " enthält mehr als ein Profil"
                                    + ( !einprofil ? " mit Name " + Profilname : "" ), eMeldTyp.FEHLER );
                                found = null;
                                ok = false;
                                break;
                            }
                        }
                        else
                        {
                            if( pr.GibName().Equals( Profilname ) )
                            {
                                found = pr;
                                break;
                            }
                        }
                    }
                    if( ok && found != null )
                    {
                        profil = found;
                    }
                    if( ok && profil == null )
                    {
                        // With file p.xml and name X, for example, the message ends in
                        // "Profildatei: p.xml Profilname: X".
                        string meldung = Profildatei == null ? "" : "Profildatei: " + Profildatei;
                        if( Profilname != null )
                        {
                            meldung = meldung + ( meldung.Length == 0 ? "" : " " ) + "Profilname: " + Profilname;
                        }
                        Batch.Melde( "Profil konnte nicht bestimmt werden für " + meldung,
                            eMeldTyp.FEHLER );
                        ok = false;
                    }
                }
            }
            catch( Exception ausn )
            {
                Batch.Melde( "Fehler bei Erzeugung Profil: " + Ausnahme.GibAusnahmeText( ausn ),
                    eMeldTyp.FEHLER );
                ok = false;
            }
            finally
            {
                // Reset in finally, so that every exit, including an exception, lets later reads
                // of Profil look up again.
                profilLesend = false;
            }

            return ok;
        }

        /// <summary>
        /// Creates the code list from Fbv through the Fbliste setter, which frees any previous
        /// list, and sets the list to null when there is no Fbv. Errors are reported and give
        /// false.
        /// </summary>
        protected bool FindeFbliste()
        {
            bool ok = true;
            try
            {
                if( Fbv != null )
                {
                    Fbliste = Fachbedeutungsliste.Erzeuge( Fbv );
                }
                else
                {
                    Fbliste = null;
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
    }
}
