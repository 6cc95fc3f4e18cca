/*
 * Writes small red-and-blue images with System.Drawing and runs each image function by name
 * through Call. It then reloads the file the function wrote and checks its format, size and
 * colours. The folder field is set each time xUnit builds an instance, which it does for every
 * test.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;
using static Calls;

public class ImageTests
{
    private readonly string folder = Folder();

    /// <summary>A 40x20 image, red on its left half and blue on its right, saved in format.</summary>
    private string MakeImage(string name, ImageFormat format)
    {
        string path = Path.Combine(folder, name);
        using (Bitmap bitmap = new Bitmap(40, 20))
        {
            // The left 20 columns are red and the right 20 blue, so a rotation or flip changes
            // which colour sits in each corner.
            for (int x = 0; x < 40; x++)
                for (int y = 0; y < 20; y++)
                    bitmap.SetPixel(x, y, x < 20 ? Color.Red : Color.Blue);
            bitmap.Save(path, format);
        }
        return path;
    }

    private static Bitmap Load(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        {
            return new Bitmap(stream);
        }
    }

    private static void AssertPng(string path, int width, int height)
    {
        // Every PNG file starts with the byte 0x89 followed by the letters "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(path).Take(4).ToArray());
        using (Bitmap bitmap = Load(path))
        {
            Assert.Equal(new Size(width, height), bitmap.Size);
            // Pixels two in from opposite corners are far from the colour seam and the edges, so
            // scaling does not blend their colours.
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(2, 2).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(width - 3, height - 3).ToArgb());
        }
    }

    [Fact]
    public void ImageToPNG1WritesAPngBesideTheInput()
    {
        string input = MakeImage("in.bmp", ImageFormat.Bmp);
        Assert.Equal(0, Call("ImageToPNG1", input));
        // The output keeps the input's folder and base name, with the extension replaced by
        // ".PNG": in.bmp becomes in.PNG.
        AssertPng(Path.Combine(folder, "in.PNG"), 40, 20);
    }

    [Fact]
    public void ImageToPNG2WritesTheNamedFile()
    {
        string output = Path.Combine(folder, "out.png");
        Assert.Equal(0, Call("ImageToPNG2", MakeImage("in.jpg", ImageFormat.Jpeg), output));
        using (Bitmap bitmap = Load(output))
        {
            Assert.Equal(new Size(40, 20), bitmap.Size);
            // JPEG is lossy, so only size and format are checked, not colours.
            Assert.Equal(ImageFormat.Png, bitmap.RawFormat);
        }
    }

    [Fact]
    public void ImageToPNG3ScalesToTheResolution()
    {
        string output = Path.Combine(folder, "out.png");
        Assert.Equal(0, Call("ImageToPNG3", MakeImage("in.png", ImageFormat.Png), output, 144));
        // A resolution of 144 turns 40x20 into 60x30, a factor of 1.5.
        AssertPng(output, 60, 30);
    }

    [Fact]
    public void SaveThumbnailScalesByPercentage()
    {
        string output = Path.Combine(folder, "thumb.png");
        Assert.Equal(0, Call("SaveThumbnail", MakeImage("in.png", ImageFormat.Png), output, 50));
        // 50 percent of 40x20 is 20x10.
        AssertPng(output, 20, 10);
    }

    [Fact]
    public void SaveThumbnailPixScalesToTheWidth()
    {
        string output = Path.Combine(folder, "thumb.png");
        Assert.Equal(0, Call("SaveThumbnailPix", MakeImage("in.png", ImageFormat.Png), output, 10));
        // A width of 10 keeps the 2:1 ratio, so the height is 10 * 20 / 40 = 5.
        AssertPng(output, 10, 5);
        // Under one percent of the width the height still keeps the ratio.
        string wide = Path.Combine(folder, "wide.png");
        using (Bitmap bitmap = new Bitmap(1000, 500))
            bitmap.Save(wide, ImageFormat.Png);
        // From 1000x500 at width 5, the exact height 5 * 500 / 1000 = 2.5 comes out as 2.
        Assert.Equal(0, Call("SaveThumbnailPix", wide, output, 5));
        using (Bitmap bitmap = Load(output))
            Assert.Equal(new Size(5, 2), bitmap.Size);
    }

    [Theory]
    [InlineData(0, RotateFlipType.RotateNoneFlipNone)]
    [InlineData(1, RotateFlipType.Rotate90FlipNone)]
    [InlineData(2, RotateFlipType.Rotate180FlipNone)]
    [InlineData(3, RotateFlipType.Rotate270FlipNone)]
    [InlineData(4, RotateFlipType.RotateNoneFlipX)]
    [InlineData(5, RotateFlipType.Rotate90FlipX)]
    [InlineData(6, RotateFlipType.Rotate180FlipX)]
    [InlineData(7, RotateFlipType.Rotate270FlipX)]
    [InlineData(8, RotateFlipType.RotateNoneFlipY)]
    [InlineData(9, RotateFlipType.Rotate90FlipY)]
    [InlineData(10, RotateFlipType.Rotate180FlipY)]
    [InlineData(11, RotateFlipType.Rotate270FlipY)]
    [InlineData(12, RotateFlipType.RotateNoneFlipXY)]
    [InlineData(13, RotateFlipType.Rotate90FlipXY)]
    [InlineData(14, RotateFlipType.Rotate180FlipXY)]
    [InlineData(15, RotateFlipType.Rotate270FlipXY)]
    public void RotateFlipAppliesEachCode(int code, RotateFlipType expected)
    {
        string input = MakeImage("in.png", ImageFormat.Png);
        string output = Path.Combine(folder, "turned.png");
        Assert.Equal(0, Call("RotateFlip", input, output, code));
        using (Bitmap want = Load(input))
        using (Bitmap got = Load(output))
        {
            // Codes 0 to 15 follow RotateFlipType's names in order. Codes 8 to 15 repeat earlier
            // transforms; for example, RotateNoneFlipY has the same value as Rotate180FlipX. So
            // the expected picture comes from applying that enum value to the input itself.
            want.RotateFlip(expected);
            // The size separates 90 and 270 degree turns from the others, and the two top corners
            // show where each colour ended up.
            Assert.Equal(want.Size, got.Size);
            Assert.Equal(want.GetPixel(0, 0).ToArgb(), got.GetPixel(0, 0).ToArgb());
            Assert.Equal(want.GetPixel(want.Width - 1, 0).ToArgb(), got.GetPixel(got.Width - 1, 0).ToArgb());
        }
    }

    [Fact]
    public void EncoderHelperSavesA24BitPng()
    {
        string output = Path.Combine(folder, "encoded.png");
        Assert.Equal(0, Call("EncoderHelper", MakeImage("in.bmp", ImageFormat.Bmp), output));
        AssertPng(output, 40, 20);
        using (Bitmap bitmap = Load(output))
        {
            // Reloading shows that the 24-bit pixel format survived PNG encoding.
            Assert.Equal(PixelFormat.Format24bppRgb, bitmap.PixelFormat);
        }
    }

    [Fact]
    public unsafe void NoInputNameOrAMissingFileWritesNothing()
    {
        string output = Path.Combine(folder, "out.png");
        // Module1 is called directly so that a null name with length 0 can be passed. A missing
        // name or an unreadable input file returns 1.
        Assert.Equal(1, Module1.ImageToPNG1(null, 0));
        Assert.Equal(1, Module1.ImageToPNG2(Host.In(output), Host.Len(output), null, 0));
        Assert.Equal(1, Module1.SaveThumbnail(null, 0, Host.In(output), Host.Len(output), 50));
        string missing = Path.Combine(folder, "missing.bmp");
        Assert.Equal(1, Call("ImageToPNG2", missing, output));
        Assert.Equal(1, Call("SaveThumbnail", missing, output, 50));
        Assert.Equal(1, Call("RotateFlip", missing, output, 1));
        // None of the failing calls may have created the output file.
        Assert.False(File.Exists(output));
    }
}
