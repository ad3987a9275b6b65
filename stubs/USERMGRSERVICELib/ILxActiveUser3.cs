// Stand-in for the host's COM type library USERMGRSERVICELib: the base interfaces of
// ILxActiveUser4 and ILxUMAgent4, whose interop declarations are 012's
// (012_Lannetra/src/USERMGRSERVICELib). None of their members is called.
namespace USERMGRSERVICELib
{
    public interface ILxActiveUser3
    {
    }

    public interface ILxUMAgent3
    {
    }
}
