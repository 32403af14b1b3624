/*
 * Builds the ResponseAcknowledge replies sent back to clients. Fixed replies are static readonly
 * instances, so every caller receives the same object. Replies that depend on input are built
 * fresh by factory methods. Every failure sets Success to false and names an ErrorTypes code, and
 * the variable values usually go into Parameters as well as into the message text. IsCustomMessage
 * marks replies whose Message came from the caller instead of the built-in text.
 */
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using MyPhone.Notifications;

namespace MyPhoneServer.Common
{
    internal static class Acknowledges
    {
        /// <summary>
        /// This one instance is shared by every reply that uses it, so changing its fields would
        /// change all later replies of this kind.
        /// </summary>
        internal static readonly ResponseAcknowledge ConferenceAccessDenied = new()
        {
            Success = false,
            ErrorType = ErrorCodes.ConferenceAccessDenied,
            Message = "Access denied"
        };

        /// <summary>
        /// The pin is added to Parameters as given. ConferenceWithPinAlreadyExists below
        /// substitutes "???" for a null pin instead.
        /// </summary>
        internal static ResponseAcknowledge ConferenceWithPinDoesNotExist(string pin) => new()
        {
            Success = false,
            ErrorType = ErrorCodes.ConferenceWithPinDoesNotExist,
            Message = $"Conference schedule with pin {pin} does not exist",
            Parameters = { pin }
        };

        /// <summary>
        /// A null pin yields "Conference schedule with pin  already exists", because interpolating
        /// null produces nothing, while Parameters gets "???".
        /// </summary>
        internal static ResponseAcknowledge ConferenceWithPinAlreadyExists(string pin) => new()
        {
            Success = false,
            ErrorType = ErrorCodes.ConferenceWithPinAlreadyExists,
            Message = $"Conference schedule with pin {pin} already exists",
            Parameters = { pin ?? "???" }
        };

        /// <summary>
        /// Parameters holds the pin first, then the id. A null id leaves the message ending in
        /// "id=" and puts "???" in Parameters, while id 7 puts "7".
        /// </summary>
        internal static ResponseAcknowledge ConferencePinAndIdDoesNotMatch(string pin, int? id) => new()
        {
            Success = false,
            ErrorType = ErrorCodes.ConferencePinAndIdDoesNotMatch,
            Message = $"Conference schedule with pin {pin} does not have id={id}",
            Parameters = { pin, id?.ToString() ?? "???" }
        };

        internal static readonly ResponseAcknowledge ConferenceIsCancelled = new()
        {
            Success = false,
            ErrorType = ErrorCodes.ConferenceIsCancelled,
            Message = "Conference schedule is cancelled. Use \"delete\" method of conference to remove it"
        };

        internal static readonly ResponseAcknowledge ConferencePinIsReadOnly = new()
        {
            Success = false,
            ErrorType = ErrorCodes.ConferencePinIsReadOnly,
            Message = "Pin cannot be changed. Recreate conference"
        };

        /// <summary>
        /// The pin is quoted so stray spaces stay visible. For example, "12a" gives "Invalid PIN
        /// specified: '12a'".
        /// </summary>
        internal static ResponseAcknowledge ConferenceInvalidPin(string pin) => new()
        {
            Success = false,
            ErrorType = ErrorCodes.ConferenceInvalidPin,
            Message = "Invalid PIN specified: '" + pin + "'",
            Parameters = { pin }
        };

        internal static readonly ResponseAcknowledge CannotGeneratePin = new()
        {
            Success = false,
            ErrorType = ErrorCodes.CannotGeneratePin,
            Message = "Cannot generate unique PIN"
        };

        /// <summary>
        /// msg is inserted after "with", so the caller supplies the lookup key text. For example,
        /// "id 5" gives "FwdProfile with id 5 does not exist".
        /// </summary>
        internal static ResponseAcknowledge FwdProfileDoesNotExist(string msg) => new()
        {
            Success = false,
            ErrorType = ErrorCodes.FwdProfileDoesNotExist,
            Message = "FwdProfile with " + msg + " does not exist",
            Parameters = { msg }
        };

