/*
 * Receives the raw bytes of one message for observation.
 */
namespace WelmeTia.Omega.Data.Infrastructure.Interfaces
{
    public interface IMessageObserver
    {
        void Observe(byte[] messageBytes);
    }
}
