/*
 * Mutable holder for one employee entry of a submission: identifying strings plus a flag marking
 * cancellation entries, with no behaviour of its own.
 */
namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    public class LstbEmployee
    {
        public string PersonnelNumber { get; set; }

        public string Name { get; set; }

        public string NutzdatenTicket { get; set; }

        public string KmId { get; set; }

        public string Ordnungsmerkmal { get; set; }

        public bool IsCancellation { get; set; }
    }
}
