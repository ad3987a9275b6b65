// Stand-in for the host's COM type library LXBASELib: the base interface of ILXDBManager2, whose
// interop declaration is 012's (012_Lannetra/src/LXBASELib). None of its members is called.
namespace LXBASELib
{
    public interface ILXDBManager
    {
    }
}
