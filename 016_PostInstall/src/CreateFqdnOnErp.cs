/*
 * Runs one setup step that asks the registration service to create a host name and certificate,
 * and waits for the result while printing localized progress. CheckBeforeRequest makes the attempt
 * through CreateCertificates, which sends the request and then waits on a background task, and it
 * retries attempts that end in ErpTimedOut. A failure is saved in instance fields, and RequestData
 * later turns it into a Repeat transition that carries a translation key and parameters.
 * RequestData therefore relies on CheckBeforeRequest having run first and having failed.
 */
using IpUpdater;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace PostInstall;

internal class ErrorData
{
	public string ErrorCode { get; set; } = null!;
	public object? Parameters { get; set; }
	public string? HelpLink { get; set; }
}

internal struct CreateCertificatesResult(FqdnCreationResultType resultType, string? errorCode, object? parameters = null)
{
	public FqdnCreationResultType ResultType { get; } = resultType;
	public string? TranslationCode { get; } = errorCode;
	public object? Parameters { get; } = parameters;
}

/// <summary>
/// A Success result from CheckBeforeRequest returns null, while any failure returns NotSkipRequest
/// after the translation data has been stored for RequestData.
/// </summary>
public class CreateFqdnOnErp : RequestBase
{
	private readonly CreateFqdnOnErpConfig param;
	private readonly ICertificateGenerator certificateHelper;
	private readonly ILogger<CreateFqdnOnErp> logger;

	/// <summary>Current state of ERP when waiting for request be processed</summary>
	private FqdnCreationResultType _currentRequestState = FqdnCreationResultType.Success ;

	/// <summary>
	/// The translation key and its format parameters from the last failed attempt, as set together
	/// with _currentRequestState in CheckBeforeRequest.
	/// </summary>
	private string? _currentErrorCode;
	private object? _currentErrorParams;

	public CreateFqdnOnErp(
		CreateFqdnOnErpConfig param,
		ICertificateGenerator certificateHelper,
		ILogger<CreateFqdnOnErp> logger)
		: base("CreateFqdn")
	{
		QuitOnFailure = true;
		this.param = param;
		this.certificateHelper = certificateHelper;
		this.logger = logger;
	}

	/// <summary>
	/// Maps a non-success result to a translation key and its parameters. OtherError and
	/// ErpTimedOut share one key and pass the service's message as FieldName. An unlisted type uses
	/// the raw service message itself as the key.
	/// </summary>
	private ErrorData GetErrorMessage(FqdnCreationResult fqdnCreationResult, FqdnDomain? domain)
	{
		logger.LogInformation("GetErrorMessage, FqdnCreationResultType = `{Value}` , ERP message = `{Message}`, ERP Message code = `{Code}`",
			fqdnCreationResult.FqdnCreationResultType, fqdnCreationResult.ErrorMessage, fqdnCreationResult.ErrorMessageCode);

		switch (fqdnCreationResult.FqdnCreationResultType)
		{
			case FqdnCreationResultType.AlreadyInUse:
				return new ErrorData()
				{
					ErrorCode = "FQDN_ALREADY_IN_USE",
					HelpLink = null,
				};
			case FqdnCreationResultType.KeyAlreadyBoundToAnotherFqdn:
				return new ErrorData()
				{
					ErrorCode = "LICENSE_KEY_ALREADY_BOUND_TO_ANOTHER_FQDN",
					HelpLink = null,
				};
			case FqdnCreationResultType.UnknownKey:
				return new ErrorData()
				{
					ErrorCode = "UNKNOWN_LICENSE_KEY",
					HelpLink = null,
				};
			case FqdnCreationResultType.TooManyRequest:
				return new ErrorData()
				{
					ErrorCode = "TOO_MANY_REQUESTS_CERTIFICATE_ERROR",
					HelpLink = null,
				};

			case FqdnCreationResultType.LetsEncryptError:
				return new ErrorData()
				{
					Parameters = new { error = fqdnCreationResult.ErrorMessage },
					ErrorCode = "INTERNAL_LETS_ENCRYPT_ERROR",
					HelpLink = null,
				};
			// Unlike the other cases, the parameters here come from the configured domain and not
			// from the response, and they fall back to empty strings when no domain is set.
			case FqdnCreationResultType.DomainZoneExhausted:
				return new ErrorData()
				{
					Parameters = new { name = domain?.Name ?? string.Empty, domain = domain?.Domain ?? string.Empty },
					ErrorCode = "DOMAIN_ZONE_EXHAUSTED_ERROR_MESSAGE",
					HelpLink = null,
				};
			case FqdnCreationResultType.OtherError:
				return new ErrorData()
				{
					Parameters = new { FieldName = fqdnCreationResult.ErrorMessage },
					ErrorCode = "UNDEFINED_ANSWER_TO_REQUEST",
					HelpLink = null,
				};
			case FqdnCreationResultType.ErpTimedOut:
				return new ErrorData()
				{
					Parameters = new { FieldName = fqdnCreationResult.ErrorMessage },
					ErrorCode = "UNDEFINED_ANSWER_TO_REQUEST",
					HelpLink = null,
				};

			default:
				logger.LogInformation("Unknow ERP error type = `{Value}`",fqdnCreationResult.FqdnCreationResultType);

				return new ErrorData()
				{
					ErrorCode = fqdnCreationResult.ErrorMessage!,
					HelpLink = null,
				};
		}
	}

