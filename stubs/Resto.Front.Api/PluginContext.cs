// Stand-in for the host's plug-in API: what the host hands a plug-in, backed by a plain in-memory host.
namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static HostOperations Operations { get; set; } = new HostOperations();

        public static HostLog Log { get; } = new HostLog();
    }
}
