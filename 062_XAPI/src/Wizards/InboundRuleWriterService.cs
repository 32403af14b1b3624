/*
 * Copies an inbound-rule API model onto a phone-system external line rule. The converter runs
 * first, then each field the model sets is written onto the rule, so fields left null keep the
 * rule's current values. Call type and condition are mapped to phone-system objects through
 * IPhoneSystem. The three forwarding destinations go through the destination writer, each with a
 * nested ModelStack named after its model property, so their errors are reported under that path.
 */
using XAPI.Models;
using XAPI.Serialization;
using XAPI.Validators;
using SOLLAVEX.Configuration;

namespace XAPI.Wizards;

internal class InboundRuleWriterService : IWriterService<ExternalLineRule, XInboundRule>
{
    private IPhoneSystem _ps;
    private IDestinationWriter _destWriter;
    private IModelConverter<ExternalLineRule, XInboundRule> _conv;

    public InboundRuleWriterService(IPhoneSystem _ps, IDestinationWriter _destWriter,
        IModelConverter<ExternalLineRule, XInboundRule> conv)
    {
        this._ps = _ps;
        this._destWriter = _destWriter;
        _conv = conv;
    }

    public Action? ToPhoneSystem(ModelStack modelStack, ExternalLineRule externalLineRule, XInboundRule model)
    {
        _conv.ToPhoneSystem(externalLineRule, model);

        // ID 0 marks a rule not yet saved; only then are call type, condition and office-hours
        // destination required, so updates to an existing rule may change single fields.
        if (externalLineRule.ID == 0)
        {
            // A missing field only records a model error; writing still continues for the fields
            // that are present.
            if (!model.CallType.HasValue)
                modelStack.AddModelError(nameof(XInboundRule.CallType), "WARNINGS.XAPI.REQUIRED");

            if (model.OfficeHoursDestination == null)
                modelStack.AddModelError(nameof(XInboundRule.OfficeHoursDestination), "WARNINGS.XAPI.REQUIRED");

            if (!model.Condition.HasValue)
                modelStack.AddModelError(nameof(XInboundRule.Condition), "WARNINGS.XAPI.REQUIRED");
        }

        var name = model.RuleName;
        if (name != null)
            externalLineRule.RuleName = name;

        var callType = model.CallType;
        if (callType.HasValue)
        {
            var ct = callType.GetValueOrDefault();
            // The model's enum value is turned into the phone system's own call-type object; a
            // null value leaves the rule's current call type untouched.
            externalLineRule.Conditions.CallType = _ps.GetRuleCallTypeByType(ct);
        }

        var condition = model.Condition;
        if (condition.HasValue)
        {
            var cd = condition.GetValueOrDefault();
            externalLineRule.Conditions.Condition = _ps.GetRuleConditionByType(cd);
        }

        var hours = model.Hours;
        if (hours != null)
            externalLineRule.Hours = hours.ToPhoneSystem();

        var alterHoliday = model.AlterDestinationDuringHolidays;
        if (alterHoliday.HasValue)
        {
            var ad = alterHoliday.GetValueOrDefault();
            externalLineRule.ForwardDestinations.AlterDestinationDuringHolidays = ad;
        }

        var alterOO = model.AlterDestinationDuringOutOfOfficeHours;
        if (alterOO.HasValue)
        {
            var aOO = alterOO.GetValueOrDefault();
            externalLineRule.ForwardDestinations.AlterDestinationDuringOutOfOfficeHours = aOO;
        }

        var holiday = model.HolidaysDestination;
        if (holiday != null)
        {
            // The rule's Line is passed along with the destination model, and the result replaces
            // the current holidays destination.
            externalLineRule.ForwardDestinations.HolidaysDestination =
                _destWriter.ToPhoneSystem(modelStack.Next(nameof(XInboundRule.HolidaysDestination)), externalLineRule.Line, holiday);
        }

        var outOfOD = model.OutOfOfficeHoursDestination;
        if (outOfOD != null)
        {
            externalLineRule.ForwardDestinations.OutOfOfficeHoursDestination = _destWriter.ToPhoneSystem(
                modelStack.Next(nameof(XInboundRule.OutOfOfficeHoursDestination)), externalLineRule.Line, outOfOD);
        }

        var office = model.OfficeHoursDestination;
        if (office != null)
        {
            externalLineRule.ForwardDestinations.OfficeHoursDestination =
                _destWriter.ToPhoneSystem(modelStack.Next(nameof(XInboundRule.OfficeHoursDestination)), externalLineRule.Line,
                    office);
        }

        // Always returns null, so no deferred action goes back to the caller; any problems are
        // left in modelStack as model errors.
        return null;
    }
}