	/// <summary>
	/// Steps that have no case here return null, and the caller then prints nothing for them.
	/// </summary>
	private static string? GetFqdnCreationStatusMessage(CreateFqdnStep step)
	{
		switch (step)
		{
			case CreateFqdnStep.Initial: return Strings.Get("STARTING_CERTIFICATE_GENERATION");
			case CreateFqdnStep.GeneratingCsr: return Strings.Get("GENERATING_C_S_R");
			case CreateFqdnStep.CallingErpToCreateFqdn: return Strings.Get("SENDING_REQUEST_TO_ERP_TO_CREATE_FQDN");
			case CreateFqdnStep.WaitingForMessageToBeProcessed: return Strings.Get("WAITING_FOR_MESSAGE_TO_BE_PROCESSED");
			case CreateFqdnStep.StartProcessingErpCreationMessage: return Strings.Get("INITIALIZING_FQDN_CREATION_PROCESS");
			case CreateFqdnStep.ReceivingCertificateChallenge: return Strings.Get("RECEIVING_CERTIFICATE_CHALLENGE");
			case CreateFqdnStep.CreatingDomainNames: return Strings.Get("CREATING_DOMAIN_NAMES");
			case CreateFqdnStep.CheckingDns: return Strings.Get("WAITING_DNS_TO_UPDATE");
			case CreateFqdnStep.WaitingForDns: return Strings.Get("WAIT_D_N_S_UPDATE");
			case CreateFqdnStep.RequestingCertificate: return Strings.Get("WAITING_CERTIFICATE_VALID_STATUS");
			case CreateFqdnStep.GeneratingDHParam: return Strings.Get("GENERATING_D_H_PARAM");
			default: return null;
		}
	}

	/// <summary>
	/// Null states are dropped before they reach the console or the stateChanged callback, so the
	/// callback only ever receives non-null states.
	/// </summary>
	private void FqdnCreationStatusChanged(CreateFqdnState? status, IConsoleWrapper console)
	{
		if (status == null) return;

		var message = GetFqdnCreationStatusMessage(status.Step);
		if (!string.IsNullOrEmpty(message))
		{
			console.WriteLine(message);
		}

		param.stateChanged?.Invoke(status);
	}

