/*
 * Abstracts a closable connection that sends and receives bytes, either as buffer slices or
 * through streams.
 */
namespace Zentevik.LanmeBex.DataSDK.Net
{
    internal interface ITransport
    {
        void Close();

        bool IsOpen
        {
            get;
        }
        void Send(byte[] buf, int offset, int len);
        void Send(System.IO.Stream data);
        int Receive(byte[] buf, int offset, int len);
        int Receive(System.IO.Stream data);
    }
}
