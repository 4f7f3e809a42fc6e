using System;
using System.IO;
using evvaFen;
using Xunit;

namespace Tests
{
    [Collection("Env")]
    public class EvvaFenLoadTests
    {
        [Fact]
        public void UnsignedCaller_LoadsWhereMachinePolicyAllowsIt()
        {
            // Casl sets the machine policy AllowUnsignedAssemblies before the library is first touched
            Assert.True(Directory.Exists(Casl.BiosDir));
            Assert.NotNull(new ChpCaslSystem());
            Assert.NotNull(new ChpCaslPMC());
            Assert.NotNull(new ChpCaslWireless());
            Assert.NotNull(new ChpCaslToaster());
            Assert.NotNull(new ChpCaslEvents());
            Assert.NotNull(new ChpCaslDiagnostics());
        }

        public class Loader : MarshalByRefObject
        {
            public string Load()
            {
                try
                {
                    new ChpCaslSystem();
                    return "loaded";
                }
                catch (TypeInitializationException e)
                {
                    return (e.InnerException.InnerException ?? e.InnerException).Message;
                }
            }
        }

        [Fact]
        public void UnsignedCaller_RefusedWithoutMachinePolicy()
        {
            // ChpCASL's type initializer runs once per AppDomain, so the refusal is tried in one of its own
            // with a registry that holds no policy
            string sRegistry = Path.Combine(Casl.Dir, "emptyregistry");
            string sSaved = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", sRegistry);
            AppDomain domain = AppDomain.CreateDomain("refused", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Loader loader = (Loader)domain.CreateInstanceAndUnwrap(typeof(Loader).Assembly.FullName, typeof(Loader).FullName);
                string sResult = loader.Load();
                Assert.StartsWith("Calling process ", sResult);
                Assert.EndsWith(" does not have a valid signature. HP CASL loading aborted", sResult);
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", sSaved);
            }
        }
    }
}
