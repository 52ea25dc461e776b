/*
 * Lets a host start and stop each plug-in it loads.
 */
namespace Atlas.SoftwareConfiguration.DataServer.Shared
{
    public interface IDataPlugin
    {
        bool Initialize();

        void UnInitialize();
    }
}
