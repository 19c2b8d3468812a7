/*
 * Test helper: a temporary folder in which the built OKSTRA-Skript.exe runs under Mono, the test
 * data set in XML and CTE, and the profile file that the tests share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace OKSTRAWerkzeug.Tests
{
    internal sealed class Skript : IDisposable
    {
        /// <summary>
        /// Three objects of two types in Gauss-Krüger zone 3; S1 has a value that only
        /// Fachbedeutungen 1.1 allows.
        /// </summary>
        internal const string Xml = "<Bestand version=\"2.017\" srs=\"krsDE_DHDN_3GK3\" fbl=\"Fachbedeutungen 1.0\">"
            + "<Objekt art=\"Strassenpunkt\" id=\"P1\"><Attribut name=\"Station\">1250</Attribut><Attribut name=\"Geometrie\">3500000 5500000 100</Attribut></Objekt>"
            + "<Objekt art=\"Strassenpunkt\" id=\"P2\"><Attribut name=\"Station\">480.5</Attribut><Attribut name=\"Geometrie\">3501000 5501000 102.5</Attribut></Objekt>"
            + "<Objekt art=\"Strasse\" id=\"S1\"><Attribut name=\"Strassenklasse\">G</Attribut><Attribut name=\"Geometrie\">3500000 5500000 100, 3501000 5501000 102.5</Attribut></Objekt>"
            + "</Bestand>";

        /// <summary>
        /// The same data set as CTE, as the program writes it.
        /// </summary>
        internal const string Cte = "CTE;2.017;krsDE_DHDN_3GK3;Fachbedeutungen 1.0\n"
            + "Strassenpunkt;P1;Station=1250;Geometrie=3500000 5500000 100\n"
            + "Strassenpunkt;P2;Station=480.5;Geometrie=3501000 5501000 102.5\n"
            + "Strasse;S1;Strassenklasse=G;Geometrie=3500000 5500000 100, 3501000 5501000 102.5\n";

        internal const string Profile = "<Profile><Profil name=\"Netz\"><Objektart>Strassenpunkt</Objektart><Objektart>Strasse</Objektart></Profil>"
            + "<Profil name=\"Punkte\"><Objektart>Strassenpunkt</Objektart></Profil></Profile>";

        internal readonly string Ordner = Path.Combine( Path.GetTempPath(), "okstra-" + Guid.NewGuid().ToString( "N" ) );

        internal Skript()
        {
            Directory.CreateDirectory( Ordner );
            Schreibe( "d.xml", Xml );
            Schreibe( "p.xml", Profile );
        }

        internal string Pfad( string name )
        {
            return Path.Combine( Ordner, name );
        }

        internal void Schreibe( string name, string inhalt )
        {
            File.WriteAllText( Pfad( name ), inhalt );
        }

        internal string Lies( string name )
        {
            return File.ReadAllText( Pfad( name ) ).Replace( "\r\n", "\n" );
        }

        internal bool Gibt( string name )
        {
            return File.Exists( Pfad( name ) );
        }

        /// <summary>
        /// Runs the program in the folder, on a terminal through script when asked; returns what
        /// it printed, without the backspaces of the progress line.
        /// </summary>
        internal string Starte( string argumente, bool terminal = false )
        {
            DirectoryInfo ausgabe = new DirectoryInfo( AppDomain.CurrentDomain.BaseDirectory.TrimEnd( '/', '\\' ) );
            string wurzel = ausgabe.Parent.Parent.Parent.Parent.Parent.FullName;
            string exe = Path.Combine( wurzel, "src", "bin", ausgabe.Parent.Name, ausgabe.Name, "OKSTRA-Skript.exe" );
            ProcessStartInfo start = terminal ? new ProcessStartInfo( "script", "-qec \"mono '" + exe + "' " + argumente + "\" /dev/null" )
                : new ProcessStartInfo( "mono", "\"" + exe + "\" " + argumente );
            start.WorkingDirectory = Ordner;
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using( Process prozess = Process.Start( start ) )
            {
                prozess.StandardInput.Close();
                string fehler = "";
                prozess.ErrorDataReceived += ( s, e ) => fehler += e.Data + "\n";
                prozess.BeginErrorReadLine();
                string text = prozess.StandardOutput.ReadToEnd();
                prozess.WaitForExit();
                return ( text + fehler ).Replace( "\b", "" );
            }
        }

        public void Dispose()
        {
            Directory.Delete( Ordner, true );
        }
    }
}
