/*
 * Walks a built menu graph, asking each node's request and following the transition that matches
 * its result until the final node is answered. Each step runs the request's check first; any
 * result other than NotSkipRequest skips the prompt and serves as the answer. Back moves to the
 * nearest earlier editable node, quit cancels setup, and an error reply either re-asks
 * interactively or, in unattended runs, throws InvalidAnswerException. Protected virtual hooks let
 * a subclass observe checks, answers and failures and stop the walk.
 */
using Microsoft.Extensions.Logging;
using _BRIVOLIACloudDBManager;

namespace PostInstall;

public class MenuTree
{
    private readonly ILogger<MenuTree> _logger;
    private readonly IConsoleWrapper _console;
    private readonly IAllowedRepeatRequest _allowedRepeat;

    public MenuTree(ILogger<MenuTree> logger, IConsoleWrapper console, IAllowedRepeatRequest allowedRepeat)
    {
        _logger = logger;
        _console = console;
        _allowedRepeat = allowedRepeat;
    }

    public virtual void GetInstallationSettings(MenuNode rootMenuNode, SetupSettings setupSettings)
    {
        var currentNode = rootMenuNode;
        // True when the previous node was skipped by its check. It suppresses the blank lines and
        // makes the next node inherit the skipped node's ComeFrom, so going back never lands on a
        // node that asked nothing.
        bool skippedRequest = false;

        while (true)
        {
            if (skippedRequest == false)
            {
                _console.WriteLine();
                _console.WriteLine();
            }

            skippedRequest = false;

            var request = currentNode.Request;

            (var checkResult, var progressStatus) = Check(currentNode.Request, setupSettings);
            // A hook may end the walk after any check; the base hook always continues.
            if (progressStatus == SetupMenuTree.InstallationSettingsProgressStatus.Stop)
            {
                return;
            }

            Option? option = null;
            // The request is asked only here; for a skipped node, the check result itself becomes
            // the answer used to pick the next branch.
            if (checkResult == StdRequestResults.NotSkipRequest)
            {
                (option, checkResult) = RequestData(request, setupSettings);
            }
            else
            {
                skippedRequest = true;
                _logger.LogInformation("Current request is skipped");
            }

            if (checkResult == StdRequestResults.QuitSetup)
            {
                setupSettings.SetupCancelled = true;
                return;
            }

            // At the root, which has no ComeFrom, Back just asks the same request again.
            if (checkResult == StdRequestResults.Back)
            {
                if (currentNode.ComeFrom != null)
                {
                    currentNode = MoveToLastEditable(currentNode, setupSettings.SetupConfig);
                }
                continue;
            }

            if (checkResult is IErrorReply errorReply)
            {   
                // Interactive runs recover unless the request must quit on failure; unattended
                // runs fall through to the exception below.
                if (setupSettings.ManualInstallation && !currentNode.Request.QuitOnFailure)
                {
                    if (option != null)
                    {
                        // Blanking the config answer just used makes the retry prompt instead of
                        // reusing the rejected value.
                        option.Answer = null;
                    }

                    _console.WriteLine(Strings.Get(errorReply.TranslationKey, errorReply.Parameters));

                    if (currentNode.Request.IsManualInputAllowed)
                    {
                        if (OnRequestFailed(request) == SetupMenuTree.InstallationSettingsProgressStatus.Stop)
                        {
                            return;
                        }

                        continue;
                    }

                    // During a backup restore, a request that the repeat policy allows is made
                    // editable and asked again, so later Back moves may also stop on it.
                    if (setupSettings.InstallFromBackup && _allowedRepeat.IsSemiIntallationRepeatAllowed(currentNode.Request))
                    {
                        currentNode.Request.IsManualInputAllowed = true;
                        if (OnRequestFailed(request) == SetupMenuTree.InstallationSettingsProgressStatus.Stop)
                        {
                            return;
                        }

                        continue;
                    }

                    // Otherwise, automatic answers are abandoned for the rest of the run, and the
                    // walk returns to the nearest editable earlier node.
                    setupSettings.InstallFromBackup = false;
                    setupSettings.InstallFromConfig = false;

                    if (OnRequestFailed(request) == SetupMenuTree.InstallationSettingsProgressStatus.Stop)
                    {
                        return;
                    }

                    if (currentNode.ComeFrom != null)
                    {
                        currentNode = MoveToLastEditable(currentNode, setupSettings.SetupConfig);
                    }

                    continue;
                }

                if (OnRequestFailed(request) == SetupMenuTree.InstallationSettingsProgressStatus.Stop)
                {
                    return;
                }

                throw new InvalidAnswerException(currentNode.Request.RequestCode, errorReply.TranslationKey, errorReply.Parameters);
            }

            // The final node's answer ends the walk before OnRequestFinished or any transition.
            if (currentNode.IsFinal)
            {
                _logger.LogInformation("Final setup menu node reached");
                break;
            }

            OnRequestFinished(request);

            var nextNode = GetNextNode(currentNode, checkResult);
            _logger.LogInformation("Transition to a request: `{Name}`", nextNode.Request.GetType().Name);

            currentNode = MoveToNode(currentNode, nextNode, skippedRequest);
        }
    }

