/*
 * Quartz job that switches a user's call forwarding profile because of an appointment. The email
 * comes from the job's data and the appointment from the trigger's data, so one job can fire for
 * several appointments. Appointments that have already ended are ignored. An out-of-office status
 * picks the profile named by one setting and working elsewhere picks the one named by another.
 * Every extension with that email gets the profile, unless its current profile is "Custom 2" or it
 * has no profile of that name.
 */
using Microsoft.Exchange.WebServices.Data;
using Quartz;
using System;
using System.Linq;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using static LoggerNet.Log;

namespace Integration.Exchange.Calendar
{
    /// <summary>
    /// Quartz never runs two instances of this job detail at once, so profile changes for one user
    /// never overlap.
    /// </summary>
    [DisallowConcurrentExecution()]
    class ExtensionChangeProfileJob : IJob
    {
        public static readonly string EMAIL = "email";
        public static readonly string APPOINTMENT = "appointment";

        private void ProcessProfileChange(string forwardingProfileParam, string _email)
        {
            string forwardingProfileName = Util.GetStringParameter(forwardingProfileParam, string.Empty);

            // An empty setting means no profile is configured for this status, so nothing changes.
            if (string.IsNullOrEmpty(forwardingProfileName))
            {
                return;
            }

            using (var extensions = PhoneSystem.Root.GetExtensions().GetDisposer())
            {
                foreach (var extension in extensions.Where(d => d.EmailAddress.EmailEquals(_email) && d.CurrentProfile.Name != "Custom 2"))
                {
                    var profileToSet = extension.FwdProfiles.FirstOrDefault(p => p.Name == forwardingProfileName);

                    if (null == profileToSet)
                    {
                        continue;
                    }

                    extension.CurrentProfile = profileToSet;
                    extension.Save();
                }
            }
        }

        #region IJob Members

        public Task Execute(IJobExecutionContext context)
        {
            string email = context.JobDetail.JobDataMap.GetString(EMAIL);
            Appointment ap = context.Trigger.JobDataMap.Get(APPOINTMENT) as Appointment;

            // A trigger that fires after the appointment's end makes no change.
            if (ap.End <= DateTime.Now)
            {
                return Task.CompletedTask;
            }

            switch (ap.LegacyFreeBusyStatus)
            {
                case LegacyFreeBusyStatus.OOF:
                    ProcessProfileChange("CDM_EX_CAL_LEGACYAWAY", email);
                    break;
                case LegacyFreeBusyStatus.WorkingElsewhere:
                    ProcessProfileChange("CDM_EX_CAL_LEGACYOOO", email);
                    break;
            }

            return Task.CompletedTask;
        }

        #endregion
    }
}
