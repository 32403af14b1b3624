/*
 * Builds conference e-mails: ComposeEmailText picks a template through PrepareEmail, using the
 * recipient's DN if one exists and the system template otherwise, and fills its placeholders
 * through GetParameter. SendEmail wraps these texts with an iCalendar attachment built from a
 * shared header and footer, plus an attendee part made for each recipient. All messages go into
 * one list, which a single background task then sends in order. The helpers at the end turn comma-
 * or space-separated strings into participant lists or number tokens.
 */
using Microsoft.Extensions.Logging;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using _BRIVOLIA.Mail;
using System.Xml.Linq;
using System.Net;
using LoggerNet;
using ExtensionUtils;

namespace MyPhoneServer.Common;

internal static partial class ClientManager
{
	internal partial class ServerMessageProcessor : MyPhone.Notifications.ServerMessageProcessor<CallbackArgs>
	{
		/// <summary>
		/// Unless cancelEntireEvent is set, moderators, internal participants and external
		/// participants each get an invitation or update. Recipients in cancelled get a
		/// cancellation, as does every internal participant listed in stat["internalparticipants"].
		/// A failure while building one recipient's message is logged and skipped, so the other
		/// recipients still get theirs.
		/// </summary>
		private static void SendEmail(UpdateFlags updateFlags, Statistics stat, Participant[] moderators, Participant[] internalParticipants, Participant[] externalParticipants, Participant[] cancelled, bool cancelEntireEvent = false)
		{
			// None means nothing changed, so no mail is built at all.
			if (updateFlags == UpdateFlags.None)
			{
				Log.LogInformation("No updates are requiered for ICS for conference.{HashCode}: {Name}", stat.GetHashCode(), stat["name"]);
				return;
			}

			// Anything thrown during shared setup is logged here and no mail goes out. A malformed
			// start or end time, a failed parse, or a missing target DN all end up here.
			try
			{
				using DN target = PhoneSystem.Root.GetDNByNumber(stat["target"]);

				// These texts use the target DN's template. They are the fallback for recipients
				// with no DN, and the only texts external participants receive.
				ComposeEmailText(stat.Content, out var eText, out var eSubject, cancelled: false, target);
				if (eText is null)
				{
					throw new ArgumentNullException("emailBody");
				}

				if (eSubject is null)
				{
					throw new ArgumentNullException("emailSubject");
				}

				// An ATTENDEE entry is written for each recipient only when ICS_PUT_ATTENDEE is
				// exactly "1". Otherwise the attendee part stays empty.
				var putAttendeeEnabled = PhoneSystem.Root.GetParameterValue("ICS_PUT_ATTENDEE") == "1";
				// The default attendee fields apply only when the parameter value is null; an
				// empty value is kept as it is.
				var attendeeExtraFields = PhoneSystem.Root.GetParameterValue("ICS_ATTENDEE_OVERRIDE") ?? "RSVP=TRUE;PARTSTAT=ACCEPTED;";

				var fromAddress = MailServerFromAddress;

				var mails = new List<MailData>();
				// This one builder is reused for each piece, so every section clears it before
				// appending.
				var buffer = new StringBuilder();

				if (!cancelEntireEvent)
				{
					// The calendar method defaults to REQUEST when ICS_METHOD is not set.
					buffer.AppendFormat(null, UpdateHeader, PhoneSystem.Root.GetParameterValue("ICS_METHOD") ?? "REQUEST");

					buffer.AppendFormat(null, OrganizerFormat, fromAddress);

					string updateIcsTtachmentHeader = buffer.ToString();

					buffer.Clear();
					// The placeholder is inserted only when attendees are enabled. Otherwise the
					// later Replace calls find nothing, and the attachment is just header plus
					// footer.
					if (putAttendeeEnabled)
					{
						buffer.Append("%%ATTENDEE%%");
					}

					string organizerAttendee = buffer.ToString();

					// The set removes repeated names across the two groups. For example, internal
					// "Ann" and external "Ann" and "b@x" become "Ann\nb@x", joined with a literal
					// backslash-n escape.
					HashSet<string> participants = new(internalParticipants?.Select(x => x.Name) ?? []);
					participants.UnionWith(externalParticipants?.Select(x => x.Name) ?? []);
					string addIns = string.Join("\\n", participants);
					// CR is removed first, so CRLF becomes a single escaped \n rather than two
					// line breaks.
					string descriptionIns = stat["description"]?.Replace("\r", "").Replace("\n", "\\n");
					if (!string.IsNullOrEmpty(addIns))
					{
						descriptionIns += "\\n" + addIns;
					}

					buffer.Clear();
					// Start and end are read in "yyyy-MM-dd HH:mm:ss" form as UTC and stay UTC.
					// The stamp argument is the current UTC time.
					buffer.AppendFormat(null, UpdateFooter, DateTime.UtcNow,
						DateTime.ParseExact(stat["startat"], "yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime(),
						DateTime.ParseExact(stat["endat"], "yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime(),
						stat["name"], stat["numbertocall"], descriptionIns, stat["idstat"], stat["pv_sequence"], stat["pin"]);

					string updateIcsTtachmentFooter = buffer.ToString();

					string updateIcsTtachment = updateIcsTtachmentHeader + organizerAttendee + updateIcsTtachmentFooter;

					// The builder keeps the whole template so that each moderator's iteration gets
					// a fresh copy via ToString before the placeholder is replaced.
					buffer.Clear();
					buffer.Append(updateIcsTtachmentHeader);
					buffer.Append(organizerAttendee);
					buffer.Append(updateIcsTtachmentFooter);

					foreach (var moderator in moderators ?? [])
					{
						try
						{
							// These default texts are replaced only when the moderator's number
							// resolves to a DN, which gives that DN's template and language.
							string body = eText, subject = eSubject;

							using DN moderatorDn = PhoneSystem.Root.GetDNByNumber(moderator.Number);
							if (moderatorDn != null)
							{
								ComposeEmailText(stat.Content, out body, out subject, cancelled: false, moderatorDn);
							}

							string attendeesEmail = buffer.ToString();
							
							// The organizer is recognised only when both name and e-mail match.
							// That entry uses OrganizerAttendee with the server's from-address;
							// everyone else gets AttendeeFormat.
							if (stat["pv_organizer_name"] == moderator.Name && stat["pv_organizer_email"] == moderator.Email)
							{
								attendeesEmail = attendeesEmail.Replace("%%ATTENDEE%%", string.Format(null, OrganizerAttendee, fromAddress, moderator.Name, moderator.Email, attendeeExtraFields));
							}
							else
							{
								attendeesEmail = attendeesEmail.Replace("%%ATTENDEE%%", string.Format(null, AttendeeFormat, moderator.Name, moderator.Email, attendeeExtraFields));
							}

							var mail = new SollavexMessage()
							{
								Recipient = moderator.Email,
								Body = body,
								Subject = subject,
								ReplyTo = stat["pv_organizer_email"],
								IsBodyHtml = body.Contains("<html>"),
								DisplayName = stat["pv_organizer_name"],
								Attachments = [ConferenceUtils.CreateConference(attendeesEmail)],
								GroupNumber = moderatorDn?.GetPrimaryGroup()?.Number
							};

							mails.Add(new MailData(mail, MailData.MailDataType.Moderator));

							Log.LogTrace("Sending scheduled conference email to moderator {Email}.", moderator.Email);
						}
						catch (Exception e)
						{
							Log.LogException(e);
						}
					}

					// Internal participants are skipped only when the flags equal exactly
					// ExternalParticipants.
					if (updateFlags != UpdateFlags.ExternalParticipants)
					{
						foreach (var participant in internalParticipants ?? [])
						{
							try
							{
								string body = eText, subject = eSubject;

								using DN partDn = PhoneSystem.Root.GetDNByNumber(participant.Number);
								if (partDn != null)
								{
									ComposeEmailText(stat.Content, out body, out subject, cancelled: false, partDn);
								}

								string attendeesEmail = updateIcsTtachment;
								if (stat["pv_organizer_name"] == participant.Name && stat["pv_organizer_email"] == participant.Email)
								{
									attendeesEmail = attendeesEmail.Replace("%%ATTENDEE%%", string.Format(null, OrganizerAttendee, fromAddress, participant.Name, participant.Email, attendeeExtraFields));
								}
								else
								{
									attendeesEmail = attendeesEmail.Replace("%%ATTENDEE%%", string.Format(null, AttendeeFormat, participant.Name, participant.Email, attendeeExtraFields));
								}

								var mail = new SollavexMessage()
								{
									Recipient = participant.Email,
									Body = body,
									Subject = subject,
									ReplyTo = stat["pv_organizer_email"],
									IsBodyHtml = body.Contains("<html>"),
									DisplayName = stat["pv_organizer_name"],
									Attachments = [ConferenceUtils.CreateConference(attendeesEmail)],
									GroupNumber = partDn?.GetPrimaryGroup()?.Number
								};

								mails.Add(new MailData(mail, MailData.MailDataType.Participant));

								Log.LogTrace("Sending scheduled conference email to internal participant {Email}.", participant.Email);
							}
							catch (Exception e)
							{
								Log.LogException(e);
							}
						}
					}

					// External participants get no DN lookup and no group number, and always
					// receive the default texts. Their attendee part is built directly instead of
					// through the placeholder.
					foreach (var participant in externalParticipants ?? [])
					{
						try
						{
							string partAttendeePart = "";

							if (putAttendeeEnabled)
							{
								partAttendeePart = stat["pv_organizer_name"] != participant.Name || stat["pv_organizer_email"] != participant.Email
									? string.Format(null, AttendeeFormat, participant.Name, participant.Email, attendeeExtraFields)
									: string.Format(null, OrganizerAttendee, fromAddress, participant.Name, participant.Email, attendeeExtraFields);
							}

							var mail = new SollavexMessage()
							{
								Recipient = participant.Email,
								Body = eText,
								Subject = eSubject,
								ReplyTo = stat["pv_organizer_email"],
								IsBodyHtml = eText.Contains("<html>"),
								DisplayName = stat["pv_organizer_name"],
								Attachments = [ConferenceUtils.CreateConference(updateIcsTtachmentHeader + partAttendeePart + updateIcsTtachmentFooter)],
							};

							mails.Add(new MailData(mail, MailData.MailDataType.External));

							Log.LogTrace("Sending scheduled conference email to external participant {Email}.", participant.Email);
						}
						catch (Exception e)
						{
							Log.LogException(e);
						}
					}
				}

				// This runs for both partial and whole-event cancellation, but only when cancelled
				// has entries. With cancelEntireEvent set and nothing cancelled, no mail is built.
				if (cancelled != null && cancelled.Length > 0)
				{
					buffer.Clear();
					buffer.Append(CancelHeader);
					buffer.AppendFormat(null, CancelOrganizerFormat, fromAddress);

					var cancelIcsTtachmentHeader = buffer.ToString();

					buffer.Clear();
					// Whole-event and partial cancellations use different footers but the same
					// arguments. Here a null description is allowed.
					buffer.AppendFormat(null, cancelEntireEvent ? CancelFooterAll : CancelFooter,
						DateTime.UtcNow,
						DateTime.ParseExact(stat["startat"], "yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime(),
						DateTime.ParseExact(stat["endat"], "yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime(),
						stat["name"], stat["numbertocall"], stat["description"]?.Replace("\r", "").Replace("\n", "\\n"), stat["idstat"], stat["pv_sequence"], stat["pin"]);

					var cancelIcsTtachmentFooter = buffer.ToString();

					// The cancellation defaults come from the target's CONFERENCECANCELLED
					// template.
					ComposeEmailText(stat.Content, out var ceText, out var ceSubject, cancelled: true, target);

					// Passing null for the allowed set keeps every listed extension. If a
					// cancelled entry has the same e-mail and no number, it is swapped for the
					// internal record. For example, {Email a@x, Number ""} plus extension 101 with
					// a@x gives one mail to 101. Only the first such match is removed, and entries
					// that have numbers are never merged.
					var internalAllModerators = ListOfInternalParticipants(stat["internalparticipants"], null);
					List<Participant> cps = new(cancelled);
					foreach (var intPrt in internalAllModerators)
					{
						var pr = cps.FirstOrDefault(x => x.Email == intPrt.Email && string.IsNullOrEmpty(x.Number));
						if (pr is not null)
						{
							cps.Remove(pr);
						}
						cps.Add(intPrt);
					}

					foreach (var participant in cps)
					{
						try
						{
							string body = ceText, subject = ceSubject;

							using DN cancelledDn = PhoneSystem.Root.GetDNByNumber(participant.Number);
							if (cancelledDn != null)
							{
								ComposeEmailText(stat.Content, out body, out subject, cancelled: true, cancelledDn);
							}

							var partAttendeePart = "";
							if (putAttendeeEnabled)
							{
								// A cancellation attendee line carries only name and e-mail, with
								// no extra fields.
								partAttendeePart = string.Format(null, CancelAttendeeFormat, participant.Name, participant.Email);
							}

							var mail = new SollavexMessage()
							{
								Recipient = participant.Email,
								Body = body,
								Subject = subject,
								ReplyTo = stat["pv_organizer_email"],
								IsBodyHtml = body.Contains("<html>"),
								DisplayName = stat["pv_organizer_name"],
								Attachments = [ConferenceUtils.CancelConference(cancelIcsTtachmentHeader + partAttendeePart + cancelIcsTtachmentFooter)],
								GroupNumber = cancelledDn?.GetPrimaryGroup()?.Number
							};

							mails.Add(new MailData(mail, MailData.MailDataType.Cancel));

							Log.LogTrace("Sending cancel request to {Email}.", participant.Email);
						}
						catch (Exception e)
						{
							Log.LogException(e);
						}
					}
				}

				// The task is not awaited, so the method returns before any mail is sent and
				// callers never see send errors. Mails are sent one at a time in list order, and a
				// failed send does not stop the rest.
				Task.Run(async () =>
				{
					foreach (var mail in mails)
					{
						try
						{
							await InjectionVariables.MailSenderService.SendMailAsync(mail.Mail);

							switch (mail.Type)
							{
								case MailData.MailDataType.Cancel:
									Log.LogTrace("Cancel request has been sent to {Recipient}.", mail.Mail.Recipient);
									break;
								case MailData.MailDataType.External:
									Log.LogTrace("Scheduled conference email has been sent to external participant {Recipient}.", mail.Mail.Recipient);
									break;
								case MailData.MailDataType.Moderator:
									Log.LogTrace("Scheduled conference email has been sent to moderator {Recipient}.", mail.Mail.Recipient);
									break;
								case MailData.MailDataType.Participant:
									Log.LogTrace("Scheduled conference email has been sent to internal participant {Recipient}.", mail.Mail.Recipient);
									break;
							}
						}
						catch (Exception e)
						{
							// Send failures are logged at trace level, with the exception passed
							// as a message argument.
							switch (mail.Type)
							{
								case MailData.MailDataType.Cancel:
									Log.LogTrace("Failed to send cancel request to {Recipient}. {Exception}", mail.Mail.Recipient, e);
									break;
								case MailData.MailDataType.External:
									Log.LogTrace("Failed to send scheduled conference email to external participant {Recipient}. {Exception}", mail.Mail.Recipient, e);
									break;
								case MailData.MailDataType.Moderator:
									Log.LogTrace("Failed to send scheduled conference email to moderator {Recipient}. {Exception}", mail.Mail.Recipient, e);
									break;
								case MailData.MailDataType.Participant:
									Log.LogTrace("Failed to send scheduled conference email to internal participant {Recipient}. {Exception}", mail.Mail.Recipient, e);
									break;
							}
						}
					}
				});
				
			}
			catch (Exception e)
			{
				Log.LogException(e);
			}
		}

		/// <summary>
		/// A template is looked up on the DN first and on the system if that fails. A null DN
		/// always uses the system template. It returns null when neither exists.
		/// </summary>
		private static XDocument PrepareEmail(IDictionary<string, string> stat, bool cancelled, DN dn)
		{
			var eTemplate =
				(cancelled ? dn?.GetMailTemplate("CONFERENCECANCELLED") : dn?.GetMailTemplate("CONFERENCE")) ??
				PhoneSystem.Root.GetMailTemplate(cancelled ? "CONFERENCECANCELLED" : "CONFERENCE");
			if (eTemplate is not null)
			{
				// Marked blocks are removed when the field is empty, so the template never shows
				// an empty dial-in number or notes section.
				if (string.IsNullOrEmpty(stat["numbertocall"]))
				{
					eTemplate = MailTemplateSender.RemoveMarkedBlock(eTemplate, "%%IF_EXTERNALNUMBER_PRESENT_START%%", "%%IF_EXTERNALNUMBER_PRESENT_END%%");
				}
				if (string.IsNullOrEmpty(stat["description"]))
				{
					eTemplate = MailTemplateSender.RemoveMarkedBlock(eTemplate, "%%IF_MEETING_NOTES_START%%", "%%IF_MEETING_NOTES_END%%");
				}
				return SafeXDocument.Parse(eTemplate);
			}
			return null;
		}

		/// <summary>
		/// It maps one placeholder to its text and passes name, pin, organizer and link values
		/// through encode. An unknown placeholder, or any exception such as a missing key, gives
		/// "".
		/// </summary>
		private static string GetParameter(string prm, IDictionary<string, string> content, string lang, Func<string, string> encode)
		{
			try
			{
				if (prm is "%%CONFERENCENAME%%" or "%%MEETINGTITLE%%")
				{
					return encode(content["name"]);
				}

				if (prm == "%%STARTTIME%%")
				{
					// Because ParseExact is used with AssumeUniversal and no adjust flag, the time
					// comes back in the server's local time. It is then formatted with the full
					// "F" pattern in the recipient's culture, without encoding.
					return DateTime.ParseExact(content["startat"], "yyyy-MM-dd HH\\:mm\\:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToString("F", MailTemplateFuncs.GetMyCulture(lang));
				}

				if (prm == "%%EXTERNALNUMBER%%")
				{
					// Each comma becomes an HTML break. Since subjects use identity encoding, a
					// subject would contain "<br>" too.
					return encode(content["numbertocall"])?.Replace(",", "<br>") ?? "";
				}

				if (prm == "%%CONFERENCEID%%")
				{
					return encode(content["pin"]);
				}

				if (prm == "%%INTERNALNUMBER%%")
				{
					// It takes the first conference place extension and disposes it after reading
					// the number. It gives "" when there is none.
					using var cpext = PhoneSystem.Root.GetConferencePlaceExtensions().ExtractFirstOrDefault();
					return cpext?.Number ?? "";
				}

				if (prm is "%%CONFERENCEDESC%%" or "%%NOTES%%")
				{
					return encode(content["description"])?.Replace("\r", "")?.Replace("\n", "<br>") ?? "";
				}

				if (prm == "%%ORGANIZERNAME%%")
				{
					return encode(content["pv_organizer_name"]);
				}

				if (prm == "%%ORGANIZEREMAIL%%")
				{
					return encode(content["pv_organizer_email"]);
				}
			
				if (prm == "%%AUDIO_CONFERENCE_LINK%%")
				{
					// The link is WEB_ROOT_EXT_SEC plus "callus/#" plus the stored link. When no
					// link is stored, fixed text is shown instead.
					return string.IsNullOrEmpty(content["pv_audio_link"]) 
						? "no link available" 
						: encode($"{PhoneSystem.Root.GetParameterValue("WEB_ROOT_EXT_SEC")}callus/#{content["pv_audio_link"]}");
				}
			}
			catch { }
			return "";
		}

		/// <summary>
		/// Both outputs start as "" and stay that way if no template exists or composing fails. The
		/// subject uses identity encoding and the body uses HtmlEncode. The language comes from the
		/// DN's LANGUAGE_OVERRIDE, or is null when there is no DN.
		/// </summary>
		public static void ComposeEmailText(IDictionary<string, string> content, out string emailText, out string emailSubject, bool cancelled, DN dn)
		{
			emailText = "";
			emailSubject = "";
			try
			{
				XDocument xdocumentTemplate = PrepareEmail(content, cancelled, dn);
				if (xdocumentTemplate is null)
				{
					return;
				}

				emailSubject = MailTemplateSender.GetSubject(xdocumentTemplate, x => GetParameter(x, content, dn?.GetPropertyValue("LANGUAGE_OVERRIDE"), a => a));

				emailText = MailTemplateSender.GetBody(xdocumentTemplate, x => GetParameter(x, content, dn?.GetPropertyValue("LANGUAGE_OVERRIDE"), WebUtility.HtmlEncode));
			}
			catch (Exception ex)
			{
				Log.LogException(ex);
			}
		}

		/// <summary>
		/// Tokens are split on commas and spaces, and repeats are removed. A token is added only
		/// when it resolves to an Extension and is in allowedDns, and a null set allows all. The
		/// name falls back to the e-mail address when first and last name are both empty. Null
		/// input gives an empty list.
		/// </summary>
		private static List<Participant> ListOfInternalParticipants(string input, HashSet<string> allowedDns)
		{
			var retval = new List<Participant>();
			if (input is not null)
			{
				foreach (var ppi in input.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries).Distinct())
				{
					ObjectModel.InvokeOnDNType(ppi, (Extension p) =>
					{
						if (p is not null && (allowedDns?.Contains(p.Number) ?? true))
						{
							retval.Add(new Participant()
							{
								Number = p.Number,
								Name = (string.IsNullOrEmpty(p.FirstName) && string.IsNullOrEmpty(p.LastName)) ? (p.EmailAddress) : (GetExtName(p)),
								Email = p.EmailAddress
							});
						}
					});
				}
			}
			return retval;
		}

		private static IEnumerable<string> Moderators(string input)
		{
			// Input must not be null; the result is the distinct tokens in first-seen order.
			return input.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries).Distinct();
		}

		private static Participant[] ListOfExternalEmails(string input)
		{
			// The empty Number marks these as external, which is what the cancellation merge in
			// SendEmail relies on. The address serves as both name and e-mail.
			return input.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries).Distinct().Select(x => new Participant()
			{
				Number = "",
				Name = x,
				Email = x
			}).ToArray();
		}
	}
}
