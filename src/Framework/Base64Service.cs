/*
 * Handles images carried as Base64 text. It decodes images and saves them under a folder set in
 * the tenant's configuration, reads files, URLs or streams back into Base64, and re-encodes
 * sideways or mirrored JPEGs upright. StripHeader runs first on each incoming Base64 string. The
 * file extension and the rotation both come from the image bytes as SkiaSharp's SKCodec reads
 * them, never from a header or a name. The folder lookup goes through
 * IConfigurationBuilderProvider, so it reads the owner's dev configuration layers.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SkiaSharp;
using CYTANIX.PF.Utilities.Services;

namespace CYTANIX.PF.Utilities.Service
{
    /// <summary>
    /// Base64 图片：保存、读取与按 EXIF 方向转正
    /// </summary>
    public class Base64Service(IConfigurationBuilderProvider configurationBuilderService, IHttpContextAccessor accessor, IHttpClientFactory httpClientFactory)
    {
        /// <summary>
        /// 解码后保存到配置项 settingKey 指定的目录下的 {ownerId} 子目录
        /// </summary>
        public async Task<string> Base64ToFileAndSaveAsync(string settingKey, string ownerId, string base64)
        {
            // sysId and provider are null, so only the base and owner-level dev.json layers are
            // merged, and settingKey must name a virtual (~/) or physical folder there.
            var config = configurationBuilderService.GetConfigurationDevProvider(ownerId, null, null, accessor, null);
            var folder = PhyPathUtil.ConvertVirToPhyPath(config.GetValue<string>(settingKey));
            var bytes = Convert.FromBase64String(StripHeader(base64));
            // The result is {folder}/{ownerId or _}/{local yyyyMMdd}/{32 hex chars}{ext}, e.g.
            // .../o1/<day>/<guid>.png for PNG bytes; a new GUID per call keeps names from
            // colliding.
            var path = Path.Combine(folder, ownerId ?? "_", $"{DateTime.Now:yyyyMMdd}", Guid.NewGuid().ToString("N") + Extension(bytes));
            // Creates the owner and day folders on first use and leaves existing folders as they
            // are.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.WriteAllBytesAsync(path, bytes);
            // Returns the physical file path, not a virtual path.
            return path;
        }

        public string ConvertBase64FromImage(string pathOrUrl)
        {
            if (pathOrUrl.StartsWith("http://") || pathOrUrl.StartsWith("https://"))
            {
                // Downloads the whole body into memory before encoding it.
                return Convert.ToBase64String(httpClientFactory.CreateClient().GetByteArrayAsync(pathOrUrl).Result);
            }
            return Convert.ToBase64String(File.ReadAllBytes(PhyPathUtil.ConvertVirToPhyPath(pathOrUrl)));
        }

        public string ConvertBase64FromImage(Stream stream)
        {
            // Rewinds first, so the whole stream is encoded whatever its current position; the
            // stream must therefore be seekable.
            stream.Position = 0;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return Convert.ToBase64String(memory.ToArray());
        }

        /// <summary>
        /// JPEG 按 EXIF 方向转正后重新编码；其他图片原样返回
        /// </summary>
        public string ConvertBase64FromImageOrientation(string base64)
        {
            var bytes = Convert.FromBase64String(StripHeader(base64));
            using var codec = SKCodec.Create(new MemoryStream(bytes));
            // Returns the input unchanged, header included, when the bytes cannot be decoded, are
            // not JPEG, or already have the normal TopLeft orientation.
            if (codec == null || codec.EncodedFormat != SKEncodedImageFormat.Jpeg || codec.EncodedOrigin == SKEncodedOrigin.TopLeft)
            {
                return base64;
            }
            using var bitmap = SKBitmap.Decode(codec);
            var origin = codec.EncodedOrigin;
            // EXIF origins from LeftTop upward are the four quarter-turn cases, so width and
            // height swap; e.g. a 4000x3000 RightTop photo is drawn onto a 3000x4000 bitmap.
            var swap = origin >= SKEncodedOrigin.LeftTop;
            using var rotated = new SKBitmap(swap ? bitmap.Height : bitmap.Width, swap ? bitmap.Width : bitmap.Height);
            using (var canvas = new SKCanvas(rotated))
            {
                // The matrix maps every source pixel into the rotated or mirrored target, so
                // drawing at 0,0 fills the new bitmap exactly.
                canvas.SetMatrix(OriginMatrix(origin, bitmap.Width, bitmap.Height));
                canvas.DrawBitmap(bitmap, 0, 0);
            }
            // Re-encoded at quality 95 and returned without any data-URL header, even when the
            // input had one.
            using var data = rotated.Encode(SKEncodedImageFormat.Jpeg, 95);
            return Convert.ToBase64String(data.ToArray());
        }

        /// <summary>
        /// SKMatrix arguments are scaleX, skewX, transX, skewY, scaleY, transY and the perspective
        /// row. Worked case RightTop with w=4000, h=3000: x' = -y + 3000 and y' = x, so source
        /// (0,0) lands at (3000,0), a quarter turn clockwise. TopRight mirrors horizontally,
        /// BottomRight turns 180 degrees, BottomLeft mirrors vertically, LeftTop transposes,
        /// RightBottom transposes across the other diagonal, and the fallback, reached by
        /// LeftBottom, turns a quarter counter-clockwise.
        /// </summary>
        private static SKMatrix OriginMatrix(SKEncodedOrigin origin, int w, int h)
        {
            return origin switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
                SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
                _ => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1)
            };
        }

        private static string StripHeader(string base64)
        {
            // Cuts everything up to and including "base64," (7 characters), so
            // "data:image/png;base64,xyz" becomes "xyz". It then turns spaces back into '+', which
            // form encoding can change into spaces.
            var i = base64.IndexOf("base64,", StringComparison.Ordinal);
            return (i >= 0 ? base64.Substring(i + 7) : base64).Replace(" ", "+");
        }

        private static string Extension(byte[] bytes)
        {
            // Detects the format from the bytes; bytes that cannot be decoded give a null codec
            // and fall through to ".img".
            using var codec = SKCodec.Create(new MemoryStream(bytes));
            return codec?.EncodedFormat switch
            {
                SKEncodedImageFormat.Jpeg => ".jpg",
                SKEncodedImageFormat.Png => ".png",
                SKEncodedImageFormat.Bmp => ".bmp",
                SKEncodedImageFormat.Gif => ".gif",
                SKEncodedImageFormat.Webp => ".webp",
                _ => ".img"
            };
        }
    }
}
