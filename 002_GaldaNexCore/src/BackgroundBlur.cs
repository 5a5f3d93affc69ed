using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace GaldaNex.Core;

/// <summary>
/// Blurs everything the person in front of the camera isn't, keeping them sharp,
/// using a selfie segmentation model bundled with the application.
///
/// The blur behind is taken at a quarter the size of the frame and stretched back.
///
/// The surfaces and the mask are reused across frames.
/// </summary>
public sealed class BackgroundBlur : IDisposable
{
    private readonly InferenceSession? _session = null;
    private string _inputName = "input_1";
    private readonly DenseTensor<float> _input =
        new([1, ModelHeight, ModelWidth, 3]);
    private readonly SKBitmap _small = new(ModelWidth, ModelHeight,
        SKColorType.Bgra8888, SKAlphaType.Premul);
    private readonly SKBitmap _mask = new(ModelWidth, ModelHeight,
        SKColorType.Alpha8, SKAlphaType.Premul);

    /// <summary>The mask from the previous frame: smoothing keeps the outline steady.</summary>
    private readonly byte[] _previousMask = new byte[ModelWidth * ModelHeight];
    private bool _hasPrevious;
    private SKSurface? _surface;
    private SKSurface? _blurSurface;
    private SKSurface? _maskSurface;

    private const int ModelWidth = 256;
    private const int ModelHeight = 144;

    /// <summary>
    /// Null when the model loaded; otherwise the reason it couldn't be loaded.
    /// </summary>
    public string? Problem { get; }

