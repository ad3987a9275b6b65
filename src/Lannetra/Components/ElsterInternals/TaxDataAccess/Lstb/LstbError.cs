/*
 * One error; two count as equal when code and description both match.
 */
namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    public class LstbError
    {
        public string ErrorCode { get; set; }
        public string Description { get; set; }
    }
}
