/*
 * Declares a native function that takes two strings and returns a string, all passed as BSTRs.
 */
using System.Runtime.InteropServices;

namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
    /// <summary>
    /// C#调用DLL中的函数原型
    /// </summary>
    public class Encryption
    {      

        [DllImport("ABEEncryption.dll", EntryPoint = "AbeStrEncrypt")]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string AbeStrEncrypt([MarshalAs(UnmanagedType.BStr)] string pszSec, [MarshalAs(UnmanagedType.BStr)] string pszIn);        
    }
}
