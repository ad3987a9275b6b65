/*
 * Defines the attribute that tags enum members and other members with a short bridge identifier
 * and a display name. EnumExtensions reads both back.
 */
using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class BridgeAsAttribute : Attribute
    {
        /// <summary>
        /// With one argument the identifier is also the name, so BridgeAs("software") gives both as
        /// "software".
        /// </summary>
        public BridgeAsAttribute(string identifier) : this(identifier, identifier)
        {
        }

        public BridgeAsAttribute(string identifier, string name)
        {
            this.Identifier = identifier;
            this.Name = name;
        }

        public string Identifier { get; private set; }
        public string Name { get; private set; }
    }
}