    public BackgroundBlur(string? modelPath = null)
    {
        modelPath ??= Path.Combine(AppContext.BaseDirectory, "Models",
            "selfie_segmenter_landscape.onnx");
        try
        {
            // One inter-op thread and a modest intra-op count: this runs beside
            // the camera and the renderer.
            _session = new InferenceSession(modelPath, new SessionOptions
            {
                InterOpNumThreads = 1,
                IntraOpNumThreads = 2,
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            });
            _inputName = _session.InputMetadata.Keys.First();
        }
        catch (Exception ex)
        {
            Problem = $"Background blur isn't available: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns the camera frame with the background blurred, or the frame itself
    /// when the model isn't available or a step fails.
    /// </summary>
    public SKImage Apply(SKImage camera)
    {
        // With no model loaded, every frame passes through untouched. The result may then be the
        // very object passed in, so callers must compare references before disposing either one.
        if (_session is null) return camera;
        // If segmentation fails, the raw frame goes out unblurred. The previous mask and its
        // smoothing state stay as they were.
        if (!UpdateMask(camera)) return camera;

        var size = new SKImageInfo(camera.Width, camera.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul);
        // Surfaces are rebuilt only when the frame size changes, so a steady feed allocates
        // nothing per frame.
        if (_surface is null
            || _surface.Canvas.DeviceClipBounds.Width != size.Width
            || _surface.Canvas.DeviceClipBounds.Height != size.Height)
        {
            _surface?.Dispose();
            _surface = SKSurface.Create(size);
        }
        // The backdrop is blurred at a quarter the frame's size.
        var blurSize = new SKImageInfo(Math.Max(1, size.Width / 4),
            Math.Max(1, size.Height / 4), SKColorType.Bgra8888, SKAlphaType.Premul);
        if (_blurSurface is null
            || _blurSurface.Canvas.DeviceClipBounds.Width != blurSize.Width
            || _blurSurface.Canvas.DeviceClipBounds.Height != blurSize.Height)
        {
            _blurSurface?.Dispose();
            _blurSurface = SKSurface.Create(blurSize);
        }

        // The blur is taken on the small surface and stretched back.
        var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);
        // The sigma scales with the frame's width. For a 1280-wide frame the small surface is 320
        // wide, so sigma is 320 / 1280 * 22 * 4 = 22 there, spreading to about 88 once stretched
        // back. For a 640-wide frame it is 11.
        var blurSigma = blurSize.Width / 1280f * 22f * 4f;
        using (var blurPaint = new SKPaint()
        {
            ImageFilter = SKImageFilter.CreateBlur(blurSigma, blurSigma, SKShaderTileMode.Clamp),
        })
        {
            var smallCanvas = _blurSurface.Canvas;
            smallCanvas.Clear(SKColors.Black);
            smallCanvas.DrawImage(camera,
                SKRect.Create(blurSize.Width, blurSize.Height), sampling, blurPaint);
        }
        var canvas = _surface.Canvas;
        canvas.Clear(SKColors.Black);
        using (var blurred = _blurSurface.Snapshot())
            canvas.DrawImage(blurred,
                SKRect.Create(size.Width, size.Height), sampling);

        using var soft = SoftMask();
        // The sharp frame is blended over the blurred backdrop by the mask.
        using var sharp = camera.PeekPixels();
        using var output = _surface.PeekPixels();
        using var maskPixels = soft.PeekPixels();
        // PeekPixels gives null for images whose pixels aren't directly addressable; the frame
        // then goes out unblurred.
        if (sharp is null || output is null || maskPixels is null) return camera;
        BlendByMask(sharp, output, maskPixels);
        // The snapshot is a new image owned by the caller. _surface is redrawn on the next call.
        return _surface.Snapshot();
    }

    // For every pixel the mask reaches:
    //
    //   out = sharp * mask + blur * (1 - mask)
    //
    // and the result is opaque.
    //
    // The mask is sampled with bilinear weights rather than hard edges: the
    // model is far smaller than the frame, so a nearest-neighbour lookup
    // draws the person with a staircase down the whole of their outline.
    private static unsafe void BlendByMask(
        SKPixmap sharp, SKPixmap output, SKPixmap mask)
    {
        // Assumes sharp and output are the same size with four bytes a pixel, and the mask is at
        // least 2x2.
        int width = output.Width, height = output.Height;
        int maskWidth = mask.Width, maskHeight = mask.Height;
        var sharpPtr = (byte*)sharp.GetPixels();
        var outPtr = (byte*)output.GetPixels();
        var maskPtr = (byte*)mask.GetPixels();
        int sharpStride = sharp.RowBytes, outStride = output.RowBytes, maskStride = mask.RowBytes;

        // The horizontal position in the mask depends only on the column, so
        // it is worked out once per column rather than once per pixel.
        Span<int> mx = stackalloc int[width];
        Span<int> fxs = stackalloc int[width];
        for (int x = 0; x < width; x++)
        {
            // Pixel centres are mapped onto mask centres. With a 1280-wide frame and a 256-wide
            // mask, x = 640 gives 640.5 * 0.2 - 0.5 = 127.6, so mx = 127 and fx = 153 of 256.
            float position = Math.Clamp((x + 0.5f) * maskWidth / width - 0.5f,
                0f, maskWidth - 1);
            // Capping at maskWidth - 2 keeps a + 1 inside the row. At the last column the position
            // is 255, mx is 254 and fx is 256, putting all the weight on the right-hand sample.
            mx[x] = Math.Min((int)position, maskWidth - 2);
            fxs[x] = (int)((position - mx[x]) * 256);
        }

        for (int y = 0; y < height; y++)
        {
            float py = Math.Clamp((y + 0.5f) * maskHeight / height - 0.5f,
                0f, maskHeight - 1);
            int my = Math.Min((int)py, maskHeight - 2);
            int fy = (int)((py - my) * 256);
            var rowTop = maskPtr + my * maskStride;
            var rowBottom = rowTop + maskStride;
            var src = sharpPtr + y * sharpStride;
            var dst = outPtr + y * outStride;
            for (int x = 0; x < width; x++)
            {
                int a = mx[x], fx = fxs[x];
                int topRow = rowTop[a] * (256 - fx) + rowTop[a + 1] * fx;
                int bottomRow = rowBottom[a] * (256 - fx) + rowBottom[a + 1] * fx;
                // Each product is weighted by two 0-256 factors, so the shift by 16 brings the
                // result back to 0-255. The largest intermediate, 255 * 65536, fits an int.
                int maskValue = (topRow * (256 - fy) + bottomRow * fy) >> 16;

                // The output pixel keeps the blurred backdrop exactly as drawn.
                if (maskValue == 0)
                {
                    // Nothing of the person here: the backdrop stays as it is.
                    src += 4;
                    dst += 4;
                    continue;
                }

                int backValue = 255 - maskValue;
                for (int c = 0; c < 3; c++)
                {
                    // Adding 127 rounds to the nearest value. With sharp 200, backdrop 100 and
                    // mask 128: (25600 + 12700 + 127) / 255 = 150.
                    dst[c] = (byte)((src[c] * maskValue + dst[c] * backValue + 127) / 255);
                }
                dst[3] = 255;
                src += 4;
                dst += 4;
            }
        }
    }

    /// <summary>
    /// The mask from the model, softened with a slight blur.
    /// </summary>
    private SKImage SoftMask()
    {
        _maskSurface ??= SKSurface.Create(new SKImageInfo(
            ModelWidth, ModelHeight, SKColorType.Alpha8, SKAlphaType.Premul));
        var canvas = _maskSurface.Canvas;
        canvas.Clear(SKColors.Transparent);
        using var raw = SKImage.FromBitmap(_mask);
        using var paint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(0.8f, 0.8f, SKShaderTileMode.Clamp) };
        canvas.DrawImage(raw, 0, 0, paint);
        return _maskSurface.Snapshot();
    }

