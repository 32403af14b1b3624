/*
 * Supplies Exchange connection details built from the phone system's stored URL and account
 * parameters, for the calendar sync service.
 */
using Integration.Exchange.Calendar;
using Microsoft.Exchange.WebServices.Data;
using System;

namespace Integration.Exchange
{
    public class ExchangeCredentials : IExchangeCredentials
    {
        public string ServerURL {get;private set;}
        public ExchangeVersion Version { get; private set; }
        public Microsoft.Exchange.WebServices.Data.ExchangeCredentials Credentials { get; private set; }

        public ExchangeCredentials()
        {
            this.ServerURL = Util.GetExchangeUrl();
            this.Credentials = new WebCredentials(Util.GetStringParameter("CDM_EX_USER", ""), Util.GetStringParameter("CDM_EX_PASS", ""));
            // The server version is fixed here and matches the version that SchedulerJob uses for
            // contact sync.
            this.Version = ExchangeVersion.Exchange2013_SP1;
        }  
    }
}
