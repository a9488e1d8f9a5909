/*
 * Reads report subscriptions from PostgreSQL for the Daily or Weekly email type, grouped by
 * account, and writes rows to email_queue. Both public getters go through GetEmailSubscribers with
 * a fixed type. QueueUpEmails takes one account and an address list, the same shape as one entry
 * of that result. Each method opens its own connection through Open and disposes it before
 * returning, so calls share no state.
 */
using System.Collections.Generic;
using Dorrevio.Net.Settings;
using Npgsql;

namespace Dorrevio.Net.Managers.CloudReporting
{
    public class CloudReportingManager
    {
        /// <summary>
        /// Stored by name in report_subscription.email_type and email_queue.email_type.
        /// </summary>
        public enum EmailType
        {
            Daily,
            Weekly
        }

        public Dictionary<string, List<string>> GetDailyEmailSubscribers()
        {
            return GetEmailSubscribers(EmailType.Daily);
        }

        public Dictionary<string, List<string>> GetWeeklyEmailSubscribers()
        {
            return GetEmailSubscribers(EmailType.Weekly);
        }

        /// <summary>
        /// Queues one email_queue row that holds all of the account's addresses.
        /// </summary>
        public void QueueUpEmails(string _projectId, List<string> _emailAddresses, EmailType _type)
        {
            using (NpgsqlConnection conn = Open())
            using (NpgsqlCommand cmd = new NpgsqlCommand(
                "INSERT INTO email_queue (account_id, email_type, recipients) VALUES (@account, @type, @recipients)", conn))
            {
                cmd.Parameters.AddWithValue("account", _projectId);
                // The enum name, such as "Daily", is what gets stored, matching the values
                // GetEmailSubscribers filters on.
                cmd.Parameters.AddWithValue("type", _type.ToString());
                // The list is sent as a PostgreSQL array, so the whole address list lands in one
                // column of one row.
                cmd.Parameters.AddWithValue("recipients", _emailAddresses);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Account id to the addresses that subscribe to _type for it.
        /// </summary>
        private Dictionary<string, List<string>> GetEmailSubscribers(EmailType _type)
        {
            Dictionary<string, List<string>> subscribers = new Dictionary<string, List<string>>();
            using (NpgsqlConnection conn = Open())
            using (NpgsqlCommand cmd = new NpgsqlCommand(
                "SELECT account_id, email FROM report_subscription WHERE email_type = @type ORDER BY account_id, email", conn))
            {
                cmd.Parameters.AddWithValue("type", _type.ToString());
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string account = reader.GetString(0);
                        // The first row of an account creates its list, and later rows append to
                        // it; rows (A,a1),(A,a2),(B,b) give A → [a1,a2] and B → [b].
                        if (!subscribers.TryGetValue(account, out List<string> emails))
                        {
                            emails = new List<string>();
                            subscribers[account] = emails;
                        }
                        emails.Add(reader.GetString(1));
                    }
                }
            }
            // With no subscribers of the type the dictionary is empty, not null.
            return subscribers;
        }

        /// <summary>
        /// Returns an already open connection that the caller must dispose.
        /// </summary>
        private static NpgsqlConnection Open()
        {
            NpgsqlConnection conn = new NpgsqlConnection(AppSetting.Settings[WEBSITE_SETTING.DB_CONNECTION.ToString()]);
            conn.Open();
            return conn;
        }
    }
}