    private (object checkStatus, SetupMenuTree.InstallationSettingsProgressStatus progressStatus) Check(RequestBase request, SetupSettings setupSettings)
    {
        OnRequestCheckStarting(request);
        object checkStatus = request.CheckBeforeRequest(_console, setupSettings);
        _logger.Debug("Check result: `{0}`", checkStatus);
        var progressStatus = OnRequestCheckFinished(request, checkStatus);
        return (checkStatus, progressStatus);
    }

    protected virtual void OnRequestCheckStarting(RequestBase request)
    {
        _logger.LogInformation("Check a request: `{Name}`", request.GetType().Name);
    }

    protected virtual SetupMenuTree.InstallationSettingsProgressStatus OnRequestCheckFinished(RequestBase request, object checkStatus)
    {
        return SetupMenuTree.InstallationSettingsProgressStatus.Continue;
    }

    /// <summary>
    /// Passes the first config option whose code equals the request code under ordinal comparison,
    /// or null when there is no config, no options or no match.
    /// </summary>
    private (Option? option, object requestDataResult) RequestData(RequestBase request, SetupSettings setupSettings)
    {
        var option = setupSettings.SetupConfig?.Options?.FirstOrDefault(q => string.Equals(q.Code, request.RequestCode, StringComparison.Ordinal));

        object requestDataResult = request.RequestData(_console, setupSettings, option?.Answer);
        _logger.Debug("User has selected: `{0}`", requestDataResult);

        OnDataRequested(request, requestDataResult);

        return (option, requestDataResult);
    }

    protected virtual void OnDataRequested(RequestBase request, object requestDataResult)
    {
    }

    protected virtual void OnRequestFinished(RequestBase request)
    {
    }

    protected virtual SetupMenuTree.InstallationSettingsProgressStatus OnRequestFailed(RequestBase request)
    {
        return SetupMenuTree.InstallationSettingsProgressStatus.Continue;
    }

    /// <summary>
    /// A single transition is taken whatever its condition; otherwise exactly one condition must
    /// equal the answer by Equals, with null matching null, or Single throws. Example: the
    /// LocalIpRequest node has the conditions null and Manually, so a null answer reaches the Nop
    /// node.
    /// </summary>
    private static MenuNode GetNextNode(MenuNode currentNode, object stepAnswer)
    {
        var nextNode = currentNode.Transitions.Count == 1
            ? currentNode.Transitions[0].To
            : currentNode.Transitions.Single(t => (stepAnswer == null && t.Condition == null) || (stepAnswer != null && stepAnswer.Equals(t.Condition))).To;

        return nextNode;
    }

    private static MenuNode MoveToNode(MenuNode currentNode, MenuNode nextNode, bool skippedRequest)
    {
        nextNode.ComeFrom = skippedRequest ? currentNode.ComeFrom : currentNode;
        return nextNode;
    }

    /// <summary>
    /// Steps to ComeFrom, then climbs past nodes that don't allow manual input, and stops at the
    /// root regardless. Example: from C, whose ComeFrom is B (not editable), whose ComeFrom is A
    /// (editable), A is returned. That node's config answer is then replaced by null so that it
    /// prompts.
    /// </summary>
    private static MenuNode MoveToLastEditable(MenuNode currentNode, SetupConfig? setupConfig)
    {
        var nextNode = currentNode.ComeFrom!;

        while (nextNode.ComeFrom != null)
        {
            if (nextNode.Request.IsManualInputAllowed)
            {
                break;
            }

            nextNode = nextNode.ComeFrom!;
        }

        setupConfig?.ReplaceOrAddOption(new Option()
        {
            Code = nextNode!.Request.RequestCode,
            Answer = null,
        });

        return nextNode;
    }
}
