/*
 * Stand-in part of the data set of the class library Oklabi_NET: transformation of the points of
 * Geometrie between coordinate reference systems with ProjNET, z unchanged. Systems: DHDN
 * Gauss-Krüger zones 2 to 5 (Bessel ellipsoid with the seven DHDN parameters to WGS84), UTM zones
 * 32N and 33N (ETRS89 taken as WGS84) and ETRS89 and WGS84 geographic (x is the longitude).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace Oklabi_NET
{
    public partial class Bestand
    {
        private const string DhdnGk = "PROJCS[\"DHDN / 3-degree Gauss-Kruger zone {0}\",GEOGCS[\"DHDN\","
            + "DATUM[\"Deutsches_Hauptdreiecksnetz\",SPHEROID[\"Bessel 1841\",6377397.155,299.1528128],"
            + "TOWGS84[598.1,73.7,418.2,0.202,0.045,-2.455,6.7]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],"
            + "PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",{1}],"
            + "PARAMETER[\"scale_factor\",1],PARAMETER[\"false_easting\",{0}500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";

        /// <summary>
        /// Transforms every point of Geometrie into the target system, which the data set then
        /// names; a data set without a system, or a pair not supported, throws.
        /// </summary>
        public void Transformiere( eKoordRefSys ziel, Fortschrittswaechter fortschritt )
        {
            if( srs == eKoordRefSys.krsU )
            {
                throw new Exception( "Der Datenbestand besitzt kein Koordinatenreferenzsystem" );
            }
            CoordinateSystem von = GibSystem( srs );
            CoordinateSystem nach = GibSystem( ziel );
            if( von == null || nach == null )
            {
                throw new Exception( "Transformation von " + SrsName( srs ) + " nach " + SrsName( ziel ) + " wird nicht unterstützt" );
            }
            MathTransform trafo = new CoordinateTransformationFactory().CreateFromCoordinateSystems( von, nach ).MathTransform;
            for( int i = 0; i < objekte.Count; i++ )
            {
                for( int a = 0; a < objekte[i].Attribute.Count; a++ )
                {
                    if( objekte[i].Attribute[a].Key == "Geometrie" )
                    {
                        string wert = AenderePunkte( objekte[i].Attribute[a].Value, punkt =>
                        {
                            double[] xy = trafo.Transform( punkt.Take( 2 ).Select( k => double.Parse( k, CultureInfo.InvariantCulture ) ).ToArray() );
                            return new[] { xy[0].ToString( "R", CultureInfo.InvariantCulture ), xy[1].ToString( "R", CultureInfo.InvariantCulture ) }
                                .Concat( punkt.Skip( 2 ) ).ToArray();
                        } );
                        objekte[i].Attribute[a] = new KeyValuePair<string, string>( "Geometrie", wert );
                    }
                }
                MeldeFortschritt( fortschritt, i, objekte.Count );
            }
            srs = ziel;
        }

        private static CoordinateSystem GibSystem( eKoordRefSys srs )
        {
            switch( srs )
            {
                case eKoordRefSys.krsDE_DHDN_3GK2:
                case eKoordRefSys.krsDE_DHDN_3GK3:
                case eKoordRefSys.krsDE_DHDN_3GK4:
                case eKoordRefSys.krsDE_DHDN_3GK5:
                    int zone = srs - eKoordRefSys.krsDE_DHDN_3GK2 + 2;
                    return new CoordinateSystemFactory().CreateFromWkt( string.Format( DhdnGk, zone, 3 * zone ) );
                case eKoordRefSys.krsUTM32N:
                    return ProjectedCoordinateSystem.WGS84_UTM( 32, true );
                case eKoordRefSys.krsUTM33N:
                    return ProjectedCoordinateSystem.WGS84_UTM( 33, true );
                case eKoordRefSys.krsETRS89:
                case eKoordRefSys.krsWGS84:
                    return GeographicCoordinateSystem.WGS84;
                default:
                    return null;
            }
        }
    }
}
