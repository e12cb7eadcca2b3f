// Stand-in for the host's plug-in API: the host creates the plug-in class and disposes it on shutdown.
using System;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }
}
