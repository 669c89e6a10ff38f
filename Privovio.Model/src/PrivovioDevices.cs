/*
 * Reply wrapper for a list of PrivovioDevice items, with isError and Error for failure.
 */
using System.Collections.Generic;

namespace Privovio.Model
{
    public class PrivovioDevices
    {
        public bool isError { get; set; }
        public string Error { get; set; }
        public List<PrivovioDevice> DeviceItems { get; set; }
    }
}
