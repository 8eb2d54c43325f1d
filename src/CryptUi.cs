/*
 * Declares two Cryptui.dll wizard entry points for digital signing and for freeing its context,
 * along with the structures they exchange. None of this is called or filled in within the file, so
 * callers must set the Size fields and free any returned context themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace CodeSigning {
  public class CryptUi {
    public const int WizardFlagSign = 1;
    public const int WizardFlagVerify = 1;
    public const int WizardFlagTimeStamp = 1;

    [DllImport("Cryptui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CryptUIWizDigitalSign(
      [In] int flags,
      IntPtr parentWindow,
      [In] string wizardTitle,
      [In] ref CryptUi.SignWizardSignature digitalSignInfo,
      ref IntPtr signContext);

    [DllImport("Cryptui.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool CryptUIWizFreeDigitalSignContext(IntPtr signContext);

    /// <summary>
    /// Purpose is marshalled as an ANSI string, while Title, Description and Message are wide
    /// strings.
    /// </summary>
    public struct SignWizardInfo {
      public int Size;
      public int Flags;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Title;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Description;
      [MarshalAs(UnmanagedType.LPStr)]
      public string Purpose;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Message;
      public IntPtr Certificate;
      public IntPtr Store;
      public IntPtr Reserved;
    }

    public struct SignatureStoreInfo {
      public int Size;
      public int Flags;
      public IntPtr Handle;
    }

    /// <summary>
    /// Passed by reference to CryptUIWizDigitalSign. Its FileName and Password are marshalled as
    /// UTF-16 pointers, and the two IntPtr fields are left to the caller.
    /// </summary>
    public struct SignWizardSignature {
      public int Size;
      public int Flags;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string FileName;
      public int Mode;
      public IntPtr Certificate;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Password;
      public int Options;
      public IntPtr Context;
    }
  }
}
