// Stands in for FFMediaToolkit.Graphics.ImageData (FFMediaToolkit is not served): one decoded
// frame's pixels, its size and the bytes per row.
using System;
using System.Drawing;

namespace FFMediaToolkit.Graphics
{
    public readonly ref struct ImageData
    {
        public ImageData(Span<byte> data, Size imageSize, int stride)
        {
            Data = data;
            ImageSize = imageSize;
            Stride = stride;
        }

        public Span<byte> Data { get; }

        public Size ImageSize { get; }

        public int Stride { get; }
    }
}
