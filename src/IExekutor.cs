/*
 * Common contract of all batch steps: FuehreAus runs one Operation on the tool and returns
 * success, Pruefe checks it, and Beschreibe names it.
 */
using Oklabi_NET;

namespace OKSTRAWerkzeug
{
    /// <summary>
    /// Schnittstelle für die Ausführung einer Operation
    /// </summary>
    public interface IExekutor
    {
        bool FuehreAus( Operation oper, OKSTRAWerkzeug tool, Fortschrittswaechter progress, Abbruchsignal cancel );

        bool Pruefe( Operation oper, OKSTRAWerkzeug tool );

        string Beschreibe( Operation oper );
    }
}
