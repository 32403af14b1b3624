/*
 * An exception that carries an FqdnCreationResultType, so failures keep their category until
 * FqdnCreationRequest turns them into a result.
 */
using System;

namespace IpUpdater
{
    public class FqdnGenerationException : Exception
    {
        /// <summary>
        /// Set only at construction, and read by FqdnCreationRequest to choose the failure type of
        /// the returned result.
        /// </summary>
        public FqdnCreationResultType FqdnCreationResultType { get; }

        public FqdnGenerationException(FqdnCreationResultType fqdnCreationResultType, string message)
            : base(message)
        {
            FqdnCreationResultType = fqdnCreationResultType;
        }

        public FqdnGenerationException(FqdnCreationResultType fqdnCreationResultType, string message, Exception innerException)
            : base(message, innerException)
        {
            FqdnCreationResultType = fqdnCreationResultType;
        }
    }
}
