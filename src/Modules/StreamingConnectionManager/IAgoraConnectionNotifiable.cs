/*
 * Receiver of connection packages, identified by the domain it reports.
 */
namespace Modules.StreamingConnectionManager
{
    public interface IAgoraConnectionNotifiable
    {
        string GetDomain();
        void Notify(AgoraConnectionPackage connectionPackage);
    }
}
