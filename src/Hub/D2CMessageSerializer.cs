/*
 * Converts device-to-cloud command payloads between JSON text and typed report models, picking the
 * model by IotCommandType. SerializeD2CMessage finds the reported-properties section named after
 * the command type and passes its text to SerializeBasedonCommandType. That method parses the text
 * into the matching model and writes it back out without null-valued properties.
 * DeSerializeD2CMessage goes the other way, from a raw string to the typed object returned as
 * dynamic. Both public methods log any exception and return a fallback value (empty string or
 * null) instead of throwing.
 */
using Torritix.DordeTor.Client.DomainModel.Iot;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.Iot.DomainModel;
using Microsoft.Azure.Devices.Shared;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torritix.DordeTor.Client.Plugin.Iot.Hub
{
    /// <summary>
    /// Serializer responsible to serialize and deserialize D2C messages of Assisted phone home Plugin. 
    /// </summary>
    public static class D2CMessageSerializer
    {
        /// <summary>
        /// Shared by the catch blocks of both public methods, which log only the exception message.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(D2CMessageSerializer));

        /// <summary>
        /// JSON serialization options to avoid serialize null attributes
        /// </summary>
        public static JsonSerializerOptions NullValueTrimmingSerializer => new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Serialize D2C message from twin collection section
        /// </summary>
        public static string SerializeD2CMessage(TwinCollection reportedProperties, IotCommandType commandType)
        {
            // Stays empty when the section is missing or empty, when parsing yields null, or when
            // any step throws.
            string serilizedMessage = string.Empty;

            try
            {
                // The lookup key is the enum member's name as text, so IotCommandType.dataErase
                // looks for a section named "dataErase".
                if (!reportedProperties.Contains(commandType.ToString()))
                {
                    // This is thrown inside the try, so the caller never sees it: the catch below
                    // logs it and the method returns the empty string.
                    throw new ArgumentNullException($"Twin collection does not contains section: {commandType.ToString()}");
                }

                // The section's ToString gives its JSON text. Holding it as dynamic makes the
                // later Deserialize<T> calls bind at runtime to the string overload.
                dynamic lookUpCommandNodeInCollection = reportedProperties[commandType.ToString()].ToString();

                if (string.IsNullOrEmpty(lookUpCommandNodeInCollection))
                {
                    return serilizedMessage;
                }

                // The current empty string is passed in as the default, so if a model parses to
                // null the result stays empty.
                serilizedMessage = SerializeBasedonCommandType(commandType, lookUpCommandNodeInCollection, serilizedMessage);
            }
            catch (Exception exp)
            {
                Logger.Error($"Error occurred while serializing D2C message: {exp.Message}");
            }

            return serilizedMessage;
        }

        /// <summary>
        /// Deserilaize D2C messages from string
        /// </summary>
        public static dynamic DeSerializeD2CMessage(string commandString, IotCommandType commandType)
        {
            // IotCommandType.None and empty input return null before any parsing happens.
            if (string.IsNullOrEmpty(commandString) || commandType == IotCommandType.None)
            {
                return null;
            }

            // Stays null for a command type with no case below, or when parsing throws.
            dynamic deSerializedOutputObject = null;

            try
            {
                // The type mapping must match SerializeBasedonCommandType. Both customAddOn and
                // featureElevation read into CustomAddonReported.
                switch (commandType)
                {
                    case IotCommandType.RemoteAction:
                        {
                            deSerializedOutputObject = JsonSerializer.Deserialize<RemoteCommandInfo>(commandString);
                            break;
                        }
                    case IotCommandType.remediation:
                        {
                            // remediation expects a JSON array such as "[{...}]". A single object
                            // throws JsonException, which is logged, and the method returns null.
                            deSerializedOutputObject = JsonSerializer.Deserialize<List<RemediationReported>>(commandString);
                            break;
                        }
                    case IotCommandType.customAddOn:
                        {
                            deSerializedOutputObject = JsonSerializer.Deserialize<CustomAddonReported>(commandString);
                            break;
                        }
                    case IotCommandType.dataErase:
                        {
                            deSerializedOutputObject = JsonSerializer.Deserialize<DataEraseReported>(commandString);
                            break;
                        }
                    case IotCommandType.featureElevation:
                        {
                            deSerializedOutputObject = JsonSerializer.Deserialize<CustomAddonReported>(commandString);
                            break;
                        }
                    case IotCommandType.drvCat:
                        {
                            deSerializedOutputObject = JsonSerializer.Deserialize<DrvCatInfo>(commandString);
                            break;
                        }
                    case IotCommandType.sysRestore:
                        {
                            deSerializedOutputObject = JsonSerializer.Deserialize<SystemRestoreReported>(commandString);
                            break;
                        }
                }
            }
            catch (Exception exp)
            {
                Logger.Error($"Error occurred while serializing D2C message: {exp.Message}");
            }

            return deSerializedOutputObject;
        }

        /// <summary>
        /// Serialize D2C string based on command type
        /// </summary>
        private static string SerializeBasedonCommandType(IotCommandType commandType, dynamic lookUpCommandNodeInCollection, string serilizedMessage)
        {
            // Each case parses the section into its model and serializes it again, so the output
            // keeps only what the model maps. For example, a section {"x":1,"y":null} whose model
            // maps both properties comes out as {"x":1}.
            switch (commandType)
            {
                case IotCommandType.RemoteAction:
                    {
                        RemoteCommandInfo remoteCommands = JsonSerializer.Deserialize<RemoteCommandInfo>(lookUpCommandNodeInCollection);
                        if (remoteCommands != null)
                        {
                            // NullValueTrimmingSerializer is expression-bodied, so each call here
                            // builds a fresh options instance that skips null properties.
                            serilizedMessage = JsonSerializer.Serialize(remoteCommands, NullValueTrimmingSerializer);
                        }
                        break;
                    }
                case IotCommandType.remediation:
                    {
                        // The remediation section must hold a JSON array, because it is read as a
                        // list.
                        List<RemediationReported> remediationActions = JsonSerializer.Deserialize<List<RemediationReported>>(lookUpCommandNodeInCollection);
                        if (remediationActions != null)
                        {
                            serilizedMessage = JsonSerializer.Serialize(remediationActions, NullValueTrimmingSerializer);
                        }
                        break;
                    }
                case IotCommandType.customAddOn:
                    {
                        CustomAddonReported customAddonReported = JsonSerializer.Deserialize<CustomAddonReported>(lookUpCommandNodeInCollection);
                        if (customAddonReported != null)
                        {
                            serilizedMessage = JsonSerializer.Serialize(customAddonReported, NullValueTrimmingSerializer);
                        }
                        break;
                    }
                case IotCommandType.dataErase:
                    {
                        DataEraseReported deDevice = JsonSerializer.Deserialize<DataEraseReported>(lookUpCommandNodeInCollection);
                        if (deDevice != null)
                        {
                            serilizedMessage = JsonSerializer.Serialize(deDevice, NullValueTrimmingSerializer);
                        }
                        break;
                    }
                case IotCommandType.featureElevation:
                    {
                        // featureElevation reuses the CustomAddonReported model, so it follows the
                        // same shape as customAddOn.
                        CustomAddonReported featureElevationReported = JsonSerializer.Deserialize<CustomAddonReported>(lookUpCommandNodeInCollection);
                        if (featureElevationReported != null)
                        {
                            serilizedMessage = JsonSerializer.Serialize(featureElevationReported, NullValueTrimmingSerializer);
                        }
                        break;
                    }
                case IotCommandType.drvCat:
                    {
                        DrvCatInfo driverCatalouge = JsonSerializer.Deserialize<DrvCatInfo>(lookUpCommandNodeInCollection);
                        if (driverCatalouge != null)
                        {
                            serilizedMessage = JsonSerializer.Serialize(driverCatalouge, NullValueTrimmingSerializer);
                        }
                        break;
                    }
                case IotCommandType.sysRestore:
                    {
                        SystemRestoreReported systemRestore = JsonSerializer.Deserialize<SystemRestoreReported>(lookUpCommandNodeInCollection);
                        if (systemRestore != null)
                        {
                            serilizedMessage = JsonSerializer.Serialize(systemRestore, NullValueTrimmingSerializer);
                        }
                        break;
                    }
                default:
                    // This is reached for None or any other unmapped type, but only after the
                    // caller's Contains check found a section with that name. The caller's catch
                    // turns it into a logged error and an empty result.
                    throw new ArgumentNullException($"Twin collection does not contains section: {commandType.ToString()}");
            }

            // When the parsed model is null, this returns the string that was passed in, which the
            // caller sets to empty.
            return serilizedMessage;
        }
    }
}
