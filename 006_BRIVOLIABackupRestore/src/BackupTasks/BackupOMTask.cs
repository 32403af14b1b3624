/*
 * Serializes the phone system's object model into one XML document held in memory and adds it to
 * the backup archive. BackupOM loads every collection up front, sizes the progress bar from their
 * counts, then writes a header and each section in turn. It checks CanContinue between steps, so a
 * cancelled run returns before anything is archived. Each serialized object passes through
 * AdjustMethod, which drops or edits nodes, mostly only when a support copy is being generated.
 * Support copies also omit the licence, FQDN, mail and general-settings sections that normal
 * backups append after the tenant.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using _BRIVOLIA.Tasks;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;
// ReSharper disable PossibleNullReferenceException
// ReSharper disable ConditionIsAlwaysTrueOrFalse

namespace _BRIVOLIA.BackupRestore.BackupTasks
{
	class BackupOMTask : BaseTask
	{
		/// <summary>
		/// Classification of one serialized object; Adjusted means the XML node was already edited
		/// in place, and only Removed makes AdjustMethod return false.
		/// </summary>
		enum AdjustAction
		{
			Untouched,
			Removed,
			Adjusted,
			Failed,
		}

		readonly _brivoliaBackup _owner;
		/// <summary>
		/// DN property names dropped from support copies, matched with an exact, case-sensitive
		/// Contains.
		/// </summary>
		readonly string[] _hiddenDnProperties = { "DESKPHONE_PASSWORD", "SERVICES_ACCESS_HASH", "Password", "MESSAGING_API_KEY", "WMCM_SM_MCUS", "WMCM_SM_MEETINGS", "MESSAGING_SECRET", "MESSAGING_AUTH_PASSWORD" };

		public BackupOMTask(_brivoliaBackup owner)
		{
			_owner = owner;
			Name = "Saving Object Model";
			Description = "Saving Object Model...";
			HasProgress = true;
			CurrentProgressValue = 0;
			// 100 is a placeholder; MaxProgressFixed stays false until BackupOM replaces it with
			// the real object count.
			MaxProgressValue = 100;//dummy
			MaxProgressFixed = false;
			_action = BackupOM;
			// The whole task is skipped when the phone system is not part of the backup.
			SkipTask = () => !Options.IncludePhoneSystem;
		}

		bool GenerateSupportInfo => _owner.GenerateSupportInfo;
		ILogger Log => _owner.Log;
		IPhoneSystem PhoneSystemRoot => _owner.PhoneSystemRoot;
		BackupOptions Options => _owner.Options;

		/// <summary>
		/// Called through the serialization context with objectNode already built, so edits to it
		/// land in the output. Returns false only when the rules classify the object as Removed;
		/// Adjusted and Untouched both keep it. Exceptions are logged and rethrown, so the whole
		/// save fails.
		/// </summary>
		private bool AdjustMethod(XElement objectNode, IOMSnapshot theObject, IOMSnapshot theOwner, PropertyInfo ownerProperty)
		{
			try
			{
				var adjustResult = new Func<AdjustAction>(() =>
				{
					#region Parameter
					if (theObject is Parameter parameter)
					{
						// Checked first so these two parameters stay in support copies even if the
						// ignore lists below name them.
						if (GenerateSupportInfo && (parameter.Name == "FIREWALL_CHECKER_RESULT" || parameter.Name == "SYSTEMLOGGINGLEVEL"))
							return AdjustAction.Untouched;
						if(DefaultCleanManager.IgnoreParameter(parameter.Name))
							return AdjustAction.Removed;
						if(GenerateSupportInfo && SpecialCustomParameters.HiddenCustomParams.Contains(parameter.Name))
							return AdjustAction.Removed;
						if (GenerateSupportInfo && parameter.Name.StartsWith("MLTACC_", StringComparison.Ordinal))
						{
							var value = parameter.Value;
							// Blanks the quoted value after Password=. For Password="abc" at index
							// 0, ind + 10 is 10 (the a), the closing quote is at 13, and
							// Remove(10, 3) leaves Password="". An already empty value gives ind2
							// == ind + 10, so nothing is cut, but the node is still rewritten and
							// reported as Adjusted.
							var ind = value.IndexOf("Password=", StringComparison.Ordinal);
							if (ind != -1)
							{
								//remove password
								var ind2 = value.IndexOf('"', ind + 10);
								if (ind2 > ind + 10)
									value = value.Remove(ind + 10, ind2 - ind - 10);
								objectNode.Element("Value")?.SetValue(value);
								return AdjustAction.Adjusted;
							}
						}
						return AdjustAction.Untouched;
					}
					#endregion
					
					#region DNProperty
					if (theObject is DNProperty dnProperty)
					{
						if (GenerateSupportInfo && _hiddenDnProperties.Contains(dnProperty.Name))
							return AdjustAction.Removed;

						// The quick-meeting key and link are dropped whenever either the licence
						// or the FQDN is excluded, not only when both are.
						if (!Options.IncludeLicense || !Options.IncludeFQDN)
						{
							switch (dnProperty.Name)
							{
								case "QUICKMEETING_KEY":
								case "QUICKMEETING_OPENLINK":
									return AdjustAction.Removed;
							}
						}

						return AdjustAction.Untouched;
					}
					#endregion
					
					#region DN
					if (theObject is DN dn)
					{
						//never write system dn
						if (dn.SystemDN)
							return AdjustAction.Removed;

						// Support copies strip the AuthPassword and VMPIN elements from the DN's
						// node, reporting Adjusted only if at least one of them existed.
						if (GenerateSupportInfo)
						{
							var hasAuthPass = objectNode.Element("AuthPassword");
							var hasVmPin = objectNode.Element("VMPIN");
							if (hasAuthPass != null || hasVmPin != null)
							{
								hasAuthPass?.Remove();
								hasVmPin?.Remove();
								return AdjustAction.Adjusted;
							}
						}
						return AdjustAction.Untouched;
					}
					#endregion

					return AdjustAction.Untouched;
				});
				return adjustResult() != AdjustAction.Removed;
			}
			catch (Exception exc)
			{
				Log.LogException(exc);
				throw;
			}
		}

		/// <summary>
		/// Builds the whole document in a MemoryStream and hands it to the archive only at the end,
		/// so an early return or an exception leaves no partial file in the backup.
		/// </summary>
		private void BackupOM(BaseTask task)
		{
			if (!CanContinue)
				return;

			// With CheckCharacters off, values containing characters not allowed in XML are
			// written instead of making the writer throw.
			var xmlWriterSettings = new XmlWriterSettings
			{
				Encoding = System.Text.Encoding.UTF8,
				Indent = true,
				IndentChars = "    ",
				CheckCharacters = false
			};

			using var memStream = new MemoryStream();
			using var xmlWriter = XmlWriter.Create(memStream, xmlWriterSettings);
			var context = new SerializationExtension.Context { AdjustHandler = AdjustMethod };
			try
			{
				Log.LogInformation("ObjectModel: Begin save");
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("PhoneSystem");

				xmlWriter.WriteStartElement("header");
				WriteVersion(xmlWriter);
				xmlWriter.WriteStartElement("Date");
				xmlWriter.WriteString(DateTime.UtcNow.ToString());
				xmlWriter.WriteEndElement();
				xmlWriter.WriteStartElement("TenantName");
				xmlWriter.WriteString(_owner.TenantName);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();

				// Using declarations keep every loaded collection's disposer alive until the
				// method exits.
				using var parameters = PhoneSystemRoot.GetParameters().GetDisposer();
				var codecs = PhoneSystemRoot.GetCodecs();
				using var promptSets = PhoneSystemRoot.GetPromptSets().GetDisposer();
				using var gateways = PhoneSystemRoot.GetGateways().GetDisposer();
				// The predicate passed here is true only for entries whose AddedBy is empty or
				// "0".
				using var blackListEntries = PhoneSystemRoot.GetBlackListEntries().GetDisposer(x => string.IsNullOrEmpty(x.AddedBy) || x.AddedBy == "0");
				using var announcements = PhoneSystemRoot.GetAllAnnouncements().GetDisposer();
				using var audioFeeds = PhoneSystemRoot.GetAllAudioFeeds().GetDisposer();
				using var outboundRules = PhoneSystemRoot.GetOutboundRules().GetDisposer();
				using var tenant = PhoneSystemRoot.GetTenant();
				using var dnColl = tenant.DN.GetDisposer();
				using var tenantProperties = tenant.GetProperties().GetDisposer();
				using var tenantPhoneBookEntries = tenant.GetPhoneBookEntries().GetDisposer();
				using var tenantOfficeHolidays = tenant.GetOfficeHolidays().GetDisposer();
				using var groups = PhoneSystemRoot.GetExtensionGroups().GetDisposer();

				if (!CanContinue)
					return;

				CurrentProgressValue = 0;
				// The maximum counts every loaded collection, including tenant properties, phone
				// book entries, holidays, groups, outbound rules and DNs, which get no section of
				// their own below.
				MaxProgressValue = parameters.Length + codecs.Length + promptSets.Length + gateways.Length + blackListEntries.Length + announcements.Length + audioFeeds.Length + tenantProperties.Length + tenantPhoneBookEntries.Length + tenantOfficeHolidays.Length + groups.Length + outboundRules.Length + dnColl.Length;
				MaxProgressFixed = true;
				FireProgressChanged();
				Log.LogInformation($"Options: SupportInfo={{Support}}, License={{License}}, FQDN={{Fqdn}}", GenerateSupportInfo, Options.IncludeLicense, Options.IncludeFQDN);
				Log.LogInformation("Backup Parameters");
				if (!CanContinue)
					return;

				parameters.Value.SerializeObjectArray("Parameters", context).WriteTo(xmlWriter);
				CurrentProgressValue += parameters.Length;
				FireProgressChanged();

				if (!CanContinue)
					return;

				Log.LogInformation("Backup Codecs");
				codecs.SerializeObjectArray("Codecs", context).WriteTo(xmlWriter);
				CurrentProgressValue += codecs.Length;
				FireProgressChanged();

				if (Options.IncludePrompts)
				{
					Log.LogInformation("Backup Prompt Sets");
					promptSets.Value.SerializeObjectArray("PromptSets", context).WriteTo(xmlWriter);
				}
				// Prompt sets are counted even when not written, so the running total still
				// reaches the maximum.
				CurrentProgressValue += promptSets.Length;
				FireProgressChanged();

				if (!CanContinue)
					return;

				Log.LogInformation("Backup Gateways");
				gateways.Value.SerializeObjectArray("Gateways", context).WriteTo(xmlWriter);
				CurrentProgressValue += gateways.Length;
				FireProgressChanged();

				if (!CanContinue)
					return;

				Log.LogInformation("Backup Denied IPs");
				blackListEntries.Value.SerializeObjectArray("DeniedIPs", context).WriteTo(xmlWriter);
				CurrentProgressValue += blackListEntries.Length;
				FireProgressChanged();

				if (!CanContinue)
					return;

				Log.LogInformation("Backup Announcements");
				announcements.Value.SerializeObjectArray("Announcements", context).WriteTo(xmlWriter);
				CurrentProgressValue += announcements.Length;
				FireProgressChanged();

				if (!CanContinue)
					return;

				Log.LogInformation("Backup Audio Feeds");
				audioFeeds.Value.SerializeObjectArray("AudioFeeds", context).WriteTo(xmlWriter);
				CurrentProgressValue += audioFeeds.Length;
				FireProgressChanged();

				if (!CanContinue)
					return;

				Log.LogInformation("Backup Tenant objects");

				if (!CanContinue)
					return;

				xmlWriter.WriteStartElement("Tenants");
				tenant.SerializeObject(context).WriteTo(xmlWriter);
				xmlWriter.WriteEndElement();

				// Tenant-level collections are not advanced one by one; progress jumps straight to
				// the maximum once the tenant is written.
				CurrentProgressValue = MaxProgressValue;
				FireProgressChanged();

				if (!CanContinue)
					return;

				if (!GenerateSupportInfo)
				{
					if (Options.IncludeLicense)
					{
						Log.LogInformation("Writing License information");
						xmlWriter.WriteStartElement("license");
						// Each licence parameter becomes an element named by its key, so every key
						// must be a valid XML name or the writer throws.
						foreach (var item in _owner.License.LicParams)
						{
							xmlWriter.WriteStartElement(item.Key);
							xmlWriter.WriteString(item.Value);
							xmlWriter.WriteEndElement();
						}

						xmlWriter.WriteEndElement();
					}

					//fqdn
					if (Options.IncludeFQDN)
					{
						Log.LogInformation("Writing fqdn");
						xmlWriter.WriteStartElement("fqdn");
						xmlWriter.WriteStartElement("externalFqdn");
						xmlWriter.WriteString(_owner.License.ExternalFqdn);
						xmlWriter.WriteEndElement();
						xmlWriter.WriteStartElement("internalFqdn");
						xmlWriter.WriteString(_owner.License.InternalFqdn);
						xmlWriter.WriteEndElement();
						xmlWriter.WriteStartElement("domainCode");
						xmlWriter.WriteString(_owner.License.FqdnDomainCode);
						xmlWriter.WriteEndElement();
						xmlWriter.WriteEndElement();
					}

					//MailSettings
					Log.LogInformation("Writing mailSettings");
					xmlWriter.WriteStartElement("mailSettings");

					// Without mail settings, an empty mailSettings element is still written.
					if (_owner.MailSettings != null)
					{
						xmlWriter.WriteStartElement("mailServerHost");
						xmlWriter.WriteString(_owner.MailSettings.MailServerHost);
						xmlWriter.WriteEndElement();
						xmlWriter.WriteStartElement("mailServerPort");
						xmlWriter.WriteString(_owner.MailSettings.MailServerPort);
						xmlWriter.WriteEndElement();
						xmlWriter.WriteStartElement("mailFromAddress");
						xmlWriter.WriteString(_owner.MailSettings.MailFromAddress);
						xmlWriter.WriteEndElement();
						xmlWriter.WriteStartElement("mailServerUser");
						xmlWriter.WriteString(_owner.MailSettings.MailServerUser);
						xmlWriter.WriteEndElement();
						xmlWriter.WriteStartElement("mailServerPassword");
						xmlWriter.WriteString(_owner.MailSettings.MailServerPassword);
						xmlWriter.WriteEndElement();
						xmlWriter.WriteStartElement("mailServerUseTLS");
						xmlWriter.WriteString(_owner.MailSettings.MailServerUseTLS);
						xmlWriter.WriteEndElement();
					xmlWriter.WriteStartElement("mailServerType");
					xmlWriter.WriteString(_owner.MailSettings.MailServerType);
					xmlWriter.WriteEndElement();
					}

					xmlWriter.WriteEndElement();

					//GeneralSettings
					Log.LogInformation("Writing General Settings");
					xmlWriter.WriteStartElement("generalSettings");

					if (_owner.GeneralSettings != null)
					{
						xmlWriter.WriteStartElement("backupPath");
						xmlWriter.WriteString(_owner.GeneralSettings.BackupPath);
						xmlWriter.WriteEndElement();

						xmlWriter.WriteStartElement("recordingPath");
						xmlWriter.WriteString(_owner.GeneralSettings.RecordingPath);
						xmlWriter.WriteEndElement();
					}

					xmlWriter.WriteEndElement();
				}
				xmlWriter.WriteEndElement();
				// Flush moves the writer's buffered output into memStream before the rewind, so
				// the archived entry is complete.
				xmlWriter.Flush();
				if (!CanContinue)
					return;

				// Rewind so ZipFile reads from the start. The entry name is a random non-negative
				// number followed by Db.xml, for example 123456Db.xml.
				memStream.Seek(0, SeekOrigin.Begin);
				_owner.ZipFile(Random.Shared.Next() + "Db.xml", memStream);
			}
			catch (Exception exc)
			{
				// Rethrown after logging so the task fails; the finally block still logs the end
				// of the save.
				Log.LogError("Error in Save");
				Log.LogException(exc);
				throw;
			}
			finally
			{
				Log.LogInformation("ObjectModel: End save");
			}
		}

		/// <summary>
		/// Writes a version element whose text is the trimmed VERSION parameter and whose
		/// SpSvnVersion and SpVersion attributes come from two other parameters; each part is
		/// written only when its parameter is non-null.
		/// </summary>
		private void WriteVersion(XmlWriter xmlWriter)
		{
			xmlWriter.WriteStartElement("version");
			var value = PhoneSystemRoot.GetParameterValue("SPSVN_VERS");
			if (value != null)
				xmlWriter.WriteAttributeString("SpSvnVersion", value);
			value = PhoneSystemRoot.GetParameterValue("SP_BRIVOLIA");
			if (value != null)
				xmlWriter.WriteAttributeString("SpVersion", value);
			value = PhoneSystemRoot.GetParameterValue("VERSION");
			if (value != null)
				xmlWriter.WriteString(value.Trim());
			xmlWriter.WriteEndElement();
		}
	}
}
