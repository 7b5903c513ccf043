/*
 * Calls two private conversion methods of Program by reflection: one turns receipt HTML into plain
 * text lines, the other turns a bitmap into an ESC/POS raster print job.
 */
using System.Drawing;
using Xunit;

namespace EvvaNo.Tests
{
    public class ReceiptTests
    {
        [Fact]
        public void ReceiptTextWrapsAlignsAndDecodes()
        {
            var text = (string)Client.Call("HtmlToReceiptText",
                "<table><tr><td>Extra large hazelnut latte with oat milk and caramel</td><td>149.99</td></tr>" +
                "<tr><td align=\"right\">Thank you</td></tr>" +
                "<tr><td style=\"text-align: center\">Fish &amp; Chips &lt;3</td></tr></table>")!;
            // Every line is 48 characters: 11 + 31 spaces + 6 for the priced row, 39 + 9 for the
            // right-aligned one, and (48 − 15) / 2 rounded down gives 16 leading spaces for the
            // centred one.
            Assert.Equal(new[]
            {
                "Extra large hazelnut latte with oat milk",
                "and caramel" + new string(' ', 31) + "149.99",
                new string(' ', 39) + "Thank you",
                new string(' ', 16) + "Fish & Chips <3",
            }, text.Split('\n'));
        }

        [Fact]
        public void RasterPacksOpaqueDarkDotsMostSignificantBitFirst()
        {
            using var bmp = new Bitmap(10, 2);
            bmp.SetPixel(0, 0, Color.Black);
            bmp.SetPixel(1, 0, Color.FromArgb(100, 0, 0, 0));   // too transparent to print
            bmp.SetPixel(2, 0, Color.FromArgb(200, 200, 200));  // too light to print
            bmp.SetPixel(9, 1, Color.FromArgb(40, 40, 40));
            var job = (byte[])Client.Call("BitmapToEscPosRaster", bmp)!;
            // Ten pixels round up to 2 bytes per row. Pixel 0 of row 0 gives 0x80, and pixel 9 of
            // row 1 is bit 1 of the second byte, 0x40.
            Assert.Equal(new byte[]
            {
                27, 64,
                29, 118, 48, 0, 2, 0, 2, 0,
                0x80, 0x00,
                0x00, 0x40,
                10, 10, 10, 29, 86, 0,
            }, job);
        }
    }
}