        internal static readonly ResponseAcknowledge FwdProfileOverrideExpirationRequired = new()
        {
            Success = false,
            ErrorType = ErrorCodes.FwdProfileOverrideExpirationRequired,
            Message = "Expiration time is not specified"
        };

        /// <summary>
        /// Private, so callers reach it only through Success() with no message.
        /// </summary>
        private static readonly ResponseAcknowledge _default_success = new()
        {
            Success = true,
            Message = "Request has been successfully processed",
            ErrorType = ErrorCodes.Success
        };

        /// <summary>
        /// Without a message, the shared default is returned. Any other message builds a new reply
        /// flagged IsCustomMessage, so the shared instance is never altered.
        /// </summary>
        internal static ResponseAcknowledge Success(string message = null)
        {
            if (message == null)
                return _default_success;

            return new ResponseAcknowledge
            {
                Success = true,
                Message = message,
                ErrorType = ErrorCodes.Success,
                IsCustomMessage = true
            };
        }

        internal static readonly ResponseAcknowledge NoSuchRequest = new()
        {
            Success = false,
            Message = "There is no such request (old server?)",
            ErrorType = ErrorCodes.NoSuchRequest
        };

        internal static readonly ResponseAcknowledge ServerIsBusy = new()
        {
            Success = false,
            Message = "Server busy. Try again later",
            ErrorType = ErrorCodes.ServerIsBusy,
        };

        internal static ResponseAcknowledge ExceptionOccured(Exception ex, [CallerMemberName] string method = "", [CallerLineNumber] int line = 0) => new ResponseAcknowledge
        {
            Success = false,
            Message = $"Exception of type {ex.GetType()} occured in '{method}' line {line}. Message: {ex.Message}",
            ErrorType = ErrorCodes.ExceptionOccured,
            ExceptionType = ex.GetType().ToString(),
            ExceptionMessage = ex.Message,
            Parameters = { ex.GetType().ToString(), method, line.ToString(), ex.Message }
        };

        internal static ResponseAcknowledge RequestIsNotSupported(string request) => new ResponseAcknowledge
        {
            Success = false,
            Message = "Message " + request + " not supported",
            ErrorType = ErrorCodes.RequestIsNotSupported,
            Parameters = { request }
        };

        /// <summary>
        /// A null number gives "Bridge  is not found", with "???" in Parameters.
        /// </summary>
        internal static ResponseAcknowledge BridgeNotFound(string number) => new ResponseAcknowledge
        {
            Success = false,
            Message = "Bridge " + number + " is not found",
            ErrorType = ErrorCodes.BridgeNotFound,
            Parameters = { number ?? "???" }
        };

        /// <summary>
        /// Success follows the result. ErrorType is SetWakeupCallResult either way, unlike
        /// Success(), which uses ErrorCodes.Success.
        /// </summary>
        internal static ResponseAcknowledge SetWakeupCallResult(bool result) => new ResponseAcknowledge
        {
            Success = result,
            Message = "Result of SetWakeupCall() method",
            ErrorType = ErrorCodes.SetWakeupCallResult
        };

        internal static ResponseAcknowledge ExtensionNotFound(string number) => new ResponseAcknowledge
        {
            Success = false,
            Message = "Extension " + number + " does not exist (deleted?)",
            ErrorType = ErrorCodes.ExtensionNotFound,
            Parameters = { number }
        };

        /// <summary>
        /// This form with no arguments is also HandleRequest's reply for closed sessions. errorCode
        /// is copied into ErrorCode unchanged, so null stays null. IsCustomMessage is set only when
        /// the caller supplied text.
        /// </summary>
        internal static ResponseAcknowledge NoPermission(string message = null, int? errorCode = null)
        {
            var ack = new ResponseAcknowledge
            {
                Success = false,
                Message = message ?? "You have no permission to perform requested operation",
                ErrorType = ErrorCodes.NoPermission,
                ErrorCode = errorCode
            };

            if (message != null)
                ack.IsCustomMessage = true;

            return ack;
        }

