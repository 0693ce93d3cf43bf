/*
 * Prints two formatted resource messages and the sizes of two images. It then walks every
 * top-level window, printing its handle, title, state flags and big icon, followed by its child
 * windows. Last, it shows one environment-string expansion and one argument removal. The two
 * enumeration lambdas share the captured icon variable, which the reply callback fills.
 */
using System;
using System.Text;
using CD_Sync.Properties;
using Win32API;

// Prints some CD_Sync resources, then lists the desktop's windows through Win32API (over the
// stand-in in stubs/win32, whose windows come from the file that WIN32_STUB_WINDOWS names).
static class Program
{
    static string Title(IntPtr hWnd)
    {
        // Capacity is the reported length plus one, leaving room for the terminating character
        // GetWindowText writes; passing Capacity as the limit keeps the copy inside the buffer.
        var title = new StringBuilder(Windows.GetWindowTextLength(hWnd) + 1);
        Windows.GetWindowText(hWnd, title, title.Capacity);
        return title.ToString();
    }

    static void Main()
    {
        Console.WriteLine(Resources.msgExportSuccessful, 3, "ExportedImages.xml");
        Console.WriteLine(Resources.msgImportSuccessful, "/media/cdrom");
        Console.WriteLine("back_32x32x32: {0}, main_icon: {1}", Resources.back_32x32x32.Size, Resources.main_icon.Size);

        IntPtr icon = IntPtr.Zero;
        Messages.SendAsyncProcDelegate reply = (hWnd, uMsg, dwData, lResult) => icon = lResult;
        Windows.WndEnumProcDelegate printChild = (hWnd, lParam) =>
        {
            Console.WriteLine("    child 0x{0:X} \"{1}\"", (long)hWnd, Title(hWnd));
            return true;
        };
        Windows.WndEnumProcDelegate printWindow = (hWnd, lParam) =>
        {
            // Reset for each window so that a window which sends no reply prints zero rather than
            // the previous window's icon.
            icon = IntPtr.Zero;
            Messages.SendMessageCallback(hWnd, Messages.WM_GETICON, Messages.ICON_BIG, 0, reply, IntPtr.Zero);
            Console.WriteLine("0x{0:X} \"{1}\" visible={2} minimized={3} app={4} tool={5} popup={6} icon=0x{7:X}",
                (long)hWnd, Title(hWnd), Windows.IsWindowVisible(hWnd), Windows.IsIconic(hWnd),
                Windows.IsAppWindow(hWnd), Windows.IsToolWindow(hWnd), Windows.IsPopUpWindow(hWnd), (long)icon);
            Windows.EnumChildWindows(hWnd, printChild, 0);
            return true;
        };
        Windows.EnumWindows(printWindow, 0);

        var expanded = new StringBuilder(260);
        WinShell.ExpandEnvironmentStrings(@"%HOME%\docs", expanded, expanded.Capacity);
        Console.WriteLine(expanded);
        var path = new StringBuilder("\"/opt/My App/app.exe\" -x 1", 260);
        WinShell.PathRemoveArgs(path);
        Console.WriteLine(path);
    }
}
