// Stand-in for the host's COM type library LXBASELib: the database interface the ELSTER rights
// check reads the user permissions through (ILXDBManager2.GlobalDatabase). No host runs here, so
// no database manager is ever handed out and nothing implements it.
namespace LXBASELib
{
    public interface ILXDatabase2
    {
        bool IsOpen();

        /// <summary>Runs a host database command, e.g. "Select1Field" with an SQL text.</summary>
        int Command(string command, string sql, object parameters);
    }
}