        internal static ResponseAcknowledge WebMeetingInvalidParticipant(string participant) => new ResponseAcknowledge
        {
            Success = false,
            Message = "Cannot create meeting. Participant " + participant + " does not have email specified",
            ErrorType = ErrorCodes.WebMeetingInvalidParticipant,
            Parameters = { participant }
        };

        /// <summary>
        /// Uses the same ErrorType as WebMeetingInvalidParticipant but adds the error as a second
        /// parameter, so clients can tell the two apart by Parameters count.
        /// </summary>
        internal static ResponseAcknowledge WebMeetingInvalidParticipantWithError(string participant, string error) => new ResponseAcknowledge
        {
            Success = false,
            Message = "Cannot create meeting. Participant " + participant + " has following problem: " + error,
            ErrorType = ErrorCodes.WebMeetingInvalidParticipant,
            Parameters = { participant, error }
        };

        /// <summary>
        /// The numeric id is sent as a string in Parameters.
        /// </summary>
        internal static ResponseAcknowledge WebMeetingNotFound(int id) => new ResponseAcknowledge
        {
            Success = false,
            Message = $"Meeting {id} does not exist",
            ErrorType = ErrorCodes.WebMeetingNotFound,
            Parameters = { id.ToString() }
        };

        internal static readonly ResponseAcknowledge WebMeetingNoEmail = new()
        {
            Success = false,
            Message = "WebMeeting is disabled for this extension: no email specified for extension",
            ErrorType = ErrorCodes.WebMeetingNoEmail
        };

        internal static readonly ResponseAcknowledge WebMeetingNoAccess = new()
        {
            Success = false,
            Message = "WebMeeting is disabled for this extension: access denied",
            ErrorType = ErrorCodes.WebMeetingNoAccess
        };

        internal static readonly ResponseAcknowledge WebMeetingInvalidOrganizer = new()
        {
            Success = false,
            Message = "WebMeeting is disabled for this user",
            ErrorType = ErrorCodes.WebMeetingInvalidOrganizer
        };

        internal static readonly ResponseAcknowledge WebMeetingInvalidParameters = new()
        {
            Success = false,
            Message = "WEBMEETING_PARAMETERS is empty",
            ErrorType = ErrorCodes.WebMeetingInvalidParameters
        };

        internal static readonly ResponseAcknowledge WebMeetingInvalidPin = new()
        {
            Success = false,
            Message = "Cannot create meeting. Pin is not unique",
            ErrorType = ErrorCodes.WebMeetingInvalidPin
        };

        internal static readonly ResponseAcknowledge WebMeetingAccessDenied = new()
        {
            Success = false,
            Message = "You are not organizer of the meeting. Access denied.",
            ErrorType = ErrorCodes.WebMeetingAccessDenied
        };

        internal static readonly ResponseAcknowledge WebMeetingCannotDeleteQM = new()
        {
            Success = false,
            Message = "QM cannot be deleted",
            ErrorType = ErrorCodes.WebMeetingCannotDeleteQM
        };

        internal static readonly ResponseAcknowledge WebMeetingPinIsReadonly = new()
        {
            Success = false,
            Message = "Pin number cannot be changed",
            ErrorType = ErrorCodes.WebMeetingPinIsReadonly
        };

        internal static readonly ResponseAcknowledge WebMeetingNumberToCallIsReadonly = new()
        {
            Success = false,
            Message = "NumberToCall cannot be changed",
            ErrorType = ErrorCodes.WebMeetingNumberToCallIsReadonly
        };

