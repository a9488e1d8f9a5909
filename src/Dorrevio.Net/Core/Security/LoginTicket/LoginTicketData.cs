/*
 * Holds the result of a login check: whether the password matched.
 */
namespace Dorrevio.Net.Core.Security.LoginTicket
{
    public class LoginTicketData
    {
        public bool IsAuthenticated { get; set; }
    }
}
