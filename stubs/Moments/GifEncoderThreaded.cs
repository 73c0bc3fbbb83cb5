// Replacement for the GIF recorder's encoder: writes the frames to an animated GIF on a worker thread with ImageSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UnityEngine;

namespace Moments.Encoder
{
	public class GifEncoderThreaded
	{
		readonly int repeat;
		int delayMs;
		string path;
		readonly List<GifFrame> frames = new List<GifFrame>();
		Thread worker;
		volatile int framesDone;
		volatile bool isDone;
		Exception error;

		// repeat: 0 = loop forever, -1 = play once, n = n repeats. quality (1..100, sampling of the
		// palette search) is accepted for the callers' sake: ImageSharp's quantizer picks the palette.
		public GifEncoderThreaded(int repeat, int quality)
		{
			this.repeat = repeat;
		}

		// Time each frame is shown, in milliseconds (the file keeps hundredths of a second).
		public void SetDelay(int ms)
		{
			delayMs = ms;
		}

		public void Start(string path)
		{
			this.path = path;
		}

		public void AddFrame(GifFrame frame)
		{
			if (frame == null || frame.Data == null || frame.Data.Length != frame.Width * frame.Height || frame.Width <= 0 || frame.Height <= 0) {
				throw new ArgumentException("GifFrame needs Width * Height pixels");
			}
			if (frames.Count > 0 && (frame.Width != frames[0].Width || frame.Height != frames[0].Height)) {
				throw new ArgumentException("GifFrame " + frame.Width + "x" + frame.Height + " differs from the first frame " + frames[0].Width + "x" + frames[0].Height);
			}
			frames.Add(frame);
		}

		// Fraction of the frames encoded (1 once the file is written).
		public float Progress {
			get { return frames.Count == 0 ? (isDone ? 1f : 0f) : framesDone / (float)frames.Count; }
		}

		public bool IsDone {
			get { return isDone; }
		}

		public void RenderFramesAsync()
		{
			if (worker != null) {
				throw new InvalidOperationException("The frames are already being encoded");
			}
			worker = new Thread(Encode);
			worker.IsBackground = true;
			worker.Name = "GifEncoder";
			worker.Start();
		}

		// Waits for the worker: the file is complete on disk afterwards.
		public void Finish()
		{
			if (worker != null) {
				worker.Join();
			}
			if (error != null) {
				throw new IOException("GIF encoding to " + path + " failed: " + error.Message, error);
			}
		}

		void Encode()
		{
			try {
				if (string.IsNullOrEmpty(path)) {
					throw new InvalidOperationException("Start(path) was not called");
				}
				if (frames.Count == 0) {
					throw new InvalidOperationException("No frame to encode");
				}
				int width = frames[0].Width, height = frames[0].Height;
				using (var image = Image.LoadPixelData(ToRgba(frames[0]), width, height)) {
					var gif = image.Metadata.GetGifMetadata();
					gif.RepeatCount = (ushort)(repeat < 0 ? 1 : repeat); // 1: no loop block, played once
					image.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = delayMs / 10;
					for (int i = 1; i < frames.Count; i++) {
						framesDone = i;
						var added = image.Frames.AddFrame(ToRgba(frames[i]));
						added.Metadata.GetGifMetadata().FrameDelay = delayMs / 10;
					}
					string dir = Path.GetDirectoryName(Path.GetFullPath(path));
					Directory.CreateDirectory(dir);
					image.SaveAsGif(path);
				}
				framesDone = frames.Count;
			} catch (Exception e) {
				error = e;
				Debug.LogError("GIF encoding failed: " + e.Message);
			} finally {
				isDone = true;
			}
		}

		// GIF rows run top to bottom, the engine's bottom to top.
		static Rgba32[] ToRgba(GifFrame frame)
		{
			var pixels = new Rgba32[frame.Width * frame.Height];
			for (int y = 0; y < frame.Height; y++) {
				int src = (frame.Height - 1 - y) * frame.Width, dst = y * frame.Width;
				for (int x = 0; x < frame.Width; x++) {
					var c = frame.Data[src + x];
					pixels[dst + x] = new Rgba32(c.r, c.g, c.b, c.a);
				}
			}
			return pixels;
		}
	}
}
