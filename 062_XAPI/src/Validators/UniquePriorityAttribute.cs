/*
 * Rejects an outbound rule priority already held by another rule. It only fails when the object is
 * an XOutboundRule, both services resolve and the context bucket's model is an OutboundRule; the
 * rule's own ID is excluded, so saving it with its current priority passes.
 */
using System.ComponentModel.DataAnnotations;
using XAPI.Models;
using XAPI.Services;
using SOLLAVEX.Configuration;

namespace XAPI.Validators;

internal sealed class UniquePriorityAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object value, ValidationContext validationContext)
    {
        if (value is int priority && validationContext.ObjectInstance is XOutboundRule && validationContext.GetService(typeof(IPhoneSystem)) is IPhoneSystem phoneSystem && validationContext.GetService(typeof(IContextBucketService)) is IContextBucketService contextBucketService && contextBucketService.Model is OutboundRule outboundRule && phoneSystem.GetOutboundRules().Any((OutboundRule rule) => rule.ID != outboundRule.ID && rule.Priority == priority))
        {
            return new ValidationResult("WARNINGS.XAPI.ALREADY_IN_USE");
        }

        return ValidationResult.Success!;
    }
}
