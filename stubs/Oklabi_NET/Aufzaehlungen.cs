/*
 * Stand-in for the enumerations of the class library Oklabi_NET: message, log and progress types,
 * encodings, settings and coordinate reference systems, each with the member names that the
 * program uses. Two names for one thing share one value.
 */
namespace Oklabi_NET
{
    public enum eMeldTyp
    {
        etmDiagnose = 0,
        HINWEIS,
        eWarnung,
        eFehler,
        FEHLER = eFehler,
        eAbbruch,
    }

    public enum eProtokollTyp
    {
        etpAllgemein = 0,
        etpFehlerPruefung,
    }

    public enum eFortTyp
    {
        etfAllgemein = 0,
        etfDisplay,
    }

    public enum eKodierung
    {
        ekdUTF8 = 0,
        ekdLatin1,
        ekdWindows1252,
    }

    public enum eEinstellung
    {
        SQLiteMitLokalenIds = 0,
        SQLiteMitTextFremdschluesseln,
        Threads,
    }

    /// <summary>
    /// krsU and eKRS_undefiniert (0) mean that no system is set.
    /// </summary>
    public enum eKoordRefSys
    {
        eKRS_undefiniert = 0,
        krsU = eKRS_undefiniert,
        eKRS_unbekannt,
        eKRS_DHDN_GK,
        eKRS_UTM,
        eKRS_UTM_Zone32N,
        krsUTM32N = eKRS_UTM_Zone32N,
        eKRS_UTM_Zone33N,
        krsUTM33N = eKRS_UTM_Zone33N,
        eKRS_ETRS89,
        krsETRS89 = eKRS_ETRS89,
        eKRS_ETRS89_NH,
        eKRS_ETRS89_HH,
        eKRS_EPSG_4937,
        eKRS_EPSG_4979,
        krsDE_DHDN_3GK2,
        krsDE_DHDN_3GK3,
        krsDE_DHDN_3GK4,
        krsDE_DHDN_3GK5,
        krsPulkovo1942_Adj1983_Zone33,
        krsPulkovo1942_Adj1983_Zone34,
        krsPulkovo1942_Adj1983_Zone35,
        krsWGS84,
        krsOhne,
        krsDHHN92,
        krsDHHN_2016,
    }
}
