/*
 * Drives the Win32API wrappers against a window list written to a temporary file, checking window
 * classification, enumeration, titles and states. It also covers message posting, filtering and
 * broadcast, icon queries through callbacks, and environment expansion and argument removal.
 * Further tests cover icon extraction, loading and destruction, library loading, connection checks
 * and URL canonicalization. The static constructor must run first, because every window call reads
 * the file that the environment variable names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Win32API;
using Xunit;

// Runs over the stand-in in stubs/win32, whose desktop is the window file written here.
public class Win32APITests
{
    /// <summary>
    /// A new GUID per run keeps the window and icon files apart from those of other runs.
    /// </summary>
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "win32api-tests-" + Guid.NewGuid().ToString("N"));

    static Win32APITests()
    {
        Directory.CreateDirectory(Folder);
        string windows = Path.Combine(Folder, "windows.txt");
        // Each line gives a handle, its parent (0 for top level), two flag words, the value that
        // WM_GETICON and GetClassLong(-14) return, and the title.
        File.WriteAllLines(windows, new[]
        {
            "0x100 0 0x11CF0000 0x40000 0x2001 Editor",       // visible, maximized, WS_EX_APPWINDOW
            "0x200 0 0x30000000 0x80 0x2002 Palette",         // visible, minimized, WS_EX_TOOLWINDOW
            "0x300 0 0x90880000 0 0 Menu",                    // WS_POPUPWINDOW
            "0x400 0 0x88000000 0 0 Splash",                  // a disabled popup without WS_BORDER
            "0x110 0x100 0x50000000 0 0 Toolbar",
            "0x111 0x110 0x50000000 0 0 Button",
        });
        // Set before any test runs, since the static constructor runs before the first test
        // instance is created.
        Environment.SetEnvironmentVariable("WIN32_STUB_WINDOWS", windows);
    }

    static List<IntPtr> Enumerate(Func<Windows.WndEnumProcDelegate, bool> enumerate, int limit = int.MaxValue)
    {
        var found = new List<IntPtr>();
        // Returning false once limit handles are collected asks the enumeration to stop early;
        // with limit 1 only the first window is seen.
        Windows.WndEnumProcDelegate callback = (hWnd, lParam) => { found.Add(hWnd); return found.Count < limit; };
        enumerate(callback);
        return found;
    }

    [Fact]
    public void ClassifiesWindows()
    {
        Assert.True(Windows.IsAppWindow((IntPtr)0x100));
        Assert.False(Windows.IsAppWindow((IntPtr)0x999));
        Assert.True(Windows.IsToolWindow((IntPtr)0x200));
        Assert.False(Windows.IsAppWindow((IntPtr)0x200));
        Assert.True(Windows.IsPopUpWindow((IntPtr)0x300));
        Assert.False(Windows.IsPopUpWindow((IntPtr)0x400));
    }

    [Fact]
    public void EnumeratesWindowsWithTitlesAndStates()
    {
        var top = Enumerate(p => Windows.EnumWindows(p, 0));
        // Top-level windows are those with parent 0, returned in file order.
        Assert.Equal(new[] { 0x100, 0x200, 0x300, 0x400 }, top.ConvertAll(h => (int)h));
        // 0x111 is a child of 0x110, so child enumeration also descends to grandchildren; from the
        // desktop it reaches all six windows.
        Assert.Equal(new[] { 0x110, 0x111 }, Enumerate(p => Windows.EnumChildWindows((IntPtr)0x100, p, 0)).ConvertAll(h => (int)h));
        Assert.Equal(6, Enumerate(p => Windows.EnumChildWindows(Windows.GetDesktopWindow(), p, 0)).Count);
        Assert.Single(Enumerate(p => Windows.EnumWindows(p, 0), 1));

        var title = new StringBuilder(256);
        Assert.Equal(6, Windows.GetWindowText((IntPtr)0x100, title, title.Capacity));
        Assert.Equal("Editor", title.ToString());
        // With a limit of 4, three characters and the terminator fit, so "Edi" is copied and 3 is
        // returned.
        Assert.Equal(3, Windows.GetWindowText((IntPtr)0x100, title, 4));
        Assert.Equal("Edi", title.ToString());
        Assert.Equal(7, Windows.GetWindowTextLength((IntPtr)0x200));

        Assert.True(Windows.IsWindowVisible((IntPtr)0x100) && Windows.IsZoomed((IntPtr)0x100) && !Windows.IsIconic((IntPtr)0x100));
        Assert.True(Windows.IsIconic((IntPtr)0x200) && !Windows.IsZoomed((IntPtr)0x200));
        Assert.False(Windows.IsWindowVisible((IntPtr)0x400));
        Assert.True(Windows.IsWindowEnabled((IntPtr)0x300));
        Assert.False(Windows.IsWindowEnabled((IntPtr)0x400));
        // Index -14 returns the fifth column of the window line; index -12 has no value and gives
        // 0.
        Assert.Equal(0x2001u, Windows.GetClassLong((IntPtr)0x100, -14));
        Assert.Equal(0u, Windows.GetClassLong((IntPtr)0x100, -12));
    }

    [Fact]
    public async Task PostsAndGetsMessagesAndAnswersWindowIcons()
    {
        var msg = new MSG();
        Assert.True(Messages.PostMessage((IntPtr)0x100, 0x400, (IntPtr)1, (IntPtr)2));
        Assert.True(Messages.PostMessage((IntPtr)0x200, 0x401, (IntPtr)3, (IntPtr)4));
        Assert.False(Messages.PostMessage((IntPtr)0x999, 0x400, IntPtr.Zero, IntPtr.Zero));
        Assert.True(Messages.WaitMessage());
        // The filter range 0x401 to 0x4FF skips the earlier 0x400 message and takes the one posted
        // second.
        Assert.Equal(1, Messages.GetMessage(ref msg, IntPtr.Zero, 0x401, 0x4FF));
        Assert.Equal((IntPtr)0x200, msg.hwnd);
        Assert.Equal((IntPtr)3, msg.wParam);
        // A window filter with range 0,0 applies no message filter, so the remaining 0x400 message
        // for 0x100 is returned.
        Assert.Equal(1, Messages.GetMessage(ref msg, (IntPtr)0x100, 0, 0));
        Assert.Equal(0x400u, msg.message);
        Assert.Equal((IntPtr)2, msg.lParam);

        uint recipients = 0;
        Assert.True(Messages.BroadcastSystemMessage(0, ref recipients, 0x402, 0, 0) > 0);
        // GetMessage returns zero once this delayed post arrives, which is what ends the loop
        // below.
        var quit = Task.Delay(200).ContinueWith(_ => Messages.PostMessage(IntPtr.Zero, 0x0012, IntPtr.Zero, IntPtr.Zero));
        var receivers = new List<IntPtr>();
        while (Messages.GetMessage(ref msg, IntPtr.Zero, 0, 0) > 0)
            receivers.Add(msg.hwnd);
        Assert.True(await quit);
        // The broadcast reached each top-level window in file order, but no child window.
        Assert.Equal(new[] { 0x100, 0x200, 0x300, 0x400 }, receivers.ConvertAll(h => (int)h));

        IntPtr icon = IntPtr.Zero;
        Messages.SendAsyncProcDelegate callback = (hwnd, uMsg, dwData, lResult) => icon = lResult;
        Assert.True(Messages.SendMessageCallback((IntPtr)0x200, Messages.WM_GETICON, Messages.ICON_BIG, 0, callback, IntPtr.Zero));
        // The callback ran before SendMessageCallback returned, giving the icon value from the
        // Palette line.
        Assert.Equal((IntPtr)0x2002, icon);
        Assert.False(Messages.SendMessageCallback((IntPtr)0x999, Messages.WM_GETICON, Messages.ICON_BIG, 0, callback, IntPtr.Zero));
    }

    [Fact]
    public void ExpandsEnvironmentStringsAndRemovesArguments()
    {
        Environment.SetEnvironmentVariable("WIN32API_TEST_DIR", "/home/user");
        var text = new StringBuilder(64);
        // 26 is the expanded length plus the terminator: "/home/user" (10) + "\docs" (5) + " " (1)
        // + "%NO_SUCH%" (9) = 25, plus 1. The unknown variable is left as it is.
        Assert.Equal(26, WinShell.ExpandEnvironmentStrings(@"%WIN32API_TEST_DIR%\docs %NO_SUCH%", text, text.Capacity));
        Assert.Equal(@"/home/user\docs %NO_SUCH%", text.ToString());
        var small = new StringBuilder("old", 8);
        // When the 8-character buffer is too small, the needed size is still returned and the
        // buffer keeps its old text.
        Assert.Equal(26, WinShell.ExpandEnvironmentStrings(@"%WIN32API_TEST_DIR%\docs %NO_SUCH%", small, 8));
        Assert.Equal("old", small.ToString());

        var path = new StringBuilder("\"/opt/My App/app.exe\" -x 1", 64);
        WinShell.PathRemoveArgs(path);
        // The quotes keep the space inside the path from being taken as the start of the
        // arguments.
        Assert.Equal("\"/opt/My App/app.exe\"", path.ToString());
        path = new StringBuilder("/bin/ls  -l", 64);
        WinShell.PathRemoveArgs(path);
        // Both spaces before the argument are removed along with it.
        Assert.Equal("/bin/ls", path.ToString());
    }

    [Fact]
    public void ExtractsLoadsAndDestroysIcons()
    {
        // An .ico of two 16x16 32-bit images (no pixels set), and a file that is no icon.
        string ico = Path.Combine(Folder, "two.ico"), text = Path.Combine(Folder, "text.ico");
        using (var writer = new BinaryWriter(File.Create(ico)))
        {
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)2);
            for (int i = 0; i < 2; i++)
            {
                writer.Write((byte)16); writer.Write((byte)16); writer.Write((short)0);
                // Image size 40 + 1024 + 64 = 1128 bytes; both entries point at offset 38, past
                // the 6-byte header and two 16-byte entries, so they share one image.
                writer.Write((short)1); writer.Write((short)32); writer.Write(40 + 16 * 16 * 4 + 16 * 4); writer.Write(6 + 32);
            }
            // The height of 32 is twice the 16-pixel width, covering the colour image and its
            // mask.
            writer.Write(40); writer.Write(16); writer.Write(32); writer.Write((short)1); writer.Write((short)32);
            // The remaining 24 header bytes complete the 40 bytes, followed by zeroed pixel and
            // mask data.
            writer.Write(new byte[24 + 16 * 16 * 4 + 16 * 4]);
        }
        File.WriteAllText(text, "no icon");

        // Index -1 asks for the icon count; index 2 is past the last of the two icons and gives
        // zero.
        Assert.Equal((IntPtr)2, WinIcons.ExtractIcon(IntPtr.Zero, ico, -1));
        Assert.Equal(IntPtr.Zero, WinIcons.ExtractIcon(IntPtr.Zero, ico, 2));
        Assert.Equal(IntPtr.Zero, WinIcons.ExtractIcon(IntPtr.Zero, text, 0));
        IntPtr extracted = WinIcons.ExtractIcon(IntPtr.Zero, ico, 1), large = IntPtr.Zero, small = IntPtr.Zero, privateIcon = IntPtr.Zero;
        Assert.Equal((IntPtr)1, WinIcons.ExtractIconEx(ico, 0, ref large, ref small, 1));
        uint id = 0;
        Assert.Equal(1u, WinIcons.PrivateExtractIcons(ico, 1, 16, 16, ref privateIcon, ref id, 1, 0));
        Assert.Equal(0u, WinIcons.PrivateExtractIcons(text, 0, 16, 16, ref privateIcon, ref id, 1, 0));
        IntPtr loaded = (IntPtr)WinIcons.LoadImage(0, ico, (int)IMGTYPE.IMAGE_ICON, 0, 0, (int)IMGLOADOPTIONS.LR_LOADFROMFILE);
        Assert.Equal(0, WinIcons.LoadImage(0, ico, (int)IMGTYPE.IMAGE_CURSOR, 0, 0, (int)IMGLOADOPTIONS.LR_LOADFROMFILE));
        // Without LR_LOADFROMFILE the path is not read as a file, so nothing is loaded.
        Assert.Equal(0, WinIcons.LoadImage(0, ico, (int)IMGTYPE.IMAGE_ICON, 0, 0, 0));
        IntPtr application = WinIcons.LoadIcon(IntPtr.Zero, (IntPtr)32512);

        var icons = new[] { extracted, large, small, privateIcon, loaded, application };
        // Every call must have returned its own handle, so each can be destroyed exactly once: the
        // first DestroyIcon succeeds and a second one fails.
        Assert.Equal(icons.Length, new HashSet<IntPtr>(icons).Count);
        Assert.All(icons, h => Assert.True(WinIcons.DestroyIcon(h)));
        Assert.All(icons, h => Assert.False(WinIcons.DestroyIcon(h)));
    }

    [Fact]
    public void LoadsAndFreesLibraries()
    {
        // win32.dll is tried as libwin32.so, the stand-in beside the tests.
        string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "win32.dll");
        IntPtr library = DLLs.LoadLibraryEx(stub, IntPtr.Zero, 0);
        Assert.NotEqual(IntPtr.Zero, library);
        Assert.True(DLLs.FreeLibrary(library));
        Assert.Equal(IntPtr.Zero, DLLs.LoadLibrary("no-such-library.dll"));
        // A failed load leaves its error code for GetLastError.
        Assert.Equal(126, DLLs.GetLastError());
    }

    [Fact]
    public void ChecksConnectionsAndCanonicalizesUrls()
    {
        Assert.NotEqual(IntPtr.Zero, WinINet.InternetOpen("tests", 0, null, null, 0));
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint to build
        // the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        Assert.Equal(1, WinINet.InternetCheckConnection(url, 1, 0));
        listener.Stop();
        // Once the listener stops, the same URL no longer connects.
        Assert.Equal(0, WinINet.InternetCheckConnection(url, 1, 0));

        var canonical = new StringBuilder(64);
        int length = canonical.Capacity;
        WinINet.InternetCanonicalizeUrl("http://host/a b.html", canonical, ref length, 0);
        Assert.Equal("http://host/a%20b.html", canonical.ToString());
        Assert.Equal(22, length);
    }
}
