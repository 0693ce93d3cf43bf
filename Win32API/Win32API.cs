/*
 * Declares native Windows entry points from user32, kernel32, shell32, shlwapi and wininet, along
 * with structs and enums laid out to match the native types they are passed as. The structs are
 * plain fields in declaration order, so their field order must not change. The only managed logic
 * is in the three window-classifying helpers in Windows. Each helper sets cbSize, fills a
 * WINDOWINFO through GetWindowInfo, then tests style bits, returning false whenever GetWindowInfo
 * fails.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Win32API
{
   #region Structures

   #region MSG
   /// <summary>
   /// GetMessage fills this through its ref parameter, and pt is embedded inline as two ints, not
   /// as a reference.
   /// </summary>
   public struct MSG
   {
      public IntPtr hwnd ;
      public uint   message ;
      public IntPtr wParam ;
      public IntPtr lParam ;
      public uint   time ;
      public POINT  pt ;
   }
   #endregion

   #region RECT
   /// <summary>
   /// Edges in left, top, right, bottom order; WINDOWINFO embeds two of these back to back.
   /// </summary>
   public struct RECT
   {
      public int left ;
      public int top ;
      public int right ;
      public int bottom ;
   }
   #endregion

   #region POINT
   public struct POINT
   {
      public int x ;
      public int y ;
   }
   #endregion

   #region WINDOWINFO
   /// <summary>
   /// GetWindowInfo needs cbSize set to Marshal.SizeOf of this struct before the call, which every
   /// helper below does in its initializer.
   /// </summary>
   public struct WINDOWINFO
   {
      public uint   cbSize;              // DWORD, Size of buffer
      public RECT   rcWindow;            // RECT, User's window rectangle
      public RECT   rcClient;            // RECT, User's client rectangle
      public uint   dwStyle;             // DWORD Styles
      public uint   dwExStyle;           // DWORD Extended Styles
      public uint   dwWindowStatus;      // DWORD == WS_ACTIVECAPTION if active
      public uint   cxWindowBorders;     // UINT, Widths of the horizontal borders
      public uint   cyWindowBorders;     // UINT, Widths of the vertical borders
      public ushort atomWindowType;      // ATOM, Window's type
      public ushort wCreatorVersion;     // WORD, USER code version for hack detection
   }
   #endregion
   #region WNDCLASS
   public struct WNDCLASS
   {
      public uint   style ;
      public IntPtr lpfnWndProc ;
      public int    cbClsExtra ;
      public int    cbWndExtra ;
      public IntPtr hInstance ;
      public IntPtr hIcon ;
      public IntPtr hCursor ;
      public IntPtr hbrBackground ;
      public string lpszMenuName ;
      public string lpszClassName ;
   }
   #endregion

   #endregion

   #region GDI, Windows Image Loading Enumerations

   #region Image types and load options
   /// <summary>
   /// Values count up from 0, so bitmap is 0, icon 1 and cursor 2; LoadImage takes uType as int, so
   /// a value needs a cast, as in (int)IMGTYPE.IMAGE_ICON.
   /// </summary>
   public enum IMGTYPE
   {
      IMAGE_BITMAP = 0,
      IMAGE_ICON,
      IMAGE_CURSOR,
   }

   /// <summary>
   /// Bit flags meant to be combined with |, for example LR_LOADFROMFILE | LR_DEFAULTSIZE gives
   /// 0x50, which is cast to int for LoadImage's fuLoad.
   /// </summary>
   public enum IMGLOADOPTIONS
   {
      LR_DEFAULTCOLOR     = 0x00000000,
      LR_MONOCHROME       = 0x00000001,
      LR_COLOR            = 0x00000002,
      LR_COPYRETURNORG    = 0x00000004,
      LR_COPYDELETEORG    = 0x00000008,
      LR_LOADFROMFILE     =  0x00000010,
      LR_LOADTRANSPARENT  =  0x00000020,
      LR_DEFAULTSIZE      =  0x00000040,
      LR_VGACOLOR         =  0x00000080,
      LR_LOADMAP3DCOLORS  =  0x00001000,
      LR_CREATEDIBSECTION =  0x00002000,
      LR_COPYFROMRESOURCE =  0x00004000,
      LR_SHARED           =  0x00008000,
   }
   #endregion

   #endregion

   #region window, icons, etc.

   #region User32, Window Messages
   public static class Messages
   {
      [DllImport("user32.dll")]
      public extern static bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam) ;

      [DllImport("user32.dll")]
      public extern static int GetMessage(ref MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax) ;

      /// <summary>
      /// The delegate passed as lpCallBack must stay referenced by the caller until the callback
      /// has run, because the runtime may collect a delegate once no managed code holds it.
      /// </summary>
      [DllImport("user32.dll")]
      public extern static bool SendMessageCallback(IntPtr hWnd, uint   Msg, uint   wParam, uint lParam, SendAsyncProcDelegate lpCallBack, IntPtr dwData) ;

      public delegate void SendAsyncProcDelegate(IntPtr hwnd, uint uMsg, IntPtr dwData, IntPtr lResult);

      /// <summary>
      /// lpdwRecipients is passed by ref, so the caller's variable is both read and written by the
      /// native call.
      /// </summary>
      [DllImport("user32.dll")]
      public extern static int BroadcastSystemMessage( uint dwFlags, ref uint lpdwRecipients, uint  uiMessage, uint wParam, uint lParam);

      [DllImport("user32.dll")]
      public extern static bool WaitMessage() ;

      /// <summary>
      /// The ICON_* values go in wParam of a WM_GETICON message to choose which icon size is asked
      /// for.
      /// </summary>
      public const uint WM_GETICON  = 0x007F;
      public const uint ICON_SMALL  = 0;
      public const uint ICON_BIG    = 1 ;
      public const uint ICON_SMALL2 = 2;
      }
   #endregion

   #region DLL/Shell
   public static class WinShell
   {
      /// <summary>
      /// nSize is the capacity of lpDest in characters; when the returned count is larger than
      /// nSize the result did not fit, and the builder has to be grown and the call repeated.
      /// </summary>
      [DllImport("kernel32.dll")]
      public extern static int ExpandEnvironmentStrings(string lpSrc, StringBuilder lpDest, int nSize);

      /// <summary>
      /// Edits the builder's text in place, so the builder is both input and output.
      /// </summary>
      [DllImport("shlwapi.dll")]
      public extern static void PathRemoveArgs(StringBuilder pszPath);
      }
   #endregion

   #region DLL/Icons
   public static class WinIcons
   {
      [DllImport("shell32.dll")]
      public extern static IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex) ;

      /// <summary>
      /// Icon handles come back through the ref parameters and belong to the caller, who releases
      /// each with DestroyIcon.
      /// </summary>
      [DllImport("shell32.dll")]
      public extern static IntPtr ExtractIconEx(string lpszFile, int nIconIndex, ref IntPtr phiconLarge, ref IntPtr phiconSmall, uint nIcons);

      [DllImport("user32.dll")]
      public extern static bool DestroyIcon(IntPtr hIcon) ;

      [DllImport("user32.dll")]
      public extern static UInt32 PrivateExtractIcons(string lpszFile, int nIconIndex, int cxIcon, int cyIcon, ref IntPtr phicon, ref uint piconid, uint nIcons, uint flags) ;

      /// <summary>
      /// Bound to the ANSI entry point, and the handle and the flag values travel as int.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "LoadImageA")]
      public extern static int LoadImage(int hInst, string lpsz, int uType, int cxDesired, int cyDesired, int fuLoad) ;

      [DllImport("user32.dll")]
      public extern static IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName) ;
      }
   #endregion

   #region DLL/Windows
   public static class Windows
   {
      [DllImport("user32.dll")]
      public extern static IntPtr GetDesktopWindow() ;

      [DllImport("user32.dll")]
      public extern static bool IsWindowEnabled(IntPtr hWnd) ;

      [DllImport("user32.dll")]
      public extern static bool IsWindowVisible(IntPtr hWnd) ;

      [DllImport("user32.dll")]
      public extern static bool IsZoomed(IntPtr hWnd) ;

      [DllImport("user32.dll")]
      public extern static bool IsIconic(IntPtr hWnd) ;

      [DllImport("user32.dll")]
      public extern static UInt32 GetClassLong(IntPtr hWnd, int nIndex) ;

      /// <summary>
      /// Returning false from the callback stops the enumeration; lParam reaches it unchanged from
      /// EnumWindows or EnumChildWindows.
      /// </summary>
      public delegate bool WndEnumProcDelegate(IntPtr hWnd, int lParam) ;

      [DllImport("user32.dll")]
      public extern static bool EnumWindows(WndEnumProcDelegate lpEnumFunc, int lParam) ;

      [DllImport("user32.dll")]
      public extern static bool EnumChildWindows(IntPtr hWndParent, WndEnumProcDelegate lpEnumFunc, int lParam) ;

      /// <summary>
      /// nMaxCount counts the terminating null, so size the builder from GetWindowTextLength plus
      /// one: a 7-character title needs capacity 8.
      /// </summary>
      [DllImport("user32.dll")]
      public extern static int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount) ;

      [DllImport("user32.dll")]
      public extern static int GetWindowTextLength(IntPtr hWnd) ;

      [DllImport("user32.dll")]
      public extern static bool GetWindowInfo(IntPtr hWnd, ref WINDOWINFO pWindowInfo) ;

      /// <summary>
      /// Returns true only when bit 0x40000 is set in the extended style; for example, dwExStyle
      /// 0x40100 masks to 0x40000, which is non-zero.
      /// </summary>
      public static bool IsAppWindow(IntPtr hWnd)
      {
         // Each call reads its own window only; a handle that is no window has no styles.
         WINDOWINFO wInfo = new WINDOWINFO() { cbSize = (uint)Marshal.SizeOf(typeof(WINDOWINFO)) } ;
         if (!GetWindowInfo(hWnd, ref wInfo))
            return false ;

         if ((wInfo.dwExStyle & 0x40000U) != 0)
            return true ;

         return false ;
         }

      /// <summary>
      /// Tests bit 0x80 of the extended style; dwExStyle 0x88 masks to 0x80, so the result is true,
      /// while 0x08 masks to 0 and gives false.
      /// </summary>
      public static bool IsToolWindow(IntPtr hWnd)
      {
         WINDOWINFO wInfo = new WINDOWINFO() { cbSize = (uint)Marshal.SizeOf(typeof(WINDOWINFO)) } ;
         if (!GetWindowInfo(hWnd, ref wInfo))
            return false ;

         if ((wInfo.dwExStyle & 0x080) != 0)
            return true ;

         return false ;
         }

      /// <summary>
      /// All three bits must be present, since the masked value is compared for equality with the
      /// full mask 0x80880000. A dwStyle of 0x80880000 passes, while 0x80800000 masks to 0x80800000
      /// and fails.
      /// </summary>
      public static bool IsPopUpWindow(IntPtr hWnd)
      {
         WINDOWINFO wInfo = new WINDOWINFO() { cbSize = (uint)Marshal.SizeOf(typeof(WINDOWINFO)) } ;
         if (!GetWindowInfo(hWnd, ref wInfo))
            return false ;

         if ((wInfo.dwStyle & (0x80000000U | 0x00800000U | 0x00080000U)) == (0x80000000U | 0x00800000U | 0x00080000U))
            return true ;

         return false ;
         }
      }
   #endregion

   #endregion

   #region DLLs
   public static class DLLs
   {
      /// <summary>
      /// SetLastError is set on these three imports so that GetLastError below reads the error they
      /// left. The other imports here lack it, so their errors are not saved for that method.
      /// </summary>
      [DllImport("kernel32.dll", SetLastError = true)]
      public extern static IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

      [DllImport("kernel32.dll", SetLastError = true)]
      public extern static bool FreeLibrary(IntPtr hModule);

      [DllImport("kernel32.dll", SetLastError = true)]
      public extern static IntPtr LoadLibrary(string lpFileName);

      /// <summary>
      /// The error that the last of the calls above left, as the runtime saved it right after
      /// that call.
      /// </summary>
      public static long GetLastError()
      {
         return Marshal.GetLastWin32Error() ;
         }
      }
   #endregion

   #region WinINet Local User Connection Management

   /// <summary>
   /// InternetOpen returns its session handle as IntPtr, while the other imports return plain int
   /// status values and take the parent window as an int.
   /// </summary>
   public static class WinINet
   {
      /// <summary>
      /// ANSI entry points are used throughout, and the session handle comes back as IntPtr.
      /// </summary>
      [DllImport("wininet.dll", EntryPoint = "InternetOpenA")]
      extern static public IntPtr InternetOpen(string lpszAgent, int dwAccessType, string lpszProxy, string lpszProxyBypass, int dwFlags);

      [DllImport("wininet.dll")]
      public extern static int InternetAttemptConnect(int dwReserved);

      [DllImport("wininet.dll")]
      public extern static int InternetAutodial(int dwFlags, int hwndParent);

      [DllImport("wininet.dll")]
      public extern static int InternetAutodialHangup(int dwReserved);

      /// <summary>
      /// lpdwBufferLength is passed by ref: the caller sets it to the builder's capacity and the
      /// native call overwrites it.
      /// </summary>
      [DllImport("wininet.dll", EntryPoint = "InternetCanonicalizeUrlA")]
      public extern static void InternetCanonicalizeUrl(string lpszUrl, StringBuilder lpszBuffer, ref int lpdwBufferLength, int dwFlags);

      [DllImport("wininet.dll", EntryPoint = "InternetCheckConnectionA")]
      public extern static int InternetCheckConnection(string lpszUrl, int dwFlags, int dwReserved);
      }

   #endregion
   }
