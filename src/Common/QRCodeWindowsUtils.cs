using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace v2rayN.Common;

public static class QRCodeWindowsUtils
{
    /// <summary>QR image of the text, or null for empty text.</summary>
    public static ImageSource? GetQRCode(string? content)
    {
        if (string.IsNullOrEmpty(content)) return null;
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
