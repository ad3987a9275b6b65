/*
 * Reads the BridgeAs identifier or name of an enum value. Both public methods return an empty
 * string when the member carries no such attribute.
 */
using System;
using System.Linq;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public static class EnumExtensions
    {
        public static string GetBridgeIdentifier(this Enum value)
        {
            var attribute = GetBridgesAsAttribute(value);
            return attribute == null ? string.Empty : attribute.Identifier;
        }

        public static string GetBridgeName(this Enum value)
        {
            var attribute = GetBridgesAsAttribute(value);
            return attribute == null ? string.Empty : attribute.Name;
        }

        private static BridgeAsAttribute GetBridgesAsAttribute(Enum value)
        {
            if (value == null)
                throw new ArgumentNullException("value");

            // The value must format as one declared member name, because that name is used to find
            // the field. ApplicationId aliases such as Loge and LogePro carry equal attributes, so
            // either name gives the same result.
            string stringValue = value.ToString();
            var attributes = value.GetType().GetField(stringValue).GetCustomAttributes(typeof(BridgeAsAttribute), false) as BridgeAsAttribute[];

            return attributes == null || !attributes.Any() ? null : attributes[0];
        }
    }
}
