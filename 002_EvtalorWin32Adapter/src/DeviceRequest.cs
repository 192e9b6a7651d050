/*
 * Holds the product id, vendor id and home folder path that make up a request for a device.
 */
namespace EvtalorWin32Adapter
{
    public class DeviceRequest
    {
        public DeviceRequest(int productId, int vendorId, string evtalorHomeFolder)
        {
            this.productId = productId;
            this.vendorId = vendorId;
            this.evtalorHomeFolder = evtalorHomeFolder;
        }

        /// <summary>
        /// Private setters keep these values fixed once the constructor has run.
        /// </summary>
        public int productId { get; private set; }
        public int vendorId { get; private set; }
        public string evtalorHomeFolder { get; private set; }
    }
}
