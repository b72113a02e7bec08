using System;
using System.Reflection;
using System.Reflection.Emit;

/// <summary>
/// Lets the tests run dpcc's and dpui's own code beneath the windows. Their App derives from WPF's
/// Application, which Mono lacks: every class that logs through App.Log needs that base type to
/// load, so an empty System.Windows.Application is handed to the loader; nothing calls into WPF.
/// </summary>
static class WpfApplicationLoader
{
    public static void Register()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            if (!e.Name.StartsWith("PresentationFramework,")) return null;
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
            var tb = ab.DefineDynamicModule("PresentationFramework").DefineType("System.Windows.Application", TypeAttributes.Public);
            tb.DefineDefaultConstructor(MethodAttributes.Public);
            tb.CreateType();
            return ab;
        };
    }
}
