/*
 * Review states carried in ResponseInfo.ReviewStatus; PendingReview (0) is the default and Last
 * (9) the highest value.
 */
namespace QuareZa
{
  public enum ReviewStatusEnum
  {
    PendingReview = 0,
    Reviewed_OK = 1,
    Reviewed_WrongDetails = 2,
    Resubmitted = 3,
    UnknownNotReviewed = 4,
    Cancelled = 5,
    PostalAddressUpdated = 6,
    PostalAddressNotOK = 7,
    PostalAddressResubmitted = 8,
    Last = 9,
    // The names another revision's callers give the same states: a licence not yet reviewed is
    // under review, wrong details call for caution, a cancelled one is suspended.
    REVIEWING = PendingReview,
    REVIEW_CAUTION = Reviewed_WrongDetails,
    REVIEW_SUSPENDED = Cancelled,
  }
}
