using System.Reflection;
using IV_Play;
using Vortice.DXGI;

namespace IV_Play.Tests
{
    /// <summary>
    /// The list as GameList draws it through the Direct2D stand-in, read back from the swap
    /// chain's back buffer.
    /// </summary>
    public class RendererTests
    {
        [Fact]
        public void Render_PutsTheSelectedRowsHighlightAndTextWhereTheLayoutPutsThem()
        {
            using (var env = new TestEnvironment())
            {
                // A one-colour background, so every pixel the list leaves alone has that colour.
                string background = Path.Combine(env.EmulatorDir, "bkground", "bk01.png");
                SettingsManager.bkground_image = background;
                Color backdrop;
                using (var image = new Bitmap(background)) backdrop = image.GetPixel(0, 0);

                env.RunMainForm(async form =>
                {
                    var gl = form.GetGameListControl();
                    gl.NavigateTo(0);
                    await TestEnvironment.WaitUntil(() => gl.SelectedRow == 0);
                    gl.Render();

                    var swapChain = (IDXGISwapChain1)typeof(GameList).GetField("_swapChain", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gl);
                    using (var frame = new Bitmap(swapChain.BackBuffer))
                    {
                        int rowHeight = gl.RowHeight;
                        // Left of the icons, row 0 is the highlight laid over the background, row 1 is not.
                        var highlight = gl.Focused ? SystemColors.Highlight : SystemColors.ControlDark;
                        var selected = Blend(backdrop, highlight, SettingsManager.selection_transparency_percent / 100f);
                        AssertNear(selected, frame.GetPixel(3, rowHeight / 2));
                        AssertNear(backdrop, frame.GetPixel(3, rowHeight + rowHeight / 2));

                        // The selected row's text, in the highlight text colour, starts right of its
                        // enlarged icon.
                        int textLeft = SettingsManager.gamelist_offset_parent + (int)SettingsManager.icon_size_large + 5;
                        int textPixels = 0;
                        for (int x = textLeft; x < textLeft + 200; x++)
                            for (int y = 0; y < rowHeight; y++)
                                if (Distance(frame.GetPixel(x, y), SystemColors.HighlightText) < Distance(frame.GetPixel(x, y), selected) / 2)
                                    textPixels++;
                        Assert.True(textPixels > 20, $"{textPixels} text pixels in row 0");
                    }
                });
            }
        }

        private static Color Blend(Color under, Color over, float alpha) => Color.FromArgb(
            (int)Math.Round(under.R + (over.R - under.R) * alpha),
            (int)Math.Round(under.G + (over.G - under.G) * alpha),
            (int)Math.Round(under.B + (over.B - under.B) * alpha));

        private static int Distance(Color a, Color b) => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);

        private static void AssertNear(Color expected, Color actual) =>
            Assert.True(Distance(expected, actual) <= 6, $"expected {expected}, got {actual}");
    }
}
