// Unity engine stand-in: Texture, Texture2D (pixels kept on the CPU), RenderTexture, Cubemap and Sprite.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        // A colour as the format stores it: 8-bit channels are rounded to 1/255, RGB24 has no alpha, RGBAHalf keeps halves.
        internal static Color Store(Color c, TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.RGBAHalf: return new Color((float)(Half)c.r, (float)(Half)c.g, (float)(Half)c.b, (float)(Half)c.a);
                case TextureFormat.RGB24: { Color32 q = c; return new Color(q.r / 255f, q.g / 255f, q.b / 255f, 1f); }
                default: return (Color32)c;
            }
        }

        internal static int Wrap(int value, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Clamp: return Math.Clamp(value, 0, size - 1);
                case TextureWrapMode.MirrorOnce: return Math.Clamp(value < 0 ? -value - 1 : value, 0, size - 1);
                case TextureWrapMode.Mirror:
                {
                    int period = ((value % (2 * size)) + 2 * size) % (2 * size);
                    return period < size ? period : 2 * size - 1 - period;
                }
                default: return ((value % size) + size) % size;
            }
        }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        internal TextureFormat format;
        internal bool mipChain, linear, readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.mipChain = mipChain;
            this.linear = linear;
            Resize(width, height, textureFormat);
        }

        internal void Resize(int newWidth, int newHeight, TextureFormat newFormat)
        {
            if (newWidth <= 0 || newHeight <= 0) throw new ArgumentException("Texture dimensions must be positive: " + newWidth + "x" + newHeight);
            width = newWidth;
            height = newHeight;
            format = newFormat;
            pixels = new Color[newWidth * newHeight];
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            pixels[Wrap(y, height, wrapMode) * width + Wrap(x, width, wrapMode)] = Store(color, format);
        }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(colors[i], format);
        }
        /// <summary>
        /// The pixel array already is the texture's content, so Apply only marks it unreadable when
        /// asked. Unity's Apply uploads the changed pixels to the GPU and rebuilds the mipmaps when
        /// updateMipmaps is set.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }

        // Copies a rectangle of RenderTexture.active (both bottom-left origin) to (destX, destY) in this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture active = RenderTexture.active;
            if (!active) throw new InvalidOperationException("ReadPixels needs RenderTexture.active: the stand-in has no screen to read.");
            CheckReadable();
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            Color[] from = active.Pixels;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                if (fx < 0 || fy < 0 || fx >= active.width || fy >= active.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                pixels[ty * width + tx] = Store(from[fy * active.width + fx], format);
            }
        }

        internal Color[] Pixels => pixels;
        private void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }
        internal override void OnCloned(Object original) => pixels = (Color[])pixels.Clone();
    }

    public class RenderTexture : Texture
    {
        private Color[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        // Created on first use and again after Release, cleared, as the GPU surface would be.
        internal Color[] Pixels => pixels ??= new Color[width * height];
        public void Release() => pixels = null;
        internal override void OnCloned(Object original) => pixels = (Color[])pixels?.Clone();
    }

    public sealed class Cubemap : Texture
    {
        private Color[][] faces = new Color[6][];
        private readonly TextureFormat format;
        private readonly bool mipChain;
        private bool readable = true;

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            this.width = height = width;
            format = textureFormat;
            this.mipChain = mipChain;
            for (int i = 0; i < 6; i++) faces[i] = new Color[width * width];
        }

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel = 0)
        {
            if (!readable) throw new InvalidOperationException("Cubemap '" + name + "' is not readable.");
            if (face == CubemapFace.Unknown) throw new ArgumentException("Unknown cubemap face.");
            if (miplevel != 0) throw new ArgumentOutOfRangeException(nameof(miplevel), "The engine stand-in keeps mip level 0 only.");
            Color[] target = faces[(int)face];
            if (colors == null || colors.Length < target.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < target.Length; i++) target[i] = Store(colors[i], format);
        }
        /// <summary>
        /// As with Texture2D.Apply here, nothing is uploaded and no mipmaps are built.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
        internal override void OnCloned(Object original) => faces = Array.ConvertAll(faces, f => (Color[])f.Clone());
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle lies outside the texture.");
            // The pivot argument is dropped, and the sprite keeps no pivot, pixels-per-unit or
            // bounds. Unity's Sprite.Create stores the pivot relative to the rect and uses 100
            // pixels per unit by default.
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
