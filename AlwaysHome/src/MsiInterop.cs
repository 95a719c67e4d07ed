using System.Runtime.InteropServices;
using System.Text;

namespace WindowsInstaller
{
    /// <summary>
    /// Windows Installer calls used by FormHome.checkVCRuntime to list the installed products.
    /// </summary>
    class MsiInterop
    {
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern uint MsiEnumProducts(uint iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref uint pcchValueBuf);
    }
}
