/*
 * Throttle limits for C2c requests, fetched through CustomProperties from the phone system each
 * time a property is read, so a changed setting applies without a new instance. ToString shows
 * both limits and the full type name.
 */
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Helpers.Throttler
{
    public class C2cThrottlerPolicy : IThrottlerPolicy
    {
        IPhoneSystem ps;
        public C2cThrottlerPolicy(IPhoneSystem ps)
        {
            this.ps = ps;
        }

        public int MaxRequestCount
        {
            get
            {
                return CustomProperties.GetC2cMaxRequestPerPeriod(ps);
            }
        }

        public int PerTimeInSeconds
        {
            get
            {
                return CustomProperties.GetC2cThrottlePeriodLength(ps);
            }
        }

        public override string ToString()
        {
            return $"request: {MaxRequestCount} seconds: {PerTimeInSeconds} type: {base.ToString()}";
        }
    }
}
