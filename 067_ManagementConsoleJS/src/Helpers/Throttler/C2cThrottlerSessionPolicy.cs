using ConfigurationManagementModel;
using SOLLAVEX.Configuration;

namespace ManagementConsoleJS.Helpers.Throttler
{
    /// <summary>
    /// Session-level throttle limits for C2c, fetched through CustomProperties from the phone
    /// system each time a property is read, so changes apply without a new instance. ToString shows
    /// the count, the period and, through object.ToString, the full type name.
    /// </summary>
    public class C2cThrottlerSessionPolicy : IThrottlerPolicy
    {
        IPhoneSystem ps;
        public C2cThrottlerSessionPolicy(IPhoneSystem ps)
        {
            this.ps = ps;
        }

        public int MaxRequestCount
        {
            get
            {
                return CustomProperties.GetC2cMaxSessionRequestPerPeriod(ps);
            }
        }

        public int PerTimeInSeconds
        {
            get
            {
                return CustomProperties.GetC2cSessionThrottlePeriodLength(ps);
            }
        }

        public override string ToString()
        {
            return $"request: {MaxRequestCount} seconds: {PerTimeInSeconds} type: {base.ToString()}";
        }
    }
}
