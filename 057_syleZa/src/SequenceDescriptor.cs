/*
 * Pairs a posting type with a deadline set five minutes after construction, so callers can check
 * whether a posting sequence has lapsed.
 */
using System;

namespace syleZa
{
    internal class SequenceDescriptor
    {
        private PostingTypes postingType;
        private DateTime expirationDt;

        public SequenceDescriptor(PostingTypes postingType)
        {
            this.postingType = postingType;
            expirationDt = DateTime.Now.AddMinutes(5.0);
        }

        /// <summary>
        /// Uses local time. The comparison is strict, so at exactly the deadline the sequence is
        /// not yet expired.
        /// </summary>
        public bool IsExpired => DateTime.Now > expirationDt;

        public PostingTypes PostingType => postingType;
    }
}
