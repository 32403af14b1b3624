/*
 * Process-wide singleton holding one extension number. The private constructor leaves Instance as
 * the only object, and every read and write goes through a private lock.
 */
namespace Integration.Crm
{
    public sealed class WebRTCEndpointExtension
    {
        private static readonly object padlock = new object();
        private WebRTCEndpointExtension()
        {
        }
        public static readonly WebRTCEndpointExtension Instance = new WebRTCEndpointExtension();
        
        /// <summary>
        /// Stays null until first set.
        /// </summary>
        private string extension;
        public string ExtensionNumber {
            get
            {
                lock(padlock)
                {
                    return extension;
                }
            }
            set
            {
                lock(padlock)
                {
                    extension = value;
                }
            }
        }
    }

}
