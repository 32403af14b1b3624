/*
 * Reads each group of backed-up phone system objects from XML and writes them into the live
 * system. Every object passes through the clean manager on the way. Each instance builds one
 * serialization context with FilterAndAdjustMethod as its adjust handler, so every object created
 * from XML goes through that filter. Property assignments the context cannot finish are held in
 * its repeat list. Callers pass groups to ReadPhoneSystemObjects one at a time, then call
 * ProcessRepeatList once to retry the deferred assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Logging;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.BackupRestore.RestoreTasks;

internal class RestoreOMImpl
{
    private readonly ILogger logger;
    private readonly IRestoreOMContext             _context;
    private readonly SerializationExtension.Context _OMcontext;
    private readonly Dictionary<string, string>    _generatedNumbers = new();

    public RestoreOMImpl(
        ILogger logger,
        IRestoreOMContext context)
    {
        this.logger = logger;
        _context   = context;
        _OMcontext = new SerializationExtension.Context { AdjustHandler = FilterAndAdjustMethod };
    }

    private IPhoneSystem PhoneSystemRoot => _context.PhoneSystemRoot;
    private IPhoneSystemCleanManager PhoneSystemCleanManager => _context.PhoneSystemCleanManager;

    private void FireError(Exception e) => _context.FireError(e);

    private void BuildVariables()
    {
        // Does nothing outside provisioning, and RestoreOMTask reports IsProvisioning as false.
        if (!_context.IsProvisioning) return;

        var operatorDn = PhoneSystemRoot.GetParameterValue(ParameterDefinitions.OperatorExt.Name);

        if (!string.IsNullOrWhiteSpace(operatorDn))
            _generatedNumbers["$OPERATOR"] = operatorDn;

        var faxDn = PhoneSystemRoot.GetParameterValue("FAXOVEREMAILGATEWAY");

        if (!string.IsNullOrWhiteSpace(faxDn))
            _generatedNumbers["$DEFAULT_FAX"] = faxDn;

        using var conf = PhoneSystemRoot.GetConferencePlaceExtensions().ExtractFirstOrDefault(x => x.IsGateway);

        if (conf != null)
            _generatedNumbers["$CONFERENCE"] = conf.Number;
    }

    private void ReadGlobalParameters(XElement parentNode)
    {
        try
        {
            logger.LogInformation("Restoring global parameters");
            foreach (XElement parameterNode in parentNode.Elements())
            {
                var parameterName = parameterNode.Attribute("name")?.Value;

                // Only names in the clean manager's GlobalParameters set are restored; nodes
                // without a name or with an unlisted name are skipped.
                if (parameterName == null || !DefaultCleanManager.GlobalParameters.Contains(parameterName)) continue;

                var parameterValue = parameterNode.Attribute("value")?.Value;

                // Missing values, and values equal to the current one, are skipped, so only real
                // changes are written.
                if (parameterValue == null || PhoneSystemRoot.GetParameterValue(parameterName) == parameterValue)
                    continue;

                PhoneSystemRoot.SetParameter(parameterName, parameterValue);
            }
        }
        catch (Exception e)
        {
            // One failing parameter stops the rest of the group. The error is both reported to the
            // task and logged.
            FireError(e);
            logger.LogException(e);
        }
    }

    private bool FilterAndAdjustMethod(
        XElement        objectNode,
        IOMSnapshot     theObject,
        IOMSnapshot     theOwner,
        PropertyInfo ownerProperty)
    {
        // Returning false makes the serializer drop the object. An accepted object is adjusted to
        // its main interface first; an object with no serialization data is kept without
        // adjustment.
        if (NeedToRestore(objectNode, theObject, theOwner))
        {
            var interfaceType = OMClassSerializationData.Create(theObject)?.MainInterface;

            if (interfaceType != null)
                PhoneSystemCleanManager.AdjustObject(theObject, interfaceType);

            return true;
        }

        return false;
    }

    private bool NeedToRestore(XElement objectNode, IOMSnapshot theObject, IOMSnapshot theOwner) =>
        _context.PhoneSystemCleanManager.RestoreFromBackup(theObject, theOwner, objectNode.Name.LocalName);

    internal void ReadPhoneSystemObjects(XElement parentNode)
    {
        var phoneSystem = PhoneSystemRoot;

        BuildVariables();

        if (parentNode.Name.LocalName == "GlobalParameters")
        {
            ReadGlobalParameters(parentNode);
            return;
        }

        try
        {
            // Each child element becomes one object, which is saved only if it is storable. An
            // exception stops the remaining elements of this group.
            foreach (XElement objectNode in parentNode.Elements())
                (phoneSystem.CreateFromXML(objectNode, null, _OMcontext) as IOMStorable)?.Save();
        }
        catch (Exception e)
        {
            FireError(e);
            logger.LogException(e);
        }
    }

    internal SerializationExtension.Context ProcessRepeatList()
    {
        SerializationExtension.Context result = _OMcontext;

        OMSerializerAttribute.OMPropertyDeserializer repeater = default;

        var revisedRepeatList = new List<OMSerializerAttribute.OMPropertyDeserializer>();
        var listOfFails = new List<OMSerializerAttribute.OMPropertyDeserializer>();

        try
        {
            // Iterates over a copy because the list is edited in the finally block. A retry that
            // returns false hands back a replacement deserializer through the ref argument, and
            // that replacement stays pending.
            foreach (OMSerializerAttribute.OMPropertyDeserializer repeat in result.repeatList.ToArray())
            {
                if (!repeat.Repeat(ref repeater)) listOfFails.Add(repeater);

                revisedRepeatList.Add(repeat);
            }
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Failed to restore all settings");
        }
        finally
        {
            // Every attempted entry is removed and the failures are added back, so the list ends
            // up holding only what is still pending. If a retry throws, that entry and every entry
            // after it were never recorded, so they stay in place.
            foreach (OMSerializerAttribute.OMPropertyDeserializer r in revisedRepeatList)
            {
                result.repeatList.Remove(r);
            }

            result.repeatList.AddRange(listOfFails);
        }


        return result;
    }

}
