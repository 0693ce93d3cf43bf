/*
 * Checks the generated resources through reflection. Every string property must be non-empty, and
 * the export message must place its two format arguments. Every bitmap must have the size its name
 * implies, and main_icon must be an Icon.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using CD_Sync.Properties;
using Xunit;

public class ResourcesTests
{
    static PropertyInfo[] Properties(System.Type type)
    {
        // Asks for non-public static properties because the generated Resources members are not
        // public, then keeps those whose type is exactly the one given.
        return typeof(Resources).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(p => p.PropertyType == type).ToArray();
    }

    [Fact]
    public void EveryStringHasTextAndMessagesFormat()
    {
        var strings = Properties(typeof(string));
        Assert.Equal(63, strings.Length);
        Assert.All(strings, p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(null)), p.Name));
        Assert.Equal("Exported 3 images to a.xml.", string.Format(Resources.msgExportSuccessful, 3, "a.xml"));
    }

    [Fact]
    public void EveryImageHasTheSizeItsNameGives()
    {
        var bitmaps = Properties(typeof(Bitmap));
        Assert.Equal(76, bitmaps.Length);
        foreach (var p in bitmaps)
        {
            // FillDownHS and FillRightHS are 16x16; blankcd, RAMDisk and removableDrive 32x32.
            var size = Regex.Match(p.Name, @"_(\d+)x(\d+)x32");
            int side = p.Name.StartsWith("Fill") ? 16 : 32;
            // For back_32x32x32 the match yields 32 by 32; a name without the pattern falls back
            // to 16 by 16 if it starts with Fill, otherwise 32 by 32.
            var expected = size.Success ? new Size(int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value)) : new Size(side, side);
            Assert.Equal(expected, ((Bitmap)p.GetValue(null)).Size);
        }
        Assert.IsType<Icon>(Resources.main_icon);
    }
}
