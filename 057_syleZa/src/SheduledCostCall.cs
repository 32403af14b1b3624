/*
 * Bundles an extension number with a call's answer time and the time its cost should be checked in
 * the database.
 */
using System;

namespace syleZa
{
    internal class SheduledCostCall
    {
        public DateTime AnswTime;
        public DateTime CheckDbTime;
        public string ExtNo;

        public SheduledCostCall(DateTime answTime, DateTime checkDbTime, string extNo)
        {
            this.AnswTime = answTime;
            this.CheckDbTime = checkDbTime;
            this.ExtNo = extNo;
        }
    }
}