        internal static readonly ResponseAcknowledge WebMeetingInvalidWmUser = new()
        {
            Success = false,
            Message = "Access is denied",
            ErrorType = ErrorCodes.WebMeetingInvalidWmUser
        };

        internal static readonly ResponseAcknowledge ExtensionEmailRequired = new()
        {
            Success = false,
            Message = "There is no e-mail specified for the extension",
            ErrorType = ErrorCodes.ExtensionEmailRequired
        };

        /// <summary>
        /// The message is used as given and is always flagged custom, even when null, unlike the
        /// helpers where the message is optional.
        /// </summary>
        internal static ResponseAcknowledge RequiredFieldIsEmpty(string message, string parameters) => new()
        {
            Success = false,
            Message = message,
            ErrorType = ErrorCodes.RequiredFieldIsEmpty,
            IsCustomMessage = true,
            Parameters = { parameters ?? "???" }
        };

        /// <summary>
        /// Follows the optional-message pattern: default text and no custom flag when message is
        /// null, otherwise the caller's text with IsCustomMessage set.
        /// </summary>
        internal static ResponseAcknowledge ContactIsReadonly(string message = null)
        {
            var ack = new ResponseAcknowledge
            {
                Success = false,
                Message = message ?? "Contact is readonly",
                ErrorType = ErrorCodes.ContactIsReadonly
            };

            if (message != null)
                ack.IsCustomMessage = true;

            return ack;
        }

        /// <summary>
        /// A null action gives "ActionType '' is not allowed." with "???" in Parameters. A value
        /// gives its enum name in both places.
        /// </summary>
        internal static ResponseAcknowledge ActionIsNotAllowed(ActionType? action) => new()
        {
            Success = false,
            Message = $"ActionType '{action}' is not allowed.",
            ErrorType = ErrorCodes.ActionIsNotAllowed,
            Parameters = { action?.ToString() ?? "???" }
        };

        internal static readonly ResponseAcknowledge QueueNumberRequired = new()
        {
            Success = false,
            Message = "Queue number is not specified",
            ErrorType = ErrorCodes.QueueNumberRequired,
        };

        /// <summary>
        /// ErrorCode is always assigned, 0 when subCode is omitted. For example, ("Name", "too
        /// long") gives "Value provided for parameter 'Name' is invalid: too long" with Parameters
        /// ["Name", "too long"].
        /// </summary>
        internal static ResponseAcknowledge InvalidValue(string paramName, string message = "", int subCode = 0) => new ResponseAcknowledge
        {
            Success = false,
            Message = "Value provided for parameter '" + paramName + "' is invalid: " + message,
            ErrorType = ErrorCodes.InvalidValue,
            ErrorCode = subCode,
            Parameters = { paramName, message }
        };

        /// <summary>
        /// Same optional-message pattern as ContactIsReadonly, using the InvalidMedia code.
        /// </summary>
        internal static ResponseAcknowledge InvalidMedia(string message = null)
        {
            var ack = new ResponseAcknowledge
            {
                Success = false,
                Message = message ?? "Media format is not supported",
                ErrorType = ErrorCodes.InvalidMedia,
            };

            if (message != null)
                ack.IsCustomMessage = true;

            return ack;
        }

        /// <summary>
        /// Same optional-message pattern, using the InvalidOperation code.
        /// </summary>
        internal static ResponseAcknowledge InvalidOperation(string message = null)
        {
            var ack = new ResponseAcknowledge
            {
                Success = false,
                Message = message ?? "Operation is not supported",
                ErrorType = ErrorCodes.InvalidOperation,
            };

            if (message != null)
                ack.IsCustomMessage = true;

            return ack;
        }

        internal static readonly ResponseAcknowledge ChatIsDisabled = new()
        {
            Success = false,
            Message = "Chat is disabled for the PBX",
            ErrorType = ErrorCodes.ChatIsDisabled,
        };

