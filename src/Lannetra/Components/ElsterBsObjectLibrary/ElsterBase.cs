using System;

namespace Lannetra.Components.ElsterBsObjectLibrary
{
    /// <summary>
    /// Some of the xKorb-Elements extend the administration element of
    /// the xKorb-Schema for their own sake. Hence, this class provides
    /// some common properties for all element types that need
    /// administration data.
    /// </summary>
    public class ElsterBase
    {
        /// <summary>
        /// Document identifier directly assigned by the Elster server.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// calculated ID (txtgdid) based on the office and document ID's
        /// <para>Gedrucktes Aktenzeichen</para>
        /// <example>For example: 29007/80042944-001</example>
        /// </summary>
        public string SendingId { get; set; }
    }
}
