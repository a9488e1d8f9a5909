/*
 * Checks a username and password against the app_user table in PostgreSQL. The comparison runs
 * inside the database, so the stored hash is never read into the program and only a boolean comes
 * back.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Settings;
using Npgsql;

namespace Dorrevio.Net.Managers.Authentication
{
    public class AuthenticationManager
    {
        /// <summary>
        /// Null where app_user has no such user; otherwise IsAuthenticated tells whether the
        /// password matches the user's bcrypt hash.
        /// </summary>
        public LoginTicketData Authenticate(AppUserCredentials _credentials)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(AppSetting.Settings[WEBSITE_SETTING.DB_CONNECTION.ToString()]))
            using (NpgsqlCommand cmd = new NpgsqlCommand(
                "SELECT password_hash = crypt(@password, password_hash) FROM app_user WHERE username = @username", conn))
            {
                conn.Open();
                cmd.Parameters.AddWithValue("username", _credentials.Username);
                cmd.Parameters.AddWithValue("password", _credentials.Password);
                object matches = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row has the username, and that becomes the null
                // ticket; otherwise the boolean from the comparison is unboxed.
                return matches == null ? null : new LoginTicketData { IsAuthenticated = (bool)matches };
            }
        }
    }
}