    /// <summary>Whether a segmentation pass succeeded.</summary>
    private bool UpdateMask(SKImage camera)
    {
        // The whole frame is stretched to 256x144 whatever its aspect, and the mask is stretched
        // back the same way.
        using (var smallCanvas = new SKCanvas(_small))
            smallCanvas.DrawImage(camera, SKRect.Create(ModelWidth, ModelHeight),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));

        var pixels = _small.GetPixelSpan();
        var tensor = _input.Buffer.Span;
        // BGRA to RGB, scaled to the 0-1 the model was trained on.
        for (int i = 0, p = 0; i < ModelWidth * ModelHeight; i++, p += 4)
        {
            // The tensor is laid out [1, 144, 256, 3], channels last, so pixel i starts at i * 3.
            // Byte p + 2 of a BGRA pixel is red.
            tensor[i * 3] = pixels[p + 2] / 255f;
            tensor[i * 3 + 1] = pixels[p + 1] / 255f;
            tensor[i * 3 + 2] = pixels[p] / 255f;
        }

        try
        {
            using var results = _session!.Run(
                [NamedOnnxValue.CreateFromTensor(_inputName, _input)]);
            var output = results[0].AsTensor<float>();
            var destination = _mask.GetPixelSpan();

            int i = 0;
            foreach (var value in output)
            {
                // Output beyond the mask's size is ignored. If the model returns fewer values, the
                // remaining mask bytes keep last frame's contents.
                if (i >= destination.Length) break;
                // Adding 0.5 rounds, so 0.5 becomes 128; the clamp absorbs values outside 0-1.
                byte current = (byte)Math.Clamp((int)(value * 255 + 0.5f), 0, 255);
                // Averaging with the previous mask suppresses the flicker at the
                // person's outline.
                destination[i] = _hasPrevious
                    ? (byte)((current + _previousMask[i]) / 2)
                    : current;
                // The unsmoothed value is stored, so each mask averages exactly two model outputs
                // rather than a running history.
                _previousMask[i] = current;
                i++;
            }
            _hasPrevious = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _session?.Dispose();
        _small.Dispose();
        _mask.Dispose();
        _surface?.Dispose();
        _blurSurface?.Dispose();
        _maskSurface?.Dispose();
    }
}
