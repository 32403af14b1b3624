/*
 * Stand-in for the Exchange web services client: the enumerations the callers use. Their names are
 * the values written into and read from the EWS SOAP messages; the numeric order is the one the
 * callers count on (days and week indexes start at 0, months at 1).
 */
namespace Microsoft.Exchange.WebServices.Data;

public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }

public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }

public enum ResolveNameSearchLocation { DirectoryOnly, DirectoryThenContacts, ContactsOnly, ContactsThenDirectory }

public enum WellKnownFolderName { Calendar, Contacts, PublicFoldersRoot }

public enum BasePropertySet { IdOnly, FirstClassProperties }

public enum PhoneNumberKey
{
    AssistantPhone, BusinessFax, BusinessPhone, BusinessPhone2, Callback, CarPhone, CompanyMainPhone, HomeFax, HomePhone,
    HomePhone2, Isdn, MobilePhone, OtherFax, OtherTelephone, Pager, PrimaryPhone, RadioPhone, Telex, TtyTddPhone
}

public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }

public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }

public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, WorkingElsewhere, NoData }

public enum ChangeType { Create, Update, Delete, ReadFlagChange }

public enum SyncFolderItemsScope { NormalItems, NormalAndAssociatedItems }

public enum EventType { Status, NewMail, Deleted, Modified, Moved, Copied, Created, FreeBusyChanged }

public enum DayOfTheWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Day, Weekday, WeekendDay }

public enum DayOfTheWeekIndex { First, Second, Third, Fourth, Last }

public enum Month { January = 1, February, March, April, May, June, July, August, September, October, November, December }
