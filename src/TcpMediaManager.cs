using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FFmpeg.AutoGen;
using NAudio.Wave;
using WebRtc.NET.Utils;

namespace LormeLix
{
    /// <summary>
    /// The TCP "up" link to the receiver: the screen (Mirror) or the camera (Camera) is captured
    /// through FFmpeg's input devices, each frame goes to CaptureCallback as I420 and is encoded
    /// with Config.TcpCodec onto the Config.TcpVideoPort socket as a raw elementary stream; the
    /// AudioManager's PCM goes as it is onto the Config.TcpAudioPort socket.
    /// </summary>
    public class TcpMediaManager
    {
        public event FFmpegCameraCapture.FFmpegEncoderCallback CaptureCallback;

        private readonly ServiceMode _mode;
        private readonly AudioManager _audioManager;
        private CancellationTokenSource _cancel;
        private TcpClient _videoClient;
        private TcpClient _audioClient;

        public TcpMediaManager(ServiceMode mode, AudioManager audioManager)
        {
            _mode = mode;
            _audioManager = audioManager;
        }

        public void Connect(string ip)
        {
            Log.srvlog.Debug($"[TcpMediaManager.Connect] {_mode} to {ip}");
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            Task.Factory.StartNew(() => RunVideo(ip, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            if (_audioManager != null)
            {
                Task.Run(() =>
                {
                    try
                    {
                        _audioClient = new TcpClient();
                        _audioClient.Connect(ip, Config.TcpAudioPort);
                        _audioManager.DataAvailable += OnAudioDataAvailable;
                        _audioManager.StartRecording();
                    }
                    catch (Exception ex)
                    {
                        Log.srvlog.Error($"[TcpMediaManager.Connect] audio: {ex.Message}");
                    }
                });
            }
        }

        public void Close()
        {
            Log.srvlog.Debug($"[TcpMediaManager.Close] {_mode}");
            _cancel?.Cancel();
            if (_audioManager != null)
            {
                _audioManager.DataAvailable -= OnAudioDataAvailable;
                _audioManager.StopRecording();
            }
            _audioClient?.Close();
            _videoClient?.Close();
        }

        private void OnAudioDataAvailable(object sender, WaveInEventArgs e)
        {
            try
            {
                _audioClient.GetStream().Write(e.Buffer, 0, e.BytesRecorded);
            }
            catch (Exception ex)
            {
                Log.srvlog.Debug($"[TcpMediaManager] audio send: {ex.Message}");
            }
        }

        private static void Check(int result, string what)
        {
            if (result < 0)
            {
                throw new InvalidOperationException($"{what} failed: {result}");
            }
        }

        /// <summary>
        /// The camera is the dshow device at Config.CameraDefaultIndex; the screen is gdigrab's
        /// desktop.
        /// </summary>
        private unsafe string GetInputUrl(AVInputFormat* format)
        {
            if (_mode != ServiceMode.Camera)
            {
                return "desktop";
            }
            AVDeviceInfoList* list = null;
            Check(ffmpeg.avdevice_list_input_sources(format, null, null, &list), "avdevice_list_input_sources");
            try
            {
                for (int i = 0, video = 0; i < list->nb_devices; i++)
                {
                    AVDeviceInfo* device = list->devices[i];
                    bool isVideo = device->nb_media_types == 0 || device->media_types[0] == AVMediaType.AVMEDIA_TYPE_VIDEO;
                    if (isVideo && video++ == Config.CameraDefaultIndex)
                    {
                        return "video=" + new string((sbyte*)device->device_description);
                    }
                }
            }
            finally
            {
                ffmpeg.avdevice_free_list_devices(&list);
            }
            throw new InvalidOperationException("no camera");
        }

        private unsafe void RunVideo(string ip, CancellationToken token)
        {
            AVFormatContext* input = null;
            AVCodecContext* decoder = null;
            AVCodecContext* encoder = null;
            SwsContext* scaler = null;
            AVFrame* frame = ffmpeg.av_frame_alloc();
            AVFrame* yuv = ffmpeg.av_frame_alloc();
            AVPacket* packet = ffmpeg.av_packet_alloc();
            try
            {
                _videoClient = new TcpClient();
                _videoClient.Connect(ip, Config.TcpVideoPort);
                var stream = _videoClient.GetStream();

                ffmpeg.avdevice_register_all();
                AVInputFormat* format = ffmpeg.av_find_input_format(_mode == ServiceMode.Camera ? "dshow" : "gdigrab");
                AVDictionary* options = null;
                ffmpeg.av_dict_set(&options, "framerate", Config.TcpFps.ToString(), 0);
                Check(ffmpeg.avformat_open_input(&input, GetInputUrl(format), format, &options), "avformat_open_input");
                ffmpeg.av_dict_free(&options);
                Check(ffmpeg.avformat_find_stream_info(input, null), "avformat_find_stream_info");
                AVCodec* inputCodec = null;
                int streamIndex = ffmpeg.av_find_best_stream(input, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &inputCodec, 0);
                Check(streamIndex, "av_find_best_stream");
                decoder = ffmpeg.avcodec_alloc_context3(inputCodec);
                Check(ffmpeg.avcodec_parameters_to_context(decoder, input->streams[streamIndex]->codecpar), "avcodec_parameters_to_context");
                Check(ffmpeg.avcodec_open2(decoder, inputCodec, null), "avcodec_open2 decoder");

                int width = decoder->width;
                int height = decoder->height;
                AVCodec* outputCodec = ffmpeg.avcodec_find_encoder(Config.TcpCodec);
                encoder = ffmpeg.avcodec_alloc_context3(outputCodec);
                encoder->width = width;
                encoder->height = height;
                encoder->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
                encoder->time_base = new AVRational { num = 1, den = Config.TcpFps };
                encoder->framerate = new AVRational { num = Config.TcpFps, den = 1 };
                encoder->bit_rate = Config.TcpBitRate;
                encoder->gop_size = Config.TcpGop;
                encoder->flags |= ffmpeg.AV_CODEC_FLAG_QSCALE;
                encoder->global_quality = ffmpeg.FF_QP2LAMBDA * Config.TcpQscale;
                Check(ffmpeg.avcodec_open2(encoder, outputCodec, null), "avcodec_open2 encoder");

                yuv->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
                yuv->width = width;
                yuv->height = height;
                Check(ffmpeg.av_frame_get_buffer(yuv, 0), "av_frame_get_buffer");
                long pts = 0;

                while (!token.IsCancellationRequested && ffmpeg.av_read_frame(input, packet) >= 0)
                {
                    if (packet->stream_index == streamIndex && ffmpeg.avcodec_send_packet(decoder, packet) >= 0)
                    {
                        while (ffmpeg.avcodec_receive_frame(decoder, frame) >= 0)
                        {
                            scaler = ffmpeg.sws_getCachedContext(scaler, frame->width, frame->height, (AVPixelFormat)frame->format,
                                width, height, AVPixelFormat.AV_PIX_FMT_YUV420P, ffmpeg.SWS_BILINEAR, null, null, null);
                            Check(ffmpeg.av_frame_make_writable(yuv), "av_frame_make_writable");
                            ffmpeg.sws_scale(scaler, frame->data, frame->linesize, 0, frame->height, yuv->data, yuv->linesize);
                            CaptureCallback?.Invoke((IntPtr)yuv->data[0], (IntPtr)yuv->data[1], (IntPtr)yuv->data[2],
                                yuv->linesize[0], yuv->linesize[1], yuv->linesize[2], width, height);
                            yuv->pts = pts++;
                            yuv->quality = encoder->global_quality;
                            Check(ffmpeg.avcodec_send_frame(encoder, yuv), "avcodec_send_frame");
                            AVPacket* output = ffmpeg.av_packet_alloc();
                            while (ffmpeg.avcodec_receive_packet(encoder, output) >= 0)
                            {
                                stream.Write(new ReadOnlySpan<byte>(output->data, output->size));
                                ffmpeg.av_packet_unref(output);
                            }
                            ffmpeg.av_packet_free(&output);
                        }
                    }
                    ffmpeg.av_packet_unref(packet);
                }
            }
            catch (Exception ex)
            {
                Log.srvlog.Error($"[TcpMediaManager.RunVideo] {ex.Message}");
            }
            finally
            {
                ffmpeg.sws_freeContext(scaler);
                ffmpeg.avcodec_free_context(&encoder);
                ffmpeg.avcodec_free_context(&decoder);
                ffmpeg.avformat_close_input(&input);
                ffmpeg.av_packet_free(&packet);
                ffmpeg.av_frame_free(&yuv);
                ffmpeg.av_frame_free(&frame);
                _videoClient?.Close();
            }
        }
    }
}
