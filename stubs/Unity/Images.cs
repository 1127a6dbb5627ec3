// Stand-in for UnityEngine's images: Texture, Texture2D (keeps its pixels, bottom row first as Unity
// does; PNG and JPG decoded and PNG encoded through System.Drawing), TextureFormat, Sprite,
// RenderTexture (keeps pixels; RenderTexture.active), Graphics.Blit (scales) and U2D.SpriteAtlas.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        // Bilinear sample between texel centres, u and v from 0 to 1 across the texture.
        internal Color Sample(float u, float v)
        {
            float fx = Mathf.Clamp(u * width - 0.5f, 0, width - 1), fy = Mathf.Clamp(v * height - 0.5f, 0, height - 1);
            int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            float tx = fx - x0, ty = fy - y0;
            Color Mix(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
            return Mix(Mix(pixels[y0 * width + x0], pixels[y0 * width + x1], tx), Mix(pixels[y1 * width + x0], pixels[y1 * width + x1], tx), ty);
        }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public partial class Texture2D : Texture
    {
        readonly bool noAlpha;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The mipChain argument is ignored and no mip levels exist in this stub, while Unity
        /// builds a mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            noAlpha = textureFormat == TextureFormat.RGB24;
        }

        public bool LoadImage(byte[] data)
        {
            Bitmap bitmap;
            try { bitmap = new Bitmap(new MemoryStream(data)); }
            catch (ArgumentException) { return false; }
            using (bitmap)
            {
                Resize(bitmap.Width, bitmap.Height);
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int[] argb = new int[width * height];
                for (int y = 0; y < height; y++)
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, argb, (height - 1 - y) * width, width);
                bitmap.UnlockBits(bits);
                for (int i = 0; i < argb.Length; i++)
                    pixels[i] = new Color32((byte)(argb[i] >> 16), (byte)(argb[i] >> 8), (byte)argb[i], (byte)(argb[i] >> 24));
            }
            return true;
        }

        public byte[] EncodeToPNG()
        {
            CheckReadable();
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                int[] argb = new int[width * height];
                for (int i = 0; i < argb.Length; i++)
                {
                    Color32 c = pixels[i];
                    argb[i] = c.a << 24 | c.r << 16 | c.g << 8 | c.b;
                }
                for (int y = 0; y < height; y++)
                    Marshal.Copy(argb, (height - 1 - y) * width, bits.Scan0 + y * bits.Stride, width);
                bitmap.UnlockBits(bits);
                MemoryStream stream = new MemoryStream();
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels needs " + pixels.Length + " colours, got " + colors.Length);
            for (int i = 0; i < colors.Length; i++)
                pixels[i] = noAlpha ? new Color(colors[i].r, colors[i].g, colors[i].b, 1) : colors[i];
        }

        // Copies from RenderTexture.active, as the GPU read-back does.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active RenderTexture this stub fails on the null reference, while Unity
            // reads from the screen in that case.
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        /// <summary>
        /// Unity uploads the pixels to the GPU here, but this stub has nothing to upload and
        /// ignores updateMipmaps. Only makeNoLongerReadable has an effect, and once it is set,
        /// GetPixels and EncodeToPNG throw.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            readable &= !makeNoLongerReadable;
        }

        void CheckReadable()
        {
            if (!readable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped, unlike Unity, whose sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depth argument is ignored and Create below does nothing, since the pixels already
        /// exist here, while Unity allocates the texture on the GPU.
        /// </summary>
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public void Create() { }
        public void Release() => Resize(width, height);
    }

    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }
}

namespace UnityEngine.U2D
{
    public partial class SpriteAtlas : Object { }
}
