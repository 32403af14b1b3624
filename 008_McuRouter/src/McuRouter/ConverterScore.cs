/*
 * Rates a converter from 0 to 10 by blending closeness and free capacity. Distance in km is capped
 * at 20037 and mapped linearly from 10 down to 0, and load is mapped from 10 down to 0 by the
 * share of instances in use. The two parts are averaged with the configured multipliers as weights
 * and then rounded. A converter with no instances scores 0.
 */
using System;
using NLog;

namespace McuRouter
{
    public class ConverterScore
    {
        private static readonly Logger MyLog = LogManager.GetCurrentClassLogger();

        public string Fqdn { get; private set; }
        public int Score { get; private set; }

        public ConverterScore(ConverterData cd, long dst)
        {

            Fqdn = cd.Host;

            if (cd.Instances == 0)
            {
                Score = 0;  //zero instances, not initialized
            }
            else
            {
                int sessions = cd.Instances;
                if (cd.Sessions != null)
                {
                    sessions = cd.Instances - cd.Sessions.Count;
                }

                if (dst > 20037L)
                {
                    MyLog.Warn("Distance bigger than max distance on Earth, limit to 20037Km");
                    dst = 20037;
                }
                // Integer division truncates, e.g. dst 5000 gives 50000 / 20037 = 2 and
                // scoreDistance 8, and the capped 20037 gives 0.
                int scoreDistance = 10 - (int)(dst * 10 / 20037);

                // E.g. 3 sessions on 4 instances gives 30 / 4 = 7 and a score of 3, while an idle
                // converter scores 10.
                int scoreSessions = 10 - (cd.Instances - sessions) * 10 / cd.Instances;     //points per free slots

                // E.g. distance weight 2 and slot weight 1 with parts 8 and 3 give (16 + 3) / 3 =
                // 6.33, which rounds to 6.
                Score = (int)Math.Round((scoreDistance * Config.ConverterDistanceMultiplier + scoreSessions * Config.ConverterFreeSlotsMultiplier) / (double)(Config.ConverterDistanceMultiplier + Config.ConverterFreeSlotsMultiplier));

                MyLog.Debug($"ConverterDataScore: {cd.Host} distance={dst} scoreDistance={scoreDistance} freeslots={sessions} scoreSlots={scoreSessions} score={Score}");
            }
        }
    }
}
