// Stands in for the FFmpegDecoder native wrapper, which no registry serves: it takes an encoded
// stream one access unit (one frame, Annex B) per Decode call, as the receiver sends it in one
// websocket message, decodes it with libavcodec (through FFmpeg.AutoGen, whose native libraries
// ffmpeg.RootPath points at) and hands each picture to YUVCallback as I420 planes.
using System;
using FFmpeg.AutoGen;

public unsafe class FFmpegDecoder : IDisposable
{
    /// <summary>
    /// One decoded picture: the Y, U and V planes with their bytes per row, valid only during the
    /// call.
    /// </summary>
    public delegate void FFmpegDecoderCallback(IntPtr y, IntPtr u, IntPtr v,
        int strideY, int strideU, int strideV,
        int width, int height);

    public FFmpegDecoderCallback YUVCallback;

    private AVCodecContext* _context;
    private AVPacket* _packet;
    private AVFrame* _frame;
    private AVFrame* _i420Frame;
    private SwsContext* _sws;
    private readonly object _lock = new object();

    public FFmpegDecoder(AVCodecID codecId)
    {
        AVCodec* codec = ffmpeg.avcodec_find_decoder(codecId);
        if (codec == null)
        {
            throw new NotSupportedException($"No decoder for {codecId}.");
        }
        _context = ffmpeg.avcodec_alloc_context3(codec);
        Check(ffmpeg.avcodec_open2(_context, codec, null), "avcodec_open2");
        _packet = ffmpeg.av_packet_alloc();
        _frame = ffmpeg.av_frame_alloc();
    }

    /// <summary>
    /// Feeds the next access unit; every picture it completes is passed to YUVCallback before this
    /// returns. Data that the decoder rejects is dropped and decoding goes on.
    /// </summary>
    public void Decode(byte[] data)
    {
        if (data == null || data.Length == 0)
        {
            return;
        }
        lock (_lock)
        {
            if (_context == null)
            {
                throw new ObjectDisposedException(nameof(FFmpegDecoder));
            }
            fixed (byte* start = data)
            {
                _packet->data = start;
                _packet->size = data.Length;
                if (ffmpeg.avcodec_send_packet(_context, _packet) >= 0)
                {
                    ReceiveFrames();
                }
                _packet->data = null;
                _packet->size = 0;
            }
        }
    }

    private void ReceiveFrames()
    {
        while (ffmpeg.avcodec_receive_frame(_context, _frame) >= 0)
        {
            AVFrame* picture = _frame;
            AVPixelFormat format = (AVPixelFormat)_frame->format;
            if (format != AVPixelFormat.AV_PIX_FMT_YUV420P && format != AVPixelFormat.AV_PIX_FMT_YUVJ420P)
            {
                picture = ToI420(_frame);
            }
            YUVCallback?.Invoke((IntPtr)picture->data[0], (IntPtr)picture->data[1], (IntPtr)picture->data[2],
                picture->linesize[0], picture->linesize[1], picture->linesize[2],
                picture->width, picture->height);
            ffmpeg.av_frame_unref(_frame);
        }
    }

    private AVFrame* ToI420(AVFrame* source)
    {
        if (_i420Frame == null || _i420Frame->width != source->width || _i420Frame->height != source->height)
        {
            AVFrame* old = _i420Frame;
            ffmpeg.av_frame_free(&old);
            _i420Frame = ffmpeg.av_frame_alloc();
            _i420Frame->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
            _i420Frame->width = source->width;
            _i420Frame->height = source->height;
            Check(ffmpeg.av_frame_get_buffer(_i420Frame, 0), "av_frame_get_buffer");
        }
        _sws = ffmpeg.sws_getCachedContext(_sws, source->width, source->height, (AVPixelFormat)source->format,
            source->width, source->height, AVPixelFormat.AV_PIX_FMT_YUV420P, ffmpeg.SWS_BILINEAR, null, null, null);
        ffmpeg.sws_scale(_sws, source->data, source->linesize, 0, source->height, _i420Frame->data, _i420Frame->linesize);
        return _i420Frame;
    }

    private static void Check(int result, string call)
    {
        if (result < 0)
        {
            throw new InvalidOperationException($"{call} failed: {result}");
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_context == null)
            {
                return;
            }
            AVCodecContext* context = _context;
            ffmpeg.avcodec_free_context(&context);
            _context = null;
            AVPacket* packet = _packet;
            ffmpeg.av_packet_free(&packet);
            AVFrame* frame = _frame;
            ffmpeg.av_frame_free(&frame);
            AVFrame* i420 = _i420Frame;
            ffmpeg.av_frame_free(&i420);
            _i420Frame = null;
            ffmpeg.sws_freeContext(_sws);
            _sws = null;
        }
    }
}
