/*
 * Provides GDI+ helpers for cropping, opacity, tinting, integer Gaussian blur on locked 32bpp ARGB
 * buffers, colour arithmetic, and text and image layout with drop shadows. Each shadow takes the
 * same path: the text or image is drawn into a padded bitmap in the shadow colour, blurred by
 * ApplyKernelBlur with a kernel from GetGaussianKernel, and drawn with its alpha scaled through a
 * ColorMatrix. DrawAlignedText positions an image, draws its shadow, narrows the text rectangle,
 * and then hands the text to DrawStringWithShadow. The static constructor must fill the clamp
 * table before any blur runs, and kernels are cached by radius across calls. ColorToHex and
 * ParseColor convert colours to and from names or #RRGGBB(AA) strings.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DeployLX.Licensing.Limits
{
 /// <summary>
 /// Holds only static members; the private constructor keeps it from being instantiated.
 /// </summary>
 internal sealed class ImageEffects
 {
  /// <summary>
  /// Cache of Gaussian kernels keyed by the float radius passed to GetGaussianKernel; entries are
  /// added under a lock, read without one, and never removed.
  /// </summary>
  private static readonly HybridDictionary KernelCache = new HybridDictionary(64);
  /// <summary>
  /// Template for a 5x5 identity colour matrix; callers wrap it in a new ColorMatrix and then set
  /// only element [3,3], the alpha scale.
  /// </summary>
  private static readonly float[][] IdentityMatrix = new float[5][] { new float[5] { 1, 0, 0, 0, 0 }, new float[5] { 0, 1, 0, 0, 0 }, new float[5] { 0, 0, 1, 0, 0 }, new float[5] { 0, 0, 0, 1, 0 }, new float[5] { 0, 0, 0, 0, 1 } };
  
  // Clamp table
  static readonly byte[] ClampTable = new byte[768];

  private ImageEffects() {
  }
  
  /// <summary>
  /// Fills ClampTable so entry i holds i - 255 clamped to 0..255; ApplyKernelBlur pins a pointer at
  /// entry 255, so clamp[v] yields v clamped for v from -255 to 512, e.g. clamp[-10] reads entry
  /// 245 and gives 0, and clamp[300] reads entry 555 and gives 255.
  /// </summary>
  static ImageEffects() {
   for (int index = 0; index < 768; index++) {
    int value = index - 255;
    ClampTable[index] = (byte)(value < 0 ? 0 : (value > 255 ? 255 : value));
   }
  }

  /// <summary>
  /// Returns a copy of the given rectangle of source; a rectangle covering the whole bitmap goes
  /// through Clone, which keeps the source's own format instead of format.
  /// </summary>
  public static Bitmap CropBitmap(Bitmap source, Rectangle area, PixelFormat format) {
   if (area.X == 0 && area.Y == 0 && area.Width == source.Width && area.Height == source.Height)
    return source.Clone() as Bitmap;
   
   // Pixel units map area one-to-one onto the new bitmap's origin, so no scaling takes place.
   Bitmap result = new Bitmap(area.Width, area.Height, format);
   try {
    using (Graphics graphics = Graphics.FromImage(result)) {
     graphics.DrawImage(source, new Rectangle(0, 0, area.Width, area.Height), area, GraphicsUnit.Pixel);
    }
   } catch {
    // Any drawing failure is swallowed: the partly drawn bitmap is disposed and the caller gets
    // null instead of an exception.
    if (result != null) result.Dispose();
    result = null;
   }
   return result;
  }

  /// <summary>
  /// Returns a new 32bpp ARGB copy of image with every pixel's alpha multiplied by opacity / 255;
  /// e.g. 128 scales alpha by about 0.502 and 255 leaves it unchanged. The caller owns the result.
  /// </summary>
  public static Bitmap ApplyOpacity(Image image, int opacity) {
   Bitmap result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
   ColorMatrix matrix = new ColorMatrix(IdentityMatrix);
   
   using (ImageAttributes attributes = new ImageAttributes()) {
    // Element [3,3] is the alpha-to-alpha coefficient of a GDI+ colour matrix.
    matrix[3, 3] = opacity / 255F;
    attributes.ClearColorMatrix();
    attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
    
    using (Graphics graphics = Graphics.FromImage(result)) {
     graphics.DrawImage(image, new Rectangle(0, 0, result.Width, result.Height), 0, 0, result.Width, result.Height, GraphicsUnit.Pixel, attributes);
    }
   }
   return result;
  }

  /// <summary>
  /// Replaces the RGB of every pixel with color's RGB and keeps a shape from the source alpha. With
  /// copy true the result is a new bitmap the caller owns; with copy false the source is rewritten
  /// in place and the method returns null, so callers keep using source.
  /// </summary>
  public static unsafe Bitmap ApplyColorTint(Bitmap source, Color color, bool copy) {
   Bitmap result = null;
   BitmapData sourceData = null, resultData = null;
   try {
    if (copy) {
     result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
     sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
     resultData = result.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
    } else {
     sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
     // In-place mode reads and writes the same locked buffer.
     resultData = sourceData;
    }
    
    int* sourcePixels = (int*)sourceData.Scan0.ToPointer();
    int* resultPixels = (int*)resultData.Scan0.ToPointer();
    // Stride is in bytes; shifting by 2 converts it to 32-bit pixels per row, the step both
    // pointers take after each row.
    int rowPixels = sourceData.Stride >> 2;
    int tint = (color.R << 16) | (color.G << 8) | color.B;
    // An opaque tint keeps each pixel's alpha as it is; otherwise the source alpha bits are ANDed
    // with color.A, e.g. A = 0x80 turns source alpha 0xFF into 0x80 but source alpha 0x7F into 0.
    int alphaMask = (color.A == 255 ? unchecked((int)0xFF000000) : (color.A << 24));
    
    int height = source.Height, width = source.Width;
    for (int y = 0; y < height; y++) {
     for (int x = 0; x < width; x++) {
      // Reading as int treats each pixel as 0xAARRGGBB, which matches the locked Format32bppArgb
      // layout.
      resultPixels[x] = (sourcePixels[x] & alphaMask) | tint;
     }
     sourcePixels += rowPixels;
     resultPixels += rowPixels;
    }
   } catch (Exception) {
    // On failure a copied result is unlocked and disposed before rethrowing; resultData is cleared
    // so finally does not unlock it a second time.
    if (result != null) {
     if (resultData != null) {
      result.UnlockBits(resultData);
      resultData = null;
     }
     if (copy) result.Dispose();
    }
    throw;
   } finally {
    // In-place mode leaves result null, so the shared lock is released once, through source only.
    if (sourceData != null) source.UnlockBits(sourceData);
    if (resultData != null && result != null) result.UnlockBits(resultData);
   }
   return result;
  }

  /// <summary>
  /// Returns a new bitmap, owned by the caller, in which each pixel is the weighted average of its
  /// in-bounds kernel neighbours; source is only read. A separable kernel gets a second pass over
  /// the first pass's output that reuses the same weights along the other axis.
  /// </summary>
  public static unsafe Bitmap ApplyKernelBlur(Bitmap source, GaussianKernel kernel) {
   Bitmap result = null;
   Bitmap intermediate = null;
   BitmapData sourceData = null, resultData = null;
   try {
    result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
    sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
    resultData = result.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
    
    int kernelWidth = kernel.Width;
    int kernelHeight = kernel.Height;
    int halfWidth = kernelWidth >> 1;
    int halfHeight = kernelHeight >> 1;
    int height = source.Height;
    int width = source.Width;
    // Padding bytes at the end of each row; the pointers skip them after each row.
    int rowPadding = sourceData.Stride - (source.Width << 2);
    int rowPaddingPixels = rowPadding >> 2;
    
    // Byte offsets from the current pixel to every kernel tap, so the inner loop adds an offset to
    // pointers that advance one pixel at a time.
    int[,] offsets = BuildOffsets(kernel, sourceData.Stride);
    int[,] transposedOffsets = null;
    int divisor = kernel.Divisor;
    int bias = kernel.Offset;
    
    if (kernel.IsSeparable) {
     transposedOffsets = BuildTransposedOffsets(kernel, sourceData.Stride);
    }
    
    // Copies the weights into jagged rows indexed [ky][kx] so the inner loop reads flat arrays.
    int[][] weightRows = new int[kernelHeight][];
    for (int ky = 0; ky < kernelHeight; ky++) {
     int[] row = new int[kernelWidth];
     for (int kx = 0; kx < kernelWidth; kx++) {
      row[kx] = kernel.Values[kx, ky];
     }
     weightRows[ky] = row;
    }
    
    int[][] offsetRows = new int[kernelHeight][];
    for (int ky = 0; ky < kernelHeight; ky++) {
     int[] row = new int[kernelWidth];
     for (int kx = 0; kx < kernelWidth; kx++) {
      row[kx] = offsets[kx, ky];
     }
     offsetRows[ky] = row;
    }
    
    // Pinned at entry 255 so the table can be indexed by negative sums; see the static
    // constructor.
    fixed (byte* clamp = &ClampTable[255]) {
     byte* src = (byte*)sourceData.Scan0.ToPointer();
     byte* dst = (byte*)resultData.Scan0.ToPointer();
     int* srcPixels = (int*)src;
     
     // First pass (blur)
     for (int y = 0; y < height; y++) {
      // Rows of the kernel are centred on y, so tap row ky samples image row y - halfHeight + ky.
      int originY = y - halfHeight;
      for (int x = 0; x < width; x++) {
       int red = 0, green = 0, blue = 0, alpha = 0;
       int colorDivisor = divisor, alphaDivisor = divisor;
       
       for (int ky = 0; ky < kernelHeight; ky++) {
        int[] weights = weightRows[ky];
        int sampleY = originY + ky;
        
        // A tap row outside the image adds nothing and its weights are removed from both divisors,
        // so the average is renormalised over the taps that exist and edges neither darken nor
        // fade.
        if (sampleY < 0 || sampleY >= height) {
         for (int kx = 0; kx < kernelWidth; kx++) {
          int weight = weights[kx];
          colorDivisor -= weight;
          alphaDivisor -= weight;
         }
        } else {
         int[] rowOffsets = offsetRows[ky];
         int originX = x - halfWidth;
         for (int kx = 0; kx < kernelWidth; kx++) {
          int offset = rowOffsets[kx];
          int weight = weights[kx];
          int sampleX = originX + kx;
          if (sampleX < 0 || sampleX >= width) {
           colorDivisor -= weight;
           alphaDivisor -= weight;
          } else if (srcPixels[offset >> 2] == 0) {
           colorDivisor -= weight;
          } else {
           blue += src[offset] * weight;
           green += src[offset + 1] * weight;
           red += src[offset + 2] * weight;
           alpha += src[offset + 3] * weight;
          }
         }
        }
       }
       
       // Divisors fall to 0 or below when every tap is out of bounds or transparent; the floor of
       // 1 avoids division by zero.
       if (colorDivisor < 1) colorDivisor = 1;
       if (alphaDivisor < 1) alphaDivisor = 1;
       // The kernel's Offset is added as a bias, and the clamp table then limits each channel to a
       // byte; memory order is B, G, R, A.
       blue = (blue / colorDivisor) + bias;
       green = (green / colorDivisor) + bias;
       red = (red / colorDivisor) + bias;
       alpha = (alpha / alphaDivisor) + bias;
       
       *dst = clamp[blue];
       dst[1] = clamp[green];
       dst[2] = clamp[red];
       dst[3] = clamp[alpha];
       
       src += 4;
       dst += 4;
       srcPixels++;
      }
      // srcPixels advances in pixels and src and dst in bytes, so each skips the row padding in
      // its own unit.
      srcPixels += rowPaddingPixels;
      src += rowPadding;
      dst += rowPadding;
     }
     
     // The first result becomes the input. The source lock is released here, and sourceData now
     // holds the intermediate's lock so that finally unlocks and disposes the intermediate.
     if (kernel.IsSeparable) {
      source.UnlockBits(sourceData);
      intermediate = result;
      result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
      sourceData = resultData;
      resultData = result.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
      src = (byte*)sourceData.Scan0.ToPointer();
      dst = (byte*)resultData.Scan0.ToPointer();
      srcPixels = (int*)src;
      
      offsetRows = new int[kernelHeight][];
      for (int ky = 0; ky < kernelHeight; ky++) {
       int[] row = new int[kernelWidth];
       for (int kx = 0; kx < kernelWidth; kx++) {
        // Transposed offsets step by whole rows, so the same weights now sample vertically; for a
        // kernel one tap high, halfHeight is 0 and tap kx lands on row y - halfWidth + kx.
        row[kx] = transposedOffsets[ky, kx];
       }
       offsetRows[ky] = row;
      }
      
      weightRows = new int[kernelWidth][];
      for (int ky = 0; ky < kernelHeight; ky++) {
       int[] row = new int[kernelWidth];
       for (int kx = 0; kx < kernelWidth; kx++) {
        row[kx] = kernel.Values[kx, ky];
       }
       weightRows[ky] = row;
      }
      
      for (int y = 0; y < height; y++) {
       // The axes swap in this pass: originY uses halfWidth and originX uses halfHeight, matching
       // the transposed offsets.
       int originY = y - halfWidth;
       for (int x = 0; x < width; x++) {
        int red = 0, green = 0, blue = 0, alpha = 0;
        int colorDivisor = divisor, alphaDivisor = divisor;
        int originX = x - halfHeight;
        
        for (int ky = 0; ky < kernelHeight; ky++) {
         int[] weights = weightRows[ky];
         // The weight row index ky now selects a column, and kx walks down rows.
         int sampleX = originX + ky;
         
         if (sampleX < 0 || sampleX >= width) {
          for (int kx = 0; kx < kernelWidth; kx++) {
           int weight = weights[kx];
           colorDivisor -= weight;
           alphaDivisor -= weight;
          }
         } else {
          int[] rowOffsets = offsetRows[ky];
          for (int kx = 0; kx < kernelWidth; kx++) {
           int offset = rowOffsets[kx];
           int weight = weights[kx];
           int sampleY = originY + kx;
           if (sampleY < 0 || sampleY >= height) {
            colorDivisor -= weight;
            alphaDivisor -= weight;
           } else if (srcPixels[offset >> 2] == 0) {
            colorDivisor -= weight;
           } else {
            blue += src[offset] * weight;
            green += src[offset + 1] * weight;
            red += src[offset + 2] * weight;
            alpha += src[offset + 3] * weight;
           }
          }
         }
        }
        
        if (colorDivisor < 1) colorDivisor = 1;
        if (alphaDivisor < 1) alphaDivisor = 1;
        blue = (blue / colorDivisor) + bias;
        green = (green / colorDivisor) + bias;
        red = (red / colorDivisor) + bias;
        alpha = (alpha / alphaDivisor) + bias;
        
        *dst = clamp[blue];
        dst[1] = clamp[green];
        dst[2] = clamp[red];
        dst[3] = clamp[alpha];
        
        src += 4;
        dst += 4;
        srcPixels++;
       }
       srcPixels += rowPaddingPixels;
       src += rowPadding;
       dst += rowPadding;
      }
     }
    }
   } catch (Exception) {
    // On failure the current result is unlocked and disposed before rethrowing; finally still
    // releases sourceData.
    if (result != null) {
     if (resultData != null) {
      result.UnlockBits(resultData);
      resultData = null;
     }
     result.Dispose();
    }
    throw;
   } finally {
    // After a second pass, sourceData belongs to the intermediate bitmap, so it is unlocked on
    // that bitmap, which is then disposed; otherwise it is the source's lock.
    if (sourceData != null) {
     if (intermediate == null)
      source.UnlockBits(sourceData);
     else {
      intermediate.UnlockBits(sourceData);
      intermediate.Dispose();
     }
    }
    if (resultData != null) result.UnlockBits(resultData);
   }
   return result;
  }

  /// <summary>
  /// offsets[i, j] = (j - halfHeight) * stride + (i - halfWidth) * 4, measured from the centre tap;
  /// e.g. a 5x1 kernel with stride 400 gives -8, -4, 0, 4, 8.
  /// </summary>
  private static int[,] BuildOffsets(GaussianKernel kernel, int stride) {
   int kernelWidth = kernel.Width; // kernel width
   int kernelHeight = kernel.Height; // kernel height
   int[,] offsets = new int[kernelWidth, kernelHeight];
   int halfWidth = kernelWidth >> 1; // kernel half width
   int halfHeight = kernelHeight >> 1; // kernel half height
   for (int i = 0; i < kernelWidth; i++) {
    for (int j = 0; j < kernelHeight; j++) {
     offsets[i, j] = ((j - halfHeight) * stride) + ((i - halfWidth) << 2);
    }
   }
   return offsets;
  }

  /// <summary>
  /// Swaps the axes of BuildOffsets: offsets[i, j] = (j - halfWidth) * stride + (i - halfHeight) *
  /// 4, so a 5x1 kernel with stride 400 gives -800, -400, 0, 400, 800, one row apart.
  /// </summary>
  private static int[,] BuildTransposedOffsets(GaussianKernel kernel, int stride) {
   int kernelHeight = kernel.Height; // kernel height
   int kernelWidth = kernel.Width; // kernel width
   int[,] offsets = new int[kernelHeight, kernelWidth];
   int halfHeight = kernelHeight >> 1;
   int halfWidth = kernelWidth >> 1;
   for (int i = 0; i < kernelHeight; i++) {
    for (int j = 0; j < kernelWidth; j++) {
     offsets[i, j] = ((j - halfWidth) * stride) + ((i - halfHeight) << 2);
    }
   }
   return offsets;
  }

  /// <summary>
  /// Returns the cached kernel for radius and builds it only once per distinct radius, using a
  /// check before and after taking the lock.
  /// </summary>
  public static GaussianKernel GetGaussianKernel(float radius) {
   object cached = KernelCache[radius];
   if (cached != null) return (GaussianKernel)cached;
   lock (typeof(ImageEffects)) {
    cached = KernelCache[radius];
    if (cached == null) {
     int sum = 0;
     // The tap count is radius rounded up and made odd so that there is a centre tap; e.g. radius
     // 4 gives 5 taps and radius 4.2 also gives 5.
     int size = (int)Math.Ceiling(radius);
     if ((size & 1) == 0) size++;
     int[,] values = new int[size, 1];
     double twoSigma = 2F * radius;
     // Weights are scale * e^(-i^2 / (2 * radius)) rounded to integers; for radius 4, scale is
     // about 397.9, which gives taps 241, 351, 398, 351, 241 with a sum of 1582.
     double scale = 1D / (twoSigma * Math.PI) * 10000D;
     int center = size >> 1;
     for (int i = 1; i <= center; i++) {
      // -(i * i) is an int, but dividing by the double twoSigma makes this floating-point
      // division.
      int weight = (int)Math.Round(scale * Math.Pow(Math.E, -(i * i) / twoSigma));
      values[i + center, 0] = weight;
      values[center - i, 0] = weight;
      sum += weight;
      sum += weight;
     }
     int centerWeight = (int)Math.Round(scale * Math.Pow(Math.E, 0));
     values[center, 0] = centerWeight;
     sum += centerWeight;
     // Keeps the sum usable as a divisor when every rounded weight is 0.
     if (sum == 0) sum = 1;
     
     // Trim zeros
     for (int first = 0; first < size; first++) {
      // Rounding can turn outer taps into 0; the first non-zero index tells how many taps to drop
      // from each end, which works because the weights are symmetric, and the sum is unchanged
      // because only zeros are removed.
      if (values[first, 0] != 0) {
       if (first == 0) break;
       int[,] trimmed = new int[size - (first << 1), 1];
       for (int i = 0; i < size - (first << 1); i++) trimmed[i, 0] = values[i + first, 0];
       values = trimmed;
       break;
      }
     }
     // The kernel is built from the weights, their sum, 0 and true; ApplyKernelBlur reads its
     // Divisor, Offset and IsSeparable.
     cached = new GaussianKernel(values, sum, 0, true);
     KernelCache[radius] = cached;
    }
   }
   return (GaussianKernel)cached;
  }

  /// <summary>
  /// Draws text in bounds with brush and, when shadow is visible, first draws a blurred copy in the
  /// shadow colour underneath it. Null or empty text draws nothing.
  /// </summary>
  public static void DrawStringWithShadow(Graphics graphics, string text, Font font, Brush brush, RectangleF bounds, DropShadow shadow, StringFormat format) {
   if (text == null || text.Length == 0) return;
   if (shadow != null && shadow.Visible) {
    graphics.MeasureString(text, font, new SizeF(bounds.Width, bounds.Height), format);
    // The shadow text is inset by half the shadow size, forced to odd (Size 4 gives 3 and Size 6
    // gives 3), to leave room for the blur to spread.
    int inset = shadow.Size / 2;
    if ((inset & 1) == 0) inset++;
    int radius = shadow.Size;
    // The bitmap is Size wider and twice Size taller than bounds.
    using (Bitmap shadowBitmap = new Bitmap((int)Math.Ceiling(bounds.Width + radius), (int)Math.Ceiling(bounds.Height + radius + radius), PixelFormat.Format32bppArgb)) {
     shadowBitmap.MakeTransparent(Color.White);
     using (Graphics shadowGraphics = Graphics.FromImage(shadowBitmap)) {
      using (Brush shadowBrush = new SolidBrush(shadow.ShadowColor)) {
       // Copies the target's rendering settings so the shadow glyphs take the same shapes as the
       // real text.
       shadowGraphics.TextRenderingHint = graphics.TextRenderingHint;
       shadowGraphics.SmoothingMode = graphics.SmoothingMode;
       shadowGraphics.CompositingMode = graphics.CompositingMode;
       shadowGraphics.CompositingQuality = graphics.CompositingQuality;
       shadowGraphics.DrawString(text, font, shadowBrush, new RectangleF(inset, inset, bounds.Width, bounds.Height), format);
      }
     }
     // The blur radius equals shadow.Size, and the result is drawn with alpha scaled by Opacity /
     // 255.
     using (Bitmap blurred = ApplyKernelBlur(shadowBitmap, GetGaussianKernel(shadow.Size))) {
      ColorMatrix matrix = new ColorMatrix(IdentityMatrix);
      using (ImageAttributes attributes = new ImageAttributes()) {
       matrix[3, 3] = shadow.Opacity / 255F;
       attributes.ClearColorMatrix();
       attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
       // Subtracting inset places the shadow glyphs at bounds shifted by OffsetX and OffsetY.
       graphics.DrawImage(blurred, new Rectangle((int)Math.Round(bounds.X + shadow.OffsetX - inset), (int)Math.Round(bounds.Y + shadow.OffsetY - inset), blurred.Width, blurred.Height), 0, 0, blurred.Width, blurred.Height, GraphicsUnit.Pixel, attributes);
      }
     }
    }
   }
   // The real text is drawn last so it sits on top of the shadow.
   graphics.DrawString(text, font, brush, bounds, format);
  }

  /// <summary>
  /// Returns a new StringFormat copied from format, with Alignment (horizontal) and LineAlignment
  /// (vertical) set from alignment, e.g. BottomRight gives Far and Far, with wrapping re-enabled
  /// and FitBlackBox cleared. The caller disposes it, and format is left unchanged.
  /// </summary>
  public static StringFormat ApplyContentAlignment(StringFormat format, ContentAlignment alignment) {
   StringFormat result = new StringFormat(format);
   if (alignment == ContentAlignment.TopCenter || alignment == ContentAlignment.TopLeft || alignment == ContentAlignment.TopRight) result.LineAlignment = StringAlignment.Near;
   if (alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.MiddleLeft || alignment == ContentAlignment.MiddleRight) result.LineAlignment = StringAlignment.Center;
   if (alignment == ContentAlignment.BottomCenter || alignment == ContentAlignment.BottomLeft || alignment == ContentAlignment.BottomRight) result.LineAlignment = StringAlignment.Far;
   if (alignment == ContentAlignment.TopCenter || alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.BottomCenter) result.Alignment = StringAlignment.Center;
   if (alignment == ContentAlignment.TopLeft || alignment == ContentAlignment.MiddleLeft || alignment == ContentAlignment.BottomLeft) result.Alignment = StringAlignment.Near;
   if (alignment == ContentAlignment.TopRight || alignment == ContentAlignment.MiddleRight || alignment == ContentAlignment.BottomRight) result.Alignment = StringAlignment.Far;
   result.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.FitBlackBox);
   return result;
  }

  /// <summary>
  /// Adds amount to R, G and B and clamps each to 0..255, keeping alpha; e.g. (200, 10, 100) with
  /// 80 gives (255, 90, 180), and a negative amount darkens.
  /// </summary>
  public static Color AddBrightness(Color color, int amount) {
   int red = color.R + (amount * 1000 / 1000);
   int green = color.G + (amount * 1000 / 1000);
   int blue = color.B + (amount * 1000 / 1000);
   return Color.FromArgb(color.A, red > 255 ? 255 : (red < 0 ? 0 : red), green > 255 ? 255 : (green < 0 ? 0 : green), blue > 255 ? 255 : (blue < 0 ? 0 : blue));
  }

  /// <summary>
  /// Scales each channel by 255 / (255 - amount) and caps it at 255, keeping alpha; e.g. amount 55
  /// turns 100 into 127 and leaves 0 at 0, and amount 0 leaves the colour unchanged.
  /// </summary>
  public static Color Lighten(Color color, int amount) {
   int red = color.R, green = color.G, blue = color.B;
   int newRed = LightenChannel(red, amount);
   int newGreen = LightenChannel(green, amount);
   int newBlue = LightenChannel(blue, amount);
   return Color.FromArgb(color.A, newRed, newGreen, newBlue);
  }

  private static byte LightenChannel(int value, int amount) {
   // Integer division truncates: 100 * 255 / 200 gives 127.
   int result = value * 255 / (255 - amount);
   return result > 255 ? (byte)255 : (byte)result;
  }

  /// <summary>
  /// Mirrors Lighten around white: each channel's distance from 255 is stretched by 255 / (255 -
  /// amount) and floored at 0, so amount 55 turns 100 into 58 and keeps 255 at 255.
  /// </summary>
  public static Color Darken(Color color, int amount) {
   int red = color.R, green = color.G, blue = color.B;
   amount = 255 - amount;
   int newRed = DarkenChannel(red, amount);
   int newGreen = DarkenChannel(green, amount);
   int newBlue = DarkenChannel(blue, amount);
   return Color.FromArgb(color.A, newRed, newGreen, newBlue);
  }

  private static byte DarkenChannel(int value, int amount) {
   // amount here is already 255 minus the caller's amount; e.g. 255 - 255 * 155 / 200 = 255 - 197
   // = 58.
   int result = 255 - 255 * (255 - value) / amount;
   return result < 0 ? (byte)0 : (byte)result;
  }

  /// <summary>
  /// Draws an optional image and optional text inside bounds shifted by offsetX and offsetY, with
  /// the image beside the text (imageAbove false) or above it, and each with an optional blurred
  /// shadow. Returns early when there is neither text nor image, and throws ArgumentNullException
  /// for a null font or empty bounds.
  /// </summary>
  public static void DrawAlignedText(Graphics graphics, string text, Color color, Font font, ContentAlignment alignment, int offsetX, int offsetY, Image image, bool imageAbove, DropShadow shadow, Rectangle bounds, bool noWrap) {
   if ((text == null || text.Length == 0) && (image == null)) return;
   if (font == null) throw new ArgumentNullException("font", "Must provide font");
   if (bounds == Rectangle.Empty) throw new ArgumentNullException("bounds", "Must provide bounds");
   // A typographic format with no clipping and measured trailing spaces that wraps unless noWrap
   // is set and shows '&' prefixes as underlined hotkeys.
   StringFormat format = new StringFormat(StringFormat.GenericTypographic);
   format.FormatFlags |= (StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip);
   format.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit);
   format.Trimming = StringTrimming.None;
   format.HotkeyPrefix = HotkeyPrefix.Show;
   if (noWrap) format.FormatFlags |= StringFormatFlags.NoWrap;
   
   switch (alignment) {
    // TopLeft keeps the format's existing alignments.
    case ContentAlignment.TopLeft:
     break;
    case ContentAlignment.TopCenter:
     format.Alignment = StringAlignment.Center;
     break;
    case ContentAlignment.TopRight:
     format.Alignment = StringAlignment.Far;
     break;
    case ContentAlignment.MiddleLeft:
     format.LineAlignment = StringAlignment.Center;
     break;
    case ContentAlignment.MiddleCenter:
     format.LineAlignment = StringAlignment.Center;
     format.Alignment = StringAlignment.Center;
     break;
    case ContentAlignment.MiddleRight:
     format.LineAlignment = StringAlignment.Center;
     format.Alignment = StringAlignment.Far;
     break;
    case ContentAlignment.BottomLeft:
     format.LineAlignment = StringAlignment.Far;
     break;
    case ContentAlignment.BottomCenter:
     format.LineAlignment = StringAlignment.Far;
     format.Alignment = StringAlignment.Center;
     break;
    case ContentAlignment.BottomRight:
     format.LineAlignment = StringAlignment.Far;
     format.Alignment = StringAlignment.Far;
     break;
   }
   
   // Rectangle is a struct, so shifting bounds changes only this method's copy.
   bounds.Offset(offsetX, offsetY);
   
   if (image != null) {
    // Measuring with the same format lets the image be placed against the laid-out text; no text
    // measures as zero.
    SizeF measured = ((text == null || text.Length == 0) ? SizeF.Empty : graphics.MeasureString(text, font, bounds.Size, format));
    Size textSize = new Size((int)Math.Ceiling(measured.Width), (int)Math.Ceiling(measured.Height));
    int imageX = 0, imageY = 0;
    
    if (!imageAbove) {
     // The 2-pixel gap applies only when there is text beside the image.
     int spacing = (textSize.Width > 0 ? 2 : 0);
     switch (alignment) {
      case ContentAlignment.TopLeft:
       imageX = 0;
       // At the top, the image is centred vertically on the text block's height.
       imageY = (textSize.Height - image.Height) / 2;
       break;
      case ContentAlignment.TopCenter:
       // The image sits at the left of the centred image-and-text pair; e.g. bounds width 200,
       // text 100 and image 16 give (200 - 100 - 16) / 2 - 2 = 40.
       imageX = ((bounds.Width - textSize.Width - image.Width) / 2) - spacing;
       imageY = (textSize.Height - image.Height) / 2;
       break;
      case ContentAlignment.TopRight:
       imageX = bounds.Width - textSize.Width - image.Width - spacing * 2;
       imageY = (textSize.Height - image.Height) / 2;
       break;
      case ContentAlignment.MiddleLeft:
       imageX = 0;
       imageY = (bounds.Height - image.Height) / 2;
       break;
      case ContentAlignment.MiddleCenter:
       imageX = ((bounds.Width - textSize.Width - image.Width) / 2) - spacing;
       imageY = (bounds.Height - image.Height) / 2;
       break;
      case ContentAlignment.MiddleRight:
       imageX = bounds.Width - textSize.Width - image.Width - 4;
       imageY = (bounds.Height - image.Height) / 2;
       break;
      case ContentAlignment.BottomLeft:
       imageX = 0;
       imageY = bounds.Height - textSize.Height - ((image.Height - textSize.Height) / 2);
       break;
      case ContentAlignment.BottomCenter:
       imageX = ((bounds.Width - textSize.Width - image.Width) / 2) - spacing;
       imageY = bounds.Height - textSize.Height + ((textSize.Height - image.Height) / 2);
       break;
      case ContentAlignment.BottomRight:
       imageX = bounds.Width - textSize.Width - image.Width - spacing * 2;
       imageY = bounds.Height - textSize.Height + ((textSize.Height - image.Height) / 2);
       break;
     }
     // Moves the image down by half the shadow size, cancelling the upward shift that bounds
     // receives when the shadow is drawn.
     if (shadow != null && shadow.Visible) imageY += (shadow.Size / 2);
    } else {
     switch (alignment) {
      case ContentAlignment.TopLeft:
       // In above mode the image is centred horizontally over the text column and stacked on top
       // of the text height.
       imageX = (textSize.Width - image.Width) / 2;
       imageY = 0;
       break;
      case ContentAlignment.TopCenter:
       imageX = (bounds.Width - image.Width) / 2;
       imageY = 0;
       break;
      case ContentAlignment.TopRight:
       imageX = bounds.Width - textSize.Width + ((textSize.Width - image.Width) / 2);
       imageY = 0;
       break;
      case ContentAlignment.MiddleLeft:
       imageX = (textSize.Width - image.Width) / 2;
       // e.g. bounds height 100, image 16 and text 20 give (100 - 16 - 20) / 2 = 32, which centres
       // image and text as one block.
       imageY = (bounds.Height - image.Height - textSize.Height) / 2;
       break;
      case ContentAlignment.MiddleCenter:
       imageX = (bounds.Width - image.Width) / 2;
       imageY = (bounds.Height - image.Height - textSize.Height) / 2;
       break;
      case ContentAlignment.MiddleRight:
       imageX = bounds.Width - textSize.Width + ((textSize.Width - image.Width) / 2);
       imageY = (bounds.Height - image.Height - textSize.Height) / 2;
       break;
      case ContentAlignment.BottomLeft:
       imageX = (textSize.Width - image.Width) / 2;
       imageY = bounds.Height - textSize.Height - image.Height;
       break;
      case ContentAlignment.BottomCenter:
       imageX = (bounds.Width - image.Width) / 2;
       imageY = bounds.Height - textSize.Height - image.Height;
       break;
      case ContentAlignment.BottomRight:
       imageX = bounds.Width - textSize.Width + ((textSize.Width - image.Width) / 2);
       imageY = bounds.Height - textSize.Height - image.Height;
       break;
     }
    }
    
    if (shadow != null && shadow.Visible) {
     // Raises bounds by half the shadow size for the shadow and for everything drawn after it,
     // text included.
     bounds.Offset(0, -(shadow.Size / 2));
     // The copy is padded by Size on each side so the blur has room; the image is drawn at (Size,
     // Size).
     using (Bitmap shadowBitmap = new Bitmap(image.Width + shadow.Size * 2, image.Height + shadow.Size * 2, PixelFormat.Format32bppArgb)) {
      using (Graphics shadowGraphics = Graphics.FromImage(shadowBitmap)) {
       shadowGraphics.DrawImage(image, shadow.Size, shadow.Size);
      }
      // Tints in place (copy false), so shadowBitmap itself takes the shadow colour over the
      // image's shape; the returned null is not used.
      ApplyColorTint(shadowBitmap, shadow.ShadowColor, false);
      ColorMatrix matrix = new ColorMatrix(IdentityMatrix);
      using (ImageAttributes attributes = new ImageAttributes()) {
       matrix[3, 3] = shadow.Opacity / 255F;
       attributes.ClearColorMatrix();
       attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
       using (Bitmap blurred = ApplyKernelBlur(shadowBitmap, GetGaussianKernel(shadow.Size))) {
        // Subtracting Size undoes the padding so the blurred shape lines up with the image before
        // OffsetX and OffsetY move it.
        graphics.DrawImage(blurred, new Rectangle(bounds.X + imageX - shadow.Size + shadow.OffsetX, bounds.Y + imageY - shadow.Size + shadow.OffsetY, blurred.Width, blurred.Height), 0, 0, blurred.Width, blurred.Height, GraphicsUnit.Pixel, attributes);
       }
      }
     }
    }
    graphics.DrawImage(image, bounds.X + imageX, bounds.Y + imageY);
   }
   if (image != null) {
    if (!imageAbove) {
     // Beside mode removes the image width from the text area: Near moves the text past the image
     // plus a 4-pixel gap, Center moves it by half the image, and Far leaves the text at the right
     // with the image to its left.
     bounds.Width -= image.Width;
     switch (format.Alignment) {
      case StringAlignment.Center:
       bounds.Offset(image.Width / 2, 0);
       break;
      case StringAlignment.Near:
       bounds.Offset(image.Width + 4, 0);
       bounds.Width -= 4;
       break;
     }
    } else {
     // Above mode removes the image height from the text area and moves the text down by the full
     // image height (Near) or half of it (Center); Far leaves it at the bottom.
     bounds.Height -= image.Height;
     switch (format.LineAlignment) {
      case StringAlignment.Center:
       bounds.Offset(0, image.Height / 2);
       break;
      case StringAlignment.Near:
       bounds.Offset(0, image.Height);
       break;
     }
    }
   }
   using (Brush textBrush = new SolidBrush(color)) {
    // With empty text this draws nothing, so only the image and its shadow appear.
    DrawStringWithShadow(graphics, text, font, textBrush, bounds, shadow, format);
   }
   // The format was created by this method, so it is disposed here once drawing is done.
   format.Dispose();
  }

  /// <summary>
  /// Known colours are written by name; others become #RRGGBB when opaque or #RRGGBBAA with alpha
  /// last, e.g. red at alpha 128 gives "#FF000080". ParseColor reads both forms back.
  /// </summary>
  public static string ColorToHex(Color color) {
   if (color.IsKnownColor) return color.Name;
   if (color.A == 255)
    return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
   return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.R, color.G, color.B, color.A);
  }

  /// <summary>
  /// Null gives Color.Empty; a leading '#' needs six hex digits in RGB order, plus a two-digit
  /// alpha only when the string is exactly nine characters, and any other string goes to
  /// Color.FromName. Too-short strings throw from Substring, and non-hex digits throw
  /// FormatException from int.Parse.
  /// </summary>
  public static Color ParseColor(string value) {
   if (value == null) return Color.Empty;
   if (value.StartsWith("#")) {
    int red = int.Parse(value.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
    int green = int.Parse(value.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
    int blue = int.Parse(value.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);
    int alpha = 255;
    if (value.Length == 9)
     alpha = int.Parse(value.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
    return Color.FromArgb(alpha, red, green, blue);
   } else
    return Color.FromName(value);
  }
 }
}
