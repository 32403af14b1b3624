/*
 * What a missed-call push tells the extension's devices: the call, the caller, when it rang and
 * how many calls the extension has missed so far (the badge).
 */
using System;

namespace _BRIVOLIA.Push
{
    public class MissedPushMessage
    {
        public string CallId { get; set; }
        public string ExtNumber { get; set; }
        public DateTime TimeOfCall { get; set; }
        public string CallerId { get; set; }
        public string CallerName { get; set; }
        public int MissedCount { get; set; }
        public string ImageUrl { get; set; }
        public bool PhonebookLastFirst { get; set; }
    }
}
