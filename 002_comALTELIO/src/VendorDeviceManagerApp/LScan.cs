using System.Windows;

namespace com.ALTELIO.VendorDeviceManagerApp
{
    public partial class LScan : Application
    {
    }
}