        internal static readonly ResponseAcknowledge PersonalContactRequired = new()
        {
            Success = false,
            Message = "Operation is supported only for PersonalPhonebook ContactTypes",
            ErrorType = ErrorCodes.PersonalContactRequired,
        };

        internal static readonly ResponseAcknowledge ContactNotFound = new()
        {
            Success = false,
            Message = "Contact is not found",
            ErrorType = ErrorCodes.ContactNotFound,
        };

        internal static readonly ResponseAcknowledge FileNotFound = new()
        {
            Success = false,
            Message = "File not found",
            ErrorType = ErrorCodes.FileNotFound,
        };

        /// <summary>
        /// Same optional-message pattern, using the OperationFailed code.
        /// </summary>
        internal static ResponseAcknowledge OperationFailed(string message = null)
        {
            var ack = new ResponseAcknowledge
            {
                Success = false,
                Message = message ?? "Requested operation has failed",
                ErrorType = ErrorCodes.OperationFailed,
            };

            if (message != null)
                ack.IsCustomMessage = true;

            return ack;
        }

        internal static readonly ResponseAcknowledge OwnRecordingsDenied = new()
        {
            Success = false,
            Message = "Access denied (control of own recordings is disabled)",
            ErrorType = ErrorCodes.OwnRecordingsDenied
        };
        
        internal static readonly ResponseAcknowledge CannotCleanOwnExtension = new()
        {
            Success = false,
            Message = "You cannot clean own extension",
            ErrorType = ErrorCodes.CannotCleanOwnExtension,
        };

        /// <summary>
        /// Unlike InvalidValue, the message is sent without the parameter prefix, and only
        /// paramName goes into Parameters. A null message leaves Message null and the custom flag
        /// unset.
        /// </summary>
        internal static ResponseAcknowledge InvalidValueCustom(string paramName, string message, int subCode = 0)
        {
            var ack = new ResponseAcknowledge
            {
                Success = false,
                Message = message,
                ErrorType = ErrorCodes.InvalidValue,
                ErrorCode = subCode
            };
            ack.Parameters.Add(paramName);

            if (message != null)
                ack.IsCustomMessage = true;

            return ack;
        }

        /// <summary>
        /// Same optional-message pattern. The default text asks the client to wait for its earlier
        /// request.
        /// </summary>
        internal static ResponseAcknowledge StillProcessing(string message = null)
        {
            var ack = new ResponseAcknowledge
            {
                Success = false,
                ErrorType = ErrorCodes.StillProcessing,
                Message = message ?? "Your previous request is still processing, please wait"
            };

            if (message != null)
                ack.IsCustomMessage = true;

            return ack;
        }
            // Replies the handlers name and this file lacked, built like the ones above.
        internal static readonly ResponseAcknowledge Fail = new()
        {
            Success = false,
            Message = "Operation failed",
            ErrorType = ErrorCodes.OperationFailed,
        };

        internal static readonly ResponseAcknowledge InterruptedCall = new()
        {
            Success = false,
            Message = "The call was interrupted",
            ErrorType = ErrorCodes.OperationFailed,
        };

        internal static readonly ResponseAcknowledge ClientNotAdmin = NoPermission("Client is not an administrator of the group");

        internal static readonly ResponseAcknowledge ClientDoesNotBelongToThisGroup = NoPermission("Client does not belong to this group");

        internal static readonly ResponseAcknowledge ProvisioningServerFail = new()
        {
            Success = false,
            Message = "Provisioning server failed",
            ErrorType = ErrorCodes.OperationFailed,
        };

        internal static ResponseAcknowledge CannotSaveTransferIsSelfLoop(string message) => InvalidValue("Transfer", message);

        internal static ResponseAcknowledge NotAModerator() => NoPermission("Participant is not a moderator");

        internal static ResponseAcknowledge InvalidQueue() => InvalidValue("Queue", "Invalid queue");

        internal static ResponseAcknowledge InvalidChat() => InvalidValue("IdConversation", "Invalid conversation");
    }
}
