/*
 * Extends the user-input loop with three optional string handlers for card number, expiration and
 * security code. Each getter calls its handler on every read and yields an empty string when no
 * handler has been set.
 */
namespace CallFlow.CFD
{
    public class CreditCardLoopComponent : UserInputLoopComponent
    {
        StringExpressionHandler numberHandler;
        StringExpressionHandler expirationHandler;
        StringExpressionHandler securityCodeHandler;

        public CreditCardLoopComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
        }

        /// <summary>
        /// Write-only: the handler can be replaced but never read back, only invoked through
        /// Number.
        /// </summary>
        public StringExpressionHandler NumberHandler
        {
            set { numberHandler = value; }
        }

        public StringExpressionHandler ExpirationHandler
        {
            set { expirationHandler = value; }
        }

        public StringExpressionHandler SecurityCodeHandler
        {
            set { securityCodeHandler = value; }
        }

        public string Number
        {
            get
            {
                // Called on each access, so repeated reads can return different values if whatever
                // the handler reads has changed.
                if (numberHandler != null)
                    return numberHandler();
                return string.Empty;
            }
        }

        public string Expiration
        {
            get
            {
                if (expirationHandler != null)
                    return expirationHandler();
                return string.Empty;
            }
        }

        public string SecurityCode
        {
            get
            {
                if (securityCodeHandler != null)
                    return securityCodeHandler();
                return string.Empty;
            }
        }
    }
}
