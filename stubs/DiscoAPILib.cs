// Stand-in for the vendor's DiscoAPILib COM library, which reads the adapter's identity. No device
// is reached: initialising always succeeds and the GUID is derived from the device id.
using System.Security.Cryptography;
using System.Text;

namespace DiscoAPILib
{
    public enum DeviceOpenMode
    {
        DeviceComm
    }

    public enum DeviceUpdateMode
    {
        DisUpdateCheck
    }

    public interface IDevice
    {
        object GUID { get; }
        bool InitEx(ref string deviceId, ref string version, DeviceOpenMode openMode, DeviceUpdateMode updateMode);
        void Uninit();
    }

    public class CoDiscoAPI : IDevice
    {
        public object GUID { get; private set; }

        public bool InitEx(ref string deviceId, ref string version, DeviceOpenMode openMode, DeviceUpdateMode updateMode)
        {
            using (MD5 md5 = MD5.Create())
            {
                GUID = md5.ComputeHash(Encoding.UTF8.GetBytes(deviceId));
            }
            return true;
        }

        public void Uninit()
        {
        }
    }

    public class CoDiscoAPIClass : CoDiscoAPI
    {
    }
}
