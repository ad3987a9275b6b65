/*
 * Four output kinds without explicit values, so Pdf is 0 and PlausibilityError 3.
 */
using System.Xml.Serialization;

namespace Lannetra.Components.ElsterBsObjectLibrary
{
    //Ausgabeform bei der Vorschau
    public enum TaxViewType
    {
        Pdf,
        DruckNT,
        Text,
        PlausibilityError,            
    }
}
