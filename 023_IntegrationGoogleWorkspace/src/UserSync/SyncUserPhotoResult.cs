/*
 * Represents the outcome of a photo sync as nested sealed subclasses, which callers tell apart by
 * type.
 */
namespace Integration.Google.Workspace.UserSync
{
    public abstract class SyncUserPhotoResult
    {
        protected SyncUserPhotoResult()
        {

        }

        public sealed class Successed : SyncUserPhotoResult
        {
            /// <summary>
            /// Carries the new file name within the image folder, which a caller can store and pass
            /// back as photoName next time.
            /// </summary>
            public Successed(string NewName)
            {
                this.NewName = NewName;
            }

            public string NewName { get; }
        }

        public sealed class UserHaveNoPhoto : SyncUserPhotoResult
        {
            public UserHaveNoPhoto()
            {

            }
        }

        public sealed class MediaTagNotUpdated : SyncUserPhotoResult
        {
            public MediaTagNotUpdated()
            {

            }
        }

        public sealed class Failed : SyncUserPhotoResult
        {
            /// <summary>
            /// Holds the caught exception's message.
            /// </summary>
            public Failed(string ErrorMessage)
            {
                this.ErrorMessage = ErrorMessage;
            }

            public string ErrorMessage { get; }
        }
    }
}
