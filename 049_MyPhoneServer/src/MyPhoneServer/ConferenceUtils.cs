/*
 * Wraps iCalendar text in mail attachments named conference.ics. One is labelled as a meeting
 * request and the other as a cancellation. Both set IsAttachment to false, so the two differ only
 * in the content type they declare.
 */
using _BRIVOLIA.Mail;

namespace MyPhoneServer;
internal static class ConferenceUtils
{
	/// <summary>
	/// Creates a conference attachment from the given ICS contents.
	/// </summary>
	/// <param name="icsContents">The contents of the ICS file to be attached.</param>
	/// <returns>An Attachment object representing the created conference.</returns>
	public static Attachment CreateConference(string icsContents)
	{
		// The method=REQUEST parameter marks the calendar part as an invitation, and the charset
		// is declared as UTF8.
		return new Attachment(icsContents, "conference.ics", "text/calendar; method=REQUEST; charset=UTF8")
		{
			IsAttachment = false
		};
	}

	/// <summary>
	/// Cancels a conference by creating an attachment with the specified ICS contents.
	/// </summary>
	/// <param name="icsContents">The contents of the ICS file to be attached.</param>
	/// <returns>An Attachment object representing the conference cancellation.</returns>
	public static Attachment CancelConference(string icsContents)
	{
		// The method=CANCEL parameter marks the calendar part as a cancellation; unlike the
		// request, this content type names no charset.
		return new Attachment(icsContents, "conference.ics", "text/calendar; method=CANCEL")
		{
			IsAttachment = false
		};
	}
}
