/*
 * Sends a batch of cloud-reporting emails for the daily or weekly schedule. It first authenticates
 * an application user from app settings. It then fetches a map from account or project key to
 * recipient addresses, optionally asks for confirmation, and hands each key's list to the shared
 * CloudReportingManager to be queued. The run mode decides the path: Prompt asks before queuing,
 * Dryrun only logs what would be sent, and Force queues without asking. A failure on one key is
 * logged and the loop moves on, while a failure outside the loop is logged as a critical error and
 * ends the run.
 */
using System;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Settings;
using System.Collections.Generic;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Managers.Authentication;
using System.Diagnostics;
using Dorrevio.Net.Core.Security.LoginTicket;
using System.Security.Principal;
using log4net;
using Dorrevio.Net.Managers.CloudReporting;

namespace Dorrevio.Service.CloudReporting
{
    public class CloudReporting
    {
        /// <summary>
        /// One manager instance serves both the subscriber lookup and the queuing calls for the
        /// lifetime of this object.
        /// </summary>
        CloudReportingManager cloudReportingManager = new CloudReportingManager();
        public void RunCloudReportingService(CloudReportingManager.EmailType emailtype = CloudReportingManager.EmailType.Daily, RunMode mode = RunMode.Prompt)
        {
            using (new ScopeLog())
            {
                // Called before the try below, so an exception that Authenticate rethrows is not
                // caught here and propagates to the caller; a login that fails without throwing
                // ends the process instead.
                Authenticate();

                log.Debug($"Executing in mode: {mode}");

                try
                {
                    log.Info($"Starting {emailtype} emails reports.");

                    Dictionary<string, List<string>> emailList = GetEmailList(emailtype);

                    // Also guards against a null result from the manager, and against the empty
                    // map GetEmailList returns for an email type it does not handle.
                    if (emailList == null || emailList.Count == 0)
                    {
                        log.Info("No Emails to process - Exiting !!");
                        return;
                    }

                    log.Info($"Emails to be sent - {emailList.Count}");

                    // In Prompt mode this may terminate the process; in Dryrun and Force it
                    // returns at once, so a dry run never asks for confirmation.
                    CheckPrompt(mode, emailList.Count);

                    int cur = 0;
                    foreach (string emailKey in emailList.Keys)
                    {
                        // Each key has its own try, so a failing key is logged with its id and the
                        // remaining keys are still processed.
                        try
                        {
                            // cur is 1-based for the progress text, e.g. the second of five keys
                            // logs (2/5).
                            cur = cur + 1;
                            string msg = $"({cur}/{emailList.Count})";
                            string m = $"Sending {emailtype} email for cloud account {emailKey} ";
                            if (mode == RunMode.Dryrun)
                            {
                                log.Info($"{msg} (not) {m} (dry run)");
                            }
                            else
                            {
                                log.Info($"{msg} {m}");
                                QueueUpEmails(emailKey, emailList[emailKey], emailtype);
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error($"There was an error queuing/sending a {emailtype} email for project_id: {emailKey}", e);
                        }
                    }
                    if (mode == RunMode.Dryrun)
                    {
                        log.Info($"{emailtype} emails reports (not) finished (dry run)");
                    }
                    else
                    {
                        log.Info($"{emailtype} emails reports finished.");
                    }
                }
                catch (Exception e)
                {
                    // Errors from fetching subscribers land here and are logged as critical rather
                    // than rethrown, so the method returns normally.
                    DorrevioException.LogException("Cloud Reporting Service", ERROR_CODE.CLOUD_REPORTING, ERROR_SEVERITY.CRITICAL, e);
                }

            }
        }

    private void Authenticate()
    {
      try
      {
        log.Debug("Authenticating ...");
        AppUserCredentials appUserCredentials = new AppUserCredentials
        {
          Username = AppSetting.Settings[WEBSITE_SETTING.APP_USER.ToString()],
          Password = AppSetting.Settings[WEBSITE_SETTING.APP_PWD.ToString()]
        };

        LoginTicketData loginTicketData = new AuthenticationManager().Authenticate(appUserCredentials);

        if (loginTicketData != null && loginTicketData.IsAuthenticated)
        {
          log.Debug("Cloud Reporting user successfully authenticated.");
        }
        else
        {
          log.Fatal("Unable to authenticate Cloud Reporting user.");
          // Ends the process with exit code 1 rather than returning, so the run never continues
          // with an unauthenticated user.
          System.Environment.Exit(1);
        }
      }
      catch (Exception ex)
      {
        DorrevioException.LogException("Cloud Reporting Service | Authentication Error", ERROR_CODE.CLOUD_REPORTING, ERROR_SEVERITY.CRITICAL, ex);
        // Rethrows after logging so the failure reaches the caller instead of the run continuing
        // unauthenticated.
        throw;
      }
    }

    private void CheckPrompt(RunMode mode, int count)
        {
            if (mode == RunMode.Prompt)
            {
                String msg = $"Found {count} " +
                    $"account(s) for email notifications. Queue emails?";
                if (DorrevioUtil.confirm(msg))
                {
                    log.Debug("Continuing per user confirmation");
                }
                else
                {
                    string aborting = "User didn't confirm; aborting";
                    log.Info(aborting);
                    Console.Error.WriteLine(aborting);
                    // Declining ends the whole process with exit code 1 rather than returning to
                    // the caller.
                    Environment.Exit(1);
                }
            }
        }

        private Dictionary<string, List<string>> GetEmailList(CloudReportingManager.EmailType emailtype)
        {
            // Starts as an empty map, so an EmailType other than Daily or Weekly yields no
            // recipients instead of null.
            Dictionary<string, List<string>> emailList = new Dictionary<string, List<string>>();
            if (emailtype == CloudReportingManager.EmailType.Daily)
            {
                emailList = cloudReportingManager.GetDailyEmailSubscribers();
            }
            else if (emailtype == CloudReportingManager.EmailType.Weekly)
            {
                emailList = cloudReportingManager.GetWeeklyEmailSubscribers();
            }
            return emailList;
        }

        private void QueueUpEmails(string projectId, List<string> emailAddresses, CloudReportingManager.EmailType type)
        {
            cloudReportingManager.QueueUpEmails(projectId, emailAddresses, type);
        }
        private static readonly ILog log = LogManager.GetLogger(typeof(CloudReporting));

    }
}
