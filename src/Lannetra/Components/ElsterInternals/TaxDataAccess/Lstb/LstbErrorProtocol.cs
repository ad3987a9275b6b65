/*
 * Builds an error report for an LStB transfer by matching the errors of rejected data blocks in a
 * protocol to the employees of the sending. All the work happens once, in the constructor. Errors
 * that match no employee, and errors shared by every non-cancellation employee, become common
 * errors, and each employee's list then drops every error equal to a common one. CreateXml only
 * reads these results and renders them as an XML document with a stylesheet instruction, which
 * Create returns as a string. Errors are compared by code and description together.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
	public class LstbErrorProtocol
	{
		#region Fields

		private readonly ILstbSending _sending;
        private readonly ILstbProtocol _protocol;
		/// <summary>
		/// Has to be filled before the employee lists are filtered, because ErrorIsACommonError
		/// reads it.
		/// </summary>
		private List<LstbError> _commonErrors;
        private List<LstbEmployeeWithErrors> _employeesWithErrors;

		#endregion

		#region Constructor

        public LstbErrorProtocol(ILstbSending sending, ILstbProtocol protocol)
		{
			_sending = sending;
			_protocol = protocol;
			// Everything is computed here once; the results are materialized lists, so later
			// changes to sending or protocol are not picked up.
			Initialize();
		}

		#endregion

        #region Creation

        public string Create()
        {
            return CreateXml().ToString();
        }
        
        #endregion

        #region Public properties

        public IEnumerable<LstbError> CommonErrors { get { return _commonErrors; } }

        public IEnumerable<LstbEmployeeWithErrors> EmployeesWithErrors { get { return _employeesWithErrors; } }

        #endregion

		#region Private helpers
        
        private void Initialize()
		{
            // Materialized once, since the employees are enumerated several times below.
            var allEmployees = _sending.Employees.ToList();
            var employeesWithErrors = ExtractEmployeesWithErrors(allEmployees, _protocol).ToList();

            _commonErrors = ExtractNoneEmployeeRelatedErrors(allEmployees, _protocol).ToList();
            // Shared errors need at least two employees with errors; with only one, its errors
            // stay its own. Example: three non-cancellation employees, each reporting code E once,
            // form a group of three pairs; that matches the count of three, so E becomes common.
            if(employeesWithErrors.Count > 1)
                _commonErrors.AddRange(ExtractCommonErrors(allEmployees.Count(e => !e.IsCancellation), employeesWithErrors));

            // Replaces each employee's Errors in place with a list without common errors; an
            // employee whose errors were all common stays in the list with an empty Errors.
            _employeesWithErrors = employeesWithErrors
                                            .Select(employee =>
                                                        {
                                                            employee.Errors = employee.Errors.Where(e1 => !ErrorIsACommonError(e1)).ToList();
                                                            return employee;
                                                        })
                                            .ToList();
        }

        private XDocument CreateXml()
        {
            // The report holds a stylesheet instruction for lstbprot.xsl, then the Elster version,
            // the transfer ticket, the common errors and the errors per employee, each error as
            // code plus explanation.
            return new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XProcessingInstruction("xml-stylesheet", "type='text/xsl' href='lstbprot.xsl'"),
                new XElement("LstbErrorProtocol",
                    new XElement("ElsterVersion", ElsterVersion.GetElsterVersion()),
                    new XElement("TransferTicket", _sending.TransferTicket),
                    new XElement("CommonErrors", CommonErrors.Select(error => new XElement("Error",
                                                                                           new XElement("ErrorCode", error.ErrorCode),
                                                                                           new XElement("Explanation", error.Description)))),
                    new XElement("EmployeeErrors", EmployeesWithErrors.Select(employeeWithErrors => new XElement("Employee",
                                                                                                                 new XElement("Name", employeeWithErrors.Employee.Name),
                                                                                                                 new XElement("PersonnelNumber", employeeWithErrors.Employee.PersonnelNumber),
                                                                                                                 new XElement("Errors", employeeWithErrors.Errors.Where(e => !ErrorIsACommonError(e)).Select(error => new XElement("Error",
                                                                                                                                                                                                                    new XElement("ErrorCode", error.ErrorCode),
                                                                                                                                                                                                                    new XElement("Explanation", error.Description)))))))));
        }

        /// <summary>
        /// Both code and description must match exactly, so a common error from a block tied to no
        /// employee also hides an equal employee error.
        /// </summary>
        private bool ErrorIsACommonError(LstbError error)
        {
            return _commonErrors.Any(c => c.ErrorCode == error.ErrorCode && c.Description == error.Description);
        }

		private static IEnumerable<LstbEmployeeWithErrors> ExtractEmployeesWithErrors(IEnumerable<LstbEmployee> employees, ILstbProtocol protocol)
		{
			// Only partially accepted or rejected protocols carry employee errors; any other state
			// yields an empty sequence.
			if (protocol.State != LstbProtocolState.PartiallyAccepted && protocol.State != LstbProtocolState.Rejected)
				return Enumerable.Empty<LstbEmployeeWithErrors>();

            // Employees with no matching error are dropped and the rest are ordered by personnel
            // number using LogicalStringComparer; the query stays lazy until Initialize calls
            // ToList.
            return employees.Select(employee => new
                    {
                            employee, 
                            errors = GetErrorsForEmployee(protocol, employee).ToList()
                    })
                                .Where(a => a.errors.Count > 0)
                                .Select(a => new LstbEmployeeWithErrors{Employee = a.employee, Errors = a.errors})
                                .OrderBy(e => e.Employee.PersonnelNumber, new LogicalStringComparer()); // Enumerable.OrderBy keeps the order intact
		}

        /// <summary>
        /// Keeps errors of rejected blocks whose Ordnungsmerkmal matches no employee; with an empty
        /// employee list All is true, so every such error is kept.
        /// </summary>
        private static IEnumerable<LstbError> ExtractNoneEmployeeRelatedErrors(ICollection<LstbEmployee> employees, ILstbProtocol protocol)
        {// list all errors belonging to no employee
			return protocol.DataBlocks
                .Where(dataBlock => dataBlock.State == LstbDataBlockState.Rejected)
                .SelectMany(dataBlock => dataBlock.Errors, (dataBlock, error) => new {dataBlock, error})
                .Where(a => employees.All(e => e.Ordnungsmerkmal != a.error.Ordnungsmerkmal))
                .Select(a => new LstbError{ErrorCode = a.error.Fehlernummer, Description = a.error.Description});
        }

        /// <summary>
        /// Groups the errors of non-cancellation employees by code and description and keeps a
        /// group when its number of entries equals numberOfEmployees. That count covers all
        /// non-cancellation employees in the sending, not only those with errors, so a single
        /// employee without errors rules out every common error.
        /// </summary>
        private static IEnumerable<LstbError> ExtractCommonErrors(int numberOfEmployees, IEnumerable<LstbEmployeeWithErrors> employeesWithErrors)
        {
            return employeesWithErrors.Where(employeeWithErrors => !employeeWithErrors.Employee.IsCancellation)// common errors can NOT be generated by cancel-requests
                                    .SelectMany(employeeWithErrors => employeeWithErrors.Errors, (employeeWithErrors, error) => new { employeeWithErrors, error }) // list all errors of this employee
                                    .GroupBy(a => new {a.error.ErrorCode, a.error.Description}, a => new {Error = a.error, Employee = a.employeeWithErrors.Employee}) // group by error
                                    .Select(errorWithEmployee => new {errorWithEmployee, errorWithEmployeeList = errorWithEmployee.ToList()})
                                    .Where(a => numberOfEmployees == a.errorWithEmployeeList.Select(g => g.Employee).Count()) // common error exists if it belongs to every employee
                                    .Select(a => a.errorWithEmployeeList.First().Error);
                // the first error has the common error code and description already extracted from the group-by predicate above
            }

		/// <summary>
		/// Errors of accepted blocks are ignored; an error belongs to the employee whose
		/// Ordnungsmerkmal equals its own.
		/// </summary>
		private static IEnumerable<LstbError> GetErrorsForEmployee(ILstbProtocol protocol, LstbEmployee e)
		{
            return protocol.DataBlocks
                .Where(dataBlock => dataBlock.State == LstbDataBlockState.Rejected)
                .SelectMany(dataBlock => dataBlock.Errors, (dataBlock, error) => new {dataBlock, error})
                .Where(a => a.error.Ordnungsmerkmal == e.Ordnungsmerkmal)
                .Select(a => new LstbError(){ErrorCode = a.error.Fehlernummer, Description = a.error.Description});
		}
        
		#endregion
	}
}
