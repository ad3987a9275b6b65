// Stand-in for the host's COM context help manager (LxContextHelpManagerLib): only the interface
// the components call; no host runs here, so nothing implements it.
namespace LxContextHelpManagerLib
{
    public interface ILXContextHelpManager
    {
        string GetHelpItemXml(string dialogId, int flags);
    }
}
