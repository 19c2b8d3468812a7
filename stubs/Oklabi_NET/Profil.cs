/*
 * Stand-in for the profiles of the class library Oklabi_NET. A profile file holds named profiles,
 * each listing the object types (Objektarten) it allows:
 * <Profile><Profil name="Netz"><Objektart>Strassenpunkt</Objektart></Profil></Profile>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Oklabi_NET
{
    public class Profil
    {
        /// <summary>
        /// Profiles of all files read; reading a file again replaces its profiles.
        /// </summary>
        private static List<Profil> bekannte = new List<Profil>();

        private string name;
        private string datei;
        private HashSet<string> objektarten;

        private Profil( string name, string datei, HashSet<string> objektarten )
        {
            this.name = name;
            this.datei = datei;
            this.objektarten = objektarten;
        }

        /// <summary>
        /// Reads the profiles of the file; an unreadable file is reported and adds none.
        /// </summary>
        public static void SetzeProfildatei( string datei )
        {
            string pfad = Path.GetFullPath( datei );
            XmlDocument dokument = new XmlDocument();
            try
            {
                dokument.Load( pfad );
                if( dokument.DocumentElement.Name != "Profile" )
                {
                    throw new Exception( "Wurzelelement Profile fehlt" );
                }
            }
            catch( Exception ausn )
            {
                Umgebung.MeldeAlle( "Profildatei " + datei + " nicht lesbar: " + ausn.Message, eMeldTyp.eFehler );
                Umgebung.MeldeAlle( "Es gab Fehler beim Lesen des Profils", eMeldTyp.eFehler );
                return;
            }
            bekannte.RemoveAll( p => p.datei == pfad );
            foreach( XmlElement element in dokument.DocumentElement.SelectNodes( "Profil" ) )
            {
                HashSet<string> arten = new HashSet<string>( element.SelectNodes( "Objektart" )
                    .Cast<XmlElement>().Select( a => a.InnerText.Trim() ) );
                bekannte.Add( new Profil( element.GetAttribute( "name" ), pfad, arten ) );
            }
        }

        public static Enumerator GibProfile()
        {
            return new Enumerator( bekannte.Cast<object>().ToList() );
        }

        internal bool Erlaubt( string objektart )
        {
            return objektarten.Contains( objektart );
        }

        public string GibName()
        {
            return name;
        }

        public string GibDateiname()
        {
            return datei;
        }

        public string GibIdentifizierer()
        {
            return datei + "#" + name;
        }

        public void Vernichte()
        {
        }
    }
}
