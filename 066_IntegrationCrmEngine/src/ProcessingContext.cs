/*
 * Builds the shared state for one template run: a value manager fed, in order, by an empty-default
 * provider, the template's parameter defaults, stored options and a login-variables provider, plus
 * an expression evaluator bound to that manager and a fresh script. CreateKeepingAuth makes a
 * context for another template that reuses the same login-variables provider instance, so login
 * values carry across contexts.
 */
using System.Collections.Immutable;
using SolbeTor;

namespace Integration.Crm.Engine;

internal class ProcessingContext
{
    private readonly IntegrationScript _integrationScript;

    public ProcessingContext(CrmIntegrationTemplate template, IOptionsStorage optionsStorage)
        : this(template, optionsStorage, new VariablesProvider())
    {
    }

    private ProcessingContext(CrmIntegrationTemplate template, IOptionsStorage optionsStorage, VariablesProvider authVariablesProvider)
    {
        Template = template;
        OptionsStorage = optionsStorage;
        ValueManager = new ValueManager();
        ValueManager.AddProvider(new DefaultEmptyValueProvider());
        ValueManager.AddProvider(new TemplateDefaultsValueProvider(template.Parameters));
        // Only parameters edited with the Sql editor are handed to the options provider, as a name
        // set matched ignoring case.
        ValueManager.AddProvider(new OptionsValueProvider(OptionsStorage,
            template.Parameters.Where(p => p.Editor == EditorType.Sql).Select(p => p.Name).ToImmutableHashSet(
                StringComparer.OrdinalIgnoreCase)));
        AuthVariablesProvider = authVariablesProvider;
        
        ValueManager.AddProvider(AuthVariablesProvider);
        _integrationScript = new IntegrationScript();
        ExpressionEvaluator = new EscapedExpressionEvaluator(ValueManager, _integrationScript);
    }

    public void AttachDebugger(ICrmProcessorDebugger debugger) => Debugger = debugger;

    /// <summary>
    /// Everything except the login-variables provider is rebuilt for the new template and options
    /// storage.
    /// </summary>
    public ProcessingContext CreateKeepingAuth(CrmIntegrationTemplate template, IOptionsStorage optionsStorage) =>
        new(template, optionsStorage, AuthVariablesProvider);

    public CrmIntegrationTemplate Template { get; }
    public EscapedExpressionEvaluator ExpressionEvaluator { get; }
    public ValueManager ValueManager { get; }
    public VariablesProvider AuthVariablesProvider { get; }
    public IOptionsStorage OptionsStorage { get; }
    /// <summary>
    /// Stays null until AttachDebugger is called, so that call must come before any use.
    /// </summary>
    public ICrmProcessorDebugger Debugger { get; private set; } = null!;
}
