// Stand-in for the service provider a Visual Studio package is (IAsyncServiceProvider), for the
// extension's tests. The jobs the tests run ask it for nothing, so it throws.
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace VisualStudio.StandIn
{
    public sealed class StandInServices : IAsyncServiceProvider, IServiceProvider
    {
        public Task<object> GetServiceAsync(Type serviceType) => throw new NotImplementedException();
        public object GetService(Type serviceType) => throw new NotImplementedException();
    }
}
