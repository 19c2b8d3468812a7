/*
 * Turns the command-line options into a list of Operation objects, checks every operation through
 * its executor, and then runs them one after another. It stops at the first operation that fails.
 * The static fields hold the shared state: performBatch fills operList and creates tool, Main
 * creates the console logger protokoll, an optional batch log file becomes batchProt, and
 * FindeVersion fills mapVersion on first use. Main destroys the loggers and the cached versions at
 * the end. Each BatchProtokollant registers itself with Umgebung, keeps the logger it replaced and
 * restores that logger in Vernichte. For every operation, one instance of it scans the messages
 * for error phrases that decide whether the run continues. BatchFortschritt redraws a single
 * console line with a percentage, a spinner, a bar and an info text, and ConsoleEx asks kernel32
 * whether the standard handles go to a real console.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using OKSTRAWerkzeug;
using Oklabi_NET;

using Version = Oklabi_NET.Version;

namespace OKSTRAWerkzeug
{
    /// <summary>
    /// Static driver with a fixed order: Main sets up the console and logging, performBatch parses,
    /// checks and runs, and Main then releases the cached versions and the loggers.
    /// </summary>
    internal static class Batch
    {
        private const string FP = "Honi soit qui mal y pense";

        /// <summary>
        /// Created in performBatch only after the command line parsed without errors, so it stays
        /// null when the run ends earlier; UnhandledExceptionCatcher also uses it.
        /// </summary>
        static private OKSTRAWerkzeug tool = null;

        /// <summary>
        /// Log file set by a -protokoll option that comes before any operation option; only the
        /// first such option creates it.
        /// </summary>
        static private BatchProtokollant batchProt = null;

        /// <summary>
        /// Console logger created in Main with MeldeKonsole as its output channel; it lives for the
        /// whole run and is destroyed at the end of Main.
        /// </summary>
        static private Protokollant protokoll = null;

        /// <summary>
        /// Operations in command-line order; each operation option appends one entry and all later
        /// sub-options change that entry.
        /// </summary>
        static private List<Operation> operList = new List<Operation>();

        /// <summary>
        /// Name of the batch log file; once it is set, later operation-less -protokoll options only
        /// produce a warning.
        /// </summary>
        static private string logfile = null;

        /// <summary>
        /// Cache of Version objects keyed by long and short version text, built on the first
        /// FindeVersion call; Main calls Vernichte on every value before the program ends.
        /// </summary>
        private static System.Collections.Hashtable mapVersion = null;

        /// <summary>
        /// Registers the crash handler, sets up the console and logging, runs the batch, and then
        /// tears down in the reverse order of setup.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Registered first so that an unhandled exception on the UI thread still logs the
            // error and releases the loggers; without a message loop, Main hands it on below.
            Application.ThreadException += UnhandledExceptionCatcher;

            // Fenstergröße einstellen, viel Ausgabe
            string strInit = "";
            // The console window and buffer are only resized when stdout is a real console,
            // because resizing fails when the output goes to a file or a pipe.
            if (!ConsoleEx.IsOutputRedirected)
            {
                try
                {
                    // Each size may exceed what the screen allows, and Mono's terminal console
                    // cannot be resized at all; in both cases the exception below is caught and
                    // only a note is shown.
                    System.Console.WindowWidth = 250;
                    System.Console.WindowHeight = 80;
                    System.Console.BufferHeight = 600;
                    System.Console.BufferWidth = 300;
                }
                catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is NotSupportedException)
                {
                    strInit = "Die Fenstergröße kann nicht angepasst werden.";
                }
            }
            else // Ausgabe wird umgelenkt
            {
                strInit = "Die Ausgabe wird umgelenkt. Die Fenstergröße wird nicht verändert.";
            }

            // Protokollierung anschalten
            protokoll = new BatchProtokollant(new OKSTRAWerkzeug.Melder(MeldeKonsole));
            // The note about the window size is printed only after this registration, so it goes
            // through the console channel that now exists.
            Umgebung.Registriere(protokoll);
            if (strInit.Length > 0)
                MeldeKonsole(strInit);

            // Batch-Durchführung
            try
            {
                performBatch(args);
            }
            catch (Exception ex)
            {
                UnhandledExceptionCatcher(null, new ThreadExceptionEventArgs(ex));
            }

            // Versionsaufräumung
            string strCls = "";
            // mapVersion is only non-null if a -migriere option triggered FindeVersion; each entry
            // is destroyed on its own so that one failure does not skip the others.
            if (mapVersion != null)
            {
                System.Collections.IDictionaryEnumerator i = mapVersion.GetEnumerator();
                while (i.MoveNext())
                {
                    try
                    {
                        (i.Value as Version).Vernichte();
                    }
                    catch (Exception ex)
                    {
                        // Error texts are joined with newlines and reported together once the loop
                        // is over.
                        strCls += (strCls.Length > 0 ? "\n" : "") + Ausnahme.GibAusnahmeText(ex);
                    }
                }
                mapVersion.Clear();
            }
            // Cleanup errors go both to the registered logging and straight to the console.
            if (strCls.Length > 0)
            {
                Melde(strCls, eMeldTyp.eFehler);
                MeldeKonsole(strCls);
            }

            // Protokollierung abschalten
            Umgebung.Registriere((Protokollant)null);
            // Logging is unregistered before the loggers are destroyed, so no message reaches a
            // logger that is being destroyed; the finally blocks clear the fields even if
            // Vernichte throws.
            if (batchProt != null)
            {
                MeldeKonsole("Bitte untersuchen Sie auch das Protokoll.");
                try { batchProt.Vernichte(); }
                finally { batchProt = null; }
            }
            if (protokoll != null)
            {
                try { protokoll.Vernichte(); }
                finally { protokoll = null; }
            }
        }

        /// <summary>
        /// Three phases: parse the arguments into operList, check every operation, then run them in
        /// order with progress display and error detection; a failure in either of the first two
        /// phases stops the run before anything is executed.
        /// </summary>
        private static void performBatch(string[] args)
        {
            // With no arguments only a warning is written and nothing runs.
            int nArgs = args == null ? 0 : args.Length;
            if (nArgs == 0)
            {
                Melde("Es wurden keine Parameter übergeben, es erfolgt keine Aktion.", eMeldTyp.eWarnung);
                return;
            }
            // bSyntaxOk records invalid values, bSyntaxMissing records an option whose value is
            // missing at the end of the list, and curOper is the operation that receives
            // sub-options.
            bool bSyntaxOk = true;
            bool bSyntaxMissing = false;
            int iArg = 0;
            Operation curOper = null;
            // iArg is advanced both for the option and for the value it takes, so each value is
            // consumed exactly once.
            while (iArg < nArgs)
            {
                string strArg = args[iArg++];
                // An argument without a leading dash that is not consumed as a value is skipped
                // without a message.
                if (strArg.StartsWith("-"))
                {
                    // Options match by prefix in the order of this if-chain, so the first fitting
                    // name wins: "-p" and "-pro" mean protokoll, "-pa" passwort, "-po" port; "-d"
                    // means datei, "-i" import, "-k" korrektur, "-t" transformiere, "-e" export,
                    // and "-u" unkomprimiert (not username).
                    string strArgOpt = strArg.Substring(1).ToLower();
                    // The position of -protokoll decides its meaning: before any operation it
                    // opens the batch log, after an operation it sets that operation's log file,
                    // and there a repeated option replaces the earlier name with a warning.
                    if ("protokoll".StartsWith(strArgOpt))
                    {
                        // When the option is the last argument the parse stops; the error message
                        // later reports position iArg.
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strTemp = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Protokoll == null)
                                curOper.Protokoll = strTemp;
                            else
                            {
                                Melde("Protokollname mehrfach angegeben, ignoriere " + curOper.Protokoll, eMeldTyp.eWarnung);
                                curOper.Protokoll = strTemp;
                            }
                        }
                        else if (logfile == null)
                        {
                            logfile = strTemp;
                            // This logger writes to the file and registers itself for general
                            // messages, keeping the logger it replaces so messages still pass on
                            // to it.
                            batchProt = new BatchProtokollant(logfile, eProtokollTyp.etpAllgemein, null);
                            Melde("Protokoll: " + strTemp, eMeldTyp.etmDiagnose);
                        }
                        else
                            Melde("Protokollname mehrfach angegeben, ignoriere " + strTemp, eMeldTyp.eWarnung);
                    }
                    else if ("import".StartsWith(strArgOpt))
                    {
                        // Each operation option starts a new Operation; all following sub-options
                        // up to the next operation option apply to it.
                        curOper = new Operation();
                        operList.Add(curOper);
                        curOper.Aktion = Operationsart.Import;
                    }
                    else if ("export".StartsWith(strArgOpt))
                    {
                        curOper = new Operation();
                        operList.Add(curOper);
                        curOper.Aktion = Operationsart.Export;
                    }
                    else if ("check".StartsWith(strArgOpt))
                    {
                        curOper = new Operation();
                        operList.Add(curOper);
                        curOper.Aktion = Operationsart.Check;
                    }
                    else if ("korrektur".StartsWith(strArgOpt))
                    {
                        curOper = new Operation();
                        operList.Add(curOper);
                        curOper.Aktion = Operationsart.Korrektur;
                        // Korrektur takes one value that is matched by prefix against m_2_km and
                        // km_2_m; for example "m" or "m_2" gives "m", and "k" or "km_2" gives
                        // "km".
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strKorrektur = args[iArg++];
                        if ("m_2_km".StartsWith(strKorrektur.ToLower()) || "km_2_m".StartsWith(strKorrektur.ToLower()))
                        {
                            curOper.Korrektur = "m_2_km".StartsWith(strKorrektur.ToLower()) ? "m" : "km";
                        }
                        else
                        {
                            Melde("Ungültiger Parameter für Korrektur angegeben " + strKorrektur, eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("migriere".StartsWith(strArgOpt))
                    {
                        curOper = new Operation();
                        operList.Add(curOper);
                        curOper.Aktion = Operationsart.Migration;
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        // GibVersion may throw while it builds the version cache (duplicate
                        // version texts); that case is reported the same way as an unknown
                        // version.
                        string strVsn = args[iArg++];
                        try
                        {
                            Version ver = GibVersion(strVsn);
                            if (ver == null)
                            {
                                Melde("Ungültige Ziel-Version für Migration angegeben: " + strVsn, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                            // ZielVersion is assigned even when the lookup gave null; the
                            // operation is not run anyway, because bSyntaxOk is already false.
                            curOper.ZielVersion = ver;
                        }
                        catch (Exception)
                        {
                            Melde("Ungültige Ziel-Version für Migration angegeben: " + strVsn, eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("transformiere".StartsWith(strArgOpt))
                    {
                        // Transformiere takes the target coordinate reference system as its value
                        // and marks the operation as working on a file; a database-type target is
                        // switched to a file with a warning.
                        curOper = new Operation();
                        operList.Add(curOper);
                        curOper.Aktion = Operationsart.Transformation;
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strSrs = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datei;
                            else if (curOper.Daten == Datenart.Datei)
                            {
                                if (curOper.Srs != eKoordRefSys.krsU )
                                    Melde("Koordinatenreferenzsystem mehrfach angegeben, ignoriere " + curOper.Srs.ToString(), eMeldTyp.eWarnung);
                            }
                            else
                            {
                                Melde("Koordinatenreferenzsystem " + strSrs + " angegeben, ignoriere für " + curOper.Daten.ToString(), eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datei;
                            }
                            // GibSrs throws for names it does not support, so an unknown system
                            // becomes a syntax error here.
                            try
                            {
                                curOper.Srs = GibSrs(strSrs);
                            }
                            catch (Exception)
                            {
                                Melde("Ungültiges Koordinatenreferenzsystem angegeben: " + strSrs, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("Koordinatenreferenzsystem angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("datei".StartsWith(strArgOpt))
                    {
                        // -datei labels the operation as working on a file; if host, database or
                        // similar options came before, the data type switches to file with a
                        // warning, while the database values already set stay on the operation.
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strDatei = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datei;
                            else if (curOper.Daten == Datenart.Datei)
                                Melde("Dateiname mehrfach angegeben, ignoriere " + curOper.Datei, eMeldTyp.eWarnung);
                            else
                            {
                                Melde("Datenart mehrfach angegeben, ignoriere " + curOper.Daten.ToString() + " für Datei " + strDatei, eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datei;
                            }
                            // The file name is always taken, so when it is given twice the last
                            // value wins.
                            curOper.Datei = strDatei;
                        }
                        else
                        {
                            Melde("Dateiname angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("format".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strFormat = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Format != Datenformat.Unbekannt)
                                Melde("Datenformat mehrfach angegeben, ignoriere " + curOper.Format.ToString(), eMeldTyp.eWarnung);
                            // Only xml, cte and sqlite are accepted, in any letter case; any other
                            // text leaves the format unknown and counts as a syntax error.
                            curOper.Format = strFormat.ToLower() == "xml" ? Datenformat.XML :
                                strFormat.ToLower() == "cte" ? Datenformat.CTE :
                                strFormat.ToLower() == "sqlite" ? Datenformat.SQLite :
                                Datenformat.Unbekannt;
                            if (curOper.Format == Datenformat.Unbekannt)
                            {
                                Melde("Datenformat unbekannt: " + strFormat, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("Datenformat angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("komprimiert".StartsWith(strArgOpt) || "unkomprimiert".StartsWith(strArgOpt))
                    {
                        if (curOper != null)
                        {
                            if (curOper.Kompression != Datenkompression.Unbekannt)
                                Melde("Datenkompression mehrfach angegeben, ignoriere " + curOper.Kompression.ToString(), eMeldTyp.eWarnung);
                            // The same branch serves both flags: the prefix decides, and the last
                            // flag given wins.
                            curOper.Kompression = "komprimiert".StartsWith(strArgOpt) ? Datenkompression.gz : Datenkompression.Ohne;
                        }
                        else
                        {
                            Melde("Datenkompression angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("host".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strHost = args[iArg++];
                        if (curOper != null)
                        {
                            // The connection options host, datenbank, schema, username, passwort
                            // and port all follow one pattern: an unlabelled operation becomes a
                            // database operation, a file operation is switched over with a
                            // warning, and a repeated value only warns if it differs from the
                            // earlier one.
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datenbank;
                            else if (curOper.Daten == Datenart.Datenbank)
                            {
                                // Giving the same host twice is silent; only a different second
                                // value produces a warning, and the last value is kept.
                                if (curOper.Host != null && !Object.Equals(curOper.Host, strHost))
                                    Melde("Hostname mehrfach angegeben, ignoriere " + curOper.Host, eMeldTyp.eWarnung);
                            }
                            else
                            {
                                Melde("Datenart mehrfach angegeben, ignoriere " + curOper.Daten.ToString() + " für Hostname " + strHost, eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datenbank;
                            }
                            curOper.Host = strHost;
                        }
                        else
                        {
                            Melde("Hostname angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("datenbank".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strDatenbank = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datenbank;
                            else if (curOper.Daten == Datenart.Datenbank)
                            {
                                if (curOper.Datenbank != null && !Object.Equals(curOper.Datenbank, strDatenbank))
                                    Melde("Datenbank mehrfach angegeben, ignoriere " + curOper.Datenbank, eMeldTyp.eWarnung);
                            }
                            else
                            {
                                Melde("Datenart mehrfach angegeben, ignoriere " + curOper.Daten.ToString() + " für Datenbank " + strDatenbank, eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datenbank;
                            }
                            curOper.Datenbank = strDatenbank;
                        }
                        else
                        {
                            Melde("Datenbank angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("schema".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strSchema = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datenbank;
                            else if (curOper.Daten == Datenart.Datenbank)
                            {
                                if (curOper.Schema != null && !Object.Equals(curOper.Schema, strSchema))
                                    Melde("Schema mehrfach angegeben, ignoriere " + curOper.Schema, eMeldTyp.eWarnung);
                            }
                            else
                            {
                                Melde("Datenart mehrfach angegeben, ignoriere " + curOper.Daten.ToString() + " für Schema " + strSchema, eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datenbank;
                            }
                            curOper.Schema = strSchema;
                        }
                        else
                        {
                            Melde("Schema angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("username".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strUsername = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datenbank;
                            else if (curOper.Daten == Datenart.Datenbank)
                            {
                                if (curOper.User != null && !Object.Equals(curOper.User, strUsername))
                                    Melde("Benutzername mehrfach angegeben, ignoriere " + curOper.User, eMeldTyp.eWarnung);
                            }
                            else
                            {
                                Melde("Datenart mehrfach angegeben, ignoriere " + curOper.Daten.ToString() + " für Benutzername " + strUsername, eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datenbank;
                            }
                            curOper.User = strUsername;
                        }
                        else
                        {
                            Melde("Benutzername angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("passwort".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strPassword = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datenbank;
                            else if (curOper.Daten == Datenart.Datenbank)
                            {
                                // The warning never shows the password values; it only says that
                                // an earlier value was replaced.
                                if (curOper.Pass != null && !Object.Equals(curOper.Pass, strPassword))
                                    Melde("Passwort mehrfach angegeben, ignoriere vorherige Angabe", eMeldTyp.eWarnung);
                            }
                            else
                            {
                                Melde("Datenart mehrfach angegeben, ignoriere " + curOper.Daten.ToString() + " für Passwort", eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datenbank;
                            }
                            curOper.Pass = strPassword;
                        }
                        else
                        {
                            Melde("Passwort angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("port".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strPort = args[iArg++];
                        if (curOper != null)
                        {
                            try
                            {
                                // Int32.Parse throws on text that is not a number or is out of
                                // range; the catch turns that into a syntax error, and the data
                                // type is then left unchanged.
                                int nPort = Int32.Parse(strPort);
                                if (curOper.Daten == Datenart.Unbekannt)
                                    curOper.Daten = Datenart.Datenbank;
                                else if (curOper.Daten == Datenart.Datenbank)
                                {
                                    // Port > 0 counts as "already set", so an earlier port of 0 is
                                    // replaced without a warning.
                                    if (curOper.Port > 0 && !Object.Equals(curOper.Port, nPort))
                                        Melde("Portnummer mehrfach angegeben, ignoriere " + curOper.Port, eMeldTyp.eWarnung);
                                }
                                else
                                {
                                    Melde("Datenart mehrfach angegeben, ignoriere " + curOper.Daten.ToString() + " für Portnummer " + nPort.ToString(), eMeldTyp.eWarnung);
                                    curOper.Daten = Datenart.Datenbank;
                                }
                                curOper.Port = nPort;
                            }
                            catch (Exception)
                            {
                                Melde("Ungültige Portnummer angegeben: " + strPort, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("Portnummer angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("threads".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strThreads = args[iArg++];
                        if (curOper != null)
                        {
                            try
                            {
                                int nThreads = Int32.Parse(strThreads);
                                // Threads >= 0 counts as "already set"; the value is stored
                                // without a range check.
                                if (curOper.Threads >= 0 && !Object.Equals(curOper.Threads, nThreads))
                                    Melde("Threadanzahl mehrfach angegeben, ignoriere " + curOper.Threads, eMeldTyp.eWarnung);
                                curOper.Threads = nThreads;
                            }
                            catch (Exception)
                            {
                                Melde("Ungültige Threadanzahl angegeben: " + strThreads, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("Threadanzahl angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("dimension".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strDimension = args[iArg++];
                        if (curOper != null)
                        {
                            try
                            {
                                int nDimension = Int32.Parse(strDimension);
                                // Dimension is accepted for both file and database operations;
                                // only an operation that is neither is switched to a database with
                                // a warning.
                                if (curOper.Daten == Datenart.Unbekannt)
                                    curOper.Daten = Datenart.Datenbank;
                                else if (curOper.Daten == Datenart.Datenbank || curOper.Daten == Datenart.Datei)
                                {
                                    if (curOper.Dimension > 0 && !Object.Equals(curOper.Dimension, nDimension))
                                        Melde("Dimension mehrfach angegeben, ignoriere " + curOper.Dimension, eMeldTyp.eWarnung);
                                }
                                else
                                {
                                    Melde("Dimension " + nDimension.ToString() + " angegeben, ignoriere für " + curOper.Daten.ToString(), eMeldTyp.eWarnung);
                                    curOper.Daten = Datenart.Datenbank;
                                }
                                curOper.Dimension = nDimension;
                            }
                            catch (Exception)
                            {
                                Melde("Ungültige Dimension angegeben: " + strDimension, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("Dimension angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("dbsrs".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strSrs = args[iArg++];
                        if (curOper != null)
                        {
                            // dbsrs and kodierung count as valid for a database or for a file
                            // whose format is already SQLite, so -format sqlite must come before
                            // them; otherwise the file operation is switched to a database.
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datenbank;
                            else if (curOper.Daten == Datenart.Datenbank || (curOper.Daten == Datenart.Datei && curOper.Format == Datenformat.SQLite))
                            {
                                if (curOper.Srs != eKoordRefSys.krsU)
                                    Melde("Koordinatenreferenzsystem mehrfach angegeben, ignoriere " + curOper.Srs.ToString(), eMeldTyp.eWarnung);
                            }
                            else
                            {
                                Melde("Koordinatenreferenzsystem " + strSrs + " angegeben, ignoriere für " + curOper.Daten.ToString(), eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datenbank;
                            }
                            try
                            {
                                curOper.Srs = GibSrs(strSrs);
                            }
                            catch (Exception)
                            {
                                Melde("Ungültiges Koordinatenreferenzsystem angegeben: " + strSrs, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("Koordinatenreferenzsystem angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("kodierung".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strCharSet = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Daten == Datenart.Unbekannt)
                                curOper.Daten = Datenart.Datenbank;
                            else if (curOper.Daten == Datenart.Datenbank || (curOper.Daten == Datenart.Datei && curOper.Format == Datenformat.SQLite))
                            {
                                if (curOper.Kodierung != Zeichenkodierung.Unbekannt)
                                    Melde("Zeichenkodierung mehrfach angegeben, ignoriere " + curOper.Kodierung.ToString(), eMeldTyp.eWarnung);
                            }
                            else
                            {
                                Melde("Zeichenkodierung " + strCharSet + " angegeben für " + curOper.Daten.ToString(), eMeldTyp.eWarnung);
                                curOper.Daten = Datenart.Datenbank;
                            }
                            try
                            {
                                Oklabi_NET.eKodierung code = GibKodierung(strCharSet);
                                // The library encoding is mapped onto the tool's own enum;
                                // GibKodierung only returns these three values, so the Unbekannt
                                // fallback is not reached from here.
                                curOper.Kodierung = code == Oklabi_NET.eKodierung.ekdUTF8 ? Zeichenkodierung.UTF8 : code == Oklabi_NET.eKodierung.ekdLatin1 ? Zeichenkodierung.Latin1 : code == Oklabi_NET.eKodierung.ekdWindows1252 ? Zeichenkodierung.Windows1252 : Zeichenkodierung.Unbekannt;
                            }
                            catch (Exception)
                            {
                                Melde("Ungültige Zeichenkodierung angegeben: " + strCharSet, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("Zeichenkodierung angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("generisch".StartsWith(strArgOpt) || "getypt".StartsWith(strArgOpt))
                    {
                        // generisch/getypt, reduzieren/komplett and expressgeo/ohneexpressgeo are
                        // flag pairs without a value; the prefix chooses true or false and the
                        // last flag wins.
                        if (curOper != null)
                            curOper.Generisch = "generisch".StartsWith(strArgOpt);
                        else
                        {
                            Melde("Geometrieformat angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("reduzieren".StartsWith(strArgOpt) || "komplett".StartsWith(strArgOpt))
                    {
                        if (curOper != null)
                            curOper.Reduzieren = "reduzieren".StartsWith(strArgOpt);
                        else
                        {
                            Melde("Geometrieumfang angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("expressgeo".StartsWith(strArgOpt) || "ohneexpressgeo".StartsWith(strArgOpt))
                    {
                        if (curOper != null)
                            curOper.ExpressGeo = "expressgeo".StartsWith(strArgOpt);
                        else
                        {
                            Melde("Express-Geometrieflagge angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("ignoriereschemafehler".StartsWith(strArgOpt))
                    {
                        // Both ignore flags take no value and can only be switched on; the run
                        // loop reads them after execution to decide whether reported schema or
                        // load errors end the batch.
                        if (curOper != null)
                            curOper.IgnoriereSchemafehler = true;
                        else
                        {
                            Melde("Schemafehler-Flagge angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("ignoriereladefehler".StartsWith(strArgOpt))
                    {
                        if (curOper != null)
                            curOper.IgnoriereLadefehler = true;
                        else
                        {
                            Melde("Schemafehler-Flagge angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("lokaleid".StartsWith(strArgOpt))
                    {
                        // lokaleid and textpool set an integer field to 1; without the flag the
                        // field keeps the Operation default.
                        if (curOper != null)
                            curOper.LokaleId = 1;
                        else
                        {
                            Melde("ID-Flagge angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("textpool".StartsWith(strArgOpt))
                    {
                        if (curOper != null)
                            curOper.Textpool = 1;
                        else
                        {
                            Melde("ID-flagge angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("fblversion".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strVsn = args[iArg++];
                        if (curOper != null)
                        {
                            try
                            {
                                string strPre = "Fachbedeutungen ";
                                // The prefix "Fachbedeutungen " is added when it is missing, so
                                // "X" and "Fachbedeutungen X" give the same version; a null result
                                // or an invalid version is a syntax error.
                                FblVersion vFbl = FblVersion.Erzeuge(strVsn.StartsWith(strPre) ? strVsn : (strPre + strVsn));
                                if (vFbl == null || !vFbl.IstGueltig())
                                {
                                    Melde("Ungültige Fachbedeutungslisten-Version angegeben: " + strVsn, eMeldTyp.eFehler);
                                    bSyntaxOk = false;
                                }
                                else
                                    curOper.Fbv = vFbl;
                            }
                            catch (Exception)
                            {
                                Melde("Ungültige Fachbedeutungslisten-Version angegeben: " + strVsn, eMeldTyp.eFehler);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("Ziel-Version angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("profildatei".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strProfile = args[iArg++];
                        if (curOper != null)
                        {
                            // For both profile options the last value wins; an earlier value is
                            // only reported as a warning.
                            if (curOper.Profildatei != null)
                                Melde("Profil-Dateiname mehrfach angegeben, ignoriere " + curOper.Profildatei, eMeldTyp.eWarnung);
                            curOper.Profildatei = strProfile;
                        }
                        else
                        {
                            Melde("Profil-Dateiname angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("profilname".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strProfile = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.Profilname != null)
                                Melde("Profil-Name mehrfach angegeben, ignoriere " + curOper.Profilname, eMeldTyp.eWarnung);
                            curOper.Profilname = strProfile;
                        }
                        else
                        {
                            Melde("Profil-Name angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("sqlskript".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strScriptFile = args[iArg++];
                        if (curOper != null)
                        {
                            // A script path given twice is added twice if the file exists; the
                            // duplicate only produces a warning.
                            if (curOper.SQLSkripte.Contains(strScriptFile))
                                Melde("SQL-Skript-Datei für Nachbehandlung mehrfach angegeben " + strScriptFile, eMeldTyp.eWarnung);
                            // The script file must exist while the arguments are parsed; a missing
                            // file is reported as a warning but still stops the batch through
                            // bSyntaxOk.
                            System.IO.FileInfo info = new System.IO.FileInfo(strScriptFile);
                            if (info.Exists)
                                curOper.SQLSkripte.Add(strScriptFile);
                            else
                            {
                                Melde("SQL-Skript-Datei für Nachbehandlung nicht gefunden " + strScriptFile, eMeldTyp.eWarnung);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("SQL-Skriptdatei für Nachbehandlung angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else if ("initskript".StartsWith(strArgOpt))
                    {
                        if (iArg >= nArgs)
                        {
                            bSyntaxMissing = true;
                            break;
                        }
                        string strScriptFile = args[iArg++];
                        if (curOper != null)
                        {
                            if (curOper.InitSkripte.Contains(strScriptFile))
                                Melde("SQL-Skript-Datei für Initialisierung mehrfach angegeben " + strScriptFile, eMeldTyp.eWarnung);
                            System.IO.FileInfo info = new System.IO.FileInfo(strScriptFile);
                            if (info.Exists)
                                curOper.InitSkripte.Add(strScriptFile);
                            else
                            {
                                Melde("SQL-Skript-Datei für Initialisierung nicht gefunden " + strScriptFile, eMeldTyp.eWarnung);
                                bSyntaxOk = false;
                            }
                        }
                        else
                        {
                            Melde("SQL-Skriptdatei für Initialisierung angegeben, Operation unbekannt.", eMeldTyp.eFehler);
                            bSyntaxOk = false;
                        }
                    }
                    else
                    {
                        // An unknown option is reported with its full text, including the dash.
                        Melde("Operation \"" + strArg + "\" unbekannt", eMeldTyp.eFehler);
                        bSyntaxOk = false;
                    }
                }
            }
            // On any syntax error nothing is executed; the arguments are listed in the diagnostic
            // log, with the value after a password option replaced by asterisks.
            if (!bSyntaxOk || bSyntaxMissing)
            {
                Melde("Fehler in Kommandozeile, es erfolgt keine Aktion. " + (bSyntaxMissing ? "Es fehlt ein Argument an Position " + iArg.ToString() + ". " : "") + "Übergebene Argumente: " + (args == null ? "keine" : ""), eMeldTyp.eWarnung);
                bool bPass = false;
                foreach (string strArg in args)
                {
                    Melde("    " + (bPass ? "********" : strArg), eMeldTyp.etmDiagnose);
                    string strOpt = strArg.StartsWith("-") ? strArg.Substring(1).ToLower() : null;
                    // bPass is set after the current argument is printed, so it masks the next
                    // one: "-pa geheim" prints "-pa" and then "********". Options that also match
                    // protokoll, such as "-p", are excluded because the parser read them as
                    // protokoll.
                    bPass = strOpt != null && !"protokoll".StartsWith(strOpt) && "passwort".StartsWith(strOpt);
                }
                return;
            }

            // Vorabprüfung
            tool = new OKSTRAWerkzeug(false, true);
            // Tool messages go through MeldeKonsole and its console filter, not through the
            // registered loggers.
            tool.Meldekanal = new OKSTRAWerkzeug.Melder(MeldeKonsole);
            bool bRet = true;
            // Every operation is checked even after one has failed, so all problems are reported
            // before the batch gives up.
            foreach (Operation o in operList)
            {
                bool bRetTemp = true;
                if (o.Aktion == Operationsart.Unbekannt)
                {
                    Melde("Art der Operation unbekannt", eMeldTyp.eFehler);
                    bRetTemp = false;
                }
                // The executor comes from the operation's action and data type; null means that no
                // data type was set or that no executor exists for the combination.
                IExekutor exec = o.Exekutor;
                if (exec == null)
                {
                    string strError = "Operation \"" + o.Aktion.ToString() + "\": ";
                    if (o.Daten == Datenart.Unbekannt)
                        strError += "Art der Daten zur Operation unbekannt";
                    else
                        strError += "ist nicht angeschlossen";
                    Melde(strError, eMeldTyp.eFehler);
                    bRetTemp = false;
                }
                else if (!exec.Pruefe(o, tool))
                    bRetTemp = false;
                // bRet collects the results of all checks with AND, so a single failed check
                // blocks the whole batch.
                bRet &= bRetTemp;
            }
            if (!bRet)
            {
                Melde("Es gab Fehler bei der Untersuchung der auszuführenden Operationen, es erfolgt keine Aktion", eMeldTyp.eWarnung);
                return;
            }

            // Operationen ausführen
            if (batchProt != null)
                batchProt.EntferneKanal2();
            // One progress display is shared by all operations; opProt and warnDetektor are
            // created anew for each operation and released in its finally block.
            BatchFortschritt bp = new BatchFortschritt();
            BatchProtokollant opProt = null;
            BatchProtokollant warnDetektor = null;
            int iOper = 0;
            // Suffix for the "operation i of n" messages, for example " von 3".
            string strOperMax = " von " + operList.Count.ToString();
            foreach (Operation o in operList)
            {
                string strMeld = "";
                try
                {
                    iOper++;
                    // Each operation starts with a timestamped description from its executor in
                    // the diagnostic log.
                    strMeld = DateTime.Now.ToString() + " " + o.Exekutor.Beschreibe(o);
                    Melde(strMeld, eMeldTyp.etmDiagnose);
                    o.Fortschritt = bp;
                    // An optional per-operation log; it is registered for general messages while
                    // the operation runs.
                    if (o.Protokoll != null)
                        opProt = new BatchProtokollant(o.Protokoll, eProtokollTyp.etpAllgemein, bp);
                    // The detector has no file and registers for the error-check message type; it
                    // feeds the progress info text and sets flags when it sees known error phrases
                    // in messages during FuehreAus.
                    warnDetektor = new BatchProtokollant(null, eProtokollTyp.etpFehlerPruefung, bp);
                    bRet = o.Exekutor.FuehreAus(o, tool, null, null);
                    string strErrAdd = " Bitte prüfen Sie das Protokoll und verwenden Sie den geladenen Datenbestand nicht weiter.";
                    // Each flag property resets itself when read, so every flag is checked exactly
                    // once here. Schema errors end the batch unless the operation ignores them.
                    if (warnDetektor.SchemaFehlerGemeldet)
                    {
                        strMeld = "Bei der Validierung des XML-Datenformats sind Fehler gemeldet worden.";
                        if (o.IgnoriereSchemafehler)
                            strMeld += " Schemafehler werden auf Anforderung ignoriert, Laden wird fortgesetzt.";
                        else
                            strMeld += strErrAdd;
                        MeldeKonsole("");
                        MeldeKonsole(strMeld);
                        Melde(strMeld, eMeldTyp.eWarnung);
                        if (!o.IgnoriereSchemafehler)
                            bRet = false;
                    }
                    if (warnDetektor.ProfilFehlerGemeldet)
                    {
                        strMeld = "Bei der Anwendung des Profils sind Fehler gemeldet worden." + strErrAdd;
                        MeldeKonsole("");
                        MeldeKonsole(strMeld);
                        Melde(strMeld, eMeldTyp.eWarnung);
                        // Profile errors are always reported but only end the batch when the
                        // operation has a profile.
                        if (o.Profil != null)
                            bRet = false;
                    }
                    // Load errors end the batch unless the operation ignores them, just like
                    // schema errors.
                    if (warnDetektor.LadeFehlerGemeldet)
                    {
                        strMeld = "Beim Laden der Daten sind Fehler gemeldet worden.";
                        if (o.IgnoriereLadefehler)
                            strMeld += " Ladefehler werden auf Anforderung ignoriert, Laden wird fortgesetzt.";
                        else
                            strMeld += strErrAdd;
                        MeldeKonsole("");
                        MeldeKonsole(strMeld);
                        Melde(strMeld, eMeldTyp.eWarnung);
                        if (!o.IgnoriereLadefehler)
                            bRet = false;
                    }
                    // The per-operation log is destroyed here and set to null so that the finally
                    // block does not destroy it a second time.
                    if (opProt != null)
                    {
                        opProt.Vernichte();
                        opProt = null;
                    }
                    o.Fortschritt = null;
                    // A failed operation stops the batch: the remaining operations are not
                    // started, and the message names the position, for example "3 von 5".
                    if (!bRet)
                    {
                        MeldeKonsole("");
                        strMeld = DateTime.Now.ToString() + " Es gab Fehler bei der Ausführung der Operation " + iOper.ToString() + strOperMax + ", die weitere Bearbeitung wird abgebrochen";
                        MeldeKonsole(strMeld);
                        Melde(strMeld, eMeldTyp.eWarnung);
                        return;
                    }
                    MeldeKonsole("");
                    strMeld = DateTime.Now.ToString() + "   ---> Operation durchgeführt";
                    Melde(strMeld, eMeldTyp.etmDiagnose);
                }
                catch (Exception ex)
                {
                    // The exception text is written to the console and the log; if that reporting
                    // itself throws, raw console output is tried, and after that a local error log
                    // file. Then the batch stops.
                    try
                    {
                        MeldeKonsole("");
                        strMeld = DateTime.Now.ToString() + " Es gab Fehler bei der Ausführung der Operation " + iOper.ToString() + strOperMax + ", die weitere Bearbeitung wird abgebrochen. Meldung: ";
                        MeldeKonsole(strMeld);
                        Melde(strMeld, eMeldTyp.eFehler);
                        strMeld = Ausnahme.GibAusnahmeText(ex);
                        MeldeKonsole(strMeld);
                        Melde(strMeld, eMeldTyp.etmDiagnose);
                    }
                    catch (Exception exexx)
                    {
                        string strFatal = exexx.Message;
                        string strStack = exexx.StackTrace;
                        try
                        {
                            // Writes straight to the library console with message and stack trace,
                            // without going through the registered loggers, which may be what
                            // failed.
                            OklabiManaged.SchreibeKonsole("Abbruchfehler: " + strFatal, true);
                            OklabiManaged.SchreibeKonsole("Abbruchfehler: " + strStack, true);
                        }
                        catch (Exception exK)
                        {
                            try
                            {
                                // Last fallback: the error log file in the current directory gets
                                // both the reporting error and the console error, each with its
                                // stack trace.
                                DateiAusgabe abort = DateiAusgabe.Erzeuge("OKSTRA-Skript_Error.log");
                                abort.Oeffne();
                                abort.SchreibeZeile(strFatal);
                                abort.SchreibeZeile(strStack);
                                abort.SchreibeZeile("");
                                abort.SchreibeZeile(exK.Message);
                                abort.SchreibeZeile(exK.StackTrace);
                                abort.Schliesse();
                                abort.Vernichte();
                            }
                            catch (Exception) { }
                        }
                    }
                    // As the message says, the remaining operations are not started.
                    return;
                }
                finally
                {
                    // Runs after every operation, whether it succeeded, failed or threw: it erases
                    // the progress line and releases the loggers still held for this operation.
                    if (bp != null)
                        bp.Vernichte();
                    if (opProt != null)
                    {
                        opProt.Vernichte();
                        opProt = null;
                    }
                    if (warnDetektor != null)
                    {
                        warnDetektor.Vernichte();
                        warnDetektor = null;
                    }
                }
            }
        }

        /// <summary>
        /// Prefix for the message about an unhandled exception.
        /// </summary>
        static string internal_error = "Es ist ein interner Fehler aufgetreten, so dass die Anwendung beendet werden muss.\n";

        /// <summary>
        /// Handles the first unhandled exception, from the UI thread or handed on by Main: it
        /// reports the exception, then closes the tool, if there is one, and releases all logging
        /// in the finally block so that logs get closed even when reporting fails.
        /// </summary>
        static void UnhandledExceptionCatcher(object sender, ThreadExceptionEventArgs ex)
        {
            try
            {
                // The handler is swapped first, so an exception thrown during this cleanup goes to
                // RundownExceptionCatcher and not back into this method.
                Application.ThreadException -= UnhandledExceptionCatcher;
                Application.ThreadException += RundownExceptionCatcher;
                Exception exOrig = ex.Exception;
                MeldeKonsole(internal_error + exOrig.Message);
                Umgebung.Melde(-1, internal_error + exOrig.Message, eMeldTyp.eAbbruch, eProtokollTyp.etpAllgemein);
            }
            finally
            {
                // The tool is closed before the loggers are unregistered and destroyed, so
                // messages from closing still reach the logs.
                if (tool != null)
                    tool.Schließe();
                Umgebung.Registriere((Protokollant)null);
                if (batchProt != null)
                {
                    try { batchProt.Vernichte(); }
                    finally { batchProt = null; }
                }
                if (protokoll != null)
                {
                    try { protokoll.Vernichte(); }
                    finally { protokoll = null; }
                }
            }
        }

        /// <summary>
        /// Second-stage handler: it only prints the message and exits the application, without
        /// further cleanup.
        /// </summary>
        static void RundownExceptionCatcher(object sender, ThreadExceptionEventArgs ex)
        {
            MeldeKonsole("Unerwarteter Systemfehler beim Schliessen der Anwendung:\n" + ex.Exception.Message);
            Application.Exit();
        }

        /// <summary>
        /// On the first call it builds mapVersion from the library's version list, with the long
        /// text mapped to the version and the short text to a copy. Then it looks up the given
        /// text, with a trailing ".0" removed first, so "X.0" finds the entry stored as "X".
        /// </summary>
        private static bool FindeVersion(string strVsn)
        {
            if (mapVersion == null)
            {
                mapVersion = new System.Collections.Hashtable();
                Enumerator e = Version.GibEnumerator();
                while (!e.IstBeendet())
                {
                    Version v = e.GibObjekt<Version>();
                    // A long or short text that is already in the map throws, so an ambiguous
                    // version name stops the build, and the map stays partly filled.
                    string strLong = v.GibText(true);
                    if (mapVersion.ContainsKey(strLong))
                        throw new Exception("Fehler bei Versionsbestimmung: " + strLong);
                    mapVersion.Add(strLong, v);
                    string strShort = v.GibText();
                    if (mapVersion.ContainsKey(strShort))
                        throw new Exception("Fehler bei Versionsbestimmung: " + strShort);
                    // The short key gets its own copy, so every map value is a separate object
                    // that Main can destroy on its own.
                    Version vCopy = (Version)v.Kopiere();
                    mapVersion.Add(strShort, vCopy);
                    e.Weiter();
                }
            }
            // The trailing ".0" is removed only once: "X.0.0" is looked up as "X.0".
            if (strVsn.EndsWith(".0"))
                return mapVersion.Contains(strVsn.Substring(0, strVsn.Length - 2));
            return mapVersion.Contains(strVsn);
        }

        /// <summary>
        /// Returns the cached Version for the text, with the same ".0" handling as FindeVersion, or
        /// null if it is not known. Exceptions from building the cache are passed on to the caller.
        /// </summary>
        private static Version GibVersion(string strVsn)
        {
            if (FindeVersion(strVsn))
            {
                if (strVsn.EndsWith(".0"))
                    return mapVersion[strVsn.Substring(0, strVsn.Length - 2)] as Version;
                return mapVersion[strVsn] as Version;
            }
            return null;
        }

        /// <summary>
        /// Maps a coordinate system name, in any letter case, to the library enum; several systems
        /// accept both a short and a long name, and an unknown name throws.
        /// </summary>
        private static eKoordRefSys GibSrs(string strSrs)
        {
            string strKrsName = strSrs.ToUpper();
            if (strKrsName.Equals("GK2DHDN"))
                return eKoordRefSys.krsDE_DHDN_3GK2;
            if (strKrsName.Equals("DE_DHDN_3GK2"))
                return eKoordRefSys.krsDE_DHDN_3GK2;
            if (strKrsName.Equals("GK3DHDN"))
                return eKoordRefSys.krsDE_DHDN_3GK3;
            if (strKrsName.Equals("DE_DHDN_3GK3"))
                return eKoordRefSys.krsDE_DHDN_3GK3;
            if (strKrsName.Equals("GK4DHDN"))
                return eKoordRefSys.krsDE_DHDN_3GK4;
            if (strKrsName.Equals("DE_DHDN_3GK4"))
                return eKoordRefSys.krsDE_DHDN_3GK4;
            if (strKrsName.Equals("GK5DHDN"))
                return eKoordRefSys.krsDE_DHDN_3GK5;
            if (strKrsName.Equals("DE_DHDN_3GK5"))
                return eKoordRefSys.krsDE_DHDN_3GK5;
            if (strKrsName.Equals("UTM32N"))
                return eKoordRefSys.krsUTM32N;
            if (strKrsName.Equals("UTM33N"))
                return eKoordRefSys.krsUTM33N;
            if (strKrsName.Equals("PULK42_83_33"))
                return eKoordRefSys.krsPulkovo1942_Adj1983_Zone33;
            if (strKrsName.Equals("PULK42_83_34"))
                return eKoordRefSys.krsPulkovo1942_Adj1983_Zone34;
            if (strKrsName.Equals("PULK42_83_35"))
                return eKoordRefSys.krsPulkovo1942_Adj1983_Zone35;
            if (strKrsName.Equals("WGS84"))
                return eKoordRefSys.krsWGS84;
            if (strKrsName.Equals("ETRS89"))
                return eKoordRefSys.krsETRS89;
            // Both OHNE and UNDEFINIERT map to krsOhne.
            if (strKrsName.Equals("OHNE") || strKrsName.Equals("UNDEFINIERT"))
                return eKoordRefSys.krsOhne;
            if (strKrsName.Equals("DHHN92"))
                return eKoordRefSys.krsDHHN92;
            if (strKrsName.Equals("DHHN_2016"))
                return eKoordRefSys.krsDHHN_2016;
            throw new Exception("Nicht unterstütztes Koordinatenrefenzsystem: " + strSrs);
        }

        /// <summary>
        /// Hyphens are removed and the text is uppercased before matching, so "utf-8" becomes
        /// "UTF8" and "iso-8859-1" becomes "ISO88591"; an unknown encoding throws.
        /// </summary>
        private static eKodierung GibKodierung(string strEnc)
        {
            string strEncName = strEnc.ToUpper().Replace("-", "");
            if (strEncName.Equals("UTF8"))
                return eKodierung.ekdUTF8;
            if (strEncName.Equals("LATIN1") || strEncName.Equals("ISO88591"))
                return eKodierung.ekdLatin1;
            if (strEncName.Equals("WINDOWS1252") || strEncName.Equals("CP1252"))
                return eKodierung.ekdWindows1252;
            throw new Exception("Nicht unterstützte Kodierung: " + strEnc);
        }

        /// <summary>
        /// Writes text to the library console unless it starts with one of the listed message
        /// prefixes or contains one of the listed phrases; those messages stay in the logs only,
        /// which keeps the console output short. The batch's own warning about validation errors
        /// still passes.
        /// </summary>
        static void MeldeKonsole(string text)
        {
            if (!text.StartsWith("warnung ") && !text.StartsWith("Warnung: ") && !text.StartsWith("debug ") && !text.StartsWith("fehler ") && !text.StartsWith("abbruch ") 
                    && !text.Contains("mit OKSTRA-Schemadatenbank") && (!text.Contains("Validierung") || text.StartsWith("Bei der Validierung des XML-Datenformats")) && !text.Contains("Beginn des Logs") && !text.Contains("XML-Datei ist geprüft")
                    && !text.Contains("Konverter Version") && !text.Contains("Fachobjekt vom Typ") && !text.Contains("Starte Erzeugung") && !text.Contains("Starte Befüllung")
                    && !text.Contains("Bereinige Geometrie") && !text.Contains(": Starte Objektart ") && !text.Contains("Starte Nachbearbeitung") && !text.Contains("Starte Geometrienachbehandlung")
                    && !text.Contains("Datenbank-Timeoutfaktor") && !text.Contains("gelagerte Skripte aus") && !text.Contains("gelagertes Skript aus") && !text.Contains("Definiere alle Tabellen")
                    && !text.Contains("Lade Daten") && !text.Contains("Lade Schlüsseltabellen") && !text.Contains("Erzeuge Indizes") && !text.Contains("Erzeuge Einschränkungen") && !text.Contains("Beginne Vorbereitung der Datenübertragung"))
            Oklabi_NET.OklabiManaged.SchreibeKonsole(text, true);
        }

        /// <summary>
        /// Sends a message without a number (-1) to all registered loggers for general messages.
        /// </summary>
        public static void Melde(string text, eMeldTyp typ)
        {
            Umgebung.Melde(-1, text, typ, eProtokollTyp.etpAllgemein);
        }

        /// <summary>
        /// Uses kernel32 to tell whether a standard handle is a real console: a character-device
        /// handle means the console, and anything else (a file, a pipe) counts as redirected.
        /// </summary>
        static internal class ConsoleEx
        {
            /// <summary>
            /// Values that the kernel32 GetFileType call returns; only Char matters here.
            /// </summary>
            enum FileType : int
            {
                Unknown = 0,
                Disk = 1,
                Char = 2,
                Pipe = 3
            }

            /// <summary>
            /// Handle numbers for GetStdHandle.
            /// </summary>
            enum StdHandle : int
            {
                StdIn = -10,
                StdOut = -11,
                StdErr = -12
            }

            private struct CoOrd
            {
                internal short X;
                internal short Y;
            }

            /// <summary>
            /// Layout of the kernel32 screen-buffer structure; the field order must stay as it is
            /// because the call fills it by position.
            /// </summary>
            private struct ConsoleScreenBufferInfo
            {
                internal CoOrd dwSize;
                internal CoOrd dwCursorPosition;
                internal Int16 wAttributes;
                internal SmallRect srWindow;
                internal CoOrd dwMaximumWindowSize;
            }

            private struct SmallRect
            {
                internal short Left;
                internal short Top;
                internal short Right;
                internal short Bottom;
            }

            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool GetConsoleScreenBufferInfo(IntPtr hConsoleOutput, out ConsoleScreenBufferInfo lpConsoleScreenBufferInfo);
            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            private static extern FileType GetFileType(IntPtr hFile);
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
            private static extern IntPtr GetStdHandle(StdHandle nStdHandle);

            /// <summary>
            /// The handle is fetched again on every read, so the answer follows the current handle.
            /// </summary>
            internal static bool IsErrorRedirected
            {
                get { return !FileType.Char.Equals(GetFileType(GetStdHandle(StdHandle.StdErr))); }
            }
            internal static bool IsInputRedirected
            {
                get { return !FileType.Char.Equals(GetFileType(GetStdHandle(StdHandle.StdIn))); }
            }
            internal static bool IsOutputRedirected
            {
                get { return !FileType.Char.Equals(GetFileType(GetStdHandle(StdHandle.StdOut))); }
            }

            /// <summary>
            /// Uses Console when the output is a console and the raw buffer query otherwise; if
            /// that query also fails, the caller's default is returned.
            /// </summary>
            internal static int GetConsoleCursorLeft(int returnLeftIfNone = 0)
            {
                if (!IsOutputRedirected)
                    return Console.CursorLeft;
                ConsoleScreenBufferInfo csbi;
                if (GetConsoleScreenBufferInfo(GetStdHandle(StdHandle.StdOut), out csbi))
                    return csbi.dwCursorPosition.X;
                return returnLeftIfNone;
            }

            internal static bool GetConsoleWindowHeight(out int windowHeight)
            {
                int windowWidth;
                return GetConsoleWindowSize(out windowHeight, out windowWidth);
            }

            /// <summary>
            /// When redirected, the size comes from the screen buffer (dwSize), not from the
            /// visible window; both outputs are 0 when the method returns false.
            /// </summary>
            internal static bool GetConsoleWindowSize(out int windowHeight, out int windowWidth)
            {
                windowHeight = 0;
                windowWidth = 0;
                if (!IsOutputRedirected)
                {
                    windowHeight = Console.WindowHeight;
                    windowWidth = Console.WindowWidth;
                    return true;
                }
                ConsoleScreenBufferInfo csbi;
                if (GetConsoleScreenBufferInfo(GetStdHandle(StdHandle.StdOut), out csbi))
                {
                    windowHeight = csbi.dwSize.Y;
                    windowWidth = csbi.dwSize.X;
                    return true;
                }
                return false;
            }

            internal static bool GetConsoleWindowWidth(out int windowWidth)
            {
                int windowHeight;
                return GetConsoleWindowSize(out windowHeight, out windowWidth);
            }

            /// <summary>
            /// valueLength is the length of the text after the last line break, for example
            /// "ab\ncde" gives 3; a value ending in "\r\n" gives 0, because Split also separates at
            /// '\r'.
            /// </summary>
            internal static void Write(string value, out int valueLength)
            {
                string[] parts = value.Split(new char[] { '\r', '\n' });
                valueLength = parts[parts.Length - 1].Length;
                Console.Write(value);
            }
        }

        /// <summary>
        /// A logger with two possible outputs (a console delegate or a file) that also passes
        /// messages on to the logger it replaced (kanal2). With the error-check type it also works
        /// as a detector that sets flags on known error phrases.
        /// </summary>
        public class BatchProtokollant : Protokollant
        {
            /// <summary>
            /// Console variant: it only stores the delegate and does not register itself; Main
            /// registers it.
            /// </summary>
            public BatchProtokollant(OKSTRAWerkzeug.Melder melder)
            {
                kanal = melder;
            }

            /// <summary>
            /// File variant: file may be null, as for the detector; it registers itself for the
            /// given type and keeps the logger returned for that type as kanal2.
            /// </summary>
            public BatchProtokollant(string file, eProtokollTyp pTyp, BatchFortschritt progr)
            {
                if (file != null)
                {
                    ausgabe = DateiAusgabe.Erzeuge(file);
                    ausgabe.Oeffne();
                }
                kanal2 = Umgebung.Registriere(this, pTyp);
                protokollTyp = pTyp;
                progress = progr;
            }

            /// <summary>
            /// Reports the encoding of the open file; without a file it reports Windows-1252.
            /// </summary>
            public override eKodierung GibKodierung()
            {
                if (ausgabe != null)
                    return ausgabe.GibKodierung();
                return eKodierung.ekdWindows1252;
            }

            /// <summary>
            /// Puts kanal2 back as the logger for its type, or registers null if there was none,
            /// then closes the file; after EntferneKanal2 this therefore leaves no logger for the
            /// type.
            /// </summary>
            public override void Vernichte()
            {
                if (kanal2 != null)
                    Umgebung.Registriere(kanal2, protokollTyp);
                else
                    Umgebung.Registriere(null, protokollTyp);
                if (ausgabe != null)
                {
                    ausgabe.Schliesse();
                    ausgabe.Vernichte();
                }
                base.Vernichte();
            }

            /// <summary>
            /// Drops the link to the replaced logger: messages stop passing on to it, and Vernichte
            /// no longer restores it. performBatch calls this for the batch log before the
            /// operations run.
            /// </summary>
            public void EntferneKanal2()
            {
                kanal2 = null;
            }

            /// <summary>
            /// Writes to the delegate if there is one, otherwise to the file, and flushes after
            /// each line. The message is always passed on to kanal2 unchanged, even when it was
            /// written here with a prefix.
            /// </summary>
            public override void Melde(int nr, string text, eMeldTyp typ)
            {
                // Hier findet die eigentliche Ausgabe statt
                if (typ != eMeldTyp.etmDiagnose)
                {
                    // Messages that are not diagnostics are prefixed with the enum name of their
                    // type; diagnostics are written as they are.
                    string text1 = typ.ToString() + " " + text;
                    if (kanal != null)
                        kanal.Invoke(text1);
                    else if (ausgabe != null)
                    {
                        ausgabe.SchreibeZeile(text1);
                        ausgabe.Leere();
                    }
                    if (kanal2 != null)
                        kanal2.Melde(nr, text, typ);
                }
                else
                {
                    if (kanal != null)
                        kanal.Invoke(text);
                    else if (ausgabe != null)
                    {
                        ausgabe.SchreibeZeile(text);
                        ausgabe.Leere();
                    }
                    if (kanal2 != null)
                        kanal2.Melde(nr, text, typ);
                }

                // Detektoren
                if (protokollTyp == eProtokollTyp.etpFehlerPruefung)
                {
                    // Detector part, only for the error-check type: the message becomes the
                    // progress info text, and fixed phrases set sticky flags that stay true until
                    // they are read.
                    if (progress != null)
                        progress.Infotext(text);

                    if (!schemaFehlerGemeldet && text.Contains("Es gab Fehler bei der Validierung"))
                        schemaFehlerGemeldet = true;
                    // Either of two phrases counts as a profile error.
                    if (!profilFehlerGemeldet && (text.Contains("Es gab Fehler beim Lesen des Profils") || text.Contains("Es gab Fehler bei der Prüfung gegen das Profil")))
                        profilFehlerGemeldet = true;
                    if (!ladeFehlerGemeldet && text.Contains("Es gab Fehler beim Laden der Daten"))
                        ladeFehlerGemeldet = true;
                }
            }

            /// <summary>
            /// Reading the property returns the flag and resets it to false, so a second read
            /// returns false until the phrase appears again.
            /// </summary>
            public bool SchemaFehlerGemeldet { get { bool b = schemaFehlerGemeldet; schemaFehlerGemeldet = false; return b; } }

            public bool ProfilFehlerGemeldet { get { bool b = profilFehlerGemeldet; profilFehlerGemeldet = false; return b; } }

            public bool LadeFehlerGemeldet { get { bool b = ladeFehlerGemeldet; ladeFehlerGemeldet = false; return b; } }

            /// <summary>
            /// Open file output, or null for the console and detector variants.
            /// </summary>
            private DateiAusgabe ausgabe;

            /// <summary>
            /// Registration type; it decides whether the detector part runs and which slot
            /// Vernichte restores.
            /// </summary>
            private eProtokollTyp protokollTyp;

            private BatchFortschritt progress;

            private OKSTRAWerkzeug.Melder kanal;

            /// <summary>
            /// The logger that was registered for this type before this one; messages pass on to
            /// it.
            /// </summary>
            private Protokollant kanal2;

            private bool schemaFehlerGemeldet = false;

            private bool profilFehlerGemeldet = false;

            private bool ladeFehlerGemeldet = false;
        }

        /// <summary>
        /// Console progress display that redraws one line in place with backspaces. It registers
        /// itself as the progress watcher and passes every update on to the watcher it replaced.
        /// </summary>
        public class BatchFortschritt : Fortschrittswaechter
        {
            public BatchFortschritt()
            {
                // Field initializers run before this body, so nBarSize is already 50: the bar text
                // is 50 '=' followed by 50 spaces, and a 50-character window of it is shown. fact
                // is 2, so each bar character stands for 2 percent.
                strBar = "".PadLeft(nBarSize, '=') + "".PadRight(nBarSize, ' ');
                pChars = new string[] { "|", "/", "-", "\\" };
                nChars = pChars.Length;
                fact = 100.0 / nBarSize;
                // The watcher returned by the registration is kept and restored in Vernichte.
                kanal2 = Umgebung.Registriere(this);
            }

            /// <summary>
            /// Updates the stored percentage depending on the mode, builds the line, and writes it
            /// only if it differs from the last written line.
            /// </summary>
            public override void Melde(int npercent, eFortTyp mode)
            {
                if (kanal2 != null)
                    kanal2.Melde(npercent, mode);
                // A general update sets the percentage and resets the spinner to "-". A display
                // update keeps values up to 100 and takes larger ones modulo 100, so 130 becomes
                // 30. Any other mode sets the percentage to 0.
                if (mode == eFortTyp.etfAllgemein)
                {
                    m_p = npercent;
                    m_c = 2;
                }
                else if (mode == eFortTyp.etfDisplay)
                {
                    m_p = npercent > 100 ? npercent % 100 : npercent;
                }
                else
                {
                    m_p = 0;
                }
                // Backspaces for the whole previous line move the cursor back to where that line
                // started.
                string strBack = m_b > 0 ? "".PadLeft(m_b, '\b') : "";
                // The bar window starts at (int)(0.5 + (100 - p) / 2), with p above 100 taken
                // modulo 100, so 100 shows a full bar. For p = 30 it starts at 35, so 15 '=' and
                // 35 spaces are shown. The spinner index moves on with each call, and the raw
                // percentage is printed right-aligned in 5 places.
                string strMsg = npercent.ToString().PadLeft(5, ' ') + "%  " + pChars[m_c++] + "  |" + strBar.Substring((int)(0.5 + (100.0 - (m_p > 100 ? m_p % 100 : m_p)) / fact), nBarSize) + "| " + strInfo;
                int msgLen = strMsg.Length;
                // If the new line is shorter than the old one, spaces overwrite the rest and the
                // same number of backspaces move back. For example, an old length of 70 and a new
                // length of 60 add 10 spaces and 10 backspaces.
                string strPad = msgLen < m_b ? "".PadRight(m_b - msgLen, ' ') + "".PadLeft(m_b - msgLen, '\b') : "";
                string strX = strBack + strMsg + strPad;
                if (!strMsg_.Equals(strX))
                {
                    strMsg_ = strX;
                    OklabiManaged.SchreibeKonsole(strX, false);
                }
                // The visible length is recorded even when nothing was written, and the spinner
                // index wraps back into the range 0 to 3.
                m_b = strMsg.Length;
                m_c %= nChars;
            }

            /// <summary>
            /// Tabs and line breaks become spaces and the text is trimmed. A text of 80 characters
            /// or more is shortened to its first 37 characters, "..." and its last 40, which makes
            /// 80. The line is then redrawn at the current percentage.
            /// </summary>
            public void Infotext(string str)
            {
                string info = str.Replace("\n", " ").Replace("\t", " ").Trim();
                if (info.Length < nBarText)
                    strInfo = info;
                else
                    strInfo = info.Substring(0, nBarText / 2 - 3) + "..." + info.Substring(info.Length - (nBarText / 2));
                Melde(m_p, eFortTyp.etfDisplay);
            }

            /// <summary>
            /// Moves the cursor back over the last line drawn and re-registers the replaced
            /// watcher; the line's text itself is not cleared.
            /// </summary>
            public override void Vernichte()
            {
                if (m_b > 0)
                    OklabiManaged.SchreibeKonsole("".PadLeft(m_b, '\b'), false);
                Umgebung.Registriere(kanal2);
            }

            /// <summary>
            /// Info text shown after the bar; the detector sets it through Infotext.
            /// </summary>
            private string strInfo = "";

            /// <summary>
            /// Last displayed percentage; Infotext redraws with it.
            /// </summary>
            private int m_p = 0;

            /// <summary>
            /// Spinner index into pChars, starting at 2 ("-").
            /// </summary>
            private int m_c = 2;

            /// <summary>
            /// Length of the last line built; the next update writes this many backspaces.
            /// </summary>
            private int m_b = 0;

            private string strBar = "";

            private string[] pChars;

            private int nBarSize = 50;

            private int nBarText = 80;

            private int nChars;

            private double fact = 1.0;

            /// <summary>
            /// Last string written to the console, including backspaces and padding, used to skip
            /// identical redraws.
            /// </summary>
            private string strMsg_ = "";

            /// <summary>
            /// The progress watcher that was registered before this one; updates pass on to it, and
            /// Vernichte restores it.
            /// </summary>
            private Fortschrittswaechter kanal2;
        }
    }
}
