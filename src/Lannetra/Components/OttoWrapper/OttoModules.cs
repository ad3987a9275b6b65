/*
 * Builds an OttoModules object from native bindings and returns null when none are given. Create
 * calls OttoVersion on the bindings before constructing, and the private constructor leaves Create
 * as the only way to get an instance.
 */
using System;
using System.Collections.Generic;

using Lannetra.Components.OttoWrapper.NativeBindings;

namespace Lannetra.Components.OttoWrapper;

using Version = System.Version;

internal class OttoModules
{
    public static OttoModules Create(IOttoNativeBindings otto)
    {
        if (otto is null)
        {
            return null;
        }

        var ppVersion = IntPtr.Zero;
        otto.OttoVersion(ref ppVersion);

        var modules = new OttoModules();
        return modules;
    }

    public Version Version
    {
        get { return new Version(); }
    }

    public Version FileVersion(string moduleName)
    {
        return new Version();
    }

    public IEnumerable<string> Modules
    {
        get { return null; }
    }

    private OttoModules()
    {

    }
}
