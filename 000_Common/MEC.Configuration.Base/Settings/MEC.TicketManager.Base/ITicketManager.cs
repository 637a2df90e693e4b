/*
 * Contract with one call that marks certificates, given by id, as synched.
 */
using System.Collections.Generic;

namespace MEC.TicketManager.Base
{
    public interface ITicketManager
    {
        bool SetCertificatesSynched(List<string> certificateIds);
    }
}