	/// <summary>
	/// Makes a single attempt. When notifyErpAboutErrors is false, the errorNotifier is withheld
	/// from both the send call and the wait call.
	/// </summary>
	private CreateCertificatesResult CreateCertificates(IConsoleWrapper console, SetupSettings settings, bool notifyErpAboutErrors)
	{
		var fqdnStatusChanged = new Action<CreateFqdnState?>(state =>
			FqdnCreationStatusChanged(state, console));

		void ErpRetryCallback(string errorMessage, TimeSpan timeBeforeRetry)
		{
			console.WriteLine(string.Format(Strings.Get("ERROR_SENDING_REQUEST_TO_ERP_WITH_RETRY"),
				errorMessage, timeBeforeRetry.TotalSeconds));
		}

		void CallingErpNotification()
		{
			console.WriteLine(Strings.Get("SENDING_REQUEST_TO_ERP_TO_CREATE_FQDN"));
		}

		SendCreateFqdnResult sendCreateFqdnResult = certificateHelper.SendCreateFqdnReqeust(
			settings, ErpRetryCallback, CallingErpNotification, fqdnStatusChanged,
			notifyErpAboutErrors ? param.errorNotifier : null);

		// A send failure is reported as ErpTimedOut, so the retry loop in CheckBeforeRequest also
		// repeats failed sends and not only service timeouts.
		if (sendCreateFqdnResult is SendCreateFqdnResult.Failed failed)
		{
			var translation = new { Key = "ERROR_CREATING_FQDN", p = new { error = failed.ErrorMessage } };

			return new CreateCertificatesResult(
				FqdnCreationResultType.ErpTimedOut,
				translation.Key,
				translation.p
			);
		}

		// Every result that is not Failed is cast to Success, and a result of any other type would
		// make this cast throw.
		var postCreateFqdnResponse = ((SendCreateFqdnResult.Success)sendCreateFqdnResult).PostCreateFqdnResponse;

		// round up to minutes to avoid shows seconds to the users
		int timeoutInMinutes = postCreateFqdnResponse.ExpectingTimeFQDN / 60;
		// Integer division truncates the value, so 150 seconds gives 2 minutes and 45 seconds
		// gives 0, which is then raised to 1.
		timeoutInMinutes = timeoutInMinutes <= 0 ? 1 : timeoutInMinutes;

		console.WriteLine(string.Format(Strings.Get("CREATING_FQDN_TIMEOUT_MESSAGE"),
			timeoutInMinutes));

		Task<FqdnCreationResult> task = Task.Run(() =>
			certificateHelper.WaitCertificates(settings, postCreateFqdnResponse, fqdnStatusChanged, notifyErpAboutErrors ? param.errorNotifier : null));
		// The timeout only adds a console message, because task.Result below still blocks until
		// WaitCertificates finishes.
		if (!task.Wait(TimeSpan.FromSeconds(postCreateFqdnResponse.ExpectingTimeFQDN)))
		{
			// This is the time left beyond the expected time. For example, TotalTimeFQDN 600 and
			// ExpectingTimeFQDN 180 give 420 seconds, which is 7 minutes.
			int minutes = (postCreateFqdnResponse.TotalTimeFQDN - postCreateFqdnResponse.ExpectingTimeFQDN) / 60;
			// round up to minutes to avoid shows seconds to the users
			minutes = minutes <= 0 ? 1 : minutes;

			console.WriteLine(string.Format(Strings.Get("CERTIFICATE_GENERATION_IS_TAKING_MORE_TIME_THAN_EXPECTED"), minutes));
		}

		FqdnCreationResult result = task.Result;

		if (result.FqdnCreationResultType != FqdnCreationResultType.Success)
		{
			// The configured domain is passed so that a DomainZoneExhausted error can name the
			// zone.
			var errorData = GetErrorMessage(result, settings.NetworkSettings.FqdnDomain);
			var json = JsonConvert.SerializeObject(errorData);
			logger.LogWarning("Localized ERP error message = `{Data}`",json);

			if(!string.IsNullOrEmpty(errorData.HelpLink))
			{
				console.WriteLine(Strings.Get("HOW_TO_SOLVE"));
				console.WriteHighlight(errorData.HelpLink);
				console.WriteLine();
			}

			// The key and parameters from GetErrorMessage become the TranslationCode and
			// Parameters of the result, which CheckBeforeRequest stores for RequestData.
			return new CreateCertificatesResult(result.FqdnCreationResultType, errorData.ErrorCode, errorData.Parameters);
		}

		return new CreateCertificatesResult(FqdnCreationResultType.Success, null, null);
	}

	public override object? CheckBeforeRequest(IConsoleWrapper console, SetupSettings settings)
	{
		var result = CreateCertificates(console, settings, false);
		if (result.ResultType == FqdnCreationResultType.Success)
		{
			console.WriteLine(Strings.Get("FQDN_CREATED_SUCCESSEFULY"));
			return null;
		}

		// try again if ERP timed out
		if (settings.ShouldRetryCallsToErp)
		{
			int i;
			// The loop makes up to five more attempts, 30 seconds apart, and stops as soon as the
			// result is something other than ErpTimedOut. Only the last attempt (i == 4) passes
			// the errorNotifier on. If the second retry succeeds, i is 2 when the loop exits, and
			// that is the number logged.
			for (i = 0; i < 5 && result.ResultType == FqdnCreationResultType.ErpTimedOut; i++)
			{
				Thread.Sleep(30000);
				logger.LogInformation("Retry ({Count}) certificate generation...",i + 1);
				result = CreateCertificates(console, settings, (i == 4));
			}

			if (result.ResultType == FqdnCreationResultType.Success)
			{
				logger.LogInformation("Successefully generated certificates from try `{Value}`",i);
				return null;
			}
		}

		// The last result is stored even when it is not a timeout, because RequestData builds its
		// Repeat transition from these three fields.
		_currentRequestState = result.ResultType;
		_currentErrorCode = result.TranslationCode;
		_currentErrorParams = result.Parameters;

		return StdRequestResults.NotSkipRequest;
	}

	/// <summary>
	/// Every failure type maps to the same Repeat with the stored key. The initial Success value,
	/// or any unlisted type, throws, so this must follow a failed CheckBeforeRequest.
	/// </summary>
	public override object RequestData(IConsoleWrapper console, SetupSettings settings, string? defaultValue)
	{
		switch (_currentRequestState)
		{
		case FqdnCreationResultType.AlreadyInUse:
		case FqdnCreationResultType.KeyAlreadyBoundToAnotherFqdn:
		case FqdnCreationResultType.UnknownKey:
		case FqdnCreationResultType.TooManyRequest:
		case FqdnCreationResultType.LetsEncryptError:
		case FqdnCreationResultType.DomainZoneExhausted:
		case FqdnCreationResultType.OtherError:
		case FqdnCreationResultType.ErpTimedOut:
			return new Repeat(_currentErrorCode!, _currentErrorParams);

		default:
			throw new Exception("Unexpected FqdnCreationResultType: " + _currentRequestState);
		}
	}
}
