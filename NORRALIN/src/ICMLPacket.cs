/*
 * Contract for any packet that can turn itself into a byte array.
 */
namespace NORRALIN
{
    public interface ICMLPacket
    {
        byte[] ToByteArray();
    }
}
